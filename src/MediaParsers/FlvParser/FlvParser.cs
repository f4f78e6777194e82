/*
 * Declares enumerations that name the numeric codes of FLV headers and tags. These cover tag
 * types, header flags, audio format, rate, size and channel fields, and video codec, frame and
 * packet types. Only values are defined here.
 */
namespace MediaParsers.FlvParser
{
    #region Enums

    public enum AACPacketType
    {
        AACSequenceHeader = 0x0,
        AACRaw = 0x1
    }

    public enum AVCPacketType
    {
        AVCSequenceHeader = 0x0,
        AVCNALU = 0x1,
        AVCEndOfSequence = 0x2
    }

    public enum CodecID
    {
        JPEG = 0x1,
        H263 = 0x2,
        ScreenVideo = 0x3,
        On2VP6 = 0x4,
        On2VP6WithAlphaChannel = 0x5,
        ScreenVideoV2 = 0x6,
        AVC = 0x7
    }

    public enum FrameType
    {
        Keyframe = 0x1,
        InterFrame = 0x2,
        DisposableInterFrame = 0x3,
        GeneratedKeyframe = 0x4,
        VideoInfoOrCommandFrame = 0x5
    }

    public enum SoundFormat
    {
        ADPCM = 0x1,
        MP3 = 0x2,
        AAC = 0xa,
        Speex = 0xb
    }

    /// <summary>
    /// Values 0 to 3 are sequential indexes, not rates in hertz.
    /// </summary>
    public enum SoundRate
    {
        _5kHz = 0x0,
        _11kHz = 0x1,
        _22kHz = 0x2,
        _44kHz = 0x3
    }

    public enum SoundSize
    {
        snd8Bit = 0x0,
        snd16Bit = 0x1
    }

    public enum SoundType
    {
        sndMono = 0x0,
        sndStereo = 0x1
    }

    /// <summary>
    /// ScriptData is 0x12, decimal 18, next to audio 8 and video 9.
    /// </summary>
    public enum TagType
    {
        Audio = 0x8,
        Video = 0x9,
        ScriptData = 0x12
    }

    /// <summary>
    /// Flags combine bitwise: Audio 0x4 plus Video 0x1 gives AudioVideo 0x5.
    /// </summary>
    public enum TypeFlags
    {
        Reserved = 0x0,
        AudioVideo = 0x5,
        Audio = 0x4,
        Video = 0x1
    }

    #endregion
}
