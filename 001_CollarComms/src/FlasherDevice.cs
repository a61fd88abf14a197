/*
 * Drives a firmware flash of the collar. GetQuery fills the unmanaged Device struct with the
 * collar's memory layout, and LoadFirmware parses an Intel HEX file into the unmanaged image
 * m_hexData. WriteDevice then uses both to erase and program each chosen region, verify program
 * memory into m_deviceData and reset the collar. All collar traffic goes through Module1.transact
 * on m_comm, which returns EC_FAILED_IO while not connected. GetQuery has to succeed before
 * WriteDevice, because the layout stays zeroed until then and a zero write block makes WriteDevice
 * fail at once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace CollarComms
{
    /// <summary>
    /// The part of Flasher that talks to the collar: connection state, the firmware image and the
    /// write itself.
    /// </summary>
    public partial class Flasher
    {
        public unsafe Flasher()
        {
            // Module1.alloc returns zeroed unmanaged memory, so every layout field and image size
            // starts at 0 until GetQuery and LoadFirmware fill them.
            m_comm = Module1.alloc<Comm>();
            m_deviceData = Module1.alloc<DeviceData>();
            m_hexData = Module1.alloc<DeviceData>();
            m_device = Module1.alloc<Device>();
            // Program memory is erased and rewritten block by block; the collar's EEPROM and
            // configuration are kept.
            writeFlash = true;
            writeEeprom = false;
            writeConfig = false;
            eraseDuringWrite = true;
        }

        ~Flasher()
        {
            Dispose(false);
        }

        /// <summary>
        /// Asks the connected collar for its version and memory layout.
        /// </summary>
        public unsafe Boolean GetQuery(out DeviceInfo dev_info)
        {
            dev_info = default(DeviceInfo);
            byte[] r;
            // The reply holds the bytes after the status: 2 version bytes, six 32-bit addresses
            // (24 bytes) and two 16-bit sizes (4 bytes), 30 in all; a shorter reply fails rather
            // than reading past the array.
            if (Module1.transact(m_comm, new byte[] { Comm.CMD_QUERY }, out r) != Comm.ErrorCode.OK || r.Length < 30)
                return false;
            Device* d = m_device;
            d->Major = r[0];
            d->Minor = r[1];
            // BitConverter uses host byte order, which matches the collar's little-endian fields
            // on a little-endian machine.
            d->ProgramStart = BitConverter.ToUInt32(r, 2);
            d->ProgramEnd = BitConverter.ToUInt32(r, 6);
            d->EepromStart = BitConverter.ToUInt32(r, 10);
            d->EepromEnd = BitConverter.ToUInt32(r, 14);
            d->ConfigStart = BitConverter.ToUInt32(r, 18);
            d->ConfigEnd = BitConverter.ToUInt32(r, 22);
            d->EraseBlock = BitConverter.ToUInt16(r, 26);
            d->WriteBlock = BitConverter.ToUInt16(r, 28);
            dev_info.major_version = d->Major;
            dev_info.minor_version = d->Minor;
            return true;
        }

        /// <summary>
        /// Reads an Intel HEX file (data, end of file, extended segment and extended linear address
        /// records) into the firmware image. Throws FormatException on a malformed record, a bad
        /// checksum or a missing end of file record.
        /// </summary>
        public unsafe void LoadFirmware(StreamReader file)
        {
            // Frees any earlier image, so each load replaces the previous firmware rather than
            // merging with it.
            Module1.avb(m_hexData);
            uint baseAddress = 0;
            string line;
            while ((line = file.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0)
                    continue;
                // A record is ':' followed by hex pairs, so its length is odd; 11 characters is
                // the minimum of five bytes: count, two address bytes, type and checksum.
                if (line[0] != ':' || line.Length < 11 || line.Length % 2 == 0)
                    throw new FormatException("Not an Intel HEX record: " + line);
                byte[] record = new byte[(line.Length - 1) / 2];
                byte sum = 0;
                for (int i = 0; i < record.Length; i++)
                {
                    record[i] = byte.Parse(line.Substring(1 + i * 2, 2), NumberStyles.HexNumber);
                    sum += record[i];
                }
                int length = record[0];
                // All bytes including the checksum must sum to 0 modulo 256; for ":00000001FF",
                // 0x01 + 0xFF = 0x100 wraps to 0.
                if (record.Length != length + 5 || sum != 0)
                    throw new FormatException("Bad Intel HEX record: " + line);
                // The 16-bit record address is big-endian and is offset by the base from the most
                // recent type 02 or 04 record.
                uint address = (uint)(record[1] << 8 | record[2]);
                switch (record[3])
                {
                    case 0x00:
                        // grow extends the image to cover the record, filling any gap with 0xFF
                        // before the data is copied in.
                        Module1.grow(m_hexData, baseAddress + address + (uint)length);
                        for (int i = 0; i < length; i++)
                            m_hexData->Memory[baseAddress + address + i] = record[4 + i];
                        break;
                    case 0x01:
                        // Stops at the end of file record; any later lines are never read.
                        return;
                    case 0x02:
                        // Segment base: 0x1000 gives 0x10000. Record types not matched by the
                        // switch are skipped.
                        baseAddress = (uint)(record[4] << 8 | record[5]) << 4;
                        break;
                    case 0x04:
                        // Linear base: 0x0001 gives 0x10000.
                        baseAddress = (uint)(record[4] << 8 | record[5]) << 16;
                        break;
                }
            }
            throw new FormatException("Intel HEX file has no end of file record");
        }

        /// <summary>
        /// Writes the loaded firmware: program memory erase block by erase block (each erased
        /// first when eraseDuringWrite), EEPROM and configuration when asked, then verifies program
        /// memory and resets the collar. Each step is reported as it starts and ends.
        /// </summary>
        public unsafe Boolean WriteDevice()
        {
            Device* d = m_device;
            var regions = new List<Tuple<string, uint, uint>>();
            if (writeFlash) regions.Add(Tuple.Create("Writing program memory", d->ProgramStart, d->ProgramEnd));
            if (writeEeprom) regions.Add(Tuple.Create("Writing EEPROM", d->EepromStart, d->EepromEnd));
            if (writeConfig) regions.Add(Tuple.Create("Writing configuration", d->ConfigStart, d->ConfigEnd));
            // A zero write block would keep the address loops below from ever advancing, and an
            // empty image has nothing to write.
            if (m_hexData->Size == 0 || d->WriteBlock == 0)
            {
                IoWithDeviceComplete("Writing device", Comm.ErrorCode.EC_FAILED_IPC, 0);
                return false;
            }

            long total = 0, done = 0;
            foreach (var r in regions)
                total += (r.Item3 - r.Item2) / d->WriteBlock * 2;
            SetProgress(0);

            foreach (var r in regions)
            {
                if (!Step(r.Item1, () =>
                {
                    // Progress and the address advance in the loop's iterator, so blocks skipped
                    // by continue still move the bar.
                    for (uint a = r.Item2; a < r.Item3; a += d->WriteBlock, SetProgress((int)(++done * 100 / total)))
                    {
                        Comm.ErrorCode e;
                        // Erases only at the first write block of each erase block relative to the
                        // region start; with 1024-byte erase and 64-byte write blocks, one ERASE
                        // precedes every 16th PROGRAM.
                        if (eraseDuringWrite && d->EraseBlock != 0 && (a - r.Item2) % d->EraseBlock == 0 &&
                            (e = Command(Comm.CMD_ERASE, a, null)) != Comm.ErrorCode.OK)
                            return e;
                        byte[] block = Image(m_hexData, a, d->WriteBlock);
                        // An all-0xFF block needs no PROGRAM after an erase, because erasing
                        // already leaves those bytes at 0xFF.
                        if (Array.TrueForAll(block, b => b == 0xFF))
                            continue;
                        if ((e = Command(Comm.CMD_PROGRAM, a, block)) != Comm.ErrorCode.OK)
                            return e;
                    }
                    return Comm.ErrorCode.OK;
                }))
                    return false;
            }

            if (writeFlash && !Step("Verifying", () =>
            {
                Module1.avb(m_deviceData);
                // Sized from address 0, so the read-back sits at the same addresses as the HEX
                // image.
                Module1.grow(m_deviceData, d->ProgramEnd);
                for (uint a = d->ProgramStart; a < d->ProgramEnd; a += d->WriteBlock, SetProgress((int)(++done * 100 / total)))
                {
                    byte[] r;
                    Comm.ErrorCode e = Module1.transact(m_comm, Request(Comm.CMD_READ, a, null), out r);
                    if (e != Comm.ErrorCode.OK)
                        return e;
                    for (uint i = 0; i < d->WriteBlock; i++)
                    {
                        m_deviceData->Memory[a + i] = r[i];
                        // Compares against the image, where bytes past its end count as 0xFF; the
                        // first mismatch stops verification.
                        if (r[i] != Image(m_hexData, a + i, 1)[0])
                            return Comm.ErrorCode.EC_FAILED_IPC;
                    }
                }
                return Comm.ErrorCode.OK;
            }))
                return false;

            // Command always sends an address field; RESET passes 0.
            if (!Step("Resetting collar", () => Command(Comm.CMD_RESET, 0, null)))
                return false;
            SetProgress(100);
            return true;
        }

        private bool Step(string msg, Func<Comm.ErrorCode> step)
        {
            IoWithDeviceStart(msg);
            Stopwatch sw = Stopwatch.StartNew();
            Comm.ErrorCode result = step();
            // Elapsed time is rounded to one decimal of a second. Only OK counts as success.
            IoWithDeviceComplete(msg, result, Math.Round(sw.Elapsed.TotalSeconds, 1));
            return result == Comm.ErrorCode.OK;
        }

        private unsafe Comm.ErrorCode Command(byte command, uint address, byte[] data)
        {
            byte[] reply;
            // The reply bytes are dropped; only the status matters to callers.
            return Module1.transact(m_comm, Request(command, address, data), out reply);
        }

        /// <summary>
        /// The command, its address and, where given, the data's length and the data.
        /// </summary>
        private static byte[] Request(byte command, uint address, byte[] data)
        {
            // Layout: command, 4-byte little-endian address, length byte, then the data. The
            // request is 6 bytes even without data, with length 0. PROGRAM at 0x0800 with 64 bytes
            // gives 03 00 08 00 00 40 followed by the data.
            byte[] request = new byte[6 + (data == null ? 0 : data.Length)];
            request[0] = command;
            BitConverter.GetBytes(address).CopyTo(request, 1);
            if (data != null)
            {
                // The length field is one byte, so data over 255 bytes would not fit.
                request[5] = (byte)data.Length;
                data.CopyTo(request, 6);
            }
            return request;
        }

        /// <summary>
        /// Bytes of the image from address; past its end they read as erased (0xFF).
        /// </summary>
        private static unsafe byte[] Image(DeviceData* data, uint address, uint count)
        {
            byte[] bytes = new byte[count];
            for (uint i = 0; i < count; i++)
                bytes[i] = address + i < data->Size ? data->Memory[address + i] : (byte)0xFF;
            return bytes;
        }
    }
}
