/*
 * Scans a local folder tree into a flat list of FileSystemItem objects and compares such lists
 * with an earlier state. GetFSState drives the scan: GetFileSystemItems walks the directories
 * recursively, then each file gets MD5 and SHA-256 hashes from GetFileHash and a modification
 * time. CompareStates matches a scanned list against database items by relative path and fills a
 * DBFSDiff with added, deleted and changed items. CompareStatesByRemoteUID matches items of one
 * account by remote id and records rename, move, delete, create and change events in a UIDDiff.
 * Most loops poll ProcessUtils.IsApplicationShutdownRequested and return a partial result once it
 * is set.
 */
using log4net;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Collections.Generic;
using Norvinix.Util;
using Norvinix.Dto;
using System.Linq;

namespace Norvinix
{
    /// <summary>
    /// Static helpers only; the logger and the empty-hash marker are the only shared state.
    /// </summary>
    class FileSystemScanner
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(FileSystemScanner));

        /// <summary>
        /// Shared zero-length result meaning no hash could be computed; callers test Length rather
        /// than null.
        /// </summary>
        private static readonly string[] NO_HASH = new string[0];
        /// <summary>
        /// Appends the entries under absolutePath to folderContents in pre-order: first the files
        /// of the folder, then each subfolder, each followed at once by its own contents. Every
        /// item's Path is made relative to monitoredPath, so the root of the scan maps to an empty
        /// path.
        /// </summary>
        public static void GetFileSystemItems(LinkedList<FileSystemItem> folderContents, string monitoredPath, string absolutePath, FileSystemItem parent)
        {
            // A shutdown request ends the walk early and leaves a partial list.
            if (ProcessUtils.IsApplicationShutdownRequested())
            {
                return;
            }
            // Iterate through each file and folder in the current directory
            foreach (string filePath in Directory.GetFiles(absolutePath))
            {
                string fileName = Path.GetFileName(filePath);
                // A file whose lower-cased name equals the database folder name is skipped at
                // every depth.
                if (!DbAPI.DB_FOLDER_NAME.Equals(fileName.ToLower()))
                {
                    folderContents.AddLast(new FileSystemItem(true, Path.GetRelativePath(monitoredPath, filePath), fileName, parent));
                }
            }

            foreach (string folderPath in Directory.GetDirectories(absolutePath))
            {
                // Checked per subfolder as well, so a deep tree stops between recursions.
                if (ProcessUtils.IsApplicationShutdownRequested())
                {
                    return;
                }
                string folderName = Path.GetFileName(folderPath);
                // ignore cache db folder only at the top level account folder
                if (parent.Parent != null || !DbAPI.DB_FOLDER_NAME.Equals(folderName.ToLower()))
                {
                    // A folder named like the database folder is skipped only when parent has no
                    // parent, i.e. directly under the scan root; deeper folders of that name are
                    // kept. The folder is appended before recursing, so a parent always precedes
                    // its children in the list.
                    var folder = new FileSystemItem(false, Path.GetRelativePath(monitoredPath, folderPath), folderName, parent);
                    // Recursively process  - subfolders
                    folderContents.AddLast(folder);
                    GetFileSystemItems(folderContents, monitoredPath, folderPath, folder);
                }
            }
        }

        /// <summary>
        /// Returns { MD5 string, SHA-256 string } made with NameUtils.ByteArrayToString, or NO_HASH
        /// when a hash is missing or any exception occurs, which is logged.
        /// </summary>
        public static string[] GetFileHash(string sFilePath)
        {
            try
            {
                using var md5 = MD5.Create();
                using var sha256 = SHA256.Create();
                int numBytesRead = 0;
                // FileShare.ReadWrite lets the file be opened while another process still has it
                // open for writing; the hash then reflects whatever bytes were read.
                using (var stream = new FileStream(sFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    const int BufferSize = 4096;

                    byte[] buffer = new byte[BufferSize];
                    // Both hashes are fed from the same 4096-byte reads, so the file is read once;
                    // only numBytesRead bytes of the buffer count on the final short read.
                    while ((numBytesRead = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        md5.TransformBlock(buffer, 0, numBytesRead, null, 0);
                        sha256.TransformBlock(buffer, 0, numBytesRead, null, 0);
                    }
                    // A zero-length final block completes each hash; Hash is only filled after
                    // TransformFinalBlock.
                    md5.TransformFinalBlock(buffer, 0, 0);
                    sha256.TransformFinalBlock(buffer, 0, 0);
                }
                byte[] md5Hash = md5.Hash;
                byte[] sha256Hash = sha256.Hash;
                if (md5Hash == null)
                {
                    logger.Info(sFilePath + " file MD5 hash unavailable");
                    return NO_HASH;
                }
                if (sha256Hash == null)
                {
                    logger.Info(sFilePath + " file SHA256 hash unavailable");
                    return NO_HASH;
                }
                // Callers index [0] as MD5 and [1] as SHA-256.
                return new string[] { NameUtils.ByteArrayToString(md5Hash), NameUtils.ByteArrayToString(sha256Hash) };
            }
            catch (Exception err)
            {
                // Errors such as a locked or vanished file fall through to NO_HASH instead of
                // stopping the scan.
                logger.Error("Error calculating hash for file: " + sFilePath, err);
            }
            return NO_HASH;
        }

        /// <summary>
        /// Scans LocalConfiguration.Settings.LocalStoragePath and returns the root item followed by
        /// every scanned item, with files carrying hashes and modification times. The root has an
        /// empty relative path, the last path segment as name and no parent.
        /// </summary>
        public static LinkedList<FileSystemItem> GetFSState()
        {
            string sLocalMonitoredFolderPath = LocalConfiguration.Settings.LocalStoragePath;
            LinkedList<FileSystemItem> result = new LinkedList<FileSystemItem>();
            FileSystemItem rootFolder = new FileSystemItem(false, "", Path.GetFileName(sLocalMonitoredFolderPath), null);
            result.AddLast(rootFolder);
            GetFileSystemItems(result, sLocalMonitoredFolderPath, sLocalMonitoredFolderPath, rootFolder);
            // The tree is collected first and hashed in a second pass, so a shutdown during
            // hashing still returns the full item list with only part of it hashed.
            for (LinkedListNode<FileSystemItem> node = result.First; node != null; node = node.Next)
            {
                if (ProcessUtils.IsApplicationShutdownRequested())
                {
                    return result;
                }
                FileSystemItem fsItem = node.Value;
                if (fsItem.IsFile)
                {
                    string absolutePath = Path.Combine(sLocalMonitoredFolderPath, fsItem.Path);
                    string[] hashes = GetFileHash(absolutePath);
                    // On failure MD5 and SHA256 keep whatever values the item already had.
                    if (hashes.Length != 0)
                    {
                        fsItem.MD5 = hashes[0];
                        fsItem.SHA256 = hashes[1];
                    }
                    // Unix seconds, e.g. a UTC write time one minute after the Unix epoch becomes
                    // 60.
                    fsItem.LastModifiedTSUnix = ((DateTimeOffset)new FileInfo(absolutePath).LastWriteTimeUtc).ToUnixTimeSeconds();
                }
            }
            return result;
        }

        /// <summary>
        /// Feeds every account's item list into the list overload, so all accounts share one
        /// accountMap; a null state leaves the map unchanged.
        /// </summary>
        private static void InitUIDFolderMap(DBFilesystemState dbState, Dictionary<string, FilesAndFoldersPerAccount> accountMap)
        {
            if (dbState == null)
            {
                return;
            }
            foreach (KeyValuePair<string, LinkedList<FileSystemItem>> pair in dbState.FoldersPerAccount)
            {
                InitUIDFolderMap(pair.Value, accountMap);
            }
        }
        /// <summary>
        /// Indexes a stored tree by remote id, per account UID: folders by their own RemoteId,
        /// files grouped by their parent folder's RemoteId. The account folder of an account must
        /// come before that account's items, because items look up their entry in accountMap by
        /// UID.
        /// </summary>
        private static void InitUIDFolderMap(LinkedList<FileSystemItem> serverState, Dictionary<string, FilesAndFoldersPerAccount> accountMap)
        {
            for (LinkedListNode<FileSystemItem> node = serverState.First; node != null;)
            {
                FileSystemItem serverItem = node.Value;
                if (serverItem.Parent == null)
                {
                    //root folder, do not process
                    node = node.Next;
                    continue;
                }
                if (serverItem.IsAccountFolder)
                {
                    // Only the first account folder seen for a UID creates the entry; later ones
                    // are ignored.
                    if (!accountMap.ContainsKey(serverItem.Account.UID))
                    {
                        accountMap.Add(serverItem.Account.UID, new FilesAndFoldersPerAccount(serverItem));
                    }
                    node = node.Next;
                    continue;
                }
                FilesAndFoldersPerAccount accountCachedFiles = accountMap[serverItem.Account.UID];
                if (accountCachedFiles == null)
                {
                    throw new Exception("File or folder encountered before corresponding account");
                }
                if (serverItem.IsFile)
                {
                    List<FileSystemItem> list;
                    // Files are grouped by the remote id of their folder, so a file is only found
                    // again when it is still in the same folder.
                    string folderUID = serverItem.Parent.RemoteId;
                    if (accountCachedFiles.FileUIDMap.ContainsKey(folderUID))
                    {
                        list = accountCachedFiles.FileUIDMap[folderUID];
                    }
                    else
                    {
                        list = new List<FileSystemItem>();
                        accountCachedFiles.FileUIDMap.Add(folderUID, list);
                    }
                    list.Add(serverItem);
                }
                else
                {
                    // Dictionary.Add throws on a second folder with the same RemoteId in one
                    // account.
                    accountCachedFiles.FolderUIDMap.Add(serverItem.RemoteId, serverItem);
                }
                node = node.Next;
            }
        }

        /// <summary>
        /// Indexes database items by path: folders by their own path (a duplicate path throws),
        /// files grouped by their parent folder's path. Every file needs a non-null Parent.
        /// </summary>
        private static void InitDbFolderMap(LinkedList<FileSystemItem> dbState, Dictionary<string, FileSystemItem> dbFolderPathMap, Dictionary<string, List<FileSystemItem>> dbFilePathMap)
        {
            for (LinkedListNode<FileSystemItem> node = dbState.First; node != null; node = node.Next)
            {
                FileSystemItem dbItem = node.Value;
                if (dbItem.IsFile)
                {
                    List<FileSystemItem> list;
                    string parentPath = dbItem.Parent.Path;
                    if (dbFilePathMap.ContainsKey(parentPath))
                    {
                        list = dbFilePathMap[parentPath];
                    }
                    else
                    {
                        list = new List<FileSystemItem>();
                        dbFilePathMap.Add(parentPath, list);
                    }
                    list.Add(dbItem);
                }
                else
                {
                    dbFolderPathMap.Add(dbItem.Path, dbItem);
                }
            }
        }
        /// <summary>
        /// Compares database items with scanned items by relative path. Matched items are removed
        /// from the path maps, so what is left in them afterwards is reported as deleted. With
        /// bRemoteIdAvailable, entries that a deleted or added parent folder already covers are
        /// dropped.
        /// </summary>
        public static DBFSDiff CompareStates(LinkedList<FileSystemItem> dbState, LinkedList<FileSystemItem> fsState, bool bRemoteIdAvailable)
        {
            DBFSDiff result = new DBFSDiff();
            if (ProcessUtils.IsApplicationShutdownRequested())
            {
                return result;
            }
            Dictionary<string, FileSystemItem> dbFolderPathMap = new Dictionary<string, FileSystemItem>();
            Dictionary<string, List<FileSystemItem>> dbFilePathMap = new Dictionary<string, List<FileSystemItem>>();
            // The maps are filled from dbState and then consumed; dbState itself is not changed.
            InitDbFolderMap(dbState, dbFolderPathMap, dbFilePathMap);
            // Matched folder paths are collected here and removed from dbFolderPathMap after the
            // loop.
            HashSet<string> sameDbFolderForFSInserted = new HashSet<string>();
            List<FileSystemItem> foldersInserted = new List<FileSystemItem>();
            List<FileSystemItem> folderDeleted = new List<FileSystemItem>();
            for (LinkedListNode<FileSystemItem> node = fsState.First; node != null; node = node.Next)
            {
                if (ProcessUtils.IsApplicationShutdownRequested())
                {
                    return result;
                }
                FileSystemItem fsItem = node.Value;
                if (fsItem.IsFile)
                {
                    // A file without a parent, or whose parent path is unknown to the database, is
                    // added outright.
                    string parentPath = fsItem.Parent?.Path;
                    if (parentPath != null && dbFilePathMap.ContainsKey(parentPath))
                    {
                        List<FileSystemItem> fileList = dbFilePathMap[parentPath];
                        FileSystemItem dbItem = null;
                        // Within the parent folder files are matched by exact, case-sensitive
                        // name.
                        foreach (FileSystemItem listFile in fileList)
                        {
                            if (listFile.Name == fsItem.Name)
                            {
                                dbItem = listFile;
                                break;
                            }
                        }
                        if (dbItem != null)
                        {
                            // Removing the match keeps it out of the deletion pass and stops a
                            // second file of the same name matching it again.
                            fileList.Remove(dbItem);
                            // A sync-disabled item is never reported as changed. SyncLogNewVersion
                            // forces a change report once and is then cleared on the scanned item.
                            if (!dbItem.SyncDisabled && (dbItem.SHA256 != fsItem.SHA256 || fsItem.SyncLogNewVersion))
                            {
                                fsItem.SyncLogNewVersion = false;
                                // AddFirst, so changed items end up in reverse scan order.
                                result.ChangedDBItems.AddFirst(dbItem);
                            }
                        }
                        else
                        {
                            result.AddedDBItems.AddLast(fsItem);
                        }
                    }
                    else
                    {
                        result.AddedDBItems.AddLast(fsItem);
                    }
                }
                else //folder
                {
                    string fsFolderPath = fsItem.Path;
                    // Folders are matched by full relative path, so a renamed or moved folder
                    // shows up as one added and one deleted folder.
                    if (!dbFolderPathMap.ContainsKey(fsFolderPath))
                    {
                        result.AddedDBItems.AddLast(fsItem);
                        foldersInserted.Add(fsItem);
                    }
                    else
                    {
                        sameDbFolderForFSInserted.Add(fsFolderPath);
                        FileSystemItem dbFolder = dbFolderPathMap[fsFolderPath];
                        // The scanned folder takes the database Id of its match.
                        fsItem.Id = dbFolder.Id;
                    }
                }
            }
            foreach (string key in sameDbFolderForFSInserted)
            {
                dbFolderPathMap.Remove(key);
            }
            sameDbFolderForFSInserted.Clear();
            if (ProcessUtils.IsApplicationShutdownRequested())
            {
                return result;
            }

            // Every database folder left here had no scanned counterpart.
            foreach (string key in dbFolderPathMap.Keys)
            {
                FileSystemItem remainingDBFolder = dbFolderPathMap[key];
                // A missing account folder aborts at once: the result keeps the added items and
                // any deletions gathered so far, plus the folder name, and the file deletions
                // below are not added.
                if (remainingDBFolder.IsAccountFolder)
                {
                    logger.Error("Account folder '" + remainingDBFolder.Name + "' DELETE operation detected, stopping sync, cannot continue.");
                    result.AccountFolderDeleteDetected = remainingDBFolder.Name;
                    return result;
                }
                result.DeleteDBItems.AddLast(remainingDBFolder);
                folderDeleted.Add(remainingDBFolder);
            }


            if (ProcessUtils.IsApplicationShutdownRequested())
            {
                return result;
            }

            // Database files left in any list had no scanned file of the same name in the same
            // folder.
            foreach (List<FileSystemItem> remainingFiles in dbFilePathMap.Values)
            {
                remainingFiles.ForEach(f =>
                {
                    result.DeleteDBItems.AddLast(f);
                });
            }
            if (ProcessUtils.IsApplicationShutdownRequested())
            {
                return result;
            }
            if (bRemoteIdAvailable)
            {
                // Pairs each added item with a deleted item of the same kind, account UID and
                // RemoteId.
                for (LinkedListNode<FileSystemItem> inserted = result.AddedDBItems.First; inserted != null;)
                {
                    if (ProcessUtils.IsApplicationShutdownRequested())
                    {
                        return result;
                    }
                    LinkedListNode<FileSystemItem> currInserted = inserted;
                    inserted = inserted.Next; // remove node will mess this up

                    var fileOrFolder = currInserted.Value;
                    var deletedWithSameUID = result.DeleteDBItems.FirstOrDefault(f => f.IsFile == fileOrFolder.IsFile
                                                                                       && f.Account.UID == fileOrFolder.Account.UID
                                                                                       && f.RemoteId == fileOrFolder.RemoteId);
                    if (deletedWithSameUID != null)
                    {
                        // copy
                        if (deletedWithSameUID.Parent != null && folderDeleted.Any(f => Object.ReferenceEquals(f, deletedWithSameUID.Parent)))
                        {
                            // Example: folder A moved to B, holding file f. f is deleted under A
                            // and added under B with the same RemoteId; when A is in
                            // folderDeleted, the deletion of f is dropped, as the deletion of A
                            // covers it.
                            result.DeleteDBItems.Remove(deletedWithSameUID);
                        }
                        // Likewise the addition of f is dropped when B is one of the inserted
                        // folders, as the insertion of B covers it.
                        if (fileOrFolder.Parent != null && foldersInserted.Any(f => Object.ReferenceEquals(f, fileOrFolder.Parent)))
                        {
                            result.AddedDBItems.Remove(fileOrFolder);
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Compares an account's stored tree with a new tree by remote id and appends events to
        /// result. oldStateForAccount is changed in place: renamed or moved cached folders are
        /// renamed, reparented and marked PathChanged. Items that keep their remote id but change
        /// name or folder become rename or move events instead of a delete plus a create.
        /// </summary>
        public static void CompareStatesByRemoteUID(string accountUid, LinkedList<FileSystemItem> oldStateForAccount, LinkedList<FileSystemItem> newState, UIDDiff result)
        {
            Dictionary<string, FilesAndFoldersPerAccount> accountMap = new Dictionary<string, FilesAndFoldersPerAccount>();
            // The map is built anew on every call, so removals from its lists below do not carry
            // over to later calls.
            InitUIDFolderMap(oldStateForAccount, accountMap);
            Dictionary<string, FileSystemItem> folderUIDMap = new Dictionary<string, FileSystemItem>();
            Dictionary<string, List<FileSystemItem>> fileUIDMap = new Dictionary<string, List<FileSystemItem>>();
            // With no stored entry for the account, empty maps are used and every item of the
            // account is reported as created.
            if (accountMap.ContainsKey(accountUid))
            {
                FilesAndFoldersPerAccount accountCachedFiles = accountMap[accountUid];
                folderUIDMap = accountCachedFiles.FolderUIDMap;
                fileUIDMap = accountCachedFiles.FileUIDMap;
            }
            List<FileSystemItem> foldersInserted = new List<FileSystemItem>();
            List<FileSystemItem> deletedFolderList = new List<FileSystemItem>();
            List<FileSystemItem> createdOrMovedFileList = new List<FileSystemItem>();
            for (LinkedListNode<FileSystemItem> node = newState.First; node != null;)
            {
                FileSystemItem newFileOrFolder = node.Value;
                if (newFileOrFolder.Parent == null)
                {
                    //root folder, do not process
                    node = node.Next;
                    continue;
                }
                if (newFileOrFolder.IsAccountFolder)
                {
                    // The account folder itself is reported as created only when it is this
                    // account's and the old state had no such account.
                    if (!accountMap.ContainsKey(accountUid) && newFileOrFolder.Account.UID == accountUid)
                    {
                        result.CreatedItemEvents.AddLast(newFileOrFolder.ToCreatedEvent());
                    }
                    node = node.Next;
                    continue;
                }
                // Items of other accounts are ignored.
                if (newFileOrFolder.Account.UID != accountUid)
                {
                    node = node.Next;
                    continue;
                }
                if (newFileOrFolder.IsFile)
                {
                    // In scanner we have no id
                    // In tree scans we have no remoteId
                    string folderUID = newFileOrFolder.Parent?.RemoteId;
                    // A file whose parent folder has no known remote id, or whose folder is not in
                    // the stored tree, is reported as created without move detection.
                    if (folderUID != null && fileUIDMap.ContainsKey(folderUID))
                    {
                        List<FileSystemItem> list = fileUIDMap[folderUID];
                        // A match needs the same RemoteId inside the same parent folder.
                        FileSystemItem cachedFile = list.FirstOrDefault(f => f.RemoteId == newFileOrFolder.RemoteId);

                        if (cachedFile != null)
                        {
                            // Removing the match keeps it out of the deletion pass at the end.
                            list.Remove(cachedFile);
                            if (cachedFile.Name != newFileOrFolder.Name)
                            {
                                // Built from the cached path and parent path, then overwritten
                                // with the new path, parent path and name.
                                RenamedEvent r = new RenamedEvent(cachedFile.Path, cachedFile.Parent.Path)
                                {
                                    IsFolder = !cachedFile.IsFile,
                                    Path = newFileOrFolder.Path,
                                    ParentPath = Path.GetDirectoryName(newFileOrFolder.Path) ?? "",
                                    ItemName = newFileOrFolder.Name,
                                    RelatedItem = newFileOrFolder
                                };
                                result.RenamedOrMovedItemEvents.AddLast(r);
                            }
                            // Same change rule as in CompareStates: not sync-disabled, and a
                            // different SHA-256 or a pending SyncLogNewVersion, which is then
                            // cleared.
                            if (!cachedFile.SyncDisabled && (cachedFile.SHA256 != newFileOrFolder.SHA256 || newFileOrFolder.SyncLogNewVersion))
                            {
                                newFileOrFolder.SyncLogNewVersion = false;
                                // AddFirst puts the change at the front of the shared event list
                                // in result.
                                result.ChangedItemEvents.AddFirst(cachedFile.ToChangedEvent());
                            }
                        }
                        else
                        {
                            // Not found in its folder: decided after the loop whether this is a
                            // move from another folder or a new file.
                            createdOrMovedFileList.Add(newFileOrFolder);
                        }
                    }
                    else
                    {
                        result.CreatedItemEvents.AddLast(newFileOrFolder.ToCreatedEvent());
                    }
                }
                else
                {
                    string folderUID = newFileOrFolder.RemoteId;
                    // Folders are matched by RemoteId alone, regardless of path.
                    if (!folderUIDMap.ContainsKey(folderUID))
                    {
                        result.CreatedItemEvents.AddLast(newFileOrFolder.ToCreatedEvent());
                        foldersInserted.Add(newFileOrFolder);
                    }
                    else
                    {
                        FileSystemItem cachedFolder = folderUIDMap[folderUID];
                        // Removing the match leaves only vanished folders in the map for the
                        // deletion pass.
                        folderUIDMap.Remove(folderUID);
                        // A changed parent remote id means a move; account folders are never
                        // reported as moved. A move that also renames produces only the move
                        // event.
                        if (!cachedFolder.IsAccountFolder && cachedFolder.Parent?.RemoteId != newFileOrFolder.Parent?.RemoteId)
                        {
                            MovedEvent movedEvent = new MovedEvent(cachedFolder.ToDeletedEvent(), newFileOrFolder.ToCreatedEvent());
                            result.RenamedOrMovedItemEvents.AddLast(movedEvent);
                            // The cached folder is reparented and renamed in place, and the old
                            // tree is passed to NameUtils.UpdateCachedFolderPaths together with
                            // it.
                            cachedFolder.Parent = newFileOrFolder.Parent;
                            cachedFolder.Rename(newFileOrFolder.Name);
                            cachedFolder.PathChanged = true;
                            NameUtils.UpdateCachedFolderPaths(cachedFolder, oldStateForAccount);

                        }
                        else if (cachedFolder.Name != newFileOrFolder.Name)
                        {
                            RenamedEvent r = new RenamedEvent(cachedFolder.Path, cachedFolder.Parent.Path)
                            {
                                IsFolder = !cachedFolder.IsFile,
                                Path = newFileOrFolder.Path,
                                ParentPath = Path.GetDirectoryName(newFileOrFolder.Path) ?? "",
                                ItemName = newFileOrFolder.Name,
                                RelatedItem = newFileOrFolder
                            };
                            result.RenamedOrMovedItemEvents.AddLast(r);
                            cachedFolder.Rename(newFileOrFolder.Name);
                            cachedFolder.PathChanged = true;
                            NameUtils.UpdateCachedFolderPaths(cachedFolder, oldStateForAccount);
                        }
                        // The new folder takes the cached Id.
                        newFileOrFolder.Id = cachedFolder.Id;
                    }
                }
                node = node.Next;

            }
            // Cached folders never matched by RemoteId are reported as deleted.
            foreach (string key in folderUIDMap.Keys)
            {
                FileSystemItem remainingCachedFolder = folderUIDMap[key];
                result.DeletedItemEvents.AddLast(remainingCachedFolder.ToDeletedEvent());
                deletedFolderList.Add(remainingCachedFolder);
            }
            foreach (List<FileSystemItem> remainingFiles in fileUIDMap.Values)
            {
                remainingFiles.ForEach(of =>
                {
                    // Files inside a deleted folder get no event of their own; List.Contains
                    // compares them with the deleted folders.
                    if (of.Parent != null && deletedFolderList.Contains(of.Parent))
                    {
                        return;
                    }
                    // A vanished file whose RemoteId reappeared in another folder becomes one move
                    // event, and that candidate is used only once.
                    FileSystemItem createdFileWithSameUID = createdOrMovedFileList.FirstOrDefault(nf => nf.RemoteId == of.RemoteId);
                    if (createdFileWithSameUID != null)
                    {
                        createdOrMovedFileList.Remove(createdFileWithSameUID);
                        MovedEvent movedEvent = new MovedEvent(of.ToDeletedEvent(), createdFileWithSameUID.ToCreatedEvent());
                        result.RenamedOrMovedItemEvents.AddLast(movedEvent);
                        return;
                    }
                    result.DeletedItemEvents.AddLast(of.ToDeletedEvent());
                });
            }
            // Candidates not paired with a vanished file are new files.
            createdOrMovedFileList.ForEach(cf =>
            {
                result.CreatedItemEvents.AddLast(cf.ToCreatedEvent());
            });
        }
    }



    /// <summary>
    /// Result of CompareStates. An early stop leaves the lists partly filled.
    /// </summary>
    class DBFSDiff
    {
        /// <summary>
        /// We should stop the sync if an account folder has been deleted or renamed in the local db, because:
        /// - this would cause a lot of unnecessary sync events (e.g. all items in the folder would be created or deleted as new file/folder ids)
        /// - there is a good chance that the item was renamed or deleted by accident
        /// - no other client can delete/rename the folder in the server locally
        /// </summary>
        public string AccountFolderDeleteDetected { get; set; }
        /// <summary>
        /// Scanned items with no database counterpart, in scan order.
        /// </summary>
        public LinkedList<FileSystemItem> AddedDBItems { get; } = new LinkedList<FileSystemItem>();
        /// <summary>
        /// Database items with no scanned counterpart: folders first, then files.
        /// </summary>
        public LinkedList<FileSystemItem> DeleteDBItems { get; } = new LinkedList<FileSystemItem>();
        /// <summary>
        /// Database items whose content differs, in reverse scan order.
        /// </summary>
        public LinkedList<FileSystemItem> ChangedDBItems { get; } = new LinkedList<FileSystemItem>();
    }

    /// <summary>
    /// Result of CompareStatesByRemoteUID. All four category properties return the same
    /// OrderedEvents list, so events of every kind sit in one list in the order they were added.
    /// For example, a rename appended and then a change added with AddFirst leaves the change
    /// first.
    /// </summary>
    class UIDDiff
    {
        public LinkedList<FileOrFolderEventBase> RenamedOrMovedItemEvents
        {
            get { return OrderedEvents; }
        }
        public LinkedList<FileOrFolderEventBase> DeletedItemEvents
        {
            get { return OrderedEvents; }
        }
        public LinkedList<FileOrFolderEventBase> CreatedItemEvents
        {
            get { return OrderedEvents; }
        }
        public LinkedList<FileOrFolderEventBase> ChangedItemEvents
        {
            get { return OrderedEvents; }
        }
        /// <summary>
        /// The one list behind all four category properties.
        /// </summary>
        public LinkedList<FileOrFolderEventBase> OrderedEvents { get; } = new LinkedList<FileOrFolderEventBase>();




    }
    /// <summary>
    /// Stored items per account UID plus an optional shared root folder.
    /// </summary>
    class DBFilesystemState
    {

        public Dictionary<string, LinkedList<FileSystemItem>> FoldersPerAccount { get; } = new Dictionary<string, LinkedList<FileSystemItem>>();
        public FileSystemItem SharedRootFolder { get; set; }

        /// <summary>
        /// Creates and stores an empty list the first time an unknown account UID is requested, so
        /// the caller may fill the returned list.
        /// </summary>
        public LinkedList<FileSystemItem> GetAccountItems(string accountUID)
        {
            if (!FoldersPerAccount.ContainsKey(accountUID))
            {
                var list = new LinkedList<FileSystemItem>();
                FoldersPerAccount[accountUID] = list;
                return list;
            }
            return FoldersPerAccount[accountUID];
        }

        /// <summary>
        /// Appends the shared root, if set, and then every account's items to dbStateFileList,
        /// keeping each account's own item order.
        /// </summary>
        public void ConvertToFileList(LinkedList<FileSystemItem> dbStateFileList)
        {
            if (SharedRootFolder != null)
            {
                dbStateFileList.AddLast(SharedRootFolder);
            }
            foreach (KeyValuePair<string, LinkedList<FileSystemItem>> pair in FoldersPerAccount)
            {
                LinkedList<FileSystemItem> accountTree = pair.Value;
                for (LinkedListNode<FileSystemItem> node = accountTree.First; node != null; node = node.Next)
                {
                    // A shutdown request leaves dbStateFileList partly filled.
                    if (ProcessUtils.IsApplicationShutdownRequested())
                    {
                        return;
                    }
                    dbStateFileList.AddLast(node.Value);
                }
            }

        }
    }

    /// <summary>
    /// Remote-id index of one account built by InitUIDFolderMap: FolderUIDMap keyed by folder
    /// RemoteId, FileUIDMap keyed by the RemoteId of each file's parent folder.
    /// </summary>
    class FilesAndFoldersPerAccount
    {
        public FilesAndFoldersPerAccount(FileSystemItem account)
        {
            AccountFolder = account;
        }
        public FileSystemItem AccountFolder { get; }
        public Dictionary<string, FileSystemItem> FolderUIDMap { get; } = new Dictionary<string, FileSystemItem>();
        public Dictionary<string, List<FileSystemItem>> FileUIDMap { get; } = new Dictionary<string, List<FileSystemItem>>();
    }

}
