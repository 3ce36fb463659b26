// Stand-in for the AutoUpdater.NET library (its package is not served here): the members that
// UI/StatusWindow.cs calls, doing the real work. The update description is XML:
// <item><version>1.2.3.4</version><url>http://.../setup.exe</url></item>
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Xml.Linq;

namespace AutoUpdaterDotNET
{
    public enum Mode
    {
        Normal,
        Forced,
        ForcedDownload
    }

    public static class AutoUpdater
    {
        public static bool Mandatory { get; set; }
        public static bool Synchronous { get; set; }
        public static Mode UpdateMode { get; set; }

        /// <summary>
        /// Where the last download was saved; null when none was made.
        /// </summary>
        public static string DownloadedFilePath { get; private set; }

        /// <summary>
        /// Reads the description at url and, when it names a newer version than the running one,
        /// downloads the named file and opens it with the desktop's handler, as a forced download
        /// does; no other mode is shown to the user here.
        /// </summary>
        public static void Start(string url)
        {
            if (Synchronous)
            {
                Check(url);
            }
            else
            {
                System.Threading.Tasks.Task.Run(() => Check(url));
            }
        }

        private static void Check(string url)
        {
            try
            {
                using (var client = new HttpClient())
                {
                    var item = XDocument.Parse(client.GetStringAsync(url).Result).Root;
                    var version = new Version(item.Element("version").Value);
                    if (version <= Assembly.GetEntryAssembly()?.GetName().Version)
                    {
                        return;
                    }

                    var fileUri = new Uri(new Uri(url), item.Element("url").Value);
                    string target = Path.Combine(Path.GetTempPath(), Path.GetFileName(fileUri.LocalPath));
                    File.WriteAllBytes(target, client.GetByteArrayAsync(fileUri).Result);
                    DownloadedFilePath = target;
                    Norvinix.Util.ProcessUtils.ShellExecute(target, "", false);
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("Update failed: " + e.Message);
            }
        }
    }
}
