/*
 * Emulates the server side of syncing a local event. It resolves the event's parent folder and
 * related item from the DbAPI cache and checks them. It then forwards the event to the wrapped
 * IFileSystemEventHandlerEx in place of an upload API, and on success updates the database as a
 * server reply would. The handler always runs before the database is changed, so an Error result
 * from it leaves the database as it was. File events read their bytes from the local storage
 * folder through a HashStreamWrapper, and the hashes it returns are stored with the file record
 * afterward.
 */
using System;
using System.IO;

using log4net;

using Norvinix.Dto;
using Norvinix.Util;


namespace Norvinix
{
    internal class ServerApiEmulator : BaseExecutor, IFileSystemEventHandler
    {
        /// <summary>
        /// Receives every event that passes validation; its results are passed back unchanged when
        /// not SUCCESS.
        /// </summary>
        IFileSystemEventHandlerEx m_handler;
        private static readonly ILog logger = LogManager.GetLogger(typeof(ServerApiEmulator));
        /// <summary>
        /// Feeds the base class's logging with this class's logger.
        /// </summary>
        protected override ILog Logger
        {
            get
            {
                return logger;
            }
        }
        public ServerApiEmulator(IFileSystemEventHandlerEx actualhandler)
        {
            m_handler = actualhandler;
        }

        public void OnErrorEvent(ErrorEvent evt)
        {
        }

        public void Shutdown()
        {            
        }

        public bool IsUserNotificationRequired(FileOrFolderEventBase evt)
        {            
            return true;
        }

