/*
 * Declares the callback signatures for device connect, change, disconnect and error notifications,
 * and an interface whose DeviceChange event reports a device path with an added-or-removed type.
 */
using System;

namespace AldeFen.Common.Devices.Usb.Interfaces
{
    public enum DeviceChangeType { DeviceAdded, DeviceRemoved };

    public delegate void DeviceConnectedHandler(IDevice device);
    public delegate void DeviceChangedHandler(string devicePath, DeviceChangeType type);
    public delegate void DeviceDisconnectedHandler(string devicePath);
    public delegate void DeviceManagerError(Exception ex);
    
    public interface IDeviceChangedEvent
    {
        event DeviceChangedHandler DeviceChange;

        bool RaiseEvents { get; set; }

        void Dispose();
    }
}
