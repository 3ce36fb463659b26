namespace Norvinix.UI
{
    partial class StatusWindow
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.m_dgvRecent = new System.Windows.Forms.DataGridView();
            this.m_pnlStatusHeader = new System.Windows.Forms.Panel();
            this.m_pbSettings = new System.Windows.Forms.PictureBox();
            this.m_pbHomepage = new System.Windows.Forms.PictureBox();
            this.m_pbBrowse = new System.Windows.Forms.PictureBox();
            this.m_pbStatusLogo = new System.Windows.Forms.PictureBox();
            this.m_lblAppVersion = new System.Windows.Forms.Label();
            this.m_lblUpdateAvailable = new System.Windows.Forms.LinkLabel();
            this.m_pbAppStatus = new System.Windows.Forms.PictureBox();
            this.m_lblAppStatus = new System.Windows.Forms.Label();
            this.m_lblNoRecentEvents = new System.Windows.Forms.Label();
            this.m_pnlVersionUpdate = new System.Windows.Forms.FlowLayoutPanel();
            this.m_pnlAppState = new System.Windows.Forms.FlowLayoutPanel();
            this.lblRecentFilesLabel = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.m_dgvRecent)).BeginInit();
            this.m_pnlStatusHeader.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.m_pbSettings)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.m_pbHomepage)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.m_pbBrowse)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.m_pbStatusLogo)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.m_pbAppStatus)).BeginInit();
            this.m_pnlVersionUpdate.SuspendLayout();
            this.m_pnlAppState.SuspendLayout();
            this.SuspendLayout();
            // 
            // m_dgvRecent
            // 
            this.m_dgvRecent.AllowUserToAddRows = false;
            this.m_dgvRecent.AllowUserToDeleteRows = false;
            this.m_dgvRecent.AllowUserToResizeColumns = false;
            this.m_dgvRecent.AllowUserToResizeRows = false;
            this.m_dgvRecent.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.m_dgvRecent.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.AllCells;
            this.m_dgvRecent.BackgroundColor = System.Drawing.Color.White;
            this.m_dgvRecent.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.m_dgvRecent.CellBorderStyle = System.Windows.Forms.DataGridViewCellBorderStyle.None;
            this.m_dgvRecent.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.m_dgvRecent.Location = new System.Drawing.Point(10, 106);
            this.m_dgvRecent.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.m_dgvRecent.Name = "m_dgvRecent";
            this.m_dgvRecent.RowHeadersWidthSizeMode = System.Windows.Forms.DataGridViewRowHeadersWidthSizeMode.AutoSizeToAllHeaders;
            this.m_dgvRecent.RowTemplate.Height = 25;
            this.m_dgvRecent.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.m_dgvRecent.Size = new System.Drawing.Size(480, 379);
            this.m_dgvRecent.TabIndex = 1;
            this.m_dgvRecent.CellMouseDoubleClick += new System.Windows.Forms.DataGridViewCellMouseEventHandler(this.m_dgvRecent_CellMouseDoubleClick);
            // 
            // m_pnlStatusHeader
            // 
            this.m_pnlStatusHeader.BackColor = System.Drawing.Color.FromArgb(63, 63, 63);
            this.m_pnlStatusHeader.Controls.Add(this.m_pbSettings);
            this.m_pnlStatusHeader.Controls.Add(this.m_pbHomepage);
            this.m_pnlStatusHeader.Controls.Add(this.m_pbBrowse);
            this.m_pnlStatusHeader.Controls.Add(this.m_pbStatusLogo);
            this.m_pnlStatusHeader.Location = new System.Drawing.Point(0, 0);
            this.m_pnlStatusHeader.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.m_pnlStatusHeader.Name = "m_pnlStatusHeader";
            this.m_pnlStatusHeader.Size = new System.Drawing.Size(500, 69);
            this.m_pnlStatusHeader.TabIndex = 2;
            // 
            // m_pbSettings
            // 
            this.m_pbSettings.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
            this.m_pbSettings.Image = Norvinix.Properties.Resources.SettingsV3;
            this.m_pbSettings.Location = new System.Drawing.Point(447, 20);
            this.m_pbSettings.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.m_pbSettings.Name = "m_pbSettings";
            this.m_pbSettings.Size = new System.Drawing.Size(25, 25);
            this.m_pbSettings.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.m_pbSettings.TabIndex = 3;
            this.m_pbSettings.TabStop = false;
            this.m_pbSettings.Click += new System.EventHandler(this.m_pbSettings_Click);
            // 
            // m_pbHomepage
            // 
            this.m_pbHomepage.Cursor = System.Windows.Forms.Cursors.Hand;
            this.m_pbHomepage.Image = Norvinix.Properties.Resources.Homepage_V3;
            this.m_pbHomepage.Location = new System.Drawing.Point(404, 20);
            this.m_pbHomepage.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.m_pbHomepage.Name = "m_pbHomepage";
            this.m_pbHomepage.Size = new System.Drawing.Size(25, 25);
            this.m_pbHomepage.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.m_pbHomepage.TabIndex = 2;
            this.m_pbHomepage.TabStop = false;
            this.m_pbHomepage.Click += new System.EventHandler(this.m_pbHomepage_Click);
            // 
            // m_pbBrowse
            // 
            this.m_pbBrowse.Cursor = System.Windows.Forms.Cursors.Hand;
            this.m_pbBrowse.Image = Norvinix.Properties.Resources.ExploreLocationV3;
            this.m_pbBrowse.Location = new System.Drawing.Point(361, 20);
            this.m_pbBrowse.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.m_pbBrowse.Name = "m_pbBrowse";
            this.m_pbBrowse.Size = new System.Drawing.Size(25, 25);
            this.m_pbBrowse.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.m_pbBrowse.TabIndex = 1;
            this.m_pbBrowse.TabStop = false;
            this.m_pbBrowse.Click += new System.EventHandler(this.m_pbBrowse_Click);
            // 
            // m_pbStatusLogo
            // 
            this.m_pbStatusLogo.BackColor = System.Drawing.Color.Transparent;
            this.m_pbStatusLogo.Image = Norvinix.Properties.Resources.pictureBox1_Image;
            this.m_pbStatusLogo.Location = new System.Drawing.Point(26, 12);
            this.m_pbStatusLogo.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.m_pbStatusLogo.Name = "m_pbStatusLogo";
            this.m_pbStatusLogo.Size = new System.Drawing.Size(204, 41);
            this.m_pbStatusLogo.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.m_pbStatusLogo.TabIndex = 0;
            this.m_pbStatusLogo.TabStop = false;
            // 
            // m_lblAppVersion
            // 
            this.m_lblAppVersion.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.m_lblAppVersion.AutoSize = true;
            this.m_lblAppVersion.BackColor = System.Drawing.Color.Transparent;
            this.m_lblAppVersion.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point);
            this.m_lblAppVersion.ForeColor = System.Drawing.Color.White;
            this.m_lblAppVersion.Location = new System.Drawing.Point(108, 0);
            this.m_lblAppVersion.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.m_lblAppVersion.Name = "m_lblAppVersion";
            this.m_lblAppVersion.Size = new System.Drawing.Size(44, 15);
            this.m_lblAppVersion.TabIndex = 3;
            this.m_lblAppVersion.Text = "1.0.0.0";
            this.m_lblAppVersion.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // m_lblUpdateAvailable
            // 
            this.m_lblUpdateAvailable.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.m_lblUpdateAvailable.AutoSize = true;
            this.m_lblUpdateAvailable.BackColor = System.Drawing.Color.Transparent;
            this.m_lblUpdateAvailable.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
            this.m_lblUpdateAvailable.LinkColor = System.Drawing.Color.FromArgb(253, 203, 34);
            this.m_lblUpdateAvailable.Location = new System.Drawing.Point(4, 0);
            this.m_lblUpdateAvailable.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.m_lblUpdateAvailable.Name = "m_lblUpdateAvailable";
            this.m_lblUpdateAvailable.Size = new System.Drawing.Size(96, 15);
            this.m_lblUpdateAvailable.TabIndex = 4;
            this.m_lblUpdateAvailable.TabStop = true;
            this.m_lblUpdateAvailable.Text = "Update Available";
            this.m_lblUpdateAvailable.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.m_lblUpdateAvailable.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.m_lblUpdateAvailable_LinkClicked);
            // 
            // m_pbAppStatus
            // 
            this.m_pbAppStatus.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.m_pbAppStatus.Image = Norvinix.Properties.Resources.sync;
            this.m_pbAppStatus.Location = new System.Drawing.Point(4, 13);
            this.m_pbAppStatus.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.m_pbAppStatus.Name = "m_pbAppStatus";
            this.m_pbAppStatus.Size = new System.Drawing.Size(25, 25);
            this.m_pbAppStatus.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.m_pbAppStatus.TabIndex = 5;
            this.m_pbAppStatus.TabStop = false;
            // 
            // m_lblAppStatus
            // 
            this.m_lblAppStatus.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.m_lblAppStatus.AutoSize = true;
            this.m_lblAppStatus.Font = new System.Drawing.Font("Segoe UI", 11F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
            this.m_lblAppStatus.Location = new System.Drawing.Point(37, 15);
            this.m_lblAppStatus.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.m_lblAppStatus.Name = "m_lblAppStatus";
            this.m_lblAppStatus.Size = new System.Drawing.Size(92, 20);
            this.m_lblAppStatus.TabIndex = 6;
            this.m_lblAppStatus.Text = "Monitoring...";
            this.m_lblAppStatus.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // m_lblNoRecentEvents
            // 
            this.m_lblNoRecentEvents.AutoSize = true;
            this.m_lblNoRecentEvents.BackColor = System.Drawing.Color.Transparent;
            this.m_lblNoRecentEvents.Font = new System.Drawing.Font("Segoe UI", 11F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
            this.m_lblNoRecentEvents.Location = new System.Drawing.Point(177, 277);
            this.m_lblNoRecentEvents.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.m_lblNoRecentEvents.Name = "m_lblNoRecentEvents";
            this.m_lblNoRecentEvents.Size = new System.Drawing.Size(129, 20);
            this.m_lblNoRecentEvents.TabIndex = 5;
            this.m_lblNoRecentEvents.Text = "No recent events...";
            // 
            // m_pnlVersionUpdate
            // 
            this.m_pnlVersionUpdate.BackColor = System.Drawing.Color.FromArgb(63, 63, 63);
            this.m_pnlVersionUpdate.Controls.Add(this.m_lblUpdateAvailable);
            this.m_pnlVersionUpdate.Controls.Add(this.m_lblAppVersion);
            this.m_pnlVersionUpdate.Location = new System.Drawing.Point(0, 541);
            this.m_pnlVersionUpdate.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.m_pnlVersionUpdate.Name = "m_pnlVersionUpdate";
            this.m_pnlVersionUpdate.Size = new System.Drawing.Size(500, 44);
            this.m_pnlVersionUpdate.TabIndex = 7;
            // 
            // m_pnlAppState
            // 
            this.m_pnlAppState.BackColor = System.Drawing.Color.FromArgb(253, 203, 34);
            this.m_pnlAppState.Controls.Add(this.m_pbAppStatus);
            this.m_pnlAppState.Controls.Add(this.m_lblAppStatus);
            this.m_pnlAppState.Location = new System.Drawing.Point(0, 485);
            this.m_pnlAppState.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.m_pnlAppState.Name = "m_pnlAppState";
            this.m_pnlAppState.Padding = new System.Windows.Forms.Padding(0, 10, 0, 0);
            this.m_pnlAppState.Size = new System.Drawing.Size(500, 56);
            this.m_pnlAppState.TabIndex = 8;
            // 
            // lblRecentFilesLabel
            // 
            this.lblRecentFilesLabel.AutoSize = true;
            this.lblRecentFilesLabel.Font = new System.Drawing.Font("Segoe UI", 11F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point);
            this.lblRecentFilesLabel.Location = new System.Drawing.Point(13, 79);
            this.lblRecentFilesLabel.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.lblRecentFilesLabel.Name = "lblRecentFilesLabel";
            this.lblRecentFilesLabel.Size = new System.Drawing.Size(92, 20);
            this.lblRecentFilesLabel.TabIndex = 9;
            this.lblRecentFilesLabel.Text = "Recently Synced";
            // 
            // StatusWindow
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(500, 585);
            this.Controls.Add(this.lblRecentFilesLabel);
            this.Controls.Add(this.m_pnlAppState);
            this.Controls.Add(this.m_pnlVersionUpdate);
            this.Controls.Add(this.m_lblNoRecentEvents);
            this.Controls.Add(this.m_pnlStatusHeader);
            this.Controls.Add(this.m_dgvRecent);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.Name = "StatusWindow";
            this.ShowInTaskbar = false;
            this.Text = "Norvinix status";
            ((System.ComponentModel.ISupportInitialize)(this.m_dgvRecent)).EndInit();
            this.m_pnlStatusHeader.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.m_pbSettings)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.m_pbHomepage)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.m_pbBrowse)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.m_pbStatusLogo)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.m_pbAppStatus)).EndInit();
            this.m_pnlVersionUpdate.ResumeLayout(false);
            this.m_pnlVersionUpdate.PerformLayout();
            this.m_pnlAppState.ResumeLayout(false);
            this.m_pnlAppState.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.DataGridView m_dgvRecent;
        private System.Windows.Forms.Panel m_pnlStatusHeader;
        private System.Windows.Forms.PictureBox m_pbHomepage;
        private System.Windows.Forms.PictureBox m_pbBrowse;
        private System.Windows.Forms.PictureBox m_pbStatusLogo;
        private System.Windows.Forms.Label m_lblAppVersion;
        private System.Windows.Forms.LinkLabel m_lblUpdateAvailable;
        private System.Windows.Forms.PictureBox m_pbAppStatus;
        private System.Windows.Forms.Label m_lblAppStatus;
        private System.Windows.Forms.Label m_lblNoRecentEvents;
        private System.Windows.Forms.PictureBox m_pbSettings;
        private System.Windows.Forms.FlowLayoutPanel m_pnlVersionUpdate;
        private System.Windows.Forms.FlowLayoutPanel m_pnlAppState;
        private System.Windows.Forms.Label lblRecentFilesLabel;
    }
}
