namespace AldeFen.Common.Devices.Usb.Interfaces
{
    /// <summary>
    /// Used to report the current state of the big Sync process, so we can update the UI and keep users informed.
    /// </summary>
    public enum DeviceSyncState
    {
        /// <summary>
        /// The default value of this enum is NotConnected, since it is the first member.
        /// </summary>
        NotConnected, DetermingUpdates, UpdateAvailable, SyncNeeded, InstallingFirmware, Syncing, Complete
    }
}
