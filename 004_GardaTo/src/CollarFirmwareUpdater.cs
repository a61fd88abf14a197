/*
 * Watches USB arrivals and removals for a collar that appears either as a serial (CDC) device or
 * as an HID device, and drives a firmware write through a Flasher. A CDC arrival gets a "BOOTLOAD"
 * line on its serial port. An HID arrival is queried for its version, and the setters raise
 * CollarChanged so the form can show that version and enable install and file browsing.
 * ApplyUpdate opens a progress dialog on the UI thread and flashes on a background thread, reading
 * firmware from a browsed zip or the downloaded one. Worker threads touch the dialog only through
 * _UI.Invoke, and StartListening must run before any device event is seen.
 */
using CollarComms;
using AldeFen.Common.Devices.Usb.Interfaces;
using AldeFen.Common.Devices.Usb.Windows;
using Ionic.Zip;
using System;
using System.Linq;
using System.Management;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Windows.Forms;



namespace GardaTo
{
  public class CollarFirmwareUpdater
  {
    #region Members

    /// <summary>
    /// Matched as a substring of the device interface name to tell the two forms of the collar
    /// apart.
    /// </summary>
    public static readonly string _CollarCDCVidPid = @"VID_2328&PID_03F2";
    public static readonly string _CollarHIDVidPid = @"VID_2328&PID_03F3";

		/// <summary>
		/// Set by OnCollarConnected for the latest HID arrival and handed on by ApplyUpdate.
		/// </summary>
		private string 	_CollarName;				
		private ProgressDialog	_UpdaterForm;			
    private Form _UI;
    private String _CollarCurrentVersion;
    private Boolean _CollarInstall;
    private Boolean _CollarFileBrowse;
    /// <summary>
    /// Consumed once: reading FirmwareFile resets it to null, so the next update falls back to the
    /// downloaded archive.
    /// </summary>
    private String _FileBrowserFile;
	

    /// <summary>
    /// Raised on background device threads, so handlers that touch controls must marshal to the UI
    /// thread themselves.
    /// </summary>
    public event CollarDelegate CollarChanged;
    

    #endregion

    #region Enums

		public enum UpdateType
		{
			CDC, HID
		}

    public enum CollarRefreshType
    {
      CollarCurrent,
      CollarInstall,
      CollarFileBrowse
    }

    #endregion

    #region Delegates

    /// <summary>
    /// update carries a string for CollarCurrent and a Boolean for the other two types.
    /// </summary>
    public delegate void CollarDelegate(CollarRefreshType type, Object update);

    #endregion

    #region Constructors
    
    public CollarFirmwareUpdater(Form ui)
    {
      _UI = ui;
    }

    #endregion

    #region Properties

    private AldeFen.Common.Devices.Usb.Interfaces.IDeviceChangedEvent _DeviceChanged = new DeviceChangedEventWindows(Win32.GUID_DEVINTERFACE_USB_DEVICE);

    /// <summary>
    /// Each read opens a zip and extracts only its first entry. An empty archive makes
    /// FirstOrDefault return null, so Extract throws, and LoadFirmware catches that.
    /// </summary>
    private StreamReader FirmwareFile
    {
      get
      {
        ZipFile zip;
        if (_FileBrowserFile == null)
        {
          zip = ZipFile.Read(VersionCheck.GetDLPath(VersionCheck.Type.Collar));
        }
        else
        {
          zip = ZipFile.Read(_FileBrowserFile);
          _FileBrowserFile = null;
        }
        // The entry is read into memory so the archive can be closed before the firmware loads.
        using (zip)
        {
          var firmware = new MemoryStream();
          zip.FirstOrDefault().Extract(firmware);
          firmware.Position = 0;
          return new StreamReader(firmware);
        }
      }
    }

    public string FileBrowserFile
    {
      get { return _FileBrowserFile; }
      set { _FileBrowserFile = value; }
    }

    /// <summary>
    /// Each assignment raises CollarChanged, even when the value is unchanged.
    /// </summary>
    public string CollarCurrentVersion
    {
      set
      {
        _CollarCurrentVersion = value;
        if (CollarChanged != null)
        {
          CollarChanged(CollarRefreshType.CollarCurrent, _CollarCurrentVersion);
        }
      }
    }
    
