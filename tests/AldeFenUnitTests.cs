using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using AldeFen.Common.Devices.Usb;
using AldeFen.Common.Devices.Usb.Interfaces;
using AldeFen.Common.Devices.Usb.Interfaces.MsgCodes;
using AldeFen.Common.Devices.Usb.Windows;
using AldeFenExample;
using Xunit;

namespace GardaTo.Tests
{
    /// <summary>
    /// The library's jobs against the AldeFen unit stand-in over SocketUSB, joined as the example
    /// joins them.
    /// </summary>
    public class AldeFenUnitTests
    {
        /// <summary>
        /// Version 3 of the Contacts table. Single throws when the type initializes if
        /// inReachSE.Tables has none or several such entries.
        /// </summary>
        static readonly inReachSE.TableInfo Contacts = inReachSE.Tables.Single(t => t.Name == "Contacts" && t.Version == 3);

        static StandIn Unit(params string[] args)
        {
            return new StandIn("AldeFenUnit.exe", SocketUSB.DevicesVariable,
                new[] { "--firmware", StandIn.Data("firmware-2.5.0.0.txt") }.Concat(args).ToArray());
        }

        /// <summary>
        /// All three parts share one ConnectedDevices. Both handlers are attached before Connect,
        /// so a unit found or lost during Connect is still recorded.
        /// </summary>
        class Connection
        {
            public ConnectedDevices Devices = new ConnectedDevices();
            public UnitWatcher Events;
            public DeviceManager Manager;
            public IDevice Device;
            public List<string> Disconnected = new List<string>();

            public Connection()
            {
                Events = new UnitWatcher(Devices);
                Manager = new DeviceManager(Platform.WINDOWS, Events, Devices);
                Manager.DeviceConnected += d => Device = d;
                Manager.DeviceDisconnected += p => Disconnected.Add(p);
                Manager.Connect();
            }

            /// <summary>
            /// Opens the device only if it is not already open; several tests open it first through
            /// the manager.
            /// </summary>
            public AldeFenBinary Binary()
            {
                if (!Device.IsOpen) Device.Open();
                return new AldeFenBinary(Device, Events, Devices);
            }
        }

        [Fact]
        public void ConnectFindsTheSocketUnitAndItsRemovalIsReported()
        {
            using (var unit = Unit())
            {
                // Lists a port-1 address ahead of the unit. The assertions then require that only
                // the unit's own path becomes the device and that it is the single connected
                // device.
                Environment.SetEnvironmentVariable(SocketUSB.DevicesVariable, "TCP://127.0.0.1:1;TCP://127.0.0.1:" + unit.Port);
                var c = new Connection();
                Assert.Equal("TCP://127.0.0.1:" + unit.Port, c.Device.DevicePath);
                Assert.Equal(DeviceInfoConstants.AldeFenVendorID, c.Device.VendorID);
                Assert.Single(c.Manager.ConnectedUsbDevices());
                // A firmware write that fails leaves the events on.
                Assert.Throws<FormatException>(() => c.Manager.WriteFirmware(Encoding.ASCII.GetBytes("no firmware"), false, s => { }, () => { }, () => { }));

                // Ends the unit early and polls up to 40 × 50 ms = 2 s for DeviceDisconnected. The
                // using block disposes the unit a second time at the end.
                unit.Dispose();
                for (int i = 0; i < 40 && c.Disconnected.Count == 0; i++) Thread.Sleep(50);
                Assert.Equal(new[] { c.Device.DevicePath }, c.Disconnected);
            }
        }

        [Fact]
        public void VersionInfoComesFromTheUnit()
        {
            using (Unit("--serial", "SN1234"))
            {
                bool corrupt;
                var version = new Connection().Manager.GetDeviceVersionInfo(out corrupt);
                Assert.False(corrupt);
                Assert.Equal("2.5.0.0", version.firmwareVer);
                Assert.Equal("SN1234", version.serialNum);
                Assert.Equal("inReach SE", version.productName);
            }
        }

