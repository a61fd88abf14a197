/*
 * Checks a remote version file for each download type (collar firmware, Tek firmware, application,
 * lodge), compares it with the version last saved in application settings, and downloads newer zip
 * packages into per-type folders under a shared download home. ReadVersionFromWeb fills the shared
 * reader, version and file-name slots; CheckForDLs then chooses DownloadNewVersion or NoDownload,
 * and the WebClient completion path ends in SaveLastDL and FinishDL. Every status change goes out
 * through the DLVersionsChanged event as a Tek row (app/firmware) or a collar row update. Arrays
 * are indexed by the Type enum, so the constructor must run before any static path helper is used.
 */
#region

using System;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using GardaTo.Properties;

#endregion

namespace GardaTo {
    public class VersionCheck {

        #region Variables

        /// <summary>
        /// Request, response and reader are instance fields shared by ReadVersionFromWeb and
        /// DownloadNewVersion, so one check must finish reading both lines before the next check
        /// replaces them.
        /// </summary>
        private HttpWebRequest _Request;
        private WebResponse _Response;
        private StreamReader _Reader;
        /// <summary>
        /// Base folder for all downloads and for Debug.Config; the per-type folder and file names
        /// are appended to it with "/".
        /// </summary>
        private static string _DownloadHome = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SelbeLio/SelbeLio Companion App");
        /// <summary>
        /// Static, but it is filled only by the constructor, so the static GetDLPath and DeleteDL
        /// paths depend on an instance having been created.
        /// </summary>
        private static string[] _DownloadFolder = new string[4];
        /// <summary>
        /// Version-file addresses indexed by Type, set from Debug.Config or the built-in defaults.
        /// </summary>
        private string[] _URL = new string[4];

        /// <summary>
        /// Zip file name for each type, taken from the version read from the web, for example
        /// "/Version1.2.3.zip".
        /// </summary>
        private string[] _Files = new string[4];
        /// <summary>
        /// One WebClient per type; each download replaces the client in its slot so CancelDownload
        /// can reach it.
        /// </summary>
        private WebClient[] _WebClient = new WebClient[4];
        /// <summary>
        /// Version parsed from the first line of each type's remote file; SaveLastDL persists it
        /// when a download succeeds.
        /// </summary>
        private Version[] _DLVersion = new Version[4];

        #region Public

        /// <summary>
        /// These flags track running downloads. App and firmware share the Tek row, so each one
        /// checks the other before clearing TekCancelDL.
        /// </summary>
        public bool _FirmwareDownloading = false;
        public bool _AppDownloading = false;
        public bool _CollarDownloading = false;

        #region Private

        private string _TekAvailableVersion;
        private string _CollarAvailableVersion;
        private string _TekUpdate;
        private string _CollarUpdate;
        private bool _TekCancelDL;
        private bool _CollarCancelDL;

        /// <summary>
        /// Writing these public fields directly skips the property setters, so no progress text is
        /// raised.
        /// </summary>
        public int _AppDLPercent = 0;
        public int _FirmwareDLPercent = 0;
        public int _CollarDLPercent = 0;

        /// <summary>
        /// Member order is significant: Collar=0, Firmware=1, App=2, Lodge=3 index every per-type
        /// array, and SaveLastDL and GetDLPath use these literal indexes.
        /// </summary>
        public enum Type {
            Collar,
            Firmware,
            App,
            Lodge
        };

        #endregion Private

        #region Events

        // Delegate Declaration
        public delegate void DLVersionsDelegate(DLVersionsRefreshType type, object update);

        /// <summary>
        /// The update payload is a string for the Available and Update kinds and a bool for the
        /// CancelDL kinds.
        /// </summary>
        public enum DLVersionsRefreshType {
            TekAvailable,
            TekUpdate, TekCancelDL, CollarAvailable, CollarUpdate, CollarCancelDL
        }

        // Delegate instance
        private DLVersionsDelegate _DLVersionsChanged;

