/*
 * Holds a message code with its payload and reads little-endian integers and NUL-padded ASCII
 * strings from it by offset.
 */
using System.Text;
using AldeFen.Common.Devices.Usb.Interfaces.MsgCodes;

namespace AldeFen.Common.Devices.Usb
{
    public class Message
    {
        public DelBinMessages MessageCode;
        public byte[] Data;

        /// <summary>
        /// Low byte first: bytes 0x34, 0x12 give 0x1234; GetValue32 joins two such halves, lower
        /// half first.
        /// </summary>
        public ushort GetValue16(int offset)
        {
            return (ushort)(Data[offset] + (Data[offset + 1] * 256));
        }

        public uint GetValue32(int offset)
        {
            return (uint)GetValue16(offset) + ((uint)GetValue16(offset + 2) * 65536);
        }

        public string GetString(int offset, int maxLen)
        {
            string s = Encoding.ASCII.GetString(Data, offset, maxLen);

            return s.TrimEnd('\0');
        }


    }
}
