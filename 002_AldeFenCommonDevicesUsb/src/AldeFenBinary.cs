/*
 * Talks to a USB HID device in two framed protocols that share the same input and output reports.
 * The first is an application protocol of checksummed messages with a header and a trailer (Send,
 * Receive, SendRequestReceiveResponse), used for version, table and flash reads. The second is a
 * bootloader protocol of short command frames with XOR checks, used to erase, write and read
 * flash. Reads and writes go through Write and Read, which split data into reports carrying a
 * length byte at index 2 and the payload from index 3. Most methods that wait for replies run
 * inside ProcessInputReports, which turns input reports on for the call and restores the earlier
 * setting afterwards. A firmware update runs in a fixed order: enter the bootloader (rebooting and
 * waiting for the device to reappear if needed), read the block count, parse the text firmware
 * into address blocks, erase, write chunk by chunk with one retry per chunk, then restart on
 * success.
 */
using System;
using System.Linq;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Threading;
using AldeFen.Common.Devices.Usb.Interfaces;
using System.Collections.Generic;
using log4net;
using System.Globalization;
using AldeFen.Common.Devices.Usb.Interfaces.MsgCodes;
using MsgCodes = AldeFen.Common.Devices.Usb.Interfaces.MsgCodes;

namespace AldeFen.Common.Devices.Usb
{
    public class AldeFenBinary : IDisposable
    {
        private static readonly log4net.ILog _log =
            log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Source of device add and remove notifications; EnterBootLoader subscribes to it only for
        /// the duration of one reboot.
        /// </summary>
        private IDeviceChangedEvent _deviceChangedEventClass;
        private IConnectedDevices _connectedDevicesMgr;

        /// <summary>
        /// Every forwarding property, frame exchange and bootloader command goes through this
        /// device; Dispose sets it to null.
        /// </summary>
        public IDevice Device { get; private set; }

        public ushort VendorID { get { return Device.VendorID; } }
        public ushort ProductID { get { return Device.ProductID; } }
        public ushort VersionNumber { get { return Device.VersionNumber; } }
        public string DevicePath { get { return Device.DevicePath; } }
        public bool IsOpen { get { return Device.IsOpen; } }

        public AldeFenBinary(IDevice device, IDeviceChangedEvent eventMgr, IConnectedDevices connectedDevices)
        {
            this.Device = device;
            this._deviceChangedEventClass = eventMgr;
            this._connectedDevicesMgr = connectedDevices;
        }

        /// <summary>
        /// Only drops the device reference; it does not call Close on the device.
        /// </summary>
        public void Dispose()
        {
            Device = null;
        }


        /// <summary>
        /// Work run by ProcessInputReports while input reports are enabled; each caller casts the
        /// returned object to its own result type.
        /// </summary>
        public delegate object InputReportProcessor();

        /// <summary>
        /// Verdict of a ResponseMatch on one received message inside SendRequestReceiveResponse.
        /// </summary>
        public enum MatchResult
        {
            /// <summary>
            /// Ignored; the wait goes on within the remaining time.
            /// </summary>
            Unmatched,
            /// <summary>
            /// Accepted as one piece of a multi-message reply; the timeout clock restarts.
            /// </summary>
            Partial,
            /// <summary>
            /// Ends the wait, and this message is returned.
            /// </summary>
            Complete,
        }

        public delegate MatchResult ResponseMatch(Message msg);

        /// <summary>
        /// Asks for a 180-byte version record and slices it into fixed-width fields; a reply of any
        /// other length, or no reply, gives null.
        /// </summary>
        public DeviceVersion GetDeviceVersion()
        {
            if (!this.IsOpen)
            {
                throw new IOException("The device has not been opened");
            }

            Message request = new Message() { MessageCode = MsgCodes.DelBinMessages.DELBIN_VERSION };
            var response = SendRequestReceiveResponse(request, DefaultTimeout, null);
            // The offsets below tile the record exactly: 4 bytes of address, then
            // 32+32+32+48+16+16 string bytes, ending at 4+176 = 180.
            if (response != null && response.Data.Length == 180)
            {
                return new DeviceVersion
                {
                    gpsFwMemAddress = response.GetValue32(0),
                    companyName = response.GetString(4, 32),
                    productName = response.GetString(36, 32),
                    firmwareVer = response.GetString(68, 32),
                    gpsFirmware = response.GetString(100, 48),
                    serialNum = response.GetString(148, 16),
                    extraInfo = response.GetString(164, 16),
                };
            }

            return null;
        }

        public byte? TableVersion(byte table)
        {
            if (!this.IsOpen)
            {
                throw new IOException("The device has not been opened");
            }

            Message request = new Message() { MessageCode = MsgCodes.DelBinMessages.DELBIN_TABLE_VERSION, Data = new byte[] { table } };
            var response = SendRequestReceiveResponse(request, DefaultTimeout, null);
            // Three outcomes: no reply gives null, a reply without data gives 0, and otherwise the
            // first data byte is the version.
            return (response != null) ? ((byte?)(response.Data != null ? response.Data[0] : 0)) : null;
        }

        /// <summary>
        /// Reads a table that the device streams as several messages with the request's code; each
        /// carries a slice of UTF-8 text, and a message with no data marks the end.
        /// </summary>
        public String ReadTable(byte table, byte version)
        {
            if (!this.IsOpen)
            {
                throw new IOException("The device has not been opened");
            }

            Message request = new Message()
            {
                MessageCode = MsgCodes.DelBinMessages.DELBIN_READ_TABLE,
                Data = new byte[] {table, version}
            };

            // Filled by the match callback as pieces arrive; SendRequestReceiveResponse returns
            // only the final, data-less message, so the text is kept here.
            StringBuilder sb = new StringBuilder();
            var response = SendRequestReceiveResponse(request, DefaultTimeout, (m) =>
            {
                if (m.MessageCode != request.MessageCode)
                {
                    return MatchResult.Unmatched;
                }
                // Receive leaves Data null when the header length is 0, so an empty message is the
                // terminator.
                if (m.Data == null)
                {
                    return MatchResult.Complete;
                }

                sb.Append(Encoding.UTF8.GetString(m.Data));
                return MatchResult.Partial;
            });

            // If the terminator never arrived, the text gathered so far is dropped and null is
            // returned.
            return (response != null) ? sb.ToString() : null;
        }

