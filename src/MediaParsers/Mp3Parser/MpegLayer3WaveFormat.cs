using System.Globalization;

namespace MediaParsers.Mp3Parser
{
    /// <summary>
    /// An MPEGLAYER3WAVEFORMAT structure: the base wave format, whose Size must be 12, followed by
    /// the 12 bytes of MPEG Layer 3 fields below, in this order.
    /// </summary>
    public class MpegLayer3WaveFormat
    {
        public WaveFormatExtensible WaveFormatExtensible { get; set; }
        public short Id { get; set; }
        public int BitratePaddingMode { get; set; }
        public short BlockSize { get; set; }
        public short FramesPerBlock { get; set; }
        public short CodecDelay { get; set; }

        public string ToHexString()
        {
            return WaveFormatExtensible.ToHexString()
                + string.Format(CultureInfo.InvariantCulture, "{0:X4}", Id).ToLittleEndian()
                + string.Format(CultureInfo.InvariantCulture, "{0:X8}", BitratePaddingMode).ToLittleEndian()
                + string.Format(CultureInfo.InvariantCulture, "{0:X4}", BlockSize).ToLittleEndian()
                + string.Format(CultureInfo.InvariantCulture, "{0:X4}", FramesPerBlock).ToLittleEndian()
                + string.Format(CultureInfo.InvariantCulture, "{0:X4}", CodecDelay).ToLittleEndian();
        }
    }
}
