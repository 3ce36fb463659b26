using Newtonsoft.Json;
using System;
using System.IO;

namespace Norvinix.Util
{
    /// <summary>
    /// The program's settings, kept as JSON in the user's application-data folder.
    /// </summary>
    public class LocalConfiguration
    {
        public class ApiConfiguration
        {
            /// <summary>
            /// The file server's address; API paths are relative to it.
            /// </summary>
            public string ServerURL { get; set; } = "http://127.0.0.1:8090/api/";
            /// <summary>
            /// Sent with this client's requests, so its own changes are skipped in the audit log.
            /// </summary>
            public string UniqueRequestKey { get; set; } = Guid.NewGuid().ToString("N");
        }

        public class OpenidConfiguration
        {
            public string OpenidAuthorityURL { get; set; } = "http://127.0.0.1:8090/oidc";
            public string OpenidClientId { get; set; } = "norvinix-desktop";
            public string Scope { get; set; } = "openid profile offline_access";
            public string RedirectHost { get; set; } = "127.0.0.1";
            public int RedirectPort { get; set; } = 8091;
            /// <summary>
            /// Seconds to wait for the browser's redirect.
            /// </summary>
            public int LoginTimeout { get; set; } = 120;
        }

        public class UserAccountSettings
        {
            public string Username { get; set; } = "";
            public string Subject { get; set; } = "";
            public string AccessToken { get; set; } = "";
            public string RefreshToken { get; set; } = "";
            /// <summary>
            /// Access token expiry as UTC ticks; 0 when none was stored.
            /// </summary>
            public long ValidUntil { get; set; }
        }

        public string LocalStoragePath { get; set; } = "";
        /// <summary>
        /// Where the local server emulation mirrors local changes; outside the storage folder.
        /// </summary>
        public string MirrorPath { get; set; } = Path.Combine(AppDataFolder, "Mirror");
        public string HomepageURL { get; set; } = "http://127.0.0.1:8090/";
        public string UpdateURL { get; set; } = "http://127.0.0.1:8090/update.xml";
        /// <summary>
        /// Milliseconds a local event ages before it is handled.
        /// </summary>
        public int LocalEventDelay { get; set; } = 2000;
        /// <summary>
        /// Seconds between polls of the file server.
        /// </summary>
        public int PollInterval { get; set; } = 30;
        public bool AllExcAsNotifications { get; set; }
        public ApiConfiguration ApiSettings { get; set; } = new ApiConfiguration();
        public OpenidConfiguration OpenidSettings { get; set; } = new OpenidConfiguration();
        public UserAccountSettings UserAccount { get; set; } = new UserAccountSettings();

        private static readonly object SAVE_LOCK = new object();

        public static LocalConfiguration Settings { get; private set; } = new LocalConfiguration();

        public static string AppDataFolder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Norvinix"); }
        }

        public static string SettingsFilePath
        {
            get { return Path.Combine(AppDataFolder, "settings.json"); }
        }

        /// <summary>
        /// Reads the settings file; a missing file keeps the defaults.
        /// </summary>
        public static void Load()
        {
            if (File.Exists(SettingsFilePath))
            {
                Settings = JsonConvert.DeserializeObject<LocalConfiguration>(File.ReadAllText(SettingsFilePath)) ?? new LocalConfiguration();
            }
        }

        public static void Save()
        {
            lock (SAVE_LOCK)
            {
                Directory.CreateDirectory(AppDataFolder);
                File.WriteAllText(SettingsFilePath, JsonConvert.SerializeObject(Settings, Formatting.Indented));
            }
        }

        public static string GetDefaultLocalStorage()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Norvinix");
        }
    }
}