        /// <summary>
        /// Add and remove use a compare-exchange loop: combine the handler with the delegate that
        /// was read, and retry with the newer value if another thread changed the field in the
        /// meantime.
        /// </summary>
        public event DLVersionsDelegate DLVersionsChanged {
            add {
                DLVersionsDelegate inst1 = _DLVersionsChanged;
                while (true) {
                    var oldValue = inst1;
                    var comb = (DLVersionsDelegate) Delegate.Combine(oldValue, value);
                    var currValue = Interlocked.CompareExchange(ref _DLVersionsChanged, comb, oldValue);
                    if (currValue == oldValue) {
                        break;
                    }
                    inst1 = currValue;
                }
            }
            remove {
                DLVersionsDelegate inst1 = _DLVersionsChanged;
                while (true) {
                    var oldValue = inst1;
                    var comb = (DLVersionsDelegate) Delegate.Remove(oldValue, value);
                    var currValue = Interlocked.CompareExchange(ref _DLVersionsChanged, comb, oldValue);
                    if (currValue == oldValue) {
                        break;
                    }
                    inst1 = currValue;
                }
            }
        }

        #endregion Events

        /// <summary>
        /// CheckForDebugConfig runs first and reads Debug.Config from the current DownloadHome, so
        /// DownloadHome must be set before construction if it is to take effect.
        /// </summary>
        public VersionCheck() {
            CheckForDebugConfig();
            _DownloadFolder[0] = "/CollarFirmwareVersions";
            _DownloadFolder[1] = "/Tek20FirmwareVersions";
            _DownloadFolder[2] = "/ApplicationVersions";
            _DownloadFolder[3] = "/LodgeVersions";
        }

        #region Properties

        /// <summary>
        /// Changing this affects every instance and all later static path calculations.
        /// </summary>
        public static string DownloadHome {
            get { return _DownloadHome; }
            set { _DownloadHome = value; }
        }

        /// <summary>
        /// Scales a whole percent to a fraction for the "P0" format: 45 becomes 0.45, which formats
        /// as a culture-dependent "45%" before being inserted into the DownloadingPercent resource
        /// string.
        /// </summary>
        private static string MakeDownloadingPercentString(int percent) {
            var d = (decimal)percent/100;
            var pctString = d.ToString("P0");
            var downloadingPercentString = String.Format(Strings.DownloadingPercent, pctString);
            return downloadingPercentString;
        }

        /// <summary>
        /// Each write-only property stores its value and then raises DLVersionsChanged with the
        /// matching refresh kind.
        /// </summary>
        public string TekAvailableVersion {
            set {
                _TekAvailableVersion = value;
                _DLVersionsChanged(DLVersionsRefreshType.TekAvailable, _TekAvailableVersion);
            }
        }

        public string CollarAvailableVersion {
            set {
                _CollarAvailableVersion = value;
                _DLVersionsChanged(DLVersionsRefreshType.CollarAvailable, _CollarAvailableVersion);
            }
        }

        public string TekUpdate {
            set {
                _TekUpdate = value;
                _DLVersionsChanged(DLVersionsRefreshType.TekUpdate, _TekUpdate);
            }
        }

        public string CollarUpdate {
            set {
                _CollarUpdate = value;
                _DLVersionsChanged(DLVersionsRefreshType.CollarUpdate, _CollarUpdate);
            }
        }

        public bool TekCancelDL {
            set {
                _TekCancelDL = value;
                _DLVersionsChanged(DLVersionsRefreshType.TekCancelDL, _TekCancelDL);
            }
        }

        public bool CollarCancelDL {
            set {
                _CollarCancelDL = value;
                _DLVersionsChanged(DLVersionsRefreshType.CollarCancelDL, _CollarCancelDL);
            }
        }

        /// <summary>
        /// While the app downloads, its percentage drives the Tek row text.
        /// </summary>
        public int AppDLPercent {
            get { return _AppDLPercent; }
            set {
                _AppDLPercent = value;
                if (_AppDownloading) {
                    _TekUpdate = MakeDownloadingPercentString(_AppDLPercent);
                    _DLVersionsChanged(DLVersionsRefreshType.TekUpdate, _TekUpdate);
                }
            }
        }

        /// <summary>
        /// Firmware progress writes to the Tek row only when no app download is running, so the app
        /// percentage is the one shown when both run.
        /// </summary>
        public int FirmwareDLPercent {
            get { return _FirmwareDLPercent; }

            set {
                _FirmwareDLPercent = value;
                if (_FirmwareDownloading && !_AppDownloading) {
                    _TekUpdate = MakeDownloadingPercentString(_FirmwareDLPercent);
                    _DLVersionsChanged(DLVersionsRefreshType.TekUpdate, _TekUpdate);
                }
            }
        }

