// Stand-in for a collar in its HID boot loader (README, "Stand-ins"): a console program that
// listens on 127.0.0.1, speaks SocketUSB's framing with the collar's vendor and product IDs, and
// answers the boot-loader commands that CollarComms.Comm defines from its own flash, which starts
// as the Intel HEX image it is given. The version it reports is the two bytes at VersionAddress
// of that flash (major, minor), so a written image changes it. RESET drops the connection.
//
// Usage: Collar.exe PORT --firmware FILE.hex [--stop-after N]
//        --stop-after N: the collar stops answering after N commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using AldeFen.Common.Devices.Usb.Windows;
using CollarComms;

namespace Collar
{
    class Program
    {
        const int ReportLength = 64;
        const uint ProgramEnd = 0x8000, EepromStart = 0x10000, EepromEnd = 0x10100, ConfigStart = 0x20000, ConfigEnd = 0x20010;
        const ushort EraseBlock = 0x400, WriteBlock = 32;
        const uint VersionAddress = 0x100;

        static readonly byte[] Flash = Enumerable.Repeat((byte)0xFF, (int)ConfigEnd).ToArray();
        static readonly List<TcpClient> Clients = new List<TcpClient>();
        static int StopAfter = int.MaxValue, Commands;

        static void Main(string[] args)
        {
            for (int i = 1; i < args.Length; i++)
            {
                if (args[i] == "--firmware") LoadHex(args[++i]);
                else if (args[i] == "--stop-after") StopAfter = int.Parse(args[++i]);
            }
            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("listening on 127.0.0.1:{0}, version {1}.{2}", args[0], Flash[VersionAddress], Flash[VersionAddress + 1]);
            while (true)
            {
                var client = listener.AcceptTcpClient();
                lock (Clients) Clients.Add(client);
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        static void LoadHex(string path)
        {
            uint baseAddress = 0;
            foreach (var line in File.ReadAllLines(path).Where(l => l.StartsWith(":")))
            {
                byte[] r = Enumerable.Range(0, (line.Length - 1) / 2).Select(i => byte.Parse(line.Substring(1 + 2 * i, 2), NumberStyles.HexNumber)).ToArray();
                if (r[3] == 0) for (int i = 0; i < r[0]; i++) Flash[baseAddress + (uint)(r[1] << 8 | r[2]) + i] = r[4 + i];
                else if (r[3] == 2) baseAddress = (uint)(r[4] << 8 | r[5]) << 4;
                else if (r[3] == 4) baseAddress = (uint)(r[4] << 8 | r[5]) << 16;
            }
        }

        static void Serve(TcpClient client)
        {
            var stream = client.GetStream();
            try
            {
                SocketUSB.WriteHello(stream, Comm.VendorID, Comm.ProductID, 0x0100, ReportLength, ReportLength);
                byte[] report;
                while ((report = SocketUSB.ReadFrame(stream)) != null)
                {
                    if (++Commands > StopAfter) continue;
                    byte[] reply = Answer(report[1], BitConverter.ToUInt32(report, 2), report.Skip(7).Take(report[6]).ToArray());
                    byte[] input = new byte[ReportLength];
                    input[1] = report[1];
                    reply.CopyTo(input, 2);
                    // A reset drops the connections open when it came, not those made after it.
                    TcpClient[] open;
                    lock (Clients) open = Clients.ToArray();
                    SocketUSB.WriteFrame(stream, input);
                    if (report[1] == Comm.CMD_RESET)
                    {
                        Console.WriteLine("reset, version {0}.{1}", Flash[VersionAddress], Flash[VersionAddress + 1]);
                        Array.ForEach(open, c => c.Close());
                    }
                }
            }
            catch (Exception) { }
            lock (Clients) Clients.Remove(client);
            client.Close();
        }

        /// <summary>The status byte (0 for success) and the reply's fields.</summary>
        static byte[] Answer(byte command, uint address, byte[] data)
        {
            bool inside = address < ConfigEnd;
            switch (command)
            {
                case Comm.CMD_QUERY:
                    var q = new List<byte> { 0, Flash[VersionAddress], Flash[VersionAddress + 1] };
                    foreach (uint v in new uint[] { 0, ProgramEnd, EepromStart, EepromEnd, ConfigStart, ConfigEnd })
                        q.AddRange(BitConverter.GetBytes(v));
                    q.AddRange(BitConverter.GetBytes(EraseBlock));
                    q.AddRange(BitConverter.GetBytes(WriteBlock));
                    return q.ToArray();
                case Comm.CMD_ERASE:
                    if (!inside || address % EraseBlock != 0) return new byte[] { 1 };
                    for (uint i = 0; i < EraseBlock && address + i < Flash.Length; i++) Flash[address + i] = 0xFF;
                    return new byte[] { 0 };
                case Comm.CMD_PROGRAM:
                    if (!inside || data.Length > WriteBlock || address + data.Length > Flash.Length) return new byte[] { 1 };
                    data.CopyTo(Flash, address);
                    return new byte[] { 0 };
                case Comm.CMD_READ:
                    if (!inside || address + WriteBlock > Flash.Length) return new byte[] { 1 };
                    return new byte[] { 0 }.Concat(Flash.Skip((int)address).Take(WriteBlock)).ToArray();
                case Comm.CMD_RESET:
                    return new byte[] { 0 };
            }
            return new byte[] { 2 };
        }
    }
}
