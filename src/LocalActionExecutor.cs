/*
 * Applies incoming file and folder events (created, changed, renamed, moved, deleted) to the local
 * storage folder and then records each result through DbAPI. OnFileSystemEvent picks a branch by
 * event type and checks every event path it will write to with GetStorageAbsolutePath, which
 * rejects paths that resolve outside the storage root. Before touching disk, it registers ignore
 * filters with FileSystemMonitor so the local watcher skips this program's own writes, and it
 * removes those filters if the IO step throws. File contents are downloaded into a temp file
 * through a hashing stream wrapper, given the server's timestamp, and then moved into place. The
 * shutdown event set by Shutdown is handed to every download.
 */
using log4net;
using Norvinix.Dto;
using Norvinix.Util;
using System;
using System.IO;
using System.Threading;
using Norvinix.API;

namespace Norvinix
{
    /// <summary>
    /// Handles one event per OnFileSystemEvent call and returns an EventHandlingResult instead of
    /// throwing for expected IO and consistency failures; the only instance state is the shutdown
    /// event.
    /// </summary>
    class LocalActionExecutor : IFileSystemEventHandler
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(LocalActionExecutor));

        /// <summary>
        /// Starts unsignaled; Shutdown signals it, IsTerminated polls it, and each
        /// DownloadFileContents call receives it so a download can observe shutdown.
        /// </summary>
        private ManualResetEvent m_shutdownEvent = new ManualResetEvent(false);

        /// <summary>
        /// Mono's folder watcher reports this program's File.Move as a create of the new path plus
        /// a delete of the old one and no change, and a move over an existing file as a create
        /// alone; the rename, change and delete filters set for Windows would stay unused there
        /// and hide the user's next change.
        /// </summary>
        private static readonly bool s_bMonoWatcher = Environment.OSVersion.Platform == PlatformID.Unix;

        public LocalActionExecutor()
        {
        }


        /// <summary>
        /// Returns Path.Combine(storage, relativePath) unchanged, or null after logging when the
        /// fully resolved path is not under the resolved storage root. Both full paths get a
        /// trailing separator before the prefix test, so with root "/data/sync" the relative path
        /// "../sync2/x" resolves to "/data/sync2/x/" and fails against "/data/sync/" instead of
        /// passing as a bare string prefix. With "a/b.txt" the result is "/data/sync/a/b.txt"; with
        /// "../x" it is "/data/x/", which is rejected. An empty relative path resolves to the root
        /// itself and is accepted. The comparison ignores case.
        /// </summary>
        private static string GetStorageAbsolutePath(string relativePath)
        {
            string storagePath = LocalConfiguration.Settings.LocalStoragePath;
            string absolutePath = Path.Combine(storagePath, relativePath);
            // An empty storage setting falls back to ".", so the root becomes the process's
            // current directory.
            string baseFullPath = Path.GetFullPath(string.IsNullOrEmpty(storagePath) ? "." : storagePath);
            if (!Path.EndsInDirectorySeparator(baseFullPath))
                baseFullPath += Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(absolutePath);
            if (!Path.EndsInDirectorySeparator(fullPath))
                fullPath += Path.DirectorySeparatorChar;
            if (!fullPath.StartsWith(baseFullPath, StringComparison.OrdinalIgnoreCase))
            {
                logger.Error("Event path is outside of the local storage folder: " + relativePath);
                return null;
            }
            return absolutePath;
        }

        /// <summary>
        /// Combines base and relative paths without the storage-root check done by
        /// GetStorageAbsolutePath.
        /// </summary>
        private HashStreamWrapper OpenFileForRead_relative(string basePath, string relativePath)
        {
            string absFilePath = Path.Combine(basePath, relativePath);
            return this.OpenFileForRead_absolute(absFilePath);
        }

        /// <summary>
        /// FileShare.ReadWrite lets other processes keep the file open for writing while it is
        /// read; any failure is logged and reported as null.
        /// </summary>
        private HashStreamWrapper OpenFileForRead_absolute(string absolutePath)
        {
            try
            {
                FileStream fileStream = new FileStream(absolutePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                return new HashStreamWrapper(fileStream);
            }
            catch (System.Exception ex)
            {
                logger.Error("Error opening file for read", ex);
            }

            return null;
        }

        /// <summary>
        /// FileMode.Open needs an existing file, and FileShare.Read still allows other readers; a
        /// missing file or any other failure is logged and returns null.
        /// </summary>
        private HashStreamWrapper OpenFileForWrite_absolute(string absolutePath)
        {
            try
            {
                FileStream fileStream = new FileStream(absolutePath, FileMode.Open, FileAccess.Write, FileShare.Read);
                return new HashStreamWrapper(fileStream);
            }
            catch (System.Exception ex)
            {
                logger.Error("Error opening file for write", ex);
            }

            return null;
        }

        /// <summary>
        /// FileMode.CreateNew throws if the path already exists and FileShare.None keeps the file
        /// exclusive; callers treat the null result as EventHandlingResultEnum.Error.
        /// </summary>
        private HashStreamWrapper CreateFileForReadWrite_absolute(string absolutePath)
        {
            try
            {
                FileStream fileStream = new FileStream(absolutePath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None);
                return new HashStreamWrapper(fileStream);
            }
            catch (System.Exception ex)
            {
                logger.Error("Error opening file for read/write", ex);
            }

            return null;
        }

        /// <summary>
        /// Error events are accepted and ignored.
        /// </summary>
        public void OnErrorEvent(ErrorEvent evt)
        {
        }

        public void Shutdown()
        {
            this.m_shutdownEvent.Set();
        }

        /// <summary>
        /// WaitOne(0) tests the shutdown event without blocking, so this is true only after
        /// Shutdown has been called.
        /// </summary>
        public bool IsTerminated
        {
            get
            {
                return this.m_shutdownEvent.WaitOne(0);
            }
        }

        /// <summary>
        /// Logs a warning unless the same failure was already logged for this event. The key is the
        /// hash of the exception's stack trace, or of msg when there is no exception or trace,
        /// stored in evt.LastErrorMsgHash. A retried event failing at the same place is logged
        /// once; a failure at a different spot changes the hash and is logged again.
        /// </summary>
        private void CheckRepeatedAndLogWarning(FileOrFolderEventBase evt, string msg, Exception ex)
        {
            int errorHash = ex?.StackTrace?.GetHashCode() ?? msg.GetHashCode();
            // Check if same error for this event already logged before (different warnings may be logged for same event in case of failures on multiple levels)
            if (evt.LastErrorMsgHash == errorHash)
            {
                return;
            }

            evt.LastErrorMsgHash = errorHash;
            logger.Warn(msg, ex);
        }

        /// <summary>
        /// Every event handled here asks for a user notification.
        /// </summary>
        public bool IsUserNotificationRequired(FileOrFolderEventBase evt)
        {
            return true;
        }

        /// <summary>
        /// Runs one event to completion and returns SUCCESS, ConsistencyError for bad input or
        /// out-of-root paths, Error for a failed temp file or download, or IOException when a disk
        /// step throws. Several skip cases (no-sync items, missing source and target, existing
        /// targets) also return SUCCESS without changing anything.
        /// </summary>
        public EventHandlingResult OnFileSystemEvent(FileOrFolderEventBase evt)
        {
            // These locals are shared by the branches and the cleanup at the end; the Created and
            // Changed file branches set them, and a branch that never sets them passes the initial
            // empty hashes and 0 timestamp on to DbAPI.
            HashStreamWrapper tmpFileStream = null;
            string tempFilePath = null;
            string md5 = "";
            string sha256 = "";
            long? lastModifiedTS = 0;

            // A create either downloads or makes the item, or, under conflict resolution, only
            // records metadata; in all paths that reach the end, the new database id is stored
            // back on evt.RelatedItem.
            if (evt.EventType == EEventType.Created)
            {
                CreatedEvent createdEvt = (CreatedEvent)evt;
                if (evt.RelatedItem == null)
                {
                    string msg = "Server event is missing related file/folder info";
                    logger.Error(msg);
                    return new EventHandlingResult(EventHandlingResultEnum.ConsistencyError, msg);
                }

                if (evt.RelatedItem.SyncDisabled) // Skip download for items in no-sync folders
                {
                    return EventHandlingResult.SUCCESS;
                }

                // During conflict resolution the item may already be known by its remote id. In
                // that case, only the local record is renamed and no disk work is done.
                if (evt.ConflictDetected != null)
                {
                    string account_id = evt.RelatedItem.Account.UID;
                    string remote_id = evt.RelatedItem.RemoteId;
                    long? localId = null;
                    if (evt.IsFolder)
                    {
                        localId = DbAPI.Instance.GetFolderIdByRemoteId(account_id, remote_id);
                    }
                    else
                    {
                        localId = DbAPI.Instance.GetFileIdByRemoteId(account_id, remote_id);
                    }

                    if (localId != null) // Item already added, probably it is us pushing the local change again
                    {
                        if (evt.IsFolder)
                        {
                            // Takes the name from whichever conflict side is not this event's
                            // item; if that name is missing, "" is passed to the rename.
                            string newRemoteName = ((evt.ConflictDetected.PrimaryEvent.RelatedItem != evt.RelatedItem) ? evt.ConflictDetected.PrimaryEvent?.RelatedItem?.Name : evt.ConflictDetected.ConflictingEvent?.RelatedItem?.Name) ?? "";
                            DbAPI.Instance.RenameFolderByLocalId(localId.Value, newRemoteName, evt.RelatedItem.RemoteName);
                        }
                        else
                        {
                            string newRemoteName = ((evt.ConflictDetected.PrimaryEvent.RelatedItem != evt.RelatedItem) ? evt.ConflictDetected.PrimaryEvent?.RelatedItem?.Name : evt.ConflictDetected.ConflictingEvent?.RelatedItem?.Name) ?? "";
                            DbAPI.Instance.RenameFileByLocalId(localId.Value, newRemoteName, evt.RelatedItem.RemoteName);
                        }

                        logger.Warn($"Skipping create event because item with this remote ID {remote_id} already exists");
                        return EventHandlingResult.SUCCESS;
                    }
                }

                // Checked before any disk write for both files and folders; the files' no-conflict
                // branch uses the result as the move target.
                string absolutePath = GetStorageAbsolutePath(evt.Path);
                if (absolutePath == null)
                    return new EventHandlingResult(EventHandlingResultEnum.ConsistencyError, "Event path is outside of the local storage folder");
                if (!evt.IsFolder)
                {
                    string accountId = evt.RelatedItem.Account.UID;
                    string remoteId = evt.RelatedItem.RemoteId;

                    // Server hashes default to "" so the database never gets null hashes; the
                    // timestamp may still be null here and is filled in later.
                    md5 = evt.RelatedItem.MD5 ?? "";
                    sha256 = evt.RelatedItem.SHA256 ?? "";
                    lastModifiedTS = evt.RelatedItem.LastModifiedTSUnix;

                    // The download, stamping and move happen only without a conflict. A
                    // DiscardLocalApplyRemoteModification conflict just takes metadata from the
                    // other side, and any other resolution option skips both and records this
                    // item's own values.
                    if (evt.ConflictDetected == null)
                    {
                        // The download goes to a new temp file first, so a partial download never
                        // appears at the target path.
                        tempFilePath = NameUtils.GetTempFilePath();
                        tmpFileStream = CreateFileForReadWrite_absolute(tempFilePath);
                        if (tmpFileStream == null)
                            return new EventHandlingResult(EventHandlingResultEnum.Error);
                        // The shutdown event goes with the download; on a false result the temp
                        // stream is disposed and the temp file deleted before returning Error.
                        bool res = new APIClient().DownloadFileContents(tmpFileStream, accountId, remoteId, m_shutdownEvent);
                        if (res == false)
                        {
                            tmpFileStream.DisposeObject();
                            File.Delete(tempFilePath);
                            return new EventHandlingResult(EventHandlingResultEnum.Error);
                        }

                        // Hashes are read from the wrapper before it is closed; the field is set
                        // to null so the final cleanup does not close it again.
                        string[] localHashes = tmpFileStream.GetHashes();
                        tmpFileStream.Close();
                        tmpFileStream.DisposeObject();
                        tmpFileStream = null;

                        // A mismatch with the server's hash is only logged at info level; the
                        // hashes computed from the downloaded bytes replace the server's values in
                        // all cases where the wrapper returns hashes.
                        if (localHashes != null && (md5 != null || sha256 != null))
                        {
                            if (md5 != null && string.Compare(md5, localHashes[0], true) != 0)
                                logger.Info("Expected MD5 file hash does not match downloaded datahash");

                            if (sha256 != null && string.Compare(sha256, localHashes[1], true) != 0)
                                logger.Info("Expected SHA256 file hash does not match downloaded datahash");

                            md5 = localHashes[0];
                            sha256 = localHashes[1];
                        }
                        try
                        {
                            // Filters are registered before the move so the watcher's create (and
                            // on Windows, change) notification for evt.Path is treated as this
                            // program's own write. Mono reports no change for a File.Move, so that
                            // filter is not added there.
                            FileSystemMonitor.Instance.AddCreateIgnoreFilter(evt.Path);
                            if (!s_bMonoWatcher)
                                FileSystemMonitor.Instance.AddChangeIgnoreFilter(evt.Path);

                            if (lastModifiedTS != null)
                            {
                                // The server timestamp is written to the temp file before it is
                                // moved, so the file arrives with it already set.
                                DateTimeOffset date = DateTimeOffset.FromUnixTimeSeconds(lastModifiedTS.Value);
                                FileInfo fileInfo = new FileInfo(tempFilePath);
                                fileInfo.LastWriteTimeUtc = date.DateTime;
                            }
                            else
                            {
                                // With no server timestamp, the current UTC time in Unix seconds
                                // is recorded in the database while the file keeps its own write
                                // time.
                                DateTimeOffset date = DateTime.UtcNow;
                                lastModifiedTS = date.ToUnixTimeSeconds();
                            }

                            // overwrite is false, so an existing local file at the target makes
                            // this throw, which lands in the catch below.
                            File.Move(tempFilePath, absolutePath, false);
                        }
                        catch (System.Exception ex)
                        {
                            // Both filters are removed even on Mono, where the change filter was
                            // never added, so the watcher reports later user edits of this path
                            // again.
                            FileSystemMonitor.Instance.RemoveCreateIgnoreFilter(evt.Path);
                            FileSystemMonitor.Instance.RemoveChangeIgnoreFilter(evt.Path);

                            this.CheckRepeatedAndLogWarning(evt, "Failed to complete File.CREATED IO operation: ", ex);
                            // Deletes the temp file whether or not the move happened, so a failed
                            // create leaves no temp file behind.
                            if (tempFilePath != null)
                                File.Delete(tempFilePath);

                            return new EventHandlingResult(EventHandlingResultEnum.IOException, ex);
                        }
                    }
                    else if (evt.ConflictDetected.ConflictResolutionOption == EConflictResolutionOption.DiscardLocalApplyRemoteModification)
                    {
                        // Reference comparison: if this event is the primary one, its
                        // counterpart's data is used, and the other way round.
                        if (evt.ConflictDetected.PrimaryEvent.RelatedItem == evt.RelatedItem)
                        {
                            md5 = evt.ConflictDetected.ConflictingEvent?.RelatedItem?.MD5 ?? "";
                            sha256 = evt.ConflictDetected.ConflictingEvent?.RelatedItem?.SHA256 ?? "";
                            lastModifiedTS = evt.ConflictDetected.ConflictingEvent?.RelatedItem?.LastModifiedTSUnix ?? DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                        }
                        else
                        {
                            md5 = evt.ConflictDetected.PrimaryEvent?.RelatedItem?.MD5 ?? "";
                            sha256 = evt.ConflictDetected.PrimaryEvent?.RelatedItem?.SHA256 ?? "";
                            lastModifiedTS = evt.ConflictDetected.PrimaryEvent?.RelatedItem?.LastModifiedTSUnix ?? DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                        }
                    }
                }
                else
                {
                    // Folders have no content to download; a create filter covers the watcher's
                    // notice of the new directory.
                    if (evt.ConflictDetected == null)
                    {
                        lastModifiedTS = evt.RelatedItem.LastModifiedTSUnix;

                        try
                        {
                            FileSystemMonitor.Instance.AddCreateIgnoreFilter(evt.Path);

                            DirectoryInfo folderInfo = new DirectoryInfo(absolutePath);
                            // DirectoryInfo.Create does nothing if the directory already exists,
                            // so a repeated create does not fail.
                            folderInfo.Create();
                        }
                        catch (System.Exception ex)
                        {
                            FileSystemMonitor.Instance.RemoveCreateIgnoreFilter(evt.Path);

                            this.CheckRepeatedAndLogWarning(evt, "Failed to complete Folder.CREATED IO operation: ", ex);
                            return new EventHandlingResult(EventHandlingResultEnum.IOException, ex);
                        }
                    }
                    else if (evt.ConflictDetected.ConflictResolutionOption == EConflictResolutionOption.DiscardLocalApplyRemoteModification)
                    {
                        // Same choice of conflict side as for files, but only the timestamp is
                        // needed.
                        if (evt.ConflictDetected.PrimaryEvent.RelatedItem == evt.RelatedItem)
                        {
                            lastModifiedTS = evt.ConflictDetected.ConflictingEvent?.RelatedItem?.LastModifiedTSUnix ?? DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                        }
                        else
                        {
                            lastModifiedTS = evt.ConflictDetected.PrimaryEvent?.RelatedItem?.LastModifiedTSUnix ?? DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                        }
                    }
                }

                // The database row is added for every create that gets this far, including
                // conflict options that did no disk work, using whatever hashes and timestamp the
                // branch above chose.
                evt.RelatedItem.Id = DbAPI.Instance.AddFileOrFolder(createdEvt, evt.RelatedItem, md5, sha256, lastModifiedTS, evt.RelatedItem.SyncDisabled);
            }
            else if (evt.EventType == EEventType.Changed)
            {
                // Null when there is no conflict, so the option tests below only match for an
                // actual conflict.
                EConflictResolutionOption? conflictResolutionOption = evt.ConflictDetected?.ConflictResolutionOption;

                // Keeping the local version means the remote change is dropped without touching
                // disk or database.
                if (conflictResolutionOption == EConflictResolutionOption.KeepLocalIgnoreRemoteModification)
                {
                    return EventHandlingResult.SUCCESS; 
                }

                if (evt.RelatedItem == null)
                {
                    string msg = "Server event is missing related file info";
                    logger.Error(msg);
                    return new EventHandlingResult(EventHandlingResultEnum.ConsistencyError, msg);
                }

                if (evt.RelatedItem.SyncDisabled) // Skip download for items in no-sync folders
                {
                    return EventHandlingResult.SUCCESS;
                }

                if (!evt.IsFolder)
                {
                    string accountId = evt.RelatedItem.Account.UID;
                    string remoteId = evt.RelatedItem.RemoteId;
                    md5 = evt.RelatedItem.MD5 ?? "";
                    sha256 = evt.RelatedItem.SHA256 ?? "";
                    lastModifiedTS = evt.RelatedItem.LastModifiedTSUnix;

                    // Only the check is used here; the overwrite path below is rebuilt from the
                    // setting with Path.Combine.
                    if (GetStorageAbsolutePath(evt.Path) == null)
                        return new EventHandlingResult(EventHandlingResultEnum.ConsistencyError, "Event path is outside of the local storage folder");

                    // The download into a temp file follows the same steps as in the create
                    // branch.
                    tempFilePath = NameUtils.GetTempFilePath();
                    tmpFileStream = CreateFileForReadWrite_absolute(tempFilePath);
                    if (tmpFileStream == null)
                        return new EventHandlingResult(EventHandlingResultEnum.Error);
                    bool res = new APIClient().DownloadFileContents(tmpFileStream, accountId, remoteId, m_shutdownEvent);
                    if (res == false)
                    {
                        tmpFileStream.DisposeObject();
                        File.Delete(tempFilePath);
                        return new EventHandlingResult(EventHandlingResultEnum.Error);
                    }

                    string[] localHashes = tmpFileStream.GetHashes();
                    tmpFileStream.Close();
                    tmpFileStream.DisposeObject();
                    tmpFileStream = null;

                    // Unlike in the create branch, the server hashes are replaced only when the
                    // server gave at least one non-empty hash; if both are empty the empty values
                    // are kept.
                    if (localHashes != null)
                    {
                        if (md5.Length != 0 || sha256.Length != 0)
                        {
                            if (md5.Length != 0 && string.Compare(md5, localHashes[0], true) != 0)
                                logger.Info("Expected MD5 file hash does not match downloaded datahash");

                            if (sha256.Length != 0 && string.Compare(sha256, localHashes[1], true) != 0)
                                logger.Info("Expected SHA256 file hash does not match downloaded datahash");

                            md5 = localHashes[0];
                            sha256 = localHashes[1];
                        }
                    }
                    // As in the create branch, the file is stamped with the server time or,
                    // lacking one, the current UTC time is recorded, so lastModifiedTS is non-null
                    // from here on.
                    if (lastModifiedTS != null)
                    {
                        DateTimeOffset date = DateTimeOffset.FromUnixTimeSeconds(lastModifiedTS.Value);
                        FileInfo fileInfo = new FileInfo(tempFilePath);
                        fileInfo.LastWriteTimeUtc = date.DateTime;
                    }
                    else
                    {
                        DateTimeOffset date = DateTime.UtcNow;
                        lastModifiedTS = date.ToUnixTimeSeconds();
                    }

                    // Keeping both writes the remote version as a new sibling file whose name
                    // carries the timestamp, leaving the local file untouched.
                    if (conflictResolutionOption == EConflictResolutionOption.KeepBothModificationSeparate)
                    {
                        FileSystemItem origRemoteItem = evt.RelatedItem;
                        // Only the 0 fallback is a guard; lastModifiedTS is already non-null here.
                        long fileModTimestamp = lastModifiedTS ?? 0;

                        string newName;
                        string newPath;
                        string newAbsolutePath;
                        // The name is rebuilt from evt.ItemName on each pass, so the suffix never
                        // stacks. With "report.pdf" and timestamp 1000 the first try is
                        // "report_1000.pdf"; if that exists, the next is "report_1001.pdf". A name
                        // with no dot gets the suffix at the end ("README_1000"), and ".bashrc"
                        // becomes "_1000.bashrc" because the dot is at index 0.
                        do
                        {
                            newName = evt.ItemName;
                            int lastDot = newName.LastIndexOf('.');
                            if (lastDot != -1)
                            {
                                newName = $"{newName.Substring(0, lastDot)}_{fileModTimestamp}{newName.Substring(lastDot)}";
                            }
                            else
                            {
                                newName = $"{newName}_{fileModTimestamp}";
                            }

                            newPath = Path.Combine(evt.ParentPath, newName);
                            newAbsolutePath = GetStorageAbsolutePath(newPath);
                            if (newAbsolutePath == null)
                            {
                                // The temp file is removed before the early return so an
                                // out-of-root name leaves nothing behind.
                                File.Delete(tempFilePath);
                                return new EventHandlingResult(EventHandlingResultEnum.ConsistencyError, "Event path is outside of the local storage folder");
                            }
                            fileModTimestamp++;
                        }
                        while (File.Exists(newAbsolutePath));

                        // The conflict copy is marked sync-disabled in the watcher before it
                        // appears, so it is not uploaded as a new local file.
                        FileSystemMonitor.Instance.AddSyncDisabledFilter(newPath);
                        try
                        {
                            // The loop above already found a free name, and overwrite is true.
                            File.Move(tempFilePath, newAbsolutePath, true);
                        }
                        catch (System.Exception ex)
                        {
                            FileSystemMonitor.Instance.RemoveSyncDisabledFilter(newPath);
                            this.CheckRepeatedAndLogWarning(evt, "Failed to complete File.CHANGED operation: ", ex);
                            File.Delete(tempFilePath);
                            return new EventHandlingResult(EventHandlingResultEnum.IOException, ex);
                        }

                        // The database record shares the original's remote id, name and version
                        // but is flagged sync-disabled, and gets the downloaded hashes and
                        // timestamp. The temp path is still set when this branch ends, and the
                        // final File.Delete of the already moved file finds nothing.
                        FileSystemItem conflictFile = new FileSystemItem(true, evt.ParentPath, newName, evt.RelatedItem.Parent);
                        conflictFile.SyncDisabled = true;
                        conflictFile.RemoteId = origRemoteItem.RemoteId;
                        conflictFile.RemoteName = origRemoteItem.RemoteName;
                        conflictFile.RemoteVersion = origRemoteItem.RemoteVersion;
                        conflictFile.SHA256 = sha256;
                        conflictFile.MD5 = md5;
                        conflictFile.LastModifiedTSUnix = lastModifiedTS;
                        conflictFile.Account = origRemoteItem.Account;
                        DbAPI.Instance.AddFile(conflictFile);
                    }
                    else
                    {
                        // Overwrites the local file. Create and, except on Mono, delete filters
                        // are set first so the watcher does not report the replacement as a user
                        // change.
                        try
                        {
                            if (!s_bMonoWatcher)
                                FileSystemMonitor.Instance.AddDeleteIgnoreFilter(evt.Path);
                            FileSystemMonitor.Instance.AddCreateIgnoreFilter(evt.Path);
                            string absolutePath = Path.Combine(LocalConfiguration.Settings.LocalStoragePath, evt.Path);
                            File.Move(tempFilePath, absolutePath, true);
                        }
                        catch (System.Exception ex)
                        {
                            FileSystemMonitor.Instance.RemoveDeleteIgnoreFilter(evt.Path);
                            FileSystemMonitor.Instance.RemoveCreateIgnoreFilter(evt.Path);

                            this.CheckRepeatedAndLogWarning(evt, "Failed to complete File.CHANGED operation: ", ex);
                            if (tempFilePath != null)
                                File.Delete(tempFilePath);

                            return new EventHandlingResult(EventHandlingResultEnum.IOException, ex);
                        }

                        // lastModifiedTS.Value is safe because the stamping step above always
                        // leaves a value.
                        DbAPI.Instance.UpdateFileHash(evt.RelatedItem.RemoteId, md5, sha256, lastModifiedTS.Value);
                    }
                }
                else
                {
                    // A folder change stores the initial values, empty hashes and timestamp 0,
                    // under the folder's remote id.
                    logger.Info("Unexpected folder change event received, unknown what should be done...");
                    DbAPI.Instance.UpdateFileHash(evt.RelatedItem.RemoteId, md5, sha256, lastModifiedTS.Value);
                }
            }
            else if (evt.EventType == EEventType.Renamed)
            {
                RenamedEvent rnEvt = (RenamedEvent)evt;
                if (evt.RelatedItem == null)
                {
                    string msg = "Server event is missing related file/folder info";
                    logger.Error(msg);
                    return new EventHandlingResult(EventHandlingResultEnum.ConsistencyError, msg);
                }

                // Both the old and the new path must be inside the storage root before anything is
                // renamed.
                string absOldPath = GetStorageAbsolutePath(rnEvt.OldPath);
                string absNewPath = GetStorageAbsolutePath(rnEvt.Path);
                if (absOldPath == null || absNewPath == null)
                    return new EventHandlingResult(EventHandlingResultEnum.ConsistencyError, "Event path is outside of the local storage folder");
                
                // Source missing but target present is taken as already renamed and goes on to the
                // database update. Source and target both present, or both missing, returns
                // SUCCESS with no change. Only source present, target free does the actual move.
                if (rnEvt.IsFolder)
                {
                    try
                    {
                        bool srcExists = Directory.Exists(absOldPath);
                        bool dstExists = Directory.Exists(absNewPath);
                        if (!srcExists)
                        {
                            logger.Warn("Failed to complete Folder.RENAMED operation because source directory does not exist: " + absOldPath);
                            if (!dstExists)
                            {
                                logger.Error("Skipping Folder.RENAMED operation both source and target does not exist: " + absNewPath);
                                return EventHandlingResult.SUCCESS;
                            }
                        }
                        else if (dstExists)
                        {
                            logger.Warn("Failed to complete Folder.RENAMED operation because destination directory already exists: " + absNewPath);
                            return EventHandlingResult.SUCCESS;
                        }
                        else
                        {
                            // The rename filter and the watcher's directory cache are updated
                            // before the move so the watcher sees the rename as expected.
                            FileSystemMonitor.Instance.AddRenameIgnoreFilterAndUpdateDirCache(rnEvt.Path, absOldPath, absNewPath);
                            Directory.Move(absOldPath, absNewPath);
                        }
                        // The database row is found by the old path and renamed first; the parent
                        // move that follows looks it up by the new path.
                        DbAPI.Instance.RenameFolderByPath(rnEvt.ItemName, evt.RelatedItem.RemoteName, rnEvt.OldPath);
                        if (String.Compare(rnEvt.OldParentPath, rnEvt.ParentPath) != 0)
                        {
                            // Folder moved or actually renamed as part of move
                            long? newParentId = DbAPI.Instance.GetFolderId(rnEvt.ParentPath);
                            if (newParentId != null)
                            {
                                DbAPI.Instance.MoveFolderByPath(rnEvt.Path, newParentId.Value);
                            }
                        }
                    }
                    catch (System.Exception ex)
                    {
                        CheckRepeatedAndLogWarning(evt, "Failed to complete Folder.RENAMED operation: ", ex);
                        // Undoes the filter and cache update; this also runs if the exception came
                        // from the database calls after the move.
                        FileSystemMonitor.Instance.RemoveRenameIgnoreFilterAndUpdateDirCache(rnEvt.Path, absOldPath, absNewPath);
                        return new EventHandlingResult(EventHandlingResultEnum.IOException, ex);
                    }
                }
                else
                {
                    try
                    {
                        bool srcExists = File.Exists(absOldPath);
                        bool dstExists = File.Exists(absNewPath);
                        if (!srcExists)
                        {
                            logger.Warn("Failed to complete File.RENAMED operation because source file does not exist: " + absOldPath);
                            if (!dstExists)
                            {
                                logger.Error("Skipping File.RENAMED operation both source and target does not exist: " + absNewPath);
                                return EventHandlingResult.SUCCESS;
                            }
                        }
                        else if (dstExists)
                        {
                            logger.Warn("Failed to complete File.RENAMED operation because destination file already exists: " + absNewPath);
                            return EventHandlingResult.SUCCESS;
                        }
                        else
                        {
                            // On Mono the move arrives as a create of the new path plus a delete
                            // of the old one, so both are filtered; elsewhere a single rename
                            // filter covers it.
                            if (s_bMonoWatcher)
                            {
                                FileSystemMonitor.Instance.AddCreateIgnoreFilter(rnEvt.Path);
                                FileSystemMonitor.Instance.AddDeleteIgnoreFilter(rnEvt.OldPath);
                            }
                            else
                                FileSystemMonitor.Instance.AddRenameIgnoreFilter(rnEvt.Path);
                            File.Move(absOldPath, absNewPath);
                        }

                        // The file's row is keyed by its old name and a parent id, so the move in
                        // the database is done first, by old name and old parent. The rename then
                        // finds it under the new parent by the same old name.
                        string oldName = Path.GetFileName(rnEvt.OldPath);
                        long? newParentId = DbAPI.Instance.GetFolderId(rnEvt.ParentPath);
                        if (String.Compare(rnEvt.OldParentPath, rnEvt.ParentPath) != 0)
                        {
                            // OldParentId cannot be null, but we lets check it to make sure
                            long? oldParentId = DbAPI.Instance.GetFolderId(rnEvt.OldParentPath);
                            if (oldParentId != null && newParentId != null && oldParentId != newParentId)
                            {
                                DbAPI.Instance.MoveFileByPath(oldName, oldParentId.Value, newParentId.Value);
                            }
                        }
                        if (newParentId != null)
                        {
                            DbAPI.Instance.RenameFileByPath(oldName, newParentId.Value, rnEvt.ItemName, evt.RelatedItem.RemoteName);
                        }
                    }
                    catch (System.Exception ex)
                    {
                        CheckRepeatedAndLogWarning(evt, "Failed to complete File.RENAMED operation: ", ex);
                        // All three filters are removed whichever ones were added, since removing
                        // unset filters is part of this path in both watcher modes.
                        FileSystemMonitor.Instance.RemoveRenameIgnoreFilter(rnEvt.Path);
                        FileSystemMonitor.Instance.RemoveCreateIgnoreFilter(rnEvt.Path);
                        FileSystemMonitor.Instance.RemoveDeleteIgnoreFilter(rnEvt.OldPath);
                        return new EventHandlingResult(EventHandlingResultEnum.IOException, ex);
                    }
                }
            }
            else if (evt.EventType == EEventType.Moved)
            {
                MovedEvent mvEvt = (MovedEvent)evt;
                string absOldPath = GetStorageAbsolutePath(mvEvt.OldPath);
                string absNewPath = GetStorageAbsolutePath(mvEvt.Path);
                if (absOldPath == null || absNewPath == null)
                    return new EventHandlingResult(EventHandlingResultEnum.ConsistencyError, "Event path is outside of the local storage folder");
                // The new parent's id is looked up before the move and is used for the database
                // update afterwards; a null id skips that update.
                long? newParentId = DbAPI.Instance.GetFolderId(mvEvt.ParentPath);

                // Uses the same source and target checks as a rename: already moved leads to the
                // database update, conflicting or absent targets skip, and otherwise the move is
                // done with delete and create filters.
                if (mvEvt.IsFolder)
                {
                    try
                    {
                        bool srcExists = Directory.Exists(absOldPath);
                        bool dstExists = Directory.Exists(absNewPath);
                        if (!srcExists)
                        {
                            logger.Warn("Failed to complete Folder.MOVED operation because source directory does not exist: " + absOldPath);
                            if (!dstExists)
                            {
                                logger.Error("Skipping Folder.MOVED operation both source and target does not exist: " + absNewPath);
                                return EventHandlingResult.SUCCESS;
                            }
                        }
                        else if (dstExists)
                        {
                            logger.Warn("Failed to complete Folder.MOVED operation because destination directory already exists: " + absNewPath);
                            return EventHandlingResult.SUCCESS;
                        }
                        else
                        {
                            // A folder move is filtered as a delete of the old path and a create
                            // of the new one, with both updating the watcher's directory cache.
                            FileSystemMonitor.Instance.AddDeleteIgnoreFilterAndUpdateDirCache(mvEvt.OldPath, absOldPath);
                            FileSystemMonitor.Instance.AddCreateIgnoreFilterAndUpdateDirCache(mvEvt.Path, absNewPath);
                            Directory.Move(absOldPath, absNewPath);
                        }
                    }
                    catch (System.Exception ex)
                    {
                        CheckRepeatedAndLogWarning(evt, "Failed to complete Folder.MOVED operation: ", ex);
                        FileSystemMonitor.Instance.RemoveDeleteIgnoreFilterAndUpdateDirCache(mvEvt.OldPath, absOldPath);
                        FileSystemMonitor.Instance.RemoveCreateIgnoreFilterAndUpdateDirCache(mvEvt.Path, absNewPath);
                        return new EventHandlingResult(EventHandlingResultEnum.IOException, ex);
                    }

                    if (newParentId != null)
                    {
                        // The folder row is found by its old path and given the new parent id.
                        DbAPI.Instance.MoveFolderByPath(mvEvt.OldPath, newParentId.Value);
                    }
                }
                else
                {
                    try
                    {
                        bool srcExists = File.Exists(absOldPath);
                        bool dstExists = File.Exists(absNewPath);
                        if (!srcExists)
                        {
                            logger.Warn("Failed to complete File.MOVED operation because source file does not exist: " + absOldPath);
                            if (!dstExists)
                            {
                                logger.Error("Skipping File.MOVED operation both source and target does not exist: " + absNewPath);
                                return EventHandlingResult.SUCCESS;
                            }
                        }
                        else if (dstExists)
                        {
                            logger.Warn("Failed to complete File.MOVED operation because destination file already exists: " + absNewPath);
                            return EventHandlingResult.SUCCESS;
                        }
                        else
                        {
                            FileSystemMonitor.Instance.AddDeleteIgnoreFilter(mvEvt.OldPath);
                            FileSystemMonitor.Instance.AddCreateIgnoreFilter(mvEvt.Path);
                            File.Move(absOldPath, absNewPath);
                        }
                    }
                    catch (System.Exception ex)
                    {
                        CheckRepeatedAndLogWarning(evt, "Failed to complete File.MOVED operation: ", ex);
                        FileSystemMonitor.Instance.RemoveDeleteIgnoreFilter(mvEvt.OldPath);
                        FileSystemMonitor.Instance.RemoveCreateIgnoreFilter(mvEvt.Path);
                        return new EventHandlingResult(EventHandlingResultEnum.IOException, ex);
                    }

                    // The file keeps its name across a move, so ItemName together with the old
                    // parent id identifies the row.
                    long? oldParentId = DbAPI.Instance.GetFolderId(mvEvt.OldParentPath);
                    if (newParentId != null && oldParentId != null)
                    {
                        DbAPI.Instance.MoveFileByPath(mvEvt.ItemName, oldParentId.Value, newParentId.Value);
                    }
                }
            }
            else if (evt.EventType == EEventType.Deleted)
            {
                // A delete checks that the item is known, skips no-sync items, and checks the path
                // before any disk work.
                if (evt.RelatedItem == null)
                {
                    string msg = "Server event is missing related file info";
                    logger.Error(msg);
                    return new EventHandlingResult(EventHandlingResultEnum.ConsistencyError, msg);
                }

                if (evt.RelatedItem.SyncDisabled) // Skip sync for items in no-sync folders
                {
                    return EventHandlingResult.SUCCESS;
                }

                string absolutePath = GetStorageAbsolutePath(evt.Path);
                if (absolutePath == null)
                    return new EventHandlingResult(EventHandlingResultEnum.ConsistencyError, "Event path is outside of the local storage folder");
                // Keeping the local copy leaves the file or folder on disk and marks it
                // sync-disabled both in the watcher and in the database, so the local item stops
                // syncing.
                if (evt.ConflictDetected?.ConflictResolutionOption == EConflictResolutionOption.KeepLocalIgnoreRemoteModification)
                {
                    FileSystemMonitor.Instance.AddSyncDisabledFilter(evt.Path);
                    if (evt.IsFolder)
                    {
                        DbAPI.Instance.UpdateFolderSyncFlag(evt.RelatedItem.RemoteId, true);
                    }
                    else
                    {
                        DbAPI.Instance.UpdateFileSyncFlag(evt.RelatedItem.RemoteId, true);
                    }
                }
                else if (evt.IsFolder)
                {
                    try
                    {
                        // Each entry below the folder gets a delete filter, built as evt.Path plus
                        // its path relative to the folder; the folder itself gets one last. For
                        // "docs" holding "a.txt" and "sub/b.txt" the filters are "docs/a.txt",
                        // "docs/sub", "docs/sub/b.txt" and then "docs".
                        if (Directory.Exists(absolutePath))
                        {
                            // The folder's contents are reported deleted too, each on its own.
                            foreach (string entry in Directory.GetFileSystemEntries(absolutePath, "*", SearchOption.AllDirectories))
                                FileSystemMonitor.Instance.AddDeleteIgnoreFilter(Path.Combine(evt.Path, Path.GetRelativePath(absolutePath, entry)));
                            FileSystemMonitor.Instance.AddDeleteIgnoreFilterAndUpdateDirCache(evt.Path, absolutePath);
                            Directory.Delete(absolutePath, true);
                        }
                        else
                        {
                            // A folder already gone from disk only logs a warning, and its
                            // database rows are still removed below.
                            logger.Warn("Folder.DELETE failed as it does not exist: " + evt.Path);
                        }
                    }
                    catch (System.Exception ex)
                    {
                        CheckRepeatedAndLogWarning(evt, "Failed to complete Folder.DELETED operation: ", ex);
                        FileSystemMonitor.Instance.RemoveDeleteIgnoreFilterAndUpdateDirCache(evt.Path, absolutePath);
                        return new EventHandlingResult(EventHandlingResultEnum.IOException, ex);
                    }

                    // Reached both after a real delete and when the folder was already missing.
                    DbAPI.Instance.DeleteFolderByPath(evt.Path);
                }
                else
                {
                    try
                    {
                        // A missing file is logged and the database row is still deleted, so
                        // repeated delete events do not fail.
                        if (File.Exists(absolutePath))
                        {
                            FileSystemMonitor.Instance.AddDeleteIgnoreFilter(evt.Path);
                            File.Delete(absolutePath);
                        }
                        else
                        {
                            logger.Warn("File.DELETE failed as it does not exist: " + evt.Path);
                        }
                    }
                    catch (System.Exception ex)
                    {
                        CheckRepeatedAndLogWarning(evt, "Failed to complete File.DELETED operation: ", ex);
                        FileSystemMonitor.Instance.RemoveDeleteIgnoreFilter(evt.Path);
                        return new EventHandlingResult(EventHandlingResultEnum.IOException, ex);
                    }

                    // The row is found by item name under the parent's id; with no parent row the
                    // database is left as it is.
                    long? parentId = DbAPI.Instance.GetFolderId(evt.ParentPath);
                    if (parentId != null)
                    {
                        DbAPI.Instance.DeleteFileByPath(evt.ItemName, parentId.Value);
                    }
                }
            }

            // Normally null here, since each download branch closes the stream and clears the
            // variable itself.
            if (tmpFileStream != null)
            {
                tmpFileStream.Close();
                tmpFileStream.DisposeObject();
            }

            // Delete temp file if exist
            if (tempFilePath != null)
                File.Delete(tempFilePath);

            // SUCCESS is returned for every branch that did not return earlier, including the skip
            // cases that only logged.
            return EventHandlingResult.SUCCESS;
        }
    }
}
