/*
 * Copies an update package from a local download path onto the mounted device's drive on a
 * background thread, while a modal progress dialog on the UI thread shows the steps and a
 * percentage. ApplyUpdate opens the dialog and starts Install. Install takes the device from
 * Tek2DeviceChange, writes the chosen file through FileSetUp and WriteFileToTek, then runs
 * FinishUpdate. The update type is shared state: the TekInstallTypeChanged event sets it, and
 * Install reads it. Every dialog change goes through Invoke or BeginInvoke on the owning form, and
 * any exception in these steps closes the dialog and shows a failure message.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Threading;
using Ionic.Zlib;

namespace GardaTo
{
    public class Tek20Updater
    {
		private ProgressDialog _UpdaterForm;
        private Form _UI;
		private UpdateType _UpdateType;
		private Tek2Device _Tek;
        private string _FileBrowserFile;
        public string FileBrowserFile
        {
            get { return _FileBrowserFile; }
            set { _FileBrowserFile = value; }
        }
        public enum UpdateType
        {
            App = 0,
            Firmware, 
            None,
            FileBrowser
        }

        public Tek20Updater(Form ui)
        {
			_UI = ui;
			// App is the default until the device-change event reports another type.
			_UpdateType = UpdateType.App;
            Tek2DeviceChange.GetInstance().TekInstallTypeChanged += TekInstallTypeChanged;
        }

		public void TekInstallTypeChanged(UpdateType type)
		{
			_UpdateType = type;
		}

        public void ApplyUpdate()
        {
            // BeginInvoke returns at once, so the modal ShowDialog runs in the UI thread's message
            // loop and does not block the caller.
            _UI.BeginInvoke(
                (System.Action)
                    delegate()
                    {
                        string title = GardaTo.Strings.TekFirmwareUpdaterCaption;

                        _UpdaterForm = new ProgressDialog(title, GardaTo.Strings.DoneButtonLabel);
						_UpdaterForm.StartPosition = FormStartPosition.CenterParent;

                        _UpdaterForm.Locked = false;
                        _UpdaterForm.AddMessage(GardaTo.Strings.TekUpdateAvailable);
						_UpdaterForm.ShowDialog(_UI);
                    }
            );

            // The delegate reads _UpdateType only when the thread runs, so it uses the value
            // current at that moment. As a background thread, it does not keep the process alive
            // on exit.
            new Thread(delegate() { Install(_UpdateType); }) { IsBackground = true }.Start();
        }

        private void Install(UpdateType type)
        {
			try
			{
				_Tek = Tek2DeviceChange.Tek;
                
                FileSetUp(type);
				FinishUpdate(type);
			}
			catch
			{
				_UI.Invoke((System.Action)
					delegate()
					{
						_UpdaterForm.Locked = false;
						_UpdaterForm.Close();
						CustomMessageBox.ShowCustomMessageBox(GardaTo.Strings.TekInstallFailedText, GardaTo.Strings.TekInstallFailedCaption, CustomMessageBox.Type.OneButton, GardaTo.Strings.OkButtonText);
					});
			}

        }

        private void FileSetUp(UpdateType type)
        {
            string appAssemblyFilePath = VersionCheck.GetDLPath(VersionCheck.Type.App);
            string frmwrAssemblyFilePath = VersionCheck.GetDLPath(VersionCheck.Type.Firmware);

            // The file name carries the downloaded version string, so version "1.2" gives
            // "updateApp1.2.zip" in the device's root path.
            string appWritePath = _Tek._Tek2Path + "\\updateApp" + VersionCheck.GetDLVersion(VersionCheck.Type.App, true) + ".zip";
            string frmwrWritePath = _Tek._Tek2Path + "\\updateFirmware" + VersionCheck.GetDLVersion(VersionCheck.Type.Firmware, true) + ".zip";

            _UI.BeginInvoke(
                (System.Action)
                    delegate()
                    {
                        _UpdaterForm.AddMessage(GardaTo.Strings.LoadingTekFirmware);
                        _UpdaterForm.Locked = true;
                    }
            );
            if (type == UpdateType.App)
            {
                WriteFileToTek(appAssemblyFilePath, appWritePath);
            }
            else if (type == UpdateType.Firmware)
            {
                WriteFileToTek(frmwrAssemblyFilePath, frmwrWritePath);
            }
            else if (type == UpdateType.FileBrowser)
            {
                // A file chosen in the file browser is written under the app package name. For
                // None, nothing is written, but FinishUpdate still runs.
                WriteFileToTek(FileBrowserFile, appWritePath);
            }
        }

        private void WipeDrive(Tek2Device device)
        {
            // This deletes every file in the device root and removes each subdirectory with all of
            // its contents.
            DirectoryInfo di = new DirectoryInfo(device._Tek2Path);
            foreach (FileInfo file in di.GetFiles())
            {
                file.Delete(); 
            }
            foreach (DirectoryInfo dir in di.GetDirectories())
            {
                dir.Delete(true); 
            }
        }

        private void FinishUpdate(UpdateType type)
        {
            // Do a full unmount of the device from Windows so it will go to the next phase
            Tek2DeviceChange.GetInstance().UpdateFinished();

            // Let the user know things went well
            _UI.Invoke(
                (System.Action)
                    delegate()
                    {
                        _UpdaterForm.AddMessage(GardaTo.Strings.LoadedTekFirmware);
                    }
            );
            // The dialog stays locked for six seconds after the completion message before Done
            // becomes usable.
            Thread.Sleep(6000);
            _UI.BeginInvoke(
                (System.Action)
                    delegate()
                    {
                        _UpdaterForm.Locked = false;
                    }
            );
        }

        private void WriteFileToTek(string sourceFile, string destFile)
        {
			// The copy is done in 1 MiB chunks.
			int count = 1024*1024;
			byte[] buffer = new Byte[count];

            _UI.BeginInvoke(
                (System.Action)
                    delegate()
                    {
                        _UpdaterForm.AddMessage(GardaTo.Strings.WritingTekFirmware);
                    }
            );

            // The data goes to a temporary file in the destination directory, so the final name
            // only appears once the copy has finished.
            string tmpTargetPath = Path.GetDirectoryName(destFile) + Path.DirectorySeparatorChar + "_tmp_file_update_pkg.zip";

            using (Stream source = new FileStream(sourceFile, FileMode.Open, FileAccess.Read))
            {
                long fileLength = source.Length;

                using (Stream destination = new FileStream(tmpTargetPath, FileMode.Create, FileAccess.Write))
                {
                    long totalBytes = 0;
                    int bytesRead = 0;

                    while ((bytesRead = source.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        totalBytes += bytesRead;
						// For a 3 MiB file, the chunks give 33.3, 66.7 and 100, shown as 33, 66
						// and 100. With an empty file the loop never runs, so there is no division
						// by zero.
						double percentage = (totalBytes * 100.0) / fileLength; 
                        destination.Write(buffer, 0, bytesRead);
						// percentage is declared inside the loop, so each queued call gets its own
						// value.
						_UI.BeginInvoke((System.Action) delegate() { _UpdaterForm.SetProgress((int)percentage); });
                    }
                    destination.Flush();
                }
            }

            // File.Move throws if the target already exists, so any old copy is deleted first.
            if (File.Exists(destFile))
            {
                File.Delete(destFile);
            }

            File.Move(tmpTargetPath, destFile);

            _UI.BeginInvoke(
                    (System.Action)
                        delegate()
                        {
                            _UpdaterForm.AddMessage(GardaTo.Strings.WritingTekComplete);
                        }
                );
		}
    }
}
