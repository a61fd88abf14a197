using System.Linq;

using AldeFen.Common.Devices.Usb.Interfaces;
using AldeFen.Common.Devices.Usb.Interfaces.MsgCodes;

namespace AldeFen.Common.Devices.Usb.Windows
{
	public class ConnectedDevices : IConnectedDevices
	{
		#region IConnectedDevices Members

		public IDevice[] GetConnectedDevices()
		{
			// Merges local HID units with socket-backed ones and keeps only the one vendor and
			// product pair; Union also drops entries that compare equal.
			return
				Device.DevicesPresent()
					.Cast<IDevice>()
					.Union(SocketUSB.DevicesPresent().Cast<IDevice>())
					.Where(x => x.VendorID == DeviceInfoConstants.AldeFenVendorID && x.ProductID == DeviceInfoConstants.InReach2ProductID)
					.ToArray();
		}

		#endregion
	}
}
