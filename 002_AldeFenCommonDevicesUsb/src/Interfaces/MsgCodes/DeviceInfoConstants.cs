/*
 * Holds a USB vendor ID and a product ID as unsigned 16-bit constants.
 */
namespace AldeFen.Common.Devices.Usb.Interfaces.MsgCodes
{
    public class DeviceInfoConstants
    {
        //Vendor Id 
        public const ushort AldeFenVendorID = 0x1163;

        //inReach SE ProductID 
        public const ushort InReach2ProductID = 0x0300;    
    }
}