    public Boolean CollarInstall
    {
      set
      {
        _CollarInstall = value;
        if (CollarChanged != null)
        {
          CollarChanged(CollarRefreshType.CollarInstall, _CollarInstall);
        }
      }
    }

    public Boolean CollarFileBrowse
    {
      set
      {
        _CollarFileBrowse = value;
        if (CollarChanged != null)
        {
          CollarChanged(CollarRefreshType.CollarFileBrowse, _CollarFileBrowse);
        }
      }
    }
    #endregion

    #region Public methods

    public void StartListening()
    {
      // Each event runs on its own background thread, so WMI queries and flasher connects do not
      // run inside the notification callback. Each call adds one more handler.
      _DeviceChanged.DeviceChange += new AldeFen.Common.Devices.Usb.Interfaces.DeviceChangedHandler((name, devType) =>
      {
        Thread thread = new Thread(() => OnCollarConnected(name, devType));
        thread.IsBackground = true;
        thread.Start();
      });
    }

		public void ApplyUpdate()
		{

      // Invoke waits, so the dialog exists before the worker starts. BeginInvoke is used for the
      // modal ShowDialog because it would block until the dialog closes.
      _UI.Invoke(new System.Action(() =>
      {
        _UpdaterForm = new ProgressDialog(GardaTo.Strings.CollarUpdaterCaption, GardaTo.Strings.DoneButtonLabel);
        _UpdaterForm.StartPosition = FormStartPosition.CenterParent;
        _UpdaterForm.Locked = false;
      }));

      _UI.BeginInvoke(new System.Action(() => _UpdaterForm.ShowDialog(_UI)));

      Thread thread = new Thread(() => HandleHIDCollar(_CollarName));
      thread.IsBackground = true;
      thread.Start();
      
		}

    #endregion

    #region Private methods