        [Fact]
        public void TablesAreWrittenAndReadBackAndAWrongVersionIsRefused()
        {
            using (Unit())
            {
                var c = new Connection();
                c.Device.Open();
                Assert.Equal(3, c.Manager.GetTableVersion(inReachSE.TableNames.Contacts));
                Assert.Null(c.Manager.WriteTable(Contacts, "i,1,0,\"Ann\"\r\n"));
                var script = string.Concat(Enumerable.Range(2, 20).Select(i => "i," + i + ",0,\"Name " + i + "\"\r\n"));
                // WriteTableBytes takes the table ID and version as the first two bytes, followed
                // by the UTF-8 script. Range(2, 20) adds ids 2 through 21.
                Assert.Null(c.Manager.WriteTableBytes(new byte[] { Contacts.TableID, Contacts.Version }.Concat(Encoding.UTF8.GetBytes(script)).ToArray()));
                // Deleting row 5 leaves 21 − 1 = 20 rows, with Ann (id 1) first and Name 21 last,
                // as checked below.
                Assert.Null(c.Manager.WriteTable(Contacts, "d,5\r\n"));

                // More than one message of several reports each.
                var rows = c.Manager.ReadTable(Contacts).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                Assert.Equal(20, rows.Length);
                Assert.Equal("1,0,\"Ann\"", rows[0]);
                Assert.Equal("21,0,\"Name 21\"", rows[19]);

                var old = inReachSE.Tables.Single(t => t.Name == "Contacts" && t.Version == 1);
                // A version mismatch on write comes back as a message, whereas on read it throws
                // ReadTableException carrying the requested version, 1.
                Assert.Equal("Table 1 is version 3, not 1", c.Manager.WriteTable(old, "i,2\r\n"));
                var e = Assert.Throws<DeviceManager.ReadTableException>(() => c.Manager.ReadTable(old));
                Assert.Equal(1, e.TableVersion);
            }
        }

        [Theory]
        [InlineData("firmware-2.5.0.0.txt", 1022)]
        [InlineData("firmware-2.7.0.1.txt", 2046)]
        public void BatchWritesStayUnderTheFirmwaresLimit(string firmware, int limit)
        {
            using (var unit = Unit("--firmware", StandIn.Data(firmware)))
            {
                var c = new Connection();
                var rows = Enumerable.Range(1, 60).Select(i => "i," + i + ",0,\"Name " + i + "\",\"Surname\",\"\",\"mail@example.org\"");
                c.Manager.BatchWriteTable(Contacts, new Queue<string>(rows));
                Thread.Sleep(500);

                var sizes = unit.Output.Where(l => l.StartsWith("table 1 v3")).Select(l => int.Parse(l.Split(' ')[6])).ToArray();
                // Each row counts its length plus 2 for CRLF, so equal sums mean every row was
                // sent exactly once. The last check shows that at least one batch was filled to
                // within 70 bytes of the limit rather than split small.
                Assert.Equal(rows.Sum(r => r.Length + 2), sizes.Sum());
                Assert.All(sizes, s => Assert.True(s < limit));
                Assert.True(sizes.Max() > limit - 70);
                // Splits on '\n' and counts lines longer than 1, which skips the trailing empty
                // piece; all 60 rows must read back.
                Assert.Equal(60, c.Manager.ReadTable(Contacts).Split('\n').Count(l => l.Length > 1));
            }
        }

        [Fact]
        public void ABatchFailsOnARefusedWriteAndOnALineThatCanNeverFit()
        {
            using (Unit("--table", "1=2"))
            {
                var c = new Connection();
                // With --table 1=2 the unit reports Contacts as version 2. The refused write
                // surfaces as a plain Exception that wraps the table message.
                var e = Assert.Throws<Exception>(() => c.Manager.BatchWriteTable(Contacts, new Queue<string>(new[] { "i,1" })));
                Assert.Equal("Error during batch write: Table 1 is version 2, not 3", e.Message);
                // With its terminator the line is as long as the limit: no batch can hold it.
                e = Assert.Throws<Exception>(() => c.Manager.BatchWriteTable(Contacts, new Queue<string>(new[] { new string('x', 1020) })));
                Assert.Equal("Line too long", e.Message);
            }
        }

        [Theory]
        [InlineData("--drop-ack", "1")]
        [InlineData("--no-block-count", "--drop-ack", "2")]
        public void WriteFirmwareRetriesAChunkAndTheUnitRunsTheNewImage(params string[] args)
        {
            using (var unit = Unit(args))
            {
                var c = new Connection();
                var steps = new List<int>();
                int erased = 0;
                Assert.True(c.Manager.WriteFirmware(File.ReadAllBytes(StandIn.Data("firmware-2.7.0.1.txt")), false,
                    steps.Add, () => erased++, () => { }));
                Assert.Equal(15, erased);
                Assert.Contains(unit.Output, l => l.StartsWith("dropping"));
                bool corrupt;
                // Reading the new version back shows that the unit restarted into the written
                // image.
                Assert.Equal("2.7.0.1", c.Manager.GetDeviceVersionInfo(out corrupt).firmwareVer);
            }
        }

