/*
 * Decides whether an account, folder or file allows a requested create, update or delete action.
 * It fetches the target's JSON over GET and turns it into a permission bit mask. Three fetch
 * helpers deserialize responses without a target type, and the check reads the result through
 * dynamic member access. The check picks which helper to call from which ids are given, then tests
 * the requested bits in a fixed order, logging and rejecting on the first one that is missing.
 */
using System.Net.Http.Headers;
using IdentityModel.Client;
using IdentityModel.OidcClient;
using Newtonsoft.Json;
namespace Norvinix.API;

internal partial class APIClient
{
    private dynamic GetFileInfo(string accountUid, string fileUid)
    {
        return JsonConvert.DeserializeObject(SendGET_string("accounts/" + accountUid + "/files/" + fileUid));
    }

    private dynamic GetFolderInfo(string accountUid, string folderUid)
    {
        return JsonConvert.DeserializeObject(SendGET_string("accounts/" + accountUid + "/folders/" + folderUid));
    }

    private dynamic GetAccountInfo(string accountUid)
    {
        return JsonConvert.DeserializeObject(SendGET_string("accounts/" + accountUid));
    }

    /// <summary>
    /// With fileUid null the folder is checked, or the account when folderUid is also null;
    /// otherwise only the file is checked and both create flags are ignored. Returns true when no
    /// requested check fails.
    /// </summary>
    private bool CheckFileOrFolderPermissions(string accountUid, string folderUid, string fileUid, bool checkCreateFile, bool checkCreateFolder, bool checkUpdate, bool checkDelete)
    {
        // Starting at zero means a null response leaves every bit clear, so any requested check
        // then fails.
        long permissions = 0;
        bool? fileLocked = false;

        if (fileUid == null)
        {
            if (folderUid != null)
            {
                var folderInfo = GetFolderInfo(accountUid, folderUid);

                if (folderInfo != null)
                    permissions = PermissionsToFlags(folderInfo);
            }
            else
            {
                var accountInfo = GetAccountInfo(accountUid);

                if (accountInfo != null)
                    permissions = PermissionsToFlags(accountInfo);
            }

            if (checkCreateFile && (permissions & PERMISSION_CAN_CREATE_FILE) == 0)
            {
                logger.Error("'canCreateFile'== false for folderUID '" + folderUid + "'");
                return false;
            }
            else if (checkCreateFolder && (folderUid != null && (permissions & PERMISSION_CAN_CREATE_FOLDER) == 0))
            {
                logger.Error("'canCreateFolder'== false for folderUID '" + folderUid + "'");
                return false;
            }
            else if (checkCreateFolder && (folderUid == null && (permissions & PERMISSION_CAN_CREATE_SECTION) == 0))
            {
                logger.Error("'canCreateSection'== false for accountUID '" + accountUid + "'");
                return false;
            }
            else if (checkUpdate && (permissions & PERMISSION_CAN_UPDATE) == 0)
            {
                logger.Error("'canUpdate'== false for folderUID '" + folderUid + "'");
                return false;
            }
            else if (checkDelete && (permissions & PERMISSION_CAN_DELETE) == 0)
            {
                logger.Error("'canDelete' == false for folderUID '" + folderUid + "'");
                return false;
            }
        }
        else
        {
            var fileInfo = GetFileInfo(accountUid, fileUid);

            if (fileInfo != null)
            {
                fileLocked = (bool?)fileInfo.isLocked;
                permissions = PermissionsToFlags(fileInfo);
            }

            // Only an explicit true blocks; a null or false isLocked falls through to the
            // permission bits.
            if (fileLocked == true)
            {
                logger.Error("'fileLocked' == true for fileUID '" + fileUid + "'");
                return false;
            }
            else if (checkUpdate && (permissions & PERMISSION_CAN_UPDATE) == 0)
            {
                logger.Error("'canUpdate' == false for fileUID '" + fileUid + "'");
                return false;
            }
            else if (checkDelete && (permissions & PERMISSION_CAN_DELETE) == 0)
            {
                logger.Error("'canDelete' == false for fileUID '" + fileUid + "'");
                return false;
            }
        }

        return true;
    }
}