        /// <summary>
        /// Drains pending input reports until a read waits 2000 ms without data, then restores the
        /// previous input-report setting; does nothing when the device is closed.
        /// </summary>
        public void DiscardReadData()
        {
            if (!this.IsOpen)
            {
                return;
            }

            bool prior = Device.EnableInputReports;
            try
            {
                Device.EnableInputReports = true;
                while (Device.ReadInputReport(2000) != null) ;
            }
            finally
            {
                Device.EnableInputReports = prior;
            }
        }

        /// <summary>
        /// Payload is the table number, the version, then the script as UTF-8; for example, a
        /// 10-byte script gives a 12-byte payload. The device's reply text is returned, or a fixed
        /// message when no reply comes.
        /// </summary>
        public string WriteTable(byte table, byte version, String script)
        {
            Message request = new Message()
            {
                MessageCode = MsgCodes.DelBinMessages.DELBIN_WRITE_TABLE,
                Data = new byte[Encoding.UTF8.GetByteCount(script) + 2]
            };

            request.Data[0] = table;
            request.Data[1] = version;
            Encoding.UTF8.GetBytes(script).CopyTo(request.Data, 2);

            // Writes get three times the default, 5400 ms, for the device to answer.
            int milliseconds = DefaultTimeout * 3;
            var response = SendRequestReceiveResponse(request, milliseconds, null);
            if (response == null)
            {
                return "Response not received.";
            }
            // A reply with no data yields null, which is distinct from the timeout text above.
            return (response.Data != null) ? Encoding.UTF8.GetString(response.Data) : null;
        }

        /// <summary>
        /// Same exchange as WriteTable, but the caller's bytes are sent unchanged as the payload
        /// under the same message code.
        /// </summary>
        public string WriteTableBytes(byte[] bytesWithTableEncoded)
        {
            Message request = new Message()
            {
                MessageCode = MsgCodes.DelBinMessages.DELBIN_WRITE_TABLE,
                Data = bytesWithTableEncoded
            };

            int milliseconds = DefaultTimeout * 3;
            var response = SendRequestReceiveResponse(request, milliseconds, null);
            if (response == null)
            {
                return "Response not received.";
            }
            return (response.Data != null) ? Encoding.UTF8.GetString(response.Data) : null;
        }

        /// <summary>
        /// Request payload is the 32-bit address followed by the 32-bit size; the device streams
        /// the contents as messages with the same code, ended by one with no data.
        /// </summary>
        public byte[] ReadFlash(uint address, uint size)
        {
            if (!this.IsOpen)
            {
                throw new IOException("The device has not been opened");
            }

            Message request = new Message() { MessageCode = MsgCodes.DelBinMessages.DELBIN_READ_FLASH, };
            request.Data = new byte[8];
            Array.Copy(BitConverter.GetBytes(address), 0, request.Data, 0, 4);
            Array.Copy(BitConverter.GetBytes(size), 0, request.Data, 4, 4);
            // Keeps the wire order little-endian even on a big-endian host, matching SetValue and
            // GetValue32 elsewhere.
            if (!BitConverter.IsLittleEndian)
            {
                Array.Reverse(request.Data, 0, 4);
                Array.Reverse(request.Data, 4, 4);
            }

            // Collects each partial message's data in arrival order; ms.ToArray then gives the
            // concatenation.
            MemoryStream ms = new MemoryStream();
            BinaryWriter bw = new BinaryWriter(ms);
            var response = SendRequestReceiveResponse(request, DefaultTimeout, (m) =>
            {
                if (m.MessageCode != request.MessageCode)
                {
                    return MatchResult.Unmatched;
                }
                if (m.Data == null)
                {
                    return MatchResult.Complete;
                }

                bw.Write(m.Data);
                return MatchResult.Partial;
            });

            // Without the empty end message, the bytes gathered so far are discarded.
            return (response != null) ? ms.ToArray() : null;
        }

        /// <summary>
        /// Reads flash through the bootloader in blocks of at most 256 bytes. Each block is checked
        /// by its echoed address, its echoed size and an XOR check, and any failed block makes the
        /// whole result null. For example, size 600 at 0x1000 reads 256 bytes at 0x1000, 256 at
        /// 0x1100, then 88 at 0x1200. A size of 0 returns an empty array.
        /// </summary>
        public byte[] ReadFlashFromBootloader(uint address, uint size, uint key)
        {
            if (!this.IsOpen)
            {
                throw new IOException("The device has not been opened");
            }

            List<byte> data = new List<byte>();
            while (size > 0)
            {
                ushort blockSize = (ushort)Math.Min(size, 256);

                // Command payload is the key at 0, the address at 4 and the block size at 8, all
                // little-endian, 10 bytes in total.
                byte[] payload = new byte[10];
                SetValue(payload, 0, key);
                SetValue(payload, 4, address);
                SetValue(payload, 8, blockSize);

                var bytes = ProcessInputReports(() =>
                {
                    // The command reply must carry the same code; the block data then arrives as
                    // raw report payloads, not as bootloader frames.
                    SendBootLoaderCommand(BootLoaderMessageCode.BOOT_CMD_READFLASH, DefaultTimeout, payload);
                    var response = ReadBootLoaderResponse(BootLoaderMessageCode.BOOT_CMD_READFLASH, DefaultTimeout);
                    if (response == null)
                    {
                        return null;
                    }

                    // Always 268 bytes whatever blockSize is: address (4), check (4), 256 data
                    // bytes, size (4).
                    byte[] blockData = new byte[256 + 8 + 4];
                    int offset = 0;
                    // Reports are concatenated until exactly 268 bytes arrive; a timeout, or a
                    // report that would overshoot, fails the block.
                    while (offset != blockData.Length)
                    {
                        byte[] received = Read(DefaultTimeout);
                        if (received == null || offset + received.Length > blockData.Length)
                        {
                            return null;
                        }

                        Array.Copy(received, 0, blockData, offset, received.Length);
                        offset += received.Length;
                    }

                    if (GetValue32(blockData, 0) != address)
                    {
                        return null;
                    }
                    // The size word sits in the last four bytes, at offset 264.
                    if (GetValue32(blockData, (blockData.Length - 4)) != blockSize)
                    {
                        return null;
                    }

                    // The check word is the XOR of all 256 data bytes, widened to 32 bits and
                    // XORed with the address, so only its low byte depends on the data. Unused
                    // data bytes of a short block are included.
                    if (GetValue32(blockData, 4) != (BootloaderCheckSum(blockData, 8, 256) ^ address))
                    {
                        return null;
                    }

                    // Moves the real data to the front and trims it; for example, an 88-byte block
                    // keeps bytes 8 through 95.
                    Array.Copy(blockData, 8, blockData, 0, blockSize);
                    Array.Resize(ref blockData, blockSize);

                    // Each block must also end with a task-complete reply before the next block is
                    // requested.
                    var finishedResponse = ReadBootLoaderResponse(BootLoaderMessageCode.BOOT_CMD_TASK_COMPLETE, DefaultTimeout);
                    if (finishedResponse == null)
                    {
                        return null;
                    }
                    return blockData;
                });
                if (bytes == null)
                {
                    return null;
                }

                // The address advances by the block just read, so the next payload asks for the
                // following bytes.
                data.AddRange((byte[])bytes);
                size -= blockSize;
                address += blockSize;
            }

            return data.ToArray();
        }