        public int CollarDLPercent {
            get { return _CollarDLPercent; }

            set {
                _CollarDLPercent = value;
                if (_CollarDownloading) {
                    _CollarUpdate = MakeDownloadingPercentString(_CollarDLPercent);
                    _DLVersionsChanged(DLVersionsRefreshType.CollarUpdate, _CollarUpdate);
                }
            }
        }

        #endregion Properties

        /// <summary>
        /// A missing connection only shows a message. Each later check catches its own failure and
        /// falls back to NoDownload, and the rows are reset to "no update" before the checks start.
        /// Lodge runs first because it may block on a dialog.
        /// </summary>
        public void Check() {
            if (!CheckForInternetConnection()) {
                CustomMessageBox.ShowCustomMessageBox(Strings.NoInternetText, Strings.NoInternetTitle,
                    CustomMessageBox.Type.OneButton, new[] {Strings.OkButtonText});
            }

            // The Tek row shows app and firmware together, for example "1.4.0/2.1.3", or the
            // DeviceTableEmpty text for a type whose saved version is 0.0.0.
            TekAvailableVersion = GetDLVersion(Type.App, true) + "/" + GetDLVersion(Type.Firmware, true);
            CollarAvailableVersion = GetDLVersion(Type.Collar, true).ToString();
            TekUpdate = Strings.DeviceTableNoUpdateAvailable;
            CollarUpdate = Strings.DeviceTableNoUpdateAvailable;

            CheckLodge();
            CheckForDLs(Type.Collar);
            CheckForDLs(Type.App);
            CheckForDLs(Type.Firmware);
        }

        /// <summary>
        /// Reads only the first line here. The reader stays open so DownloadNewVersion can read the
        /// second line, and the caller's finally block closes it.
        /// </summary>
        private void ReadVersionFromWeb(Type type) {
            _Request = (HttpWebRequest) WebRequest.Create(_URL[(int) type]);
            _Request.Method = "GET";
            _Response = _Request.GetResponse();
            _Reader = new StreamReader(_Response.GetResponseStream());
            // Find version in 1st line of file. Strip beginning chars.
            var line = _Reader.ReadLine();
            // Keeps the text after the first colon: "Version:1.2.3" gives "1.2.3". With no colon,
            // IndexOf returns -1 and the whole line is kept.
            line = line.Substring(line.IndexOf(":") + 1);

            _DLVersion[(int) type] = new Version(line);
            _Files[(int) type] = "/Version" + line + ".zip";
        }

