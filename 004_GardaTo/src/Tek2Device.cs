using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Management;
using System;
using System.Text;
using System.Text.RegularExpressions;


namespace GardaTo
{
    /// <summary>
    /// Holds a device's serial number and the roots of its two partitions. Paths end in a backslash
    /// because callers append ".sync/versions" directly, and they stay empty when a partition is
    /// not found.
    /// </summary>
    public class Tek2Device
    {

        #region constants
        /// <summary>
        /// Matched as substrings against WMI DeviceIDs, both with Contains and in WQL LIKE.
        /// </summary>
        public static readonly string _Tek20VidPid1 = "VID_18D1&PID_D109";//Di Device Change version
        public static readonly string _Tek20VidPid2 = "VID_2328&PID_03F1";//Mass Storage version 
        /// <summary>
        /// The number after the last "&amp;" in a USBSTOR ID selects the partition: 0 is tek2 and 1
        /// is userdata.
        /// </summary>
        public const uint _TEK2_DISK_INDEX = 0;
        public const uint _USERDATA_DISK_INDEX = 1;
        #endregion

        /// <summary>
        /// The serial number of this device
        /// </summary>
        public string _SerialNumber { get; private set; }

        /// <summary>
        /// The full path of the userdata folder
        /// </summary>
        public string _UserdataPath { get; private set; }

        /// <summary>
        /// The full path of the tek2 folder
        /// </summary>
        public string _Tek2Path { get; private set; }

        /// <summary>
        /// Empty constructor that initializes all strings
        /// as blank.
        /// </summary>
        public Tek2Device()
        {
            // Empty rather than null, so ToString and path concatenation never see null.
            this._SerialNumber = String.Empty;
            this._UserdataPath = String.Empty;
            this._Tek2Path = String.Empty;
            

        }

        /// <summary>
        /// Creates a device from already known tek2 and userdata paths.
        /// </summary>
        /// <param name="tek2Path">The full path of the tek2 folder</param>
        /// <param name="userDataPath">The full path of the userdata folder</param>
        public Tek2Device(String tek2Path,String userDataPath)
        {
            this._SerialNumber = String.Empty;
            this._UserdataPath = userDataPath;
            this._Tek2Path = tek2Path;
        }

        /// <summary>
        /// Attempts to create a Tek2 device
        /// </summary>
        /// <param name="storageIds">The list of storage ids removable storage devices.</param>
        public Tek2Device(List<string> storageIds) : this()
        {
            // An empty list leaves every field empty.
            if (storageIds.Count > 0)
            {

                //Match the serial number on the initial return device
                String serialPattern = @"([^&]+)&\d+$";
                // If the pattern fails to match, the group value is an empty string, so the serial
                // number stays empty.
                Match m = System.Text.RegularExpressions.Regex.Match(storageIds[0], serialPattern);
                this._SerialNumber = m.Groups[1].Value;

                //Gets all logical disks associated with the physical disk.  This gives us the 
                //ability to detect the Tek 2.0 and userdata
                foreach (ManagementObject disk in new ManagementObjectSearcher("select DeviceID,PNPDeviceID from Win32_DiskDrive where InterfaceType='USB'").Get())
                {

                    var tPNPDeviceId = disk["PNPDeviceID"].ToString();
                    if (storageIds.Contains(tPNPDeviceId))
                    {
                        //Get partitions, this is how we know if its tek2 or userdata.
                        foreach (ManagementObject partition in new ManagementObjectSearcher(string.Format("associators of {{Win32_DiskDrive.DeviceID='{0}'}} where AssocClass = Win32_DiskDriveToDiskPartition", disk["DeviceID"])).Get())
                        {
                            //Get Logical disk (what has the path) in order to set the paths.
                            foreach (ManagementObject logicalDisk in new ManagementObjectSearcher(string.Format("associators of {{Win32_DiskPartition.DeviceID='{0}'}} where AssocClass = Win32_LogicalDiskToPartition", partition["DeviceID"])).Get())
                            {
                                // The index comes from the disk's PNP ID, so all partitions of one
                                // disk get the same index. A non-numeric suffix throws
                                // FormatException, and an index other than 0 or 1 sets no path.
                                var npart = tPNPDeviceId.Substring(tPNPDeviceId.LastIndexOf('&') + 1);

                                if (!String.IsNullOrEmpty(npart))
                                {
                                    UInt32 np = Convert.ToUInt32(npart);
                                    var tekPath = logicalDisk["Name"].ToString() + "\\";
                                    //Set the path accordingly.
                                    if (np == _TEK2_DISK_INDEX)
                                    {
                                        this._Tek2Path = tekPath;
                                    }
                                    else if (np == _USERDATA_DISK_INDEX)
                                    {
                                        this._UserdataPath = tekPath;
                                    }
                                    // Leaves only the logical-disk loop, so only the first logical
                                    // disk of each partition is used.
                                    break;
                                }
                            }
                        }
                    }


                }
            }

        }

