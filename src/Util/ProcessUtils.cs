using log4net;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Reflection;

namespace Norvinix.Util
{
    /// <summary>
    /// Process-wide helpers: the shutdown flag, the running version, opening files and URLs with
    /// the desktop's handler, and the shell integration entries kept in the user's registry.
    /// </summary>
    public static class ProcessUtils
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(ProcessUtils));

        /// <summary>
        /// Results of NorvinixDesktopApp.SwitchStorageLocation.
        /// </summary>
        public const int MOVE_SUCCESS = 0;
        public const int MOVE_COPY_COMPLETE = 1;
        public const int MOVE_ABORTED = 2;

        /// <summary>
        /// Bits of HandleRegistryFlags' mask: a set bit writes that entry, a clear bit removes it.
        /// </summary>
        public const int CTXMENU_CMD_MASK = 1;
        public const int FOLDERLINK_CMD_MASK = 2;
        public const int AUTOSTART_CMD_MASK = 4;

        private const string CTXMENU_KEY = @"Software\Classes\*\shell\Norvinix";
        private const string FOLDERLINK_KEY = @"Software\Classes\CLSID\{6D1B5C4A-3E0F-4F4B-9C2D-7A1E2B3C4D5E}";
        private const string AUTOSTART_KEY = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string APP_NAME = "Norvinix";

        private static volatile bool s_bShutdownRequested = false;

        public static bool IsApplicationShutdownRequested()
        {
            return s_bShutdownRequested;
        }

        public static void RequestApplicationShutdown()
        {
            s_bShutdownRequested = true;
        }

        public static string GetApplicationVersion()
        {
            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        private static string ExecutablePath
        {
            get { return Assembly.GetExecutingAssembly().Location; }
        }

        /// <summary>
        /// Opens a file, folder or URL with the desktop's handler. Failures are logged, and thrown
        /// on only when bThrowOnError is set.
        /// </summary>
        public static void ShellExecute(string fileOrUrl, string arguments, bool bThrowOnError, bool bWaitForExit = false)
        {
            try
            {
                // Mono finds no shell handler by itself, so on Unix the desktop's xdg-open is asked
                // directly.
                var startInfo = Environment.OSVersion.Platform == PlatformID.Unix
                    ? new ProcessStartInfo("xdg-open", "\"" + fileOrUrl + "\" " + arguments) { UseShellExecute = false }
                    : new ProcessStartInfo(fileOrUrl, arguments) { UseShellExecute = true };
                var process = Process.Start(startInfo);
                if (bWaitForExit && process != null)
                {
                    process.WaitForExit();
                }
            }
            catch (Exception e)
            {
                logger.Error("Failed to open " + fileOrUrl, e);
                if (bThrowOnError)
                {
                    throw;
                }
            }
        }

        public static bool IsContextMenuActive(RegistryKey root)
        {
            using (var key = root.OpenSubKey(CTXMENU_KEY))
            {
                return key != null;
            }
        }

        /// <summary>
        /// Without bFullInfo only a folder shortcut that points at the configured storage folder
        /// counts; with it, any folder shortcut of the program does.
        /// </summary>
        public static bool IsShellIntegrationActive(RegistryKey root, bool bFullInfo)
        {
            using (var key = root.OpenSubKey(FOLDERLINK_KEY))
            {
                if (key == null)
                {
                    return false;
                }

                return bFullInfo || string.Equals(key.GetValue("TargetFolderPath") as string, LocalConfiguration.Settings.LocalStoragePath);
            }
        }

        public static bool IsStartupActive(RegistryKey root)
        {
            using (var key = root.OpenSubKey(AUTOSTART_KEY))
            {
                return key?.GetValue(APP_NAME) != null;
            }
        }

        /// <summary>
        /// Writes the entries whose bit is set in the mask and removes the others; bRemoveAll removes
        /// every entry whatever the mask.
        /// </summary>
        public static void HandleRegistryFlags(int mask, bool bRemoveAll)
        {
            RegistryKey root = Registry.CurrentUser;
            string exeCommand = "\"" + ExecutablePath + "\"";

            try
            {
                root.DeleteSubKeyTree(CTXMENU_KEY, false);
                if (!bRemoveAll && (mask & CTXMENU_CMD_MASK) != 0)
                {
                    using (var key = root.CreateSubKey(CTXMENU_KEY))
                    {
                        key.SetValue("MUIVerb", APP_NAME);
                        key.SetValue("AppliesTo", "System.ItemFolderPathDisplay:~<\"" + LocalConfiguration.Settings.LocalStoragePath + "\"");
                        using (var cmd = key.CreateSubKey("command"))
                        {
                            cmd.SetValue("", exeCommand + " \"%1\"");
                        }
                    }
                }

                root.DeleteSubKeyTree(FOLDERLINK_KEY, false);
                if (!bRemoveAll && (mask & FOLDERLINK_CMD_MASK) != 0)
                {
                    using (var key = root.CreateSubKey(FOLDERLINK_KEY))
                    {
                        key.SetValue("", APP_NAME);
                        key.SetValue("TargetFolderPath", LocalConfiguration.Settings.LocalStoragePath);
                    }
                }

                using (var key = root.CreateSubKey(AUTOSTART_KEY))
                {
                    if (!bRemoveAll && (mask & AUTOSTART_CMD_MASK) != 0)
                    {
                        key.SetValue(APP_NAME, exeCommand);
                    }
                    else
                    {
                        key.DeleteValue(APP_NAME, false);
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error("Failed to update shell integration", e);
            }
        }
    }
}
