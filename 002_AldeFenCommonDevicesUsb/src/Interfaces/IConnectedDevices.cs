/*
 * Defines one query that returns the connected devices as an array.
 */
namespace AldeFen.Common.Devices.Usb.Interfaces
{
    public interface IConnectedDevices
    {
        IDevice[] GetConnectedDevices();
    }
}
