namespace AldeFen.Common.Devices.Usb
{
    /// <summary>
    /// Enum representing the platform our DLL is running on.
    /// </summary>
    public enum Platform
    {
       /// <summary>
       /// UNKNOWN is the first member, so a default-initialised Platform value reads as UNKNOWN.
       /// </summary>
       UNKNOWN, WINDOWS, OSX 
    }
}
