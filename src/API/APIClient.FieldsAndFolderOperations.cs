/*
 * Part of the API client that holds the shared logger, user-agent header slots, permission bit
 * flags and sets of folder, file and account event names, plus two folder operations. MoveFolder
 * and DeleteFolder follow the same path. Each runs CheckFileOrFolderPermissions first and returns
 * null without any request if that check fails. It then sends a PUT or DELETE to the folder's
 * account-scoped path and parses the JSON reply. It returns one field of the reply, or null if the
 * reply parses to nothing.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Net.Http;
using System.Net.Http.Headers;
using log4net;
using System.Dynamic;
using Newtonsoft.Json.Linq;
using IdentityModel.OidcClient;

namespace Norvinix.API
{
    partial class APIClient
    {
        /// <summary>
        /// One logger shared by every APIClient instance.
        /// </summary>
        private static readonly ILog logger = LogManager.GetLogger(typeof(APIClient));

        /// <summary>
        /// Both user-agent headers start as null.
        /// </summary>
        public static ProductInfoHeaderValue USER_AGENT_HDR1 = null;
        public static ProductInfoHeaderValue USER_AGENT_HDR2 = null;

        /// <summary>
        /// Each flag is a distinct power of two from 1 to 131072, so flags combine with bitwise OR
        /// and test with AND; for example 2 | 4 = 6 grants view and update.
        /// </summary>
        public static long PERMISSION_INITIALIZED = 1L;
        public static long PERMISSION_CAN_VIEW = 2L;
        public static long PERMISSION_CAN_UPDATE = 4L;
        public static long PERMISSION_CAN_DELETE = 8L;
        public static long PERMISSION_CAN_DOWNLOAD = 16L;
        public static long PERMISSION_CAN_CREATE_FOLDER = 32L;
        public static long PERMISSION_CAN_CREATE_FILE = 64L;
        public static long PERMISSION_CAN_SHARE = 128L;
        public static long PERMISSION_CAN_SHARE_PREVIEW = 256L;
        public static long PERMISSION_CAN_UPDATE_RETENTION = 512L;
        public static long PERMISSION_CAN_AUDIT = 1024L;
        public static long PERMISSION_CAN_CREATE_GROUP = 2048L;
        public static long PERMISSION_CAN_CREATE_META = 4096L;
        public static long PERMISSION_CAN_CREATE_SECTION = 8192L;
        public static long PERMISSION_CAN_PREVIEW = 16384L;
        public static long PERMISSION_CAN_LOCK = 32768L;
        public static long PERMISSION_CAN_UPDATE_RETENTION_END = 65536L;
        public static long PERMISSION_CAN_UNPACK = 131072L;

        private static string FOLDER_TYPE = "folder";
        /// <summary>
        /// The tracked folder event names; the _SYNC set beside it is a different list that adds
        /// folderRestore and drops the subfile and subfolder events.
        /// </summary>
        private static HashSet<string> TRACKED_FOLDER_EVENTS = new HashSet<string>() { "folderNew", "folderDuplicate", "folderDelete", "folderName", "folderMove", "folderSubfileNew", "folderSubfileDuplicate", "folderSubfolderNew", "folderSubfolderDuplicate", "folderSubfileDelete", "folderSubfolderDelete", "folderSubfolderMove", "folderSubfolderMoveTarget", "folderSubfileMove", "folderSubfileMoveTarget" };
        private static HashSet<string> TRACKED_FOLDER_EVENTS_SYNC = new HashSet<string>() { "folderNew", "folderDelete", "folderRestore", "folderName", "folderMove" };

        private static string FILE_TYPE = "file";
        /// <summary>
        /// The _SYNC file set differs from this one: it adds fileRestore and fileContentChange but
        /// has no version, relation or number events.
        /// </summary>
        private static HashSet<string> TRACKED_FILE_EVENTS = new HashSet<string>() { "fileNew", "fileDuplicate", "fileDelete", "fileName", "fileVersionNew", "fileVersionDelete", "fileVersionRestore", "fileRelationNew", "fileRelationDelete", "fileMove", "fileNumber" };
        private static HashSet<string> TRACKED_FILE_EVENTS_SYNC = new HashSet<string>() { "fileNew", "fileDelete", "fileRestore", "fileName", "fileMove", "fileContentChange" };

        private static string ACCOUNT_TYPE = "account";
        /// <summary>
        /// The account set uses accountSection-prefixed names, while its _SYNC counterpart uses
        /// plain section names and adds sectionRestore.
        /// </summary>
        private static HashSet<string> TRACKED_ACCOUNT_EVENTS = new HashSet<string>() { "accountSectionNew", "accountSectionDuplicate", "accountSectionDelete" };
        private static HashSet<string> TRACKED_ACCOUNT_EVENTS_SYNC = new HashSet<string>() { "sectionNew", "sectionDelete", "sectionRestore" };

        /// <summary>
        /// Returns the new parent folder uid reported by the server, or null if either permission
        /// check fails or the reply is empty.
        /// </summary>
        public string MoveFolder(string accountUid, string folderUid, string newParentFolderId)
        {
            // Check destination folder permission prior to making API request
            if (!CheckFileOrFolderPermissions(accountUid, newParentFolderId, null, false, false, true, false))
            {
                // Both checks pass true in the same argument position, so the destination and the
                // moved folder are held to the same permission.
                return null;
            }

            // Check permission on the folder being moved prior to making API request
            if (!CheckFileOrFolderPermissions(accountUid, folderUid, null, false, false, true, false))
            {
                return null;
            }

            // parentUid - uid of folder we're moving target folder into
            var moveFolderJson = new { parentUid = newParentFolderId };
            // The body carries only parentUid, so a move is sent as a partial update of the
            // folder.
            string updatedTargetFolderStr = SendPUT_string("accounts/" + accountUid + "/folders/" + folderUid, JsonConvert.SerializeObject(moveFolderJson), true);
            dynamic updatedTargetFolder = JsonConvert.DeserializeObject(updatedTargetFolderStr);
            if (updatedTargetFolder == null)
            {
                logger.Error("Folder move operation did not return any updated file data");
                return null;
            }
            // The result comes from the server's reply rather than echoing newParentFolderId back.
            return updatedTargetFolder.parentUid;
        }

        /// <summary>
        /// Returns the server's deletedAt value, or null if the check fails or the reply is empty.
        /// </summary>
        public string DeleteFolder(string accountUid, string folderUid)
        {
            // Check for Folder delete permissions prior to making API Request
            if (!CheckFileOrFolderPermissions(accountUid, folderUid, null, false, false, false, true))
            {
                return null;
            }
            // No body is sent; the folder is named only by its path.
            string updatedTargetFolderStr = SendDELETE_string("accounts/" + accountUid + "/folders/" + folderUid, true);
            dynamic updatedTargetFolder = JsonConvert.DeserializeObject(updatedTargetFolderStr);
            if (updatedTargetFolder == null)
            {
                logger.Error("Folder delete operation did not return any updated file data");
                return null;
            }
            return updatedTargetFolder.deletedAt;
        }
    }
}