        /// <summary>
        /// Sends without waiting for any reply.
        /// </summary>
        public void ApplyDefaultSettings()
        {
            Message msg = new Message { MessageCode = MsgCodes.DelBinMessages.DELBIN_APPLY_DEFAULT_SETTINGS };
            Send(msg, DefaultTimeout);
        }

        /// <summary>
        /// Only sends the request; EnterBootLoader handles closing, waiting for the device to be
        /// added again, and reopening.
        /// </summary>
        public void RebootIntoBootLoader()
        {
            Message msg = new Message { MessageCode = MsgCodes.DelBinMessages.DELBIN_RESET_DEVICE_FOR_FLASH };
            Send(msg, DefaultTimeout);
        }

        /// <summary>
        /// Returns true at once if the device already answers as a bootloader, either with a ping
        /// it sends unprompted or with a product-name reply. Otherwise it reboots the device, waits
        /// up to 10 s for a device-added event, reopens the device and checks again. On timeout the
        /// device is still reopened, but false is returned.
        /// </summary>
        public bool EnterBootLoader()
        {
            _log.Debug("EnterBootLoader()");
            if (AckPing())
            {
                return true;
            }
            if (GetDeviceProductName() != null)
            {
                return true;
            }
            AutoResetEvent deviceReconnect = new AutoResetEvent(false);

            // Any added device sets the event; the handler does not check which device was added.
            DeviceChangedHandler handler = (p, t) =>
            {
                _log.Debug("AutoResetEvent device changed: " + t);
                if (t == DeviceChangeType.DeviceAdded)
                {
                    deviceReconnect.Set();
                }
            };


            try
            {
                // Subscribed before the reboot request so that an add event raised during the
                // reboot is not missed.
                _deviceChangedEventClass.DeviceChange += handler;
                
                _log.Debug("Reboot into bootloader...");
                RebootIntoBootLoader();
                _log.Debug("Closing...");
                // Closed before the wait; Open below reopens it through the same IDevice after the
                // add event.
                Device.Close();
                int timeout = 10000;
                _log.Debug("Beginning wait for AutoResetEvent ("+timeout+" ms)");
                if (!deviceReconnect.WaitOne(timeout))
                {
                    _log.Warn("AutoResetEvent timed out");
                    Device.Open();
                    return false;
                }

                Device.Open();

                if (AckPing())
                {
                    return true;
                }

                _log.Debug("Verifying in bootloader by getting product name...");
                return GetDeviceProductName() != null;
            }
            finally
            {
                // Unsubscribes on every exit path, including exceptions thrown by Close or Open.
                _deviceChangedEventClass.DeviceChange -= handler;
            }
        }

        /// <summary>
        /// Bootloader query: send the command, get a reply with the same code, then a task-complete
        /// reply. Only a 16-byte reply is accepted, decoded as ASCII with trailing NULs removed.
        /// </summary>
        public String GetSerialNumber()
        {
            return (String)ProcessInputReports(() =>
            {
                BootLoaderResponse response = SendBootLoaderCommand(BootLoaderMessageCode.BOOT_CMD_IMEI, true,
                                                                    DefaultTimeout);
                if (response != null && response.Data != null && response.Data.Length == 16)
                {
                    return Encoding.ASCII.GetString(response.Data).TrimEnd('\0');
                }
                return null;
            });
        }

        /// <summary>
        /// Same exchange as GetSerialNumber, but the reply must be exactly 24 bytes;
        /// EnterBootLoader treats a non-null result as proof that the bootloader is answering.
        /// </summary>
        public String GetDeviceProductName()
        {
            return (String)ProcessInputReports(() =>
            {
                BootLoaderResponse response = SendBootLoaderCommand(BootLoaderMessageCode.BOOT_CMD_PRODUCT_NAME, true,
                                                                    DefaultTimeout);
                if (response != null && response.Data != null && response.Data.Length == 24)
                {
                    return Encoding.ASCII.GetString(response.Data).TrimEnd('\0');
                }
                return null;
            });
        }

        /// <summary>
        /// Same pattern as GetDeviceProductName, with a 24-byte reply.
        /// </summary>
        public String GetDeviceFirmwareVersion()
        {
            return (String)ProcessInputReports(() =>
            {
                BootLoaderResponse response = SendBootLoaderCommand(BootLoaderMessageCode.BOOT_CMD_FIRMWARE_VERSION, true,
                                                                    DefaultTimeout);
                if (response != null && response.Data != null && response.Data.Length == 24)
                {
                    return Encoding.ASCII.GetString(response.Data).TrimEnd('\0');
                }
                return null;
            });
        }

        /// <summary>
        /// Accepts a reply of any length and does not trim trailing NULs.
        /// </summary>
        public String GetDeviceBootloaderVersion()
        {
            return (String)ProcessInputReports(() =>
            {
                BootLoaderResponse response = SendBootLoaderCommand(BootLoaderMessageCode.BOOT_CMD_BOOTLOADER_VERSION, true,
                                                                    DefaultTimeout);
                if (response != null && response.Data != null)
                {
                    return Encoding.ASCII.GetString(response.Data);
                }
                return null;
            });
        }

        /// <summary>
        /// Reads one reply within the timeout and ignores the outcome. It is not wrapped in
        /// ProcessInputReports, so input reports keep whatever setting they have.
        /// </summary>
        public void Restart()
        {
            SendBootLoaderCommand(BootLoaderMessageCode.BOOT_CMD_RESTART, false, DefaultTimeout);
        }