        /// <summary>
        /// Example output: "ABC123 Tek2 Path: E:\ Userdata Path: F:\".
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(this._SerialNumber);
            sb.Append(" Tek2 Path: ");
            sb.Append(_Tek2Path);
            sb.Append(" Userdata Path: ");
            sb.Append(_UserdataPath);

            return sb.ToString();
        }

        /// <summary>
        /// Return all available devices from the current state of the USB tree
        /// </summary>
        /// <returns>A list that contains all Tek 2.0 devices currently connected.</returns>
        public static List<Tek2Device> GetAvailableDevices()
        {
            List<Tek2Device> b = new List<Tek2Device>();

            //Query only returns USB Devices that have the vid and pid for Tek 2.0
            string query = "select * from Win32_USBHub Where DeviceID Like '%" + _Tek20VidPid1 + "%' Or DeviceID Like '%" + _Tek20VidPid2 + "%'";

            //For each one do....
            foreach (ManagementObject obj in new ManagementObjectSearcher(query).Get())
            {

                //There are different ways to comprehend the device id; only the one
                //containing &MI_ is used.
                if (obj["DeviceID"].ToString().Contains("&MI_"))
                {
                    List<string> storageIds = new List<string>();

                    foreach (ManagementObject cont in obj.GetRelated("Win32_USBController"))
                    {
                        //Get all relationships to our storage devices, Tek 2.0 may contain
                        //more than one storage device. 
                        foreach (ManagementObject res in new ManagementObjectSearcher(string.Format("associators of {{Win32_USBController.DeviceID='{0}'}} where ResultClass = Win32_PnPEntity", cont["PNPDeviceID"].ToString())).Get())
                        {
                            var did = res["DeviceID"].ToString();

                            if (did.Contains("USBSTOR"))
                            {
                                // The same storage entity can be reached through more than one
                                // controller, so duplicates are dropped.
                                if (!storageIds.Contains(did))
                                {
                                    storageIds.Add(did);
                                }
                            }
                        }
                    }

                    //Now by creating a Tek 2 Device, we get information about its physical and
                    //logical disks. We need to distinguish the Tek2 partition from the UserData partition in this context
                    b.Add(new Tek2Device(storageIds));
                }
            }
            return b;
        }


        /// <summary>
        /// Subscribe to Tek Changes and handle update.
        /// </summary>
        public static void SubscribeToTekChanges(System.Windows.Forms.Form window)
        {    
            // Set the update window object
            var instance = Tek2DeviceChange.GetInstance();
        }

        /// <summary>
        /// This method should be used in conjunction with an asf update to determine if Tek2.0 has fully 
        /// mounted itself.
        /// </summary>
        /// <returns>True if sync folders are detected, false if not</returns>
        public bool isTekSynced()
        {
            bool isSynced;

            try
            {
                if (File.Exists(_UserdataPath + ".sync/versions"))
                {
                    isSynced = true;
                }
                else
                {
                    isSynced = false;
                }
            }
            catch
            {
                isSynced = false;
            }

            return isSynced;
        }
    }
}
