/*
 * Runs the main window of a device update tool. It shows a table of current and available versions
 * for a handheld device and for collars, and lets the user start installs, cancel downloads or
 * pick update files by hand. Load gates everything on an accepted license. StartUp then builds the
 * version checker, the two updaters and the device-change listener, and subscribes this form's
 * three delegate handlers to them; Shown starts them listening and checking. Those objects report
 * back through DLVersionsChanged, TekChanged and CollarChanged, which move to the UI thread and
 * change only labels and button states.
 */
using System;
using System.Configuration;
using System.Windows.Forms;
using System.IO.Ports;
using Microsoft.Win32;
using AldeFen.Common.Devices.Usb;


namespace GardaTo
{
	using System.ComponentModel;
	using System.Drawing;

	public partial class LodgeAppNoMap : Form
	{

		/// <summary>
		/// These are created in StartUp, not in the constructor, so they stay null until Load has
		/// passed the license check and run StartUp.
		/// </summary>
		private CollarFirmwareUpdater _CollarUpdater;
		private Tek20Updater _TekUpdater;
		private Tek2DeviceChange _TekChange;
		private VersionCheck _Checker;

		public LodgeAppNoMap()
		{
			InitializeComponent();
			// Both cancel buttons start hidden; in this class only the TekCancelDL and
			// CollarCancelDL updates in DLVersionsChanged, passing true, make them visible again.
			TekDLCancelButton.Visible = false;
			CollarDLCancelButton.Visible = false;
			// Fits the window to the designer layout before it is shown; Resize calls this again
			// afterwards.
			AdjustSize();			
			Tek2Device.SubscribeToTekChanges(this);
		}

		private void LodgeAppNoMap_Load(object sender, EventArgs e)
		{
			// The setting is read before and again after the modal license dialog; a user who
			// still has not agreed gets a disposed form, and StartUp never runs.
			if(!GardaTo.Properties.Settings.Default.AgreedToLicense)
			{
				LicenseForm LF = new LicenseForm();
				LF.ShowDialog();

				if(!GardaTo.Properties.Settings.Default.AgreedToLicense)
				{
					Dispose();
					return;
				}
			}

			StartUp();
		}

		// Delegate version
		public void DLVersionsChanged(VersionCheck.DLVersionsRefreshType type, object update)
		{
			// Invoke re-enters this same method on the UI thread with the same arguments and
			// blocks the calling thread until it returns. Text cases show update through ToString;
			// the two cancel cases cast it to bool, and one value sets both Enabled and Visible so
			// they always move together. Any exception, such as a bad cast or an Invoke on a
			// disposed form, is dropped by the empty catch.
			try
			{
				if (InvokeRequired)
				{
					// It's on a different thread, so use Invoke
					VersionCheck.DLVersionsDelegate del = DLVersionsChanged;
					Invoke(del, new object[] { type, update });
					return;
				}

				switch (type)
				{
					case VersionCheck.DLVersionsRefreshType.TekAvailable:
						DeviceTableTek2Available.Text = update.ToString();
						// Refresh repaints the label immediately rather than waiting for the next
						// paint cycle.
						DeviceTableTek2Available.Refresh();
						break;

					case VersionCheck.DLVersionsRefreshType.CollarAvailable:
						DeviceTableCollarAvailable.Text = update.ToString();
						DeviceTableCollarAvailable.Refresh();
						break;

					case VersionCheck.DLVersionsRefreshType.TekUpdate:
						DeviceTableTek2Update.Text = update.ToString();
						DeviceTableTek2Update.Refresh();
						break;

					case VersionCheck.DLVersionsRefreshType.CollarUpdate:
						DeviceTableCollarUpdate.Text = update.ToString();
						DeviceTableCollarUpdate.Refresh();
						break;
					case VersionCheck.DLVersionsRefreshType.TekCancelDL:
						TekDLCancelButton.Enabled = TekDLCancelButton.Visible = (bool)update;
						TekDLCancelButton.Refresh();
						break;
					case VersionCheck.DLVersionsRefreshType.CollarCancelDL:
						CollarDLCancelButton.Enabled = CollarDLCancelButton.Visible = (bool)update;
						CollarDLCancelButton.Refresh();
						break;
				}
			}
			catch (Exception)
			{
			}
		}

