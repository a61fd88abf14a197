/*
 * Carries a device's version details in public fields; DeviceManager fills it from the firmware
 * or, with only three fields set, from the bootloader.
 */
namespace AldeFen.Common.Devices.Usb
{
    public class DeviceVersion
    {
        public ulong gpsFwMemAddress;

        public string companyName;

        public string productName;    

        public string firmwareVer;

        public string gpsFirmware;        

        public string serialNum;

        public string extraInfo;

        /// <summary>
        /// Shows only product, firmware and serial; null fields appear as empty quotes.
        /// </summary>
        public override string ToString()
        {
            return string.Format("[ *Device Version* product: \"{0}\" firmware: \"{1}\", serial: \"{2}\" ]", productName, firmwareVer, serialNum);
        }
    }
}
