/*
 * Drives the whole desktop program end to end. A shared fixture builds the controller on its own
 * STA thread with a running message loop, starts it on a temporary storage folder, and keeps its
 * log in memory. Every job shares that one running program and builds on what earlier jobs left
 * behind. A name-based orderer therefore runs the jobs by name and puts this '~' collection after
 * the others. Each job changes served files, local storage or the database, triggers a sync, and
 * polls until storage, mirror and database agree. It then reads the log's ENQUEUE and error lines
 * to check what the folder monitor saw.
 */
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
        /// <summary>
        /// Ordinal order compares character codes, and '_' sorts below lowercase letters. So Job2_
        /// runs before Job2b, which runs before Job2c. Job10 would sort before Job2.
        /// </summary>
        public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases) where TTestCase : ITestCase
        {
            return testCases.OrderBy(t => t.TestMethod.Method.Name, StringComparer.Ordinal);
        }

        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> testCollections)
        {
            // '~' sorts above every letter and digit in ordinal order, so a collection whose name
            // starts with it runs after collections whose names start with those.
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
        /// <summary>
        /// The program's log: what the folder monitor queued and what went wrong.
        /// </summary>
        public log4net.Appender.MemoryAppender Log { get; } = new log4net.Appender.MemoryAppender();
        /// <summary>
        /// Invoke on this handle-owning control, created on the UI thread, marshals calls onto that
        /// thread's message loop.
        /// </summary>
        private Control m_uiInvoker;

        public DesktopAppFixture()
        {
            // Attaches the in-memory appender to the log repository of the program's assembly, so
            // every event the program logs is kept for the tests to read.
            log4net.Config.BasicConfigurator.Configure(log4net.LogManager.GetRepository(typeof(NorvinixDesktopApp).Assembly), Log);
            // Job5 depends on this value: its file, written 300 ms before the pause, must still be
            // younger than this delay when the pause comes.
            LocalConfiguration.Settings.LocalEventDelay = 2000;
            var ready = new ManualResetEvent(false);
            UIThread = new Thread(() =>
            {
                // The controller is created on the UI thread, so every window and control it makes
                // belongs to that thread.
                App = new NorvinixDesktopApp();
                m_uiInvoker = new Control();
                // CreateControl makes the window handle exist now, because Invoke needs a handle
                // to post to.
                m_uiInvoker.CreateControl();
                // The signal comes only after App and m_uiInvoker are assigned, so the constructor
                // can use both once WaitOne returns.
                ready.Set();
                // The message loop runs with no main form. It returns when the program ends it,
                // and Job8 waits for that by joining this thread.
                Application.Run();
            });
            // WinForms needs a single-threaded apartment on the thread that owns its windows.
            UIThread.SetApartmentState(ApartmentState.STA);
            // A background thread does not keep the test process alive if the loop never ends.
            UIThread.IsBackground = true;
            UIThread.Start();
            ready.WaitOne();
            // Start is called from the test thread. Job4 calls it the same way for its second
            // start after logout.
            App.Start();
        }

        /// <summary>
        /// Runs a menu or window action on the UI thread, where the program calls it.
        /// </summary>
        public T OnUIThread<T>(Func<T> action) => (T)m_uiInvoker.Invoke(action);
        /// <summary>
        /// Invoke blocks until the action has run on the UI thread and rethrows any exception on
        /// the calling thread.
        /// </summary>
        public void OnUIThread(Action action) => m_uiInvoker.Invoke(action);

        /// <summary>
        /// The storage path is read from the settings on every call, so after Job6 changes the
        /// setting, later jobs get paths in the new folder.
        /// </summary>
        public string StoragePath(params string[] parts) => Path.Combine(new[] { LocalConfiguration.Settings.LocalStoragePath }.Concat(parts).ToArray());
        /// <summary>
        /// Joins the parts under the fixture's Served folder, where the jobs put files for the
        /// program to download.
        /// </summary>
        public string ServedPath(params string[] parts) => Path.Combine(new[] { Served }.Concat(parts).ToArray());
    }

    /// <summary>
    /// The orderer sorts this tilde name last. The fixture is built once for the collection and
    /// shared by every job in it.
    /// </summary>
    [CollectionDefinition("~ Desktop app, last")]
    public class DesktopAppCollection : ICollectionFixture<DesktopAppFixture> { }

    /// <summary>
    /// This class-level orderer runs the jobs in name order. Each job relies on the files and rows
    /// left by the jobs before it.
    /// </summary>
    [Collection("~ Desktop app, last")]
    [TestCaseOrderer("Norvinix.Tests.ByNameOrderer", "Norvinix.Tests")]
    public class DesktopAppTests
    {
        private readonly DesktopAppFixture m_env;

        public DesktopAppTests(DesktopAppFixture env)
        {
            m_env = env;
        }

        /// <summary>
        /// Existence is checked first, so a missing file yields false rather than an exception
        /// inside a polling loop.
        /// </summary>
        private static bool HasContent(string path, string content) => File.Exists(path) && File.ReadAllText(path) == content;

        /// <summary>
        /// A user's move or rename, which the folder watcher sees as the system's rename.
        /// </summary>
        private static void Mv(string from, string to)
        {
            // Both paths are quoted so names with spaces pass as single arguments. A nonzero exit
            // code fails the test.
            using (var mv = System.Diagnostics.Process.Start("mv", $"\"{from}\" \"{to}\""))
            {
                mv.WaitForExit();
                Assert.Equal(0, mv.ExitCode);
            }
        }

        /// <summary>
        /// Builds a path under the fixture's mirror folder, where local changes are expected to
        /// arrive.
        /// </summary>
        private string Mirror(params string[] parts) => Path.Combine(new[] { m_env.Mirror }.Concat(parts).ToArray());

        /// <summary>
        /// What the folder monitor queued and what was logged as an error since the log was cleared.
        /// </summary>
        private string[] LocalEventsAndErrors() => m_env.Log.GetEvents()
            .Where(e => e.Level >= log4net.Core.Level.Error || e.RenderedMessage.StartsWith("ENQUEUE:"))
            .Select(e => e.RenderedMessage).ToArray();

        /// <summary>
        /// Serves the files, waits until they are downloaded, and clears the log.
        /// </summary>
        private void ServeAndDownload(params string[] relativePaths)
        {
            // Each served file holds its own relative path as text. For example,
            // Team/Documents/Named/n.txt contains exactly that string, so the wait below can check
            // every download against its name.
            foreach (string rel in relativePaths)
            {
                // WriteAllText does not create folders, so missing parents on the served side are
                // made first.
                Directory.CreateDirectory(Path.GetDirectoryName(m_env.ServedPath(rel)));
                File.WriteAllText(m_env.ServedPath(rel), rel);
            }
            m_env.App.TriggerManualSync();
            Assert.True(TestEnvironment.WaitUntil(() => relativePaths.All(rel => HasContent(m_env.StoragePath(rel), rel))));
            // The second of quiet lets the folder monitor log whatever the downloads set off, so
            // the clear removes those lines before the calling job checks the log.
            Thread.Sleep(1000);
            m_env.Log.Clear();
        }

        /// <summary>
        /// A server change applied here must not come back from the folder monitor as a local one.
        /// </summary>
        private void AssertAppliedWithoutLocalEvent(Func<bool> applied)
        {
            // After the change shows up, a second passes so that any local event it set off has
            // time to be logged. Only then is the log required to hold no ENQUEUE line and no
            // error.
            m_env.App.TriggerManualSync();
            Assert.True(TestEnvironment.WaitUntil(applied));
            Thread.Sleep(1000);
            Assert.Empty(LocalEventsAndErrors());
        }

        [Fact]
        public void Job1_StartSignsInAndDownloadsTheServedTree()
        {
            // r.txt may be downloaded before a.txt.
            Assert.True(TestEnvironment.WaitUntil(() => HasContent(m_env.StoragePath("Team", "Documents", "Reports", "r.txt"), "report")
                && HasContent(m_env.StoragePath("Team", "Documents", "a.txt"), "hello")));
            // The access token is set once the sign-in at start has run.
            Assert.NotEqual("", LocalConfiguration.Settings.UserAccount.AccessToken);
            // The update check runs beside the first sync.
            Assert.True(TestEnvironment.WaitUntil(() => m_env.App.NewVersionAvailable));
            // The database row for a.txt is polled on its own, because the file being on disk does
            // not show that its row is written.
            Assert.True(TestEnvironment.WaitUntil(() => DbAPI.Instance.GetFileId("a.txt", Path.Combine("Team", "Documents")).HasValue));
        }

        [Fact]
        public void Job2_ServerChangeArrivesLocally()
        {
            // b.txt is served here. Job3b later renames it locally and Job3c moves it.
            File.WriteAllText(m_env.ServedPath("Team", "Documents", "b.txt"), "from server");
            m_env.App.TriggerManualSync();
            Assert.True(TestEnvironment.WaitUntil(() => HasContent(m_env.StoragePath("Team", "Documents", "b.txt"), "from server")));
        }

        [Fact]
        public void Job2b_RecentActionFromAQueueIsAddedOnTheUIThreadBeforeTheWindowIsShown()
        {
            // The private status window is read by reflection. It is still hidden, so the check
            // covers rows added before the window is ever shown.
            var window = (Form)typeof(NorvinixDesktopApp).GetField("m_statusWindow", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(m_env.App);
            Assert.False(window.Visible);
            // The grid's data source is fetched on the UI thread, which owns the window's
            // controls.
            var rows = (System.ComponentModel.IBindingList)m_env.OnUIThread(() => ((DataGridView)window.Controls.Find("m_dgvRecent", true).Single()).DataSource);
            var threads = new List<Thread>();
            // The handler records the thread that raises each ListChanged. The lock guards the
            // list, because the test thread reads it while others may add to it.
            System.ComponentModel.ListChangedEventHandler record = (s, e) => { lock (threads) threads.Add(Thread.CurrentThread); };
            m_env.OnUIThread(() => rows.ListChanged += record);

            // A local file write makes a queue add a recent-action row, which raises ListChanged.
            File.WriteAllText(m_env.StoragePath("Team", "Documents", "row.txt"), "listed");
            Assert.True(TestEnvironment.WaitUntil(() => { lock (threads) return threads.Count > 0; }));
            // The handler is removed on the UI thread before the check, so rows added by later
            // jobs no longer touch the list.
            m_env.OnUIThread(() => rows.ListChanged -= record);
            // Every recorded thread must be the fixture's UI thread and never a queue's worker.
            lock (threads) Assert.All(threads, t => Assert.Same(m_env.UIThread, t));
        }

        [Fact]
        public void Job2c_FailedServerDownloadsAndFolderCreatesLeaveNoTrace()
        {
            string documents = Path.Combine("Team", "Documents");
            var parent = DbAPI.Instance.GetCachedFolder(documents);
            // A new executor is run directly on the test thread, so each event's result can be
            // checked as it returns.
            var executor = new LocalActionExecutor();

            // A file the server no longer holds: the download fails, and its temporary file goes.
            var gone = new Dto.FileSystemItem("v1", "no-such-file", "gone.txt", parent) { Account = parent.Account };
            // The created event and the changed event both try the download, and both must report
            // Error.
            Assert.Equal(EventHandlingResultEnum.Error, executor.OnFileSystemEvent(gone.ToCreatedEvent()).Status);
            Assert.Equal(EventHandlingResultEnum.Error, executor.OnFileSystemEvent(gone.ToChangedEvent()).Status);
            // The downloads folder inside the database folder must be empty, so neither failed
            // attempt left a temporary file.
            Assert.Empty(Directory.GetFiles(m_env.StoragePath(DbAPI.DB_FOLDER_NAME, DbAPI.DOWNLOADS_FOLDER_NAME)));

            // A server folder whose name a local file holds can't be made; it is not recorded.
            File.WriteAllText(m_env.StoragePath(documents, "Taken"), "a file");
            // The file named Taken already holds the folder's place, so the create fails with an
            // IO error.
            var folder = new Dto.FileSystemItem("no-such-folder", "Taken", parent) { Account = parent.Account };
            Assert.Equal(EventHandlingResultEnum.IOException, executor.OnFileSystemEvent(folder.ToCreatedEvent()).Status);
            // Neither a lookup by path nor a lookup by remote id may find the folder, which proves
            // the failed create wrote no row.
            Assert.Null(DbAPI.Instance.GetCachedFolder(Path.Combine(documents, "Taken")));
            Assert.False(DbAPI.Instance.GetFolderIdByRemoteId(parent.Account.UID, "no-such-folder").HasValue);
        }

        [Fact]
        public void Job3_LocalCreateRenameDeleteReachMirrorAndDb()
        {
            string folder = Path.Combine("Team", "Documents");
            File.WriteAllText(m_env.StoragePath("Team", "Documents", "local.txt"), "made here");
            // The locally created file must reach the mirror with its content before its database
            // row is checked.
            Assert.True(TestEnvironment.WaitUntil(() => HasContent(Path.Combine(m_env.Mirror, folder, "local.txt"), "made here")));
            Assert.True(TestEnvironment.WaitUntil(() => DbAPI.Instance.GetFileId("local.txt", folder).HasValue));

            // A File.Move within one folder is a rename. The mirror and the database must both
            // gain the new name and lose the old one.
            File.Move(m_env.StoragePath("Team", "Documents", "local.txt"), m_env.StoragePath("Team", "Documents", "renamed.txt"));
            Assert.True(TestEnvironment.WaitUntil(() => File.Exists(Path.Combine(m_env.Mirror, folder, "renamed.txt")) && !File.Exists(Path.Combine(m_env.Mirror, folder, "local.txt"))));
            Assert.True(TestEnvironment.WaitUntil(() => DbAPI.Instance.GetFileId("renamed.txt", folder).HasValue && !DbAPI.Instance.GetFileId("local.txt", folder).HasValue));

            File.Delete(m_env.StoragePath("Team", "Documents", "renamed.txt"));
            // The delete must remove both the mirror copy and the database row.
            Assert.True(TestEnvironment.WaitUntil(() => !File.Exists(Path.Combine(m_env.Mirror, folder, "renamed.txt")) && !DbAPI.Instance.GetFileId("renamed.txt", folder).HasValue));
        }

        [Fact]
        public void Job3a_LocalEditOfADownloadedFileReachesMirrorAndDb()
        {
            string reports = Path.Combine("Team", "Documents", "Reports");
            // The log is cleared here so the final check sees only this job's events.
            m_env.Log.Clear();
            // An append is reported as one change, which a leftover filter would swallow.
            File.AppendAllText(m_env.StoragePath(reports, "r.txt"), ", edited here");
            Assert.True(TestEnvironment.WaitUntil(() => HasContent(Mirror(reports, "r.txt"), "report, edited here")));
            // The file is rewritten again after the first change arrived, so the stored hash must
            // end as the hash of the final text.
            File.WriteAllText(m_env.StoragePath(reports, "r.txt"), "r");

            Assert.True(TestEnvironment.WaitUntil(() => HasContent(Mirror(reports, "r.txt"), "r")));
            // The expected hash is the lowercase hex MD5 of the UTF-8 bytes of "r", the form the
            // stored MD5 is compared in.
            string md5 = string.Concat(System.Security.Cryptography.MD5.Create().ComputeHash(System.Text.Encoding.UTF8.GetBytes("r")).Select(b => b.ToString("x2")));
            Assert.True(TestEnvironment.WaitUntil(() => DbAPI.Instance.GetFileInfoWithoutParent("r.txt", DbAPI.Instance.GetCachedFolder(reports)).MD5 == md5));
            // Only change events may have been queued and no error logged.
            Assert.DoesNotContain(LocalEventsAndErrors(), m => !m.StartsWith("ENQUEUE: <Changed>"));
        }

        [Fact]
        public void Job3b_LocalRenameOfADownloadedFileAndFolderReachMirrorAndDb()
        {
            string documents = Path.Combine("Team", "Documents");
            // A served folder with a file is downloaded first, so the folder rename below acts on
            // a folder the server already knows. The helper leaves the log clear.
            ServeAndDownload("Team/Documents/Named/n.txt");

            // b.txt came from Job2. Renaming it locally must bring its served content to the
            // mirror under the new name.
            Mv(m_env.StoragePath(documents, "b.txt"), m_env.StoragePath(documents, "b2.txt"));
            Assert.True(TestEnvironment.WaitUntil(() => HasContent(Mirror(documents, "b2.txt"), "from server")));
            Assert.True(TestEnvironment.WaitUntil(() => DbAPI.Instance.GetFileId("b2.txt", documents).HasValue));
            // Once the new name's row exists the old one is already gone, so this check needs no
            // wait.
            Assert.False(DbAPI.Instance.GetFileId("b.txt", documents).HasValue);

            Mv(m_env.StoragePath(documents, "Named"), m_env.StoragePath(documents, "Renamed"));
            Assert.True(TestEnvironment.WaitUntil(() => DbAPI.Instance.GetCachedFolder(Path.Combine(documents, "Renamed")) != null));
            // n.txt keeps its served text, its old relative path, now under the folder's new name.
            Assert.True(HasContent(Mirror(documents, "Renamed", "n.txt"), "Team/Documents/Named/n.txt"));
            Assert.True(DbAPI.Instance.GetFileId("n.txt", Path.Combine(documents, "Renamed")).HasValue);
            // There must be exactly two queued events, both renames, and nothing else. That rules
            // out a delete-and-create pair or an error for either the file or the folder.
            Assert.Equal(2, LocalEventsAndErrors().Count(m => m.StartsWith("ENQUEUE: <Renamed>")));
            Assert.Equal(2, LocalEventsAndErrors().Length);
        }

        [Fact]
        public void Job3c_LocalMoveIntoAnotherFolderReachesMirrorAndDb()
        {
            string documents = Path.Combine("Team", "Documents");
            m_env.Log.Clear();
            Directory.CreateDirectory(m_env.StoragePath(documents, "Inbox"));
            // The new folder must be in the database before a file can be moved into it.
            Assert.True(TestEnvironment.WaitUntil(() => DbAPI.Instance.GetCachedFolder(Path.Combine(documents, "Inbox")) != null));
            // This is the row id b2.txt got in Job3b, and both moves below must keep it.
            long? fileId = DbAPI.Instance.GetFileId("b2.txt", documents);

            // A move within one account keeps the database row: it is a move, not a delete and a create.
            Mv(m_env.StoragePath(documents, "b2.txt"), m_env.StoragePath(documents, "Reports", "b2.txt"));
            Assert.True(TestEnvironment.WaitUntil(() => DbAPI.Instance.GetFileId("b2.txt", Path.Combine(documents, "Reports")) == fileId));
            Assert.True(HasContent(Mirror(documents, "Reports", "b2.txt"), "from server"));

            // Moving Reports into Inbox carries b2.txt and r.txt with it. r.txt still holds the
            // "r" that Job3a wrote.
            Mv(m_env.StoragePath(documents, "Reports"), m_env.StoragePath(documents, "Inbox", "Reports"));
            Assert.True(TestEnvironment.WaitUntil(() => DbAPI.Instance.GetCachedFolder(Path.Combine(documents, "Inbox", "Reports")) != null));
            Assert.Equal(fileId, DbAPI.Instance.GetFileId("b2.txt", Path.Combine(documents, "Inbox", "Reports")));
            Assert.True(HasContent(Mirror(documents, "Inbox", "Reports", "r.txt"), "r"));
            Assert.False(Directory.Exists(Mirror(documents, "Reports")));
            // Any logged line here must be an ENQUEUE line, so no error was logged.
            Assert.DoesNotContain(LocalEventsAndErrors(), m => !m.StartsWith("ENQUEUE:"));
        }

        [Fact]
        public void Job3d_RemoteFileRenameLeavesNoLocalEvent()
        {
            ServeAndDownload("Team/Documents/Remote/f.txt");
            // The rename happens only on the served side. It must reach storage but not the
            // mirror, where it would show up if it had been taken for a local rename.
            File.Move(m_env.ServedPath("Team", "Documents", "Remote", "f.txt"), m_env.ServedPath("Team", "Documents", "Remote", "f2.txt"));
            AssertAppliedWithoutLocalEvent(() => File.Exists(m_env.StoragePath("Team", "Documents", "Remote", "f2.txt")));
            Assert.False(File.Exists(Mirror("Team", "Documents", "Remote", "f2.txt")));
        }

        [Fact]
        public void Job3e_RemoteFolderMoveLeavesNoLocalEvent()
        {
            ServeAndDownload("Team/Documents/Remote/Sub/g.txt");
            // Sub moves up one level on the server, out of Remote into Documents.
            Directory.Move(m_env.ServedPath("Team", "Documents", "Remote", "Sub"), m_env.ServedPath("Team", "Documents", "Sub"));
            AssertAppliedWithoutLocalEvent(() => File.Exists(m_env.StoragePath("Team", "Documents", "Sub", "g.txt")));
        }

        [Fact]
        public void Job3f_RemoteFolderDeleteLeavesNoLocalEvent()
        {
            // The files are served in two rounds, so Deeper arrives in a later download than Gone
            // and Deep.
            ServeAndDownload("Team/Documents/Gone/h.txt", "Team/Documents/Gone/Deep/i.txt");
            ServeAndDownload("Team/Documents/Gone/Deep/Deeper/j.txt");
            Directory.Delete(m_env.ServedPath("Team", "Documents", "Gone"), true);
            AssertAppliedWithoutLocalEvent(() => !Directory.Exists(m_env.StoragePath("Team", "Documents", "Gone")));

            // The database rows went with the folder, so no path finds them any more, also below
            // a subfolder that came in a later poll than the deleted folder.
            Assert.Null(DbAPI.Instance.GetCachedFolder(Path.Combine("Team", "Documents", "Gone", "Deep")));
            Assert.Null(DbAPI.Instance.GetCachedFolder(Path.Combine("Team", "Documents", "Gone", "Deep", "Deeper")));
        }

        [Fact]
        public void Job3g_RemoteAccountRenameLeavesNoLocalEvent()
        {
            ServeAndDownload("Crew/Documents/c.txt");
            // Renaming the top served folder renames the account, and its local folder must
            // follow.
            Directory.Move(m_env.ServedPath("Crew"), m_env.ServedPath("Crew2"));
            AssertAppliedWithoutLocalEvent(() => File.Exists(m_env.StoragePath("Crew2", "Documents", "c.txt")));
            Assert.False(Directory.Exists(m_env.StoragePath("Crew")));

            // When the database refuses the new folder name, the folder is moved back under the
            // name it still has there, and the next poll renames it again.
            using (var db = new System.Data.SQLite.SQLiteConnection("Data Source=" + m_env.StoragePath(DbAPI.DB_FOLDER_NAME, DbAPI.DB_FILE_NAME)))
            using (var sql = db.CreateCommand())
            {
                db.Open();
                // The trigger aborts every update of localName in Folders, so the database refuses
                // the account folder's rename.
                sql.CommandText = "CREATE TRIGGER RefuseRename BEFORE UPDATE OF localName ON Folders BEGIN SELECT RAISE(ABORT, 'refused'); END;";
                sql.ExecuteNonQuery();
                Directory.Move(m_env.ServedPath("Crew2"), m_env.ServedPath("Crew3"));
                m_env.App.TriggerManualSync();
                // The failure is awaited in the log. The local folder must then still be Crew2,
                // and Crew3 must not exist.
                Assert.True(TestEnvironment.WaitUntil(() => m_env.Log.GetEvents().Any(e => e.RenderedMessage.StartsWith("Failed to rename account directory"))));
                Assert.True(File.Exists(m_env.StoragePath("Crew2", "Documents", "c.txt")));
                Assert.False(Directory.Exists(m_env.StoragePath("Crew3")));
                // Once the trigger is dropped, the next poll can store the new name.
                sql.CommandText = "DROP TRIGGER RefuseRename;";
                sql.ExecuteNonQuery();
            }
            // The failure's error line is cleared, or the check for errors that follows would find
            // it.
            m_env.Log.Clear();
            AssertAppliedWithoutLocalEvent(() => File.Exists(m_env.StoragePath("Crew3", "Documents", "c.txt")));
            Assert.False(Directory.Exists(m_env.StoragePath("Crew2")));
        }

        [Fact]
        public void Job3h_LocalDeletesOfDownloadedItemsReachDb()
        {
            string documents = Path.Combine("Team", "Documents");
            ServeAndDownload("Team/Documents/Del/k.txt", "Team/Documents/l.txt");
            // l.txt is first changed on the server and applied locally without a local event,
            // before the local deletes below.
            File.WriteAllText(m_env.ServedPath("Team", "Documents", "l.txt"), "changed on server");
            AssertAppliedWithoutLocalEvent(() => HasContent(m_env.StoragePath("Team", "Documents", "l.txt"), "changed on server"));

            // A file and a whole folder with a file inside are deleted locally, and both must
            // leave the database.
            File.Delete(m_env.StoragePath("Team", "Documents", "l.txt"));
            Directory.Delete(m_env.StoragePath("Team", "Documents", "Del"), true);
            Assert.True(TestEnvironment.WaitUntil(() => !DbAPI.Instance.GetFileId("l.txt", documents).HasValue && DbAPI.Instance.GetCachedFolder(Path.Combine(documents, "Del")) == null));
            // Only delete events may have been queued and no error logged.
            Assert.DoesNotContain(LocalEventsAndErrors(), m => !m.StartsWith("ENQUEUE: <Deleted>"));
        }

        [Fact]
        public void Job3i_FilesAddedFromBothQueuesAtOnceGetTheirOwnRowIds()
        {
            // The local and the remote queue write to the database at the same time; the id an
            // insert returns is the one its hashes are then stored under.
            string folder = Path.Combine("Team", "Documents");
            var parent = DbAPI.Instance.GetCachedFolder(folder);
            // The 400 items sit in Documents, named row0.txt to row399.txt.
            var items = Enumerable.Range(0, 400).Select(i => new Dto.FileSystemItem(true, Path.Combine(folder, $"row{i}.txt"), $"row{i}.txt", parent)).ToArray();
            // Two threads split the items, the first taking even indexes and the second odd ones,
            // so their inserts interleave.
            var queues = Enumerable.Range(0, 2).Select(q => new Thread(() =>
            {
                for (int i = q; i < items.Length; i += 2)
                    DbAPI.Instance.AddFile(items[i]);
            })).ToArray();
            Array.ForEach(queues, t => t.Start());
            Array.ForEach(queues, t => t.Join());

            // Each file's id, looked up by name, must equal the Id the item carries after AddFile.
            // A mixed-up id shows as a mismatch here.
            var stored = items.Select(it => DbAPI.Instance.GetFileId(it.Name, folder)).ToArray();
            // The rows are deleted before the assertion, so later jobs never see them even when it
            // fails.
            Array.ForEach(items, it => DbAPI.Instance.DeleteFileById(it.Id));
            Assert.Equal(items.Select(it => (long?)it.Id), stored);
        }

        [Fact]
        public void Job3j_ChangesOfSameNamedFilesInSeveralFoldersAllReachTheMirror()
        {
            string documents = Path.Combine("Team", "Documents");
            ServeAndDownload("Team/Documents/Twin1/t.txt", "Team/Documents/Twin2/t.txt");

            // A new file, then two changed ones, all named t.txt, queued together.
            File.WriteAllText(m_env.StoragePath(documents, "t.txt"), "new");
            // The new file is written a little before the two appends. All three stay within the
            // local event delay, so the three t.txt changes are queued together.
            Thread.Sleep(300);
            File.AppendAllText(m_env.StoragePath(documents, "Twin1", "t.txt"), ", 1");
            File.AppendAllText(m_env.StoragePath(documents, "Twin2", "t.txt"), ", 2");

            Assert.True(TestEnvironment.WaitUntil(() => HasContent(Mirror(documents, "t.txt"), "new")
                && HasContent(Mirror(documents, "Twin1", "t.txt"), "Team/Documents/Twin1/t.txt, 1")
                && HasContent(Mirror(documents, "Twin2", "t.txt"), "Team/Documents/Twin2/t.txt, 2")));
        }

        [Fact]
        public void Job4_ConflictIsAnsweredThroughTheDialog()
        {
            // A file made only here must survive the full listing of the next start.
            File.WriteAllText(m_env.StoragePath("Team", "Documents", "keep.txt"), "local only");
            // keep.txt gets its database row before the logout, so the next start's full listing
            // meets a known local-only file.
            Assert.True(TestEnvironment.WaitUntil(() => DbAPI.Instance.GetFileId("keep.txt", Path.Combine("Team", "Documents")).HasValue));

            // Both sides change a.txt while signed out; at the next start the local change found
            // by the scan and the server's change meet in the queues.
            m_env.OnUIThread(m_env.App.Logout);
            File.WriteAllText(m_env.ServedPath("Team", "Documents", "a.txt"), "server edit");
            File.WriteAllText(m_env.StoragePath("Team", "Documents", "a.txt"), "local edit");
            // This is a second start from the test thread, whose scan finds the local edit.
            m_env.App.Start();

            Form dialog = null;
            // The conflict dialog is found by name among the open forms. The assignment inside the
            // lambda keeps it for the click.
            Assert.True(TestEnvironment.WaitUntil(() => (dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Name == "ConflictDialog")) != null));
            // The click runs on the dialog's own thread.
            dialog.Invoke(new Action(() =>
            {
                var discardLocal = dialog.Controls[0].Controls.OfType<Button>().Single(b => b.Tag == EConflictResolutionOption.DiscardLocalApplyRemoteModification);
                discardLocal.PerformClick();
            }));

            Assert.True(TestEnvironment.WaitUntil(() => HasContent(m_env.StoragePath("Team", "Documents", "a.txt"), "server edit")));
            // The local-only file has survived the restart and the conflict.
            Assert.True(HasContent(m_env.StoragePath("Team", "Documents", "keep.txt"), "local only"));
        }

        [Fact]
        public void Job5_PauseHoldsServerChangesAndResumeBringsThem()
        {
            // A local change still younger than the local event delay when the pause comes.
            File.WriteAllText(m_env.StoragePath("Team", "Documents", "paused.txt"), "local, while paused");
            // The short sleep keeps the file younger than the local event delay when the pause
            // arrives.
            Thread.Sleep(300);
            m_env.OnUIThread(m_env.App.UserPauseSynchronization);
            Assert.True(m_env.App.SynchronizationPaused);
            File.WriteAllText(m_env.ServedPath("Team", "Documents", "c.txt"), "while paused");
            m_env.App.TriggerManualSync();
            // Three seconds pass with nothing arriving in either direction while paused.
            Thread.Sleep(3000);
            Assert.False(File.Exists(m_env.StoragePath("Team", "Documents", "c.txt")));
            Assert.False(File.Exists(Mirror("Team", "Documents", "paused.txt")));

            // Resume brings the held server change down and the held local change up to the
            // mirror.
            m_env.OnUIThread(m_env.App.UserResumeSynchronization);
            Assert.True(TestEnvironment.WaitUntil(() => HasContent(m_env.StoragePath("Team", "Documents", "c.txt"), "while paused")));
            Assert.True(TestEnvironment.WaitUntil(() => HasContent(Mirror("Team", "Documents", "paused.txt"), "local, while paused")));
        }

        [Fact]
        public void Job6_StorageSwitchMovesTheFolderAndSyncsThere()
        {
            string oldPath = LocalConfiguration.Settings.LocalStoragePath;
            string newPath = Path.Combine(m_env.Root, "storage2");

            // The switch runs on the UI thread and its status must equal MOVE_SUCCESS. The files
            // must then be in the new folder and Team gone from the old one.
            Assert.Equal(ProcessUtils.MOVE_SUCCESS, m_env.OnUIThread(() => m_env.App.SwitchStorageLocation(oldPath, newPath)));
            Assert.True(HasContent(Path.Combine(newPath, "Team", "Documents", "b.txt"), "from server"));
            Assert.False(Directory.Exists(Path.Combine(oldPath, "Team")));

            // The new path is stored in the settings before OnStorageConfigured. From here on,
            // StoragePath in later jobs points into it.
            LocalConfiguration.Settings.LocalStoragePath = newPath;
            m_env.OnUIThread(m_env.App.OnStorageConfigured);
            // A fresh served file shows that syncing continues into the new folder.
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
            // Three seconds pass with no download after logout.
            Thread.Sleep(3000);
            Assert.False(File.Exists(m_env.StoragePath("Team", "Documents", "e.txt")));
        }

        [Fact]
        public void Job7b_SetupAfterLogoutSignsInAndSyncsAgain()
        {
            // The login menu handler signs in again. e.txt, served while signed out, must then
            // arrive.
            m_env.OnUIThread(() => m_env.App.OnLoginMenu_Clicked(null, EventArgs.Empty));

            Assert.True(TestEnvironment.WaitUntil(() => HasContent(m_env.StoragePath("Team", "Documents", "e.txt"), "after logout")));
            Assert.NotEqual("", LocalConfiguration.Settings.UserAccount.AccessToken);
        }

        [Fact]
        public void Job8_ExitEndsTheProgramAndSavesTheSettings()
        {
            // Exit goes through the same handler as the menu item, on the UI thread.
            m_env.OnUIThread(() => m_env.App.Exit_Clicked(null, EventArgs.Empty));

            Assert.True(ProcessUtils.IsApplicationShutdownRequested());
            // The UI thread ends when the message loop stops, and the wait is bounded at thirty
            // seconds.
            Assert.True(m_env.UIThread.Join(TimeSpan.FromSeconds(30)));
            // The saved settings file must hold the storage path in effect, the one Job6 switched
            // to.
            Assert.Equal(LocalConfiguration.Settings.LocalStoragePath, Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(LocalConfiguration.SettingsFilePath))["LocalStoragePath"].ToString());
        }
    }
}
