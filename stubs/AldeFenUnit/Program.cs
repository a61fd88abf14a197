// Stand-in for the AldeFen USB unit (README, "Stand-ins"): a console program that listens on
// 127.0.0.1 and speaks SocketUSB's framing. In application mode it answers the DelBin messages
// that AldeFenBinary sends (version, tables, flash, default settings, reset for flash); after
// DELBIN_RESET_DEVICE_FOR_FLASH it reboots into its boot loader, pings until acknowledged and
// answers the boot-loader commands (names, block count, erase, write, read flash, restart,
// shutdown). Tables, settings and flash are held in memory. A reboot drops every connection and
// listens again in the other mode; the firmware version is the text at VersionAddress in flash.
//
// Usage: AldeFenUnit.exe PORT [--firmware FILE] [--serial S] [--table ID=VERSION]...
//        [--no-block-count] [--drop-ack N]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using AldeFen.Common.Devices.Usb.Interfaces.MsgCodes;
using AldeFen.Common.Devices.Usb.Windows;
using Boot = AldeFen.Common.Devices.Usb.Interfaces.MsgCodes.BootLoaderMessageCode;

namespace AldeFenUnit
{
    class Program
    {
        const int ReportLength = 64;
        const uint FlashBase = 0x80000000, BlockSize = 0x8000, VersionAddress = 0x80008000;
        const int TotalBlocks = 16, ProtectedBlocks = 1;

        static readonly object Lock = new object();
        static byte[] Flash = Enumerable.Repeat((byte)0xFF, TotalBlocks * (int)BlockSize).ToArray();
        static readonly Dictionary<byte, byte> TableVersions = new Dictionary<byte, byte>();
        static readonly Dictionary<byte, List<string>> Tables = new Dictionary<byte, List<string>>();
        static readonly List<Connection> Connections = new List<Connection>();
        static string Serial = "AF00000000000001";
        static bool BlockCountSupported = true, BootMode, PingAcked, ShuttingDown;
        static int DropAck = -1, ChunksWritten;
        static TcpListener Listener;

        static void Main(string[] args)
        {
            int port = int.Parse(args[0]);
            foreach (var t in inReachSE.Tables)
                TableVersions[t.TableID] = t.Version;
            Tables[(byte)inReachSE.TableNames.Settings] = new List<string> { "1,0,0", "2,1,1", "3,60,60" };
            for (int i = 1; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--firmware": WriteImage(File.ReadAllLines(args[++i])); break;
                    case "--serial": Serial = args[++i]; break;
                    case "--table":
                        var kv = args[++i].Split('=');
                        TableVersions[byte.Parse(kv[0])] = byte.Parse(kv[1]);
                        break;
                    case "--no-block-count": BlockCountSupported = false; break;
                    case "--drop-ack": DropAck = int.Parse(args[++i]); break;
                }
            }
            BootMode = FirmwareVersion() == null;
            new Thread(Pinger) { IsBackground = true }.Start();

            while (!ShuttingDown)
            {
                Listener = new TcpListener(IPAddress.Loopback, port);
                Listener.Start();
                Console.WriteLine("listening on 127.0.0.1:{0} in {1} mode", port, BootMode ? "boot-loader" : "application");
                try
                {
                    while (true)
                    {
                        new Thread(new Connection(Listener.AcceptTcpClient()).Run) { IsBackground = true }.Start();
                    }
                }
                catch (Exception) { }
                lock (Lock)
                {
                    foreach (var c in Connections) c.Client.Close();
                    Connections.Clear();
                }
                if (!ShuttingDown) Thread.Sleep(1000);
            }
            Console.WriteLine("shut down");
        }

        /// <summary>
        /// After 200 ms, drops every connection and comes back in the given mode, or stays off.
        /// </summary>
        static void Reboot(bool bootMode, bool shutDown = false)
        {
            Console.WriteLine(shutDown ? "shutting down" : "reboot");
            new Thread(() =>
            {
                Thread.Sleep(200);
                BootMode = bootMode;
                PingAcked = false;
                ShuttingDown = shutDown;
                Listener.Stop();
            }).Start();
        }

