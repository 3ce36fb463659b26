/*
 * Runs a borderless settings dialog that chooses the local sync storage folder and turns three
 * integrations on or off: context menu items, an Explorer folder shortcut and run at startup.
 * Their current state is read from HKEY_CURRENT_USER. OnShown reads the configured path, falls
 * back to a default folder under the user profile when none is set, and records the integration
 * states it found. The storage button checks a chosen folder, can have the controller move the old
 * contents, and saves the path at once. Done compares the recorded states with the checkboxes,
 * builds a bit mask for ProcessUtils.HandleRegistryFlags, closes, and tells the controller when
 * the path changed. OnShown must run before Done, because it fills the fields that Done compares
 * against.
 */
using Norvinix.Util;
using log4net;
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Norvinix.UI
{
    public class Settings : Form
    {
        /// <summary>
        /// Controller that moves folder contents in SwitchStorageLocation and receives
        /// OnStorageConfigured once a new path is accepted.
        /// </summary>
        private NorvinixDesktopApp m_syncController;

        private static readonly ILog logger =
    LogManager.GetLogger(typeof(Norvinix.UI.Settings));

        /// <summary>
        /// Integration states found when the dialog was shown; Done compares the checkboxes with
        /// these to decide whether anything must be reapplied.
        /// </summary>
        private bool m_bCtxMenuState = false;
        private bool m_bFolderShortcutState = false;
        /// <summary>
        /// True when the shell integration check with false fails but the check with true passes;
        /// it forces Done to reapply the folder shortcut even if its checkbox was not touched.
        /// </summary>
        private bool m_bFolderShortcutNeedsUpdate = false;
        private bool m_bStartupState = false;
        /// <summary>
        /// Path read from configuration in OnShown, before any default is written. It stays empty
        /// until then, so a default adopted in OnShown counts as a path change in Done.
        /// </summary>
        private string m_sConfiguredPath = "";
        private bool m_bFolderChanged = false;

        private IContainer components = null;
        private PictureBox m_pbTopLogo;
        private Label m_lblVersionString;
        private Label m_lblFileStorage;
        private TextBox m_tbFileStoragePath;
        private PictureBox m_pbCenterImage;
        private Label m_lblSettingsTitle;
        private Label m_lblCBRunAtStartup;
        private Label m_lblCbAddShortcut;
        private Label m_lblAddCtxMenu;
        private RoundedPanel m_pnlSettings;
        private CheckboxButton m_cbRunAtStartup;
        private CheckboxButton m_cbAddFolderShortcut;
        private CheckboxButton m_cbAddCtxMenuItems;
        private RoundedButton m_btnChangeStorageLoc;
        private RoundedButton m_btnDone;
        private RoundedPanel m_pnlBrowse;
        private Button m_btnCloseDialog;

        public Settings(NorvinixDesktopApp syncController)
        {
            // The controller is stored before InitializeComponent, and the version label is
            // overwritten after it, replacing the designer's placeholder text.
            m_syncController = syncController;
            InitializeComponent();

            m_pnlBrowse.BorderStyle = BorderStyle.FixedSingle;

            m_lblVersionString.Text = ProcessUtils.GetApplicationVersion();
        }

        protected override void OnShown(EventArgs e)
        {
            // The chained assignment records the configured path before the default handling below
            // can change the configuration.
            string stgLocation = m_sConfiguredPath = Norvinix.Util.LocalConfiguration.Settings.LocalStoragePath;
            // Remembered so the context menu and shortcut checkboxes can default to checked on a
            // first configuration.
            bool bStorageLocationPresent = stgLocation.Length != 0;

            if (!bStorageLocationPresent)
            {
                // New configurations will have a default storage path on the profile folder if no other path was previously configured
                string sDefaultConfigLocation = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Norvinix");

                // A missing default folder is created and adopted. If creation fails, the
                // configuration stays empty and the textbox shows a placeholder, so Done refuses
                // to close until a folder is picked.
                if (Directory.Exists(sDefaultConfigLocation) == false)
                {
                    logger.Debug("Default file storage directory does not exist, creating");
                    try
                    {
                        Directory.CreateDirectory(sDefaultConfigLocation);
                        stgLocation = sDefaultConfigLocation;
                        Norvinix.Util.LocalConfiguration.Settings.LocalStoragePath = stgLocation;
                        LocalConfiguration.Save();
                        MessageBox.Show("Please verify sync file location path.", "Using default path for sync");
                    }
                    catch (Exception e1)
                    {
                        logger.Debug("Failed to create default file storage directory.", e1);
                        MessageBox.Show("Default storage location folder could not be created.\r\nPlease select a valid directory", "Default storage folder error");
                        // This placeholder is not an existing directory, so the storage button
                        // will start browsing at the user profile instead.
                        stgLocation = "Select storage location";
                    }
                }
                else
                {
                    // The folder counts as empty only when it has zero subdirectories and zero
                    // files.
                    bool bIsEmpty = Directory.GetDirectories(sDefaultConfigLocation).Length == 0;
                    bIsEmpty &= Directory.GetFiles(sDefaultConfigLocation).Length == 0;

                    if (bIsEmpty == false)
                    {
                        // No configuration is available to initialize the controller but we have a directory that already has synced files, check if databse exists
                        if (DbAPI.CheckDBFileExists(sDefaultConfigLocation))
                        {
                            // Yes adopts the folder and its database; No leaves the configuration
                            // empty so the user must browse.
                            DialogResult dRes = MessageBox.Show("Warning, default directory contains synced files from a previous or different installation.\r\nDo you want to reuse this path?\r\n\r\n" + sDefaultConfigLocation, "Reuse existing storage directory and contents?", MessageBoxButtons.YesNo);

                            if (dRes == DialogResult.No)
                            {
                                stgLocation = "Select storage location";
                            }
                            else if (dRes == DialogResult.Yes)
                            {
                                stgLocation = sDefaultConfigLocation;
                                Norvinix.Util.LocalConfiguration.Settings.LocalStoragePath = stgLocation;
                                LocalConfiguration.Save();
                            }

                        }
                        else
                        {
                            // A non-empty folder without a database is never adopted
                            // automatically.
                            MessageBox.Show("Default directory already contains some files.\r\nPlease select another location", "Directory not empty");
                            stgLocation = "Select storage location";
                        }
                    }
                    else
                    {
                        // An existing but empty default folder is adopted and saved just like a
                        // newly created one.
                        stgLocation = sDefaultConfigLocation;
                        Norvinix.Util.LocalConfiguration.Settings.LocalStoragePath = stgLocation;
                        LocalConfiguration.Save();
                        MessageBox.Show("Please verify sync file location path.", "Using default path for sync");
                    }
                }
            }

            m_tbFileStoragePath.Text = stgLocation;

            bool bIsCtxMenuActive = ProcessUtils.IsContextMenuActive(Registry.CurrentUser);
            m_bCtxMenuState = bIsCtxMenuActive;
            // The context menu is offered as checked when no path was configured before; otherwise
            // the box mirrors the registry.
            m_cbAddCtxMenuItems.Checked = bStorageLocationPresent ? bIsCtxMenuActive : true; // Default to true when no folder was previously configured


            // Check simple shortcut (automatically done)
            bool bIsSimpleShortcutActive = ProcessUtils.IsShellIntegrationActive(Registry.CurrentUser, false);
            // Example: a simple-form check that returns false with a full-form check that returns
            // true sets this flag, so the shortcut shows as active but is rewritten on Done.
            m_bFolderShortcutNeedsUpdate = bIsSimpleShortcutActive == false && ProcessUtils.IsShellIntegrationActive(Registry.CurrentUser, true);

            // Check full user information shortcut (does not need user input)
            bool bIsAutoShortcutActive = bIsSimpleShortcutActive || m_bFolderShortcutNeedsUpdate;
            m_bFolderShortcutState = bIsAutoShortcutActive;
            m_cbAddFolderShortcut.Checked = bStorageLocationPresent ? m_bFolderShortcutState : true; // Default to true when no folder was previously configured


            bool bIsAutostartActive = ProcessUtils.IsStartupActive(Registry.CurrentUser);
            // The startup box always mirrors the registry, with no default-on case.
            m_bStartupState = m_cbRunAtStartup.Checked = bIsAutostartActive;

            // Base Shown handlers run after the controls are populated.
            base.OnShown(e);
        }

        /// <summary>
        /// Centers the form in the working area of its screen, clamped to the top-left edge.
        /// Example: a 1920-wide area at X=0 with a 500-wide form gives X = 710; a form wider than
        /// the area gets X = 0.
        /// </summary>
        public void MoveToScreenCenter()
        {
            Rectangle workingArea = Screen.FromControl(this).WorkingArea;
            Location = new Point()
            {
                X = Math.Max(workingArea.X, workingArea.X + (workingArea.Width - Width) / 2),
                Y = Math.Max(workingArea.Y, workingArea.Y + (workingArea.Height - Height) / 2)
            };
        }

        // ----------------------------------------------------------------------
        //  Click handlers

        private void m_btnChangeStorageLoc_Click(object sender, EventArgs e)
        {
            FolderBrowserDialog fd = new FolderBrowserDialog();
            fd.ShowNewFolderButton = true;
            fd.Description = "Please select location to store files";

            // The textbox may hold the placeholder text, which fails Directory.Exists below and
            // falls back to the user profile.
            string currentPath = m_tbFileStoragePath.Text;
            if (currentPath.Length == 0)
            {
                currentPath = Norvinix.Util.LocalConfiguration.GetDefaultLocalStorage();
            }

            if (!Directory.Exists(currentPath))
            {
                currentPath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            }
            fd.SelectedPath = currentPath;

            // Reopens the browser until a usable folder is accepted and saved, or the user
            // cancels; cancelling leaves the configuration unchanged.
            while (fd.ShowDialog() == DialogResult.OK)
            {
                string selectedPath = fd.SelectedPath;
                if (selectedPath != "")
                {
                    // Desktop and other SpecialFolders show in GUI as (MyDocuments)
                    selectedPath = Path.GetFullPath(selectedPath);
                    if (!Directory.Exists(selectedPath))
                    {
                        DialogResult dresCreate = MessageBox.Show("Create directory?", "Selected directory does not exist", MessageBoxButtons.OKCancel);
                        // Declining to create the folder reopens the browser instead of saving.
                        if (dresCreate != DialogResult.OK)
                        {
                            continue;
                        }
                        Directory.CreateDirectory(selectedPath); // Create folder, we already asked permission
                    }

                    bool bIsEmpty = Directory.GetDirectories(selectedPath).Length == 0;
                    bIsEmpty &= Directory.GetFiles(selectedPath).Length == 0;
                    
                    // Non-empty folders are rejected, and the rejected folder is preselected for
                    // the next browse.
                    if (bIsEmpty == false)
                    {
                        MessageBox.Show("Directory already contains some files\r\nPlease select another location", "Directory not empty");
                        fd.SelectedPath = selectedPath;
                    }
                    else
                    {
                        // Move existing contents if available
                        string sPreviousPath = Norvinix.Util.LocalConfiguration.Settings.LocalStoragePath;
                        // A move is offered only when an earlier path exists, differs from the new
                        // one, and holds a database.
                        if (sPreviousPath.Length > 0 &&
                            sPreviousPath != selectedPath &&
                            DbAPI.CheckDBFileExists(sPreviousPath))
                        {
                            DialogResult dresMove = MessageBox.Show("Move existing files to new directory", "Move existing files?", MessageBoxButtons.YesNoCancel);

                            // Cancel reopens the browser; No keeps the old files where they are
                            // but still switches the configured path.
                            if (dresMove == DialogResult.Cancel)
                            {
                                continue;
                            }
                            else if (dresMove == DialogResult.Yes)
                            {
                                int result = m_syncController.SwitchStorageLocation(sPreviousPath, selectedPath);
                                if (result == ProcessUtils.MOVE_ABORTED)
                                {
                                    MessageBox.Show("One or more files/folders could not be moved or copied.\r\nOperation aborted, folder settings unsaved\r\nPlease check folder contents and restart the application", "Failed to move or copy files/folders");
                                    // Changes to the previous directory contents are possible since move failed with exception
                                    //  Allow to restart immediately
                                    Application.Exit();
                                    // Returns after requesting exit so that the new path is not
                                    // saved after a failed move.
                                    return;
                                }
                                else if (result == ProcessUtils.MOVE_COPY_COMPLETE)
                                {
                                    m_bFolderChanged = true;
                                    MessageBox.Show("Some files/folders could not be moved and were copied instead.\r\nPlease remove them manually", "One or more problems moving files");
                                }
                                else
                                {
                                    m_bFolderChanged = true;
                                    MessageBox.Show("All files moved successfully", "Success!");
                                }
                            }
                        }

                        // Set selected path to textbox
                        m_tbFileStoragePath.Text = selectedPath;

                        // The path is saved here, not in Done, so it persists even if the dialog
                        // is closed with the close button.
                        Norvinix.Util.LocalConfiguration.Settings.LocalStoragePath = selectedPath;
                        LocalConfiguration.Save();

                        break;
                    }
                }
            }
        }

        private void m_btnDone_Click(object sender, EventArgs e)
        {
            const bool bNEEDS_CHANGE = true;
            bool bMadeChanges = false;
            // Done cannot close the dialog while no storage path is configured.
            bool bNoStoragePath = Norvinix.Util.LocalConfiguration.Settings.LocalStoragePath.Length == 0;

            if (bNoStoragePath)
            {
                MessageBox.Show("Please configure storage location first", "Local path missing");
                return;
            }

            bool bPathHasChanged = m_sConfiguredPath != Norvinix.Util.LocalConfiguration.Settings.LocalStoragePath;

            // The mask carries a bit for every integration that should end up enabled, not only
            // the changed ones. Example: context menu unchanged and on, folder shortcut off,
            // startup switched off gives just CTXMENU_CMD_MASK.
            int appliedSettingsMask = 0;

            // Context menu items are also reapplied when the path changed while the box stays
            // checked.
            if (m_bCtxMenuState != m_cbAddCtxMenuItems.Checked ||
                (bPathHasChanged && m_cbAddCtxMenuItems.Checked == true))
            {
                bMadeChanges |= bNEEDS_CHANGE;
                appliedSettingsMask |= m_cbAddCtxMenuItems.Checked ? ProcessUtils.CTXMENU_CMD_MASK : 0;
            }
            else
            {
                appliedSettingsMask |= m_bCtxMenuState ? ProcessUtils.CTXMENU_CMD_MASK : 0;
            }

            // The shortcut is reapplied when it is toggled, when the path changed while it is
            // checked, or when only the full form was found in OnShown.
            if (m_bFolderShortcutState != m_cbAddFolderShortcut.Checked ||
                (bPathHasChanged & m_cbAddFolderShortcut.Checked == true ||
                m_bFolderShortcutNeedsUpdate == true))
            {
                bMadeChanges |= bNEEDS_CHANGE;
                appliedSettingsMask |= m_cbAddFolderShortcut.Checked ? ProcessUtils.FOLDERLINK_CMD_MASK : 0;
            }
            else
            {
                appliedSettingsMask |= m_bFolderShortcutState ? ProcessUtils.FOLDERLINK_CMD_MASK : 0;
            }

            if (m_bStartupState != m_cbRunAtStartup.Checked)
            {
                bMadeChanges |= bNEEDS_CHANGE;
                appliedSettingsMask |= m_cbRunAtStartup.Checked ? ProcessUtils.AUTOSTART_CMD_MASK : 0;
            }
            else
            {
                appliedSettingsMask |= m_bStartupState ? ProcessUtils.AUTOSTART_CMD_MASK : 0;
            }

            // The registry is written only when at least one integration differs from its recorded
            // state or needs reapplying.
            if (bMadeChanges == true)
            {
                ProcessUtils.HandleRegistryFlags(appliedSettingsMask, false);
            }

            Close();

            // This comparison ignores case, so a path that differs only in letter case does not
            // notify the controller; the check at bPathHasChanged is case-sensitive.
            if (string.Compare(m_sConfiguredPath, Norvinix.Util.LocalConfiguration.Settings.LocalStoragePath, true) != 0)
            {
                m_syncController.OnStorageConfigured();
            }
        }

        /// <summary>
        /// The label toggles its checkbox, so clicking the text acts like clicking the box.
        /// </summary>
        private void m_lblAddCtxMenu_Click(object sender, EventArgs e)
        {
            m_cbAddCtxMenuItems.Checked = !m_cbAddCtxMenuItems.Checked;
        }

        /// <summary>
        /// The label toggles its checkbox, so clicking the text acts like clicking the box.
        /// </summary>
        private void m_lblCbAddShortcut_Click(object sender, EventArgs e)
        {
            m_cbAddFolderShortcut.Checked = !m_cbAddFolderShortcut.Checked;
        }

        /// <summary>
        /// The label toggles its checkbox, so clicking the text acts like clicking the box.
        /// </summary>
        private void m_lblCBRunAtStartup_Click(object sender, EventArgs e)
        {
            m_cbRunAtStartup.Checked = !m_cbRunAtStartup.Checked;
        }

        /// <summary>
        /// Closes without applying checkbox changes, but a storage path chosen earlier is already
        /// saved.
        /// </summary>
        private void m_btnCloseDialog_Click(object sender, EventArgs e)
        {
            Close();
        }

        protected override void Dispose(bool disposing)
        {
            // Releases designer components only on explicit disposal, not during finalization.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the fixed layout and wires every click handler. The path textbox is read-only, so
        /// the path can change only through the storage button, and the custom close button
        /// replaces the frame that FormBorderStyle.None removes.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(Settings));
            m_pbTopLogo = new PictureBox();
            m_lblVersionString = new Label();
            m_lblFileStorage = new Label();
            m_tbFileStoragePath = new TextBox();
            m_btnChangeStorageLoc = new RoundedButton();
            m_btnDone = new RoundedButton();
            m_pnlBrowse = new RoundedPanel();
            m_pnlSettings = new RoundedPanel();
            m_cbRunAtStartup = new CheckboxButton();
            m_cbAddFolderShortcut = new CheckboxButton();
            m_cbAddCtxMenuItems = new CheckboxButton();
            m_lblCBRunAtStartup = new Label();
            m_lblCbAddShortcut = new Label();
            m_lblAddCtxMenu = new Label();
            m_pbCenterImage = new PictureBox();
            m_lblSettingsTitle = new Label();
            m_btnCloseDialog = new Button();
            ((ISupportInitialize)m_pbTopLogo).BeginInit();
            m_pnlBrowse.SuspendLayout();
            m_pnlSettings.SuspendLayout();
            ((ISupportInitialize)m_pbCenterImage).BeginInit();
            SuspendLayout();
            // 
            // m_pbTopLogo
            // 
            m_pbTopLogo.BackColor = Color.Transparent;
            m_pbTopLogo.Image = Norvinix.Properties.Resources.NorvinixSyncBase;
            m_pbTopLogo.Location = new Point(69, 30);
            m_pbTopLogo.Margin = new Padding(0);
            m_pbTopLogo.Name = "m_pbTopLogo";
            m_pbTopLogo.Size = new Size(360, 73);
            m_pbTopLogo.SizeMode = PictureBoxSizeMode.Zoom;
            m_pbTopLogo.TabIndex = 0;
            m_pbTopLogo.TabStop = false;
            // 
            // m_lblVersionString
            // 
            m_lblVersionString.Anchor = AnchorStyles.None;
            m_lblVersionString.BackColor = Color.Transparent;
            m_lblVersionString.Font = new Font("Segoe UI", 10F, FontStyle.Regular, GraphicsUnit.Point);
            m_lblVersionString.Location = new Point(222, 739);
            m_lblVersionString.Margin = new Padding(4, 0, 4, 0);
            m_lblVersionString.Name = "m_lblVersionString";
            m_lblVersionString.Size = new Size(68, 22);
            m_lblVersionString.TabIndex = 5;
            m_lblVersionString.Text = "1.0.0.0";
            m_lblVersionString.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // m_lblFileStorage
            // 
            m_lblFileStorage.AutoSize = true;
            m_lblFileStorage.BackColor = Color.Transparent;
            m_lblFileStorage.Font = new Font("Arial", 9F, FontStyle.Bold, GraphicsUnit.Point);
            m_lblFileStorage.ForeColor = Color.FromArgb(47, 47, 47);
            m_lblFileStorage.Location = new Point(23, 23);
            m_lblFileStorage.Margin = new Padding(4, 0, 4, 0);
            m_lblFileStorage.Name = "m_lblFileStorage";
            m_lblFileStorage.Size = new Size(124, 15);
            m_lblFileStorage.TabIndex = 4;
            m_lblFileStorage.Text = "File storage location:";
            m_lblFileStorage.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // m_tbFileStoragePath
            // 
            m_tbFileStoragePath.BackColor = Color.White;
            m_tbFileStoragePath.BorderStyle = BorderStyle.None;
            m_tbFileStoragePath.Font = new Font("Arial", 12F, FontStyle.Regular, GraphicsUnit.Point);
            m_tbFileStoragePath.ForeColor = Color.FromArgb(47, 47, 47);
            m_tbFileStoragePath.Location = new Point(15, 10);
            m_tbFileStoragePath.Margin = new Padding(4, 3, 4, 3);
            m_tbFileStoragePath.Name = "m_tbFileStoragePath";
            m_tbFileStoragePath.ReadOnly = true;
            m_tbFileStoragePath.Size = new Size(301, 19);
            m_tbFileStoragePath.TabIndex = 3;
            m_tbFileStoragePath.TabStop = false;
            m_tbFileStoragePath.Text = "Select storage location";
            // 
            // m_btnChangeStorageLoc
            // 
            m_btnChangeStorageLoc.BackColor = Color.FromArgb(64, 63, 161);
            m_btnChangeStorageLoc.FlatAppearance.BorderSize = 0;
            m_btnChangeStorageLoc.FlatStyle = FlatStyle.Flat;
            m_btnChangeStorageLoc.Image = (Image)resources.GetObject("m_btnChangeStorageLoc.Image");
            m_btnChangeStorageLoc.Location = new Point(329, 0);
            m_btnChangeStorageLoc.Margin = new Padding(4, 3, 4, 3);
            m_btnChangeStorageLoc.Name = "m_btnChangeStorageLoc";
            m_btnChangeStorageLoc.Size = new Size(48, 40);
            m_btnChangeStorageLoc.TabIndex = 2;
            m_btnChangeStorageLoc.UseVisualStyleBackColor = false;
            m_btnChangeStorageLoc.Click += new EventHandler(m_btnChangeStorageLoc_Click);
            // 
            // m_btnDone
            // 
            m_btnDone.BackColor = Color.FromArgb(253, 203, 34);
            m_btnDone.FlatAppearance.BorderSize = 0;
            m_btnDone.FlatStyle = FlatStyle.Flat;
            m_btnDone.Font = new Font("Arial", 12F, FontStyle.Bold, GraphicsUnit.Point);
            m_btnDone.ForeColor = Color.FromArgb(47, 47, 47);
            m_btnDone.Location = new Point(20, 226);
            m_btnDone.Margin = new Padding(4, 3, 4, 3);
            m_btnDone.Name = "m_btnDone";
            m_btnDone.Size = new Size(377, 40);
            m_btnDone.TabIndex = 6;
            m_btnDone.Text = "DONE";
            m_btnDone.UseVisualStyleBackColor = false;
            m_btnDone.Click += new EventHandler(m_btnDone_Click);
            // 
            // m_pnlBrowse
            // 
            m_pnlBrowse.Controls.Add(m_btnChangeStorageLoc);
            m_pnlBrowse.Controls.Add(m_tbFileStoragePath);
            m_pnlBrowse.Location = new Point(20, 56);
            m_pnlBrowse.Margin = new Padding(4, 3, 4, 3);
            m_pnlBrowse.Name = "m_pnlBrowse";
            m_pnlBrowse.Size = new Size(377, 40);
            m_pnlBrowse.TabIndex = 9;
            // 
            // m_pnlSettings
            // 
            m_pnlSettings.BackColor = Color.White;
            m_pnlSettings.Controls.Add(m_cbRunAtStartup);
            m_pnlSettings.Controls.Add(m_cbAddFolderShortcut);
            m_pnlSettings.Controls.Add(m_cbAddCtxMenuItems);
            m_pnlSettings.Controls.Add(m_lblCBRunAtStartup);
            m_pnlSettings.Controls.Add(m_lblCbAddShortcut);
            m_pnlSettings.Controls.Add(m_lblAddCtxMenu);
            m_pnlSettings.Controls.Add(m_pnlBrowse);
            m_pnlSettings.Controls.Add(m_lblFileStorage);
            m_pnlSettings.Controls.Add(m_btnDone);
            m_pnlSettings.Location = new Point(40, 412);
            m_pnlSettings.Margin = new Padding(4, 3, 4, 3);
            m_pnlSettings.Name = "m_pnlSettings";
            m_pnlSettings.Size = new Size(419, 286);
            m_pnlSettings.TabIndex = 11;
            // 
            // m_cbRunAtStartup
            // 
            m_cbRunAtStartup.BackColor = Color.White;
            m_cbRunAtStartup.Checked = false;
            m_cbRunAtStartup.FlatAppearance.BorderColor = Color.FromArgb(233, 233, 233);
            m_cbRunAtStartup.FlatAppearance.BorderSize = 2;
            m_cbRunAtStartup.FlatStyle = FlatStyle.Flat;
            m_cbRunAtStartup.Location = new Point(20, 185);
            m_cbRunAtStartup.Margin = new Padding(4, 3, 4, 3);
            m_cbRunAtStartup.Name = "m_cbRunAtStartup";
            m_cbRunAtStartup.Size = new Size(23, 23);
            m_cbRunAtStartup.TabIndex = 15;
            m_cbRunAtStartup.UseVisualStyleBackColor = false;
            // 
            // m_cbAddFolderShortcut
            // 
            m_cbAddFolderShortcut.BackColor = Color.White;
            m_cbAddFolderShortcut.Checked = false;
            m_cbAddFolderShortcut.FlatAppearance.BorderColor = Color.FromArgb(233, 233, 233);
            m_cbAddFolderShortcut.FlatAppearance.BorderSize = 2;
            m_cbAddFolderShortcut.FlatStyle = FlatStyle.Flat;
            m_cbAddFolderShortcut.Location = new Point(20, 151);
            m_cbAddFolderShortcut.Margin = new Padding(4, 3, 4, 3);
            m_cbAddFolderShortcut.Name = "m_cbAddFolderShortcut";
            m_cbAddFolderShortcut.Size = new Size(23, 23);
            m_cbAddFolderShortcut.TabIndex = 14;
            m_cbAddFolderShortcut.UseVisualStyleBackColor = false;
            // 
            // m_cbAddCtxMenuItems
            // 
            m_cbAddCtxMenuItems.BackColor = Color.White;
            m_cbAddCtxMenuItems.Checked = false;
            m_cbAddCtxMenuItems.FlatAppearance.BorderColor = Color.FromArgb(233, 233, 233);
            m_cbAddCtxMenuItems.FlatAppearance.BorderSize = 2;
            m_cbAddCtxMenuItems.FlatStyle = FlatStyle.Flat;
            m_cbAddCtxMenuItems.Location = new Point(20, 117);
            m_cbAddCtxMenuItems.Margin = new Padding(4, 3, 4, 3);
            m_cbAddCtxMenuItems.Name = "m_cbAddCtxMenuItems";
            m_cbAddCtxMenuItems.Size = new Size(23, 23);
            m_cbAddCtxMenuItems.TabIndex = 13;
            m_cbAddCtxMenuItems.UseVisualStyleBackColor = false;
            // 
            // m_lblCBRunAtStartup
            // 
            m_lblCBRunAtStartup.Location = new Point(51, 185);
            m_lblCBRunAtStartup.Margin = new Padding(4, 0, 4, 0);
            m_lblCBRunAtStartup.Name = "m_lblCBRunAtStartup";
            m_lblCBRunAtStartup.Size = new Size(211, 22);
            m_lblCBRunAtStartup.TabIndex = 12;
            m_lblCBRunAtStartup.Text = "Run application at startup";
            m_lblCBRunAtStartup.TextAlign = ContentAlignment.MiddleLeft;
            m_lblCBRunAtStartup.Click += new EventHandler(m_lblCBRunAtStartup_Click);
            // 
            // m_lblCbAddShortcut
            // 
            m_lblCbAddShortcut.Anchor = AnchorStyles.None;
            m_lblCbAddShortcut.Location = new Point(51, 151);
            m_lblCbAddShortcut.Margin = new Padding(4, 0, 4, 0);
            m_lblCbAddShortcut.Name = "m_lblCbAddShortcut";
            m_lblCbAddShortcut.Size = new Size(335, 22);
            m_lblCbAddShortcut.TabIndex = 11;
            m_lblCbAddShortcut.Text = "Add shortcut folder in Windows Explorer";
            m_lblCbAddShortcut.TextAlign = ContentAlignment.MiddleLeft;
            m_lblCbAddShortcut.Click += new EventHandler(m_lblCbAddShortcut_Click);
            // 
            // m_lblAddCtxMenu
            // 
            m_lblAddCtxMenu.Location = new Point(51, 117);
            m_lblAddCtxMenu.Margin = new Padding(4, 0, 4, 0);
            m_lblAddCtxMenu.Name = "m_lblAddCtxMenu";
            m_lblAddCtxMenu.Size = new Size(327, 22);
            m_lblAddCtxMenu.TabIndex = 10;
            m_lblAddCtxMenu.Text = "Add \"Share\"/\"View Online\" context menu items";
            m_lblAddCtxMenu.TextAlign = ContentAlignment.MiddleLeft;
            m_lblAddCtxMenu.Click += new EventHandler(m_lblAddCtxMenu_Click);
            // 
            // m_pbCenterImage
            // 
            m_pbCenterImage.BackColor = Color.Transparent;
            m_pbCenterImage.Image = Norvinix.Properties.Resources.SettingsV3_nb;
            m_pbCenterImage.Location = new Point(123, 134);
            m_pbCenterImage.Margin = new Padding(4, 3, 4, 3);
            m_pbCenterImage.Name = "m_pbCenterImage";
            m_pbCenterImage.Size = new Size(253, 203);
            m_pbCenterImage.SizeMode = PictureBoxSizeMode.Zoom;
            m_pbCenterImage.TabIndex = 9;
            m_pbCenterImage.TabStop = false;
            // 
            // m_lblSettingsTitle
            // 
            m_lblSettingsTitle.Font = new Font("Arial", 12F, FontStyle.Bold, GraphicsUnit.Point);
            m_lblSettingsTitle.Location = new Point(214, 368);
            m_lblSettingsTitle.Margin = new Padding(4, 0, 4, 0);
            m_lblSettingsTitle.Name = "m_lblSettingsTitle";
            m_lblSettingsTitle.Size = new Size(85, 28);
            m_lblSettingsTitle.TabIndex = 10;
            m_lblSettingsTitle.Text = "Settings";
            m_lblSettingsTitle.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // m_btnCloseDialog
            // 
            m_btnCloseDialog.BackColor = Color.FromArgb(242, 157, 30);
            m_btnCloseDialog.BackgroundImage = Norvinix.Properties.Resources.CloseDialogCross;
            m_btnCloseDialog.BackgroundImageLayout = ImageLayout.Zoom;
            m_btnCloseDialog.FlatAppearance.BorderColor = Color.FromArgb(242, 157, 30);
            m_btnCloseDialog.FlatAppearance.BorderSize = 2;
            m_btnCloseDialog.FlatStyle = FlatStyle.Flat;
            m_btnCloseDialog.Location = new Point(463, 12);
            m_btnCloseDialog.Name = "m_btnCloseDialog";
            m_btnCloseDialog.Size = new Size(25, 25);
            m_btnCloseDialog.TabIndex = 12;
            m_btnCloseDialog.UseVisualStyleBackColor = false;
            m_btnCloseDialog.Click += new EventHandler(m_btnCloseDialog_Click);
            // 
            // Settings
            // 
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            BackColor = Color.FromArgb(255, 245, 212);
            ClientSize = new Size(500, 779);
            Controls.Add(m_btnCloseDialog);
            Controls.Add(m_pnlSettings);
            Controls.Add(m_lblSettingsTitle);
            Controls.Add(m_pbCenterImage);
            Controls.Add(m_lblVersionString);
            Controls.Add(m_pbTopLogo);
            FormBorderStyle = FormBorderStyle.None;
            Icon = (Icon)resources.GetObject("$this.Icon");
            Margin = new Padding(4, 3, 4, 3);
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "Settings";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Norvinix Sync Settings";
            ((ISupportInitialize)m_pbTopLogo).EndInit();
            m_pnlBrowse.ResumeLayout(false);
            m_pnlBrowse.PerformLayout();
            m_pnlSettings.ResumeLayout(false);
            m_pnlSettings.PerformLayout();
            ((ISupportInitialize)m_pbCenterImage).EndInit();
            ResumeLayout(false);
        }
    }


}
