using System;

namespace CollarComms
{
    /// <summary>
    /// The link to a collar in its HID boot loader: the IDevice (a HID device or a SocketUSB unit)
    /// with vendor ID 0x2328 and product ID 0x03F3, held through a GCHandle so that the struct
    /// stays unmanaged.
    ///
    /// Collar boot-loader commands: each is one output report, report ID 0 then the command byte
    /// and its fields (little-endian); the collar answers each with one input report, report ID 0,
    /// the command byte, a status byte (0 for success) and the reply's fields.
    /// - QUERY (0x01): reply major and minor firmware version (one byte each), then the memory
    ///   layout as 32-bit values: program start and end, EEPROM start and end, configuration start
    ///   and end, then the erase block size and the write block size as 16-bit values. Addresses
    ///   are those of the firmware's Intel HEX file; each end is exclusive.
    /// - ERASE (0x02) address(4): erases the erase block at address to 0xFF.
    /// - PROGRAM (0x03) address(4) length(1) data: writes up to a write block of data.
    /// - READ (0x04) address(4): reply the write block of data at address.
    /// - RESET (0x05): the collar acknowledges, then leaves the boot loader and starts the firmware.
    /// </summary>
    public struct Comm
    {
        public enum ErrorCode
        {
            OK,
            EC_FAILED_IO,
            EC_FAILED_IPC,
            EC_FAILED_IPC_NEVER_REPLIED,
            EC_FAILED_IO_TIMEOUT
        }

        public const ushort VendorID = 0x2328;
        public const ushort ProductID = 0x03F3;

        public const byte CMD_QUERY = 0x01;
        public const byte CMD_ERASE = 0x02;
        public const byte CMD_PROGRAM = 0x03;
        public const byte CMD_READ = 0x04;
        public const byte CMD_RESET = 0x05;

        public const int DefaultTimeout = 2000;

        public IntPtr Device;
        public int Connected;
        public int TimeoutMs;
    }

    /// <summary>
    /// The connected collar's version and memory layout, from QUERY.
    /// </summary>
    public struct Device
    {
        public int Major;
        public int Minor;
        public uint ProgramStart;
        public uint ProgramEnd;
        public uint EepromStart;
        public uint EepromEnd;
        public uint ConfigStart;
        public uint ConfigEnd;
        public uint EraseBlock;
        public uint WriteBlock;
    }

    /// <summary>
    /// A memory image from address 0 to Size: the firmware read from a HEX file, or what was read
    /// back from the collar. Bytes no record gave are 0xFF.
    /// </summary>
    public unsafe struct DeviceData
    {
        public byte* Memory;
        public uint Size;
    }
}
