/*
 * Pairs a 32-bit address with a byte array of data.
 */
using System;

namespace AldeFen.Common.Devices.Usb.Interfaces
{
    public class DataBlock
    {
        public UInt32 Address;
        public byte[] Data;

    }
}