        /// <summary>
        /// True only when both the command reply and the task-complete reply arrive.
        /// </summary>
        public bool Shutdown()
        {
            return (bool)ProcessInputReports(() => SendBootLoaderCommand(BootLoaderMessageCode.BOOT_CMD_SHUTDOWN, true, DefaultTimeout) != null);
        }

        /// <summary>
        /// Expects the bootloader to be sending PING frames on its own, so the first read must be
        /// one. It then answers with a PING and reads away leftover pings until a read sees another
        /// frame or times out.
        /// </summary>
        public bool AckPing()
        {
            return (bool)ProcessInputReports(() =>
            {
                if (ReadBootLoaderResponse(BootLoaderMessageCode.BOOT_CMD_PING, DefaultTimeout) != null)
                {
                    int count = 0;
                    // send PING command
                    SendBootLoaderCommand(BootLoaderMessageCode.BOOT_CMD_PING, DefaultTimeout);
                    // terminate ping by reseting this
                    Device.EnableInputReports = false;
                    Device.EnableInputReports = true;
                    // consume anything left in our buffer for sure
                    while (ReadBootLoaderResponse(BootLoaderMessageCode.BOOT_CMD_PING, DefaultTimeout) != null)
                    {
                        // count is checked before it is incremented, so leftover pings 1 through 6
                        // pass and a seventh in a row fails.
                        if (count++ > 5)
                        {
                            _log.Debug("Device failed to stop pinging when requested");
                            return false;
                        }
                    }
                    // Success is reached only after one read times out or sees a different frame,
                    // so a successful call spends at least that read.
                    return true;
                }
                _log.Debug("Failed to AckPing()");
                return false;
            });
        }

        /// <summary>
        /// The reply must be 8 bytes: total blocks, then unprotected blocks, each a little-endian
        /// 32-bit value. A null result also tells WriteFirmware to use the 256-byte write path.
        /// </summary>
        public BlockCount GetBlockCount()
        {
            return (BlockCount)ProcessInputReports(() =>
            {
                BootLoaderResponse response = SendBootLoaderCommand(BootLoaderMessageCode.BOOT_CMD_BLOCK_COUNT, true,
                                                                    DefaultTimeout);
                if (response != null && response.Data != null && response.Data.Length == 8)
                {
                    int total = (int)GetValue32(response.Data, 0);
                    int unprotected = (int)GetValue32(response.Data, 4);
                    return new BlockCount { totalBlocks = total, unprotectedBlocks = unprotected };
                }
                return null;
            });
        }

        /// <summary>
        /// Erases all flash when eraseBootLoader is set, otherwise the default region. progress is
        /// called once per block-erased reply, and timeoutMS bounds each single read rather than
        /// the whole erase.
        /// </summary>
        public bool EraseFlash(bool eraseBootLoader, Action progress, int timeoutMS)
        {
            BootLoaderMessageCode commandToUse = eraseBootLoader ? BootLoaderMessageCode.BOOT_CMD_EALLFLASH : BootLoaderMessageCode.BOOT_CMD_EDEFFLASH;

            return (bool)ProcessInputReports(() =>
            {
                // The command reply must echo the command code; task completion is watched for in
                // the loop below.
                if (SendBootLoaderCommand(commandToUse, false, timeoutMS) == null)
                {
                    return false;
                }

                while (true)
                {
                    BootLoaderResponse response = ReadBootLoaderResponse(timeoutMS);
                    if (response == null)
                    {
                        return false;
                    }

                    if (response.Command == BootLoaderMessageCode.BOOT_CMD_TASK_COMPLETE)
                    {
                        return true;
                    }

                    // Any reply other than block-erased or task-complete aborts the erase.
                    if (response.Command != BootLoaderMessageCode.BOOT_CMD_BLOCK_ERASED)
                    {
                        return false;
                    }

                    progress();
                }
            });
        }

