using log4net;
using Norvinix.API;
using Norvinix.Dto;
using Norvinix.UI;
using Norvinix.Util;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;

namespace Norvinix
{
    /// <summary>
    /// The sync controller: owns the tray icon and the windows, signs the user in, and joins the
    /// database, the scanner, the folder monitor, both event queues and the polling of the file
    /// server.
    /// </summary>
    public class NorvinixDesktopApp
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(NorvinixDesktopApp));

        private readonly NotifyIcon m_trayIcon;
        private readonly StatusWindow m_statusWindow;
        private Settings m_settingsWindow;

        /// <summary>
        /// Serializes starting and stopping the sync against polls.
        /// </summary>
        private readonly object m_syncLock = new object();
        private bool m_bSyncActive = false;
        private bool m_bQueuesStarted = false;

        private Thread m_pollThread;
        private readonly AutoResetEvent m_pollTrigger = new AutoResetEvent(false);
        /// <summary>
        /// Audit-log state per account, kept between polls; empty until the first full listing.
        /// </summary>
        private readonly Dictionary<string, AuditLogResult> m_syncLogState = new Dictionary<string, AuditLogResult>();
        private bool m_bFullSyncRequired = true;

        public bool SynchronizationPaused { get; private set; }
        public bool NewVersionAvailable { get; private set; }

        public NorvinixDesktopApp()
        {
            m_statusWindow = new StatusWindow(this);
            // The handle is made now so that worker threads can Invoke on the window before it is
            // first shown.
            m_statusWindow.CreateControl();
            // CreateControl skips a form that is not visible, so reading Handle is what forces the
            // handle into being; without a handle InvokeRequired reports false on worker threads
            // and RunOnUIThread would run their actions there.
            IntPtr handle = m_statusWindow.Handle;

            m_trayIcon = new NotifyIcon()
            {
                Icon = Norvinix.Properties.Resources.synced,
                Text = "Norvinix",
                Visible = true
            };
            m_trayIcon.MouseClick += OnTrayIcon_Clicked;

            LocalFSEventQueue.Instance.StatusEventHandler = m_statusWindow;
            LocalFSEventQueue.Instance.MainEventExecutor = new ServerApiEmulator(new FSMirrorExecutor(LocalConfiguration.Settings.MirrorPath));
            RemoteFSEventQueue.Instance.StatusEventHandler = m_statusWindow;
            RemoteFSEventQueue.Instance.MainEventExecutor = new LocalActionExecutor();
        }

        /// <summary>
        /// Signs in when needed, then asks for a storage folder or starts syncing; runs off the UI
        /// thread and returns its task.
        /// </summary>
        public Task Start()
        {
            // The update check runs on its own and is not part of the returned task.
            Task.Run(() => CheckForUpdate());
            return Task.Run(() =>
            {
                if (!OpenID.isTokenValid())
                {
                    m_statusWindow.UpdateStatus("Signing in...", EStatusIcon.PauseV3);
                    if (!OpenID.Login().Result)
                    {
                        m_statusWindow.UpdateStatus("Not signed in", EStatusIcon.PauseV3);
                        ShowBalloonNotification("Norvinix", "Sign-in failed", ToolTipIcon.Error);
                        // Setup stays enabled so that the user can sign in again.
                        m_statusWindow.EnableConfigureOption(true);
                        return;
                    }
                    // Stores the tokens from the sign-in.
                    LocalConfiguration.Save();
                }

                m_statusWindow.EnableConfigureOption(true);

                if (LocalConfiguration.Settings.LocalStoragePath.Length == 0)
                {
                    m_statusWindow.UpdateStatus("Storage folder not set", EStatusIcon.PauseV3);
                    // The Settings window is created on the UI thread, which owns it.
                    RunOnUIThread(ShowSettings);
                }
                else
                {
                    StartSync();
                }
            });
        }

        private void RunOnUIThread(Action action)
        {
            if (m_statusWindow.InvokeRequired)
            {
                m_statusWindow.Invoke(action);
            }
            else
            {
                action();
            }
        }

        /// <summary>
        /// Runs a step that may wait for the worker threads. On the UI thread the window's
        /// messages are pumped meanwhile, since those threads Invoke on it.
        /// </summary>
        private void RunBlocking(Action action)
        {
            // Off the UI thread the step just runs. On the UI thread it runs on the pool while
            // messages are pumped every 20 ms, so Invokes from the workers still complete; clicks
            // are handled meanwhile too.
            if (m_statusWindow.InvokeRequired)
            {
                action();
                return;
            }

            var task = Task.Run(action);
            while (!task.Wait(20))
            {
                Application.DoEvents();
            }
        }

        private void OnTrayIcon_Clicked(object sender, MouseEventArgs e)
        {
            if (m_statusWindow.Visible)
            {
                m_statusWindow.Hide();
            }
            else
            {
                m_statusWindow.Show();
                m_statusWindow.Activate();
            }
        }

        public void ShowBalloonNotification(string title, string text, ToolTipIcon icon)
        {
            RunOnUIThread(() => m_trayIcon.ShowBalloonTip(5000, title, text, icon));
        }

        private void ShowSettings()
        {
            // The window is made again once the user closed it.
            if (m_settingsWindow == null || m_settingsWindow.IsDisposed)
            {
                m_settingsWindow = new Settings(this);
            }
            m_settingsWindow.MoveToScreenCenter();
            m_settingsWindow.Show();
            m_settingsWindow.Activate();
        }

        /// <summary>
        /// The Setup menu item: signed out, it signs in as the start does; signed in, it opens the
        /// Settings window.
        /// </summary>
        public void OnLoginMenu_Clicked(object sender, EventArgs e)
        {
            // While syncing, Settings opens even if the token has expired.
            if (m_bSyncActive || OpenID.isTokenValid())
            {
                ShowSettings();
            }
            else
            {
                Start();
            }
        }

        /// <summary>
        /// Called by the Settings window once a new storage folder was saved.
        /// </summary>
        public void OnStorageConfigured()
        {
            // Runs on the pool because StopSync may wait for the workers and a running poll.
            Task.Run(() =>
            {
                StopSync();
                StartSync();
            });
        }

        /// <summary>
        /// Opens the database on the storage folder, queues the changes made while the program was
        /// off, starts the monitor and the queues, and starts polling the file server.
        /// </summary>
        private void StartSync()
        {
            lock (m_syncLock)
            {
                // Guards against a second start and against starting during shutdown.
                if (m_bSyncActive || ProcessUtils.IsApplicationShutdownRequested())
                {
                    return;
                }

                string storagePath = LocalConfiguration.Settings.LocalStoragePath;
                Directory.CreateDirectory(storagePath);
                if (!DbAPI.Instance.OpenDB(storagePath, true))
                {
                    m_statusWindow.UpdateStatus("Database could not be opened", EStatusIcon.PauseV3);
                    return;
                }

                var dbState = DbAPI.Instance.GetDBFilesystemState(true);
                if (dbState == null)
                {
                    return;
                }

                var dbItems = new LinkedList<FileSystemItem>();
                dbState.ConvertToFileList(dbItems);
                var diff = FileSystemScanner.CompareStates(dbItems, FileSystemScanner.GetFSState(), false);
                // Syncing does not start for a missing account folder. The database is closed here
                // because m_bSyncActive is still false, so StopSync would not close it.
                if (diff.AccountFolderDeleteDetected != null)
                {
                    m_statusWindow.UpdateStatus("Account folder '" + diff.AccountFolderDeleteDetected + "' is missing", EStatusIcon.PauseV3);
                    ShowBalloonNotification("Norvinix", "Account folder '" + diff.AccountFolderDeleteDetected + "' was deleted or renamed, syncing stopped", ToolTipIcon.Error);
                    DbAPI.Instance.CloseDB();
                    return;
                }

                foreach (var item in diff.DeleteDBItems)
                {
                    LocalFSEventQueue.Instance.EnqueueDeleteEvent(item.ToDeletedEvent());
                }
                foreach (var item in diff.AddedDBItems)
                {
                    LocalFSEventQueue.Instance.EnqueueCreatedEvent(item.ToCreatedEvent());
                }
                foreach (var item in diff.ChangedDBItems)
                {
                    LocalFSEventQueue.Instance.EnqueueChangeEvent(item.ToChangedEvent());
                }

                // Events kept in the database queue are added after the changes found on disk.
                var storedEvents = new LinkedList<FileOrFolderEventBase>(DbAPI.Instance.GetDBEventQueue().OfType<FileOrFolderEventBase>());
                LocalFSEventQueue.Instance.AddOrderedEvents(storedEvents, true);

                FileSystemMonitor.Instance.StartMonitoringPath(storagePath);

                // The queue workers are started once per process; StopSync only pauses them.
                if (!m_bQueuesStarted)
                {
                    LocalFSEventQueue.Instance.StartEventProcessing();
                    RemoteFSEventQueue.Instance.StartEventProcessing();
                    m_bQueuesStarted = true;
                }
                // Re-applies the user's pause after StopSync paused both queues.
                LocalFSEventQueue.Instance.PauseEventProcessing(SynchronizationPaused, false);
                RemoteFSEventQueue.Instance.PauseEventProcessing(SynchronizationPaused, false);

                // A new database may sit on a new folder, so the first poll takes the full listing
                // against an empty audit-log state.
                m_bFullSyncRequired = true;
                m_syncLogState.Clear();
                m_bSyncActive = true;

                // One poll thread serves every start; after StopSync it wakes but skips polling
                // while m_bSyncActive is false.
                if (m_pollThread == null)
                {
                    m_pollThread = new Thread(PollProc) { IsBackground = true, Name = "Poll" };
                    m_pollThread.Start();
                }
                // Polls at once instead of after a full interval.
                m_pollTrigger.Set();
            }
        }

        /// <summary>
        /// Stops monitoring, pauses both queues and closes the database; the poll thread idles
        /// until syncing starts again.
        /// </summary>
        private void StopSync()
        {
            lock (m_syncLock)
            {
                if (!m_bSyncActive)
                {
                    return;
                }

                m_bSyncActive = false;
                FileSystemMonitor.Instance.StopMonitoringAllPaths();
                LocalFSEventQueue.Instance.PauseEventProcessing(true, true);
                RemoteFSEventQueue.Instance.PauseEventProcessing(true, true);
                DbAPI.Instance.CloseDB();
            }
        }

        private void PollProc()
        {
            while (!ProcessUtils.IsApplicationShutdownRequested())
            {
                // AutoResetEvent folds several Sets made before the wake-up into one poll;
                // PollInterval is in seconds.
                m_pollTrigger.WaitOne(TimeSpan.FromSeconds(LocalConfiguration.Settings.PollInterval));
                // Exit_Clicked sets the trigger after requesting shutdown, so the thread wakes and
                // leaves here instead of polling.
                if (ProcessUtils.IsApplicationShutdownRequested())
                {
                    break;
                }

                try
                {
                    // PollServer runs under the sync lock, so StopSync and the CloseDB in
                    // Exit_Clicked wait for a running poll to finish before the database closes.
                    lock (m_syncLock)
                    {
                        if (m_bSyncActive && !SynchronizationPaused)
                        {
                            PollServer();
                        }
                    }
                }
                catch (Exception e)
                {
                    logger.Error("Polling the file server failed", e);
                    m_statusWindow.UpdateStatus("Server unreachable", EStatusIcon.PauseV3);
                }
            }
        }

        /// <summary>
        /// One poll: the full listing the first time, then the audit log, each handed to the remote
        /// queue as ordered events once the polling filter has dropped what this client made itself.
        /// </summary>
        private void PollServer()
        {
            m_statusWindow.UpdateStatus("Syncing", EStatusIcon.sync);

            bool bFullSync = m_bFullSyncRequired;
            List<AuditLogResult> results = new APIClient().GetRemoteFSStatePerAccount(m_syncLogState, bFullSync);

            foreach (AuditLogResult result in results)
            {
                LinkedList<FileOrFolderEventBase> events;
                // An account whose full listing is empty takes the audit-log queue instead.
                if (result.FullSyncResult.Count > 0)
                {
                    var diff = new UIDDiff();
                    FileSystemScanner.CompareStatesByRemoteUID(result.AccountUID, result.BaseDBState, result.FullSyncResult, diff);
                    events = diff.OrderedEvents;
                }
                else
                {
                    events = result.SyncLogEventQueue;
                }

                // Next is read before Remove, because a removed node no longer links to the rest
                // of the list.
                for (var node = events.First; node != null;)
                {
                    var next = node.Next;
                    // Drops server changes this client made itself, so they are not applied back
                    // to the disk.
                    if (IsFilteredPollingEvent(node.Value))
                    {
                        events.Remove(node);
                    }
                    node = next;
                }

                RemoteFSEventQueue.Instance.AddOrderedEvents(events, true);
                // This result is the base the next poll's audit-log query starts from.
                m_syncLogState[result.AccountUID] = result;
            }

            // Cleared only after every account was handed over.
            m_bFullSyncRequired = false;
            // The pause may have changed during the poll.
            m_statusWindow.UpdateStatus(SynchronizationPaused ? "Paused" : "Synced", SynchronizationPaused ? EStatusIcon.PauseV3 : EStatusIcon.synced);
        }

        private static bool IsFilteredPollingEvent(FileOrFolderEventBase evt)
        {
            // Events without a related item always pass.
            if (evt.RelatedItem == null)
            {
                return false;
            }

            switch (evt.EventType)
            {
                case EEventType.Created:
                    return PollingEventFilter.Instance.OnFileCreated(evt.RelatedItem);
                case EEventType.Changed:
                    return PollingEventFilter.Instance.OnFileChanged(evt.RelatedItem);
                case EEventType.Deleted:
                    return PollingEventFilter.Instance.OnFileDeleted(evt.RelatedItem);
                default:
                    // Any other event type always passes.
                    return false;
            }
        }

        public void TriggerManualSync()
        {
            m_pollTrigger.Set();
        }

        public void UserPauseSynchronization()
        {
            // Polls are skipped while paused; the queues pause as well.
            SynchronizationPaused = true;
            LocalFSEventQueue.Instance.PauseEventProcessing(true, false);
            RemoteFSEventQueue.Instance.PauseEventProcessing(true, false);
            m_statusWindow.UpdateStatus("Paused", EStatusIcon.PauseV3);
            m_statusWindow.ToggleOptionsState();
        }

        public void UserResumeSynchronization()
        {
            SynchronizationPaused = false;
            LocalFSEventQueue.Instance.PauseEventProcessing(false, false);
            RemoteFSEventQueue.Instance.PauseEventProcessing(false, false);
            m_statusWindow.UpdateStatus("Synced", EStatusIcon.synced);
            m_statusWindow.ToggleOptionsState();
            // Resuming polls at once.
            m_pollTrigger.Set();
        }

        /// <summary>
        /// Clears the tokens, stops syncing and empties the window's list; Setup then signs in again.
        /// </summary>
        public void Logout()
        {
            // A poll that is running finishes before the tokens are cleared.
            RunBlocking(StopSync);
            LocalConfiguration.Settings.UserAccount.AccessToken = "";
            LocalConfiguration.Settings.UserAccount.RefreshToken = "";
            LocalConfiguration.Settings.UserAccount.ValidUntil = 0;
            LocalConfiguration.Save();
            m_statusWindow.EnableConfigureOption(true);
            m_statusWindow.UpdateStatus("Signed out", EStatusIcon.PauseV3);
            m_statusWindow.OnLogout();
        }

        public void Exit_Clicked(object sender, EventArgs e)
        {
            // The flag is set first, so StartSync refuses and the poll thread leaves when woken.
            ProcessUtils.RequestApplicationShutdown();
            m_pollTrigger.Set();
            RunBlocking(() =>
            {
                FileSystemMonitor.Instance.StopMonitoringAllPaths();
                LocalFSEventQueue.Instance.AbortEventProcessing();
                RemoteFSEventQueue.Instance.AbortEventProcessing();
                // Waits for a running poll before closing the database.
                lock (m_syncLock)
                {
                    DbAPI.Instance.CloseDB();
                }
                LocalConfiguration.Save();
            });
            // ExitThread ends the message loop.
            RunOnUIThread(() =>
            {
                // Hiding first removes the icon from the tray at once.
                m_trayIcon.Visible = false;
                m_trayIcon.Dispose();
                Application.ExitThread();
            });
        }

        /// <summary>
        /// Asks the user to pick one of the options, in a plain dialog on the UI thread.
        /// </summary>
        public EConflictResolutionOption ShowConflictDialog(string message, EConflictResolutionOption[] options)
        {
            // Closing the dialog without a button keeps the first option; an empty array throws
            // here.
            EConflictResolutionOption choice = options[0];
            // Invoke is synchronous, so the caller waits until the user chose.
            RunOnUIThread(() =>
            {
                using (var dialog = new Form() { Text = "Norvinix - conflict", Width = 520, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterScreen, Name = "ConflictDialog" })
                {
                    var layout = new FlowLayoutPanel() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, AutoSize = true };
                    layout.Controls.Add(new Label() { Text = message, AutoSize = true, MaximumSize = new System.Drawing.Size(480, 0) });
                    foreach (var option in options)
                    {
                        var button = new Button() { Text = option.UserMessageValue, Width = 480, Height = 30, Tag = option };
                        // Setting DialogResult closes the modal dialog.
                        button.Click += (s, a) => { choice = (EConflictResolutionOption)((Button)s).Tag; dialog.DialogResult = DialogResult.OK; };
                        layout.Controls.Add(button);
                    }
                    dialog.Controls.Add(layout);
                    // One row per button: three options give 120 + 3 * 36 = 228 pixels.
                    dialog.Height = 120 + options.Length * 36;
                    dialog.ShowDialog();
                }
            });
            return choice;
        }

        /// <summary>
        /// Moves the storage folder's contents to newPath, copying what can't be moved; returns
        /// ProcessUtils' MOVE_ codes. Syncing stops first and starts again on OnStorageConfigured.
        /// </summary>
        public int SwitchStorageLocation(string oldPath, string newPath)
        {
            // Syncing stops first so the monitor and the database release the folder.
            RunBlocking(StopSync);

            bool bCopied = false;
            try
            {
                Directory.CreateDirectory(newPath);
                // Only the entries inside oldPath are moved; oldPath itself remains.
                foreach (var dir in Directory.GetDirectories(oldPath))
                {
                    // |= still evaluates MoveOrCopy for every entry; one copy is enough to report
                    // MOVE_COPY_COMPLETE.
                    bCopied |= MoveOrCopy(dir, Path.Combine(newPath, Path.GetFileName(dir)), true);
                }
                foreach (var file in Directory.GetFiles(oldPath))
                {
                    bCopied |= MoveOrCopy(file, Path.Combine(newPath, Path.GetFileName(file)), false);
                }
            }
            catch (Exception e)
            {
                logger.Error("Storage folder move failed", e);
                // Entries already moved stay at newPath.
                return ProcessUtils.MOVE_ABORTED;
            }

            return bCopied ? ProcessUtils.MOVE_COPY_COMPLETE : ProcessUtils.MOVE_SUCCESS;
        }

        /// <summary>
        /// Returns true when the entry had to be copied instead of moved.
        /// </summary>
        private static bool MoveOrCopy(string source, string target, bool bIsFolder)
        {
            try
            {
                if (bIsFolder)
                {
                    // Directory.Move throws IOException across volumes, which leads to the copy
                    // below.
                    Directory.Move(source, target);
                }
                else
                {
                    File.Move(source, target);
                }
                return false;
            }
            catch (IOException e)
            {
                logger.Warn("Move failed, copying instead: " + source, e);
            }

            if (bIsFolder)
            {
                Directory.CreateDirectory(target);
                foreach (var dir in Directory.GetDirectories(source))
                {
                    // Subfolders are tried as moves again; their result is ignored since this
                    // entry already counts as copied.
                    MoveOrCopy(dir, Path.Combine(target, Path.GetFileName(dir)), true);
                }
                foreach (var file in Directory.GetFiles(source))
                {
                    // Existing files at the target are overwritten; the copied sources stay in
                    // place.
                    File.Copy(file, Path.Combine(target, Path.GetFileName(file)), true);
                }
            }
            else
            {
                File.Copy(source, target, true);
            }
            return true;
        }

        /// <summary>
        /// Reads the update description at UpdateURL and compares its version with the running one.
        /// </summary>
        private void CheckForUpdate()
        {
            try
            {
                using (var client = new HttpClient())
                {
                    // Blocking on Result is acceptable here since this runs on the pool. A missing
                    // version element throws and only gets logged.
                    var description = XDocument.Parse(client.GetStringAsync(LocalConfiguration.Settings.UpdateURL).Result);
                    var version = new Version(description.Root.Element("version").Value);
                    NewVersionAvailable = version > typeof(NorvinixDesktopApp).Assembly.GetName().Version;
                }
            }
            catch (Exception e)
            {
                // On failure NewVersionAvailable keeps its value.
                logger.Info("Update check failed: " + e.Message);
            }
        }
    }
}
