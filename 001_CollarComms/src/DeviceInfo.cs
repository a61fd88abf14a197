namespace CollarComms
{
    /// <summary>
    /// The collar's firmware version, as its boot loader reports it.
    /// </summary>
    public struct DeviceInfo
    {
        public int major_version;
        public int minor_version;
    }

    public delegate void StatusMessageHandler(string message);

    /// <summary>
    /// Progress of WriteDevice, 0 to 100.
    /// </summary>
    public delegate void ProgressHandler(int percent);
}
