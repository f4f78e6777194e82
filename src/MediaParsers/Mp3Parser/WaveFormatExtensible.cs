using System.Globalization;

namespace MediaParsers.Mp3Parser
{
    /// <summary>
    /// The fields of a WAVEFORMATEX structure, in its order. MediaStreamSource takes the audio
    /// format as these bytes written out in hex, each field little-endian.
    /// </summary>
    public class WaveFormatExtensible
    {
        public short FormatTag { get; set; }
        public short Channels { get; set; }
        public int SamplesPerSec { get; set; }
        public int AverageBytesPerSecond { get; set; }
        public short BlockAlign { get; set; }
        public short BitsPerSample { get; set; }

        /// <summary>
        /// The number of format bytes that follow this structure, 0 when none do.
        /// </summary>
        public short Size { get; set; }

        /// <summary>
        /// For example, AAC (0xFF) in stereo at 44100 Hz and 16 bits gives
        /// FF00 0200 44AC0000 10B10200 0400 1000 0000, without the spaces.
        /// </summary>
        public string ToHexString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0:X4}", FormatTag).ToLittleEndian()
                + string.Format(CultureInfo.InvariantCulture, "{0:X4}", Channels).ToLittleEndian()
                + string.Format(CultureInfo.InvariantCulture, "{0:X8}", SamplesPerSec).ToLittleEndian()
                + string.Format(CultureInfo.InvariantCulture, "{0:X8}", AverageBytesPerSecond).ToLittleEndian()
                + string.Format(CultureInfo.InvariantCulture, "{0:X4}", BlockAlign).ToLittleEndian()
                + string.Format(CultureInfo.InvariantCulture, "{0:X4}", BitsPerSample).ToLittleEndian()
                + string.Format(CultureInfo.InvariantCulture, "{0:X4}", Size).ToLittleEndian();
        }
    }
}