        public EventHandlingResult OnFileSystemEvent(FileOrFolderEventBase evt)
        {
            HashStreamWrapper hswFileStream = null;
            string absolutePath = null;
            
            string sParentPath = evt.ParentPath;

            // Every event needs its current parent folder in the cache; without it the event fails
            // with ConsistencyError before anything is touched.
            var dbNewParentFolder = DbAPI.Instance.GetCachedFolder(sParentPath);
            if (dbNewParentFolder == null)
            {
                string msg = "Failed to resolve file/folder '" + evt.Path + "' parent";
                logger.Error(msg);
                return new EventHandlingResult(EventHandlingResultEnum.ConsistencyError, msg);
            }

            string norvinixParentUID = dbNewParentFolder.Account.UID;

            FileSystemItem oldParentFolder = null; 

            if (evt.EventType == EEventType.Renamed || evt.EventType == EEventType.Moved)
            {
                // Renames and moves also need the old parent, which ResolveEventRelatedItem uses
                // to find a file under its old name.
                oldParentFolder = DbAPI.Instance.GetCachedFolder(((RenamedOrMovedEvent)evt).OldParentPath);
                if (oldParentFolder == null)
                {
                    string msg = "Failed to resolve file/folder '" + ((RenamedOrMovedEvent)evt).OldPath + "' parent";
                    logger.Error(msg);
                    return new EventHandlingResult(EventHandlingResultEnum.ConsistencyError, msg);
                }
            }

            ResolveEventRelatedItem(evt, dbNewParentFolder, oldParentFolder);

            if (evt.RelatedItem == null)
            {
                string msg = "Local event is missing related file/folder info";
                logger.Error(msg);                                
                return new EventHandlingResult(EventHandlingResultEnum.ConsistencyError, msg);
            }

            // Only a created item may lack a remote id, since it is given one after the handler
            // succeeds.
            if (evt.RelatedItem.RemoteId.Length == 0 && evt.EventType != EEventType.Created)
            {
                string msg = "Local event is missing 'remoteId' for preexisting filesystem item";
                logger.Error(msg);                
                return new EventHandlingResult(EventHandlingResultEnum.ConsistencyError, msg);
            }

            // The item takes the account of its current parent, which for a move is the
            // destination folder's account.
            evt.RelatedItem.Account = dbNewParentFolder.Account;


            // Execute the event...
            if (evt.EventType == EEventType.Created)
            {
                if (!evt.IsFolder)
                {
                    // Only files are read; for folders hswFileStream stays null and the handler
                    // gets no stream.
                    absolutePath = Path.Combine(LocalConfiguration.Settings.LocalStoragePath, evt.Path);
                    bool fnf; string msg;
                    hswFileStream = this.TryOpenFileForCopy_absolute(absolutePath, out fnf, out msg);
                    if (hswFileStream == null)
                    {
                        // The two result kinds let the caller tell a missing source file from one
                        // that could not be opened.
                        if (fnf)
                            return new EventHandlingResult(EventHandlingResultEnum.NotFoundException, msg);
                        else
                            return new EventHandlingResult(EventHandlingResultEnum.IOException, msg);                        
                    }
                }

                var createEvt = (CreatedEvent)evt;


                // call mock upload api
                var eventResult = m_handler.ExecuteCreateEvent(createEvt, hswFileStream);
                if (eventResult != EventHandlingResult.SUCCESS)
                {
                    // The handler closes the file only once it has copied it.
                    hswFileStream?.Close();
                    return eventResult;
                }

                // the emulated upload gives a new item the remote id that later events on it
                // require; its remote name stays empty, as for an item the server never listed.
                // An item the database already holds keeps its ids.
                bool bKnownItem = evt.IsFolder ? DbAPI.Instance.GetCachedFolder(evt.Path) != null : DbAPI.Instance.GetFileId(evt.ItemName, evt.ParentPath).HasValue;
                if (!bKnownItem)
                    evt.RelatedItem.RemoteId = Guid.NewGuid().ToString("N");

                // update the mock database
                long id = DbAPI.Instance.AddFileOrFolder(createEvt, evt.RelatedItem);
                evt.RelatedItem.Id = id;

                // not folder, update hash
                if(id != 0 && hswFileStream != null)
                {
                    // The source's last write time is stored in whole Unix seconds; a file last
                    // written 90.7 seconds after the epoch stores 90.
                    long lastWriteTime = new DateTimeOffset(new FileInfo(absolutePath).LastWriteTimeUtc).ToUnixTimeSeconds();
                    // Hashes are read only after the handler has consumed the stream; a null
                    // result leaves the record's hashes as they were.
                    var hashes = hswFileStream.GetHashes();
                    if (hashes != null)
                        DbAPI.Instance.UpdateFileHash(id, hashes[0], hashes[1], lastWriteTime);
                }                

            }
            else if (evt.EventType == EEventType.Changed)
            {
                if (!evt.IsFolder)
                {
                    absolutePath = Path.Combine(LocalConfiguration.Settings.LocalStoragePath, evt.Path);
                    bool fnf; string msg;
                    hswFileStream = this.TryOpenFileForCopy_absolute(absolutePath, out fnf, out msg);
                    if (hswFileStream == null)
                    {
                        if (fnf)
                            return new EventHandlingResult(EventHandlingResultEnum.NotFoundException, msg);
                        else
                            return new EventHandlingResult(EventHandlingResultEnum.IOException, msg);
                    }
                }

                // call mock upload api                
                var eventResult = m_handler.ExecuteChangedEvent((ChangedEvent)evt, hswFileStream);
                if (eventResult != EventHandlingResult.SUCCESS)
                {
                    hswFileStream?.Close();
                    return eventResult;
                }

                // update the mock database
                if (hswFileStream != null)
                {
                    long lastWriteTime = new DateTimeOffset(new FileInfo(absolutePath).LastWriteTimeUtc).ToUnixTimeSeconds();
                    var hashes = hswFileStream.GetHashes();
                    // The changed file is found by name and parent path; if no record matches, no
                    // hash is written but the event still succeeds.
                    var fileId = DbAPI.Instance.GetFileId(evt.ItemName, evt.ParentPath );
                    if (fileId.HasValue && hashes != null)
                        DbAPI.Instance.UpdateFileHash(fileId.Value, hashes[0], hashes[1], lastWriteTime);
                }

            }
            else if (evt.EventType == EEventType.Renamed)
            {
                var renEvt = (RenamedEvent)evt;

                var eventResult = m_handler.ExecuteRenamedEvent(renEvt);
                if (eventResult != EventHandlingResult.SUCCESS)
                    return eventResult;

                // Folders are renamed by their old path; the item's remote name is passed through
                // unchanged.
                if(renEvt.IsFolder)
                    DbAPI.Instance.RenameFolderByPath(renEvt.ItemName, evt.RelatedItem.RemoteName, renEvt.OldPath);
                else
                {
                    // A rename keeps the parent, so the file is found by its old name under the
                    // current parent's id; an unknown parent leaves the database unchanged.
                    var parentid = DbAPI.Instance.GetFolderId(renEvt.ParentPath);
                    if (parentid.HasValue)
                        DbAPI.Instance.RenameFileByPath(Path.GetFileName(renEvt.OldPath), parentid.Value, renEvt.ItemName, evt.RelatedItem.RemoteName);
                }
            }
            else if (evt.EventType == EEventType.Moved)
            {
                var movEvnt = (MovedEvent)evt;

                var eventResult = m_handler.ExecuteMovedEvent(movEvnt);
                if (eventResult != EventHandlingResult.SUCCESS)
                    return eventResult;

                // The destination folder's id; if it, or for files the old parent's id, is
                // unknown, the database is left unchanged though the event returns SUCCESS.
                var newParentId = DbAPI.Instance.GetFolderId(movEvnt.ParentPath);

                if (movEvnt.IsFolder)
                {                   
                    if (newParentId.HasValue)
                        DbAPI.Instance.MoveFolderByPath(movEvnt.OldPath, newParentId.Value);
                }
                else
                {
                    var oldParentId = DbAPI.Instance.GetFolderId(movEvnt.OldParentPath);
                    // A move keeps the name, so ItemName identifies the file in both folders.
                    if (newParentId.HasValue && oldParentId.HasValue)
                        DbAPI.Instance.MoveFileByPath(movEvnt.ItemName, oldParentId.Value, newParentId.Value);
                }
                
            }
            else if (evt.EventType == EEventType.Deleted)
            {
                var delEvnt = (DeletedEvent)evt;

                var eventResult = m_handler.ExecuteDeletedEvent(delEvnt);
                if (eventResult != EventHandlingResult.SUCCESS)
                    return eventResult;

                // Folders are deleted by path, files by name within their parent's id.
                if (delEvnt.IsFolder)
                    DbAPI.Instance.DeleteFolderByPath(delEvnt.Path);
                else
                {
                    var parentid = DbAPI.Instance.GetFolderId(delEvnt.ParentPath);
                    if (parentid.HasValue)
                        DbAPI.Instance.DeleteFileByPath(delEvnt.ItemName, parentid.Value);
                }
            }

            // Releases the wrapper on the success path; the early returns above close it
            // themselves when the handler fails.
            if (hswFileStream != null)
            {
                hswFileStream.Close();
                hswFileStream.DisposeObject();
            }

            return EventHandlingResult.SUCCESS;
        }  
    }
}