    public void HandleCDCCollar(string name)
    {
      // For an interface name like \\?\USB#VID_2328&PID_03F2#ABC123#{...}, parts[2] is the serial
      // ABC123. Backslashes and quotes are then escaped for a WQL string literal.
      string[] parts = name.Split('#');
      if (parts.Count() < 3)
      {
        return;
      }
      string serial = parts[2];
      string escapedSerial = serial.Replace(@"\", @"\\").Replace("'", @"\'");

      // The concatenated literal reads USB\\VID_2328&PID_03F2\\ABC123 in WQL, which matches the
      // PnPDeviceID USB\VID_2328&PID_03F2\ABC123.
      ManagementObjectCollection ports =
        new ManagementObjectSearcher("SELECT * FROM Win32_SerialPort WHERE PnPDeviceID='USB\\" + @"\" + "VID_2328&PID_03F2" + @"\\" + escapedSerial + "'").Get();
      foreach (ManagementObject port in ports)
      {
        SerialPort p = null;
        try
        {
          // Open or write failures are swallowed; the port is closed and the next match is tried.
          p = new SerialPort(port["DeviceID"].ToString());
          p.NewLine = "\r\n";
          p.Open();
          p.WriteLine("BOOTLOAD");
          p.Close();
        }
        catch(Exception)
        {
          if (p != null) p.Close();
        }
      }
      
    }


    public void HandleHIDCollar(string name)
    {
      Flasher flasher = new Flasher();
      DeviceInfo info;
      // If no device connects, the dialog stays as ApplyUpdate created it, unlocked and with no
      // messages.
      if (flasher.Connect(out info))
      {
        _UI.Invoke(new Action(() =>
        {
          _UpdaterForm.Locked = true;
          _UpdaterForm.ClearMessages();
        }));
        //If we are at the point that we can apply the update
        if (FlashFirmware(flasher))
        {
          // Reconnects after writing to read the version now on the collar.
          flasher.Connect(out info);
          CollarCurrentVersion = info.major_version + "." + info.minor_version;
          CollarInstall = IsVersionNew(info.major_version, info.minor_version);
        }
        else
        {
          _UI.Invoke(new Action(() =>
            {
              // A firmware file that could not be read has already closed the dialog and said so.
              if (!_UpdaterForm.Locked)
                return;
              _UpdaterForm.Locked = false;
              _UpdaterForm.Close();
              CustomMessageBox.ShowCustomMessageBox(GardaTo.Strings.CollarInstallFailedText,
    Strings.CollarInstallFailedCaption, CustomMessageBox.Type.OneButton, GardaTo.Strings.OkButtonText);
            }));
        }
        // Runs after both branches, so the dialog is unlocked whichever way the flash ended.
        _UI.Invoke(new Action(() =>
          {
            _UpdaterForm.Locked = false;
          }));
      }
    }

    /// <summary>
    /// Returns false without writing when loading fails. Otherwise it returns WriteDevice's result.
    /// </summary>
    private bool FlashFirmware(Flasher flasher)
    {
      if (LoadFirmware(flasher))
      {
        _UI.Invoke(new Action(() =>
        {
          _UpdaterForm.AddMessage(Strings.DoNotUnplugCollar);
        }));
        return flasher.WriteDevice();
      }
      return false;
    }

    private bool LoadFirmware(Flasher flasher)
    {
      _UI.Invoke(new Action(() =>
      {
        _UpdaterForm.AddMessage(GardaTo.Strings.LoadingCollarFirmware);
      }));

      try
      {
        flasher.LoadFirmware(FirmwareFile);
        // Attached after the load, so only messages and progress from WriteDevice reach the
        // dialog. Each update uses a fresh Flasher, so handlers do not pile up.
        flasher.OnStatusMessage += new StatusMessageHandler((message) =>
          {
            _UI.Invoke(new Action(() =>
            {
              _UpdaterForm.AddMessage(message);
            }));
          });

        flasher.OnProgress += new ProgressHandler((percent) =>
        {
          _UI.Invoke(new Action(() =>
          {
            _UpdaterForm.SetProgress(percent);
          }));
        });
      }
      catch (Exception)
      {
        // Any failure reading the zip or loading the firmware closes the dialog here and clears
        // Locked. HandleHIDCollar sees that flag and skips its own failure box.
        _UI.Invoke(new Action(() =>
        {
          _UpdaterForm.Locked = false;
          _UpdaterForm.Close();
          CustomMessageBox.ShowCustomMessageBox(Strings.FirmwareLoadFailure,
GardaTo.Strings.CollarInstallFailedCaption, CustomMessageBox.Type.OneButton, GardaTo.Strings.OkButtonText);
        }));
        return false;
      }
      _UI.Invoke(new Action(() =>
      {
        _UpdaterForm.AddMessage(GardaTo.Strings.LoadedCollarFirmware);
      }));
      return true;
    }

    private void OnCollarConnected(string name, DeviceChangeType type)
    {
      // An arrival is routed by which VID/PID the name contains. A removal of either form falls to
      // the else branch.
      if (type == DeviceChangeType.DeviceAdded)
      {
        if (name.Contains(_CollarCDCVidPid))
        {
          HandleCDCCollar(name);
        }
        else if (name.Contains(_CollarHIDVidPid))
        {
          _CollarName = name;
          Flasher flasher = new Flasher();
          DeviceInfo info;
          // The Connect result is not checked here; info is used as returned.
          flasher.Connect(out info);
          CollarCurrentVersion = info.major_version + "." + info.minor_version;
          CollarInstall = IsVersionNew(info.major_version, info.minor_version);
          // File browsing is enabled for any HID collar, whatever its version.
          CollarFileBrowse = true;
        }
      }
      else if (name.Contains(_CollarCDCVidPid) || name.Contains(_CollarHIDVidPid))
      {
        // Resets the UI state: install and browse are disabled, and the version shows the
        // empty-table text.
        CollarInstall = false;
        CollarFileBrowse = false;
        CollarCurrentVersion = Strings.DeviceTableEmpty;
      }

    }

    /// <summary>
    /// Returns true when the collar's major.minor is older than the last downloaded version.
    /// Example: collar 1.2 against setting "1.3" gives true, and 1.3 against "1.3" gives false. A
    /// reading of 0xff for both parts also returns true.
    /// </summary>
    private bool IsVersionNew(int major, int minor)
    {
      if (major == 0xff && minor == 0xff)
      {
        return true;
      }
      
      //Get last collar version from settings
      Version first = new Version(major, minor);
      Version second = new Version(Properties.Settings.Default.LastDLCollarVersion);
      if (first.CompareTo(second) < 0)
      {
        return true;
      }
      return false;
    }

    #endregion
  }
}
