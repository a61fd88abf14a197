using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;

using AldeFen.Common.Devices.Usb.Interfaces;

namespace AldeFen.Common.Devices.Usb.Windows
{
	/// <summary>
	/// A USB unit reached over TCP, at a path of the form "TCP://host:port", carrying the same HID
	/// reports as Device.
	///
	/// Framing: every frame in either direction is a 2-byte little-endian length followed by that
	/// many bytes. The unit's first frame on a new connection is its hello: vendor ID, product ID,
	/// version number, input report length and output report length, each a little-endian ushort.
	/// After that, each frame from the host is one output report (report ID first, exactly the
	/// output report length) and each frame from the unit is one input report (report ID first,
	/// exactly the input report length). Closing the connection is the unit's removal.
	///
	/// DevicesPresent lists the paths in the environment variable ALDEFEN_SOCKET_DEVICES,
	/// separated by ';', that answer with a hello.
	/// </summary>
	public class SocketUSB : IDevice, IDisposable
	{
		public const string DevicesVariable = "ALDEFEN_SOCKET_DEVICES";

		private object _DeviceLock = new object();
		private TcpClient _Client;
		private NetworkStream _Stream;
		private Thread _Reader;
		private volatile BlockingCollection<byte[]> _InputReports;
		private bool _EnableInputReports;

		private string _Host;
		private int _Port;

		/// <summary>
		/// Connects once to read the unit's hello, as Device reads the HID attributes.
		/// </summary>
		public SocketUSB(string devicePath)
		{
			this.DevicePath = devicePath;
			Uri uri = new Uri(devicePath);
			_Host = uri.Host;
			_Port = uri.Port;

			try
			{
				using (TcpClient client = Connect())
				{
					this.IsValid = true;
				}
			}
			catch (Exception)
			{
				this.IsValid = false;
			}
		}

		public ushort VendorID { get; private set; }

		public ushort ProductID { get; private set; }

		public ushort VersionNumber { get; private set; }

		public string DevicePath { get; private set; }

		public uint OutputReportLength { get; private set; }
		private uint InputReportLength { get; set; }

		private bool IsValid { get; set; }

		public bool EnableInputReports
		{
			get { return _EnableInputReports; }
			set
			{
				lock (_DeviceLock)
				{
					// As in Device: queued reports are dropped unless input stays enabled.
					if ((value == false) || (_EnableInputReports == false))
					{
						if (IsOpen)
						{
							byte[] foo;
							while (_InputReports.TryTake(out foo)) { }
						}
					}
					_EnableInputReports = value;
				}
			}
		}

		public bool IsOpen
		{
			get
			{
				lock (_DeviceLock)
				{
					return (_Client != null);
				}
			}
		}

		public void Open()
		{
			lock (_DeviceLock)
			{
				if (this.IsOpen)
					throw new IOException("Device is already open.");

				TcpClient client = Connect();
				_Client = client;
				_Stream = client.GetStream();
				_InputReports = new BlockingCollection<byte[]>();
				_EnableInputReports = false;
				NetworkStream stream = _Stream;
				_Reader = new Thread(() => ReadSocketStream(client, stream));
				_Reader.IsBackground = true;
				_Reader.Start();
			}
		}

		public void Close()
		{
			lock (_DeviceLock)
			{
				if (_Client != null)
				{
					_Client.Close();
					_Client = null;
					_Stream = null;
					_InputReports = null;
				}
			}
			if (_Reader != null && _Reader != Thread.CurrentThread)
			{
				_Reader.Join();
				_Reader = null;
			}
		}

		public byte[] ReadInputReport(int millisecondsTimeout)
		{
			if (!this.IsOpen)
				throw new IOException("Device has been closed.");

			byte[] inputReport = null;
			BlockingCollection<byte[]> blockinginputreports = _InputReports;
			if (blockinginputreports != null)
				blockinginputreports.TryTake(out inputReport, millisecondsTimeout);

			return inputReport;
		}

		public void WriteOutputReport(byte[] report, int millisecondsTimeout)
		{
			if (report.Length != OutputReportLength)
				throw new IOException("HID report is wrong length");

			lock (_DeviceLock)
			{
				if (!this.IsOpen)
					throw new IOException("Device is closed");

				_Stream.WriteTimeout = millisecondsTimeout;
				WriteFrame(_Stream, report);
			}
		}

