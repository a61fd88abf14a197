/*
 * Declares the Windows interop used to find HID devices, read their attributes and capabilities,
 * do overlapped reads and writes on their handles, and receive device arrival and removal
 * messages. The SetupAPI calls enumerate device interfaces by class GUID, and the hid.dll calls
 * query an opened handle. The overlapped ReadFile, WriteFile and GetOverlappedResult wrappers take
 * pinned GCHandles. RegisterForUsbEvents and UnregisterForUsbEvents pair per window handle through
 * a shared, locked dictionary.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

using Microsoft.Win32.SafeHandles;

namespace AldeFen.Common.Devices.Usb.Windows
{
	/// <summary>
	/// Win32 declarations (setupapi, hid, kernel32, user32) used by Device, DeviceChangedEventSource
	/// and the program's device watchers.
	/// </summary>
	public static class Win32
	{
		#region GUIDs
		/// <summary>
		/// Well-known device interface class GUID for HID. These are plain static fields rather
		/// than readonly because the SetupDi calls take the GUID by ref.
		/// </summary>
		public static Guid GUID_DEVINTERFACE_HID = new Guid("4D1E55B2-F16F-11CF-88CB-001111000030");
		public static Guid GUID_DEVINTERFACE_USB_DEVICE = new Guid("A5DCBF10-6530-11D2-901F-00C04FB951ED");
		#endregion

		#region constants and enums
		public static class HWND
		{
			/// <summary>
			/// Passed as a parent handle, it creates a message-only window, which can still receive
			/// WM_DEVICECHANGE.
			/// </summary>
			public const int HWND_MESSAGE = -3;
		}

		public static class WindowsMessage
		{
			public const int WM_DEVICECHANGE = 0x0219;
		}

		/// <summary>
		/// The first two values arrive as WM_DEVICECHANGE's wParam; the third goes in
		/// dbcc_devicetype.
		/// </summary>
		public enum DBT : int
		{
			DBT_DEVICEARRIVAL = 0x8000,
			DBT_DEVICEREMOVECOMPLETE = 0x8004,
			DBT_DEVTYP_DEVICEINTERFACE = 0x00000005,
		}

		public enum BOOL : int
		{
			FALSE = 0,
			TRUE = 1,
		}

		public enum NTSTATUS : uint
		{
			/// <summary>
			/// HidP_GetCaps returns this status on success; any other value means the caps were not
			/// filled.
			/// </summary>
			HIDP_STATUS_SUCCESS = 0x00110000,
		}

		[Flags]
		public enum DIGCF : uint
		{
			/// <summary>
			/// PRESENT limits the set to attached devices, and DEVICEINTERFACE makes the GUID an
			/// interface class rather than a setup class.
			/// </summary>
			DIGCF_PRESENT = 0x00000002,
			DIGCF_DEVICEINTERFACE = 0x00000010,
		}

		[Flags]
		public enum FileAccess : uint
		{
			GENERIC_READ = 0x80000000,
			GENERIC_WRITE = 0x40000000,
		}

		[Flags]
		public enum FileShare : uint
		{
			FILE_SHARE_READ = 0x00000001,
			FILE_SHARE_WRITE = 0x00000002,
		}

		public enum CreationDisposition : uint
		{
			OPEN_EXISTING = 3,
		}

		[Flags]
		public enum FileAttributes : uint
		{
			FILE_ATTRIBUTE_NORMAL = 0x00000080,
			/// <summary>
			/// Needed for the overlapped ReadFile and WriteFile wrappers below.
			/// </summary>
			FILE_FLAG_OVERLAPPED = 0x40000000,
		}

		private const int DEVICE_NOTIFY_WINDOW_HANDLE = 0x00000000;
		#endregion

		#region structs
		/// <summary>
		/// HidD_GetAttributes expects Size to hold the struct's size before the call.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct HIDD_ATTRIBUTES
		{
			public uint Size;
			public ushort VendorID;
			public ushort ProductID;
			public ushort VersionNumber;
		}

		/// <summary>
		/// The 17 reserved words keep the native layout. Input and output report byte lengths
		/// include the report ID byte.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct HIDP_CAPS
		{
			public ushort Usage;
			public ushort UsagePage;
			public ushort InputReportByteLength;
			public ushort OutputReportByteLength;
			public ushort FeatureReportByteLength;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
			public ushort[] Reserved;
			public ushort NumberLinkCollectionNodes;
			public ushort NumberInputButtonCaps;
			public ushort NumberInputValueCaps;
			public ushort NumberInputDataIndices;
			public ushort NumberOutputButtonCaps;
			public ushort NumberOutputValueCaps;
			public ushort NumberOutputDataIndices;
			public ushort NumberFeatureButtonCaps;
			public ushort NumberFeatureValueCaps;
			public ushort NumberFeatureDataIndices;
		}

		/// <summary>
		/// cbSize must be set to the marshalled size, which differs between 32-bit and 64-bit
		/// processes because of the pointer-sized Reserved field.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct SP_DEVICE_INTERFACE_DATA
		{
			public uint cbSize;
			public Guid InterfaceClassGuid;
			public uint Flags;
			public IntPtr Reserved;
		}

		/// <summary>
		/// The path is marshalled inline as up to 256 UTF-16 characters including the terminator.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct SP_DEVICE_INTERFACE_DETAIL_DATA
		{
			public uint cbSize;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
			public string DevicePath;
		}

		/// <summary>
		/// Used as the registration filter; dbcc_size covers the inline 255-character name.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct DEV_BROADCAST_DEVICEINTERFACE
		{
			public int dbcc_size;
			public int dbcc_devicetype;
			public int dbcc_reserved;
			public Guid dbcc_classguid;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 255)]
			public string dbcc_name;
		}
		#endregion

		#region setupapi
		/// <summary>
		/// The returned device info set must be freed with SetupDiDestroyDeviceInfoList.
		/// </summary>
		[DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern IntPtr SetupDiGetClassDevs(ref Guid classGuid, string enumerator, IntPtr hwndParent, DIGCF flags);

		/// <summary>
		/// Called with memberIndex rising from 0 until it returns false.
		/// </summary>
		[DllImport("setupapi.dll", SetLastError = true)]
		public static extern bool SetupDiEnumDeviceInterfaces(IntPtr deviceInfoSet, IntPtr deviceInfoData, ref Guid interfaceClassGuid,
			uint memberIndex, ref SP_DEVICE_INTERFACE_DATA deviceInterfaceData);

		/// <summary>
		/// requiredSize and deviceInfoData are IntPtr so callers can pass IntPtr.Zero.
		/// </summary>
		[DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern bool SetupDiGetDeviceInterfaceDetail(IntPtr deviceInfoSet, ref SP_DEVICE_INTERFACE_DATA deviceInterfaceData,
			ref SP_DEVICE_INTERFACE_DETAIL_DATA deviceInterfaceDetailData, uint deviceInterfaceDetailDataSize, IntPtr requiredSize, IntPtr deviceInfoData);

		[DllImport("setupapi.dll", SetLastError = true)]
		public static extern bool SetupDiDestroyDeviceInfoList(IntPtr deviceInfoSet);
		#endregion

		#region hid
		[DllImport("hid.dll", SetLastError = true)]
		public static extern bool HidD_GetAttributes(SafeFileHandle hidDeviceObject, ref HIDD_ATTRIBUTES attributes);

		[DllImport("hid.dll", SetLastError = true)]
		public static extern bool HidD_GetPreparsedData(IntPtr hidDeviceObject, out IntPtr preparsedData);

		[DllImport("hid.dll", SetLastError = true)]
		public static extern bool HidD_FreePreparsedData(ref IntPtr preparsedData);

		/// <summary>
		/// The result is checked against HIDP_STATUS_SUCCESS.
		/// </summary>
		[DllImport("hid.dll", SetLastError = true)]
		public static extern NTSTATUS HidP_GetCaps(IntPtr preparsedData, out HIDP_CAPS capabilities);
		#endregion

		#region kernel32
		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern SafeFileHandle CreateFile(string fileName, FileAccess desiredAccess, FileShare shareMode, IntPtr securityAttributes,
			CreationDisposition creationDisposition, FileAttributes flagsAndAttributes, IntPtr templateFile);

		[DllImport("kernel32.dll", EntryPoint = "ReadFile", SetLastError = true)]
		private static extern bool ReadFile(SafeFileHandle file, IntPtr buffer, uint numberOfBytesToRead, IntPtr numberOfBytesRead, IntPtr overlapped);

		[DllImport("kernel32.dll", EntryPoint = "WriteFile", SetLastError = true)]
		private static extern bool WriteFile(SafeFileHandle file, IntPtr buffer, uint numberOfBytesToWrite, IntPtr numberOfBytesWritten, IntPtr overlapped);

		[DllImport("kernel32.dll", EntryPoint = "GetOverlappedResult", SetLastError = true)]
		private static extern bool GetOverlappedResult(SafeFileHandle file, IntPtr overlapped, out uint numberOfBytesTransferred, int wait);

		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern bool CancelIo(IntPtr file);

		/// <summary>
		/// Overlapped read into a pinned buffer, with a pinned NativeOverlapped.
		/// </summary>
		public static bool ReadFile(SafeFileHandle file, ref GCHandle buffer, uint length, ref GCHandle overlapped)
		{
			// Queued I/O returns false with ERROR_IO_PENDING. The buffer and overlapped handles
			// must stay pinned until GetOverlappedResult reports completion, because Windows
			// writes to them after this call returns.
			return ReadFile(file, buffer.AddrOfPinnedObject(), length, IntPtr.Zero, overlapped.AddrOfPinnedObject());
		}

		/// <summary>
		/// Overlapped write from a pinned buffer, with a pinned NativeOverlapped.
		/// </summary>
		public static bool WriteFile(SafeFileHandle file, ref GCHandle buffer, uint length, ref GCHandle overlapped)
		{
			// The same pinning rule holds for the write buffer.
			return WriteFile(file, buffer.AddrOfPinnedObject(), length, IntPtr.Zero, overlapped.AddrOfPinnedObject());
		}

		public static bool GetOverlappedResult(SafeFileHandle file, ref GCHandle overlapped, out uint numberOfBytesTransferred, ushort wait)
		{
			// A nonzero wait blocks until the operation finishes; zero only polls.
			return GetOverlappedResult(file, overlapped.AddrOfPinnedObject(), out numberOfBytesTransferred, wait);
		}
		#endregion

		#region user32
		[DllImport("user32.dll", SetLastError = true)]
		private static extern IntPtr RegisterDeviceNotification(IntPtr recipient, IntPtr notificationFilter, int flags);

		[DllImport("user32.dll", SetLastError = true)]
		private static extern bool UnregisterDeviceNotification(IntPtr handle);

		/// <summary>
		/// One notification handle per window, kept for UnregisterForUsbEvents.
		/// </summary>
		private static readonly System.Collections.Generic.Dictionary<IntPtr, IntPtr> _Notifications =
			new System.Collections.Generic.Dictionary<IntPtr, IntPtr>();

		/// <summary>
		/// Asks Windows to send WM_DEVICECHANGE for arrivals and removals of deviceClass interfaces
		/// to the window.
		/// </summary>
		public static void RegisterForUsbEvents(IntPtr windowHandle, Guid deviceClass)
		{
			DEV_BROADCAST_DEVICEINTERFACE filter = new DEV_BROADCAST_DEVICEINTERFACE();
			// The size includes the inline name field, so the native side reads the whole struct.
			filter.dbcc_size = Marshal.SizeOf(filter);
			filter.dbcc_devicetype = (int)DBT.DBT_DEVTYP_DEVICEINTERFACE;
			filter.dbcc_classguid = deviceClass;
			IntPtr buffer = Marshal.AllocHGlobal(filter.dbcc_size);
			try
			{
				Marshal.StructureToPtr(filter, buffer, false);
				IntPtr notification = RegisterDeviceNotification(windowHandle, buffer, DEVICE_NOTIFY_WINDOW_HANDLE);
				lock (_Notifications)
				{
					// A second registration for the same window replaces the stored handle.
					_Notifications[windowHandle] = notification;
				}
			}
			finally
			{
				// Runs on exceptions too, so the marshalled filter is never kept past this method.
				Marshal.FreeHGlobal(buffer);
			}
		}

		public static void UnregisterForUsbEvents(IntPtr windowHandle)
		{
			IntPtr notification;
			lock (_Notifications)
			{
				// A window that was never registered returns without any native call.
				if (!_Notifications.TryGetValue(windowHandle, out notification))
					return;
				_Notifications.Remove(windowHandle);
			}
			// The entry is removed before the native call, so a second call for the same window
			// does nothing.
			UnregisterDeviceNotification(notification);
		}
		#endregion
	}
}
