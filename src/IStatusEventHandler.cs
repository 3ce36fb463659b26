/*
 * Declares the callbacks that report status to the user. They show tray notifications and conflict
 * dialogs, record recent actions, refresh the pending count, and update the status text with an
 * optional icon.
 */
using Norvinix.UI;
using System.Windows.Forms;

namespace Norvinix
{
    internal interface IStatusEventHandler
    {
        void ShowTrayNotification(string message, ToolTipIcon icon);
        void AddRecentAction(bool isFolder, string type, string name, string newpath, string oldpath);
        void UpdatePendingCount();
        EConflictResolutionOption ShowConflictDialog(string dialogMessage, EConflictResolutionOption[] options);
        void UpdateStatus(string currentStatus, EStatusIcon? newStatusIcon);
    }
}
