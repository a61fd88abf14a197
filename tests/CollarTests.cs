using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using AldeFen.Common.Devices.Usb.Windows;
using CollarComms;
using Xunit;

namespace GardaTo.Tests
{
    /// <summary>
    /// Flasher against the collar stand-in over SocketUSB.
    /// </summary>
    public class CollarTests
    {
        internal static StandIn Collar(params string[] args)
        {
            return new StandIn("Collar.exe", SocketUSB.DevicesVariable,
                new[] { "--firmware", StandIn.Data("collar-1.4.hex") }.Concat(args).ToArray());
        }

        static StreamReader Hex(string text)
        {
            return new StreamReader(new MemoryStream(Encoding.ASCII.GetBytes(text)));
        }

        static DeviceInfo Version(Flasher flasher)
        {
            DeviceInfo info;
            // A failed connection fails the calling test here, so callers can use the returned
            // info directly.
            Assert.True(flasher.Connect(out info));
            return info;
        }

        [Fact]
        public void WriteDeviceInstallsTheFirmwareWithStatusAndProgress()
        {
            using (Collar())
            using (var flasher = new Flasher())
            {
                Assert.Equal(4, Version(flasher).minor_version);
                flasher.LoadFirmware(new StreamReader(StandIn.Data("collar-1.5.hex")));
                var messages = new List<string>();
                var progress = new List<int>();
                flasher.OnStatusMessage += messages.Add;
                flasher.OnProgress += progress.Add;

                Assert.True(flasher.WriteDevice());
                // Each step reports its name, then the same name with " complete" and a newline.
                // The order (write, verify, reset) is part of what the test checks.
                Assert.Equal(new[] { "Writing program memory", "Writing program memory complete\n", "Verifying", "Verifying complete\n",
                    "Resetting collar", "Resetting collar complete\n" }, messages);
                // OrderBy is stable, so this equality holds only if progress never decreases. It
                // must also finish at exactly 100.
                Assert.Equal(progress.OrderBy(p => p), progress);
                Assert.Equal(100, progress.Last());
                var info = Version(flasher);
                Assert.Equal(1, info.major_version);
                Assert.Equal(5, info.minor_version);
            }
        }

        [Fact]
        public void IntelHexAddressRecordsPlaceDataAndTheEndRecordEndsIt()
        {
            using (Collar())
            using (var flasher = new Flasher())
            {
                Version(flasher);
                // Segment 0x0010 puts the version bytes at 0x100; what follows the end record is
                // not read.
                flasher.LoadFirmware(Hex(":020000020010EC\n:020000000107F6\n:00000001FF\n:020000000909EC\n"));
                Assert.True(flasher.WriteDevice());
                Assert.Equal(7, Version(flasher).minor_version);

                flasher.LoadFirmware(Hex(":020000040000FA\n:020100000203F8\n:00000001FF\n"));
                Assert.True(flasher.WriteDevice());
                Assert.Equal(3, Version(flasher).minor_version);
            }
        }

        [Fact]
        public void LoadFirmwareRejectsAMalformedFile()
        {
            using (var flasher = new Flasher())
            {
                // The three inputs are a record whose checksum is off by one (F8 is correct: 0x100
                // − 0x08), a file with no end record, and a record without its leading colon.
                Assert.Throws<FormatException>(() => flasher.LoadFirmware(Hex(":020100000203F9\n:00000001FF\n")));
                Assert.Throws<FormatException>(() => flasher.LoadFirmware(Hex(":020100000203F8\n")));
                Assert.Throws<FormatException>(() => flasher.LoadFirmware(Hex("020100000203FA\n:00000001FF\n")));
            }
        }

        [Fact]
        public void ConnectIsFalseWithNoCollar()
        {
            // Points SocketUSB at an address where the test expects no collar, so Connect must
            // return false rather than throw.
            Environment.SetEnvironmentVariable(SocketUSB.DevicesVariable, "TCP://127.0.0.1:1");
            using (var flasher = new Flasher())
            {
                DeviceInfo info;
                Assert.False(flasher.Connect(out info));
                // The using disposes it a second time: nothing is freed twice.
                flasher.Dispose();
            }
        }

        [Fact]
        public void ACollarThatStopsAnsweringFailsTheWriteWithATimeout()
        {
            using (Collar("--stop-after", "10"))
            using (var flasher = new Flasher())
            {
                Version(flasher);
                flasher.LoadFirmware(new StreamReader(StandIn.Data("collar-1.5.hex")));
                var messages = new List<string>();
                flasher.OnStatusMessage += messages.Add;
                Assert.False(flasher.WriteDevice());
                // On a timeout, the failing step's name is followed by the timeout text in the
                // last status message.
                Assert.StartsWith("Writing program memory Timed out waiting for device (2", messages.Last());
            }
        }
    }
}
