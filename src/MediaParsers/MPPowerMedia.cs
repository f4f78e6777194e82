namespace MediaParsers
{
    /// <summary>
    /// Delegate for Playing Event
    /// </summary>
    public delegate void CallbackPlaying(MEDIAMODE mode, long pos, long total);


    /// <summary>
    /// Delegate for Buffering Event
    /// </summary>
    public delegate void CallbackBuffering(BUFFERINGMODE mode, long downloaded, long total);


    /// <summary>
    /// Delegate for Error Event
    /// </summary>
    public delegate void CallbackError(MEDIAERR error );
    /// <summary>
    /// States reported through CallbackPlaying; PROGRESS_PLAYING carries the position and total of
    /// the current playback.
    /// </summary>
    public enum MEDIAMODE
    {
        PROGRESS_PLAYING = 0x0,
        START_SEEKING = 0x1,
        KEYFRAME_SEARCHING = 0x2,
        START_PLAYING = 0x3
    }

    /// <summary>
    /// States reported through CallbackBuffering with downloaded and total amounts.
    /// </summary>
    public enum BUFFERINGMODE
    {
        PROGRESS_BUFFERING = 0x0,
        PREPARE_BUFFERING = 0x1,
        DOWNLOADED_BUFFERING = 0x2
    }

    /// <summary>
    /// Error kinds passed to CallbackError.
    /// </summary>
    public enum MEDIAERR
    {
        CODEC_ERR = 0x0,
        FORMAT_ERR = 0x1,
        NOVIDEO_ERR = 0x2,
        SEEKING_ERR = 0x3
    }

    /// <summary>
    /// Values follow the MPEG audio channel mode field, so the numbering must stay as is.
    /// </summary>
    public enum Channel
    {
        Stereo = 0x0,
        JointStereo = 0x1,
        DualChannel = 0x2,
        SingleChannel = 0x3
    }
}
