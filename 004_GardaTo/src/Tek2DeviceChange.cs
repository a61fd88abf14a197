using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.IO;
using System.Management;
using HaleyComm;
using System.Linq;
using Ionic.Zip;
using System.Threading;
using AldeFen.Common.Devices.Usb.Interfaces;
using AldeFen.Common.Devices.Usb.Windows;

namespace GardaTo
{
    /// <summary>
    /// Singleton message window that tracks one handheld device at a time. Every setter below
    /// raises its event synchronously on the calling thread, which may be a WMI or worker thread
    /// rather than the UI thread.
    /// </summary>
    public class Tek2DeviceChange : NativeWindow
    {
        public enum TekRefreshType
        {
            TekCurrent,
            TekInstall,
            TekFileBrowse
        }

        public enum TekStatus
        {
            Connecting = 0,
            DontDisconnect = 1,
            SafeToDisconnect = 2
        }

        public delegate void TekDelegate(TekRefreshType type, object update);
        public delegate void TekInstallTypeDelegate(Tek20Updater.UpdateType type);

        /// <summary>
        /// Shared across all callers and replaced on each arrival and in CheckPaths, so it always
        /// refers to the most recently detected device.
        /// </summary>
        public static Tek2Device Tek { get; set; }
        private bool _TekInstall; //a value representing the status of a button (enabled/disabled)
        private bool _TekFileBrowse; //a value representing the status of a button (enabled/disabled)
        private Tek20Updater.UpdateType _TekInstallType;
        private IDeviceChangedEvent _DeviceChanged = new DeviceChangedEventWindows(Win32.GUID_DEVINTERFACE_USB_DEVICE);
        private string _TekCurrentVersion = Strings.DeviceTableEmpty; //a value representing the current version of Tek 2.0
        private static Tek2DeviceChange _Instance = null;
        /// <summary>
        /// Standard Windows message and event codes that WndProc compares against.
        /// </summary>
        private static int _WM_DEVICECHANGE = 0x219;
        private static int _DBT_DEVICEARRIVAL = 0x8000;
        private Guid _GUID;
        /// <summary>
        /// Forms part of each status file name, "{guid}-{n}.ssf". It is never reset when a new GUID
        /// is taken, so numbering carries on, for example guid-3.ssf after guid-2.ssf.
        /// </summary>
        private int _TimesWritten;
        private string _Tek2Path;
        private string _UserDatapath;
        /// <summary>
        /// Gets instance of this class and initializes it
        /// </summary>
        /// <returns>Instance of Tek2DeviceChange</returns>
        public static Tek2DeviceChange GetInstance()
        {
            // Created on the first call. Every later call returns the same object.
            if (_Instance==null)
                _Instance = new Tek2DeviceChange();
            return _Instance;
        }

        /// <summary>
        /// Initializes device change window.
        /// </summary>
        private Tek2DeviceChange()
        {
        }

        /// <summary>
        /// A method that updates all text boxes and radio buttons on the main window.
        /// </summary>
        public event TekDelegate TekChanged;
        public event TekInstallTypeDelegate TekInstallTypeChanged;

        /// <summary>
        /// Property for whether or not the "Install" button is enabled/disabled.
        /// </summary>
        public bool TekInstall
        {
            // Write-only. Every assignment raises TekChanged, even when the value has not changed.
            set
            {
                _TekInstall = value;
                if (TekChanged != null)
                {
                    TekChanged(TekRefreshType.TekInstall, _TekInstall);
                }
            }
        }

        /// <summary>
        /// Property for whether or not the "Browse for .asf file" button is enabled/disabled.
        /// </summary>
        public bool TekFileBrowse
        {
            set
            {
                _TekFileBrowse = value;
                if (TekChanged != null)
                {
                    TekChanged(TekRefreshType.TekFileBrowse, _TekFileBrowse);
                }
            }
        }

        /// <summary>
        /// Property for what the Tek2 device's install type should be.
        /// </summary>
        public Tek20Updater.UpdateType TekInstallType
        {
            set
            {
                _TekInstallType = value;
                if (TekInstallTypeChanged != null)
                {
                    TekInstallTypeChanged(_TekInstallType);
                }
            }
        }

