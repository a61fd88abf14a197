using System;
using System.Collections.Generic;
using TableInfo = AldeFen.Common.Devices.Usb.Interfaces.MsgCodes.inReachSE.TableInfo;

namespace AldeFen.Common.Devices.Usb
{
    /// <summary>
    /// Used to batch insert contact/form commands. This is necessary because devices with
    /// firmware 2.6 or later can only process 2046 bytes at once, and earlier firmware only
    ///  1022.
    /// 
    /// Each batch is measured by its UTF-8 byte length.
    /// </summary>
    internal class BatchWriter
    {
        #region CONSTANTS
        /// <summary>
        /// Bytes reserved for headers. Nothing in this class reads it, so batch sizing ignores it.
        /// </summary>
        const int HEADERS_LENGTH = 2;
        const int MAX_SCRIPT_LENGH_26 = 1022;
        const int MAX_SCRIPT_LENGTH_26PLUS = 2046;
        const string COMMAND_TERMINATOR = "\r\n";
        #endregion

        #region Fields
        AldeFenBinary _aldefenUsb;
        DeviceVersion _version;
        #endregion

        #region Properties
        public int MaxScriptLength
        {
            get;
            private set;
        }
        #endregion

        #region Constructor
        public BatchWriter(AldeFenBinary aldefenUsb,
            DeviceVersion version)
        {
            _aldefenUsb = aldefenUsb;
            _version = version;

            // Fixed for the life of the writer. A writer built before a firmware update keeps the
            // old limit.
            this.MaxScriptLength = GetMaxScriptLengthForDevice(_version);
        }
        #endregion

        #region Utility
        private static int GetMaxScriptLengthForDevice(DeviceVersion version)
        {
            const string firmware26 = "2.6.0.1";

            Version min = new Version(firmware26);
            Version current;
            int maxScriptLength;

            try
            {
                // Version throws on null, empty or badly formed strings such as "2.6b". Any of
                // these falls back to 1.0, which selects the smaller 1022-byte limit.
                current = new Version(version.firmwareVer);
            }
            catch //something went arwmy parsing the version, so default to 1
            {
                current = new Version("1.0");
            }

            if (current >= min)
            {
                maxScriptLength = MAX_SCRIPT_LENGTH_26PLUS;
            }
            else
            {
                maxScriptLength = MAX_SCRIPT_LENGH_26;
            }

            return maxScriptLength;
        }

        private static string AppendCommandTerminator(string target)
        {
            //assume final command may or may not include terminator
            if (target.EndsWith(COMMAND_TERMINATOR))
            {
                // Adds no second terminator, so a command already ending in "\r\n" is measured and
                // sent unchanged.
                return target;
            }
            else
            {
                return target + COMMAND_TERMINATOR;
            }
        }

        /// <summary>
        /// Return the number of bytes that will be counted when encoding the target string.
        /// This is the UTF-8 encoded length.
        /// </summary>
        private static int EncodedByteLength(string target)
        {
            // Measured in bytes, not chars. A non-ASCII character such as "é" counts as 2, so
            // "é\r\n" is 4 bytes.
            return System.Text.Encoding.UTF8.GetByteCount(target);
        }

        #endregion

        #region Methods
        //individial commands is a queue of lines to be batch written
        //table is where these lines will be written to
        public void BatchWriteTable(TableInfo table,
            Queue<string> individualCommands)
        {
            if (table == null) { throw new ArgumentNullException("table"); }
            if (individualCommands == null) { throw new ArgumentNullException("individualCommands"); }

            // Set either when the queue has just been emptied or when the next command does not
            // fit. After each write the batch is reset.
            bool writeBatch = false;
            string currentBatch = string.Empty;

            while (individualCommands.Count > 0)
            {
                int commandLength;
                // Peek, not Dequeue. A command that does not fit stays queued and starts the next
                // batch after the flush.
                string currentCommand = AppendCommandTerminator(individualCommands.Peek());
                //Even though batch is null terminated, don't count it

                //always include line terminator
                commandLength = EncodedByteLength(currentCommand);

                // Always false here, because a terminator has already been appended. A blank
                // queued line is sent as just "\r\n".
                if (string.IsNullOrWhiteSpace(currentCommand))
                {
                    //should never happen
                    throw new Exception("Current command null or empty");
                }

                //check if current line is going to be too long anyway
                //this should never happen because there is no reasonable input that
                //should be this long
                if (commandLength >= MaxScriptLength)
                {
                    // A single command that could never fit in any batch, since a batch stays
                    // under the limit, stops the whole write.
                    // Commands written before it stay on the device.
                    throw new Exception("Line too long");
                }

                // Strict less-than keeps each batch at least one byte under the limit. With the
                // 1022 limit a batch tops out at 1021 bytes.
                if (commandLength + EncodedByteLength(currentBatch) < MaxScriptLength)
                {
                    individualCommands.Dequeue();
                    //this is the last element and in the last write,
                    //so do it now
                    if (individualCommands.Count == 0)
                    {
                        writeBatch = true;
                    }
                    // An empty queue writes nothing: the loop never runs and WriteTable is not
                    // called.
                    currentBatch += currentCommand;
                }
                else
                {
                    //write out current batch
                    writeBatch = true;
                }

                //write out whatever we have
                if (writeBatch)
                {
                    string result = _aldefenUsb.WriteTable(table.TableID, table.Version, currentBatch);
                    if (!string.IsNullOrWhiteSpace(result))
                    {
                        // Any non-blank reply is treated as failure and aborts the remaining
                        // batches. Batches already written are not rolled back.
                        throw new Exception("Error during batch write: " + result);
                    }

                    currentBatch = string.Empty;
                    writeBatch = false;
                }
            }
        }
        #endregion
    }
}
