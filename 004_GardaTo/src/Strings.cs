/*
 * Holds the program's user-facing texts as compile-time constants, grouped by screen: the main
 * update window, the device table, buttons, download prompts, the handheld and collar update
 * dialogs, and the licence.
 */
namespace GardaTo
{
    /// <summary>
    /// The texts the program shows.
    /// </summary>
    public static class Strings
    {
        /// <summary>
        /// These are const, so any other assembly that uses them compiles the values into itself
        /// and keeps the old text until it is rebuilt.
        /// </summary>
        public const string UpdateAppLabel = "SelbeLio™ Companion App";
        public const string UpdateAppDescription1 = "Connect your TEK 2.0 handheld or collar to this computer with its USB cable.";
        public const string UpdateAppDescription2 = "New software is downloaded when it is available; the table shows the installed and the available versions.";
        public const string UpdateAppDescription3 = "Press Update to install it, and do not disconnect the device until the update is complete.";

        public const string DeviceTableDeviceLabel = "Device";
        public const string DeviceTableCurrentVersionLabel = "Current Version";
        public const string DeviceTableAvailableVersionLabel = "Available Version";
        public const string DeviceTableUpdateLabel = "Updates";
        public const string DeviceTableTekLabel = "TEK 2.0 Handheld";
        public const string DeviceTableCollarLabel = "TEK 2.0 Collar(s)";
        public const string DeviceTableEmpty = "- -";
        public const string DeviceTableNoUpdateAvailable = "No New Updates";
        public const string DeviceTableDownloadComplete = "Download Complete";
        public const string DeviceTableDownloadCanceled = "Download Canceled";
        /// <summary>
        /// A composite format string with one placeholder, {0}. It must go through string.Format,
        /// or the braces are shown literally.
        /// </summary>
        public const string DownloadingPercent = "Downloading {0}";
        public const string UnknownVersion = "Unknown";

        public const string UpdateTekButtonLabel = "Update Handheld";
        public const string UpdateCollarsButtonLabel = "Update Collar(s)";
        public const string DoneButtonLabel = "Done";
        public const string OkButtonText = "OK";
        public const string YesButtonText = "Yes";
        public const string NoButtonText = "No";

        public const string NoInternetTitle = "No Internet Connection";
        public const string NoInternetText = "No internet connection was found. New updates cannot be downloaded until this computer is connected.";
        public const string LodgeUpdateAvailableCaption = "Update Available";
        public const string LodgeUpdateAvailableText = "A new version of the SelbeLio™ Companion App is available. Open the download page?";
        public const string CancelDownloadTitle = "Cancel Download";
        public const string CancelDownloadText = "A download is in progress. Cancel it?";
        /// <summary>
        /// These two texts are both button labels, so each names the action it takes rather than
        /// saying Yes or No.
        /// </summary>
        public const string CancelDownloadYesButton = "Cancel Download";
        public const string CancelDownloadNoButton = "Keep Downloading";

        public const string TekFirmwareUpdaterCaption = "TEK 2.0 Handheld Update";
        public const string TekUpdateAvailable = "An update is available for your TEK 2.0 handheld.";
        public const string TekHitConnectCaption = "Connecting...";
        public const string LoadingTekFirmware = "Preparing the update...";
        public const string WritingTekFirmware = "Copying the update to the handheld...";
        public const string WritingTekComplete = "Copy complete.";
        public const string LoadedTekFirmware = "The handheld will install the update when it is disconnected.";
        /// <summary>
        /// This has the same text as CollarInstallFailedCaption, but the two are separate
        /// constants, so either can change alone.
        /// </summary>
        public const string TekInstallFailedCaption = "Update Failed";
        public const string TekInstallFailedText = "The update could not be copied to the handheld.";

        public const string CollarUpdaterCaption = "TEK 2.0 Collar Update";
        public const string LoadingCollarFirmware = "Loading the collar firmware...";
        public const string LoadedCollarFirmware = "Collar firmware loaded.";
        public const string DoNotUnplugCollar = "Do not unplug the collar.";
        public const string FirmwareLoadFailure = "The collar firmware file could not be read.";
        public const string CollarInstallFailedCaption = "Update Failed";
        public const string CollarInstallFailedText = "The collar update did not complete.";

        /// <summary>
        /// LicenseForm uses these four texts for its title, text box and buttons.
        /// </summary>
        public const string LicenseTitle = "License Agreement";
        /// <summary>
        /// Changing this text does not ask again: LicenseForm only ever sets AgreedToLicense to
        /// true, and the saved value stays true.
        /// </summary>
        public const string LicenseText = "By using the SelbeLio™ Companion App you agree to use it only to update SelbeLio™ devices you own, and accept that it is provided as is, without warranty of any kind.";
        public const string AgreeButtonText = "Agree";
        public const string DeclineButtonText = "Decline";
    }
}