        /// <summary>
        /// A property that specifies what the current (installed) version of the firmware is, and what the available version is.
        /// </summary>
        public string TekCurrentVersion
        {
            set
            {
                _TekCurrentVersion = value;
                if (TekChanged != null)
                {
                    TekChanged(TekRefreshType.TekCurrent, _TekCurrentVersion);
                }
            }
        }

        /// <summary>
        /// Sets all fields with respect to the UI to no longer update; this does not alter the connection to the SDCard.
        /// </summary>
        public void UpdateFinished()
        {
            // Leaves the browse button and Tek as they are.
            TekCurrentVersion = Strings.DeviceTableEmpty;
            TekInstall = false;
        }

        /// <summary>
        /// Prepares update status of all fields in the UI when a connection is detected/terminated.
        /// </summary>
        /// <param name="name">The name of the device that has been changed</param>
        /// <param name="type">The type of change to the device (arrival/removal)</param>
        private void OnTekConnected(string name, DeviceChangeType type)
        {
            // Any device whose name lacks both VID/PID strings is ignored.
            if (name.Contains(Tek2Device._Tek20VidPid1) || name.Contains(Tek2Device._Tek20VidPid2))
            {
                try
                {
                    if (type == DeviceChangeType.DeviceAdded)
                    {
                        // Shown first because the wait loop below can block for a long time.
                        TekCurrentVersion = Strings.TekHitConnectCaption;

                        // First() throws when no device is found. The catch below then resets the
                        // version text and the install and browse flags.
                        Tek = Tek2Device.GetAvailableDevices().First();


                        TekInstall = true;
                        TekFileBrowse = true;

                        //We need to wait until tek 2.0 mounts sync folders
                        while (!Tek.isTekSynced())
                        {
                            // Polls every 1.5 s with no upper limit until the versions file
                            // exists. The device list is queried again each round because the
                            // paths may not be assigned yet.
                            System.Threading.Thread.Sleep(1500);
                            Tek = Tek2Device.GetAvailableDevices().First();
                        }

                        // A fresh GUID per connection keeps this session's status files distinct
                        // from earlier ones. It must be set before WriteToStatus, which uses it in
                        // the file name.
                        _GUID = Guid.NewGuid();
                        WriteToStatus(TekStatus.DontDisconnect);
                        // readVersion sets TekInstall and TekInstallType again, overriding the
                        // true assigned above.
                        TekCurrentVersion = readVersion(Tek._UserdataPath);
                    }
                    else
                    {
                        TekCurrentVersion = Strings.DeviceTableEmpty;
                        TekInstall = false;
                        TekFileBrowse = false;
                    }
                }
                catch
                {
                    TekCurrentVersion = Strings.DeviceTableEmpty;
                    TekInstall = false;
                    TekFileBrowse = false;
                }
            }
        }