        /// <summary>
        /// Reports an update when the saved version is older than the web version, or when the zip
        /// for the saved version is missing from disk. A failed download can therefore be fetched
        /// again even if the version is unchanged.
        /// </summary>
        private bool IsWebVersionNew(Type type) {
            var webVersion = _DLVersion[(int) type];
            var currentDlTypeVersion = (Version) GetDLVersion(type, false);
            var testDlType = currentDlTypeVersion.CompareTo(webVersion);
            // Lodge downloads no file, so only its version comparison counts; its current version
            // comes from the running assembly.
            var fileExists = (type != Type.Lodge) ? File.Exists(GetDLPath(type)) : true;
            // ReSharper disable once RedundantBoolCompare
            if (testDlType < 0 || fileExists == false) {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Resets a row to "no update" and refreshes the available version. The Tek cancel option
        /// stays enabled while the other Tek download is still running.
        /// </summary>
        private void NoDownload(Type type) {

            switch (type) {

                case Type.App:
                    _AppDownloading = false;
                    TekUpdate = Strings.DeviceTableNoUpdateAvailable;
                    TekAvailableVersion = GetDLVersion(Type.App, true) + "/" + GetDLVersion(Type.Firmware, true);
                    if (!_FirmwareDownloading) {
                        TekCancelDL = false;
                        return;
                    }
                    break;

                case Type.Collar:
                    _CollarDownloading = false;
                    CollarUpdate = Strings.DeviceTableNoUpdateAvailable;
                    CollarAvailableVersion = GetDLVersion(Type.Collar, true).ToString();
                    CollarCancelDL = false;
                    return;

                case Type.Firmware:
                    _FirmwareDownloading = false;
                    TekUpdate = Strings.DeviceTableNoUpdateAvailable;
                    TekAvailableVersion = GetDLVersion(Type.App, true) + "/" + GetDLVersion(Type.Firmware, true);
                    if (!_AppDownloading) {
                        TekCancelDL = false;
                    }
                    break;
            }
        }

        /// <summary>
        /// Any exception from reading, parsing, comparing or starting the download ends in
        /// NoDownload, so a bad version file shows as "no update".
        /// </summary>
        public void CheckForDLs(Type type) {
            try {
                ReadVersionFromWeb(type);
                if (IsWebVersionNew(type)) {
                    DownloadNewVersion(type);
                } else {
                    NoDownload(type);
                }
            } catch (Exception) {
                NoDownload(type);
            } finally {
                // Closing in finally is safe for the download because DownloadNewVersion has
                // already read the URL line and the transfer itself runs asynchronously.
                if (_Reader != null) _Reader.Close();
            }
        }

        /// <summary>
        /// Only offers to open the support page when a newer lodge version is listed; all errors
        /// are swallowed.
        /// </summary>
        public void CheckLodge() {
            try {
                ReadVersionFromWeb(Type.Lodge);
                if (IsWebVersionNew(Type.Lodge)) {
                    if (CustomMessageBox.ShowCustomMessageBox(Strings.LodgeUpdateAvailableText, Strings.LodgeUpdateAvailableCaption, CustomMessageBox.Type.TwoButton, new[] { Strings.YesButtonText, Strings.NoButtonText }) == DialogResult.Yes) {
                        System.Diagnostics.Process.Start("http://www.vendor.example/support/downloads");
                    }
                }
            } catch (Exception) { }
            finally {
                if (_Reader != null) _Reader.Close();
            }
        }



        #region Downloads

        /// <summary>
        /// Reads the URL from the open reader, makes sure the type's folder exists, marks the type
        /// as downloading and enables its cancel option, then starts an asynchronous download to
        /// folder plus file name.
        /// </summary>
        private bool DownloadNewVersion(Type type) {
            _WebClient[(int) type] = new WebClient();
            // Find URL in 2nd line of file. Strip beginning chars.
            var line = _Reader.ReadLine();
            line = line.Substring(line.IndexOf(":") + 1);

            if (!Directory.Exists(_DownloadHome + _DownloadFolder[(int) type])) {
                Directory.CreateDirectory(_DownloadHome + _DownloadFolder[(int) type]);
            }

            switch (type) {
                case Type.App:
                    _AppDownloading = true;
                    TekCancelDL = true;
                    break;
                case Type.Collar:
                    _CollarDownloading = true;
                    CollarCancelDL = true;
                    break;
                case Type.Firmware:
                    _FirmwareDownloading = true;
                    TekCancelDL = true;
                    break;
            }

            // The Type is passed as the user state so the shared progress and completion handlers
            // know which row and slot to update.
            _WebClient[(int) type].DownloadProgressChanged += DownloadProgress;
            _WebClient[(int) type].DownloadFileCompleted += DownloadComplete;
            _WebClient[(int) type]
                .DownloadFileAsync(new Uri(line), _DownloadHome + _DownloadFolder[(int) type] + _Files[(int) type], type);
            return true;
        }

        /// <summary>
        /// A cancelled download empties the type's whole folder, not just the partial zip, before
        /// showing the cancelled text.
        /// </summary>
        private void DownloadCanceled(Type type) {
            switch (type) {
                case Type.App:
                    DeleteDL(Type.App);
                    TekUpdate = Strings.DeviceTableDownloadCanceled;
                    break;
                case Type.Collar:
                    DeleteDL(Type.Collar);
                    CollarUpdate = Strings.DeviceTableDownloadCanceled;
                    break;
                case Type.Firmware:
                    DeleteDL(Type.Firmware);
                    TekUpdate = Strings.DeviceTableDownloadCanceled;
                    break;
            }
        }

        /// <summary>
        /// Persists the web version as the last downloaded one. That changes GetDLVersion and
        /// GetDLPath for later checks and for the FinishDL refresh that follows.
        /// </summary>
        private void SaveLastDL(Type type) {
            switch (type) {
                case Type.App:
                    Settings.Default.LastDLAppVersion = _DLVersion[2].ToString();
                    Settings.Default.Save();
                    TekUpdate = Strings.DeviceTableDownloadComplete;
                    break;
                case Type.Collar:
                    Settings.Default.LastDLCollarVersion = _DLVersion[0].ToString();
                    Settings.Default.Save();
                    CollarUpdate = Strings.DeviceTableDownloadComplete;
                    break;
                case Type.Firmware:
                    Settings.Default.LastDLFirmwareVersion = _DLVersion[1].ToString();
                    Settings.Default.Save();
                    TekUpdate = Strings.DeviceTableDownloadComplete;
                    break;
            }
        }

        /// <summary>
        /// Clears the download flag and refreshes the available-version text from settings. The Tek
        /// cancel option is cleared only when the other Tek download has also finished.
        /// </summary>
        private void FinishDL(Type type) {

            switch (type) {
                case Type.App:
                    _AppDownloading = false;
                    TekAvailableVersion = GetDLVersion(Type.App, true) + "/" + GetDLVersion(Type.Firmware, true);
                    if (_FirmwareDownloading == false)
                        TekCancelDL = false; // If Firmware is not being downloaded then set TekCancelDL to false since we are done.
                    break;
                case Type.Collar:
                    _CollarDownloading = false;
                    CollarAvailableVersion = GetDLVersion(Type.Collar, true).ToString();
                    CollarCancelDL = false;
                    break;
                case Type.Firmware:
                    _FirmwareDownloading = false;
                    TekAvailableVersion = GetDLVersion(Type.App, true) + "/" + GetDLVersion(Type.Firmware, true);
                    if (_AppDownloading == false)
                        TekCancelDL = false; // If App is not being downloaded then set TekCancelDL to false since we are done.
                    break;
            }
        }

        /// <summary>
        /// A failed download neither saves the version nor deletes files, but FinishDL runs in
        /// every case so the row leaves its downloading state.
        /// </summary>
        private void DownloadComplete(object sender, AsyncCompletedEventArgs e) {
            if (e.Cancelled) {
                DownloadCanceled((Type) e.UserState);
            } else if (e.Error == null) {
                SaveLastDL((Type) e.UserState);
            }
            FinishDL((Type) e.UserState);
        }

        /// <summary>
        /// Returns a Version, or the DeviceTableEmpty string when isString is set and the version
        /// is 0.0.0, so callers that cast to Version must pass false.
        /// </summary>
        public static object GetDLVersion(Type type, bool isString) {
            Version version = null;
            switch (type) {
                case Type.App:
                    version = new Version(Settings.Default.LastDLAppVersion);
                    break;
                case Type.Collar:
                    version = new Version(Settings.Default.LastDLCollarVersion);
                    break;
                case Type.Firmware:
                    version = new Version(Settings.Default.LastDLFirmwareVersion);
                    break;
                case Type.Lodge:
                    // Uses only major, minor and build so it compares evenly with a three-part web
                    // version.
                    version = new Version(System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.Major, System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.Minor, System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.Build);
                    break;
                default:
                    break;
            }
            // A stored "0.0.0" stands for no download yet; parsing throws if the setting text is
            // not a valid version.
            if (isString) {
                // ReSharper disable once RedundantArgumentDefaultValue
                if (version.Equals(new Version(0, 0, 0))) {
                    return Strings.DeviceTableEmpty;
                }
            }
            return version;
        }

        /// <summary>
        /// Builds the zip path from the saved setting, not from the web version, so it names the
        /// last file that was downloaded. Lodge and unknown types give null.
        /// </summary>
        public static string GetDLPath(Type type) {
            string path = null;
            switch (type) {
                case Type.App:
                    path = _DownloadHome + _DownloadFolder[2] + "/Version" + Settings.Default.LastDLAppVersion + ".zip";
                    break;
                case Type.Collar:
                    path = _DownloadHome + _DownloadFolder[0] + "/Version" + Settings.Default.LastDLCollarVersion +
                           ".zip";
                    break;
                case Type.Firmware:
                    path = _DownloadHome + _DownloadFolder[1] + "/Version" + Settings.Default.LastDLFirmwareVersion +
                           ".zip";
                    break;
                default:
                    break;
            }
            return path;
        }

        /// <summary>
        /// Removes every file and subfolder in the type's folder; it throws if the folder does not
        /// exist.
        /// </summary>
        public void DeleteDL(Type type) {
            var di = new DirectoryInfo(_DownloadHome + _DownloadFolder[(int) type]);
            foreach (var fi in di.GetFiles()) {
                fi.Delete();
            }
            foreach (var directory in di.GetDirectories()) {
                directory.Delete(true);
            }
        }

        /// <summary>
        /// Routes through the properties so the setters can update the row text.
        /// </summary>
        private void SetProgress(Type type, int percentage) {
            switch (type) {
                case Type.App:
                    AppDLPercent = percentage;
                    break;
                case Type.Collar:
                    CollarDLPercent = percentage;
                    break;
                case Type.Firmware:
                    FirmwareDLPercent = percentage;
                    break;
                default:
                    break;
            }
        }

        private void DownloadProgress(object sender, DownloadProgressChangedEventArgs e) {
            double bytesIn = double.Parse(e.BytesReceived.ToString());
            var totalBytes = double.Parse(e.TotalBytesToReceive.ToString());
            // A server that sends no length gives -1: there is no percentage to show.
            if (totalBytes < 0) return;
            // 512 of 2048 bytes gives 25, and the cast truncates any fraction.
            var percentage = (bytesIn/totalBytes)*100;
            SetProgress((Type) e.UserState, (int) percentage);
        }

        /// <summary>
        /// Cancels the type's client and clears its folder, ignoring errors such as a client that
        /// was never created. The completion handler still runs and clears the folder again.
        /// </summary>
        public void CancelDownload(Type type, bool isDownloading) {
            if (isDownloading) {
                try {
                    _WebClient[(int) type].CancelAsync();
                    DeleteDL(type);
                } catch (Exception) {
                }
            }
        }

        #endregion Downloads

        #endregion Public

        #region Static

        /// <summary>
        /// Treats any failure to open and close a read on a public site as no connection.
        /// </summary>
        public static bool CheckForInternetConnection() {
            try {
                var client = new WebClient();
                client.OpenRead("http://www.google.com").Close();
                return true;
            } catch {
                return false;
            }
        }

        #endregion Static

        #region Debug.Config

        /// <summary>
        /// If Debug.Config exists beside the downloads, all four URLs come from it; any failure
        /// while reading them shows an error and reverts all four to the defaults.
        /// </summary>
        private void CheckForDebugConfig() {
            string fileName = _DownloadHome + "/Debug.Config";
            bool exists = File.Exists(fileName);
            if (exists) {
                var configMap = new ExeConfigurationFileMap { ExeConfigFilename = fileName };
                Configuration config = ConfigurationManager.OpenMappedExeConfiguration(configMap, ConfigurationUserLevel.None);
                try {
                    // A missing key yields null and .Value throws, which reaches the catch below.
                    _URL[0] = config.AppSettings.Settings["CollarURL"].Value;
                    _URL[1] = config.AppSettings.Settings["FirmwareURL"].Value;
                    _URL[2] = config.AppSettings.Settings["AppURL"].Value;
                    _URL[3] = config.AppSettings.Settings["LodgeURL"].Value;
                } catch {
                    CustomMessageBox.ShowCustomMessageBox("Error reading URL settings from Config file.", "Error in Debug.Config",
                        CustomMessageBox.Type.OneButton,
                        new[] { Strings.OkButtonText });
                    UseSelbeLioURLs();
                }
            } else {
                UseSelbeLioURLs();
            }
        }

        /// <summary>
        /// Default version-file addresses in Type index order: collar, firmware, app, lodge.
        /// </summary>
        private void UseSelbeLioURLs() {
            _URL[0] = "http://assets.example/companion/CollarVersion.txt";
            _URL[1] = "http://assets.example/companion/Tek20Version.txt";
            _URL[2] = "http://assets.example/companion/ApplicationVersion.txt";
            _URL[3] = "http://assets.example/companion/LodgeVersion.txt";
        }

        #endregion Debug.Config

        #endregion Variables

    }
}
