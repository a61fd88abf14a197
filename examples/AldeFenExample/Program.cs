/*
 * Drives an AldeFen unit end to end from the console. It connects, reads version information,
 * writes the Contacts table one row and then a batch at a time, applies a configuration file,
 * tries a write against an older Contacts version, restores default settings, writes firmware and
 * restarts the unit. UnitWatcher polls ConnectedDevices and is handed to DeviceManager, and the
 * device reported through DeviceConnected is later wrapped in AldeFenBinary for the configuration
 * step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AldeFen.Common.Devices.Usb;
using AldeFen.Common.Devices.Usb.Interfaces;
using AldeFen.Common.Devices.Usb.Interfaces.MsgCodes;
using AldeFen.Common.Devices.Usb.Windows;

namespace AldeFenExample
{
    /// <summary>
    /// Usage: AldeFenExample.exe CONFIG.xml FIRMWARE.txt, with ALDEFEN_SOCKET_DEVICES naming the unit.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            var connected = new ConnectedDevices();
            var events = new UnitWatcher(connected);
            var manager = new DeviceManager(Platform.WINDOWS, events, connected);
            IDevice device = null;
            manager.DeviceConnected += d => { device = d; Console.WriteLine("connected: " + d.DevicePath); };
            manager.DeviceDisconnected += p => Console.WriteLine("disconnected: " + p);
            manager.Connect();
            // This check runs straight after Connect, so a unit counts as found only if
            // DeviceConnected was raised during that call.
            if (device == null)
            {
                Console.WriteLine("no unit connected");
                return;
            }

            bool corrupt;
            Console.WriteLine("version: " + manager.GetDeviceVersionInfo(out corrupt) + (corrupt ? " (boot loader)" : ""));
            Console.WriteLine("Contacts table version: " + manager.GetTableVersion(inReachSE.TableNames.Contacts));

            var contacts = inReachSE.Tables.Single(t => t.Name == "Contacts" && t.Version == 3);
            // The ?? prints ok when WriteTable returns null; any other return value is printed as
            // it is.
            Console.WriteLine("write row: " + (manager.WriteTable(contacts, "i,1,0,\"Ann\",\"Lee\",\"\",\"ann@example.org\",\"\",\"\",\"\"\r\n") ?? "ok"));
            Console.Write("Contacts:\r\n" + manager.ReadTable(contacts));

            var rows = new Queue<string>(Enumerable.Range(100, 40).Select(i => "i," + i + ",0,\"Name " + i + "\",\"Surname\",\"\",\"n" + i + "@example.org\",\"\",\"\",\"\""));
            // Each row's length gets 2 added for a CRLF line ending; the rows are IDs 100 to 139,
            // which makes 40 rows.
            Console.WriteLine("batch of {0} bytes", rows.Sum(r => r.Length + 2));
            manager.BatchWriteTable(contacts, rows);
            // Only lines longer than one character are counted, so the empty piece after the last
            // newline and any lone carriage return are not taken for rows.
            Console.WriteLine("Contacts rows now: " + manager.ReadTable(contacts).Split('\n').Count(l => l.Length > 1));

            var config = new DeviceConfig();
            // Both arguments are required: a missing args[0] throws IndexOutOfRangeException here,
            // and a missing args[1] throws at the firmware step.
            config.Load(args[0]);
            var unit = new AldeFenBinary(device, events, connected);
            Console.WriteLine("config applied: " + config.ApplyUpdates(unit));
            foreach (var name in new[] { "Settings", "Forms", "FormFields" })
                Console.Write(name + ":\r\n" + manager.ReadTable(DeviceConfig.GetTable(unit, name)));

            var oldContacts = inReachSE.Tables.Single(t => t.Name == "Contacts" && t.Version == 1);
            Console.WriteLine("write to Contacts version 1: " + manager.WriteTable(oldContacts, "i,2,\"Bo\"\r\n"));

            manager.ApplyDefaultSettings();
            Console.Write("Settings after ApplyDefaultSettings:\r\n" + manager.ReadTable(DeviceConfig.GetTable(unit, "Settings")));

            // The callbacks print the step count once, then one e or w per call, so progress shows
            // as a run of letters on one line.
            Console.WriteLine("firmware written: " + manager.WriteFirmware(File.ReadAllBytes(args[1]), false,
                steps => Console.WriteLine("steps: " + steps), () => Console.Write("e"), () => Console.Write("w")));
            Console.WriteLine("version: " + manager.GetDeviceVersionInfo(out corrupt));

            // Events off while the unit reboots, as WriteFirmware does, so the restart goes to the
            // unit that entered the boot loader.
            manager.RaiseEvents = false;
            manager.Restart();
            manager.RaiseEvents = true;
            Console.WriteLine("restarted");
            manager.Disconnect();
        }
    }
}