        /// <summary>
        /// Creation event, fired when a device gets inserted into the USB Hub
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        internal void USBEventArrived_Creation(object sender, EventArrivedEventArgs e)
        {
            // TargetInstance is a Win32_DiskDriveToDiskPartition, so each partition that appears
            // raises its own event.
            ManagementBaseObject mo = e.NewEvent;
            ManagementBaseObject mbo = (ManagementBaseObject)mo["TargetInstance"];
            PropertyData pd = mbo.Properties["Antecedent"];
            string WMI_antecedent = pd.Value.ToString();

            // The Antecedent object path escapes backslashes. Collapsing them lets a drive's
            // DeviceId, such as \\.\PHYSICALDRIVE1, be found in it with Contains.
            WMI_antecedent = System.Text.RegularExpressions.Regex.Unescape(WMI_antecedent);


            using(ManagementClass diskdrives = new ManagementClass("Win32_Diskdrive"))
            {
                ManagementObjectCollection dwInstances = diskdrives.GetInstances();
                foreach (ManagementObject dInstance in dwInstances)
                {
                    if (WMI_antecedent.Contains((string)dInstance["DeviceId"]))
                    {
                        foreach (ManagementObject p in dInstance.GetRelated("Win32_DiskPartition"))
                        {
                            foreach (ManagementBaseObject ld in p.GetRelated("Win32_LogicalDisk"))
                            {
                                var driveLabel = ld["VolumeName"];
                                // The volume labels "tek2" and "userdata" identify the two
                                // partitions. Any other label is skipped.
                                if (driveLabel.Equals("tek2"))
                                {
                                    _Tek2Path = ld["DeviceId"] + @"\";
                                    // CheckPaths does nothing until both paths are known, so the
                                    // order in which the partitions arrive does not matter.
                                    CheckPaths();
                                    
                                    Console.WriteLine("Found tek2 folder.");
                                }
                                else if (driveLabel.Equals("userdata"))
                                {
                                    _UserDatapath = ld["DeviceId"] + @"\";
                                    CheckPaths();
                                    
                                    Console.WriteLine("Found userdata folder.");

                                }
                                
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds the device once both labelled paths are known. It then blocks the WMI event
        /// thread, polling every 1.5 s until the versions file exists or the userdata drive is
        /// gone, and unlike OnTekConnected it does not query the device list again.
        /// </summary>
        private void CheckPaths()
        {
            if (String.IsNullOrEmpty(_UserDatapath) || String.IsNullOrEmpty(_Tek2Path))
            {
                return;
            }

            Tek = new Tek2Device(_Tek2Path,_UserDatapath);

            //We need to wait until tek 2.0 mounts sync folders
            while (!Tek.isTekSynced())
            {
                if (!Directory.Exists(_UserDatapath))
                    return;
                System.Threading.Thread.Sleep(1500);
            }

            _GUID = Guid.NewGuid();
            WriteToStatus(TekStatus.DontDisconnect);
            TekCurrentVersion = readVersion(Tek._UserdataPath);
        }

        /// <summary>
        /// Starts listening for USB insert and removal events
        /// </summary>
        public void StartListening()
        {
            // WMI polls every 2 s (WITHIN 2) for new disk-to-partition links. Handlers run on a
            // WMI thread, so the TekChanged handlers raised from there do too.
            ManagementEventWatcher RemovableInserted = new ManagementEventWatcher(
                new WqlEventQuery
                {
                    EventClassName = "__InstanceCreationEvent",
                    WithinInterval = new TimeSpan(0, 0, 2),
                    Condition = @"TargetInstance ISA 'Win32_DiskDriveToDiskPartition'"
                    });
            RemovableInserted.EventArrived += new EventArrivedEventHandler(USBEventArrived_Creation);
            RemovableInserted.Start();
            _DeviceChanged.DeviceChange += OnTekConnected;
        }

        /// <summary>
        /// The versions file holds the firmware version on its first line and the app version on
        /// the second. For example, "2.1.0\n1.4.2" returns "1.4.2/2.1.0".
        /// </summary>
        public string readVersion(string UserdataPath)
        {
            bool success = true;
            string syncPath = UserdataPath + ".sync/versions";
            string versionInfo = USBTools.readFile(syncPath);
            
            if (String.IsNullOrWhiteSpace(versionInfo))
            {
                // A missing or blank file counts as 0.0.0 for both. That still drives the install
                // controls, but the method returns UnknownVersion.
                versionInfo="0.0.0\n0.0.0";
                success = false;
            }
                

            // Trim strips a trailing CR, so CRLF files parse. With no newline at all, the firmware
            // Substring throws ArgumentOutOfRangeException, and text that is not a version throws
            // from System.Version.
            System.Version CurrentInstalledAppVersion = new System.Version(versionInfo.Substring(versionInfo.IndexOf("\n") + 1).Trim());
            System.Version CurrentInstalledFirmwareVersion = new System.Version(versionInfo.Substring(0,versionInfo.IndexOf("\n")).Trim());
            
            switch (GetUpdateType(CurrentInstalledAppVersion,CurrentInstalledFirmwareVersion))
            {
                case Tek20Updater.UpdateType.App:
                    TekInstall = true;
                    TekInstallType = Tek20Updater.UpdateType.App;
                        
                    break;
                case Tek20Updater.UpdateType.Firmware:
                    TekInstall = true;
                    TekInstallType = Tek20Updater.UpdateType.Firmware;
                        
                    break;
                // TekInstallType keeps its previous value here.
                case Tek20Updater.UpdateType.None:

                    TekInstall = false;
                    break;
                default:
                    break;
            }


            string returnVersion=Strings.UnknownVersion;
            if (success)
            {
                // Returned in app/firmware order, the reverse of the file's line order.
                returnVersion = CurrentInstalledAppVersion + "/" + CurrentInstalledFirmwareVersion;
            }
                
            return returnVersion;
        }

        /// <summary>
        /// Both settings must parse as System.Version, otherwise this throws. Missing components
        /// count as lower, so installed 1.2 is older than downloaded 1.2.0.
        /// </summary>
        private Tek20Updater.UpdateType GetUpdateType(System.Version CurrentInstalledAppVersion,System.Version CurrentInstalledFirmwareVersion)
        {
            System.Version LastDownloadedAppVersion = new System.Version(GardaTo.Properties.Settings.Default.LastDLAppVersion);
            System.Version LastDownloadedFirmwareVersion = new System.Version(GardaTo.Properties.Settings.Default.LastDLFirmwareVersion);
            
            //Firmware should take precedence.
            if(CurrentInstalledFirmwareVersion.CompareTo(LastDownloadedFirmwareVersion) < 0)
            {
                return Tek20Updater.UpdateType.Firmware;
            }
            else if (CurrentInstalledAppVersion.CompareTo(LastDownloadedAppVersion) < 0)
            {
                return Tek20Updater.UpdateType.App;
            }
            else
            {
                return Tek20Updater.UpdateType.None;
            }
        }

        /// <summary>
        /// Writes a status file to the Tek2.0 status folder. This is interpreted 
        /// by Tek 2.0 and signals certain events, such as to "not disconnect" or "safe to disconnect"
        /// </summary>
        /// <param name="status">The current status, which will be interpreted by Tek 2.0. Written out to a status file.</param>
        public void WriteToStatus(TekStatus status)
        {
            try
            {

                // The line is written to a temporary file first and then moved, so the status
                // folder only ever receives a complete file.
                String newStatusFilePath = Path.GetTempFileName();
                String destStatusFilePath = Tek._UserdataPath + "/.sync/status/" +
                    this._GUID + "-" + _TimesWritten + ".ssf";

                StreamWriter sw = File.AppendText(newStatusFilePath);
                // "d" writes the numeric value, so DontDisconnect is written as "1".
                sw.WriteLine(status.ToString("d"));
                sw.Flush();
                sw.Close();

                // COPY_ALLOWED is needed because the temp folder is on another volume.
                // WRITE_THROUGH returns only once the data is on the device. Without
                // REPLACE_EXISTING the move fails on an existing name, which the counter avoids.
                // A failed move leaves no temporary file behind.
                if (!MoveFileEx(newStatusFilePath, destStatusFilePath, MoveFileFlags.MOVEFILE_COPY_ALLOWED | MoveFileFlags.MOVEFILE_WRITE_THROUGH))
                    File.Delete(newStatusFilePath);

                // Advances whenever no exception was thrown, even if MoveFileEx returned false.
                _TimesWritten++;
            }
            catch (Exception e)
            {
            }
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool MoveFileEx(string lpExistingFileName, string lpNewFileName, MoveFileFlags dwFlags);

        [Flags()]
        enum MoveFileFlags
        {
            /// <summary>
            /// Values match the Win32 MOVEFILE_* constants.
            /// </summary>
            MOVEFILE_REPLACE_EXISTING = 0x00000001,
            MOVEFILE_COPY_ALLOWED = 0x00000002,
            MOVEFILE_DELAY_UNTIL_REBOOT = 0x00000004,
            MOVEFILE_WRITE_THROUGH = 0x00000008,
            MOVEFILE_CREATE_HARDLINK = 0x00000010,
            MOVEFILE_FAIL_IF_NOT_TRACKABLE = 0x00000020
        }

        /// <summary>
        /// Handles events from the windows process.
        /// </summary>
        /// <param name="m"></param>
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == _WM_DEVICECHANGE)
            {
                if ((Int32)m.WParam == _DBT_DEVICEARRIVAL)
                {
                    // LParam points to a DEV_BROADCAST_HDR, whose device type is at offset 4. Type
                    // 2 is DBT_DEVTYP_VOLUME.
                    uint devType = (uint)Marshal.ReadInt32(m.LParam + 4);
                    if (devType == 2) //We have a volume
                    {
                        // In DEV_BROADCAST_VOLUME the drive unit mask sits at offset 12.
                        uint unitmask = (uint)Marshal.ReadInt32(m.LParam + 12);
                        // The WMI lookups run off the message loop so WndProc returns at once. The
                        // thread is a foreground thread, so it keeps the process alive until it
                        // finishes.
                        var thread = new Thread(() =>
                        {
                            foreach (char driveLetter in DriveLettersFromMask(unitmask))
                            {
                                foreach (ManagementObject partition in new ManagementObjectSearcher(string.Format("associators of {{Win32_LogicalDisk.DeviceID='{0}:'}} where AssocClass = Win32_LogicalDiskToPartition ", driveLetter)).Get())
                                {
                                    foreach (ManagementObject disk in new ManagementObjectSearcher(string.Format("associators of {{Win32_DiskPartition.DeviceID='{0}'}} where AssocClass = Win32_DiskDriveToDiskPartition", partition["DeviceID"])).Get())
                                    {
                                        // Only USB mass-storage disks are followed further.
                                        if (disk["PNPDeviceID"].ToString().Contains("USBSTOR") && disk["InterfaceType"].ToString() == "USB")//We have to have a USB Disk
                                        {
                                            foreach (ManagementObject usbObj in disk.GetRelated("Win32_PnPEntity"))
                                            {

                                                foreach (ManagementObject usbController in usbObj.GetRelated("Win32_USBController"))
                                                {
                                                    foreach (ManagementObject usbHub in usbController.GetRelated("Win32_USBHub"))
                                                    {
                                                        //we need to check if we are a Tek 2.0 / mscoreE Device
                                                        if (usbHub["DeviceID"].ToString().Contains(Tek2Device._Tek20VidPid1) || usbHub["DeviceID"].ToString().Contains(Tek2Device._Tek20VidPid2))
                                                        {

                                                            //This device has the Partition identifier on the end.
                                                            String PNPDeviceId = usbObj["PNPDeviceID"].ToString();
                                                            // Captures the trailing numeric segment as the
                                                            // partition index and the text back to the previous
                                                            // "&" before it. For example, "...\ABC123&1" gives
                                                            // part "1".
                                                            String pattern = @"([^&]+)&(\d+)$";
                                                            System.Text.RegularExpressions.Match match = System.Text.RegularExpressions.Regex.Match(PNPDeviceId, pattern);

                                                            //Okay we have a Tek 2, let's add this to our collection.
                                                            if (match.Success)
                                                            {
                                                                var model = match.Groups[1].Value;
                                                                var part = match.Groups[2].Value;

                                                                if (!String.IsNullOrEmpty(model) && !String.IsNullOrEmpty(part))
                                                                {
                                                                    //Get the partition identifier, under some circumstances we will be lacking in this regard
                                                                    //all that we can do at this point is return up our index.
                                                                    UInt32 partitionId = Convert.ToUInt32(part);

                                                                    // Index 1 is the userdata partition.
                                                                    if (partitionId == Tek2Device._USERDATA_DISK_INDEX)
                                                                    {
                                                                        var tekPath = String.Format("{0}:\\", driveLetter);
                                                                        
                                                                    }
                                                                }

                                                            }
                                                        }

                                                    }
                                                }


                                            }
                                        }

                                    }
                                }
                            }
                        });

                        thread.Start();


                    }
                }
            }
            // Always called so that default processing of every message continues.
            base.WndProc(ref m);
        }

        /// <summary>
        /// Convert unitmask to letter for drives
        /// </summary>
        /// <param name="mask"></param>
        /// <returns></returns>
        List<char> DriveLettersFromMask(UInt32 mask)
        {
            // Bit 0 is A and bit 25 is Z. For example, mask 0x14 (bits 2 and 4) gives C and E, and
            // a mask of 0 gives an empty list.
            var letters = new List<char>();
            for (int i = 0; i < 26; i++)
            {
                if ((mask & (1 << i)) != 0)
                {
                    letters.Add("ABCDEFGHIJKLMNOPQRSTUVWXYZ"[i]);
                }
            }
            return letters;
        }

        
    }
}
