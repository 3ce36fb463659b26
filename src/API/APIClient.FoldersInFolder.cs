/*
 * Collects the subfolders of one remote folder into a flat linked list. It fetches the folder's
 * child folders with a GET request and keeps only those that pass a download-permission check.
 * Each kept folder is converted to a FileSystemItem by ToFolder and then handed to
 * GetFolderContents. ToFolder copies the hash, timestamp and permission flags, and renames each
 * folder until its name is unique among its siblings. A shutdown check before the request and
 * before each folder aborts the work by throwing.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using Norvinix.Dto;
using System.Text.Json;
using Newtonsoft.Json;
using System.Text.Json.Serialization;
using System.Diagnostics.Metrics;
using Norvinix.Util;
using System.Linq;

namespace Norvinix.API {
    internal partial class APIClient {
        #region Helpers
        private void GetFoldersInFolder(LinkedList<FileSystemItem> folderContents, FileSystemItem parent)
        {
            // Checked before the request, so a shutdown stops the work before any network call is
            // made.
            if (ProcessUtils.IsApplicationShutdownRequested())
            {
                throw new Exception("Application termiantion requested, aborting operation");
            }
            string account = parent.Account.UID;
            string parentFolderId = parent.RemoteId;

            // When deserialization yields null, the method returns without adding any items.
            dynamic folders = JsonConvert.DeserializeObject(SendGET_string($"accounts/{account}/folders/{parentFolderId}/folders"));
            if (folders == null)
            {
                return;
            }

            // Created fresh for each listing, so names are made unique only among the children of
            // this one parent.
            HashSet<string> uniqueNames = new HashSet<string>();

            foreach (var folder in folders)
            {
                if (ProcessUtils.IsApplicationShutdownRequested())
                {
                    throw new Exception("Application termiantion requested, aborting operation");
                }
                if (CheckPermission_CanDownload(folder, "folder", (string)folder.uid ?? "no uid"))
                {
                    FileSystemItem child = ToFolder(folder, parent, uniqueNames);
                    // The child is appended before GetFolderContents runs, so each folder appears
                    // in the list ahead of anything added for it.
                    folderContents.AddLast(child);

                    GetFolderContents(folderContents, child);
                }
            }
        }

        private FileSystemItem ToFolder(dynamic folder, FileSystemItem parent, HashSet<string> uniqueNames, dynamic permissionSource = null)
        {
            string uid = (string)folder.uid;
            string name = (string)folder.name ?? "unnamed";
            FileSystemItem folderFsi = new FileSystemItem(uid ?? "", name, parent)
            {
                Account = parent.Account,
                LastModifiedTSUnix = (long?)folder.updatedAt
            };

            dynamic folderHash = folder.hash;
            if (folderHash != null)
            {
                folderFsi.MD5 = (string)folderHash.md5;
                folderFsi.SHA256 = (string)folderHash.sha256;
            }
            // Permissions come from permissionSource when a caller supplies one, and otherwise
            // from the folder's own record.
            if (permissionSource == null)
            {
                permissionSource = folder;
            }
            folderFsi.RemotePermissions = (long)PermissionsToFlags(permissionSource);

            // The suffix counter starts at 1: if the name is taken, GenerateNewUniqueName(1) is
            // tried, then 2, and so on until the name is not in the set.
            int i = 1;
            while (uniqueNames.Contains(folderFsi.Name))
            {
                folderFsi.GenerateNewUniqueName(i++);
            }
            // Recording the final name makes later siblings avoid it as well.
            uniqueNames.Add(folderFsi.Name);
            return folderFsi;
        }
        #endregion
    }
}