        [Fact]
        public void DefaultSettingsDiscardAndRestart()
        {
            using (var unit = Unit())
            {
                var c = new Connection();
                var settings = inReachSE.Tables.Single(t => t.Name == "Settings");
                // Row 3 is set to 10 first. After ApplyDefaultSettings and DiscardReadData it must
                // read 3,60,60.
                Assert.Null(c.Manager.WriteTable(settings, "i,3,10\r\n"));
                c.Manager.ApplyDefaultSettings();
                c.Manager.DiscardReadData();
                Assert.Contains("3,60,60\r\n", c.Manager.ReadTable(settings));

                c.Manager.RaiseEvents = false;
                c.Manager.Restart();
                unit.WaitFor("in application mode", 2);
            }
        }

        [Fact]
        public void DeviceConfigIsAppliedToTheUnitsTables()
        {
            using (Unit())
            {
                var c = new Connection();
                var config = new DeviceConfig();
                config.Load(StandIn.Data("unit-config.xml"));
                var unit = c.Binary();
                Assert.True(config.ApplyUpdates(unit));

                // Table IDs 7, 1, 12 and 13 are read back with their versions, showing what
                // unit-config.xml wrote to each.
                Assert.Equal("1,5,0\r\n2,1,1\r\n3,10,60\r\n", unit.ReadTable(7, 1));
                Assert.Contains("\"base@example.org\"", unit.ReadTable(1, 3));
                Assert.Equal("1,\"Check in\",\"base@example.org\",\"\",\",\"\r\n", unit.ReadTable(12, 1));
                Assert.Equal("65537,1,2,1,0,0,\"Status\",\"\",\"OK,Need help- now\"\r\n", unit.ReadTable(13, 1));

                // The unit's Settings table is version 1, so asking ApplyUpdates for version 2
                // throws.
                var e = Assert.Throws<Exception>(() => DeviceConfig.ApplyUpdates(config.settings, unit, "Settings", 2));
                Assert.Equal("tableInfo.Version 1 != version 2", e.Message);
            }
        }

        [Fact]
        public void ATableVersionTheCodeDoesNotKnowIsNotWritten()
        {
            // With --table 1=7, Contacts reports a version that inReachSE.Tables has no entry for.
            // GetTable gives null, ApplyUpdates gives false, and the absence of any "table 1" line
            // shows that nothing was written.
            using (var unit = Unit("--table", "1=7"))
            {
                var binary = new Connection().Binary();
                Assert.Null(DeviceConfig.GetTable(binary, "contacts"));
                Assert.False(DeviceConfig.ApplyUpdates(new List<string> { "1" }, binary, "Contacts", 3, false));
                Assert.DoesNotContain(unit.Output, l => l.StartsWith("table 1"));
            }
        }

        [Fact]
        public void FlashSerialAndBootLoaderAreReadAndTheUnitShutsDown()
        {
            using (var unit = Unit("--serial", "SN77"))
            {
                var binary = new Connection().Binary();
                // Each data-file line drops its first space-separated field and parses the rest as
                // hex bytes; the first 300 form the image. The ReadFlash assertion shows that
                // address 0x80008000 holds the image's first byte.
                var image = File.ReadAllLines(StandIn.Data("firmware-2.5.0.0.txt"))
                    .SelectMany(l => l.Split(' ').Skip(1).Select(b => Convert.ToByte(b, 16))).Take(300).ToArray();
                Assert.Equal(image.Take(40), binary.ReadFlash(0x80008000, 40));

                Assert.True(binary.EnterBootLoader(), "boot loader");
                Assert.Equal("SN77", binary.GetSerialNumber());
                Assert.Equal("1.0", binary.GetDeviceBootloaderVersion());
                Assert.Equal(image, binary.ReadFlashFromBootloader(0x80008000, 300, 0));
                Assert.True(binary.Shutdown(), "shutdown");
                unit.WaitFor("shut down");
            }
        }
    }
}
