/*
 * Turns a dynamic file or folder section into a long permission bitmask by OR-ing one constant per
 * granted permission field. A null section, or one whose permissions entry is null, yields 0.
 * Otherwise the result always carries PERMISSION_INITIALIZED, so callers can tell "permissions
 * read, none granted" apart from "no permissions at all". Errors while reading fields are logged
 * rather than thrown.
 */
using System;

namespace Norvinix.API
{
    internal partial class APIClient
    {
        private long PermissionsToFlags(dynamic fileFolderSection)
        {
            long flags = 0;
            // Both checks must pass before member access below; either null ends the method with
            // 0, so the INITIALIZED bit is never set in that case.
            if (fileFolderSection == null || fileFolderSection["permissions"] == null)
            {
                return flags;
            }
            try
            {
                dynamic permissions = fileFolderSection.permissions;
                if (permissions != null)
                {
                    // Set before any field is read, so a permissions object with every field false
                    // or null still returns a nonzero value, e.g. {canView: false} gives just
                    // PERMISSION_INITIALIZED.
                    flags |= PERMISSION_INITIALIZED;
                    // The nullable cast plus "?? false" makes a null field count as not granted,
                    // e.g. {canView: true, canUpdate: null} adds only PERMISSION_CAN_VIEW here and
                    // nothing at the next check.
                    if ((bool?)permissions.canView ?? false)
                    {
                        flags |= PERMISSION_CAN_VIEW;
                    }
                    if ((bool?)permissions.canUpdate ?? false)
                    {
                        flags |= PERMISSION_CAN_UPDATE;
                    }
                    if ((bool?)permissions.canDelete ?? false)
                    {
                        flags |= PERMISSION_CAN_DELETE;
                    }
                    if ((bool?)permissions.canDownload ?? false)
                    {
                        flags |= PERMISSION_CAN_DOWNLOAD;
                    }
                    if ((bool?)permissions.canCreateFolder ?? false)
                    {
                        flags |= PERMISSION_CAN_CREATE_FOLDER;
                    }
                    if ((bool?)permissions.canCreateFile ?? false)
                    {
                        flags |= PERMISSION_CAN_CREATE_FILE;
                    }
                    if ((bool?)permissions.canShare ?? false)
                    {
                        flags |= PERMISSION_CAN_SHARE;
                    }
                    if ((bool?)permissions.canSharePreview ?? false)
                    {
                        flags |= PERMISSION_CAN_SHARE_PREVIEW;
                    }
                    if ((bool?)permissions.canUpdateRetention ?? false)
                    {
                        flags |= PERMISSION_CAN_UPDATE_RETENTION;
                    }
                    if ((bool?)permissions.canAudit ?? false)
                    {
                        flags |= PERMISSION_CAN_AUDIT;
                    }
                    if ((bool?)permissions.canCreateGroup ?? false)
                    {
                        flags |= PERMISSION_CAN_CREATE_GROUP;
                    }
                    if ((bool?)permissions.canCreateMeta ?? false)
                    {
                        flags |= PERMISSION_CAN_CREATE_META;
                    }
                    if ((bool?)permissions.canCreateSection ?? false)
                    {
                        flags |= PERMISSION_CAN_CREATE_SECTION;
                    }
                    if ((bool?)permissions.canPreview ?? false)
                    {
                        flags |= PERMISSION_CAN_PREVIEW;
                    }
                    if ((bool?)permissions.canLock ?? false)
                    {
                        flags |= PERMISSION_CAN_LOCK;
                    }
                    if ((bool?)permissions.canUpdateRetentionEnd ?? false)
                    {
                        flags |= PERMISSION_CAN_UPDATE_RETENTION_END;
                    }
                    if ((bool?)permissions.canUnpack ?? false)
                    {
                        flags |= PERMISSION_CAN_UNPACK;
                    }
                }
            }
            catch (Exception e)
            {
                // Flags set before the failing field are kept, so if the canShare cast throws, the
                // result still holds INITIALIZED and any earlier grants but none from canShare
                // onward.
                logger.Error("Error handling permissions:", e);
            }
            return flags;
        }
    }
}
