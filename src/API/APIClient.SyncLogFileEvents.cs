/*
 * Applies single file events from the audit sync log to an in-memory list of account items,
 * keeping the list in step with the remote side without a full rescan. For each handled event, the
 * item is looked up by its remote id, the list is changed in place, and a matching created,
 * deleted, renamed, moved or changed event is queued on the result. When the data is missing or
 * does not match the list, or the event type is not handled, the result is flagged for a full sync
 * instead. Once that flag is set, later events return at once and change nothing. RemoveFolder
 * takes a folder and everything beneath it out of the same list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows.Forms;
using Norvinix.Dto;
using Norvinix.Util;

namespace Norvinix.API
{
    internal partial class APIClient
    {
        /// <summary>
        /// Handles one event per call. Each branch either updates accountFiles and queues exactly
        /// one event, sets FullSyncRequired, or (for a duplicate new file) only logs a warning.
        /// </summary>
        private void HandleSyncLogFileEvent(AuditLogResult result, List<FileSystemItem> accountFiles, AuditSyncLogEvent eventData)
        {
            // A null list or an earlier failure means the local picture can no longer be trusted,
            // so no further incremental changes are applied.
            if (result.FullSyncRequired || accountFiles == null)
            {
                result.FullSyncRequired = true;
                return;
            }

            string eventType = eventData.@event ?? "";

            // For new and restored files, entityUid is the parent folder and data carries the
            // file's own uid and name.
            if (eventType == "fileNew" || eventType == "fileRestore")
            {
                string parentFolderUID = eventData.entityUid;
                dynamic data = eventData.data;
                if (data != null)
                {
                    string newFileUID = (string)data.uid;
                    string newFileName = (string)data.name;

                    FileSystemItem targetFolder = accountFiles.FirstOrDefault(f => !f.IsFile && f.RemoteId == parentFolderUID);
                    if (targetFolder == null)
                    {
                        logger.Error($"'{eventType}' event received for {newFileName}({newFileUID}) in a folder that does not exist '{parentFolderUID}'");
                        result.FullSyncRequired = true;
                        return;
                    }

                    // The new file is inserted right after the folder's existing contents, so it
                    // lands next to its siblings in the list.
                    int lastIndex = FindLastIndexOfFolderContents(accountFiles, targetFolder);
                    IEnumerable<FileSystemItem> folderFiles = accountFiles.Where(f => f.IsFile && f.Parent == targetFolder);
                    // A repeat of an already-known file is only logged and does not force a full
                    // sync.
                    if (folderFiles.Any(f => f.RemoteId == newFileUID))
                    {
                        logger.Warn($"'{eventType}' event received for existing {newFileName}({newFileUID}) in folder '{parentFolderUID}'");
                        return;
                    }

                    // folderFiles is a lazy query, but ToFile runs before the insert, so it sees
                    // only the files already in the folder.
                    FileSystemItem newFile = ToFile(newFileUID, newFileName, eventData.time, targetFolder, folderFiles);
                    accountFiles.Insert(lastIndex + 1, newFile);
                    result.SyncLogEventQueue.AddLast(newFile.ToCreatedEvent());
                    return;
                }

                logger.Error($"'{eventType}'({eventData.uid}) event missing event data");
                result.FullSyncRequired = true;
                return;
            }

            if (eventType == "fileDelete")
            {
                dynamic data = eventData.data;
                if (data != null)
                {
                    string deletedFileUID = (string)data.uid;
                    string deletedFileName = (string)data.name;

                    // The lookup covers every file in the list by uid, not just one folder, and
                    // the deleted event is built before the item leaves the list.
                    FileSystemItem deletedFile = accountFiles.FirstOrDefault(f => f.IsFile && f.RemoteId == deletedFileUID);
                    if (deletedFile != null)
                    {
                        result.SyncLogEventQueue.AddLast(deletedFile.ToDeletedEvent());
                        accountFiles.Remove(deletedFile);
                        return;
                    }

                    logger.Error($"'{eventType}' event received for {deletedFileName}({deletedFileUID})  but it does not exist");
                    result.FullSyncRequired = true;
                    return;
                }

                logger.Error($"'{eventType}'({eventData.uid}) event missing event data");
                result.FullSyncRequired = true;
                return;
            }

            if (eventType == "fileName")
            {
                // For renames, data is the new name string itself rather than an object with uid
                // and name fields.
                string newName = (string)eventData.data;
                if (newName != null)
                {
                    string fileUID = eventData.entityUid;
                    FileSystemItem renamedFile = accountFiles.FirstOrDefault(f => f.IsFile && f.RemoteId == fileUID);
                    if (renamedFile != null)
                    {
                        // The event is created before Rename, so it starts out holding the old
                        // path and old parent path.
                        RenamedEvent renamedEvent = new RenamedEvent(renamedFile.Path, renamedFile.Parent.Path);
                        renamedEvent.IsFolder = !renamedFile.IsFile;
                        renamedFile.RemoteName = newName;
                        // RemoteName keeps the server name as given, while the local Name is made
                        // valid for the file system.
                        renamedFile.Rename(NameUtils.ToValidFileName(newName));

                        // The siblings query excludes the renamed file and is re-run on each loop
                        // pass. For example, if "a.txt" is taken, GenerateNewUniqueName(1) is
                        // tried, then (2), until no other file in the folder has the same name.
                        IEnumerable<FileSystemItem> siblings = accountFiles.Where(f => f.IsFile && f.Parent == renamedFile.Parent && f.RemoteId != fileUID);
                        int counter = 1;
                        while (siblings.FirstOrDefault(f => f.Name == renamedFile.Name) != null)
                        {
                            renamedFile.GenerateNewUniqueName(counter++);
                        }

                        // Cached paths are refreshed only after the final name is settled, and the
                        // event's new path is read after that refresh.
                        NameUtils.UpdateCachedFolderPaths(renamedFile, accountFiles);
                        renamedEvent.Path = renamedFile.Path;
                        // GetDirectoryName returns null for a root path, which becomes an empty
                        // parent path.
                        renamedEvent.ParentPath = Path.GetDirectoryName(renamedFile.Path) ?? "";
                        renamedEvent.ItemName = renamedFile.Name;
                        renamedEvent.RelatedItem = renamedFile;
                        result.SyncLogEventQueue.AddLast(renamedEvent);
                        return;
                    }

                    logger.Error($"'{eventType}' event received for {newName}({fileUID}) but it does not exist");
                    result.FullSyncRequired = true;
                    return;
                }

                logger.Error($"'{eventType}'({eventData.uid}) event missing event data");
                result.FullSyncRequired = true;
                return;
            }

            if (eventType == "fileMove")
            {
                // For moves, entityUid is the file and data.target.uid is the destination folder.
                // A missing target uid becomes "", which then has to match a folder's RemoteId.
                string fileUID = eventData.entityUid;
                dynamic data = eventData.data;
                if (data != null)
                {
                    dynamic target = data.target;
                    if (target == null)
                    {
                        logger.Error($"'{eventType}'({eventData.uid}) event missing event data 'target' property");
                        result.FullSyncRequired = true;
                        return;
                    }

                    string targetParentUID = (string)target.uid ?? "";
                    FileSystemItem movedFile = accountFiles.FirstOrDefault(f => f.IsFile && f.RemoteId == fileUID);
                    FileSystemItem targetFolder = accountFiles.FirstOrDefault(f => !f.IsFile && f.RemoteId == targetParentUID);
                    if (movedFile == null)
                    {
                        logger.Error($"'{eventType}' event received for '{fileUID}'  but it does not exist");
                        result.FullSyncRequired = true;
                        return;
                    }
                    if (targetFolder == null)
                    {
                        logger.Error($"'{eventType}' event received for '{fileUID}'  but target folder '{targetParentUID}' does not exist");
                        result.FullSyncRequired = true;
                        return;
                    }

                    // The deleted half of the move is captured while the file still has its old
                    // parent and path.
                    DeletedEvent deletedEvent = movedFile.ToDeletedEvent();
                    // The file is removed before the target index is found, so its old position
                    // cannot shift or skew that index.
                    accountFiles.Remove(movedFile);
                    int lastIndex = FindLastIndexOfFolderContents(accountFiles, targetFolder);
                    IEnumerable<FileSystemItem> siblings = accountFiles.Where(f => f.Parent == targetFolder && f.IsFile && f.RemoteId != fileUID);
                    int counter = 1;
                    // The name is rebuilt from RemoteName, so any suffix added for uniqueness in
                    // the old folder is dropped before checking clashes in the new one.
                    movedFile.Rename(NameUtils.ToValidFileName(movedFile.RemoteName));
                    while (siblings.FirstOrDefault(f => f.Name == movedFile.Name) != null)
                    {
                        movedFile.GenerateNewUniqueName(counter++);
                    }

                    // Parent is set only after the uniqueness loop, then the file is inserted and
                    // its paths refreshed before the created half is built.
                    movedFile.Parent = targetFolder;
                    accountFiles.Insert(lastIndex + 1, movedFile);
                    NameUtils.UpdateCachedFolderPaths(movedFile, accountFiles);
                    CreatedEvent createdEvent = movedFile.ToCreatedEvent();
                    result.SyncLogEventQueue.AddLast(new MovedEvent(deletedEvent, createdEvent));
                    return;
                }

                logger.Error($"'{eventType}'({eventData.uid}) event missing event data");
                result.FullSyncRequired = true;
                return;
            }

            if (eventType == "fileContentChange")
            {
                string fileUID = eventData.entityUid;
                // This lookup does not filter on IsFile, so any item whose remote id matches is
                // treated as changed.
                FileSystemItem changedFile = accountFiles.FirstOrDefault(f => f.RemoteId == fileUID);
                if (changedFile != null)
                {
                    changedFile.LastModifiedTSUnix = eventData.time;
                    // The new timestamp comes from the event time, and the flag marks that a new
                    // version was reported by the sync log.
                    changedFile.SyncLogNewVersion = true;
                    result.SyncLogEventQueue.AddLast(changedFile.ToChangedEvent());
                    return;
                }

                logger.Error($"'{eventType}' event received for file '{fileUID}' but it does not exist");
                result.FullSyncRequired = true;
                return;
            }

            result.FullSyncRequired = true;
            logger.Error("Unsupported 'file' event received: " + eventType + ", full sync will be performed");
        }

        /// <summary>
        /// Returns removedFolder followed by each descendant taken out of the list. RemoveAll
        /// checks items in list order, so a deeper item is caught only if its parent was met
        /// earlier. For example, with folder A at index 3, subfolder B at 4 and file c in B at 5,
        /// the result is [A, B, c].
        /// </summary>
        private List<FileSystemItem> RemoveFolder(List<FileSystemItem> accountFiles, FileSystemItem removedFolder)
        {
            List<FileSystemItem> removedContents = new List<FileSystemItem>();
            removedContents.Add(removedFolder);
            accountFiles.RemoveAll(f =>
            {
                // Items without a parent are always kept, and this check comes before the identity
                // test, so a parentless removedFolder also stays in the list.
                if (f.Parent == null)
                {
                    return false;
                }
                if (f.IsFile && removedContents.Contains(f.Parent))
                {
                    removedContents.Add(f);
                    return true;
                }
                if (!f.IsFile && removedContents.Contains(f.Parent))
                {
                    removedContents.Add(f);
                    return true;
                }
                // removedFolder is already first in removedContents, so it is removed here without
                // being added a second time.
                return f == removedFolder;
            });
            return removedContents;
        }
    }
}