        /// <summary>
        /// Sends the flash command and skips erase replies. It then writes each block in chunks,
        /// waiting after every chunk for a reply carrying the flash command's code. An unconfirmed
        /// chunk is retried once after the flash command is re-sent, and a second failure returns
        /// false. progress is called once per confirmed chunk.
        /// </summary>
        public bool WriteFirmware(bool writeBootLoader, List<DataBlock> blocks, Action progress, int timeoutMS)
        {
            BootLoaderMessageCode commandToUse = writeBootLoader ? BootLoaderMessageCode.BOOT_CMD_BFLASH : BootLoaderMessageCode.BOOT_CMD_PFLASH;
            // The chunk format depends on whether the bootloader answers the block-count query:
            // 512-byte frames if it does, 256-byte command-plus-data exchanges if not. The query
            // runs in its own ProcessInputReports scope, before the one below.
            bool fastWrite = (GetBlockCount() != null);
            _log.Debug("Fastwrite? " + fastWrite);

            return (bool)ProcessInputReports(() =>
            {
                if (SendBootLoaderCommand(commandToUse, false, timeoutMS) == null)
                {
                    return false;
                }

                // Block-erased replies may arrive before the command's own reply;
                // ConsumeBlockEraseResponses skips them.
                if (!ConsumeBlockEraseResponses(commandToUse, timeoutMS))
                {
                    return false;
                }

                for (int blockIndex = 0; blockIndex < blocks.Count; blockIndex++)
                {
                    DataBlock block = blocks[blockIndex];

                    int retryCount = 0;
                    uint offset = 0;
                    // offset always steps by the full chunk size, so a short final chunk ends the
                    // loop; for example, 1300 bytes at 512 give offsets 0, 512 and 1024, then 1536
                    // stops.
                    while (offset < block.Data.Length)
                    {
                        uint howMuch = 0;
                        if (fastWrite)
                        {
                            howMuch = 512;
                            // The final chunk may be shorter: with 1300 bytes, the third chunk
                            // writes 276.
                            uint actuallyWrote = Math.Min(howMuch, (uint)(block.Data.Length - offset));

                            // Frame layout is four fixed bytes, address (4), length (2), data,
                            // then one check byte; 276 data bytes give 287.
                            byte[] data = new byte[actuallyWrote + 11];
                            data[0] = 0x9C;
                            data[1] = 0x12;
                            data[2] = 0xFD;
                            data[3] = 0x73;
                            SetValue(data, 4, block.Address + offset);
                            SetValue(data, 8, (ushort)actuallyWrote);

                            Array.Copy(block.Data, offset, data, 10, actuallyWrote);

                            // XOR over address, length and data. The last slot is still zero here,
                            // so it does not change the result, and the four fixed bytes are not
                            // covered.
                            byte checkSum = 0;
                            for (int i = 4; i < data.Length; i++)
                            {
                                checkSum ^= data[i];
                            }

                            data[(data.Length - 1)] = checkSum;

                            Write(data, timeoutMS);
                            // Sent as one frame; its confirmation is read after this if-else.
                            offset += howMuch;
                        }
                        else
                        {
                            // Each 256-byte chunk is announced with a write command before its
                            // data is sent.
                            howMuch = 256;
                            byte[] data = new byte[howMuch + 12];

                            // The reply to this command is read below as one carrying the flash
                            // command's code, not the write command's.
                            SendBootLoaderCommand(BootLoaderMessageCode.BOOT_CMD_WRITE, timeoutMS);

                            uint actuallyWrote = Math.Min(howMuch, (uint)(block.Data.Length - offset));
                            Array.Copy(block.Data, offset, data, 8, actuallyWrote);

                            // The check word is the chunk address XORed with every byte from index
                            // 8, including the zero padding and the still-zero size field, so only
                            // its low byte carries the data XOR. This is the same 268-byte layout
                            // that ReadFlashFromBootloader verifies.
                            uint check = block.Address + offset;
                            for (int i = 8; i < data.Length; i++)
                            {
                                check ^= data[i];
                            }

                            SetValue(data, 0, block.Address + offset);
                            SetValue(data, 4, check);
                            // The size goes in the last four bytes, at offset 264 of the 268.
                            SetValue(data, 264, actuallyWrote);

                            // Data is sent only after the bootloader acknowledges the write
                            // command.
                            if (ReadBootLoaderResponse(commandToUse, timeoutMS) == null)
                            {
                                _log.Warn("NON fastWrite timeout; dumping out...");
                                return false;
                            }

                            Write(data, timeoutMS);
                            offset += howMuch;
                        }

                        // When the confirmation is missing, the first time the flash command is
                        // re-sent and the same chunk is repeated; if that retry also fails, the
                        // write stops.
                        if (ReadBootLoaderResponse(commandToUse, timeoutMS) == null)
                        {
                            if (retryCount > 0)
                            {
                                _log.Warn("Attempting to rewrite " + (offset - howMuch) + "; exiting...");
                                return false;
                            }
                            else
                            {
                                // Input reports are switched off for 2 s and back on before the
                                // flash command is re-sent.
                                Device.EnableInputReports = false;
                                Thread.Sleep(2000);
                                Device.EnableInputReports = true;

                                // resend initial
                                if (SendBootLoaderCommand(commandToUse, false, timeoutMS) == null)
                                {
                                    _log.Warn("Failed to re-send flash command");
                                    return false;
                                }

                                if (!ConsumeBlockEraseResponses(commandToUse, timeoutMS))
                                {
                                    _log.Warn("Failed to get first ACK for " + commandToUse);
                                    return false;
                                }

                                // Steps back to the unconfirmed chunk; howMuch is the full chunk
                                // size that offset was advanced by.
                                offset -= howMuch;
                                retryCount++;
                                _log.Debug("Retrying block offset " + offset);
                            }
                        }
                        else
                        {
                            if (retryCount > 0)
                            {
                                _log.Debug("Succeeded on offset " + (offset - howMuch));
                            }
                            // The retry budget is per chunk, so a confirmed chunk resets it.
                            retryCount = 0;
                            progress();
                        }
                    }
                }

                // End-of-file is sent without reading a reply, and success is reported regardless.
                SendBootLoaderCommand(BootLoaderMessageCode.BOOT_CMD_EOF, timeoutMS);
                return true;
            });
        }

