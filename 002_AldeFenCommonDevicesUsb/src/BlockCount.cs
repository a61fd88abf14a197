/*
 * Holds a total block count and an unprotected block count as public fields.
 */
namespace AldeFen.Common.Devices.Usb
{
    public class BlockCount
    {
        public int totalBlocks;
        public int unprotectedBlocks;
    }
}
