/*
 * Holds single-byte boot loader command and response codes; the byte base type makes every value
 * one byte wide, so each can be cast directly into a byte message.
 */
namespace AldeFen.Common.Devices.Usb.Interfaces.MsgCodes
{
    /// <summary>
    /// Message codes for boot loader commands.
    /// </summary>
    public enum BootLoaderMessageCode : byte
    {
        BOOT_CMD_PING = 0xCA,
        BOOT_CMD_EDEFFLASH = 0xED,
        BOOT_CMD_EALLFLASH = 0xEA,
        BOOT_CMD_PFLASH = 0xFF,
        BOOT_CMD_BFLASH = 0xFB,
        BOOT_CMD_WRITE = 0x11,
        BOOT_CMD_EOF = 0xEF,
        /// <summary>
        /// These codes are ASCII characters cast to byte, so 'R' becomes 0x52.
        /// </summary>
        BOOT_CMD_RESTART = (byte)'R',
        BOOT_CMD_SHUTDOWN = (byte)'S',
        BOOT_CMD_IMEI = (byte)'Q',
        BOOT_CMD_PRODUCT_NAME = (byte)'U',
        BOOT_CMD_FIRMWARE_VERSION = (byte)'Z',
        BOOT_CMD_BOOTLOADER_VERSION = (byte)'[',
        BOOT_CMD_TASK_ERROR = 0xE0,
        BOOT_CMD_TASK_COMPLETE = 0xC0,
        BOOT_CMD_BLOCK_ERASED = 0xEB,
        BOOT_CMD_BLOCK_COUNT = 0xBC,
        BOOT_CMD_READFLASH = 0x75,
    }
}