        /// <summary>
        /// Reads replies until one carries the given command code, which returns true. Block-erased
        /// replies in between are skipped, and a timeout or any other code returns false.
        /// </summary>
        private bool ConsumeBlockEraseResponses(BootLoaderMessageCode command, int timeoutMS)
        {
            while (true)
            {
                BootLoaderResponse response = ReadBootLoaderResponse(timeoutMS);
                if (response == null)
                {
                    return false;
                }
                if (response.Command == command)
                {
                    return true;
                }
                if (response.Command != BootLoaderMessageCode.BOOT_CMD_BLOCK_ERASED)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Frame is 0x9C, the command, 0xFD, the command XOR 0x61, then an optional payload
        /// followed by the XOR of the payload. The four fixed bytes XOR to zero for every command
        /// (0x9C ^ 0xFD = 0x61), so the whole frame XORs to zero. A 10-byte payload gives 15 bytes.
        /// </summary>
        private void SendBootLoaderCommand(BootLoaderMessageCode command, int millisecondsTimeout, byte[] payload = null)
        {
            byte[] data = new byte[] { 0x9C, (byte)command, 0xFD, (byte)(0x61 ^ (byte)command) };
            if (payload != null)
            {
                Array.Resize(ref data, data.Length + payload.Length + 1);
                Array.Copy(payload, 0, data, 4, payload.Length);
                data[data.Length - 1] = BootloaderCheckSum(payload, 0, payload.Length);
            }
            _log.Debug("SendBootLoaderCommand(): " + command);
            Write(data, millisecondsTimeout);
        }

        /// <summary>
        /// Sends a command and reads one reply, which must carry the same code. With
        /// waitForComplete, a task-complete reply must follow too; otherwise null is returned even
        /// though the first reply arrived.
        /// </summary>
        private BootLoaderResponse SendBootLoaderCommand(BootLoaderMessageCode command, bool waitForComplete, int millisecondsTimeout,
                                                         byte[] payload = null)
        {
            SendBootLoaderCommand(command, millisecondsTimeout, payload);
            BootLoaderResponse rsp = ReadBootLoaderResponse(command, millisecondsTimeout);
            if (rsp != null)
            {
                if (waitForComplete && ReadBootLoaderResponse(BootLoaderMessageCode.BOOT_CMD_TASK_COMPLETE, millisecondsTimeout) == null)
                {
                    rsp = null;
                }
            }
            return rsp;
        }

        /// <summary>
        /// A parsed bootloader frame: its code, plus the bytes after the first three and before the
        /// final check byte, or null for a 4-byte frame.
        /// </summary>
        private class BootLoaderResponse
        {
            public BootLoaderMessageCode Command;
            public byte[] Data;
        }

        /// <summary>
        /// Accepts a report only if it starts with 0x8C and all its bytes XOR to zero. Two layouts
        /// are recognised: byte 1 equal to 0xFD puts the code at byte 2, and otherwise byte 2 equal
        /// to 0xAC puts it at byte 1. Anything else, or a timeout, gives null.
        /// </summary>
        private BootLoaderResponse ReadBootLoaderResponse(int millisecondsTimeout)
        {
            byte[] data = Read(millisecondsTimeout);
            if (data == null || data.Length < 4)
            {
                return null;
            }

            if (data[0] != 0x8C || !VerifyBootLoaderChecksum(data))
            {
                return null;
            }

            BootLoaderMessageCode cmd;
            if (data[1] == 0xFD)
            {
                cmd = (BootLoaderMessageCode)data[2];
            }
            else if (data[2] == 0xAC)
            {
                cmd = (BootLoaderMessageCode)data[1];
            }
            else
            {
                return null;
            }

            BootLoaderResponse response = new BootLoaderResponse();
            response.Command = cmd;
            if (data.Length > 4)
            {
                response.Data = new byte[data.Length - 4];
                // Copies bytes 3 through length-2, dropping the first three bytes and the trailing
                // check byte; a 20-byte frame gives 16 data bytes.
                Array.Copy(data, 3, response.Data, 0, response.Data.Length);
            }
            return response;
        }

        /// <summary>
        /// Makes only one read: a frame with a different code is consumed, discarded, and null is
        /// returned.
        /// </summary>
        private BootLoaderResponse ReadBootLoaderResponse(BootLoaderMessageCode cmd, int millisecondsTimeout)
        {
            BootLoaderResponse rsp = ReadBootLoaderResponse(millisecondsTimeout);
            if (rsp != null && rsp.Command == cmd)
            {
                return rsp;
            }
            return null;
        }

        /// <summary>
        /// A frame whose last byte is the XOR of all the others XORs to zero overall.
        /// </summary>
        private bool VerifyBootLoaderChecksum(byte[] data)
        {
            return (BootloaderCheckSum(data, 0, data.Length) == 0);
        }

        /// <summary>
        /// Start and end markers of the application-protocol frame built by Send and checked by
        /// Receive.
        /// </summary>
        private static readonly ushort HeaderCode = 0xFEDB;
        private static readonly ushort TrailingCode = 0xBCED;
        private static readonly byte reportID = 0;
        private static readonly byte leadingByte = 0x20;
        /// <summary>
        /// In milliseconds; the table writes use three times this.
        /// </summary>
        private static readonly int DefaultTimeout = 1800;

        /// <summary>
        /// Sends once and collects replies until match reports Complete. The time limit spans all
        /// messages, but a Partial result restarts the clock, so each piece of a long streamed
        /// reply only has to arrive within timeoutMS of the previous one. Unmatched messages are
        /// skipped, and a Receive timeout returns null.
        /// </summary>
        public Message SendRequestReceiveResponse(Message request, int timeoutMS, ResponseMatch match)
        {
            if (match == null)
            {
                // By default, the first message with the request's code completes the exchange.
                match = ((Message m) => { return m.MessageCode == request.MessageCode ? MatchResult.Complete : MatchResult.Unmatched; });
            }

            // Started before the request is sent, so the send time counts against the limit.
            Stopwatch sw = new Stopwatch();
            sw.Start();

            return (Message)ProcessInputReports(() =>
            {
                Send(request, timeoutMS);
                long elapsed = 0;
                while (elapsed <= timeoutMS)
                {
                    // Receive gets only the time left; since elapsed never exceeds timeoutMS
                    // inside the loop, the value is never negative.
                    Message response = Receive((int)(timeoutMS - elapsed));
                    if (response == null)
                    {
                        return null;
                    }

                    switch (match(response))
                    {
                        case MatchResult.Unmatched:
                            break;
                        case MatchResult.Partial:
                            sw.Restart();
                            break;
                        case MatchResult.Complete:
                            return response;
                    }
                    elapsed = sw.ElapsedMilliseconds;
                }
                return null;
            });
        }

        /// <summary>
        /// Turns input reports on for the call and restores the earlier value, even on exceptions.
        /// Nested calls each restore their own prior value, so an inner call leaves reports on for
        /// the outer one.
        /// </summary>
        public object ProcessInputReports(InputReportProcessor processor)
        {
            bool prior = Device.EnableInputReports;
            try
            {
                Device.EnableInputReports = true;
                return processor();
            }
            finally
            {
                Device.EnableInputReports = prior;
            }
        }

        /// <summary>
        /// Builds one application-protocol frame and writes it; for example, a 2-byte payload gives
        /// length 6 and a 14-byte frame of 8 header bytes, 2 data bytes, the data checksum and the
        /// trailer.
        /// </summary>
        private void Send(Message msg, int millisecondsTimeout)
        {
            /*
             * message is formatted as such
             * 
             * hdr     = 2; (ushort == 0xFEDB)
             * msgcode = 2;
             * length  = 2;
             * chksum  = 2;
             * 
             * message
             * 
             * chksum  = 2;
             * trail   = 2; (ushort == 0xBCED)
             * 
             */

            // set length to 0 if no data exists in the length tells us how much data comes after the header
            ushort length = (ushort)(msg.Data == null ? 0 : msg.Data.Length);
            if (length > 0)
            {
                length += 4; // length of message trailer (chksum+trailer) = 2+2 = 4
            }

            byte[] data = new byte[8 + length]; // 8 for the header

            // header information
            SetValue(data, 0, HeaderCode);
            SetValue(data, 2, (ushort)msg.MessageCode);
            SetValue(data, 4, length);
            // The header checksum covers only the first six bytes; Receive validates it before
            // reading any data.
            SetValue(data, 6, CheckSum(data, 6));

            // A message without data is just the 8-byte header, with no data checksum and no
            // trailer.
            if (length > 0)
            {
                // data
                Array.Copy(msg.Data, 0, data, 8, msg.Data.Length);
                // data checksum
                SetValue(data, data.Length - 4, CheckSum(msg.Data, msg.Data.Length));
                // ending code, just some old school hardcode sequence
                SetValue(data, data.Length - 2, TrailingCode);
            }

            Write(data, millisecondsTimeout);
        }

        /// <summary>
        /// Reads reports until one begins a valid frame. It skips reports that are too short, have
        /// the wrong marker or header checksum, or declare a length above 4088, and it also skips
        /// frames whose data check fails and keeps searching. Returns null when a read returns
        /// null.
        /// </summary>
        private Message Receive(int millisecondsTimeout)
        {
            Stopwatch sw = new Stopwatch();
            sw.Start();
            byte[] data;

            while (true)
            {
                // Time left for this search; once the budget is spent, reads are made with a
                // timeout of 0.
                long elapsed = sw.ElapsedMilliseconds;
                int timeout = 0;
                if (elapsed < millisecondsTimeout)
                {
                    timeout = (int)(millisecondsTimeout - elapsed);
                }

                data = Read(timeout);
                if (data == null)
                {
                    return null;
                }

                if (data != null)
                {
                    if (data.Length >= 8)
                    {
                        if (GetValue16(data, 0) == HeaderCode)
                        {
                            if (GetValue16(data, 6) == CheckSum(data, 6))
                            {
                                ushort length = GetValue16(data, 4);
                                if (length <= 4088)
                                {
                                    Message msg = new Message();
                                    msg.MessageCode = (MsgCodes.DelBinMessages)GetValue16(data, 2);
                                    if (length > 0)
                                    {
                                        // The first report already holds the start of the data,
                                        // after the 8 header bytes.
                                        int offset = data.Length - 8;
                                        msg.Data = new byte[length];
                                        Array.Copy(data, 8, msg.Data, 0, offset);

                                        // Each further report gets the full timeout, not the time
                                        // left.
                                        while (offset < length)
                                        {
                                            data = Read(millisecondsTimeout);
                                            if (data == null)
                                            {
                                                return null;
                                            }
                                            // Reports that would overrun the declared length are
                                            // not copied, but offset still grows, so the check
                                            // below rejects the frame.
                                            if (offset + data.Length <= length)
                                            {
                                                Array.Copy(data, 0, msg.Data, offset, data.Length);
                                            }
                                            offset += data.Length;
                                        }

                                        // The declared length includes the 2-byte checksum and the
                                        // 2-byte trailer; both are verified and then stripped, so
                                        // length 6 leaves 2 data bytes.
                                        if (offset <= length &&
                                            GetValue16(msg.Data, msg.Data.Length - 4) ==
                                            CheckSum(msg.Data, msg.Data.Length - 4) &&
                                            GetValue16(msg.Data, msg.Data.Length - 2) == TrailingCode)
                                        {
                                            // strip out message content
                                            byte[] cleansed = new byte[msg.Data.Length - 4];
                                            Array.Copy(msg.Data, cleansed, cleansed.Length);
                                            msg.Data = cleansed;

                                            return msg;
                                        }
                                    }
                                    else
                                    {
                                        // Header-only message: Data stays null, which ReadTable
                                        // and ReadFlash treat as the end of a stream.
                                        return msg;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Unpacks one input report: byte 2 is the payload length and the payload starts at byte 3.
        /// Returns null on timeout or when the length byte is too large for the report.
        /// </summary>
        private byte[] Read(int millisecondsTimeout)
        {
            byte[] buffer = Device.ReadInputReport(millisecondsTimeout);
            if (buffer == null)
            {
                return null;
            }

            byte length = buffer[2];
            if (length + 2 > buffer.Length)
            {
                return null;
            }

            byte[] result = new byte[length];
            Array.Copy(buffer, 3, result, 0, length);
            return result;
        }

        /// <summary>
        /// Splits data over output reports of Device.OutputReportLength bytes: report ID at 0, a
        /// fixed leading byte at 1, the chunk length at 2, and up to OutputReportLength-3 data
        /// bytes from 3. For example, 64-byte reports carry 61 bytes each, so 150 bytes go out as
        /// 61, 61 and 28.
        /// </summary>
        private void Write(byte[] data, int millisecondsTimeout)
        {
            byte[] output = new byte[Device.OutputReportLength];
            if (output == null || output.Length == 0)
            {
                return;
            }
            // write is the leading report
            // first writes report 0 followed by a packet containing the data
            output[0] = reportID;
            output[1] = leadingByte;
            int outputLength = (int)Device.OutputReportLength - 3;
            int len = data != null ? data.Length : 0;

            int bytesWritten = 0;
            // The do-while sends one report even when data is empty, with a length byte of 0.
            do
            {
                int chunk = Math.Min(outputLength, len - bytesWritten);
                output[2] = (byte)chunk;
                if (chunk > 0)
                {
                    Array.Copy(data, bytesWritten, output, 3, chunk);
                }

                this.Device.WriteOutputReport(output, millisecondsTimeout);
                // The report buffer is reused, so bytes past a short chunk keep the previous
                // chunk's values; the length byte tells the reader where the data ends.
                bytesWritten += outputLength;
            } while (bytesWritten < len);
        }

        /// <summary>
        /// Adds the bytes up as little-endian 16-bit words, with a trailing odd byte added alone.
        /// It returns the two's-complement negation of the low 16 bits, so the word sum plus the
        /// checksum is 0 mod 65536. For example, header bytes DB FE 01 00 00 00 sum to 0xFEDC,
        /// giving checksum 0x0124, and a zero sum gives 0.
        /// </summary>
        private static ushort CheckSum(byte[] data, int length)
        {
            uint sum = 0;
            for (int i = 0; i < length; i += 2)
            {
                if ((length - i) > 1)
                {
                    sum += data[i + 1] * (uint)256;
                }
                sum += data[i];
            }
            sum = 65536U - (ushort)sum;
            return (ushort)sum;
        }

        /// <summary>
        /// XOR of length bytes starting at start; 0 for a length of 0.
        /// </summary>
        private static byte BootloaderCheckSum(byte[] data, int start, int length)
        {
            byte sum = 0;
            for (int i = 0; i < length; i++)
            {
                sum ^= data[start + i];
            }
            return sum;
        }

        /// <summary>
        /// Little-endian, low byte first.
        /// </summary>
        private static void SetValue(byte[] data, int offset, ushort val)
        {
            data[offset] = (byte)(val & 0xFF);
            data[offset + 1] = (byte)(val >> 8);
        }

        /// <summary>
        /// Low 16 bits go at offset and high 16 bits at offset+2, so 0x12345678 becomes 78 56 34
        /// 12.
        /// </summary>
        private static void SetValue(byte[] data, int offset, uint val)
        {
            SetValue(data, offset, (ushort)(val & 0xFFFF));
            SetValue(data, offset + 2, (ushort)(val >> 16));
        }

        private ushort GetValue16(byte[] data, int offset)
        {
            return (ushort)((data[offset]) + data[offset + 1] * 256);
        }

        /// <summary>
        /// Reverses SetValue, turning four little-endian bytes into a 32-bit value.
        /// </summary>
        private uint GetValue32(byte[] data, int offset)
        {
            return GetValue16(data, offset) + GetValue16(data, offset + 2) * 65536U;
        }

        /// <summary>
        /// True exactly when the first block starts at 0x80000000; the list must not be empty.
        /// </summary>
        public static bool FirmwareContainsBootLoader(List<DataBlock> firmware)
        {
            return firmware[0].Address == 0x80000000U;
        }

        /// <summary>
        /// Parses hex text lines of the form "address byte byte ..." into contiguous blocks. A line
        /// that continues the current block is appended to it. A forward gap under 8 bytes is
        /// filled with 0xFF and the line appended, while a larger gap or any backward address
        /// starts a new block. For example, with a block at 0x1000 holding 16 bytes, a line at
        /// 0x1014 pads 4 bytes, but a line at 0x1020 starts a new block.
        /// </summary>
        public List<DataBlock> ReadBytesToDataBlocks(byte[] firmwareBytes)
        {
            List<DataBlock> blocks = new List<DataBlock>();

            MemoryStream ms = new MemoryStream(firmwareBytes);
            StreamReader sr = new StreamReader(ms);

            DataBlock block = null;
            int offset = 0;
            // Gaps of this many bytes or more are not padded.
            int writeAheadLimit = 8;
            while (!sr.EndOfStream)
            {
                string line = sr.ReadLine();

                string[] splitted = line.Split(' ');
                // Empty entries from repeated spaces are dropped, so split[0] is the address and
                // the rest are data bytes.
                string[] split = splitted.Where((x) => x.Length > 0).ToArray();
                uint address = uint.Parse(split[0], NumberStyles.HexNumber);

                if (block != null)
                {
                    // Pad 0xFF between addresses
                    if ((address - block.Address - offset) < writeAheadLimit)
                    {
                        // Grows the buffer before padding so that the 0xFF fill and this line's
                        // bytes both fit.
                        if ((offset + split.Length + writeAheadLimit) > block.Data.Length)
                        {
                            Array.Resize(ref block.Data, block.Data.Length + split.Length + 1000);
                        }
                        while (block.Address + offset < address)
                        {
                            block.Data[offset++] = 0xFF;
                        }
                    }
                }

                // Closing a block trims its buffer to the bytes actually written.
                if (block == null || address != (block.Address + offset))
                {
                    if (block != null)
                    {
                        Array.Resize(ref block.Data, offset);
                        blocks.Add(block);
                    }
                    // Buffers start at 1000 bytes and grow in steps of the line length plus 1000.
                    block = new DataBlock { Address = address, Data = new byte[1000] };
                    offset = 0;
                }
                if (offset + split.Length > block.Data.Length)
                {
                    Array.Resize(ref block.Data, block.Data.Length + split.Length + 1000);
                }

                for (int i = 1; i < split.Length; i++)
                {
                    block.Data[offset++] = byte.Parse(split[i], NumberStyles.HexNumber);
                }
            }

            // Closes the last block; the input must hold at least one line, otherwise block is
            // still null here.
            Array.Resize(ref block.Data, offset);
            blocks.Add(block);

            return blocks;
        }

        /// <summary>
        /// Full firmware update: open the device, make sure it is in the bootloader, query the
        /// block count, parse, erase, write, and restart on success. setUISteps is called twice,
        /// first with the erase step count and then with the write step count. Exceptions propagate
        /// after the finally block runs.
        /// </summary>
        public bool WriteFirmware(byte[] firmwareBytes, bool inBootLoader, Action<int> setUISteps, Action eraseStepCallback, Action writeStepCallback)
        {
            bool result = false;
            try
            {
                _log.Debug("WriteFirmware() entered");
                if (!this.IsOpen)
                {
                    _log.Debug("Device not open, opening...");
                    this.Device.Open();
                }


                if (!inBootLoader)
                {
                    _log.Debug("Device not in bootloader, attempting to enter bootloader...");
                    inBootLoader = EnterBootLoader();
                    _log.Debug("After attempt, in bootloader: " + inBootLoader);
                }

                // A failure to enter the bootloader surfaces as an exception, not as a false
                // result.
                if (!inBootLoader)
                {
                    throw new Exception("Device failed to enter in bootloader mode...");
                }

                // get block count
                BlockCount block = this.GetBlockCount();

                // convert FW to data blocks
                List<DataBlock> blocks = ReadBytesToDataBlocks(firmwareBytes);

                // verify that bootloader will be included in write if true
                bool containsBootLoader = AldeFenBinary.FirmwareContainsBootLoader(blocks);

                // set UI status
                int steps = 70; // estimated pages
                // Without a block count, 70 erase steps are assumed; otherwise the total or
                // unprotected block count is used, matching the region EraseFlash will erase.
                if (block != null)
                {
                    steps = containsBootLoader ? block.totalBlocks : block.unprotectedBlocks;
                }
                setUISteps(steps);

                // begin erase
                bool erase = this.EraseFlash(containsBootLoader, eraseStepCallback, DefaultTimeout);
                if (!erase)
                {
                    throw new Exception("Error erasing memory from device");
                }

                const int scale = 10;
                // Mirrors the fastWrite choice in the list-based WriteFirmware: having a block
                // count means 512-byte chunks.
                int blockSize = (block != null) ? 512 : 256;
                // Write progress is reported once per scale (10) chunks, so the step total is the
                // chunk count divided by 10. For example, 45 chunks of 512 bytes give 4 steps.
                int allsteps = (blocks.Sum((x) => ((x.Data.Length + blockSize - 1) / blockSize)) / scale);

                setUISteps(allsteps);

                int step = 0;

                // write everything out
                result = this.WriteFirmware(containsBootLoader, blocks, () =>
                {
                    // Counts confirmed chunks and reports every tenth one, matching allsteps.
                    if (++step % scale == 0)
                    {
                        writeStepCallback();
                    }
                }, DefaultTimeout);
                _log.Debug("Finished writing firmware. Result: " + result);
                return result;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                // Restart is sent only after a successful write and while the device is still
                // open; after a failure the device stays in the bootloader.
                if (this.IsOpen)
                {
                    if (result)
                    {
                        // restart if we succeeded; if we failed then we're still in bootloader
                        //   and so there is no restart function to call
                        _log.Debug("Restarting device...");
                        this.Restart();
                    }
                }
            }
        }
    }
}
