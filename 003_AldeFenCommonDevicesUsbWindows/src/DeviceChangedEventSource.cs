using System;
using System.Threading;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using AldeFen.Common.Devices.Usb.Interfaces;

namespace AldeFen.Common.Devices.Usb.Windows
{
	#region DeviceChangedEventSource class

	// may not be created on a GUI thread, so it gets its own thread and message loop
	internal class DeviceChangedEventSource : NativeWindow, IDisposable
	{
		#region members
		private Thread _MessageThread;
		private ApplicationContext _Context = new ApplicationContext();
		private bool _raiseEvents = true;
		#endregion

		#region event definition
		private event DeviceChangedHandler _DeviceChange;
		private object _eventLock = new object();

		public bool RaiseEvents { get { return _raiseEvents; } set { _raiseEvents = value; } }

		public event DeviceChangedHandler DeviceChange
		{
			add { lock (_eventLock) { _DeviceChange += value; } }
			remove { lock (_eventLock) { _DeviceChange -= value; } }
		}

		public bool HasAnyHandlers { get { return _DeviceChange != null; } }
		#endregion

		public DeviceChangedEventSource()
		{
			// The notification window is created on its own background thread with its own message
			// loop, so the caller needs no GUI thread.
			_MessageThread = new Thread(() => MonitorUSBevents(Win32.GUID_DEVINTERFACE_HID));
			_MessageThread.IsBackground = true;
			_MessageThread.Start();
		}

		public DeviceChangedEventSource(Guid deviceClass)
		{
			_MessageThread = new Thread(() => MonitorUSBevents(deviceClass));
			_MessageThread.IsBackground = true;
			_MessageThread.Start();
		}

		private void MonitorUSBevents(Guid deviceClass)
		{
			Thread.CurrentThread.Name = "MonitorUSBevents";

			// this is a message-only window because parent is -3
			CreateParams cp = new CreateParams();
			// A message-only window gets no broadcasts but still gets the WM_DEVICECHANGE messages
			// it registered for.
			cp.Parent = new IntPtr(Win32.HWND.HWND_MESSAGE);
			CreateHandle(cp);

			// register for windows messages
			Win32.RegisterForUsbEvents(base.Handle, deviceClass);

			// handle windows messages
			Application.Run(_Context);

			// done handling messages, unregister
			Win32.UnregisterForUsbEvents(base.Handle);

			// clean up Window handle
			DestroyHandle();
		}

		public void Dispose()
		{
			// ExitThread is called again until the thread ends, so the exit still goes through if
			// the loop wasn't running yet.
			do
			{
				// exit the message loop and end the thread
				_Context.ExitThread();
			} while (!_MessageThread.Join(1));
			// dispose that context
			_Context.Dispose();
		}

		protected override void WndProc(ref System.Windows.Forms.Message m)
		{
			// check for USB device event
			if ((m.Msg == Win32.WindowsMessage.WM_DEVICECHANGE) &&
				(Marshal.ReadInt32(m.LParam, 4) == (int)Win32.DBT.DBT_DEVTYP_DEVICEINTERFACE) &&
				(_DeviceChange != null) && RaiseEvents)
			{
				// get device path out of lparam
				Win32.DEV_BROADCAST_DEVICEINTERFACE deviceInterface = (Win32.DEV_BROADCAST_DEVICEINTERFACE)
					Marshal.PtrToStructure(m.LParam, typeof(Win32.DEV_BROADCAST_DEVICEINTERFACE));

				// Holding the lock here keeps add or remove from changing the handler list while
				// it runs.
				lock (_eventLock)
				{
					// raise the event with the updated info
					switch ((Int32)m.WParam)
					{
						case (int)Win32.DBT.DBT_DEVICEARRIVAL:
							_DeviceChange(deviceInterface.dbcc_name, DeviceChangeType.DeviceAdded);
							break;

						case (int)Win32.DBT.DBT_DEVICEREMOVECOMPLETE:
							_DeviceChange(deviceInterface.dbcc_name, DeviceChangeType.DeviceRemoved);
							break;
					}
				}
			}

			// pass all messages back to the original WndProc
			base.WndProc(ref m);
		}
	}
	#endregion
}
