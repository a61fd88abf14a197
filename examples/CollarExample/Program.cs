/*
 * Connects to a collar through Flasher and prints its version, then loads firmware from a .hex
 * file or from the first entry of a .zip. It writes the firmware while printing status and
 * progress, then reconnects to show the version again. The exit code is 0 only when WriteDevice
 * returns true.
 */
using System;
using System.IO;
using System.Linq;
using CollarComms;
using Ionic.Zip;

namespace CollarExample
{
    /// <summary>
    /// Usage: CollarExample.exe FIRMWARE.hex|FIRMWARE.zip, with ALDEFEN_SOCKET_DEVICES naming the collar.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            using (var flasher = new Flasher())
            {
                DeviceInfo info;
                if (!flasher.Connect(out info))
                {
                    Console.WriteLine("no collar connected");
                    return 1;
                }
                Console.WriteLine("collar version " + info.major_version + "." + info.minor_version);

                // As GardaTo loads it: the first entry of a zip, or the file itself.
                var file = args[0].EndsWith(".zip", StringComparison.OrdinalIgnoreCase)
                    ? new StreamReader(ZipFile.Read(args[0]).First().OpenReader())
                    : new StreamReader(args[0]);
                flasher.LoadFirmware(file);
                // Both handlers are attached after LoadFirmware, so nothing LoadFirmware raises is
                // printed.
                flasher.OnStatusMessage += m => Console.WriteLine(m.TrimEnd());
                int shown = -1;
                // A line is printed only when p / 10 changes: 0 prints, 3 and 9 do not, 10 prints
                // and 15 does not, giving about one line per ten percent.
                flasher.OnProgress += p => { if (p / 10 != shown) Console.WriteLine("progress " + p + "%"); shown = p / 10; };
                bool written = flasher.WriteDevice();
                Console.WriteLine("written: " + written);

                // If reconnecting fails, nothing is printed, and the exit code still depends only
                // on written.
                if (flasher.Connect(out info))
                    Console.WriteLine("collar version " + info.major_version + "." + info.minor_version);
                return written ? 0 : 1;
            }
        }
    }
}
