/*
 * Holds one audio tag's format, rate, sample size, channel type and the AAC payload object.
 */
using System.Windows;


namespace MediaParsers.FlvParser
{
    public class AudioData
    {
        public SoundFormat SoundFormat { get; set; }
        public SoundRate SoundRate { get; set; }
        public SoundSize SoundSize { get; set; }
        public SoundType SoundType { get; set; }
        public AACAudioData SoundData { get; set; }
    }
}
