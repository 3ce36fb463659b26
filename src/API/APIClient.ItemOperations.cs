/*
 * Partial API client methods that change files, folders and accounts through the REST API, plus a
 * download-permission check on item data. Each change first calls CheckFileOrFolderPermissions and
 * returns null without sending anything if it fails. It then sends a JSON body with PUT or DELETE
 * and parses the response as dynamic JSON. The caller gets one field from the server's reply, or
 * null after an error is logged.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Net.Http;
using Newtonsoft.Json;
using System.Windows.Forms;

namespace Norvinix.API {
    internal partial class APIClient {

        /// <summary>
        /// Returns true only when the item's permissions object exists and its canDownload value is
        /// true; otherwise logs that the download is being skipped, naming itemDescription and
        /// itemUID.
        /// </summary>
        private bool CheckPermission_CanDownload(dynamic item, string itemDescription, string itemUID, dynamic permissionSource=null) {
            bool ret = false;
            dynamic permissions = item.permissions;
            if (permissions != null) {
                // The nullable cast turns a missing or null canDownload into false: permissions
                // {canDownload: true} gives true, while {} or an absent permissions object gives
                // false.
                ret = ((bool?) permissions.canDownload).GetValueOrDefault(false);
            }
            if (!ret) {
                logger.Info($"Skipping download of a {itemDescription}, 'canDownload' == false for UID '{itemUID}'");
            }
            return ret;
        }

        public string RenameFile(string accountUid, string fileUid, string newName) {
            // A failed permission check returns null, the same result as an empty response, so
            // callers cannot tell a refused rename from a failed one.
            if (!CheckFileOrFolderPermissions(accountUid, null, fileUid, false, false, true, false))
                return null;
            dynamic result = JsonConvert.DeserializeObject(
                SendPUT_string(
                $"accounts/{accountUid}/files/{fileUid}",
                    JsonConvert.SerializeObject(
                    new {
                        name = newName
                    }
                ), true));
            if (result == null) {
                logger.Error($"File rename operation did not return any updated file data");
                return null;
            } else {
                // Returns the name the server stored, taken from the response rather than echoing
                // newName.
                return (string) result.name;
            }
        }

        public string MoveFile(string accountUid, string fileUid, string newParentFolderId) {
            // A move needs two checks, one on the destination folder and one on the file itself;
            // if either fails, nothing is sent.
            if (!CheckFileOrFolderPermissions(accountUid, newParentFolderId, null, false, false, true, false))
                return null;
            if (!CheckFileOrFolderPermissions(accountUid, null, fileUid, false, false, true, false))
                return null;
            dynamic result = JsonConvert.DeserializeObject(
                SendPUT_string(
                $"accounts/{accountUid}/files/{fileUid}",
                    JsonConvert.SerializeObject(
                    new {
                        folderUid = newParentFolderId
                    }
                ), true));
            if (result == null) {
                logger.Error($"File move operation did not return any updated file data");
                return null;
            } else {
                // Returns the response's folderUid, so the caller can confirm which folder now
                // holds the file.
                return (string) result.folderUid;
            }
        }

        public string DeleteFile(string accountUid, string fileUid) {
            // Delete passes a different flag set from rename and move, with true in the last
            // position instead of the one before it.
            if (!CheckFileOrFolderPermissions(accountUid, null, fileUid, false, false, false, true))
                return null;
            dynamic result = JsonConvert.DeserializeObject(SendDELETE_string($"accounts/{accountUid}/files/{fileUid}", true));
            if (result == null) {
                logger.Error($"File delete operation did not return any updated file data");
                return null;
            } else {
                return (string) result.deletedAt; // Will be null if not deleted
            }
        }

        public string RenameAccount(string accountUid, string newName) {
            // No permission check runs before this request; whether the rename goes ahead depends
            // only on the server's response.
            dynamic result = JsonConvert.DeserializeObject(
                SendPUT_string(
                $"accounts/{accountUid}",
                    JsonConvert.SerializeObject(
                    new {
                        name = newName
                    }
                ), true));
            if (result == null) {
                logger.Error($"Account rename operation did not return any updated account data");
                return null;
            } else {
                return (string) result.name;
            }
        }

        public string RenameFolder(string accountUid, string folderUid, string newName) {
            // The folder is checked as a folder UID with no file UID, the reverse of the argument
            // order used for files.
            if (!CheckFileOrFolderPermissions(accountUid, folderUid, null, false, false, true, false))
                return null;
            dynamic result = JsonConvert.DeserializeObject(
                SendPUT_string(
                $"accounts/{accountUid}/folders/{folderUid}",
                    JsonConvert.SerializeObject(
                    new {
                        name = newName
                    }
                ), true));
            if (result == null) {
                logger.Error($"Folder rename operation did not return any updated file data");
                return null;
            } else {
                return (string) result.name;
            }
        }
    }
}
