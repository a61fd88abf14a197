/*
 * Follows plug and unplug notifications from an IDeviceChangedEvent source and keeps one current
 * IDevice plus an AldeFenBinary built for it. Table, version, firmware, restart and settings calls
 * are forwarded to that AldeFenBinary. Connect subscribes and adopts a device that is already
 * present; later DeviceAdded notifications take the first device the IConnectedDevices manager
 * lists. A locked connected flag and an AutoResetEvent, both set by the change handler, let
 * WriteFirmware wait for the device to return after flashing. RaiseEvents keeps the handler from
 * raising events or swapping devices during that write.
 */
using System.Threading;

namespace AldeFen.Common.Devices.Usb
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    using AldeFen.Common.Devices.Usb.Interfaces;
    using AldeFen.Common.Devices.Usb.Interfaces.MsgCodes;
    using log4net;

    /// <summary>
    /// Tracks one USB unit at a time: it follows plug and unplug events, raises DeviceConnected and
    /// DeviceDisconnected, and passes table, firmware and restart calls to the AldeFenBinary built
    /// for the current device.
    /// </summary>
    public class DeviceManager : IDeviceManager, IDisposable
    {
        /// <summary>
        /// Handler list behind DeviceConnected; the accessors swap it with CompareExchange, and the
        /// change handler reads it without a lock.
        /// </summary>
        private DeviceConnectedHandler deviceConnected;

        private DeviceDisconnectedHandler deviceDisconnected;

        /// <summary>
        /// When false, the change handler still records arrival or removal and signals the wait
        /// event, but returns before raising events, swapping devices or dropping the batch writer.
        /// </summary>
        private bool _raiseEvents = true;

        /// <summary>
        /// Current device: the first entry from the connected-devices manager at Connect or at the
        /// last handled DeviceAdded; null until then, and kept after removal.
        /// </summary>
        private IDevice _device;

        private IDeviceChangedEvent _deviceChangedEventClass;

        private IConnectedDevices _connectedDevicesMgr;

        /// <summary>
        /// True after the last DeviceAdded, false after the last DeviceRemoved; starts false and is
        /// read only through isConnected under _connectedLock.
        /// </summary>
        private bool _connected;

        private object _connectedLock = new object();

        /// <summary>
        /// Rebuilt whenever _device is replaced and null until a device is adopted, so the
        /// forwarding methods other than DiscardReadData fail if called before that.
        /// </summary>
        private AldeFenBinary _aldefenUsb;

        /// <summary>
        /// Built on first use and set back to null on a handled DeviceRemoved, so the next batch
        /// write builds one for whatever device is current then.
        /// </summary>
        private BatchWriter _batchWriter;
    
        private log4net.ILog _log = LogManager.GetLogger(typeof(DeviceManager));

        /// <summary>
        /// Set on each DeviceAdded, before the RaiseEvents check; WriteFirmware resets it and waits
        /// on it. As an AutoResetEvent it releases one waiter and then clears itself.
        /// </summary>
        AutoResetEvent _deviceStateChangeResetEvent = new AutoResetEvent(false);

        /// <summary>
        /// Takes ownership of the change source, since Dispose disposes it; nothing is subscribed
        /// until Connect.
        /// </summary>
        public DeviceManager(Platform platform, IDeviceChangedEvent deviceChangedEventCls,
            IConnectedDevices connectedDevMgr)
        {
            this._deviceChangedEventClass = deviceChangedEventCls;
            this._connectedDevicesMgr = connectedDevMgr;
        }

        /// <summary>
        /// Runs the same unsubscribe, dispose and close steps as Dispose when the object is
        /// collected.
        /// </summary>
        ~DeviceManager()
        {
            Dispose();
        }

        /// <summary>
        /// Thrown by ReadTable when the device returns no data, carrying the table name and version
        /// that were asked for.
        /// </summary>
        public class ReadTableException : Exception
        {
            public ReadTableException(string name, int version)
                : base("There was an error reading data from the device.")
            {
                TableName = name;
                TableVersion = version;
            }

            public string TableName { get; set; }

            public int TableVersion { get; set; }
        }

        public event DeviceConnectedHandler DeviceConnected
        {
            add
            {
                // Lock-free add: read the list, build a combined copy, and store it only if the
                // field still holds what was read. CompareExchange returns the field's current
                // value, and a mismatch means another thread changed it, so the loop retries on
                // that newer list; two threads adding at once both end up in it.
                DeviceConnectedHandler handler = deviceConnected;
                DeviceConnectedHandler comparand;
                do
                {
                    comparand = handler;
                    DeviceConnectedHandler value2 = (DeviceConnectedHandler)Delegate.Combine(comparand, value);
                    handler = Interlocked.CompareExchange<DeviceConnectedHandler>(ref this.deviceConnected, value2, comparand);
                }
                while (handler != comparand);
            }
            remove
            {
                // Same retry loop with Delegate.Remove; removing a handler that was never added
                // leaves the list unchanged.
                DeviceConnectedHandler handler = deviceConnected;
                DeviceConnectedHandler comparand;
                do
                {
                    comparand = handler;
                    DeviceConnectedHandler value2 = (DeviceConnectedHandler)Delegate.Remove(comparand, value);
                    handler = Interlocked.CompareExchange<DeviceConnectedHandler>(ref this.deviceConnected, value2, comparand);
                }
                while (handler != comparand);
            }
        }


        public event DeviceDisconnectedHandler DeviceDisconnected
        {
            add
            {
                // Same compare-and-swap pattern as DeviceConnected.
                DeviceDisconnectedHandler handler = deviceDisconnected;
                DeviceDisconnectedHandler comparand;
                do
                {
                    comparand = handler;
                    DeviceDisconnectedHandler value2 = (DeviceDisconnectedHandler)Delegate.Combine(comparand, value);
                    handler = Interlocked.CompareExchange<DeviceDisconnectedHandler>(ref this.deviceDisconnected, value2, comparand);
                }
                while (handler != comparand);
            }
            remove
            {
                DeviceDisconnectedHandler handler = deviceDisconnected;
                DeviceDisconnectedHandler comparand;
                do
                {
                    comparand = handler;
                    DeviceDisconnectedHandler value2 = (DeviceDisconnectedHandler)Delegate.Remove(comparand, value);
                    handler = Interlocked.CompareExchange<DeviceDisconnectedHandler>(ref this.deviceDisconnected, value2, comparand);
                }
                while (handler != comparand);
            }
        }

        /// <summary>
        /// Built lazily from the current AldeFenBinary and version info, so the first access can
        /// open the device after a 2 second pause or send it into the bootloader; the
        /// possibly-corrupt flag is discarded.
        /// </summary>
        BatchWriter BatchWriter
        {
            get
            {
                if (null == _batchWriter)
                {
                    bool useCorruptFirmware;
                    _batchWriter = new BatchWriter(_aldefenUsb, this.GetDeviceVersionInfo(out useCorruptFirmware));
                }
                return _batchWriter;
            }
        }

        public bool RaiseEvents
        {
            get { return _raiseEvents; }

            set
            {
                _raiseEvents = value;
            }
        }

        public IDeviceChangedEvent DeviceEventManager
        {
            get
            {
                return _deviceChangedEventClass;
            }
        }


        /// <summary>
        /// raiseConnectedDevice adopts a present device only when a DeviceConnected handler is
        /// attached, so attach handlers before calling Connect or a device already plugged in is
        /// not adopted until a DeviceAdded arrives.
        /// </summary>
        public void Connect()
        {
            //hook up the system device change event to this device 
            _deviceChangedEventClass.DeviceChange += this.Device_DeviceChange;
            raiseConnectedDevice();
        }

        #region Device File Change

        /// <summary>
        /// devicePath is only passed on to DeviceDisconnected; an added device is found by listing
        /// connected devices, not by its path. Any exception, including one from a subscriber or
        /// from building AldeFenBinary, is caught and dropped.
        /// </summary>
        private void Device_DeviceChange(string devicePath, DeviceChangeType type)
        {
            try
            {
                switch (type)
                {
                    case DeviceChangeType.DeviceAdded:

                        // Recorded and signalled before the RaiseEvents check so WriteFirmware,
                        // which turns events off, still sees the device come back.
                        lock (_connectedLock)
                        {
                            _connected = true;
                            _deviceStateChangeResetEvent.Set();
                        }

                        if (!_raiseEvents) return;

                        var currentDevices = this.ConnectedUsbDevices();
                        // An empty list leaves _device, _aldefenUsb and the event untouched.
                        if (currentDevices.Length > 0)
                        //this device
                        {
                            // Subscribers run before _device and _aldefenUsb are replaced, so
                            // calls made from inside the handler still use the previous device.
                            if (deviceConnected != null)
                                deviceConnected(currentDevices[0]);

                            _device = currentDevices[0];

                            _aldefenUsb = new AldeFenBinary(_device, _deviceChangedEventClass, _connectedDevicesMgr);
                        }

                        break;

                    case DeviceChangeType.DeviceRemoved:

                        // Only the flag and the batch writer change on removal; _device and
                        // _aldefenUsb keep pointing at the removed unit until the next handled
                        // arrival.
                        lock (_connectedLock)
                        {
                            _connected = false;
                        }

                        if (!_raiseEvents) return;

                        if (deviceDisconnected != null)
                            deviceDisconnected(devicePath);

                        _batchWriter = null;
                        break;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns true when it adopted the first listed device and raised DeviceConnected. Unlike
        /// the DeviceAdded path, the device and AldeFenBinary are replaced before the handler runs,
        /// so calls made from the handler already use the new device.
        /// </summary>
        private bool raiseConnectedDevice()
        {
            var usbDevices = ConnectedUsbDevices();
            if (usbDevices.Length > 0 && deviceConnected != null)
            {
                _device = usbDevices.First();
            
                _aldefenUsb = new AldeFenBinary(_device, this._deviceChangedEventClass, this._connectedDevicesMgr);
                this.deviceConnected(_device);
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Finds the ID by matching the enum name against Tables; First throws
        /// InvalidOperationException if no row matches, as for Unknown. The device's byte is
        /// returned as is except that null or 255 give null: an answer of 3 returns 3, an answer of
        /// 255 returns null.
        /// </summary>
        public int? GetTableVersion(inReachSE.TableNames tableName)
        {
            byte tableID = inReachSE.Tables.First(t => t.Name == tableName.ToString()).TableID;

            byte? result = _aldefenUsb.TableVersion(tableID);
            if (result!=null && result!=255 && result!= null)
            {
                return result;
            }
            return null;
        }

        /// <summary>
        /// Closes the current device if it is open; exceptions from the check or the close are
        /// dropped.
        /// </summary>
        private void disconnectAll()
        {
            try
            {
                if (_device != null && _device.IsOpen)
                {
                    _device.Close();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns version info from the running firmware when it answers; otherwise, if the
        /// bootloader can be entered, it sets possiblyCorruptFirmware and returns the reduced info
        /// read there. It throws when no device was adopted, when the device stays closed after a 2
        /// second pause and an open, or when the bootloader cannot be entered.
        /// </summary>
        public DeviceVersion GetDeviceVersionInfo(out bool possiblyCorruptFirmware)
        {
            possiblyCorruptFirmware = false;
            DeviceVersion dVer;
            if (_device == null)
                throw new Exception("No connected device");

            if (!_device.IsOpen)
            {
                Thread.Sleep(2000);
                _device.Open();
            }
            if (!_device.IsOpen)
            {
                throw new Exception("Device failed to open");
            }
            dVer = _aldefenUsb.GetDeviceVersion();
            if (dVer == null)
            {
                if (_aldefenUsb.EnterBootLoader())
                {
                    possiblyCorruptFirmware = true;
                    dVer = populateDevInfoFromBootloader();
                }
                else
                    throw new Exception("Failed to enter bootloader to read device info. Uncertain device state.");
            }

            return dVer;
        }

        /// <summary>
        /// Only serial number, firmware version and product name are set; every other DeviceVersion
        /// field keeps its default, null or zero.
        /// </summary>
        private DeviceVersion populateDevInfoFromBootloader()
        {
            var serialNumber = _aldefenUsb.GetSerialNumber();
            var firmwareVer = _aldefenUsb.GetDeviceFirmwareVersion();
            var productName = _aldefenUsb.GetDeviceProductName();

            var deviceVersionInfo = new DeviceVersion
            {
                serialNum = serialNumber, 
                firmwareVer = firmwareVer, 
                productName = productName
            };
            return deviceVersionInfo;
        }

        /// <summary>
        /// The rest of the class uses only index 0 of this array and treats an empty array as no
        /// device.
        /// </summary>
        public IDevice[] ConnectedUsbDevices()
        {
            return this._connectedDevicesMgr.GetConnectedDevices();
        }

        /// <summary>
        /// The first call builds the BatchWriter, which queries version info as described at the
        /// property.
        /// </summary>
        public void BatchWriteTable(inReachSE.TableInfo table, Queue<string> individualCommands)
        {
            this.BatchWriter.BatchWriteTable(table, individualCommands);
        }

        /// <summary>
        /// Needs a device to have been seen, since _aldefenUsb is only built on connect. It opens
        /// the device when it is closed.
        /// </summary>
        public string WriteTable(inReachSE.TableInfo table, string lines)
        {
            // Openness is checked on the AldeFenBinary but the open goes to its Device;
            // WriteTableBytes, ReadTable, WriteFirmware and Restart repeat this step.
            if (!this._aldefenUsb.IsOpen)
                this._aldefenUsb.Device.Open();

            var retVal = _aldefenUsb.WriteTable(table.TableID, table.Version, lines);
            return retVal;
        }

        public string WriteTableBytes(byte[] bytesWithEncodedTable)
        {
            if (!this._aldefenUsb.IsOpen)
                this._aldefenUsb.Device.Open();

            var retVal = _aldefenUsb.WriteTableBytes(bytesWithEncodedTable);
            return retVal;
        }

        public string ReadTable(inReachSE.TableInfo table)
        {
            if (!this._aldefenUsb.IsOpen)
                this._aldefenUsb.Device.Open();

            var csvData = _aldefenUsb.ReadTable(table.TableID, table.Version);

            // A null result is logged at debug level and turned into ReadTableException with the
            // table's name and version; an empty string is returned as data.
            if (csvData == null)
            {
                _log.Debug("Failed to read data from " + table.Name + " table version " + table.Version);
                throw new ReadTableException(table.Name, table.Version);
            }

            return csvData;
        }

        /// <summary>
        /// Reads the flag under the same lock the change handler writes it with.
        /// </summary>
        private bool isConnected()
        {
            bool connected;

            lock (_connectedLock)
            {
                connected = _connected;
            }
            return connected;
        }

        public bool WriteFirmware(byte[] firmware, bool inBootLoader,
            Action<int> setUISteps, Action eraseStepCallback, Action writeStepCallback)
        {
            // Turned off for the write so the change handler neither raises events nor replaces
            // _device and _aldefenUsb while the device drops and returns.
            RaiseEvents=false;
            var retval = false;
            try
            {
                retval = _aldefenUsb.WriteFirmware(firmware, inBootLoader, setUISteps, eraseStepCallback, writeStepCallback);
            }
            finally
            {
                // A write that fails or throws turns the events back on.
                if (!retval)
                    RaiseEvents = true;
            }

            if (!retval)
                return false;

            //give the device time to reset
            _log.Debug("Resetting ResetEvent...");
            // Clears any earlier arrival signal before the connection check, so WaitOne waits for
            // the next DeviceAdded and an arrival after the check still ends it. It gives up after
            // 7 seconds and goes on either way.
            _deviceStateChangeResetEvent.Reset();
            if (!isConnected())
            {
                _log.Debug("Device not connected, about to wait for Reset Event...");
                if (!_deviceStateChangeResetEvent.WaitOne(7000))
                    _log.Debug("ResetEvent timed out. ");


                _log.Debug("Done waiting for Reset Event");
            }

            // Reopens through the same AldeFenBinary and device as before the write, since with
            // events off no DeviceAdded replaced them.
            if (!_aldefenUsb.IsOpen)
                _aldefenUsb.Device.Open();

            // A device still closed here is only left unlogged; the method goes on to return true.
            if (_device.IsOpen)
                _log.Debug("Device connected again.");

            System.Threading.Thread.Sleep(1000);

            RaiseEvents=true;
            return true;
        }

        /// <summary>
        /// disconnect from all devices 
        /// </summary>
        public void Disconnect()
        {
            this.Dispose();
        }

        /// <summary>
        /// Unsubscribes before disposing the change source, so no further notifications reach this
        /// object, then closes the device; _device and _aldefenUsb are not cleared.
        /// </summary>
        public void Dispose()
        {
            // remove event listeners
            if (_deviceChangedEventClass != null)
            {
                _deviceChangedEventClass.DeviceChange -= this.Device_DeviceChange;
                _deviceChangedEventClass.Dispose();
            }

            disconnectAll();
        }

        public void Restart()
        {
            if (!_aldefenUsb.IsOpen)
                _aldefenUsb.Device.Open();

            // Restart is called whatever EnterBootLoader returns.
            _aldefenUsb.EnterBootLoader();
            _aldefenUsb.Restart();
            
        }

        /// <summary>
        /// The only forwarding method that checks for an adopted device; with none it does nothing.
        /// </summary>
        public void DiscardReadData()
        {
            if (_aldefenUsb != null)
            {
                _aldefenUsb.DiscardReadData();
            }
        }

        /// <summary>
        /// Unlike the other calls, this one neither checks for a device nor opens it.
        /// </summary>
        public void ApplyDefaultSettings()
        {
            _aldefenUsb.ApplyDefaultSettings();
        }

        #endregion
    }
}
