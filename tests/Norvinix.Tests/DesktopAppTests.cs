using Norvinix.Util;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

[assembly: TestCollectionOrderer("Norvinix.Tests.ByNameOrderer", "Norvinix.Tests")]

namespace Norvinix.Tests
{
    /// <summary>
    /// Runs test collections and the tests of a class in the order of their names: the program's
    /// parts are process-wide singletons, so its jobs run as one life from start to exit, last.
    /// </summary>
    public class ByNameOrderer : ITestCaseOrderer, ITestCollectionOrderer
    {
        public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases) where TTestCase : ITestCase
        {
            return testCases.OrderBy(t => t.TestMethod.Method.Name, StringComparer.Ordinal);
        }

        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> testCollections)
        {
            return testCollections.OrderBy(c => c.DisplayName, StringComparer.Ordinal);
        }
    }

    /// <summary>
    /// The controller as Program.Main starts it: created on its own UI thread with a message loop,
    /// then started, on a temporary storage folder against the stand-ins.
    /// </summary>
    public class DesktopAppFixture : TestEnvironment
    {
        public NorvinixDesktopApp App { get; private set; }
        public Thread UIThread { get; }
        private Control m_uiInvoker;

        public DesktopAppFixture()
        {
            LocalConfiguration.Settings.LocalEventDelay = 2000;
            var ready = new ManualResetEvent(false);
            UIThread = new Thread(() =>
            {
                App = new NorvinixDesktopApp();
                m_uiInvoker = new Control();
                m_uiInvoker.CreateControl();
                ready.Set();
                Application.Run();
            });
            UIThread.SetApartmentState(ApartmentState.STA);
            UIThread.IsBackground = true;
            UIThread.Start();
            ready.WaitOne();
            App.Start();
        }

        /// <summary>
        /// Runs a menu or window action on the UI thread, where the program calls it.
        /// </summary>
        public T OnUIThread<T>(Func<T> action) => (T)m_uiInvoker.Invoke(action);
        public void OnUIThread(Action action) => m_uiInvoker.Invoke(action);

        public string StoragePath(params string[] parts) => Path.Combine(new[] { LocalConfiguration.Settings.LocalStoragePath }.Concat(parts).ToArray());
        public string ServedPath(params string[] parts) => Path.Combine(new[] { Served }.Concat(parts).ToArray());
    }

    [CollectionDefinition("~ Desktop app, last")]
    public class DesktopAppCollection : ICollectionFixture<DesktopAppFixture> { }

    [Collection("~ Desktop app, last")]
    [TestCaseOrderer("Norvinix.Tests.ByNameOrderer", "Norvinix.Tests")]
    public class DesktopAppTests
    {
        private readonly DesktopAppFixture m_env;

        public DesktopAppTests(DesktopAppFixture env)
        {
            m_env = env;
        }

        private static bool HasContent(string path, string content) => File.Exists(path) && File.ReadAllText(path) == content;

        [Fact]
        public void Job1_StartSignsInAndDownloadsTheServedTree()
        {
            Assert.True(TestEnvironment.WaitUntil(() => HasContent(m_env.StoragePath("Team", "Documents", "Reports", "r.txt"), "report")));
            Assert.True(HasContent(m_env.StoragePath("Team", "Documents", "a.txt"), "hello"));
            Assert.NotEqual("", LocalConfiguration.Settings.UserAccount.AccessToken);
            Assert.True(m_env.App.NewVersionAvailable);
            Assert.True(TestEnvironment.WaitUntil(() => DbAPI.Instance.GetFileId("a.txt", Path.Combine("Team", "Documents")).HasValue));
        }

        [Fact]
        public void Job2_ServerChangeArrivesLocally()
        {
            File.WriteAllText(m_env.ServedPath("Team", "Documents", "b.txt"), "from server");
            m_env.App.TriggerManualSync();
            Assert.True(TestEnvironment.WaitUntil(() => HasContent(m_env.StoragePath("Team", "Documents", "b.txt"), "from server")));
        }

        [Fact]
        public void Job3_LocalCreateRenameDeleteReachMirrorAndDb()
        {
            string folder = Path.Combine("Team", "Documents");
            File.WriteAllText(m_env.StoragePath("Team", "Documents", "local.txt"), "made here");
            Assert.True(TestEnvironment.WaitUntil(() => HasContent(Path.Combine(m_env.Mirror, folder, "local.txt"), "made here")));
            Assert.True(TestEnvironment.WaitUntil(() => DbAPI.Instance.GetFileId("local.txt", folder).HasValue));

            File.Move(m_env.StoragePath("Team", "Documents", "local.txt"), m_env.StoragePath("Team", "Documents", "renamed.txt"));
            Assert.True(TestEnvironment.WaitUntil(() => File.Exists(Path.Combine(m_env.Mirror, folder, "renamed.txt")) && !File.Exists(Path.Combine(m_env.Mirror, folder, "local.txt"))));
            Assert.True(TestEnvironment.WaitUntil(() => DbAPI.Instance.GetFileId("renamed.txt", folder).HasValue && !DbAPI.Instance.GetFileId("local.txt", folder).HasValue));

            File.Delete(m_env.StoragePath("Team", "Documents", "renamed.txt"));
            Assert.True(TestEnvironment.WaitUntil(() => !File.Exists(Path.Combine(m_env.Mirror, folder, "renamed.txt")) && !DbAPI.Instance.GetFileId("renamed.txt", folder).HasValue));
        }

        [Fact]
        public void Job4_ConflictIsAnsweredThroughTheDialog()
        {
            // A file made only here must survive the full listing of the next start.
            File.WriteAllText(m_env.StoragePath("Team", "Documents", "keep.txt"), "local only");
            Assert.True(TestEnvironment.WaitUntil(() => DbAPI.Instance.GetFileId("keep.txt", Path.Combine("Team", "Documents")).HasValue));

            // Both sides change a.txt while signed out; at the next start the local change found
            // by the scan and the server's change meet in the queues.
            m_env.OnUIThread(m_env.App.Logout);
            File.WriteAllText(m_env.ServedPath("Team", "Documents", "a.txt"), "server edit");
            File.WriteAllText(m_env.StoragePath("Team", "Documents", "a.txt"), "local edit");
            m_env.App.Start();

            Form dialog = null;
            Assert.True(TestEnvironment.WaitUntil(() => (dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Name == "ConflictDialog")) != null));
            dialog.Invoke(new Action(() =>
            {
                var discardLocal = dialog.Controls[0].Controls.OfType<Button>().Single(b => b.Tag == EConflictResolutionOption.DiscardLocalApplyRemoteModification);
                discardLocal.PerformClick();
            }));

            Assert.True(TestEnvironment.WaitUntil(() => HasContent(m_env.StoragePath("Team", "Documents", "a.txt"), "server edit")));
            Assert.True(HasContent(m_env.StoragePath("Team", "Documents", "keep.txt"), "local only"));
        }

        [Fact]
        public void Job5_PauseHoldsServerChangesAndResumeBringsThem()
        {
            m_env.OnUIThread(m_env.App.UserPauseSynchronization);
            Assert.True(m_env.App.SynchronizationPaused);
            File.WriteAllText(m_env.ServedPath("Team", "Documents", "c.txt"), "while paused");
            m_env.App.TriggerManualSync();
            Thread.Sleep(3000);
            Assert.False(File.Exists(m_env.StoragePath("Team", "Documents", "c.txt")));

            m_env.OnUIThread(m_env.App.UserResumeSynchronization);
            Assert.True(TestEnvironment.WaitUntil(() => HasContent(m_env.StoragePath("Team", "Documents", "c.txt"), "while paused")));
        }

        [Fact]
        public void Job6_StorageSwitchMovesTheFolderAndSyncsThere()
        {
            string oldPath = LocalConfiguration.Settings.LocalStoragePath;
            string newPath = Path.Combine(m_env.Root, "storage2");

            Assert.Equal(ProcessUtils.MOVE_SUCCESS, m_env.OnUIThread(() => m_env.App.SwitchStorageLocation(oldPath, newPath)));
            Assert.True(HasContent(Path.Combine(newPath, "Team", "Documents", "b.txt"), "from server"));
            Assert.False(Directory.Exists(Path.Combine(oldPath, "Team")));

            LocalConfiguration.Settings.LocalStoragePath = newPath;
            m_env.OnUIThread(m_env.App.OnStorageConfigured);
            File.WriteAllText(m_env.ServedPath("Team", "Documents", "d.txt"), "after switch");
            m_env.App.TriggerManualSync();
            Assert.True(TestEnvironment.WaitUntil(() => HasContent(Path.Combine(newPath, "Team", "Documents", "d.txt"), "after switch")));
        }

        [Fact]
        public void Job7_LogoutClearsTheTokensAndStopsSyncing()
        {
            m_env.OnUIThread(m_env.App.Logout);
            Assert.Equal("", LocalConfiguration.Settings.UserAccount.AccessToken);
            Assert.Equal("", LocalConfiguration.Settings.UserAccount.RefreshToken);

            File.WriteAllText(m_env.ServedPath("Team", "Documents", "e.txt"), "after logout");
            m_env.App.TriggerManualSync();
            Thread.Sleep(3000);
            Assert.False(File.Exists(m_env.StoragePath("Team", "Documents", "e.txt")));
        }

        [Fact]
        public void Job8_ExitEndsTheProgramAndSavesTheSettings()
        {
            m_env.OnUIThread(() => m_env.App.Exit_Clicked(null, EventArgs.Empty));

            Assert.True(ProcessUtils.IsApplicationShutdownRequested());
            Assert.True(m_env.UIThread.Join(TimeSpan.FromSeconds(30)));
            Assert.Equal(LocalConfiguration.Settings.LocalStoragePath, Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(LocalConfiguration.SettingsFilePath))["LocalStoragePath"].ToString());
        }
    }
}
