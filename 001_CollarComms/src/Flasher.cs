/*
 * Holds native communication, device-data, hex-data, device and logger objects as raw pointers,
 * and relays status text and progress values to delegates that subscribers attach. Connect
 * prepares the comm object, checks it, and then hands off to GetQuery to fill in the device info.
 * IoWithDeviceStart and IoWithDeviceComplete report operations through the status delegate, and
 * the second one adds a suffix chosen by the error code. Dispose releases every native pointer
 * through ReleaseNative, which sets each one to null so that a later call frees nothing.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;

namespace CollarComms
{
    public partial class Flasher : IDisposable
    {
        /// <summary>
        /// Holds the combined multicast delegate. The add and remove accessors swap in a new
        /// combined value while holding a lock on this instance, because Synchronized on an
        /// instance method locks the object.
        /// </summary>
        private StatusMessageHandler m_statusMessageHandler;
        private ProgressHandler m_progressHandler;
        private System.Resources.ResourceManager m_resMan;
        private string m_filename;
        /// <summary>
        /// Each native pointer below is freed and set to null only in ReleaseNative.
        /// </summary>
        private unsafe boost.log.v2_mt_nt5.sources.ay* m_logger;
        private unsafe Comm* m_comm;
        private unsafe DeviceData* m_deviceData;
        private unsafe DeviceData* m_hexData;
        private unsafe Device* m_device;
        private Boolean writeFlash;
        private Boolean writeEeprom;
        private Boolean writeConfig;
        private Boolean eraseDuringWrite;

        private void Destroy()
        {
            ReleaseNative();
        }

        /// <summary>
        /// Releases in a fixed order: device first, then hex data and device data (each cleared
        /// with avb before delete), then comm, and the logger last. Only the pointers other than
        /// m_device are null-checked. Each is set to null once freed, so a second release frees
        /// nothing.
        /// </summary>
        private unsafe void ReleaseNative()
        {
            Module1.delete(m_device);
            m_device = null;
            DeviceData* m = m_deviceData;
            DeviceData* p = m_hexData;
            if (p != null)
            {
                Module1.avb(p);
                Module1.delete(p);
                m_hexData = null;
            }
            boost.log.v2_mt_nt5.sources.ay* a;
            Comm* obj = m_comm;
            if (m != null) {
                Module1.avb(m);
                Module1.delete(m);
                m_deviceData = null;
            }
            if (obj != null) {
                Module1.arr(obj);
                Module1.delete(obj);
                m_comm = null;
            }
            a = m_logger;
            if (a != null) {
                Module1.aft((boost.log.v2_mt_nt5.sources.ds*) a);
                Module1.delete((void*) a); 
                m_logger = null;
            }
        }      

        /// <summary>
        /// arw always runs on m_comm, and arx's result decides whether ary and GetQuery run. On the
        /// false path, dev_info gets its default value because an out parameter must be assigned
        /// before the method returns.
        /// </summary>
        public unsafe Boolean Connect(out DeviceInfo dev_info)
        {
            Module1.arw(m_comm);
            if (!Module1.arx(m_comm))
            {
                dev_info = default(DeviceInfo);
                return false;
            }
            Module1.ary(m_comm);
            return GetQuery(out dev_info);
        }

        public event StatusMessageHandler OnStatusMessage
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                this.m_statusMessageHandler = (StatusMessageHandler)Delegate.Combine(this.m_statusMessageHandler, value);
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                this.m_statusMessageHandler = (StatusMessageHandler)Delegate.Remove(this.m_statusMessageHandler, value);
            }
        }

        [SpecialName]
        protected void raise_OnStatusMessage(string value0)
        {
            // The handler is copied into a local before the null check, so a remove on another
            // thread that sets the field to null between the check and the call cannot cause a
            // null invocation.
            StatusMessageHandler statusMessageHandler = this.m_statusMessageHandler;
            if (statusMessageHandler != null)
            {
                statusMessageHandler(value0);
            }
        }


        /// <summary>
        /// Does the same thing as raise_OnProgress but is public, so outside code can push a
        /// progress value to subscribers.
        /// </summary>
        public void SetProgress(int progress)
        {
            ProgressHandler progressHandler = this.m_progressHandler;
            if (progressHandler != null)
            {
                progressHandler(progress);
            }
        }

        public event ProgressHandler OnProgress
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                this.m_progressHandler = (ProgressHandler)Delegate.Combine(this.m_progressHandler, value);
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                this.m_progressHandler = (ProgressHandler)Delegate.Remove(this.m_progressHandler, value);
            }
        }

        [SpecialName]
        protected void raise_OnProgress(int value0)
        {
            ProgressHandler progressHandler = this.m_progressHandler;
            if (progressHandler != null)
            {
                progressHandler(value0);
            }
        }

        /// <summary>
        /// The message reaches subscribers unchanged, with no suffix added and no trailing newline,
        /// unlike in IoWithDeviceComplete.
        /// </summary>
        private void IoWithDeviceStart(string msg)
        {
            StatusMessageHandler statusMessageHandler = this.m_statusMessageHandler;
            if (statusMessageHandler != null)
            {
                statusMessageHandler(msg);
            }
        }

        private void IoWithDeviceComplete(string msg, Comm.ErrorCode result, double time)
        {
            // There is no default case, so any other code leaves msg unchanged and without a
            // newline. time is used only for the timeout case.
            switch (result)
            {
                case Comm.ErrorCode.OK:
                    msg += " complete\n";
                    break;
                case Comm.ErrorCode.EC_FAILED_IO:
                    msg += " Failed. Device not connected.\n";
                    break;
                case Comm.ErrorCode.EC_FAILED_IPC:
                    msg += " Failed.\n";
                    break;
                case Comm.ErrorCode.EC_FAILED_IPC_NEVER_REPLIED:
                    msg += " Failed. Unable to communicate with device.\n";
                    break;
                case Comm.ErrorCode.EC_FAILED_IO_TIMEOUT:
                    // For example, "Writing" with a time of 2.5 becomes "Writing Timed out waiting
                    // for device (2.5s)\n". The double is formatted with the current culture, so
                    // some locales show "2,5".
                    msg = msg + " Timed out waiting for device (" + time + "s)\n";
                    break;
            }
            StatusMessageHandler statusMessageHandler = this.m_statusMessageHandler;
            if (statusMessageHandler != null)
            {
                statusMessageHandler(msg);
            }
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose(bool disposing)
        {
            // Both branches call ReleaseNative, so the disposing flag does not change what gets
            // freed.
            if (disposing)
            {
                ReleaseNative();
                return;
            }
            ReleaseNative();
        }

        public void Dispose()
        {
            Dispose(true);
            // Runs after the native release so that the garbage collector does not also call a
            // finalizer for an object that has already been cleaned up.
            GC.SuppressFinalize(this);
        }
    }
}
