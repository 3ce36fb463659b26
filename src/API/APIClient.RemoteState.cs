/*
 * Builds one sync record per user account that describes the remote file state to reconcile
 * against the local database. For each account it registers the account folder with the
 * file-system monitor, loads the account's stored DB state and asks GetRecentAuditTrailSyncLog for
 * an incremental audit-trail log. When a full sync is forced, is flagged by that log, or no cloned
 * state exists, the record is instead filled with a complete remote listing. That listing starts
 * with the root folder and the account folder, then comes from either the folder API or the
 * shared-items endpoint. A shutdown request aborts the work with an exception at any of its
 * checkpoints.
 */
using Norvinix.Dto;
using Norvinix.Util;
using IdentityModel.OidcClient;
using log4net;
using Newtonsoft.Json;
using System;
using System.CodeDom;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using System.Net.Http;
using System.Windows.Forms;

namespace Norvinix.API
{
    partial class APIClient
    {
        /// <summary>
        /// accountSyncLogStateCache is keyed by account UID; forceFullSync skips cloning the DB
        /// state, so a null clone reaches GetRecentAuditTrailSyncLog and the full-sync branch
        /// always runs.
        /// </summary>
        public List<AuditLogResult> GetRemoteFSStatePerAccount(Dictionary<string, AuditLogResult> accountSyncLogStateCache, bool forceFullSync)
        {
            // Shutdown throws instead of returning, so callers never receive a partially built
            // list.
            if (ProcessUtils.IsApplicationShutdownRequested())
                throw new Exception("Application termiantion requested, aborting operation");

            //return an empty lsit, or fill as needed
            List<AuditLogResult> multiAccountDBSyncInfo = new List<AuditLogResult>();

            // The root folder is named after the last segment of the local storage path and takes
            // its Id from the database.
            FileSystemItem rootFolder = new FileSystemItem(false, "", Path.GetFileName(LocalConfiguration.Settings.LocalStoragePath), null);
            rootFolder.Id = DbAPI.Instance.GetRootFolderId().Value;

            List<AccountInfo> accounts = GetUniqueUserAccounts();
            // No accounts yields an empty list, not null.
            if (accounts == null)
                return multiAccountDBSyncInfo;

            foreach (AccountInfo account in accounts)
            {
                if (ProcessUtils.IsApplicationShutdownRequested())
                    throw new Exception("Application termiantion requested, aborting operation");

                string accountUid = account.UID;

                FileSystemMonitor.Instance.AddAccountFolder(account.FolderName);

                AuditLogResult accountSyncLogCache = null;
                // An account with no cache entry passes null as its cached log.
                if (accountSyncLogStateCache.ContainsKey(accountUid))
                    accountSyncLogCache = accountSyncLogStateCache[accountUid];

                LinkedList<FileSystemItem> accountDBFileSystemState = DbAPI.Instance.GetDBFilesystemStateForAccount(account);

                List<FileSystemItem> accountDBFileSystemStateClone = null;
                // The clone is passed to the audit-trail query, while the uncloned list is kept
                // for BaseDBState in a full sync.
                if (!forceFullSync)
                    accountDBFileSystemStateClone = cloneFileState(accountDBFileSystemState);

                var AccountSyncLog = GetRecentAuditTrailSyncLog(accountDBFileSystemStateClone, accountUid, accountSyncLogCache);


                // The record is added before any full-sync data is filled in, so the result order
                // matches the account order.
                multiAccountDBSyncInfo.Add(AccountSyncLog);

                if (forceFullSync || AccountSyncLog.FullSyncRequired || accountDBFileSystemStateClone == null)
                {
                    if (ProcessUtils.IsApplicationShutdownRequested())
                        throw new Exception("Application termiantion requested, aborting operation");

                    // A full listing replaces incremental events, so any queued events are
                    // discarded first.
                    AccountSyncLog.SyncLogEventQueue.Clear();
                    AccountSyncLog.BaseDBState = accountDBFileSystemState;
                    // The same rootFolder instance is added to every account's FullSyncResult.
                    AccountSyncLog.FullSyncResult.AddLast(rootFolder);

                    FileSystemItem accountFolder = new FileSystemItem("", account.FolderName, rootFolder);
                    accountFolder.IsAccountFolder = true;
                    accountFolder.Account = account;

                    AccountSyncLog.FullSyncResult.AddLast(accountFolder);

                    // CanGetSections picks the folder API; otherwise contents come from the
                    // shared-items endpoint.
                    if (account.CanGetSections)
                    {
                        if (ProcessUtils.IsApplicationShutdownRequested())
                            throw new Exception("Application termiantion requested, aborting operation");

                        GetAccountContentsUsingFolderAPI(accountUid, accountFolder, AccountSyncLog);
                    }
                    else
                    {
                        if (ProcessUtils.IsApplicationShutdownRequested())
                            throw new Exception("Application termiantion requested, aborting operation");

                        // The response is read dynamically and expected to hold files and folders
                        // arrays.
                        dynamic accountContent = JsonConvert.DeserializeObject(SendGET_string("accounts/" + accountUid + "/shared-items"));
                        if (accountContent != null)
                        {
                            var files = accountContent.files;
                            HashSet<string> uniqueNames = new HashSet<string>();
                            foreach (var file in files)
                            {
                                if (ProcessUtils.IsApplicationShutdownRequested())
                                    throw new Exception("Application termiantion requested, aborting operation");

                                // Items without a uid are still checked, with "no uid" passed as
                                // their identifier.
                                if (CheckPermission_CanDownload(accountUid, "shared file", (string)file.uid ?? "no uid"))
                                {
                                    FileSystemItem addedItem = ToFile(file, accountFolder, uniqueNames);
                                    AccountSyncLog.FullSyncResult.AddLast(addedItem);
                                }
                            }
                            // Clearing the set means files and folders are tracked in separate
                            // name sets.
                            uniqueNames.Clear();
                            var folders = accountContent.folders;
                            foreach (var folder in folders)
                            {
                                if (ProcessUtils.IsApplicationShutdownRequested())
                                    throw new Exception("Application termiantion requested, aborting operation");

                                if (CheckPermission_CanDownload(accountUid, "shared folder", (string)folder.uid ?? "no uid"))
                                {
                                    FileSystemItem addedItem = ToFolder(folder, accountFolder, uniqueNames);
                                    AccountSyncLog.FullSyncResult.AddLast(addedItem);

                                    // Subfolder contents are appended right after their folder, so
                                    // a parent always precedes its children in FullSyncResult.
                                    GetFolderContents(AccountSyncLog.FullSyncResult, addedItem);
                                }
                            }
                        }
                    }

                }

            }

            return multiAccountDBSyncInfo;
        }
    }
}
