/*
 * Builds a throwaway world for one test: a served folder tree, an update feed, empty storage and
 * mirror folders, a running stub server on a free port, and the process-wide settings redirected
 * at that server. Because LocalConfiguration.Settings is shared static state, each new environment
 * overwrites whatever the last one set, including clearing the tokens. WaitUntil lets tests poll
 * for work done in the background. Dispose stops the server before deleting the tree it serves
 * from.
 */
using Norvinix.Util;
using System;
using System.IO;
using System.Threading;

namespace Norvinix.Tests
{
    /// <summary>
    /// A temporary folder tree for one test class, the stand-in server on a free loopback port,
    /// and the program's settings pointed at both; stubs/ goes first on PATH for the browser
    /// stand-in.
    /// </summary>
    public class TestEnvironment : IDisposable
    {
        /// <summary>
        /// A fresh GUID per instance keeps parallel or leftover runs from sharing folders.
        /// </summary>
        public string Root { get; } = Path.Combine(Path.GetTempPath(), "norvinix-test-" + Guid.NewGuid().ToString("N"));
        public string Served => Path.Combine(Root, "served");
        public string Storage => Path.Combine(Root, "storage");
        public string Mirror => Path.Combine(Root, "mirror");
        public NorvinixStubServer.StubServer Server { get; }

        public TestEnvironment(int tokenLifetimeSeconds = 900)
        {
            // The served tree is Team/Documents/a.txt and Team/Documents/Reports/r.txt, giving one
            // account with a file and a subfolder.
            Directory.CreateDirectory(Path.Combine(Served, "Team", "Documents"));
            File.WriteAllText(Path.Combine(Served, "Team", "Documents", "a.txt"), "hello");
            Directory.CreateDirectory(Path.Combine(Served, "Team", "Documents", "Reports"));
            File.WriteAllText(Path.Combine(Served, "Team", "Documents", "Reports", "r.txt"), "report");
            Directory.CreateDirectory(Mirror);
            Directory.CreateDirectory(Path.Combine(Root, "www"));
            File.WriteAllText(Path.Combine(Root, "www", "update.xml"), "<item><version>99.0.0.0</version><url>setup.bin</url></item>");

            // Any code that resolves its config folder through XDG_CONFIG_HOME now reads and
            // writes inside Root.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
            string stubs = FindStubsFolder();
            // The prefix check keeps repeated environments in one process from stacking copies of
            // the stubs folder onto PATH, while still putting it first so a call to xdg-open finds
            // the stub before any system copy.
            if (!Environment.GetEnvironmentVariable("PATH").StartsWith(stubs))
            {
                Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            }

            int port = NorvinixStubServer.StubServer.FreePort();
            Server = new NorvinixStubServer.StubServer(port, Served, Path.Combine(Root, "www"), tokenLifetimeSeconds);
            Server.Start();

            var settings = LocalConfiguration.Settings;
            settings.ApiSettings.ServerURL = $"http://127.0.0.1:{port}/api/";
            settings.OpenidSettings.OpenidAuthorityURL = $"http://127.0.0.1:{port}/oidc";
            // The login redirect listener needs its own port, separate from the server's.
            settings.OpenidSettings.RedirectPort = NorvinixStubServer.StubServer.FreePort();
            settings.OpenidSettings.LoginTimeout = 30;
            settings.UpdateURL = $"http://127.0.0.1:{port}/update.xml";
            settings.HomepageURL = $"http://127.0.0.1:{port}/";
            settings.LocalStoragePath = Storage;
            settings.MirrorPath = Mirror;
            // Short poll and event-delay values keep background activity quick enough for tests to
            // wait on.
            settings.PollInterval = 1;
            settings.LocalEventDelay = 300;
            // Tokens are cleared so every test starts signed out, even if an earlier environment
            // logged in.
            settings.UserAccount.AccessToken = "";
            settings.UserAccount.RefreshToken = "";
            settings.UserAccount.ValidUntil = 0;
        }

        private static string FindStubsFolder()
        {
            // Walks from the test binary folder up through each parent; for example, from
            // tests/Norvinix.Tests/bin/Debug it stops at the first ancestor that holds
            // stubs/xdg-open.
            for (var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
            {
                if (File.Exists(Path.Combine(dir.FullName, "stubs", "xdg-open")))
                {
                    return Path.Combine(dir.FullName, "stubs");
                }
            }
            throw new DirectoryNotFoundException("stubs/xdg-open not found above " + AppDomain.CurrentDomain.BaseDirectory);
        }

        /// <summary>
        /// Polls the condition until it holds or the timeout passes; returns its last value.
        /// </summary>
        public static bool WaitUntil(Func<bool> condition, int timeoutSeconds = 30)
        {
            var deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);
            while (DateTime.UtcNow < deadline)
            {
                try
                {
                    // An IOException, such as a file still being written, counts as not ready yet
                    // and is retried.
                    if (condition())
                    {
                        return true;
                    }
                }
                catch (IOException)
                {
                }
                // Waits 200 ms between checks.
                Thread.Sleep(200);
            }
            // One last check after the deadline, outside the try, so here an IOException reaches
            // the caller.
            return condition();
        }

        public void Dispose()
        {
            Server.Stop();
            try
            {
                // Recursive delete; an IOException is ignored so cleanup does not fail the test.
                Directory.Delete(Root, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