		public void InitUsb() { }
		public void CloseUsb() { }

		public void Dispose()
		{
			Close();
		}

		public static List<SocketUSB> DevicesPresent()
		{
			List<SocketUSB> presentDevices = new List<SocketUSB>();
			string paths = Environment.GetEnvironmentVariable(DevicesVariable);
			if (string.IsNullOrEmpty(paths))
				return presentDevices;

			foreach (string path in paths.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
			{
				SocketUSB device = new SocketUSB(path.Trim());
				if (device.IsValid)
					presentDevices.Add(device);
			}
			return presentDevices;
		}

		/// <summary>
		/// Connects and reads the hello; throws when the unit is not there or says nothing.
		/// </summary>
		private TcpClient Connect()
		{
			TcpClient client = new TcpClient();
			try
			{
				client.Connect(_Host, _Port);
				client.NoDelay = true;
				NetworkStream stream = client.GetStream();
				stream.ReadTimeout = 2000;
				byte[] hello = ReadFrame(stream);
				if (hello == null || hello.Length < 10)
					throw new IOException("No hello from " + DevicePath);
				stream.ReadTimeout = Timeout.Infinite;

				VendorID = BitConverter.ToUInt16(hello, 0);
				ProductID = BitConverter.ToUInt16(hello, 2);
				VersionNumber = BitConverter.ToUInt16(hello, 4);
				InputReportLength = BitConverter.ToUInt16(hello, 6);
				OutputReportLength = BitConverter.ToUInt16(hello, 8);
				return client;
			}
			catch
			{
				client.Close();
				throw;
			}
		}

		/// <summary>
		/// Queues the unit's input reports while input is enabled; the unit closing the connection
		/// closes the device, as a removal closes a Device.
		/// </summary>
		private void ReadSocketStream(TcpClient client, NetworkStream stream)
		{
			Thread.CurrentThread.Name = "ReadSocketStream";
			try
			{
				byte[] report;
				while ((report = ReadFrame(stream)) != null)
				{
					BlockingCollection<byte[]> reports = _InputReports;
					if (EnableInputReports && reports != null && report.Length == InputReportLength)
						reports.Add(report);
				}
			}
			catch (Exception)
			{
			}

			lock (_DeviceLock)
			{
				if (_Client == client)
				{
					_Client.Close();
					_Client = null;
					_Stream = null;
					_InputReports = null;
				}
			}
		}

		/// <summary>
		/// The unit's side of the hello: its IDs, version number and report lengths.
		/// </summary>
		public static void WriteHello(Stream stream, ushort vendorID, ushort productID, ushort versionNumber, ushort inputReportLength, ushort outputReportLength)
		{
			byte[] hello = new byte[10];
			ushort[] fields = { vendorID, productID, versionNumber, inputReportLength, outputReportLength };
			for (int i = 0; i < fields.Length; i++)
				BitConverter.GetBytes(fields[i]).CopyTo(hello, i * 2);
			WriteFrame(stream, hello);
		}

		public static void WriteFrame(Stream stream, byte[] data)
		{
			byte[] frame = new byte[data.Length + 2];
			frame[0] = (byte)(data.Length & 0xFF);
			frame[1] = (byte)(data.Length >> 8);
			Array.Copy(data, 0, frame, 2, data.Length);
			stream.Write(frame, 0, frame.Length);
		}

		/// <summary>
		/// One frame, or null when the connection has ended.
		/// </summary>
		public static byte[] ReadFrame(Stream stream)
		{
			byte[] header = ReadExactly(stream, 2);
			if (header == null)
				return null;
			return ReadExactly(stream, header[0] + (header[1] << 8));
		}

		private static byte[] ReadExactly(Stream stream, int count)
		{
			byte[] buffer = new byte[count];
			int offset = 0;
			while (offset < count)
			{
				int read = stream.Read(buffer, offset, count - offset);
				if (read <= 0)
					return null;
				offset += read;
			}
			return buffer;
		}
	}
}
