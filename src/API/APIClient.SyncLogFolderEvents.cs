using Norvinix.Dto;
using Norvinix.Util;
using log4net;
using Newtonsoft.Json;
using System.Security.Cryptography;
using static System.Runtime.CompilerServices.RuntimeHelpers;

namespace Norvinix.API
{
    internal partial class APIClient
	{
        /// <summary>
        /// Applies one folder event from the server's change log to accountFiles and queues the
        /// matching local change event. Any missing or inconsistent data sets FullSyncRequired
        /// instead of guessing, so the caller rebuilds from a full listing.
        /// </summary>
        private void HandleSyncLogFolderEvent(AuditLogResult result, List<FileSystemItem> accountFiles, AuditSyncLogEvent eventData)
        {
            // If we have a full sync request or accountFiles is null, just request a full sync
            if (result.FullSyncRequired || accountFiles == null)
            {
                // A null list is treated like an earlier full sync request. The flag is set so the
                // caller sees the request no matter which condition triggered it.
                result.FullSyncRequired = true;
                return;
            }

            // Note: We use and require that the event data has a generic folder structure - even if we actually receive a dynamic object
            switch (eventData.@event ?? "")
            {
                case "folderNew":
                case "folderRestore":
                    {
                        string parentFolderUID = eventData.entityUid;
                        dynamic? data = eventData.data;
                        if (data != null)
                        {
                            string newFolderUID = data.uid;
                            string newFolderName = data.name;

                            // Find parent folder
                            int parentFolderIndex = accountFiles.FindIndex(i => !i.IsFile && i.RemoteId == parentFolderUID);
                            if (parentFolderIndex < 0)
                            {
                                logger.Error($"'{eventData.@event}' event received for {newFolderName}({newFolderUID}) in a folder that does not exist '{parentFolderUID}'");
                                result.FullSyncRequired = true;
                                return;
                            }
                            FileSystemItem parentFolder = accountFiles[parentFolderIndex];

                            //
                            // Validate the request - We only validate the top-level folder (since it is the only thing we do not create)
                            //
                            if (accountFiles.Any(f => !f.IsFile && f.Parent == parentFolder && f.RemoteId == newFolderUID))
                            {
                                logger.Warn($"'{eventData.@event}' event received for existing {newFolderName}({newFolderUID}) in folder '{parentFolderUID}'");
                                return;
                            }

                            //Build events list - We don't add subfolders or files because we create them in single folder requests - i.e. don't need them in sync log events
                            FileSystemItem newFolder = ToFolder(
                                newFolderUID,                       //string? remoteId
                                newFolderName,                      //string? remoteName
                                eventData.time,                     //string? remoteModifiedAt
                                parentFolder,                       //FileSystemItem parent
                                accountFiles.Where(f => f.Parent == parentFolder && !f.IsFile)      //IEnumerable<FileSystemItem>? folders = null
                                );                  

                            // Insert new folder into accountFiles
                            accountFiles.Insert(parentFolderIndex + 1, newFolder);

                            // Only the top-level folder gets a created event. Its contents arrive
                            // through separate folder requests.
                            result.SyncLogEventQueue.AddLast(newFolder.ToCreatedEvent());
                        }
                        else
                        {
                            logger.Error($"'{eventData.@event}'({eventData.uid}) event missing event data");
                            result.FullSyncRequired = true;
                        }
                        break;
                    }
                case "folderDelete":
                    {
                        dynamic? data = eventData.data;
                        if (data != null)
                        {
                            string deletedFolderUID = data.uid;

                            // Find folder (in case it does not exist locally - it was already deleted)
                            string deletedFolderName = data.name;
                            // Folders are matched by remote uid alone, in any parent.
                            FileSystemItem? folderToDelete = accountFiles.FirstOrDefault(f => !f.IsFile && f.RemoteId == deletedFolderUID);

                            if(folderToDelete != null)
                            {
                                // Add to queue before we delete
                                result.SyncLogEventQueue.AddLast(folderToDelete.ToDeletedEvent());

                                // Remove the local folder and its children 
                                RemoveFolder(accountFiles, folderToDelete).Clear();
                            }
                            else
                            {
                                logger.Error($"'{eventData.@event}' event received for {deletedFolderName}({deletedFolderUID})  but it does not exist");
                                result.FullSyncRequired = true;
                                return;
                            }
                        }
                        else
                        {
                            logger.Error($"'{eventData.@event}'({eventData.uid}) event missing event data");
                            result.FullSyncRequired = true;
                        }
                        break;
                    }
                case "folderName":
                    {
                        // Find folder to update
                        string? newFolderName = eventData.data; 
                        if(newFolderName != null)
                        {
                            string folderUID = eventData.entityUid;
                            FileSystemItem? renamedFolder = accountFiles.FirstOrDefault(f => !f.IsFile && f.RemoteId == folderUID);
                            if (renamedFolder != null)
                            {
                                // Setup queue event - but don't add yet
                                RenamedEvent renamedEvent = new RenamedEvent(renamedFolder.Path, renamedFolder.Parent!.Path);

                                renamedEvent.IsFolder = !renamedFolder.IsFile;

                                // Change the name
                                renamedFolder.RemoteName = newFolderName;
                                renamedFolder.Rename(NameUtils.ToValidFileName(newFolderName));

                                // Find name conflict - add runningNumber until no conflict
                                IEnumerable<FileSystemItem> siblingFolders = accountFiles.Where(f => !f.IsFile && f.Parent == renamedFolder.Parent && f.RemoteId != folderUID);
                                int nextRunningNumber = 1;
                                while (siblingFolders.FirstOrDefault(i => i.Name == renamedFolder.Name) != null)
                                {
                                    renamedFolder.GenerateNewUniqueName(nextRunningNumber++);
                                }

                                // Update cached paths in all children
                                NameUtils.UpdateCachedFolderPaths(renamedFolder, accountFiles);

                                // Finalize queue event
                                renamedEvent.Path = renamedFolder.Path;
                                // The parent path is taken from the final path after any
                                // unique-name change. It becomes an empty string when
                                // GetDirectoryName returns null, as it does for a root path.
                                renamedEvent.ParentPath = Path.GetDirectoryName(renamedFolder.Path) ?? "";
                                renamedEvent.ItemName = renamedFolder.Name;
                                renamedEvent.RelatedItem = renamedFolder;

                                result.SyncLogEventQueue.AddLast(renamedEvent);
                            }
                            else
                            {
                                logger.Error($"'{eventData.@event}' event received for {newFolderName}({folderUID}) but it does not exist");
                                result.FullSyncRequired = true;
                            }
                        }
                        else
                        {
                            logger.Error($"'{eventData.@event}'({eventData.uid}) event missing event data");
                            result.FullSyncRequired = true;
                        }
                       break;
                    }
                case "folderMove":
                    {
                        // Note: We should never modify the accountFiles list until we are 100% sure that we cannot fail with another full sync request.
                        //       If we need to work around that (e.g. to avoid duplicating work) we can set accountFiles = null after a full sync is requested
                        //       I.e. accountFiles = null means there is no way we can continue.

                        string folderUID = eventData.entityUid;

                        dynamic? data = eventData.data;
                        if (data != null)
                        {
                            // A move without a target cannot be placed, so it requests a full
                            // sync.
                            if(data.target == null)
                            {
                                logger.Error($"'{eventData.@event}'({eventData.uid}) event missing event data 'target' property");
                                result.FullSyncRequired = true;
                                return;
                            }

                            // A missing target uid becomes an empty string. That matches no folder
                            // and falls into the full sync path below.
                            string targetParentUID = data.target.uid ?? "";

                            // Both the moved folder and the target are looked up and checked
                            // before anything is removed. This keeps accountFiles untouched on
                            // every path that asks for a full sync.
                            FileSystemItem? movedFolder = accountFiles.FirstOrDefault(f => !f.IsFile && f.RemoteId == folderUID);
                            FileSystemItem? targetFolder = accountFiles.FirstOrDefault(f => !f.IsFile && f.RemoteId == targetParentUID);
                            if(movedFolder == null)
                            {
                                logger.Error($"'{eventData.@event}' event received for '{folderUID}'  but it does not exist");
                                result.FullSyncRequired = true;
                                return;
                            }
                            if (targetFolder == null)
                            {
                                logger.Error($"'{eventData.@event}' event received for '{folderUID}'  but target folder '{targetParentUID}' does not exist");
                                result.FullSyncRequired = true;
                                return;
                            }

                            //
                            // Perform move 
                            //
                            DeletedEvent deletedEvent = movedFolder.ToDeletedEvent();

                            // Remove source folder data
                            List<FileSystemItem> movedItems = RemoveFolder(accountFiles, movedFolder);

                            // The target folder we are moving the source folder into
                            int parentDestinationIndex = accountFiles.FindIndex(i => i == targetFolder);

                            // Perform name-check and adjust moved folder name if needed
                            IEnumerable<FileSystemItem> siblingFolders = accountFiles.Where(f => !f.IsFile && f.Parent == targetFolder && f.RemoteId != folderUID);
                            int nextRunningNumber = 1;

                            // Make sure name is valid and then search for conflicts
                            movedFolder.Rename(NameUtils.ToValidFolderName(movedFolder.RemoteName!));
                            while (siblingFolders.FirstOrDefault(i => i.Name == movedFolder.Name) != null)
                            {
                                movedFolder.GenerateNewUniqueName(nextRunningNumber++);
                            }

                            // Assign new parent now
                            movedFolder.Parent = targetFolder;

                            // Restore source folder data at target location
                            while (movedItems.Count > 0)
                            {
                                // Taking items from the end and always inserting at the same index
                                // keeps their original order. For example, [A, B, C] is inserted
                                // as C, then B before C, then A before B, giving target, A, B, C.
                                FileSystemItem item = movedItems[movedItems.Count - 1];
                                accountFiles.Insert(parentDestinationIndex + 1, item);
                                movedItems.RemoveAt(movedItems.Count - 1);
                            }

                            // Update cached paths in all children
                            NameUtils.UpdateCachedFolderPaths(movedFolder, accountFiles);

                            // Generate complete list from movedFolder
                            CreatedEvent createdEvent = movedFolder.ToCreatedEvent();

                            // The move is queued as one event pairing the old location's deletion
                            // with the new location's creation.
                            result.SyncLogEventQueue.AddLast(new MovedEvent(deletedEvent, createdEvent));
                        }
                        else
                        {
                            logger.Error($"'{eventData.@event}'({eventData.uid}) event missing event data");
                            result.FullSyncRequired = true;
                        }
                        break;
                    }
                default:
                    result.FullSyncRequired = true;
                    logger.Error("Unsupported 'folder' event received: " + eventData.@event + ", full sync will be performed");
                    break;
            }
        }
    }
}
