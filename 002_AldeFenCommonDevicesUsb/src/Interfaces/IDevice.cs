using System;

namespace AldeFen.Common.Devices.Usb.Interfaces
{
    /// <summary>
    /// The IDevice interface exposes all the properties and methods of a USB device that the DLL understands.
    /// Note that consumers should never access these methods/properties directly - all access to the device
    /// should go through the DeviceManager class in order to maintain proper queuing/buffer handling and
    /// prevent multiple threads from trying to access the device at the same time.
    /// </summary>
    public interface IDevice : IDisposable
    {
        /// <summary>
        /// Open and Close pair with IsOpen. Per the note above, callers go through DeviceManager
        /// rather than calling these directly.
        /// </summary>
        void Close();

        /// <summary>
        /// Path of the USB device
        /// </summary>
        string DevicePath { get; }

        /// <summary>
        /// Says whether input reports are enabled. ReadInputReport below returns input reports as
        /// byte arrays.
        /// </summary>
        bool EnableInputReports { get; set; }

        bool IsOpen { get; }

        void Open();

        uint OutputReportLength { get; }

        /// <summary>
        /// Product ID of the USB device
        /// </summary>
        ushort ProductID { get; }

        /// <summary>
        /// Timeout is in milliseconds. Callers get the raw report bytes and must parse them
        /// themselves.
        /// </summary>
        byte[] ReadInputReport(int millisecondsTimeout);

        /// <summary>
        /// Vendor ID of the USB device
        /// </summary>
        ushort VendorID { get; }

        ushort VersionNumber { get; }

        /// <summary>
        /// Timeout is in milliseconds. OutputReportLength gives the size of an output report.
        /// </summary>
        void WriteOutputReport(byte[] report, int millisecondsTimeout);

        /// <summary>
        /// USB setup and teardown are separate members from Open and Close.
        /// </summary>
        void InitUsb();
        void CloseUsb();
    }
}
