/*
 * Runs a borderless status window that lists recent sync events, shows a status line with
 * pending-queue counts and version details, and passes menu commands to the NorvinixDesktopApp
 * given to its constructor. Events may arrive from any thread through AddRecentAction and go into
 * a BindingList capped at MAX_LIST_ITEMS. Until the window handle exists they are only stored.
 * OnHandleCreated then binds that list to the grid under the same lock. Public members that touch
 * controls check InvokeRequired and call themselves again on the UI thread through Invoke, while
 * RecalcStatusPos and RecalcVersionPos centre the footer panels' contents by rewriting their
 * padding.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Norvinix.Util;
using AutoUpdaterDotNET;
using Newtonsoft.Json;
using log4net;
using System.Drawing;

namespace Norvinix.UI
{
    public partial class StatusWindow : Form , IStatusEventHandler
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(StatusWindow));

        /// <summary>
        /// Public and not readonly, so other code can change the cap. AddToList reads it on every
        /// add and drops the oldest entry once the count goes above it.
        /// </summary>
        public static int MAX_LIST_ITEMS = 100;

        /// <summary>
        /// Keys are EFileTypeIcon names, which GetRecentEventIcon matches against a file's
        /// extension text with the dictionary's default case-sensitive comparer.
        /// </summary>
        private Dictionary<string, Image> m_cachedFileIcons = new Dictionary<string, Image> ();
        /// <summary>
        /// Keys are EStatusIcon names whose resource loaded. UpdateStatus skips any icon key that
        /// is missing here.
        /// </summary>
        private Dictionary<string, Image> m_cachedStatusIcons = new Dictionary<string, Image>();

        /// <summary>
        /// RefreshGridView waits on this with a one-second timeout, so its loop runs once per
        /// second until the event is set.
        /// </summary>
        private ManualResetEvent m_terminateThread = new ManualResetEvent(false);

        private NorvinixDesktopApp m_syncController;
        private Image m_defaultFileIcon;
        private Image m_defaultFolderIcon;
        private ContextMenuStrip m_contextMenu;
        private ToolStripMenuItem m_configureMenuItem, m_pauseSyncMenuItem, m_resumeSyncMenuItem, m_logoutMenuItem;
        /// <summary>
        /// Bound as the grid's DataSource in OnHandleCreated. It is also the lock that orders
        /// AddRecentAction's early adds against that binding.
        /// </summary>
        private BindingList<Event> m_eventList;
        private bool m_bSettingsOptionEnabled;
        private bool m_bHideAutomatically = true;
        private Thread m_refreshThread;
        /// <summary>
        /// Set under the m_eventList lock once the grid is bound. Before that, AddRecentAction only
        /// appends, because there is no handle to marshal through.
        /// </summary>
        private bool m_bHandleCreated = false;
        /// <summary>
        /// Holds the status text without the pending suffix, so UpdatePendingCount can rebuild the
        /// label from it with fresh counts.
        /// </summary>
        private string m_sCurrentStatusValue = "";

        public StatusWindow(NorvinixDesktopApp syncController)
        {
            m_syncController = syncController;
            InitializeComponent();

            // Replaces the designer's placeholder version text with the running application's
            // version.
            m_lblAppVersion.Text = ProcessUtils.GetApplicationVersion();

            // Manual placement lets the Bounds set in SetWindowLocation take effect instead of the
            // default start position.
            StartPosition = FormStartPosition.Manual;

            #region DataGridView Initialization

            m_dgvRecent.ColumnHeadersVisible = false;
            m_dgvRecent.RowHeadersVisible = false;
            m_dgvRecent.ScrollBars = ScrollBars.Vertical;
            m_dgvRecent.MultiSelect = false;
            m_dgvRecent.AllowUserToAddRows = false;
            m_dgvRecent.AllowUserToDeleteRows = false;
            m_dgvRecent.AllowUserToOrderColumns = false;
            m_dgvRecent.AllowUserToResizeColumns = false;
            m_dgvRecent.AllowUserToResizeRows = false;
            // These two lines override the designer's AutoSize header modes; the headers are
            // hidden above in any case.
            m_dgvRecent.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            m_dgvRecent.RowHeadersWidthSizeMode = DataGridViewRowHeadersWidthSizeMode.DisableResizing;
            m_dgvRecent.ReadOnly = true;
            m_dgvRecent.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            m_dgvRecent.AutoResizeColumns();
            // Fill mode splits the width by FillWeight 10/70/20 across Icon, Name and When, and
            // the hidden NewPath column takes no space. On a 480-pixel grid that gives about 48,
            // 336 and 96 pixels, less the vertical scrollbar when it shows.
            m_dgvRecent.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;

            // Cell styles
            m_dgvRecent.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
            m_dgvRecent.DefaultCellStyle.BackColor = System.Drawing.ColorTranslator.FromHtml("#FFFAE9");
            m_dgvRecent.MouseClick += M_dgvRecent_MouseClick;
            
                
            
            m_dgvRecent.AlternatingRowsDefaultCellStyle.BackColor = System.Drawing.ColorTranslator.FromHtml("#FFFFFF");

            // Columns
            m_dgvRecent.AutoGenerateColumns = false;

            DataGridViewImageColumn iconImageColumn = new DataGridViewImageColumn();
            iconImageColumn.ImageLayout = DataGridViewImageCellLayout.Zoom;
            iconImageColumn.Name = "Icon";
            iconImageColumn.DataPropertyName = "Icon";
            iconImageColumn.FillWeight = 10;
            m_dgvRecent.Columns.Add(iconImageColumn);

            DataGridViewTextBoxColumn nameTextColumn = new DataGridViewTextBoxColumn();
            nameTextColumn.Name = "Name";
            nameTextColumn.DataPropertyName = "Name";
            nameTextColumn.FillWeight = 70;

            // Changing the font
            Font actionFont = null;
            // The column's own font is used when set. Otherwise the grid's default font is taken,
            // and Name cells get a size 10% larger, so 9 pt becomes 9.9 pt.
            if (nameTextColumn.DefaultCellStyle != null)
            {
                actionFont = nameTextColumn.DefaultCellStyle.Font;
            }
            if (actionFont == null)
            {
                actionFont = m_dgvRecent.DefaultCellStyle.Font;
            }
            if (actionFont != null && nameTextColumn.DefaultCellStyle != null)
            {
                nameTextColumn.DefaultCellStyle.Font = new Font(actionFont.FontFamily, (actionFont.Size * 1.1f));
            }

            m_dgvRecent.Columns.Add(nameTextColumn);

            // The double-click handler reads this hidden column by the name "NewPath", so renaming
            // it breaks opening files from the list.
            DataGridViewTextBoxColumn hiddenNewPathTextColumn = new DataGridViewTextBoxColumn();
            hiddenNewPathTextColumn.Name = "NewPath";
            hiddenNewPathTextColumn.DataPropertyName = "NewPath";
            hiddenNewPathTextColumn.Visible = false;
            m_dgvRecent.Columns.Add(hiddenNewPathTextColumn);

            DataGridViewTextBoxColumn whenTextColumn = new DataGridViewTextBoxColumn();            
            whenTextColumn.Name = "When";
            whenTextColumn.DataPropertyName = "When";
            whenTextColumn.FillWeight = 20;
            whenTextColumn.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            whenTextColumn.DefaultCellStyle.ForeColor = System.Drawing.ColorTranslator.FromHtml("#969696");
            m_dgvRecent.Columns.Add(whenTextColumn);

            // Overrides the designer's row height of 25. Each cell gets 9 pixels of left padding
            // and 5 above and below.
            m_dgvRecent.RowTemplate.Height = 40;

            var padding = new Padding(9, 5, 0, 5);
            m_dgvRecent.RowTemplate.DefaultCellStyle.Padding = padding;
                     

            #endregion

            // Created here, but bound to the grid only in OnHandleCreated, once a handle exists.
            m_eventList = new BindingList<Event>();            

            #region Status icons initialization

            // Each enum name is looked up as a resource. Missing ones are logged and skipped, so
            // the cache can hold fewer entries than the enum.
            foreach (EFileTypeIcon fileType in Enum.GetValues(typeof(EFileTypeIcon)))
            {
                string iconName = fileType.ToString();
                Image newImage = Norvinix.Properties.Resources.ResourceManager.GetObject(iconName) as Image;
                if (newImage == null)
                {
                    logger.Error("Error loading file icon image: " + iconName);
                    continue;
                }
                m_cachedFileIcons.Add(iconName, newImage);
            }
            // Last fallback in GetRecentEventIcon when no file icon, not even file2, was loaded.
            m_defaultFileIcon = SystemIcons.Information.ToBitmap();
            // May be null if the resource is absent. GetRecentEventIcon then falls through to
            // m_defaultFileIcon.
            m_defaultFolderIcon = Norvinix.Properties.Resources.ResourceManager.GetObject("FolderIcon") as Image;


            foreach (EStatusIcon status in Enum.GetValues(typeof(EStatusIcon)))
            {
                string iconName = status.ToString();
                var imageObj = Norvinix.Properties.Resources.ResourceManager.GetObject(iconName);
                // Status resources can be stored as Icon or as Image. Icons are turned into
                // bitmaps so the PictureBox always gets an Image.
                if (imageObj is Icon iconObj)
                {
                    imageObj = iconObj.ToBitmap();
                }
                Image newImage = imageObj as Image;
                if (newImage == null)
                {
                    logger.Error("Error loading status icon image: " + iconName);
                    continue;
                }
                m_cachedStatusIcons.Add(iconName, newImage);
            }

            #endregion

            // The LostFocus handler is attached only to the form's direct children; controls
            // inside the panels don't get it. During construction the form has no focus, so each
            // pass calls Hide.
            foreach (Control c in Controls)
            {
                c.LostFocus += C_LostFocus;
                if (!ContainsFocus)
                {
                    if (m_bHideAutomatically)
                    {
                        Hide();
                    }
                }
            }

            #region Context Menu initialization

            m_contextMenu = new ContextMenuStrip();
            var setupIcon = Norvinix.Properties.Resources.ResourceManager.GetObject("SetupMenuIcon") as Image;


            var pauseIcon = Norvinix.Properties.Resources.ResourceManager.GetObject("PauseV3") as Image;
            m_pauseSyncMenuItem = new ToolStripMenuItem("Pause syncing", pauseIcon, new EventHandler(OnCtxPause_Clicked));
            m_contextMenu.Items.Add(m_pauseSyncMenuItem);
                        
            var resumeIcon = Norvinix.Properties.Resources.ResourceManager.GetObject("ResumeMenuIcon") as Image;
            m_resumeSyncMenuItem = new ToolStripMenuItem("Resume syncing", resumeIcon, new EventHandler(OnCtxResume_Clicked));
            m_contextMenu.Items.Add(m_resumeSyncMenuItem);
            // Hidden to start with. The ToggleOptionsState call at the end of the constructor sets
            // the real visibility.
            m_resumeSyncMenuItem.Visible = false;

            m_configureMenuItem = new ToolStripMenuItem("Setup", setupIcon, new EventHandler(OnCtxConfigure_Clicked));
            // Stays disabled until EnableConfigureOption(true) is called.
            m_configureMenuItem.Enabled = false;
            m_contextMenu.Items.Add(m_configureMenuItem);

            var exitIcon = Norvinix.Properties.Resources.ResourceManager.GetObject("ExitV3") as Image;
            var exitMenuItem = new ToolStripMenuItem("Exit", exitIcon, new EventHandler(OnCtxExit_Clicked));
            m_contextMenu.Items.Add(exitMenuItem);

            var logoutIcon = Norvinix.Properties.Resources.ResourceManager.GetObject("LogoutV3") as Image;
            m_logoutMenuItem = new ToolStripMenuItem("Logout", logoutIcon, new EventHandler(OnCtxLogout_Clicked));
            m_contextMenu.Items.Add(m_logoutMenuItem);

            #endregion

            // Runs last because it reads every menu item created above; calling it earlier would
            // dereference null fields.
            ToggleOptionsState();
        }

        public void EnableConfigureOption(bool bEnabled)
        {
            if (InvokeRequired)
            {
                Invoke(new BoolParamDelegate(EnableConfigureOption), new object[] { bEnabled });
                return;
            }

            m_bSettingsOptionEnabled = bEnabled;
            ToggleOptionsState();
        }

        /// <summary>
        /// Clearing raises list-change events that the bound grid handles, so this must run on the
        /// UI thread. Afterwards the empty-list label shows again.
        /// </summary>
        public void OnLogout()
        {
            if (InvokeRequired)
            {
                Invoke(new EmptyDelegate(OnLogout));
                return;
            }
            m_eventList.Clear();
            m_lblNoRecentEvents.Visible = true;
            ToggleOptionsState();
        }

        /// <summary>
        /// A null or empty access token counts as logged out. Then pause, resume and logout are all
        /// hidden. When logged in, exactly one of pause and resume shows, chosen by
        /// SynchronizationPaused, while Setup follows m_bSettingsOptionEnabled either way.
        /// </summary>
        public void ToggleOptionsState()
        {
            if (InvokeRequired)
            {
                Invoke(new EmptyDelegate(ToggleOptionsState));
                return;
            }

            string accessToken = LocalConfiguration.Settings.UserAccount.AccessToken;

            bool bLoggedOut = accessToken == null || accessToken.Length == 0;
            




            if (bLoggedOut)
            {
                // Sync
                m_pauseSyncMenuItem.Visible = false;
                m_resumeSyncMenuItem.Visible = false;
            }
            else
            {                
                // Sync
                m_pauseSyncMenuItem.Visible = !m_syncController.SynchronizationPaused;
                m_resumeSyncMenuItem.Visible = m_syncController.SynchronizationPaused;
            }

            m_configureMenuItem.Enabled = m_bSettingsOptionEnabled;

            m_logoutMenuItem.Visible = !bLoggedOut;
        }

        private void M_dgvRecent_MouseClick(object sender, MouseEventArgs e)
        {
            // A right-click clears the current cell so no row stays highlighted; other buttons
            // keep the grid's normal selection.
            if (e.Button == MouseButtons.Right)
            {
                m_dgvRecent.CurrentCell = null;
                
            }
        }

        private void StartDataGridViewRefreshThread()
        {
            // Starts at most one thread. As a background thread it does not keep the process alive
            // at exit.
            if (m_refreshThread == null)
            {
                m_refreshThread = new Thread(RefreshGridView);
                m_refreshThread.IsBackground = true;
                m_refreshThread.Start();
            }
        }

        private void RefreshGridView()
        {
            try
            {
                // Each pass adds a fixed entry through AddRecentAction, which marshals to the UI
                // thread. Any exception ends the loop without logging.
                while (!m_terminateThread.WaitOne(1000, false))
                {
                    AddRecentAction(true, "created", "Test", "/TestPath", "test");
                }
            }
            catch 
            {
            }
        }

        private void SetWindowLocation()
        {
            // Places the window at the bottom-right of the primary working area. For a 1920x1040
            // area at (0, 0) and a 500x585 window, the result is (1420, 455).
            int x = Screen.PrimaryScreen.WorkingArea.Right - Width;
            int y = Screen.PrimaryScreen.WorkingArea.Bottom - Height;
            Bounds = new Rectangle(x, y, Width, Height);
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            // Each time the window becomes visible it is placed again and the update link follows
            // the controller's flag. The version panel is then re-centred, because the link's
            // visibility changes the content width.
            if (Visible)
            {
                SetWindowLocation();

                m_lblUpdateAvailable.Visible = m_syncController.NewVersionAvailable;
                RecalcVersionPos();
            }
            base.OnVisibleChanged(e);
        }

        private void C_LostFocus(object sender, EventArgs e)
        {
            // ContainsFocus stays true when focus moved to another control in this form, so the
            // window stays open in that case.
            if (!ContainsFocus)
            {
                if (m_bHideAutomatically)
                {
                    Hide();
                }
            }
        }

        protected override void OnLostFocus(EventArgs e)
        {
            base.OnLostFocus(e);
            // Hides the form itself whenever it loses focus, without checking
            // m_bHideAutomatically.
            Hide();
        }

        /// <summary>
        /// Folders get the folder icon. For files, the text after the last dot picks a cached icon,
        /// but only when that dot is not the first character. So "a.tar.gz" looks up "gz", and
        /// ".profile" has no extension. If nothing matches, the file2 icon is used, then the system
        /// information bitmap.
        /// </summary>
        private Image GetRecentEventIcon(bool isFolder, string fileName)
        {
            Image image = null;
            if (isFolder)
            {
                image = m_defaultFolderIcon;
            }
            else
            {
                int lastDotIdx = fileName.LastIndexOf('.');
                if (lastDotIdx > 0)
                {
                    string fileExt = fileName.Substring(lastDotIdx + 1);
                    image = m_cachedFileIcons.GetValueOrDefault(fileExt);

                }
                if (image == null)
                {
                    image = m_cachedFileIcons.GetValueOrDefault(EFileTypeIcon.file2.ToString());
                }
            }

            return image ?? m_defaultFileIcon;
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);

            // The lock means a concurrent AddRecentAction either adds before binding, so the label
            // and grid see that event, or finds m_bHandleCreated set and marshals to the UI
            // thread.
            lock (m_eventList)
            {
                m_lblNoRecentEvents.Visible = m_eventList.Count == 0;
                m_dgvRecent.DataSource = m_eventList;

                m_bHandleCreated = true;

                // Clears the first row that binding selects automatically, so new events keep
                // scrolling into view.
                m_dgvRecent.CurrentCell = null;
             }
        }

        public void ShowTrayNotification(string message, ToolTipIcon icon)
        {
            m_syncController.ShowBalloonNotification("Norvinix", message, icon);
        }

        private void AddToList(Event evt, ICollection eventList)
        {
            m_eventList.Add(evt);
            // The oldest entry is at index 0. With a cap of 100, the 101st add leaves 100 entries
            // and the first one is gone.
            if (m_eventList.Count > MAX_LIST_ITEMS)
            {
                m_eventList.RemoveAt(0);
            }
        }

        private delegate void InvokeAction(bool isFolder, string type, string name, string newpath, string oldPath);
        public void AddRecentAction(bool isFolder, string type, string name, string newpath, string oldpath)
        {
            // The icon and the Event are built on the caller's thread before the lock, which keeps
            // the locked section short.
            var image = GetRecentEventIcon(isFolder, name);
            var evt = new Event(image, type, name, newpath, oldpath);
            lock (m_eventList)
            {
                if (!m_bHandleCreated)
                {
                    AddToList(evt, m_eventList);
                    return;
                }
            }

            // The window is asked, not the grid: under Mono a child without a handle of its own
            // answers false on any thread until the window is first shown.
            if (InvokeRequired)
            {                
                Invoke(new InvokeAction(AddRecentAction), new object[] { isFolder, type, name, newpath, oldpath });
                return;
            }

            // When no cell was selected, the new row is followed: the selection is cleared again
            // and the grid scrolls so the last row is first displayed, so with 37 events the index
            // is set to 36. A user's selection leaves the scroll position alone. The value -1
            // means no rows are displayed, so no scroll happens, and errors from scrolling are
            // swallowed.
            var oldSelectedCell = m_dgvRecent.CurrentCell;
            
            m_lblNoRecentEvents.Visible = false;

            AddToList(evt, m_eventList);

            if (oldSelectedCell == null)
            {
                m_dgvRecent.CurrentCell = null;

                if (m_dgvRecent.Disposing || m_dgvRecent.IsDisposed)
                {
                    return;
                }
                try
                {
                    if (m_dgvRecent.FirstDisplayedScrollingRowIndex != -1)
                    {
                        m_dgvRecent.FirstDisplayedScrollingRowIndex = m_eventList.Count == 0 ? 0 : m_eventList.Count - 1;
                    }
                }
                catch { }
            }
        }

        public void UpdatePendingCount()
        {
            // Disposal is checked before InvokeRequired, so a call that arrives after the window
            // is gone returns instead of invoking through a destroyed handle.
            if (m_lblAppStatus.Disposing || m_lblAppStatus.IsDisposed)
            {
                return;
            }
            if (InvokeRequired)
            {
                Invoke(new EmptyDelegate(UpdatePendingCount));
                return;
            }

            UpdateStatusValue(m_sCurrentStatusValue);
        }

        private void UpdateStatusValue(String currentStatus)
        {
            // Remote and local queue counts are added together. "Syncing" with 3 and 2 pending
            // becomes "Syncing (5 items remaining)", and a total of zero leaves the text
            // unchanged.
            int pendingCount = RemoteFSEventQueue.Instance.EventCount + LocalFSEventQueue.Instance.EventCount;
            if (pendingCount > 0)
            {
                currentStatus += $" ({pendingCount} items remaining)";
            }
            if (!(Disposing || IsDisposed))
            {
                m_lblAppStatus.Text = currentStatus;
                RecalcStatusPos();
            }
        }

        private delegate void InvokeStatusUpdate(string currentStatus, EStatusIcon? newStatusIcon);
        public void UpdateStatus(string currentStatus, EStatusIcon? newStatusIcon = null)
        {
            if (InvokeRequired)
            {
                Invoke(new InvokeStatusUpdate(UpdateStatus), new object[] { currentStatus, newStatusIcon });
                return;
            }

            // Stores the raw text for later pending-count refreshes before rendering it.
            m_sCurrentStatusValue = currentStatus;
            UpdateStatusValue(currentStatus);
            RecalcStatusPos();

            // A null icon, or one whose resource failed to load, keeps the current image.
            string iconKey = newStatusIcon.HasValue ? newStatusIcon.Value.ToString() : null;
            if (iconKey != null && m_cachedStatusIcons.ContainsKey(iconKey))
            {
                m_pbAppStatus.Image = m_cachedStatusIcons[iconKey];
            }
        }

        private void m_dgvRecent_CellMouseDoubleClick(object sender, DataGridViewCellMouseEventArgs e)
        {
            try
            {
                // A row index of -1 is the header row and is ignored. The relative path is joined
                // to the local storage root, and an empty path opens nothing.
                if (e.RowIndex >= 0)
                {
                    String path = (String)m_dgvRecent.Rows[e.RowIndex].Cells["NewPath"].Value;

                    if (path != null && path.Length  > 0)
                    {
                        // Path.Combine returns the second argument as is when that argument is
                        // already rooted.
                        string fullPath = Path.Combine(LocalConfiguration.Settings.LocalStoragePath, path);
                        ProcessUtils.ShellExecute(fullPath, "", false, false);                        
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error("File nagivation failed: ", ex);
                
            }
        }

        private void m_pbBrowse_Click(object sender, EventArgs e)
        {
            string localStorage = LocalConfiguration.Settings.LocalStoragePath;
            // Nothing is opened when no local storage path is configured.
            if (!String.IsNullOrWhiteSpace(localStorage))
            {
                ProcessUtils.ShellExecute(localStorage, "", false, false);
            }
            Thread.Sleep(300);
        }

        private void m_pbHomepage_Click(object sender, EventArgs e)
        {
            string url = LocalConfiguration.Settings.HomepageURL;
            if (!String.IsNullOrWhiteSpace(url))
            {
                ProcessUtils.ShellExecute(url, "", false, false);
            }
            Thread.Sleep(300);
        }

        private void OnCtxExit_Clicked(Object sender, EventArgs e)
        {
            m_syncController.Exit_Clicked(sender, e);
        }

        private void OnCtxLogout_Clicked(Object sender, EventArgs e)
        {
            m_syncController.Logout();
        }

        private void OnCtxPause_Clicked(Object sender, EventArgs e)
        {
            m_syncController.UserPauseSynchronization();
        }

        private void OnCtxConfigure_Clicked(Object sender, EventArgs e)
        {
            m_syncController.OnLoginMenu_Clicked(sender, e);
        }

        private void OnCtxResume_Clicked(Object sender, EventArgs e)
        {
            m_syncController.UserResumeSynchronization();
        }

        private void OnCtxManualSync_Clicked(Object sender, EventArgs e)
        {
            m_syncController.TriggerManualSync();
        }

        public EConflictResolutionOption ShowConflictDialog(String dialogMessage, EConflictResolutionOption[] options)
        {
            return m_syncController.ShowConflictDialog(dialogMessage, options);
        }

        private void m_lblUpdateAvailable_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // The update is made mandatory with a forced download, and the library is asked to run
            // synchronously before it checks the configured UpdateURL.
            AutoUpdater.Mandatory = true;
            AutoUpdater.Synchronous = true;
            AutoUpdater.UpdateMode = Mode.ForcedDownload;

            AutoUpdater.Start(LocalConfiguration.Settings.UpdateURL);
        }

        private void m_pbSettings_Click(object sender, EventArgs e)
        {
            // A mouse click carries MouseEventArgs with a point relative to the picture box, so
            // the menu opens where the user clicked. A Click with plain EventArgs shows nothing.
            if (e is MouseEventArgs)
            {
                m_contextMenu.Show((Control)sender, ((MouseEventArgs)e).Location);
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // A user's close is cancelled and the window is only hidden, so the same instance can
            // be shown again from the tray; an application exit or a system shutdown goes ahead.
            if (e.CloseReason != CloseReason.UserClosing)
                return;
            e.Cancel = true;
            Hide();
        }

        /// <summary>
        /// Adds the label and icon widths plus the label's left and the icon's right margins, then
        /// pads the panel left by half the leftover space. A 92-pixel label and a 25-pixel icon
        /// give 92+4+25+4=125, so (500-125)/2 is 187. The taller item (25) in the 56-pixel panel
        /// gives a top padding of 15, replacing the designer's 10.
        /// </summary>
        private void RecalcStatusPos()
        {
            int statusWidth = m_lblAppStatus.Size.Width;
            statusWidth += m_lblAppStatus.Margin.Left;

            statusWidth += m_pbAppStatus.Size.Width;
            statusWidth += m_pbAppStatus.Margin.Right;

            var xMargin = (m_pnlAppState.ClientSize.Width - statusWidth) / 2;

            
            var recHeight = m_lblAppStatus.Size.Height;
            if (recHeight < m_pbAppStatus.Size.Height) recHeight = m_pbAppStatus.Size.Height;

            var yMargin = (m_pnlAppState.ClientSize.Height - recHeight) / 2;

            m_pnlAppState.Padding = new Padding(xMargin, yMargin, 0, 0);
        }

        /// <summary>
        /// Only the version label counts while the update link is hidden. A 44-pixel version alone
        /// gives (500-44)/2=228. Adding the 96-pixel link and two 4-pixel margins gives 148, so
        /// 176. The link's height counts even when hidden, and both are 15 here, so the top padding
        /// is (44-15)/2=14.
        /// </summary>
        private void RecalcVersionPos()
        {
            int statusWidth = m_lblAppVersion.Size.Width;
            if (m_lblUpdateAvailable.Visible)
            {
                statusWidth += m_lblAppVersion.Margin.Left;

                statusWidth += m_lblUpdateAvailable.Size.Width;
                statusWidth += m_lblUpdateAvailable.Margin.Right;
            }

            var xMargin = (m_pnlVersionUpdate.ClientSize.Width - statusWidth) / 2;

            var recHeight = m_lblUpdateAvailable.Size.Height;
            if (recHeight < m_lblAppVersion.Size.Height) recHeight = m_lblAppVersion.Size.Height;

            var yMargin = (m_pnlVersionUpdate.ClientSize.Height - recHeight) / 2;

            m_pnlVersionUpdate.Padding = new Padding(xMargin, yMargin, 0, 0);
        }
    }
}
