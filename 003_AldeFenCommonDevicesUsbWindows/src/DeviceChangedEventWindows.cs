using System;
using System.Threading;

using AldeFen.Common.Devices.Usb.Interfaces;

namespace AldeFen.Common.Devices.Usb.Windows
{
	public class DeviceChangedEventWindows : IDisposable, IDeviceChangedEvent
	{
		/// <summary>
		/// One shared event source and message thread for all instances, created when the first
		/// handler is added.
		/// </summary>
		private volatile static DeviceChangedEventSource _EventSource;
		private static object _EventSourceLock = new object();

		private Guid deviceClass;


		public DeviceChangedEventWindows()
		{
			this.deviceClass = Win32.GUID_DEVINTERFACE_HID;
		}


		public DeviceChangedEventWindows(Guid deviceClass)
		{
			this.deviceClass = deviceClass;
		}


		public bool RaiseEvents
		{
			// Throws while no handler is subscribed, because the shared source is null then.
			get { return _EventSource.RaiseEvents; }
			set { _EventSource.RaiseEvents = value; }
		}


		#region Events

		public event DeviceChangedHandler DeviceChange 
		{
			add
			{
				lock (_EventSourceLock)
				{
					if (_EventSource == null)
					{
						_EventSource = new DeviceChangedEventSource(deviceClass);
					}

					_EventSource.DeviceChange += value;
				}
			}
			remove
			{
				lock (_EventSourceLock)
				{
					if (_EventSource != null)
					{
						_EventSource.DeviceChange -= value;
					}
				}

				// determine whether to close the context and conserve resources
				ThreadPool.QueueUserWorkItem((func) =>
				{
					lock (_EventSourceLock)
					{
						// Checked again under the lock because a handler may have been added after
						// the remove.
						if (_EventSource != null && !_EventSource.HasAnyHandlers)
						{
							_EventSource.Dispose();
							_EventSource = null;
						}
					}
				});
			}
		}
		#endregion


		#region IDisposable members
		public void Dispose()
		{
			// This affects the shared source, so every other instance loses its notifications as
			// well. The source's own thread unregisters and destroys its window before the handle
			// is released, and the lock keeps a queued removal from disposing it as well.
			lock (_EventSourceLock)
			{
				if (_EventSource != null)
				{
					_EventSource.Dispose();
					_EventSource.ReleaseHandle();
					_EventSource = null;
				}
			}
		}
		#endregion
	}
}
