using System;
using System.IO;

namespace MediaParsers.FlvParser
{
    /// <summary>
    /// One FLV tag: an 11-byte header (type, 24-bit data size, 24-bit timestamp in ms with an
    /// 8-bit extension holding its upper bits, 24-bit stream ID), DataSize bytes of data, then the
    /// 4-byte size of the tag just read. Only the header and the first data byte are read; the
    /// sample's bytes stay in the stream and are found through Offset and Count.
    /// </summary>
    public class FlvTag
    {
        public FlvTag(Stream stream, ref Int64 offset)
        {
            // A tag cut off at the end of the data read so far keeps a NextOffset of -1 and leaves
            // offset where it was, so it can be parsed again once more data has arrived.
            NextOffset = -1;

            try
            {
                Int64 current = offset;

                // The upper 3 bits of the type byte are reserved and filter flags.
                TagType = (TagType)(stream.ReadUInt8(ref current) & 0x1f);
                DataSize = stream.ReadUInt24(ref current);
                UInt32 timestamp = stream.ReadUInt24(ref current);
                timestamp |= stream.ReadUInt8(ref current) << 24;
                stream.ReadUInt24(ref current);     // StreamID, always 0

                Int64 dataOffset = current;

                if (dataOffset + DataSize > stream.Length)
                {
                    return;
                }

                if (DataSize > 0)
                {
                    MediaInfo = (byte)stream.ReadUInt8(ref current);
                }

                if (TagType == TagType.Audio && DataSize >= 2)
                {
                    // Count is the DataSize - 1 bytes after the sound info byte, and Offset skips
                    // one byte more: for MP3 the frame's first byte, always 0xFF, which the caller
                    // writes back before the Count - 1 bytes at Offset; for AAC the packet type,
                    // leaving Count - 1 bytes of raw AAC.
                    Offset = dataOffset + 2;
                    Count = DataSize - 1;
                }
                else if (TagType == TagType.Video && DataSize >= 5)
                {
                    // AVC: frame type and codec, AVCPacketType and the 24-bit composition time
                    // come first. What follows is the AVCDecoderConfigurationRecord in a sequence
                    // header, or length-prefixed NAL units filling the rest of the tag.
                    Offset = dataOffset + 5;
                    Count = DataSize - 5;
                }
                else
                {
                    Offset = dataOffset;
                    Count = DataSize;
                }

                // firstTimestamp holds the first tag's timestamp plus one, so 0 means that no tag
                // has been seen since it was reset, even when that tag's timestamp is 0. A tag
                // stamped earlier than the first (audio just before a keyframe) counts as 0.
                if (FlvMediaStreamSource.firstTimestamp == 0)
                {
                    FlvMediaStreamSource.firstTimestamp = timestamp + 1;
                }

                Timestamp = Math.Max(0, (Int64)timestamp - (FlvMediaStreamSource.firstTimestamp - 1)) * 10000;

                NextOffset = dataOffset + DataSize + 4;
                offset = NextOffset;
            }
            catch { }
        }

        public TagType TagType { get; private set; }

        public UInt32 DataSize { get; private set; }

        /// <summary>
        /// In 100 ns units, as MediaStreamSample takes it.
        /// </summary>
        public Int64 Timestamp { get; private set; }

        /// <summary>
        /// The first data byte: sound format, rate, size and type for audio; frame type and codec
        /// for video.
        /// </summary>
        public byte MediaInfo { get; private set; }

        /// <summary>
        /// Settable so that the offsets can be shifted when the buffered stream is cut.
        /// </summary>
        public Int64 Offset { get; set; }

        public UInt32 Count { get; private set; }

        public Int64 NextOffset { get; private set; }
    }
}
