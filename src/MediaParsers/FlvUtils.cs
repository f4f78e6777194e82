using System;

namespace MediaParsers
{
    /// <summary>
    /// FLV and MP4 store numbers big-endian, the most significant byte first.
    /// </summary>
    public static class FlvUtils
    {
        public static UInt16 BytesToUInt16BE(Byte[] value)
        {
            return (UInt16)((value[0] << 8) | value[1]);
        }
    }

    public static class BitConverterBE
    {
        /// <summary>
        /// For example, 00 01 02 03 reads as 0x00010203.
        /// </summary>
        public static UInt32 ToUInt32(Byte[] value, int startIndex)
        {
            return ((UInt32)value[startIndex] << 24) | ((UInt32)value[startIndex + 1] << 16)
                | ((UInt32)value[startIndex + 2] << 8) | value[startIndex + 3];
        }
    }

    public static class OldSkool
    {
        /// <summary>
        /// Reverses the byte order of a 32-bit value, turning a big-endian number read
        /// little-endian (as BinaryReader does) into its value. For example, 0x04030201 becomes
        /// 0x01020304.
        /// </summary>
        public static UInt32 swaplong(UInt32 value)
        {
            return (value >> 24) | ((value >> 8) & 0xff00) | ((value << 8) & 0xff0000) | (value << 24);
        }
    }
}