        static string FirmwareVersion()
        {
            int start = (int)(VersionAddress - FlashBase);
            int end = start;
            while (end < start + 32 && Flash[end] != 0 && Flash[end] != 0xFF) end++;
            return end > start ? Encoding.ASCII.GetString(Flash, start, end - start) : null;
        }

        /// <summary>A firmware text file: each line a hex address and hex bytes.</summary>
        static void WriteImage(IEnumerable<string> lines)
        {
            foreach (var line in lines)
            {
                var parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0) continue;
                uint address = uint.Parse(parts[0], NumberStyles.HexNumber);
                for (int i = 1; i < parts.Length; i++)
                    Flash[address - FlashBase + i - 1] = byte.Parse(parts[i], NumberStyles.HexNumber);
            }
        }

        static void Pinger()
        {
            while (true)
            {
                Thread.Sleep(300);
                Connection[] all;
                lock (Lock)
                {
                    if (!BootMode || PingAcked) continue;
                    all = Connections.ToArray();
                }
                foreach (var c in all) c.SendBoot(Boot.BOOT_CMD_PING);
            }
        }

        static int MaxScript()
        {
            Version v;
            return Version.TryParse(FirmwareVersion(), out v) && v >= new Version(2, 6, 0, 1) ? 2046 : 1022;
        }

        static ushort Sum(byte[] d, int start, int length)
        {
            uint sum = 0;
            for (int i = 0; i < length; i += 2)
                sum += d[start + i] + (i + 1 < length ? d[start + i + 1] * 256u : 0);
            return (ushort)(65536 - (ushort)sum);
        }

        static byte Xor(byte[] d, int start, int length)
        {
            byte x = 0;
            for (int i = 0; i < length; i++) x ^= d[start + i];
            return x;
        }

        static ushort U16(byte[] d, int o) { return (ushort)(d[o] | d[o + 1] << 8); }
        static uint U32(byte[] d, int o) { return U16(d, o) | (uint)U16(d, o + 2) << 16; }

        class Connection
        {
            public readonly TcpClient Client;
            readonly NetworkStream Stream;
            readonly List<byte> Buffer = new List<byte>();
            Boot FlashCommand = Boot.BOOT_CMD_PFLASH;
            bool ExpectChunk;

            public Connection(TcpClient client)
            {
                Client = client;
                Stream = client.GetStream();
            }

            public void Run()
            {
                try
                {
                    lock (this) SocketUSB.WriteHello(Stream, DeviceInfoConstants.AldeFenVendorID, DeviceInfoConstants.InReach2ProductID, 0x0100, ReportLength, ReportLength);
                    lock (Lock) Connections.Add(this);
                    byte[] report;
                    while ((report = SocketUSB.ReadFrame(Stream)) != null)
                    {
                        Buffer.AddRange(report.Skip(3).Take(report[2]));
                        lock (Lock)
                        {
                            if (BootMode) ParseBoot(); else ParseDelBin();
                        }
                    }
                }
                catch (Exception) { }
                lock (Lock) Connections.Remove(this);
                Client.Close();
            }

            /// <summary>Sends data as input reports: report ID, 0x20, length, up to 61 bytes.</summary>
            void SendReports(byte[] data)
            {
                int offset = 0;
                do
                {
                    int chunk = Math.Min(ReportLength - 3, data.Length - offset);
                    byte[] report = new byte[ReportLength];
                    report[1] = 0x20;
                    report[2] = (byte)chunk;
                    Array.Copy(data, offset, report, 3, chunk);
                    lock (this) SocketUSB.WriteFrame(Stream, report);
                    offset += chunk;
                } while (offset < data.Length);
            }

            public void SendBoot(Boot command, byte[] payload = null)
            {
                payload = payload ?? new byte[0];
                byte[] d = new byte[payload.Length + 4];
                d[0] = 0x8C;
                d[1] = 0xFD;
                d[2] = (byte)command;
                payload.CopyTo(d, 3);
                d[d.Length - 1] = Xor(d, 0, d.Length - 1);
                try { SendReports(d); } catch (Exception) { }
            }

            void SendDelBin(DelBinMessages code, byte[] data = null)
            {
                int length = data == null || data.Length == 0 ? 0 : data.Length + 4;
                byte[] m = new byte[8 + length];
                BitConverter.GetBytes((ushort)0xFEDB).CopyTo(m, 0);
                BitConverter.GetBytes((ushort)code).CopyTo(m, 2);
                BitConverter.GetBytes((ushort)length).CopyTo(m, 4);
                BitConverter.GetBytes(Sum(m, 0, 6)).CopyTo(m, 6);
                if (length > 0)
                {
                    data.CopyTo(m, 8);
                    BitConverter.GetBytes(Sum(data, 0, data.Length)).CopyTo(m, m.Length - 4);
                    BitConverter.GetBytes((ushort)0xBCED).CopyTo(m, m.Length - 2);
                }
                SendReports(m);
            }

            /// <summary>Sends data in messages of at most 200 bytes, then an empty one.</summary>
            void SendInParts(DelBinMessages code, byte[] data)
            {
                for (int o = 0; o < data.Length; o += 200)
                    SendDelBin(code, data.Skip(o).Take(200).ToArray());
                SendDelBin(code);
            }

            void ParseDelBin()
            {
                while (Buffer.Count > 0)
                {
                    // Anything that does not start a DelBin header, such as a boot-loader
                    // command, is dropped.
                    byte[] head = Buffer.Take(8).ToArray();
                    if (head[0] != 0xDB || (head.Length > 1 && head[1] != 0xFE) || (head.Length == 8 && U16(head, 6) != Sum(head, 0, 6)))
                    {
                        Buffer.Clear();
                        return;
                    }
                    if (head.Length < 8) return;
                    int length = U16(head, 4);
                    if (Buffer.Count < 8 + length) return;
                    byte[] body = Buffer.Skip(8).Take(length).ToArray();
                    Buffer.RemoveRange(0, 8 + length);
                    byte[] data = null;
                    if (length > 0)
                    {
                        if (length < 4 || U16(body, length - 2) != 0xBCED || U16(body, length - 4) != Sum(body, 0, length - 4))
                            continue;
                        data = body.Take(length - 4).ToArray();
                    }
                    HandleDelBin((DelBinMessages)U16(head, 2), data);
                }
            }

            void HandleDelBin(DelBinMessages code, byte[] data)
            {
                switch (code)
                {
                    case DelBinMessages.DELBIN_VERSION:
                        byte[] v = new byte[180];
                        BitConverter.GetBytes(FlashBase).CopyTo(v, 0);
                        Encoding.ASCII.GetBytes("AldeFen").CopyTo(v, 4);
                        Encoding.ASCII.GetBytes("inReach SE").CopyTo(v, 36);
                        Encoding.ASCII.GetBytes(FirmwareVersion()).CopyTo(v, 68);
                        Encoding.ASCII.GetBytes(Serial).CopyTo(v, 148);
                        SendDelBin(code, v);
                        break;
                    case DelBinMessages.DELBIN_TABLE_VERSION:
                        byte version;
                        SendDelBin(code, new[] { TableVersions.TryGetValue(data[0], out version) ? version : (byte)255 });
                        break;
                    case DelBinMessages.DELBIN_READ_TABLE:
                        // A read of another version than the unit's gets no reply.
                        if (TableVersions[data[0]] != data[1]) break;
                        SendInParts(code, Encoding.UTF8.GetBytes(string.Concat(Rows(data[0]).Select(r => r + "\r\n"))));
                        break;
                    case DelBinMessages.DELBIN_WRITE_TABLE:
                        string error = WriteTable(data[0], data[1], Encoding.UTF8.GetString(data, 2, data.Length - 2));
                        SendDelBin(code, error == null ? null : Encoding.UTF8.GetBytes(error));
                        break;
                    case DelBinMessages.DELBIN_READ_FLASH:
                        SendInParts(code, Flash.Skip((int)(U32(data, 0) - FlashBase)).Take((int)U32(data, 4)).ToArray());
                        break;
                    case DelBinMessages.DELBIN_APPLY_DEFAULT_SETTINGS:
                        var settings = Rows((byte)inReachSE.TableNames.Settings);
                        for (int i = 0; i < settings.Count; i++)
                        {
                            var f = settings[i].Split(',');
                            if (f.Length >= 3) settings[i] = f[0] + "," + f[2] + "," + f[2];
                        }
                        break;
                    case DelBinMessages.DELBIN_RESET_DEVICE_FOR_FLASH:
                        Reboot(true);
                        break;
                }
            }

            static List<string> Rows(byte table)
            {
                List<string> rows;
                if (!Tables.TryGetValue(table, out rows)) Tables[table] = rows = new List<string>();
                return rows;
            }

            /// <summary>
            /// Runs a script of "i,ID,..." (insert or replace the row with that ID; a setting
            /// keeps its default), "d,ID" and "d,*" lines. Returns the error text, or null.
            /// </summary>
            static string WriteTable(byte table, byte version, string script)
            {
                byte current;
                if (!TableVersions.TryGetValue(table, out current)) return "Unknown table " + table;
                if (current != version) return "Table " + table + " is version " + current + ", not " + version;
                if (Encoding.UTF8.GetByteCount(script) >= MaxScript()) return "Script too long";
                var rows = Rows(table);
                var lines = script.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var line in lines)
                {
                    string row = line.Length > 2 ? line.Substring(2) : "";
                    string id = row.Split(',')[0];
                    int at = rows.FindIndex(r => r.Split(',')[0] == id);
                    if (line.StartsWith("d,*")) rows.Clear();
                    else if (line.StartsWith("d,")) { if (at >= 0) rows.RemoveAt(at); }
                    else if (line.StartsWith("i,"))
                    {
                        if (table == (byte)inReachSE.TableNames.Settings && at >= 0)
                            row = row + "," + rows[at].Split(',').Last();
                        if (at >= 0) rows[at] = row; else rows.Add(row);
                    }
                    else return "Bad command: " + line;
                }
                Console.WriteLine("table {0} v{1}: {2} line(s) in {3} bytes", table, version, lines.Length, Encoding.UTF8.GetByteCount(script));
                return null;
            }

            void ParseBoot()
            {
                while (true)
                {
                    if (ExpectChunk)
                    {
                        if (Buffer.Count < 268) return;
                        byte[] frame = Buffer.Take(268).ToArray();
                        Buffer.RemoveRange(0, 268);
                        ExpectChunk = false;
                        uint address = U32(frame, 0);
                        uint check = address;
                        for (int i = 8; i < 264; i++) check ^= frame[i];
                        if (check == U32(frame, 4)) ProgramChunk(address, frame, 8, (int)U32(frame, 264));
                        continue;
                    }
                    if (Buffer.Count == 0) return;
                    if (Buffer[0] != 0x9C) { Buffer.Clear(); return; }
                    if (Buffer.Count < 4) return;
                    byte code = Buffer[1];
                    if (Buffer[2] != 0xFD || Buffer[3] != (0x61 ^ code)) { Buffer.Clear(); return; }
                    int need = code == 0x12 ? (Buffer.Count >= 10 ? 11 + U16(Buffer.ToArray(), 8) : 10)
                        : code == (byte)Boot.BOOT_CMD_READFLASH ? 15 : 4;
                    if (Buffer.Count < need) return;
                    byte[] cmd = Buffer.Take(need).ToArray();
                    Buffer.RemoveRange(0, need);
                    HandleBoot(code, cmd);
                }
            }

            void ProgramChunk(uint address, byte[] data, int start, int count)
            {
                if (ChunksWritten++ == DropAck)
                {
                    Console.WriteLine("dropping the acknowledgement of chunk {0}", DropAck);
                    return;
                }
                Array.Copy(data, start, Flash, address - FlashBase, count);
                SendBoot(FlashCommand);
            }

            void HandleBoot(byte code, byte[] cmd)
            {
                switch ((Boot)code)
                {
                    case Boot.BOOT_CMD_PING: PingAcked = true; break;
                    case Boot.BOOT_CMD_PRODUCT_NAME: Reply(code, Fixed("inReach SE", 24)); break;
                    case Boot.BOOT_CMD_FIRMWARE_VERSION: Reply(code, Fixed(FirmwareVersion() ?? "", 24)); break;
                    case Boot.BOOT_CMD_BOOTLOADER_VERSION: Reply(code, Encoding.ASCII.GetBytes("1.0")); break;
                    case Boot.BOOT_CMD_IMEI: Reply(code, Fixed(Serial, 16)); break;
                    case Boot.BOOT_CMD_BLOCK_COUNT:
                        if (!BlockCountSupported) break;
                        byte[] counts = new byte[8];
                        BitConverter.GetBytes(TotalBlocks).CopyTo(counts, 0);
                        BitConverter.GetBytes(TotalBlocks - ProtectedBlocks).CopyTo(counts, 4);
                        Reply(code, counts);
                        break;
                    case Boot.BOOT_CMD_EDEFFLASH:
                    case Boot.BOOT_CMD_EALLFLASH:
                        SendBoot((Boot)code);
                        for (int b = code == (byte)Boot.BOOT_CMD_EALLFLASH ? 0 : ProtectedBlocks; b < TotalBlocks; b++)
                        {
                            for (int i = 0; i < BlockSize; i++) Flash[b * BlockSize + i] = 0xFF;
                            SendBoot(Boot.BOOT_CMD_BLOCK_ERASED);
                        }
                        SendBoot(Boot.BOOT_CMD_TASK_COMPLETE);
                        break;
                    case Boot.BOOT_CMD_PFLASH:
                    case Boot.BOOT_CMD_BFLASH:
                        FlashCommand = (Boot)code;
                        SendBoot(FlashCommand);
                        SendBoot(FlashCommand);
                        break;
                    case (Boot)0x12:
                        // Fast write: address, length, data, then an XOR over all of them.
                        if (Xor(cmd, 4, cmd.Length - 5) == cmd[cmd.Length - 1])
                            ProgramChunk(U32(cmd, 4), cmd, 10, U16(cmd, 8));
                        break;
                    case Boot.BOOT_CMD_WRITE:
                        ExpectChunk = true;
                        SendBoot(FlashCommand);
                        break;
                    case Boot.BOOT_CMD_EOF: Console.WriteLine("firmware written: {0}", FirmwareVersion()); break;
                    case Boot.BOOT_CMD_READFLASH:
                        if (Xor(cmd, 4, 10) != cmd[14]) break;
                        uint address = U32(cmd, 8);
                        int size = U16(cmd, 12);
                        byte[] block = new byte[268];
                        BitConverter.GetBytes(address).CopyTo(block, 0);
                        Array.Copy(Flash, address - FlashBase, block, 8, size);
                        BitConverter.GetBytes(Xor(block, 8, 256) ^ address).CopyTo(block, 4);
                        BitConverter.GetBytes(size).CopyTo(block, 264);
                        SendBoot((Boot)code);
                        SendReports(block);
                        SendBoot(Boot.BOOT_CMD_TASK_COMPLETE);
                        break;
                    case Boot.BOOT_CMD_RESTART:
                        SendBoot((Boot)code);
                        Reboot(FirmwareVersion() == null);
                        break;
                    case Boot.BOOT_CMD_SHUTDOWN:
                        Reply(code, null);
                        Reboot(true, true);
                        break;
                }
            }

            void Reply(byte code, byte[] data)
            {
                SendBoot((Boot)code, data);
                SendBoot(Boot.BOOT_CMD_TASK_COMPLETE);
            }

            static byte[] Fixed(string text, int length)
            {
                byte[] b = new byte[length];
                Encoding.ASCII.GetBytes(text).Take(length).ToArray().CopyTo(b, 0);
                return b;
            }
        }
    }
}