		// Delegate version
		public void TekChanged(Tek2DeviceChange.TekRefreshType type, object update)
		{
			// Uses the same marshalling pattern for the handheld listener: TekCurrent carries a
			// version shown via ToString, while TekInstall and TekFileBrowse carry a bool that
			// enables the install or the file browse button.
			try
			{
				if (InvokeRequired)
				{
					// It's on a different thread, so use Invoke
					Tek2DeviceChange.TekDelegate del = TekChanged;
					Invoke(del, new object[] { type, update });
					return;
				}

				switch (type)
				{
					case Tek2DeviceChange.TekRefreshType.TekCurrent:
						DeviceTableTek2Current.Text = update.ToString();
						DeviceTableTek2Current.Refresh();
						break;
					case Tek2DeviceChange.TekRefreshType.TekInstall:
						TekUpdateButton.Enabled = (bool)update;
						TekUpdateButton.Refresh();
						break;
					case Tek2DeviceChange.TekRefreshType.TekFileBrowse:
						TekFileBrowserButton.Enabled = (bool)update;
						TekUpdateButton.Refresh();
						break;
				}
			}
			catch (Exception)
			{
			}
		}

		// Delegate version
		public void CollarChanged(CollarFirmwareUpdater.CollarRefreshType type, object update)
		{
			// Uses the same pattern for the collar updater: CollarCurrent fills the collar's
			// current-version cell, and the two bool cases enable the collar install or file
			// browse button.
			try
			{
				if (InvokeRequired)
				{
					// It's on a different thread, so use Invoke
					CollarFirmwareUpdater.CollarDelegate del = CollarChanged;
					Invoke(del, new object[] { type, update });
					return;
				}

				switch (type)
				{
					case CollarFirmwareUpdater.CollarRefreshType.CollarCurrent:
						DeviceTableCollarCurrent.Text = update.ToString();
						DeviceTableCollarCurrent.Refresh();
						break;
					case CollarFirmwareUpdater.CollarRefreshType.CollarInstall:
						CollarUpdateButton.Enabled = (bool)update;
						CollarUpdateButton.Refresh();
						break;
					case CollarFirmwareUpdater.CollarRefreshType.CollarFileBrowse:
						CollarFileBrowserButton.Enabled = (bool)update;
						CollarUpdateButton.Refresh();
						break;
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Every handler is attached here during Load, before Shown starts the listeners and the
		/// version check, so their first reports already have a subscriber.
		/// </summary>
		private void StartUp()
		{
			// Fill out form information
			InitializeForm();

			// Set up the version checker
			_Checker = new VersionCheck();

			// Set up the invokers for the firmware install checker
			_CollarUpdater = new CollarFirmwareUpdater(this);
			_TekUpdater = new Tek20Updater(this);

			// Set up check on attaching tek 
			_TekChange = Tek2DeviceChange.GetInstance();

			// Subscribe to updates
			VersionCheck.DLVersionsDelegate updateDLTekCollar = DLVersionsChanged;
			_Checker.DLVersionsChanged += updateDLTekCollar;

			Tek2DeviceChange.TekDelegate changeTek = TekChanged;
			_TekChange.TekChanged += changeTek;

			CollarFirmwareUpdater.CollarDelegate changeCollar = CollarChanged;
			_CollarUpdater.CollarChanged += changeCollar;
		}

		/// <summary>
		/// Replaces the designer's texts with Strings values and resets each version cell to the
		/// empty marker and each update cell to the no-update text.
		/// </summary>
		private void InitializeForm()
		{
			// Fill in values
			CheckForFileBrowser();

			DeviceTableDeviceLabel.Text = Strings.DeviceTableDeviceLabel;
			DeviceTableCurrentVersionLabel.Text = Strings.DeviceTableCurrentVersionLabel;
			DeviceTableAvailableVersionLabel.Text = Strings.DeviceTableAvailableVersionLabel;
			DeviceTableUpdateLabel.Text = Strings.DeviceTableUpdateLabel;

			DeviceTableTek2Label.Text = Strings.DeviceTableTekLabel;
			DeviceTableTek2Current.Text = Strings.DeviceTableEmpty;
			DeviceTableTek2Available.Text = Strings.DeviceTableEmpty;
			DeviceTableTek2Update.Text = Strings.DeviceTableNoUpdateAvailable;

			DeviceTableCollarLabel.Text = Strings.DeviceTableCollarLabel;
			DeviceTableCollarCurrent.Text = Strings.DeviceTableEmpty;
			DeviceTableCollarAvailable.Text = Strings.DeviceTableEmpty;
			DeviceTableCollarUpdate.Text = Strings.DeviceTableNoUpdateAvailable;

			UpdateAppDescriptionAll.Text = Strings.UpdateAppDescription1 + "\n\n"
																			+ Strings.UpdateAppDescription2 + "\n\n"
																			+ Strings.UpdateAppDescription3;

			this.Icon = GardaTo.Properties.Resources.SelbeLio;

			TekUpdateButton.Text = Strings.UpdateTekButtonLabel;
			TekUpdateButton.Enabled = false;

			CollarUpdateButton.Text = Strings.UpdateCollarsButtonLabel;
			CollarUpdateButton.Enabled = false;

			DoneButton.Text = Strings.DoneButtonLabel;

			// Set screen dimensions
			System.Version version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
			Text = Strings.UpdateAppLabel + " v" + version.Major + "." + version.Minor + "." + version.Build;

			AdjustSize();
		}

		/// <summary>
		/// Fits the window height to the content. The last row counted is the browse buttons panel
		/// if it has any height, otherwise the Done button, and one Done-button height is added
		/// below it. With the designer sizes, the panel bottom is 372 + 60 = 432, and adding 24
		/// gives 456; since that differs from 481, the client height becomes 456. The Resize this
		/// triggers calls back here, finds the heights equal and changes nothing.
		/// </summary>
		private void AdjustSize()
		{
			Size clientSize = ClientSize;

			// A 0 by 0 client area is left as it is rather than resized.
			if (clientSize.Width == 0 && clientSize.Height == 0)
				return;
			
			int mainTableHeight = 0;

			if (BrowseButtonsFlowLayout.Height > 0)
			{
				mainTableHeight = BrowseButtonsFlowLayout.Bottom;
			}
			else
			{
				mainTableHeight = DoneButton.Bottom;
			}

			int bottomRowHeight = DoneButton.Height;
			if ((mainTableHeight + bottomRowHeight) != clientSize.Height)
			{
				clientSize.Height = mainTableHeight + bottomRowHeight;
				Size = SizeFromClientSize(clientSize);
			}
		}

		private void LodgeAppNoMap_Resize(object sender, EventArgs e)
		{
			AdjustSize();
		}

		/// <summary>
		/// Begin the search for devices and downloaded files once the form is shown
		/// </summary>
		private void LodgeAppNoMap_Shown(object sender, EventArgs e)
		{
			// Shown comes after the window handle exists, so the Invoke calls from the listener
			// threads have a target. A form that Load disposed (licence declined) starts nothing.
			if (IsDisposed)
				return;
			_TekChange.StartListening();
			_CollarUpdater.StartListening();
			_Checker.Check();
		}

		private void LodgeAppNoMap_FormClosing(object sender, FormClosingEventArgs e)
		{
			// Cancel any downloads if currently downloading anything
			if (_Checker._CollarDownloading || _Checker._FirmwareDownloading || _Checker._AppDownloading)
			{
				DialogResult result = CustomMessageBox.ShowCustomMessageBox(Strings.CancelDownloadText, Strings.CancelDownloadTitle, CustomMessageBox.Type.TwoButton, new string[] { Strings.CancelDownloadYesButton, Strings.CancelDownloadNoButton });
				if (result == DialogResult.No)
				{
					e.Cancel = true;
					return;
				}

				_Checker.CancelDownload(VersionCheck.Type.Collar, _Checker._CollarDownloading);
				_Checker.CancelDownload(VersionCheck.Type.Firmware, _Checker._FirmwareDownloading);
				_Checker.CancelDownload(VersionCheck.Type.App, _Checker._AppDownloading);
			}

			// This runs on every close that is not cancelled, whether or not anything was
			// downloading.
			_TekChange.WriteToStatus(Tek2DeviceChange.TekStatus.SafeToDisconnect);
		}

		private void TekUpdateButton_Click(object sender, EventArgs e)
		{
			_TekUpdater.ApplyUpdate();
		}

		private void CollarUpdateButton_Click(object sender, EventArgs e)
		{
			_CollarUpdater.ApplyUpdate();
		}

		private void DoneButton_Click(object sender, EventArgs e)
		{
			// Application.Exit follows Close and ends the application's message loop, closing any
			// other open windows.
			Close();
			Application.Exit();
		}

		private void TekDLCancelButton_Click(object sender, EventArgs e)
		{
			// Result starts at No, so when both downloads already report 100 percent no prompt
			// appears and nothing is cancelled. If either is below 100, for example firmware at
			// 100 and app at 40, the user is asked; only Yes cancels both downloads, shows the
			// canceled text and hides the button.
			DialogResult result = DialogResult.No;
			if (_Checker.FirmwareDLPercent != 100 ||
					_Checker.AppDLPercent != 100)
			{
				result = CustomMessageBox.ShowCustomMessageBox(Strings.CancelDownloadText, Strings.CancelDownloadTitle, CustomMessageBox.Type.TwoButton, new string[] { Strings.CancelDownloadYesButton, Strings.CancelDownloadNoButton });
			}

			if (result == DialogResult.Yes)
			{
				_Checker.CancelDownload(VersionCheck.Type.Firmware, true);
				_Checker.CancelDownload(VersionCheck.Type.App, true);
				DeviceTableTek2Update.Text = Strings.DeviceTableDownloadCanceled;

				DeviceTableTek2Update.Refresh();
				TekDLCancelButton.Enabled = false;
				TekDLCancelButton.Visible = false;
				// The downloading flags are cleared here as well as through CancelDownload, so
				// FormClosing finds them false and does not ask about these downloads again.
				_Checker._AppDownloading = false;
				_Checker._FirmwareDownloading = false;
			}
		}

		private void CollarDLCancelButton_Click(object sender, EventArgs e)
		{
			DialogResult result = DialogResult.No;
			// Follows the handheld rule with a single percentage: a collar download already at 100
			// leaves result at No, and the click does nothing.
			if (_Checker.CollarDLPercent != 100)
			{
				result = CustomMessageBox.ShowCustomMessageBox(Strings.CancelDownloadText, Strings.CancelDownloadTitle, CustomMessageBox.Type.TwoButton, new string[] { Strings.CancelDownloadYesButton, Strings.CancelDownloadNoButton });
			}
			if (result == DialogResult.Yes)
			{
				_Checker.CancelDownload(VersionCheck.Type.Collar, true);
				DeviceTableCollarUpdate.Text = Strings.DeviceTableDownloadCanceled;

				DeviceTableCollarUpdate.Refresh();
				CollarDLCancelButton.Enabled = false;
				CollarDLCancelButton.Visible = false;
				_Checker._CollarDownloading = false;
			}
		}

		/// <summary>
		/// The three mouse handlers swap the cancel button image between the regular, hover and
		/// pressed resources; the regular image comes back only on MouseLeave, not when the button
		/// is released.
		/// </summary>
		private void TekDLCancelButton_MouseHover(object sender, EventArgs e)
		{
			TekDLCancelButton.BackgroundImage = Properties.Resources.X_Hover;
		}

		private void TekDLCancelButton_MouseLeave(object sender, EventArgs e)
		{
			TekDLCancelButton.BackgroundImage = Properties.Resources.X_Regular;
		}

		private void TekDLCancelButton_MouseDown(object sender, MouseEventArgs e)
		{
			TekDLCancelButton.BackgroundImage = Properties.Resources.X_Click;
		}

		private void CollarDLCancelButton_MouseHover(object sender, EventArgs e)
		{
			CollarDLCancelButton.BackgroundImage = Properties.Resources.X_Hover;
		}

		private void CollarDLCancelButton_MouseLeave(object sender, EventArgs e)
		{
			CollarDLCancelButton.BackgroundImage = Properties.Resources.X_Regular;
		}

		private void CollarDLCancelButton_MouseDown(object sender, MouseEventArgs e)
		{
			CollarDLCancelButton.BackgroundImage = Properties.Resources.X_Click;
		}

		private void LodgeAppNoMap_HelpButtonClicked(object sender, CancelEventArgs e)
		{
			// Opens a support web page through the shell's default handler for the address.
			System.Diagnostics.Process.Start("http://www.selbelio.com/support/downloads");
		}

		private void CheckForFileBrowser()
		{
			// Looks for Debug.Config in the download folder. The browse buttons appear only when
			// its FileBrowser app setting equals "True" exactly, compared case-sensitively, and
			// even then they start disabled until a TekFileBrowse or CollarFileBrowse update
			// enables them. A missing FileBrowser key makes the indexer return null, so reading
			// Value throws and the catch shows an error box. That path, a missing file and any
			// other value all end by hiding both buttons.
			string strConfigFullName = VersionCheck.DownloadHome + "/Debug.Config";

			if (System.IO.File.Exists(strConfigFullName))
			{
				ExeConfigurationFileMap oConfigFile = new ExeConfigurationFileMap();
				oConfigFile.ExeConfigFilename = strConfigFullName;
				Configuration oConfiguration = ConfigurationManager.OpenMappedExeConfiguration(oConfigFile, ConfigurationUserLevel.None);

				try
				{
					string strValue = oConfiguration.AppSettings.Settings["FileBrowser"].Value;
					if (strValue == bool.TrueString)
					{
						TekFileBrowserButton.Visible = true;
						TekFileBrowserButton.Text = "Browse Tek Files";
						TekFileBrowserButton.Enabled = false;
						CollarFileBrowserButton.Visible = true;
						CollarFileBrowserButton.Text = "Browse Collar Files";
						CollarFileBrowserButton.Enabled = false;
						return;
					}				
				}
				catch
				{
					CustomMessageBox.ShowCustomMessageBox("Error reading FileBrowser setting from Config file.", "Error in Debug.Config", CustomMessageBox.Type.OneButton, new string[] { Strings.OkButtonText });
				}
			}

			TekFileBrowserButton.Visible = false;
			TekFileBrowserButton.Enabled = false;
			CollarFileBrowserButton.Visible = false;
			CollarFileBrowserButton.Enabled = false;
		}

		/// <summary>
		/// One handler serves both browse buttons and tells them apart by control Name; a cancelled
		/// dialog changes nothing.
		/// </summary>
		private void FileBrowserButton_Click(object sender, EventArgs e)
		{
			OpenFileDialog dlg = new OpenFileDialog();
			dlg.Title = "Select a file";
			dlg.InitialDirectory = VersionCheck.DownloadHome + "\\";

			Button buttonClicked = (Button)sender;

			if (dlg.ShowDialog() == DialogResult.OK)
			{
				if (buttonClicked.Name == TekFileBrowserButton.Name)
				{
					_TekUpdater.FileBrowserFile = dlg.FileName;
					// The handheld updater is switched to the file browser install type before
					// applying; the collar path only sets the file and applies.
					_TekUpdater.TekInstallTypeChanged(Tek20Updater.UpdateType.FileBrowser);
					_TekUpdater.ApplyUpdate();
				}
				else if (buttonClicked.Name == CollarFileBrowserButton.Name)
				{
					_CollarUpdater.FileBrowserFile = dlg.FileName;
					_CollarUpdater.ApplyUpdate();
				}
			}			
		}
	}
}
