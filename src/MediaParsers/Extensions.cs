/*
 * Extension methods on Stream that read a value at a caller-held byte offset and advance that
 * offset by the number of bytes consumed, so consecutive calls walk through a file like a cursor.
 * Each method seeks to the offset before reading, so reads do not depend on the stream's current
 * position. Each method throws when the requested bytes would run past the stream's length.
 */
using System;
using System.IO;

namespace MediaParsers
{
    public static class Extensions
    {
        public static uint ReadUInt8(this Stream stream, ref Int64 offset)
        {
            // The one byte at offset must exist, so the -1 that ReadByte returns at end of stream
            // is never cast here.
            if (offset < stream.Length)
            {
                stream.Seek(offset, SeekOrigin.Begin);

                offset += 1;

                return (uint)stream.ReadByte();
            }
            else
            {
                throw new System.Exception();
            }
        }
        public static uint ReadUInt24(this Stream stream, ref Int64 offset)
        {
            // The last byte read is at offset + 2, so with Length 10 an offset of 7 reads bytes 7
            // to 9, and an offset of 8 throws.
            if (offset + 2 < stream.Length)
            {
                Byte[] buff = new Byte[4];

                stream.Seek(offset, SeekOrigin.Begin);
                // The three bytes land in positions 1 to 3, leaving position 0 at zero, so
                // ToUInt32 receives a zero byte followed by the three bytes read.
                stream.Read(buff, 1, 3);

                offset += 3;

                return BitConverterBE.ToUInt32(buff, 0);
            }
            else
            {
                throw new System.Exception();
            }
        }
        public static uint ReadUInt32(this Stream stream, ref Int64 offset)
        {
            if (offset + 3 < stream.Length)
            {
                Byte[] buff = new Byte[4];

                stream.Seek(offset, SeekOrigin.Begin);
                stream.Read(buff, 0, 4);

                offset += 4;

                return BitConverterBE.ToUInt32(buff, 0);
            }
            else
            {
                throw new System.Exception();
            }
        }
        public static Byte[] ReadBytes(this Stream stream, ref Int64 offset, Int32 length)
        {
            // The last byte read is at offset + length - 1, so with Length 10, offset 6 and length
            // 4 pass and offset 7 throws.
            if (offset + length - 1 < stream.Length)
            {
                Byte[] buff = new Byte[length];

                stream.Seek(offset, SeekOrigin.Begin);
                stream.Read(buff, 0, length);

                offset += length;

                return buff;
            }
            else
            {
                throw new System.Exception();
            }
        }
    }
}
