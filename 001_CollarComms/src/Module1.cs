using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using AldeFen.Common.Devices.Usb.Interfaces;
using AldeFen.Common.Devices.Usb.Windows;

namespace CollarComms
{
    /// <summary>
    /// The module functions of the native library that Flasher calls.
    /// </summary>
    internal static unsafe class Module1
    {
        /// <summary>
        /// Zeroed unmanaged memory for one T, freed by delete.
        /// </summary>
        public static T* alloc<T>() where T : unmanaged
        {
            T* p = (T*)Marshal.AllocHGlobal(sizeof(T));
            *p = default(T);
            return p;
        }

        public static void delete(void* p)
        {
            if (p != null)
                Marshal.FreeHGlobal((IntPtr)p);
        }

        /// <summary>
        /// Before a connect attempt: drops any earlier link.
        /// </summary>
        public static void arw(Comm* comm)
        {
            arr(comm);
            comm->TimeoutMs = Comm.DefaultTimeout;
        }

        /// <summary>
        /// The connect attempt: opens the first collar present that answers QUERY.
        /// </summary>
        public static bool arx(Comm* comm)
        {
            var present = AldeFen.Common.Devices.Usb.Windows.Device.DevicesPresent().Cast<IDevice>().Concat(SocketUSB.DevicesPresent())
                .Where(d => d.VendorID == Comm.VendorID && d.ProductID == Comm.ProductID);
            foreach (IDevice device in present)
            {
                try
                {
                    device.Open();
                    device.EnableInputReports = true;
                    comm->Device = GCHandle.ToIntPtr(GCHandle.Alloc(device));
                    comm->Connected = 1;
                    byte[] reply;
                    if (transact(comm, new byte[] { Comm.CMD_QUERY }, out reply) == Comm.ErrorCode.OK)
                        return true;
                }
                catch (IOException)
                {
                }
                arr(comm);
            }
            return false;
        }

        /// <summary>
        /// After a successful attempt: drops any reports left from it.
        /// </summary>
        public static void ary(Comm* comm)
        {
            IDevice device = device_of(comm);
            device.EnableInputReports = false;
            device.EnableInputReports = true;
        }

        /// <summary>
        /// Closes the link.
        /// </summary>
        public static void arr(Comm* comm)
        {
            if (comm->Device != IntPtr.Zero)
            {
                GCHandle handle = GCHandle.FromIntPtr(comm->Device);
                ((IDevice)handle.Target).Close();
                handle.Free();
                comm->Device = IntPtr.Zero;
            }
            comm->Connected = 0;
        }

        /// <summary>
        /// Clears an image, freeing its memory.
        /// </summary>
        public static void avb(DeviceData* data)
        {
            delete(data->Memory);
            data->Memory = null;
            data->Size = 0;
        }

        /// <summary>
        /// Releases the logger.
        /// </summary>
        public static void aft(boost.log.v2_mt_nt5.sources.ds* logger)
        {
        }

        /// <summary>
        /// Makes the image at least size bytes long; new bytes are 0xFF.
        /// </summary>
        public static void grow(DeviceData* data, uint size)
        {
            if (size <= data->Size)
                return;
            byte* memory = (byte*)Marshal.AllocHGlobal((int)size);
            for (uint i = 0; i < size; i++)
                memory[i] = i < data->Size ? data->Memory[i] : (byte)0xFF;
            delete(data->Memory);
            data->Memory = memory;
            data->Size = size;
        }

        private static IDevice device_of(Comm* comm)
        {
            return (IDevice)GCHandle.FromIntPtr(comm->Device).Target;
        }

        /// <summary>
        /// Sends one command and waits for its reply (the bytes after the status).
        /// </summary>
        public static Comm.ErrorCode transact(Comm* comm, byte[] command, out byte[] reply)
        {
            reply = null;
            if (comm->Connected == 0)
                return Comm.ErrorCode.EC_FAILED_IO;
            IDevice device = device_of(comm);
            try
            {
                byte[] report = new byte[device.OutputReportLength];
                Array.Copy(command, 0, report, 1, command.Length);
                device.WriteOutputReport(report, comm->TimeoutMs);

                // Reports that answer something else do not end the wait; if only those came,
                // the collar never replied to this command.
                Comm.ErrorCode result = Comm.ErrorCode.EC_FAILED_IO_TIMEOUT;
                Stopwatch sw = Stopwatch.StartNew();
                while (sw.ElapsedMilliseconds < comm->TimeoutMs)
                {
                    byte[] input = device.ReadInputReport((int)(comm->TimeoutMs - sw.ElapsedMilliseconds));
                    if (input == null)
                        break;
                    if (input.Length < 3 || input[1] != command[0])
                    {
                        result = Comm.ErrorCode.EC_FAILED_IPC_NEVER_REPLIED;
                        continue;
                    }
                    if (input[2] != 0)
                        return Comm.ErrorCode.EC_FAILED_IPC;
                    reply = input.Skip(3).ToArray();
                    return Comm.ErrorCode.OK;
                }
                return result;
            }
            catch (IOException)
            {
                return Comm.ErrorCode.EC_FAILED_IO;
            }
        }
    }
}
