using System;

namespace AldeFen.Common.Devices.Usb.Interfaces.MsgCodes
{
    /// <summary>
    /// Message Codes to be used in DelBin command packets.
    /// </summary>
    public enum DelBinMessages : ushort
    {
        /// <summary>
        /// These codes are 16-bit values. The FCxx block holds firmware, table, flash, reset and
        /// default-settings commands.
        /// </summary>
        DELBIN_VERSION = 0xA001,
        DELBIN_NAV_DATA_OUT = 0xA010,
        DELBIN_SAT_INFO_OUT = 0xA020,
        DELBIN_MAPPKG_COUNT_REQ = 0xC020,
        DELBIN_MAPPKG_COUNT_OUT = 0xC020,
        DELBIN_FVT = 0xFC00,			// Get Device Firmware Version and Build Info
        DELBIN_TABLE_VERSION = 0xFC01,	// Get table version
        DELBIN_READ_TABLE = 0xFC02,		// Read a particular table
        DELBIN_WRITE_TABLE = 0xFC03,	// Write a particular table
        DELBIN_RESET_DEVICE_FOR_FLASH = 0xFC04,	// Reset device so that it can used for firmware update
        DELBIN_READ_FLASH = 0xFC05,		// Used to read flash on device for verifying firmware update correctness	
        DELBIN_APPLY_DEFAULT_SETTINGS = 0xFC06, // Used to tell device to apply default settings
    }
}
