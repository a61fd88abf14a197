namespace GardaTo
{
	partial class LodgeAppNoMap
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(LodgeAppNoMap));
			this.TekUpdateButton = new System.Windows.Forms.Button();
			this.CollarUpdateButton = new System.Windows.Forms.Button();
			this.VersionInfoTableLayout = new System.Windows.Forms.TableLayoutPanel();
			this.DeviceTableCollarLabel = new System.Windows.Forms.Label();
			this.CollarUpdatesFlowLayout = new System.Windows.Forms.FlowLayoutPanel();
			this.DeviceTableCollarUpdate = new System.Windows.Forms.Label();
			this.CollarDLCancelButton = new System.Windows.Forms.Button();
			this.DeviceTableTek2Available = new System.Windows.Forms.Label();
			this.DeviceTableCollarAvailable = new System.Windows.Forms.Label();
			this.DeviceTableCollarCurrent = new System.Windows.Forms.Label();
			this.DeviceTableTek2Label = new System.Windows.Forms.Label();
			this.DeviceTableUpdateLabel = new System.Windows.Forms.Label();
			this.DeviceTableDeviceLabel = new System.Windows.Forms.Label();
			this.DeviceTableTek2Current = new System.Windows.Forms.Label();
			this.DeviceTableCurrentVersionLabel = new System.Windows.Forms.Label();
			this.DeviceTableAvailableVersionLabel = new System.Windows.Forms.Label();
			this.HandheldUpdatesFlowLayout = new System.Windows.Forms.FlowLayoutPanel();
			this.DeviceTableTek2Update = new System.Windows.Forms.Label();
			this.TekDLCancelButton = new System.Windows.Forms.Button();
			this.UpdateAppDescriptionAll = new System.Windows.Forms.Label();
			this.Logo = new System.Windows.Forms.PictureBox();
			this.DoneButton = new System.Windows.Forms.Button();
			this.TekFileBrowserButton = new System.Windows.Forms.Button();
			this.CollarFileBrowserButton = new System.Windows.Forms.Button();
			this.mainTableLayout = new System.Windows.Forms.TableLayoutPanel();
			this.BrowseButtonsFlowLayout = new System.Windows.Forms.FlowLayoutPanel();
			this.VersionInfoTableLayout.SuspendLayout();
			this.CollarUpdatesFlowLayout.SuspendLayout();
			this.HandheldUpdatesFlowLayout.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.Logo)).BeginInit();
			this.mainTableLayout.SuspendLayout();
			this.BrowseButtonsFlowLayout.SuspendLayout();
			this.SuspendLayout();
			// 
			// TekUpdateButton
			// 
			this.TekUpdateButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.TekUpdateButton.AutoSize = true;
			this.mainTableLayout.SetColumnSpan(this.TekUpdateButton, 2);
			this.TekUpdateButton.Enabled = false;
			this.TekUpdateButton.Location = new System.Drawing.Point(99, 330);
			this.TekUpdateButton.Margin = new System.Windows.Forms.Padding(3, 25, 3, 3);
			this.TekUpdateButton.MinimumSize = new System.Drawing.Size(104, 0);
			this.TekUpdateButton.Name = "TekUpdateButton";
			this.TekUpdateButton.Size = new System.Drawing.Size(104, 24);
			this.TekUpdateButton.TabIndex = 0;
			this.TekUpdateButton.Text = Strings.UpdateTekButtonLabel;
			this.TekUpdateButton.UseVisualStyleBackColor = true;
			this.TekUpdateButton.Click += new System.EventHandler(this.TekUpdateButton_Click);
			// 
			// CollarUpdateButton
			// 
			this.CollarUpdateButton.AutoSize = true;
			this.mainTableLayout.SetColumnSpan(this.CollarUpdateButton, 2);
			this.CollarUpdateButton.Enabled = false;
			this.CollarUpdateButton.Location = new System.Drawing.Point(386, 330);
			this.CollarUpdateButton.Margin = new System.Windows.Forms.Padding(3, 25, 3, 3);
			this.CollarUpdateButton.MinimumSize = new System.Drawing.Size(104, 0);
			this.CollarUpdateButton.Name = "CollarUpdateButton";
			this.CollarUpdateButton.Size = new System.Drawing.Size(130, 24);
			this.CollarUpdateButton.TabIndex = 1;
			this.CollarUpdateButton.Text = Strings.UpdateCollarsButtonLabel;
			this.CollarUpdateButton.UseVisualStyleBackColor = true;
			this.CollarUpdateButton.Click += new System.EventHandler(this.CollarUpdateButton_Click);
			// 
			// VersionInfoTableLayout
			// 
			this.VersionInfoTableLayout.AutoSize = true;
			this.VersionInfoTableLayout.CellBorderStyle = System.Windows.Forms.TableLayoutPanelCellBorderStyle.Single;
			this.VersionInfoTableLayout.ColumnCount = 4;
			this.mainTableLayout.SetColumnSpan(this.VersionInfoTableLayout, 5);
			this.VersionInfoTableLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 33.33333F));
			this.VersionInfoTableLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 33.33333F));
			this.VersionInfoTableLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 33.33333F));
			this.VersionInfoTableLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
			this.VersionInfoTableLayout.Controls.Add(this.DeviceTableCollarLabel, 0, 2);
			this.VersionInfoTableLayout.Controls.Add(this.CollarUpdatesFlowLayout, 3, 2);
			this.VersionInfoTableLayout.Controls.Add(this.DeviceTableTek2Available, 2, 1);
			this.VersionInfoTableLayout.Controls.Add(this.DeviceTableCollarAvailable, 2, 2);
			this.VersionInfoTableLayout.Controls.Add(this.DeviceTableCollarCurrent, 1, 2);
			this.VersionInfoTableLayout.Controls.Add(this.DeviceTableTek2Label, 0, 1);
			this.VersionInfoTableLayout.Controls.Add(this.DeviceTableUpdateLabel, 3, 0);
			this.VersionInfoTableLayout.Controls.Add(this.DeviceTableDeviceLabel, 0, 0);
			this.VersionInfoTableLayout.Controls.Add(this.DeviceTableTek2Current, 1, 1);
			this.VersionInfoTableLayout.Controls.Add(this.DeviceTableCurrentVersionLabel, 1, 0);
			this.VersionInfoTableLayout.Controls.Add(this.DeviceTableAvailableVersionLabel, 2, 0);
			this.VersionInfoTableLayout.Controls.Add(this.HandheldUpdatesFlowLayout, 3, 1);
			this.VersionInfoTableLayout.Dock = System.Windows.Forms.DockStyle.Fill;
			this.VersionInfoTableLayout.Location = new System.Drawing.Point(3, 219);
			this.VersionInfoTableLayout.Name = "VersionInfoTableLayout";
			this.VersionInfoTableLayout.Padding = new System.Windows.Forms.Padding(10, 10, 10, 0);
			this.VersionInfoTableLayout.RowCount = 3;
			this.VersionInfoTableLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 33.33333F));
			this.VersionInfoTableLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 33.33333F));
			this.VersionInfoTableLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 33.33333F));
			this.VersionInfoTableLayout.Size = new System.Drawing.Size(587, 83);
			this.VersionInfoTableLayout.TabIndex = 2;
			// 
			// DeviceTableCollarLabel
			// 
			this.DeviceTableCollarLabel.AutoSize = true;
			this.DeviceTableCollarLabel.Location = new System.Drawing.Point(14, 64);
			this.DeviceTableCollarLabel.Margin = new System.Windows.Forms.Padding(3, 5, 3, 5);
			this.DeviceTableCollarLabel.Name = "DeviceTableCollarLabel";
			this.DeviceTableCollarLabel.Size = new System.Drawing.Size(86, 13);
			this.DeviceTableCollarLabel.TabIndex = 4;
			this.DeviceTableCollarLabel.Text = "TEK 2.0 Collar(s)";
			// 
			// CollarUpdatesFlowLayout
			// 
			this.CollarUpdatesFlowLayout.AutoSize = true;
			this.CollarUpdatesFlowLayout.Controls.Add(this.DeviceTableCollarUpdate);
			this.CollarUpdatesFlowLayout.Controls.Add(this.CollarDLCancelButton);
			this.CollarUpdatesFlowLayout.Location = new System.Drawing.Point(461, 59);
			this.CollarUpdatesFlowLayout.Margin = new System.Windows.Forms.Padding(0);
			this.CollarUpdatesFlowLayout.Name = "CollarUpdatesFlowLayout";
			this.CollarUpdatesFlowLayout.Size = new System.Drawing.Size(115, 23);
			this.CollarUpdatesFlowLayout.TabIndex = 13;
			this.CollarUpdatesFlowLayout.WrapContents = false;
			// 
			// DeviceTableCollarUpdate
			// 
			this.DeviceTableCollarUpdate.AutoSize = true;
			this.DeviceTableCollarUpdate.Location = new System.Drawing.Point(3, 5);
			this.DeviceTableCollarUpdate.Margin = new System.Windows.Forms.Padding(3, 5, 3, 5);
			this.DeviceTableCollarUpdate.Name = "DeviceTableCollarUpdate";
			this.DeviceTableCollarUpdate.Size = new System.Drawing.Size(89, 13);
			this.DeviceTableCollarUpdate.TabIndex = 12;
			this.DeviceTableCollarUpdate.Text = "No New Updates";
			// 
			// CollarDLCancelButton
			// 
			this.CollarDLCancelButton.BackgroundImage = GardaTo.Properties.Resources.X_Regular;
			this.CollarDLCancelButton.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
			this.CollarDLCancelButton.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(0, 255, 255, 255);
			this.CollarDLCancelButton.FlatAppearance.BorderSize = 0;
			this.CollarDLCancelButton.FlatAppearance.MouseDownBackColor = System.Drawing.Color.FromArgb(0, 255, 255, 255);
			this.CollarDLCancelButton.FlatAppearance.MouseOverBackColor = System.Drawing.Color.FromArgb(0, 255, 255, 255);
			this.CollarDLCancelButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.CollarDLCancelButton.Location = new System.Drawing.Point(98, 5);
			this.CollarDLCancelButton.Margin = new System.Windows.Forms.Padding(3, 5, 3, 3);
			this.CollarDLCancelButton.Name = "CollarDLCancelButton";
			this.CollarDLCancelButton.Size = new System.Drawing.Size(14, 15);
			this.CollarDLCancelButton.TabIndex = 9;
			this.CollarDLCancelButton.UseVisualStyleBackColor = true;
			this.CollarDLCancelButton.Click += new System.EventHandler(this.CollarDLCancelButton_Click);
			this.CollarDLCancelButton.MouseDown += new System.Windows.Forms.MouseEventHandler(this.CollarDLCancelButton_MouseDown);
			this.CollarDLCancelButton.MouseLeave += new System.EventHandler(this.CollarDLCancelButton_MouseLeave);
			this.CollarDLCancelButton.MouseHover += new System.EventHandler(this.CollarDLCancelButton_MouseHover);
			// 
			// DeviceTableTek2Available
			// 
			this.DeviceTableTek2Available.AutoSize = true;
			this.DeviceTableTek2Available.Location = new System.Drawing.Point(314, 40);
			this.DeviceTableTek2Available.Margin = new System.Windows.Forms.Padding(3, 5, 3, 5);
			this.DeviceTableTek2Available.Name = "DeviceTableTek2Available";
			this.DeviceTableTek2Available.Size = new System.Drawing.Size(16, 13);
			this.DeviceTableTek2Available.TabIndex = 8;
			this.DeviceTableTek2Available.Text = "- -";
			// 
			// DeviceTableCollarAvailable
			// 
			this.DeviceTableCollarAvailable.AutoSize = true;
			this.DeviceTableCollarAvailable.Location = new System.Drawing.Point(314, 64);
			this.DeviceTableCollarAvailable.Margin = new System.Windows.Forms.Padding(3, 5, 3, 5);
			this.DeviceTableCollarAvailable.Name = "DeviceTableCollarAvailable";
			this.DeviceTableCollarAvailable.Size = new System.Drawing.Size(16, 13);
			this.DeviceTableCollarAvailable.TabIndex = 11;
			this.DeviceTableCollarAvailable.Text = "- -";
			// 
			// DeviceTableCollarCurrent
			// 
			this.DeviceTableCollarCurrent.AutoSize = true;
			this.DeviceTableCollarCurrent.Location = new System.Drawing.Point(164, 64);
			this.DeviceTableCollarCurrent.Margin = new System.Windows.Forms.Padding(3, 5, 3, 5);
			this.DeviceTableCollarCurrent.Name = "DeviceTableCollarCurrent";
			this.DeviceTableCollarCurrent.Size = new System.Drawing.Size(16, 13);
			this.DeviceTableCollarCurrent.TabIndex = 10;
			this.DeviceTableCollarCurrent.Text = "- -";
			// 
			// DeviceTableTek2Label
			// 
			this.DeviceTableTek2Label.AutoSize = true;
			this.DeviceTableTek2Label.Location = new System.Drawing.Point(14, 40);
			this.DeviceTableTek2Label.Margin = new System.Windows.Forms.Padding(3, 5, 3, 5);
			this.DeviceTableTek2Label.Name = "DeviceTableTek2Label";
			this.DeviceTableTek2Label.Size = new System.Drawing.Size(95, 13);
			this.DeviceTableTek2Label.TabIndex = 6;
			this.DeviceTableTek2Label.Text = "TEK 2.0 Handheld";
			// 
			// DeviceTableUpdateLabel
			// 
			this.DeviceTableUpdateLabel.AutoSize = true;
			this.DeviceTableUpdateLabel.Location = new System.Drawing.Point(464, 16);
			this.DeviceTableUpdateLabel.Margin = new System.Windows.Forms.Padding(3, 5, 3, 5);
			this.DeviceTableUpdateLabel.Name = "DeviceTableUpdateLabel";
			this.DeviceTableUpdateLabel.Size = new System.Drawing.Size(47, 13);
			this.DeviceTableUpdateLabel.TabIndex = 4;
			this.DeviceTableUpdateLabel.Text = "Updates";
			// 
			// DeviceTableDeviceLabel
			// 
			this.DeviceTableDeviceLabel.AutoSize = true;
			this.DeviceTableDeviceLabel.Location = new System.Drawing.Point(14, 16);
			this.DeviceTableDeviceLabel.Margin = new System.Windows.Forms.Padding(3, 5, 3, 5);
			this.DeviceTableDeviceLabel.Name = "DeviceTableDeviceLabel";
			this.DeviceTableDeviceLabel.Size = new System.Drawing.Size(41, 13);
			this.DeviceTableDeviceLabel.TabIndex = 3;
			this.DeviceTableDeviceLabel.Text = "Device";
			// 
			// DeviceTableTek2Current
			// 
			this.DeviceTableTek2Current.AutoSize = true;
			this.DeviceTableTek2Current.Location = new System.Drawing.Point(164, 40);
			this.DeviceTableTek2Current.Margin = new System.Windows.Forms.Padding(3, 5, 3, 5);
			this.DeviceTableTek2Current.Name = "DeviceTableTek2Current";
			this.DeviceTableTek2Current.Size = new System.Drawing.Size(16, 13);
			this.DeviceTableTek2Current.TabIndex = 7;
			this.DeviceTableTek2Current.Text = "- -";
			// 
			// DeviceTableCurrentVersionLabel
			// 
			this.DeviceTableCurrentVersionLabel.AutoSize = true;
			this.DeviceTableCurrentVersionLabel.Location = new System.Drawing.Point(164, 16);
			this.DeviceTableCurrentVersionLabel.Margin = new System.Windows.Forms.Padding(3, 5, 3, 5);
			this.DeviceTableCurrentVersionLabel.Name = "DeviceTableCurrentVersionLabel";
			this.DeviceTableCurrentVersionLabel.Size = new System.Drawing.Size(79, 13);
			this.DeviceTableCurrentVersionLabel.TabIndex = 4;
			this.DeviceTableCurrentVersionLabel.Text = "Current Version";
			// 
			// DeviceTableAvailableVersionLabel
			// 
			this.DeviceTableAvailableVersionLabel.AutoSize = true;
			this.DeviceTableAvailableVersionLabel.Location = new System.Drawing.Point(314, 16);
			this.DeviceTableAvailableVersionLabel.Margin = new System.Windows.Forms.Padding(3, 5, 3, 5);
			this.DeviceTableAvailableVersionLabel.Name = "DeviceTableAvailableVersionLabel";
			this.DeviceTableAvailableVersionLabel.Size = new System.Drawing.Size(88, 13);
			this.DeviceTableAvailableVersionLabel.TabIndex = 5;
			this.DeviceTableAvailableVersionLabel.Text = "Available Version";
			// 
			// HandheldUpdatesFlowLayout
			// 
			this.HandheldUpdatesFlowLayout.AutoSize = true;
			this.HandheldUpdatesFlowLayout.Controls.Add(this.DeviceTableTek2Update);
			this.HandheldUpdatesFlowLayout.Controls.Add(this.TekDLCancelButton);
			this.HandheldUpdatesFlowLayout.Location = new System.Drawing.Point(461, 35);
			this.HandheldUpdatesFlowLayout.Margin = new System.Windows.Forms.Padding(0);
			this.HandheldUpdatesFlowLayout.Name = "HandheldUpdatesFlowLayout";
			this.HandheldUpdatesFlowLayout.Size = new System.Drawing.Size(115, 23);
			this.HandheldUpdatesFlowLayout.TabIndex = 12;
			this.HandheldUpdatesFlowLayout.WrapContents = false;
			// 
			// DeviceTableTek2Update
			// 
			this.DeviceTableTek2Update.AutoSize = true;
			this.DeviceTableTek2Update.Location = new System.Drawing.Point(3, 5);
			this.DeviceTableTek2Update.Margin = new System.Windows.Forms.Padding(3, 5, 3, 5);
			this.DeviceTableTek2Update.Name = "DeviceTableTek2Update";
			this.DeviceTableTek2Update.Size = new System.Drawing.Size(89, 13);
			this.DeviceTableTek2Update.TabIndex = 9;
			this.DeviceTableTek2Update.Text = "No New Updates";
			// 
			// TekDLCancelButton
			// 
			this.TekDLCancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.TekDLCancelButton.BackColor = System.Drawing.SystemColors.Control;
			this.TekDLCancelButton.BackgroundImage = GardaTo.Properties.Resources.X_Regular;
			this.TekDLCancelButton.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
			this.TekDLCancelButton.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(0, 255, 255, 255);
			this.TekDLCancelButton.FlatAppearance.BorderSize = 0;
			this.TekDLCancelButton.FlatAppearance.MouseDownBackColor = System.Drawing.Color.FromArgb(0, 255, 255, 255);
			this.TekDLCancelButton.FlatAppearance.MouseOverBackColor = System.Drawing.Color.FromArgb(0, 255, 255, 255);
			this.TekDLCancelButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.TekDLCancelButton.Location = new System.Drawing.Point(98, 5);
			this.TekDLCancelButton.Margin = new System.Windows.Forms.Padding(3, 5, 3, 3);
			this.TekDLCancelButton.Name = "TekDLCancelButton";
			this.TekDLCancelButton.Size = new System.Drawing.Size(14, 15);
			this.TekDLCancelButton.TabIndex = 10;
			this.TekDLCancelButton.UseVisualStyleBackColor = false;
			this.TekDLCancelButton.Click += new System.EventHandler(this.TekDLCancelButton_Click);
			this.TekDLCancelButton.MouseDown += new System.Windows.Forms.MouseEventHandler(this.TekDLCancelButton_MouseDown);
			this.TekDLCancelButton.MouseLeave += new System.EventHandler(this.TekDLCancelButton_MouseLeave);
			this.TekDLCancelButton.MouseHover += new System.EventHandler(this.TekDLCancelButton_MouseHover);
			// 
			// UpdateAppDescriptionAll
			// 
			this.UpdateAppDescriptionAll.AccessibleName = "";
			this.UpdateAppDescriptionAll.AutoSize = true;
			this.mainTableLayout.SetColumnSpan(this.UpdateAppDescriptionAll, 3);
			this.UpdateAppDescriptionAll.Dock = System.Windows.Forms.DockStyle.Fill;
			this.UpdateAppDescriptionAll.Location = new System.Drawing.Point(31, 108);
			this.UpdateAppDescriptionAll.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
			this.UpdateAppDescriptionAll.Name = "UpdateAppDescriptionAll";
			this.UpdateAppDescriptionAll.Padding = new System.Windows.Forms.Padding(0, 15, 0, 15);
			this.UpdateAppDescriptionAll.Size = new System.Drawing.Size(527, 108);
			this.UpdateAppDescriptionAll.TabIndex = 3;
			this.UpdateAppDescriptionAll.Text = resources.GetString("UpdateAppDescriptionAll.Text");
			// 
			// Logo
			// 
			this.Logo.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("Logo.BackgroundImage")));
			this.Logo.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
			this.mainTableLayout.SetColumnSpan(this.Logo, 3);
			this.Logo.Dock = System.Windows.Forms.DockStyle.Fill;
			this.Logo.Location = new System.Drawing.Point(32, 23);
			this.Logo.Name = "Logo";
			this.Logo.Size = new System.Drawing.Size(525, 82);
			this.Logo.TabIndex = 6;
			this.Logo.TabStop = false;
			// 
			// DoneButton
			// 
			this.DoneButton.Anchor = System.Windows.Forms.AnchorStyles.Top;
			this.DoneButton.AutoSize = true;
			this.DoneButton.Location = new System.Drawing.Point(242, 372);
			this.DoneButton.Margin = new System.Windows.Forms.Padding(3, 15, 3, 20);
			this.DoneButton.MinimumSize = new System.Drawing.Size(104, 24);
			this.DoneButton.Name = "DoneButton";
			this.DoneButton.Size = new System.Drawing.Size(104, 24);
			this.DoneButton.TabIndex = 7;
			this.DoneButton.Text = Strings.DoneButtonLabel;
			this.DoneButton.UseVisualStyleBackColor = true;
			this.DoneButton.Click += new System.EventHandler(this.DoneButton_Click);
			// 
			// TekFileBrowserButton
			// 
			this.TekFileBrowserButton.AutoSize = true;
			this.TekFileBrowserButton.Enabled = false;
			this.TekFileBrowserButton.Location = new System.Drawing.Point(3, 3);
			this.TekFileBrowserButton.MinimumSize = new System.Drawing.Size(114, 0);
			this.TekFileBrowserButton.Name = "TekFileBrowserButton";
			this.TekFileBrowserButton.Size = new System.Drawing.Size(114, 24);
			this.TekFileBrowserButton.TabIndex = 11;
			this.TekFileBrowserButton.Text = "Browse Tek Files";
			this.TekFileBrowserButton.UseVisualStyleBackColor = true;
			this.TekFileBrowserButton.Click += new System.EventHandler(this.FileBrowserButton_Click);
			// 
			// CollarFileBrowserButton
			// 
			this.CollarFileBrowserButton.AutoSize = true;
			this.CollarFileBrowserButton.Enabled = false;
			this.CollarFileBrowserButton.Location = new System.Drawing.Point(3, 33);
			this.CollarFileBrowserButton.MinimumSize = new System.Drawing.Size(114, 0);
			this.CollarFileBrowserButton.Name = "CollarFileBrowserButton";
			this.CollarFileBrowserButton.Size = new System.Drawing.Size(114, 24);
			this.CollarFileBrowserButton.TabIndex = 12;
			this.CollarFileBrowserButton.Text = "Browse Collar Files";
			this.CollarFileBrowserButton.UseVisualStyleBackColor = true;
			this.CollarFileBrowserButton.Click += new System.EventHandler(this.FileBrowserButton_Click);
			// 
			// mainTableLayout
			// 
			this.mainTableLayout.ColumnCount = 5;
			this.mainTableLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 5F));
			this.mainTableLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 30F));
			this.mainTableLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 30F));
			this.mainTableLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 30F));
			this.mainTableLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 5F));
			this.mainTableLayout.Controls.Add(this.BrowseButtonsFlowLayout, 0, 5);
			this.mainTableLayout.Controls.Add(this.Logo, 1, 1);
			this.mainTableLayout.Controls.Add(this.UpdateAppDescriptionAll, 1, 2);
			this.mainTableLayout.Controls.Add(this.VersionInfoTableLayout, 0, 3);
			this.mainTableLayout.Controls.Add(this.TekUpdateButton, 0, 4);
			this.mainTableLayout.Controls.Add(this.CollarUpdateButton, 3, 4);
			this.mainTableLayout.Controls.Add(this.DoneButton, 2, 5);
			this.mainTableLayout.Dock = System.Windows.Forms.DockStyle.Fill;
			this.mainTableLayout.Location = new System.Drawing.Point(0, 0);
			this.mainTableLayout.Name = "mainTableLayout";
			this.mainTableLayout.RowCount = 6;
			this.mainTableLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 20F));
			this.mainTableLayout.RowStyles.Add(new System.Windows.Forms.RowStyle());
			this.mainTableLayout.RowStyles.Add(new System.Windows.Forms.RowStyle());
			this.mainTableLayout.RowStyles.Add(new System.Windows.Forms.RowStyle());
			this.mainTableLayout.RowStyles.Add(new System.Windows.Forms.RowStyle());
			this.mainTableLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
			this.mainTableLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 20F));
			this.mainTableLayout.Size = new System.Drawing.Size(593, 481);
			this.mainTableLayout.TabIndex = 13;
			// 
			// BrowseButtonsFlowLayout
			// 
			this.BrowseButtonsFlowLayout.AutoSize = true;
			this.mainTableLayout.SetColumnSpan(this.BrowseButtonsFlowLayout, 2);
			this.BrowseButtonsFlowLayout.Controls.Add(this.TekFileBrowserButton);
			this.BrowseButtonsFlowLayout.Controls.Add(this.CollarFileBrowserButton);
			this.BrowseButtonsFlowLayout.FlowDirection = System.Windows.Forms.FlowDirection.TopDown;
			this.BrowseButtonsFlowLayout.Location = new System.Drawing.Point(10, 372);
			this.BrowseButtonsFlowLayout.Margin = new System.Windows.Forms.Padding(10, 15, 3, 0);
			this.BrowseButtonsFlowLayout.Name = "BrowseButtonsFlowLayout";
			this.BrowseButtonsFlowLayout.Size = new System.Drawing.Size(120, 60);
			this.BrowseButtonsFlowLayout.TabIndex = 14;
			this.BrowseButtonsFlowLayout.WrapContents = false;
			// 
			// LodgeAppNoMap
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.AutoSize = true;
			this.ClientSize = new System.Drawing.Size(593, 481);
			this.Controls.Add(this.mainTableLayout);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.HelpButton = true;
			this.Icon = GardaTo.Properties.Resources.SelbeLio;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "LodgeAppNoMap";
			this.Text = "SelbeLio™ Companion App";
			this.HelpButtonClicked += new System.ComponentModel.CancelEventHandler(this.LodgeAppNoMap_HelpButtonClicked);
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.LodgeAppNoMap_FormClosing);
			this.Load += new System.EventHandler(this.LodgeAppNoMap_Load);
			this.Shown += new System.EventHandler(this.LodgeAppNoMap_Shown);
			this.Resize += new System.EventHandler(this.LodgeAppNoMap_Resize);
			this.VersionInfoTableLayout.ResumeLayout(false);
			this.VersionInfoTableLayout.PerformLayout();
			this.CollarUpdatesFlowLayout.ResumeLayout(false);
			this.CollarUpdatesFlowLayout.PerformLayout();
			this.HandheldUpdatesFlowLayout.ResumeLayout(false);
			this.HandheldUpdatesFlowLayout.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.Logo)).EndInit();
			this.mainTableLayout.ResumeLayout(false);
			this.mainTableLayout.PerformLayout();
			this.BrowseButtonsFlowLayout.ResumeLayout(false);
			this.BrowseButtonsFlowLayout.PerformLayout();
			this.ResumeLayout(false);

		}

		#endregion

		private System.Windows.Forms.Button TekUpdateButton;
		private System.Windows.Forms.Button CollarUpdateButton;
		private System.Windows.Forms.TableLayoutPanel VersionInfoTableLayout;
		public System.Windows.Forms.Label DeviceTableCollarLabel;
		public System.Windows.Forms.Label DeviceTableTek2Update;
		public System.Windows.Forms.Label DeviceTableTek2Available;
		public System.Windows.Forms.Label DeviceTableCollarUpdate;
		public System.Windows.Forms.Label DeviceTableCollarAvailable;
		public System.Windows.Forms.Label DeviceTableCollarCurrent;
		public System.Windows.Forms.Label DeviceTableTek2Label;
		public System.Windows.Forms.Label DeviceTableUpdateLabel;
		public System.Windows.Forms.Label DeviceTableDeviceLabel;
		public System.Windows.Forms.Label DeviceTableTek2Current;
		public System.Windows.Forms.Label DeviceTableCurrentVersionLabel;
		public System.Windows.Forms.Label DeviceTableAvailableVersionLabel;
		private System.Windows.Forms.Label UpdateAppDescriptionAll;
		private System.Windows.Forms.PictureBox Logo;
		private System.Windows.Forms.Button DoneButton;
		public System.Windows.Forms.Button CollarDLCancelButton;
		public System.Windows.Forms.Button TekDLCancelButton;
		private System.Windows.Forms.Button TekFileBrowserButton;
		private System.Windows.Forms.Button CollarFileBrowserButton;
		private System.Windows.Forms.TableLayoutPanel mainTableLayout;
		private System.Windows.Forms.FlowLayoutPanel CollarUpdatesFlowLayout;
		private System.Windows.Forms.FlowLayoutPanel HandheldUpdatesFlowLayout;
		private System.Windows.Forms.FlowLayoutPanel BrowseButtonsFlowLayout;
	}
}
