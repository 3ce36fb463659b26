/*
 * Replays file system events onto a mirror tree rooted at the target path given to the
 * constructor, joining each event's relative path to that root. OnFileSystemEvent dispatches by
 * event type. Created and changed files are written from a stream the caller passes. Moves and
 * renames are repeated in the mirror, or the item is copied in from the local storage folder when
 * the mirror lacks it, and deletions remove the mirror copy. Every executor catches its own
 * exceptions, logs them and returns an Error result instead of throwing.
 */
using System;
using System.IO;

using log4net;

using Norvinix.Dto;
using Norvinix.Util;


namespace Norvinix
{
    class FSMirrorExecutor : IFileSystemEventHandlerEx
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(FSMirrorExecutor));

        /// <summary>
        /// Event paths are joined to this with Path.Combine, which returns the event path unchanged
        /// if it is rooted, so events are expected to carry paths relative to the watched root.
        /// </summary>
        private string m_sRootPath = null;
        private bool m_bApplyFSMonitorFilter = false;

        public FSMirrorExecutor(string targetRootPath, bool applyFSMonitorFilter = false)
        {
            m_sRootPath = targetRootPath;
            m_bApplyFSMonitorFilter = applyFSMonitorFilter;
        }

        /// <summary>
        /// Always asks for user notification, whatever the event.
        /// </summary>
        public bool IsUserNotificationRequired( FileOrFolderEventBase evt )
        {
            return true;
        }

        public EventHandlingResult OnFileSystemEvent(FileOrFolderEventBase evt)
        {
            // Through this entry point created and changed events pass no stream, so file contents
            // are never written and only folder creation has an effect.
            if ( evt.EventType == EEventType.Created )
            {                
                return ExecuteCreateEvent( (CreatedEvent)evt, null );
            }
            else if ( evt.EventType == EEventType.Changed )
            {                
                return ExecuteChangedEvent((ChangedEvent)evt, null);
            }
            else if ( evt.EventType == EEventType.Renamed )
            {               
                return ExecuteRenamedEvent((RenamedEvent)evt);
            }
            else if( evt.EventType == EEventType.Moved )
            {                
                return ExecuteMovedEvent((MovedEvent)evt);
            }
            else if( evt.EventType == EEventType.Deleted )
            {                
                return ExecuteDeletedEvent((DeletedEvent)evt);
            }
            else if( evt.EventType == EEventType.Exit )
            {                
                // Exit needs no mirror work and counts as success.
                return EventHandlingResult.SUCCESS;
            }

            // Any other type ends here with an Error result naming the event's runtime type.
            string sEventType = evt== null ? "null" : evt.GetType().Name;
            return new EventHandlingResult(EventHandlingResultEnum.Error, "Unknown FS event type reported "+ sEventType);
        }

        public void OnErrorEvent(ErrorEvent evt)
        {            
        }

        public EventHandlingResult ExecuteCreateEvent( CreatedEvent createEvent, Stream fileContent )
        {
            try
            {
                string sFullPath = Path.Combine(m_sRootPath, createEvent.Path);

                if ( createEvent.IsFolder )
                {                    
                        // DirectoryInfo.Create also makes missing parents and does nothing if the
                        // folder already exists.
                        var di = new DirectoryInfo(sFullPath);
                        di.Create();                    
                }
                else
                {                    
                    if (fileContent != null)
                    {
                        // The mirror holds only what local events made, so the parent folder of a
                        // file created in a downloaded folder is made here first.
                        Directory.CreateDirectory(Path.GetDirectoryName(sFullPath));
                        // FileMode.Create overwrites an existing mirror file; FileShare.Read lets
                        // other readers open it during the copy.
                        using (var fStrm = new FileStream(sFullPath, System.IO.FileMode.Create, FileAccess.Write, FileShare.Read))
                            fileContent.CopyTo(fStrm);
                        // The stream is closed here only after a full copy; if CopyTo throws, it
                        // stays open and the Error result leaves closing it to the caller.
                        fileContent.Close();
                    }
                }
            }
            catch (Exception ex)
            {                
                logger.Error("Failed to handle create operation: ", ex);
                return new EventHandlingResult(EventHandlingResultEnum.Error, ex);
            }

            return EventHandlingResult.SUCCESS;
        }

        public EventHandlingResult ExecuteChangedEvent(ChangedEvent changedEvent, Stream fileContent)
        {
            try
            {
                string sFullPath = Path.Combine(m_sRootPath, changedEvent.Path);

                if ( changedEvent.IsFolder )
                {                    
                        // Folder change events are only logged and still return SUCCESS.
                        logger.Error("Unexpected folder change event!");                    
                }
                else
                {                      
                    // A null stream leaves the mirror file untouched.
                    if (fileContent != null)
                    {
                        // A downloaded file is not in the mirror yet; FileMode.Create makes it or
                        // truncates it, so no old bytes are left behind.
                        Directory.CreateDirectory(Path.GetDirectoryName(sFullPath));
                        using (var fStrm = new FileStream(sFullPath, System.IO.FileMode.Create, FileAccess.Write, FileShare.Read))
                            fileContent.CopyTo(fStrm);
                        fileContent.Close();
                    }
                }
            }
            catch( Exception ex )
            {                
                logger.Error("Failed to handle changed operation: ", ex);
                return new EventHandlingResult(EventHandlingResultEnum.Error, ex);
            }

            return EventHandlingResult.SUCCESS;
        }

        public EventHandlingResult ExecuteMovedEvent(MovedEvent movedEvent)
        {
            return this.ExecuteMovedOrRenamedEvent(movedEvent.IsFolder, movedEvent.OldPath, movedEvent.Path);
        }

        public EventHandlingResult ExecuteRenamedEvent(RenamedEvent renamedEvent)
        {
            return this.ExecuteMovedOrRenamedEvent(renamedEvent.IsFolder, renamedEvent.OldPath, renamedEvent.Path);
        }

        public EventHandlingResult ExecuteMovedOrRenamedEvent(bool bIsFolder, string oldRelativePath, string newRelativePath)
        {
            try
            {
                // Both paths resolve against the mirror root; only the fallback below reads the
                // storage folder.
                string sOldPath = Path.Combine(m_sRootPath, oldRelativePath);
                string sNewPath = Path.Combine(m_sRootPath, newRelativePath);
                // Makes the destination's parent first, so a move into a folder the mirror never
                // held does not fail.
                Directory.CreateDirectory(Path.GetDirectoryName(sNewPath));

                // The mirror holds only what local events made, so a downloaded item it lacks is
                // taken from the storage folder at its new path.
                if (!File.Exists(sOldPath) && !Directory.Exists(sOldPath))
                {
                    CopyFromStorage(bIsFolder, Path.Combine(LocalConfiguration.Settings.LocalStoragePath, newRelativePath), sNewPath);
                }
                else if (bIsFolder)
                {                   
                    // Directory.Move and File.Move throw if the destination already exists; the
                    // catch turns that into an Error result.
                    Directory.Move(sOldPath, sNewPath);
                }
                else
                {                    
                    File.Move(sOldPath, sNewPath);                                     
                }
            }
            catch (Exception ex)
            {                
                logger.Error("Failed to handle changed operation: ", ex);
                return new EventHandlingResult(EventHandlingResultEnum.Error, ex);
            }

            return EventHandlingResult.SUCCESS;
        }

        /// <summary>
        /// Copies a file, or a folder tree recursively, overwriting existing targets. For a folder
        /// a holding file x and subfolder b with file y, it makes the target, copies x into it,
        /// then recurses to make target/b and copy y there; empty folders are still created.
        /// </summary>
        private static void CopyFromStorage(bool bIsFolder, string sSourcePath, string sTargetPath)
        {
            if (!bIsFolder)
            {
                // For a file the target's parent already exists, made by the caller before this is
                // reached.
                File.Copy(sSourcePath, sTargetPath, true);
                return;
            }
            Directory.CreateDirectory(sTargetPath);
            foreach (string file in Directory.GetFiles(sSourcePath))
            {
                File.Copy(file, Path.Combine(sTargetPath, Path.GetFileName(file)), true);
            }
            foreach (string dir in Directory.GetDirectories(sSourcePath))
            {
                CopyFromStorage(true, dir, Path.Combine(sTargetPath, Path.GetFileName(dir)));
            }
        }

        public EventHandlingResult ExecuteDeletedEvent(DeletedEvent deletedEvent)
        {
            try
            {
                string sFullPath = Path.Combine(m_sRootPath, deletedEvent.Path);
                if ( deletedEvent.IsFolder )
                {
                    // Deletes recursively, so the folder's contents go with it; a downloaded
                    // folder the mirror never held has nothing to delete.
                    if (Directory.Exists(sFullPath))
                        Directory.Delete(sFullPath, true);                                        
                }
                else
                {
                    // File.Delete does not throw when the file is absent, so deleting a file the
                    // mirror lacks succeeds.
                    File.Delete(sFullPath);
                }
            }
            catch (Exception ex)
            {                
                logger.Error("Error executing delete command for: "+ deletedEvent.Path, ex);
                return new EventHandlingResult(EventHandlingResultEnum.Error, ex);
            }

            return EventHandlingResult.SUCCESS;
        }

        public void Shutdown()
        {
            // nothing to do
        }
    }
}
