using System.Collections.Generic;
using System.Linq;
using System.Threading;
using AldeFen.Common.Devices.Usb.Interfaces;

namespace AldeFenExample
{
    /// <summary>
    /// The host's part of device notifications, done by DeviceChangedEventWindows on Windows
    /// (which Mono cannot run): raises DeviceAdded when a unit appears in the connected devices
    /// and DeviceRemoved when it leaves them, checking every 100 ms.
    /// </summary>
    public class UnitWatcher : IDeviceChangedEvent
    {
        private readonly IConnectedDevices _devices;
        private readonly Timer _timer;
        private HashSet<string> _present;

        public UnitWatcher(IConnectedDevices devices)
        {
            _devices = devices;
            _present = Paths();
            RaiseEvents = true;
            _timer = new Timer(Poll, null, 100, Timeout.Infinite);
        }

        public event DeviceChangedHandler DeviceChange;

        public bool RaiseEvents { get; set; }

        private HashSet<string> Paths()
        {
            return new HashSet<string>(_devices.GetConnectedDevices().Select(d => d.DevicePath));
        }

        private void Poll(object state)
        {
            var now = Paths();
            var handler = DeviceChange;
            if (handler != null && RaiseEvents)
            {
                foreach (var path in _present.Except(now)) handler(path, DeviceChangeType.DeviceRemoved);
                foreach (var path in now.Except(_present)) handler(path, DeviceChangeType.DeviceAdded);
            }
            _present = now;
            _timer.Change(100, Timeout.Infinite);
        }

        public void Dispose()
        {
            _timer.Dispose();
        }
    }
}
