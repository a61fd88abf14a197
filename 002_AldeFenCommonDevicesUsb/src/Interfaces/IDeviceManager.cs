using System;
using System.Collections.Generic;

namespace AldeFen.Common.Devices.Usb.Interfaces
{
    public interface IDeviceManager
    {
        /// <summary>
        /// Event indicating when a USB device has been connected.
        /// </summary>
        event DeviceConnectedHandler DeviceConnected;

        /// <summary>
        /// Event indicating when a USB device has been disconnected.
        /// </summary>
        event DeviceDisconnectedHandler DeviceDisconnected;

        /// <summary>
        /// Call this method after your event handlers have been bound to start device processing.
        /// </summary>
        void Connect();

        /// <summary>
        /// Call this method prior to shutting down so the USB device can be properly disposed.
        /// </summary>
        void Disconnect();

        /// <summary>
        /// Restart DeviceManager without killing threads.
        /// </summary>
        /// <remarks>When testing, the test will often exit before the thread closes it's connection.
        /// If we restart every test then our thread will exit cleanly.</remarks>
        void Restart();

        /// <summary>
        /// Access to device event manager used to register DeviceChanged events.
        /// </summary>
        IDeviceChangedEvent DeviceEventManager { get; }

        /// <summary>
        /// List the currently connected USB devices.
        /// </summary>
        IDevice[] ConnectedUsbDevices();

        // Used to get version
        DeviceVersion GetDeviceVersionInfo(out bool possiblyCorruptFirmware);

        /// <summary>
        /// Used to write multiple commands to device queue as a batch so that it does not appear in shared queue
        /// that there are a few queue items that are done, then a few more added to the queue. 
        /// Instead, this method locks before calling WriteTable and then unlocks after the last message has
        /// been placed in the queue.
        /// </summary>
        /// <param name="table">The TableInfo Object of the table we're writing</param>
        /// <param name="individualCommands">Queue of lines of the data we need to write.</param>
        void BatchWriteTable(MsgCodes.inReachSE.TableInfo table, Queue<string> individualCommands);

        /// <summary>
        /// Used to write a given table to the device.
        /// </summary>
        /// <param name="table"></param>
        /// <param name="lines"></param>
        string WriteTable(MsgCodes.inReachSE.TableInfo table, string lines);

        /// <summary>
        /// Takes bytes that already hold an encoded table, unlike WriteTable, which takes the table
        /// info and its lines as text.
        /// </summary>
        string WriteTableBytes(byte[] bytesWithEncodedTable);

        /// <summary>
        /// Returns the table contents as a string, the same form WriteTable accepts.
        /// </summary>
        string ReadTable(MsgCodes.inReachSE.TableInfo table);

        /// <summary>
        /// inBootLoader says whether the device is already in boot loader mode. setUISteps receives
        /// a step count for the UI, and the erase and write callbacks report progress in each
        /// phase. The result says whether the flash succeeded.
        /// </summary>
        bool WriteFirmware(byte[] firmware, bool inBootLoader, Action<int> setUISteps, Action eraseStepCallback, Action writeStepCallback);

        /// <summary>
        /// Mirrors RaiseEvents on IDeviceChangedEvent, which controls whether device change notices
        /// are raised.
        /// </summary>
        bool RaiseEvents { get; set; }

        /// <summary>
        /// Returns a nullable int, so callers must handle the case where no version comes back.
        /// </summary>
        int? GetTableVersion(MsgCodes.inReachSE.TableNames tableName);

        /// <summary>
        /// Clears pending read data, so a later read only sees responses to requests made after
        /// this call.
        /// </summary>
        void DiscardReadData();

        void ApplyDefaultSettings();
    }
}
