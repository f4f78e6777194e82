/*
 * Plays FLV movies that hold H.264 video and MP3 or AAC audio through a MediaStreamSource, from an
 * isolated-storage file or over HTTP. The static Start methods reset the shared state, open the
 * source and post a new FlvMediaStreamSource to the MediaElement on the dispatcher. For HTTP, a
 * response callback first pre-buffers into a foreground MemoryStream and then keeps filling a
 * background MemoryStream on its own thread. OpenMediaAsync parses the FLV tags into audio and
 * video lists and builds the stream descriptions. The sample getters walk those lists by index and
 * refill them, either from the background bytes or from further tags in the file. All state is
 * static, so only one movie is active at a time, and requestCount lets stale callbacks and sources
 * see that they were replaced.
 */
namespace MediaParsers
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using MediaParsers.FlvParser;
    using MediaParsers.Mp3Parser;
    using System.IO;
    using System.IO.IsolatedStorage;
    using System.Net;
    using System.Windows.Threading;
    using System.Threading;

    /// <summary>
    /// Each instance created in this class is built on the dispatcher after mediaStream already
    /// holds the start of the movie. The media pipeline then calls OpenMediaAsync once and
    /// GetSampleAsync for each stream again and again, and every call reads and changes the static
    /// fields below.
    /// </summary>
    public class FlvMediaStreamSource : MediaStreamSource
    {
        // Output callbacks
        public static CallbackError fnError = null;
        /// <summary>
        /// Receives a mode, a byte count and a total. The total is BUFFER_SIZE for
        /// PREPARE_BUFFERING and PROGRESS_BUFFERING reports and StreamLength for
        /// DOWNLOADED_BUFFERING reports.
        /// </summary>
        public static CallbackBuffering fnBuffering = null;
        /// <summary>
        /// The position handed to this callback is a byte offset in the movie, not a time:
        /// playingPos plus the larger of audioPos and videoPos, or playingPos alone for start and
        /// search reports.
        /// </summary>
        public static CallbackPlaying fnPlaying = null;

        /// <summary>
        /// Scratch copy of the unplayed tail of mediaStream, used only while the foreground and
        /// background streams are merged.
        /// </summary>
        private static byte[] remainBytes = null;
        /// <summary>
        /// Scratch copy of the whole background stream, taken during the same merge before the
        /// background stream is replaced with an empty one.
        /// </summary>
        private static byte[] backgroundBuffer = null;
        /// <summary>
        /// Byte-stream start-code prefix. It is written before the SPS, the PPS and each NAL unit
        /// copied out of a video tag, in place of the length prefixes the tags carry.
        /// </summary>
        private static readonly byte[] startCode = new byte[] { 0x0, 0x0, 0x1 };
        /// <summary>
        /// Either an HTTP URL or an isolated-storage file name. StartSeeking and the sample getters
        /// choose network or file behavior by checking whether it contains "http".
        /// </summary>
        private static string movieUrl = null;
        /// <summary>
        /// Guards the foreground and background MemoryStreams and the tag lists against the
        /// download thread and the sample getters working at the same time. ClearParameters sets it
        /// to null, and every Start method creates a new one right after.
        /// </summary>
        private static Object streamingLock = null;
        /// <summary>
        /// Guards reads from and closing of networkStream, so StopStreaming cannot close it while a
        /// Read that holds this lock is running.
        /// </summary>
        private static Object readingLock = null;

        /// <summary>
        /// Target size of the HTTP pre-buffer and the background size at which the getters merge
        /// new bytes into the foreground. In file mode it also caps how many bytes of tags one
        /// parse batch covers.
        /// </summary>
        private static long BUFFER_SIZE = 512 * 1024;   // 512KB
        /// <summary>
        /// Once backgroundStream holds this much, the background loops stop reading from the
        /// network until a getter drains it into mediaStream.
        /// </summary>
        private static long MAX_MEM = 16 * 1024 * 1024;   // 16MB
        /// <summary>
        /// Sound-format field of the first audio tag. GetAudioSample builds MP3 samples when it is
        /// 2 and treats anything else as AAC.
        /// </summary>
        private static int audioFormat = 0;   // 2 = MP3, otherwise AAC
        /// <summary>
        /// Generation counter. Every start, stop and new request bumps it, and a network callback
        /// is current only while its Request id equals requestCount - 1.
        /// </summary>
        private static int requestCount = 0;

        /// <summary>
        /// ContentLength of the first response, or the file length for stored files. It is the
        /// total in progress reports and the range end in seek requests.
        /// </summary>
        private static long StreamLength = 0;   // only for streaming

        public static uint firstTimestamp = 0;

        /// <summary>
        /// Starts at 1 so the first audio tag, which OpenMediaAsync reads for the audio setup, is
        /// not sent as a sample. Seeks reset the index to 0 because their lists begin at the
        /// keyframe.
        /// </summary>
        private static int audioSampleIndex = 1;
        /// <summary>
        /// Starts at 1 so the first video tag, which holds the H.264 setup read by OpenMediaAsync,
        /// is skipped. Seeks reset the index to 0.
        /// </summary>
        private static int videoSampleIndex = 1;
        /// <summary>
        /// While true, the next video sample is prefixed with SPS and PPS and START_PLAYING is
        /// reported. Each start and seek sets it.
        /// </summary>
        private static bool firstTime = true;

        /// <summary>
        /// Furthest byte of mediaStream that any audio sample has covered. It is measured from the
        /// start of mediaStream and feeds both progress reports and the merge cut point.
        /// </summary>
        private static long audioPos = 0;
        /// <summary>
        /// Furthest byte of mediaStream that the video reader has passed, measured the same way as
        /// audioPos.
        /// </summary>
        private static long videoPos = 0;
        /// <summary>
        /// Byte offset in the whole movie at which mediaStream begins. Merges move it forward by
        /// the cut point, so playingPos plus a mediaStream offset gives a movie offset.
        /// </summary>
        private static long playingPos = 0;
        /// <summary>
        /// Cleared by the Stop methods so the getters' wait loops exit and stop reporting progress.
        /// </summary>
        private static bool isPlaying = false;

        /// <summary>
        /// In file mode this is the whole file. In HTTP mode it holds the bytes being played,
        /// rebuilt at every merge.
        /// </summary>
        private static Stream mediaStream = null;    // Stream from isolated storage OR foreground stream from URL
        /// <summary>
        /// Filled by the download thread and drained by the getters when they merge. A null value
        /// is how OpenMediaAsync tells a stored file from a download.
        /// </summary>
        private static MemoryStream backgroundStream = null;    // background stream
        private static Stream networkStream = null;
        /// <summary>
        /// Fresh per MP3 sample. It is kept in a field so the Stop methods can close the last one.
        /// </summary>
        private static MemoryStream audioSampleStream = null;
        /// <summary>
        /// Fresh per video sample, holding the Annex-B form of one tag.
        /// </summary>
        private static MemoryStream videoSampleStream = null;

        private static HttpWebRequest networkRequest = null;
        private static HttpWebResponse networkResponse = null;

        /// <summary>
        /// Audio tags still to be played, indexed by audioSampleIndex. The tags' Offset values are
        /// mediaStream positions and are shifted when mediaStream is rebuilt.
        /// </summary>
        private static List<FlvTag> audioSamples = null;
        /// <summary>
        /// Video tags still to be played, indexed by videoSampleIndex, with Offsets kept the same
        /// way as audioSamples.
        /// </summary>
        private static List<FlvTag> videoSamples = null;

        /// <summary>
        /// Once set, OpenMediaAsync reports these again without parsing, which is how a source
        /// created after a seek opens on an empty or partial mediaStream.
        /// </summary>
        private static List<MediaStreamDescription> mediaStreamDescriptions = null;
        private static Dictionary<MediaSourceAttributesKeys, string> mediaSourceAttributes = null;
        private static MediaStreamDescription videoStreamDescription = null;
        private static MediaStreamDescription audioStreamDescription = null;
        /// <summary>
        /// Passed as the sample attributes of every sample. No attributes are set.
        /// </summary>
        private static Dictionary<MediaSampleAttributeKeys, string> emptyDict = new Dictionary<MediaSampleAttributeKeys, string>();

        /// <summary>
        /// These fields are filled in the order they are read from the first video tag's data and
        /// are kept until the next ClearParameters.
        /// </summary>
        private static byte configurationVersion = 0;
        private static byte avcProfileIndication = 0;
        private static byte avcCompatibleProfiles = 0;
        private static byte avcLevelIndication = 0;
        /// <summary>
        /// Only the low two bits are used. naluLengthSize is one more than them, so 0xFF gives 1 +
        /// 3 = 4.
        /// </summary>
        private static byte lengthSizeMinusOne = 0;
        private static byte naluLengthSize = 0;
        private static byte numOfSequenceParameterSets = 0;
        private static List<byte[]> sequenceParameters = null;
        private static byte numOfPictureParameterSets = 0;
        private static List<byte[]> pictureParameters = null;

        /// <summary>
        /// First SPS and first PPS of the setup. They are written into CodecPrivateData and in
        /// front of the first video sample after each start or seek.
        /// </summary>
        private static byte[] sps = null;
        private static byte[] pps = null;

        private static MediaElement mediaElement = null;
        /// <summary>
        /// Parsed FLV file. Its Tags list holds the most recent batch of parsed tags, and the
        /// NextOffset of the last one tells the getters where to resume parsing.
        /// </summary>
        private static FlvFile flvFile = null;

        /// <summary>
        /// requestCount when this source was made. The stops, each start and each new request bump
        /// requestCount, so a replaced source hands out no more samples, even once isPlaying is set
        /// again for the next one.
        /// </summary>
        private readonly int sourceCount = requestCount;

        /// <summary>
        /// Puts every static field back to its starting value before a new start, keeping MAX_MEM
        /// and the three callbacks. It drops references without closing any stream, request or
        /// response. It leaves both locks null and firstTime false, so callers must create the
        /// locks and set firstTime again.
        /// </summary>
        private static void ClearParameters()
        {
            try
            {
                remainBytes = null;
                backgroundBuffer = null;
                movieUrl = null;
                streamingLock = null;
                readingLock = null;

                BUFFER_SIZE = 512 * 1024;
                audioFormat = 0;
                // requestCount only grows, so no request or source of an earlier start matches again.
                requestCount++;

                StreamLength = 0;   // only for streaming
                firstTimestamp = 0;
                audioSampleIndex = 1;
                videoSampleIndex = 1;
                firstTime = false;

                audioPos = 0;
                videoPos = 0;
                playingPos = 0;
                isPlaying = false;

                audioSampleStream = null;
                videoSampleStream = null;
                mediaStream = null;    
                backgroundStream = null;
                networkStream = null;

                networkRequest = null;
                networkResponse = null;

                audioSamples = null;
                videoSamples = null;

                mediaStreamDescriptions = null;
                mediaSourceAttributes = null;
                videoStreamDescription = null;
                audioStreamDescription = null;
                emptyDict = new Dictionary<MediaSampleAttributeKeys, string>();

                configurationVersion = 0;
                avcProfileIndication = 0;
                avcCompatibleProfiles = 0;
                avcLevelIndication = 0;
                lengthSizeMinusOne = 0;
                naluLengthSize = 0;
                numOfSequenceParameterSets = 0;
                sequenceParameters = null;
                numOfPictureParameterSets = 0;
                pictureParameters = null;

                sps = null;
                pps = null;

                mediaElement = null;
                flvFile = null;
            }
            catch { }
        }

        private static void StreamAsyncCompleted(IAsyncResult res)
        {
            int localCount = ((Movie_Downloader.Request)res.AsyncState).id;
            bool responseReceived = false;

            try
            {
                // StartStreaming passes requestCount++ as the id, so this callback is current
                // exactly while id == requestCount - 1. If any start or stop has happened since,
                // it does nothing at all.
                if (localCount == requestCount - 1)
                {
                    networkResponse = (HttpWebResponse)networkRequest.EndGetResponse(res);
                    // HttpWebResponse gives -1 here when the server sends no length. The value is
                    // later both the download target and the total in reports.
                    StreamLength = networkResponse.ContentLength;
                    // Once the response has arrived, later exceptions no longer raise NOVIDEO_ERR
                    // in the catch below.
                    responseReceived = true;
                    
                    lock (readingLock)
                    {
                        // Assigned under readingLock because StopStreaming closes the stream under
                        // the same lock.
                        networkStream = networkResponse.GetResponseStream();
                    }

                    mediaStream = new MemoryStream();       // FOREGROUND STREAM

                    lock (streamingLock)
                    {
                        backgroundStream = new MemoryStream();  // BACKGROUND STREAM
                    }
                    
                    // Each chunk is filled completely before it is stored. A zero-byte Read is the
                    // end of the stream and ends the pre-buffering, so a short stream still gets
                    // its signature checked.
                    byte[] networkBuffer = new byte[64 * 1024];     // 64KB
                    long totalBytesRead = 0;

                    // Pre-buffering
                    while (localCount == requestCount - 1 && totalBytesRead < BUFFER_SIZE)
                    {
                        int readCount = 0;

                        // Keeps reading into the same chunk, because a single Read on a network
                        // stream can return fewer bytes than asked for.
                        while (readCount < networkBuffer.Length)
                        {
                            lock (readingLock)
                            {
                                int bytesRead = networkStream.Read(networkBuffer, readCount, networkBuffer.Length - readCount);
                                readCount += bytesRead;

                                if (bytesRead == 0)
                                {
                                    break;
                                }
                            }
                        }

                        // The first chunk must begin with the ASCII letters F, L, V. Otherwise
                        // streaming stops and FORMAT_ERR is sent when the first three bytes are
                        // all zero, or CODEC_ERR when they are not. StopStreaming bumps
                        // requestCount, so the continue fails the loop condition and the playing
                        // and background steps are skipped.
                        if (totalBytesRead == 0)
                        {
                            if (networkBuffer[0] != 'F' || networkBuffer[1] != 'L' || networkBuffer[2] != 'V')
                            {
                                StopStreaming();
                                if (networkBuffer[0] == 0 && networkBuffer[1] == 0 && networkBuffer[2] == 0)
                                {
                                    if (fnError != null)
                                    {
                                        fnError(MEDIAERR.FORMAT_ERR);
                                    }

                                    continue;
                                }

                                if (fnError != null)
                                {
                                    fnError(MEDIAERR.CODEC_ERR);
                                }

                                continue;
                            }
                        }

                        // A zero-byte chunk means the body ended before BUFFER_SIZE. An empty body
                        // leaves the fresh buffer all zero, so it reaches the FORMAT_ERR branch
                        // above before this check.
                        if (readCount == 0)
                        {
                            break;
                        }

                        lock (streamingLock)
                        {
                            // totalBytesRead is updated under the lock together with the write, so
                            // a report never counts bytes that are not yet in mediaStream.
                            mediaStream.Write(networkBuffer, 0, readCount);
                            totalBytesRead += readCount;

                            if (fnBuffering != null)
                            {
                                fnBuffering(BUFFERINGMODE.PREPARE_BUFFERING, totalBytesRead, BUFFER_SIZE);
                            }
                        }
                    }

                    // Playing
                    if (localCount == requestCount - 1)
                    {
                        lock (streamingLock)
                        {
                            // Rewound so OpenMediaAsync parses from the FLV header at offset 0.
                            mediaStream.Seek(0, SeekOrigin.Begin);
                        }

                        // SetSource must run on the UI thread. It is posted without waiting, so
                        // this thread goes straight on into the background loop while the player
                        // opens.
                        Deployment.Current.Dispatcher.BeginInvoke(() =>
                        {
                            mediaElement.Volume = 1;
                            mediaElement.SetSource(new FlvMediaStreamSource());
                        });
                    }

                    // monitoring background buffering until finishing it
                    while (localCount == requestCount - 1)
                    {
                        int readCount = 0;

                        // Polls every 100 ms and reads at most one 64 KB Read per round into
                        // backgroundStream, until the whole body has arrived or the request is
                        // replaced.
                        Thread.Sleep(100);

                        // At MAX_MEM or more nothing is read this round, so readCount stays 0 and
                        // the loop only reports and waits until a getter merges the background
                        // bytes away.
                        if (backgroundStream.Length < MAX_MEM)
                        {
                            lock (readingLock)
                            {
                                readCount = networkStream.Read(networkBuffer, 0, networkBuffer.Length);
                            }
                        }

                        if (readCount > 0)
                        {
                            lock (streamingLock)
                            {
                                backgroundStream.Write(networkBuffer, 0, readCount);
                            }
                        }

                        if (fnBuffering != null)
                        {
                            // Reports the bytes waiting in the background against the full movie
                            // length, not the bytes downloaded so far.
                            fnBuffering(BUFFERINGMODE.DOWNLOADED_BUFFERING, backgroundStream.Length, StreamLength);
                        }

                        // The download is complete when the bytes read reach ContentLength. Only
                        // this loop ends there: playback goes on from the buffers.
                        totalBytesRead += readCount;
                        // totalBytesRead carries over from pre-buffering, so it counts foreground
                        // and background bytes together. With ContentLength 2,000,000 and 524,288
                        // pre-buffered, the loop ends after 1,475,712 more bytes.
                        if (totalBytesRead >= StreamLength)
                        {
                            // Download complete case
                            break;
                        }
                    }
                }
            }
            catch 
            {
                if (!responseReceived)
                {
                    // The generation check keeps a failure of a request that has since been
                    // replaced from reporting NOVIDEO_ERR against the newer one.
                    if (fnError != null && localCount == requestCount - 1)
                    {
                        fnError(MEDIAERR.NOVIDEO_ERR);
                    }
                }
            }
        }

        /// <summary>
        /// Starts HTTP playback from the beginning of the movie. It resets the state, creates the
        /// locks, marks playing and issues a GET whose callback, StreamAsyncCompleted, does the
        /// buffering and opening. ClearParameters has already bumped requestCount, and the id given
        /// here takes the value before the next bump, so only this request's callback will see
        /// itself as current.
        /// </summary>
        public static void StartStreaming(MediaElement me, string urlMediaLink)
        {
            try
            {
                ClearParameters();

                movieUrl = urlMediaLink;

                streamingLock = new Object();
                readingLock = new Object();

                firstTime = true;
                isPlaying = true;
                mediaElement = me;

                networkRequest = (HttpWebRequest)WebRequest.Create(urlMediaLink);
                // With read buffering off, the response callback runs as soon as headers arrive,
                // and the body can be read as it downloads instead of after it is complete.
                networkRequest.AllowReadStreamBuffering = false;
                networkRequest.Method = "GET";

                networkRequest.BeginGetResponse(StreamAsyncCompleted,
                    new Movie_Downloader.Request(requestCount++, networkRequest));
            }
            catch
            {
                if (fnError != null)
                {
                    fnError(MEDIAERR.NOVIDEO_ERR);
                }
            }
        }

        /// <summary>
        /// Response callback for StartStreamingFrom. It reads the start of the movie only to parse
        /// the FLV header and the audio and H.264 setup into the static description fields, then
        /// calls StartSeeking with the byte position carried in the SeekPoint header. The lists and
        /// descriptions filled here survive the StopStreaming inside StartSeeking:
        /// SeekAsyncCompleted clears the lists, and OpenMediaAsync reuses the descriptions.
        /// </summary>
        private static void StreamFromAsyncCompleted(IAsyncResult res)
        {
            int localCount = ((Movie_Downloader.Request)res.AsyncState).id;
            bool responseReceived = false;

            try
            {
                if (localCount == requestCount - 1)
                {
                    networkResponse = (HttpWebResponse)networkRequest.EndGetResponse(res);
                    StreamLength = networkResponse.ContentLength;
                    responseReceived = true;
                    
                    lock (readingLock)
                    {
                        networkStream = networkResponse.GetResponseStream();
                    }

                    mediaStream = new MemoryStream();       // FOREGROUND STREAM

                    lock (streamingLock)
                    {
                        backgroundStream = new MemoryStream();  // BACKGROUND STREAM
                    }

                    // Pre-buffering here stops once one full 128 KB chunk is stored, because the
                    // loop compares against the chunk size, not BUFFER_SIZE. SeekAsyncCompleted
                    // replaces mediaStream afterwards.
                    byte[] networkBuffer = new byte[128 * 1024];     // 128KB
                    long totalBytesRead = 0;

                    // Pre-buffering
                    while (localCount == requestCount - 1 && totalBytesRead < networkBuffer.Length)
                    {
                        int readCount = 0;

                        while (readCount < networkBuffer.Length)
                        {
                            lock (readingLock)
                            {
                                int bytesRead = networkStream.Read(networkBuffer, readCount, networkBuffer.Length - readCount);
                                readCount += bytesRead;

                                if (bytesRead == 0)
                                {
                                    break;
                                }
                            }
                        }

                        if (readCount == 0)
                        {
                            break;
                        }

                        mediaStream.Write(networkBuffer, 0, readCount);
                        totalBytesRead += readCount;

                        if (fnBuffering != null)
                        {
                            fnBuffering(BUFFERINGMODE.PREPARE_BUFFERING, totalBytesRead, BUFFER_SIZE);
                        }
                    }

                    // Playing
                    if (localCount == requestCount - 1)
                    {
                        // Parsed with -1 as the second argument, as OpenMediaAsync does when a
                        // download is running.
                        flvFile = new FlvFile(mediaStream, -1);

                        //Separating Media Sample List
                        audioSamples = flvFile.FlvFileBody.Tags.Where(tag => tag.TagType == TagType.Audio).ToList();
                        videoSamples = flvFile.FlvFileBody.Tags.Where(tag => tag.TagType == TagType.Video).ToList();

                        mediaSourceAttributes = new Dictionary<MediaSourceAttributesKeys, string>();
                        mediaSourceAttributes[MediaSourceAttributesKeys.Duration] = "0";
                        // CanSeek is advertised, but SeekAsync only reports completion. Real
                        // position changes go through StartSeeking, which creates a new source.
                        mediaSourceAttributes[MediaSourceAttributesKeys.CanSeek] = true.ToString();

                        mediaStreamDescriptions = new List<MediaStreamDescription>();
                        try
                        {
                            // Audio
                            byte soundInfo = audioSamples[0].MediaInfo;
                            // Splits the first byte of the audio tag: bit 0 is mono or stereo, bit
                            // 1 is 8- or 16-bit, bits 2-3 are the rate index and bits 4-7 the
                            // format. Example: 0x2F gives type 1, size 1, rate 3 and format 2, so
                            // stereo 16-bit MP3 at 44100 Hz.
                            byte soundType = (byte)((soundInfo >> 0) & 0x1);
                            byte soundSize = (byte)((soundInfo >> 1) & 0x1);
                            byte soundRate = (byte)((soundInfo >> 2) & 0x3);
                            byte soundFormat = (byte)((soundInfo >> 4) & 0xf);
                            audioFormat = soundFormat;

                            string codecPrivateData = null;

                            if (soundFormat == 2)
                            {
                                // MP3
                                WaveFormatExtensible wfx = new WaveFormatExtensible();
                                wfx.FormatTag = 0x55;   // Mp3

                                if (soundType == 0)             // MONO
                                    wfx.Channels = 1;
                                else                            // STEREO
                                    wfx.Channels = 2;

                                if (soundSize == 0)             // 8 bits
                                    wfx.BitsPerSample = 8;
                                else                            // 16 bits
                                    wfx.BitsPerSample = 16;

                                // Example: stereo 16-bit gives BlockAlign 2 * 16 / 8 = 4, and at
                                // 44100 Hz AverageBytesPerSecond is 176400.
                                wfx.BlockAlign = (short)(wfx.Channels * wfx.BitsPerSample / 8);

                                // A rate index of 0 matches none of these branches, so
                                // SamplesPerSec keeps whatever WaveFormatExtensible starts with.
                                if (soundRate == 1)             // 11KHz
                                    wfx.SamplesPerSec = 11025;
                                else if (soundRate == 2)        // 22KHz
                                    wfx.SamplesPerSec = 22050;
                                else if (soundRate == 3)        // 44KHz
                                    wfx.SamplesPerSec = 44100;

                                wfx.AverageBytesPerSecond = wfx.SamplesPerSec * wfx.BlockAlign;

                                // Counts the bytes of MP3-specific fields appended after the base
                                // format: Id, flags, BlockSize, FramesPerBlock and CodecDelay.
                                wfx.Size = 12;

                                // BlockSize is taken from the byte count of the first audio tag.
                                MpegLayer3WaveFormat mp3wf = new MpegLayer3WaveFormat()
                                {
                                    WaveFormatExtensible = wfx,
                                    Id = 1,
                                    BitratePaddingMode = 0,
                                    FramesPerBlock = 1,
                                    BlockSize = (short)audioSamples[0].Count,
                                    CodecDelay = 0,
                                };

                                codecPrivateData = mp3wf.ToHexString();
                            }
                            else
                            {
                                WaveFormatExtensible wfx = new WaveFormatExtensible();
                                wfx.FormatTag = 0xFF;   // ADTS AAC

                                if (soundType == 0)             // MONO
                                    wfx.Channels = 1;
                                else                            // STEREO
                                    wfx.Channels = 2;

                                if (soundSize == 0)             // 8 bits
                                    wfx.BitsPerSample = 8;
                                else                            // 16 bits
                                    wfx.BitsPerSample = 16;

                                wfx.BlockAlign = (short)(wfx.Channels * wfx.BitsPerSample / 8);

                                if (soundRate == 1)             // 11KHz
                                    wfx.SamplesPerSec = 11025;
                                else if (soundRate == 2)        // 22KHz
                                    wfx.SamplesPerSec = 22050;
                                else if (soundRate == 3)        // 44KHz
                                    wfx.SamplesPerSec = 44100;

                                wfx.AverageBytesPerSecond = wfx.SamplesPerSec * wfx.BlockAlign;

                                // No extra format bytes follow in this branch.
                                wfx.Size = 0;

                                codecPrivateData = wfx.ToHexString();
                            }

                            var audioAttributes = new Dictionary<MediaStreamAttributeKeys, string>();
                            // The format structure goes in as hex text, which is how
                            // MediaStreamSource takes CodecPrivateData.
                            audioAttributes[MediaStreamAttributeKeys.CodecPrivateData] = codecPrivateData;
                            audioStreamDescription = new MediaStreamDescription(MediaStreamType.Audio, audioAttributes);

                            mediaStreamDescriptions.Add(audioStreamDescription);
                        }
                        catch { }

                        // If the audio step above threw, the audio description is simply left out.
                        // A failure in this video step likewise only leaves the video description
                        // out, and nothing is reported here.
                        try
                        {
                            // Video
                            mediaStream.Seek(videoSamples[0].Offset, SeekOrigin.Begin);

                            // Reads the setup from the first video tag's offset: four single
                            // bytes, the length-size byte, and a count byte whose low five bits
                            // give the SPS count. Each SPS follows as a 16-bit big-endian length
                            // and its bytes, then come a PPS count and PPS entries in the same
                            // layout.
                            BinaryReader configReader = new BinaryReader(mediaStream);
                            configurationVersion = configReader.ReadByte();
                            avcProfileIndication = configReader.ReadByte();
                            avcCompatibleProfiles = configReader.ReadByte();
                            avcLevelIndication = configReader.ReadByte();
                            lengthSizeMinusOne = configReader.ReadByte();
                            naluLengthSize = (byte)(1 + (lengthSizeMinusOne & 0x3));

                            // Example: a count byte of 0xE1 gives 0xE1 & 0x1F = 1 SPS.
                            numOfSequenceParameterSets = (byte)(configReader.ReadByte() & 0x1f);
                            sequenceParameters = new List<byte[]>(numOfSequenceParameterSets);

                            for (uint n = 0; n < numOfSequenceParameterSets; ++n)
                            {
                                // The SPS bytes are read straight from mediaStream, continuing
                                // from where configReader's last read left the shared stream
                                // position.
                                byte[] seqArr = new byte[FlvUtils.BytesToUInt16BE(configReader.ReadBytes(2))];
                                lock (streamingLock)
                                {
                                    mediaStream.Read(seqArr, 0, seqArr.Length);
                                }
                                sequenceParameters.Add(seqArr);
                            }

                            numOfPictureParameterSets = configReader.ReadByte();
                            pictureParameters = new List<byte[]>(numOfPictureParameterSets);

                            for (uint m = 0; m < numOfPictureParameterSets; ++m)
                            {
                                byte[] picArr = new byte[FlvUtils.BytesToUInt16BE(configReader.ReadBytes(2))];
                                lock (streamingLock)
                                {
                                    mediaStream.Read(picArr, 0, picArr.Length);
                                }
                                pictureParameters.Add(picArr);
                            }

                            // With no SPS or no PPS this indexing throws, and the catch drops the
                            // video description.
                            sps = sequenceParameters[0];
                            pps = pictureParameters[0];

                            // Parsing width / height
                            Movie_Downloader.bs_t b = new Movie_Downloader.bs_t(sps);
                            uint width = 0, height = 0;
                            // bs_t parses the SPS for the picture size and returns it through the
                            // two ref arguments.
                            b.ParseSPS(ref width, ref height);

                            var videoAttributes = new Dictionary<MediaStreamAttributeKeys, string>();
                            videoAttributes[MediaStreamAttributeKeys.VideoFourCC] = "H264";
                            videoAttributes[MediaStreamAttributeKeys.Width] = width.ToString();
                            videoAttributes[MediaStreamAttributeKeys.Height] = height.ToString();
                            // Four-byte start codes in hex, each followed by the parameter set in
                            // hex without dashes. Example: SPS {0x01, 0x02} and PPS {0x03} give
                            // "0000000101020000000103".
                            videoAttributes[MediaStreamAttributeKeys.CodecPrivateData] = "00000001" + BitConverter.ToString(sps).Replace("-", "") + "00000001" + BitConverter.ToString(pps).Replace("-", "");

                            videoStreamDescription = new MediaStreamDescription(MediaStreamType.Video, videoAttributes);
                            mediaStreamDescriptions.Add(videoStreamDescription);
                        }
                        catch { }

                        Deployment.Current.Dispatcher.BeginInvoke(() =>
                        {
                            // Runs on the UI thread because it sets a view-model property.
                            Movie_Downloader.App.ViewModel.MediaStatus = "Seeking";
                        });
                        // The header was set by StartStreamingFrom to the requested byte position.
                        // If it is missing, Parse throws, and since the response has arrived the
                        // catch reports nothing.
                        StartSeeking(Int64.Parse(networkRequest.Headers["SeekPoint"]));
                    }
                }
            }
            catch 
            {
                if (!responseReceived)
                {
                    if (fnError != null && localCount == requestCount - 1)
                    {
                        fnError(MEDIAERR.NOVIDEO_ERR);
                    }
                }
            }
        }

        /// <summary>
        /// Like StartStreaming, but the target byte position travels in a SeekPoint request header
        /// so that StreamFromAsyncCompleted can read it back. Being a request header, it is also
        /// sent to the server with the GET. The first response only supplies the header and codec
        /// setup, and playback starts from the later ranged request.
        /// </summary>
        public static void StartStreamingFrom(MediaElement me, string urlMediaLink, long position)
        {
            try
            {
                ClearParameters();

                movieUrl = urlMediaLink;

                streamingLock = new Object();
                readingLock = new Object();

                firstTime = true;
                isPlaying = true;
                mediaElement = me;

                networkRequest = (HttpWebRequest)WebRequest.Create(urlMediaLink);
                networkRequest.AllowReadStreamBuffering = false;
                networkRequest.Method = "GET";

                networkRequest.Headers["SeekPoint"] = position.ToString();

                networkRequest.BeginGetResponse(StreamFromAsyncCompleted,
                    new Movie_Downloader.Request(requestCount++, networkRequest));
            }
            catch
            {
                if (fnError != null)
                {
                    fnError(MEDIAERR.NOVIDEO_ERR);
                }
            }
        }

        /// <summary>
        /// Ends HTTP playback. isPlaying is cleared and requestCount bumped first, so network
        /// callbacks and the getters' wait loops see they are stale before any stream goes away.
        /// Then the MediaElement is stopped and detached, and the response, request, network stream
        /// and four MemoryStreams are closed, each in its own try so one failure does not skip the
        /// rest. The tag lists, flvFile and descriptions are kept, which StartSeeking relies on.
        /// </summary>
        public static void StopStreaming()
        {
            try
            {
                isPlaying = false;
                requestCount++;

                try
                {
                    if (mediaElement != null)
                    {
                        mediaElement.Stop();
                        mediaElement.Source = null;
                    }
                }
                catch { }

                try
                {
                    if (networkResponse != null)
                    {
                        networkResponse.Close();
                        networkResponse.Dispose();
                        networkResponse = null;
                    }
                }
                catch { }

                try
                {
                    if (networkRequest != null)
                    {
                        networkRequest.Abort();
                        networkRequest = null;
                    }
                }
                catch { }

                try
                {
                    // Waits for any Read holding readingLock to finish before closing, so the
                    // stream is not closed in the middle of a read.
                    lock (readingLock)
                    {
                        if (networkStream != null)
                        {
                            networkStream.Close();
                            networkStream.Dispose();
                            networkStream = null;
                        }
                    }
                }
                catch { }

                // Taken so no getter is partway through a merge or a sample read while the streams
                // it uses are closed.
                lock (streamingLock)
                {
                    try
                    {
                        if (videoSampleStream != null)
                        {
                            videoSampleStream.Close();
                            videoSampleStream.Dispose();
                            videoSampleStream = null;
                        }
                    }
                    catch { }

                    try
                    {
                        if (audioSampleStream != null)
                        {
                            audioSampleStream.Close();
                            audioSampleStream.Dispose();
                            audioSampleStream = null;
                        }
                    }
                    catch { }

                    try
                    {
                        if (mediaStream != null)
                        {
                            (mediaStream as MemoryStream).Close();
                            (mediaStream as MemoryStream).Dispose();
                            mediaStream = null;
                        }
                    }
                    catch { }

                    try
                    {
                        if (backgroundStream != null)
                        {
                            backgroundStream.Close();
                            backgroundStream.Dispose();
                            backgroundStream = null;
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Plays a file from isolated storage. It resets the state, opens the file as mediaStream,
        /// records its length and posts a new source to the MediaElement. No background stream
        /// exists in this mode, so OpenMediaAsync parses the file with the BUFFER_SIZE limit, and
        /// the getters later parse further tags straight from the file.
        /// </summary>
        public static void StartPlaying(MediaElement me, string file)
        {
            try
            {
                ClearParameters();

                streamingLock = new Object();
                readingLock = new Object();

                firstTime = true;
                isPlaying = true;
                mediaElement = me;
                movieUrl = file;

                using (IsolatedStorageFile isf = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    mediaStream = isf.OpenFile(file, FileMode.Open);
                    StreamLength = mediaStream.Length;

                    lock (streamingLock)
                    {
                        mediaStream.Seek(0, SeekOrigin.Begin);
                    }

                    Deployment.Current.Dispatcher.BeginInvoke(() =>
                    {
                        mediaElement.Volume = 1;
                        mediaElement.SetSource(new FlvMediaStreamSource());
                    });
                }
            }
            catch
            {
                if (fnError != null)
                {
                    fnError(MEDIAERR.NOVIDEO_ERR);
                }
            }
        }

        /// <summary>
        /// File-mode counterpart of StopStreaming. It clears isPlaying and bumps requestCount
        /// first, then stops the MediaElement and closes the file stream and sample streams without
        /// taking any lock.
        /// </summary>
        public static void StopPlaying()
        {
            try
            {
                isPlaying = false;
                requestCount++;

                try
                {
                    if (mediaElement != null)
                    {
                        mediaElement.Stop();
                        mediaElement.Source = null;
                    }
                }
                catch { }

                try
                {
                    if (mediaStream != null)
                    {
                        mediaStream.Close();
                        mediaStream.Dispose();
                        mediaStream = null;
                    }
                }
                catch { }

                try
                {
                    if (videoSampleStream != null)
                    {
                        videoSampleStream.Close();
                        videoSampleStream.Dispose();
                        videoSampleStream = null;
                    }
                }
                catch { }

                try
                {
                    if (audioSampleStream != null)
                    {
                        audioSampleStream.Close();
                        audioSampleStream.Dispose();
                        audioSampleStream = null;
                    }
                }
                catch { }
            }
            catch { }
        }

        /// <summary>
        /// Response callback for the ranged request from StartSeeking. It reads a 64 KB window from
        /// the seek point and scans it for the keyframe tag pattern, sliding the window forward
        /// until a match is found. The background stream is then started at that tag, up to
        /// BUFFER_SIZE more is pre-buffered, and a new source is posted while the download
        /// continues. mediaStream is left empty, so the first sample request finds empty lists and
        /// merges the background bytes in, while OpenMediaAsync reuses the stored descriptions.
        /// </summary>
        private static void SeekAsyncCompleted(IAsyncResult res)
        {
            int localCount = ((Movie_Downloader.Request)res.AsyncState).id;
            bool responseReceived = false;

            try
            {
                // Current only if no start, stop or other seek has happened since StartSeeking
                // issued this request.
                if (localCount == requestCount - 1)
                {
                    networkResponse = (HttpWebResponse)networkRequest.EndGetResponse(res);

                    responseReceived = true;
                    // Length of this ranged response only. It ends the background loop below,
                    // while the static StreamLength stays the full movie length for reports.
                    long streamLength = networkResponse.ContentLength;

                    Stream seekingStream = networkResponse.GetResponseStream();

                    if (fnPlaying != null)
                    {
                        // playingPos is still the requested seek point here.
                        fnPlaying(MEDIAMODE.KEYFRAME_SEARCHING, playingPos, StreamLength);
                    }

                    bool blockFound = false;
                    byte[] arr = new byte[64 * 1024];      // 64KB
                    int pos = 0;

                    // Buffering for search a keyframe
                    int size = 0;

                    // Fills the whole 64 KB window unless the body ends first.
                    while (size < arr.Length)
                    {
                        int readCount = seekingStream.Read(arr, size, arr.Length - size);
                        size += readCount;

                        // A zero-byte Read is the end of the stream: the window is what was read.
                        if (readCount == 0)
                        {
                            Array.Resize(ref arr, size);
                            break;
                        }
                    }

                    // A response stream has no Position, so the bytes read are counted to tell
                    // when the download is complete.
                    long bytesReceived = size;

                    while (!blockFound)
                    {
                        // Searching a video/audio keyframe from scriptdata or videoplayback
                        while (pos < arr.Length - 11)
                        {
                            // Matches an FLV tag header by its type byte 0x09 at pos and three
                            // zero stream-ID bytes at pos+8 to pos+10, with the first data byte at
                            // pos+11 equal to one of the three listed values. The scan stops 11
                            // bytes short of the end so pos+11 stays inside the window.
                            if (arr[pos] == 0x09 && arr[pos + 8] == 0x00 && arr[pos + 9] == 0x00 && arr[pos + 10] == 0x00
                                && (arr[pos + 11] == 0x17 || arr[pos + 11] == 0x27 || arr[pos + 11] == 0x37))
                            {
                                blockFound = true;
                                break;
                            }

                            pos++;
                        }

                        if (!blockFound)
                        {
                            // Continued buffering for search a keyframe
                            byte[] tmpArr = new byte[arr.Length];
                            // When nothing matched, pos has reached arr.Length - 11, so the last
                            // 11 bytes, where a header could still begin, move to the front and
                            // the rest is refilled. With a 64 KB window, 11 bytes are carried and
                            // 65525 read.
                            Array.Copy(arr, pos, tmpArr, 0, arr.Length - pos);
                            size = 0;

                            // Reads land after the carried tail, at offset arr.Length - pos plus
                            // what has been read so far. A Read that returns 0 is the end of the
                            // stream: the window ends with what was read, and when nothing was,
                            // no keyframe is left and SEEKING_ERR is reported.
                            while (size < pos)
                            {
                                int readCount = seekingStream.Read(tmpArr, size + arr.Length - pos, pos - size);
                                size += readCount;

                                if (readCount == 0)
                                {
                                    Array.Resize(ref tmpArr, size + arr.Length - pos);
                                    break;
                                }
                            }

                            if (size == 0)
                            {
                                if (fnError != null)
                                {
                                    fnError(MEDIAERR.SEEKING_ERR);
                                }

                                return;
                            }

                            // bytesReceived now counts every body byte read, so bytesReceived -
                            // arr.Length is the body offset of arr[0].
                            bytesReceived += size;
                            arr = tmpArr;
                            pos = 0;
                        }
                    }

                    // Keyframe Found
                    // Make and Start a foreground & background buffer
                    firstTime = true;
                    // Both end positions restart at 0 because the new foreground stream will begin
                    // at the keyframe tag.
                    audioPos = 0;
                    videoPos = 0;
                    // The lists start at the keyframe, with no codec setup tags to skip.
                    audioSampleIndex = 0;
                    videoSampleIndex = 0;
                    // Set again because StopStreaming, called by StartSeeking, cleared it.
                    isPlaying = true;
                    // The lists must already exist from an earlier open. They are emptied so the
                    // first getter call starts a merge.
                    audioSamples.Clear();
                    videoSamples.Clear();
                    flvFile.FlvFileBody.Tags.Clear();

                    // The seek response becomes the stream that the pre-buffer and background
                    // loops read.
                    networkStream = seekingStream;
                    mediaStream = new MemoryStream();
                    backgroundStream = new MemoryStream();
                    // The background stream starts exactly at the found tag header, so the first
                    // tag parsed after the swap is the keyframe. The bytes before pos are dropped,
                    // and playingPos moves on from the seek point to the keyframe.
                    backgroundStream.Write(arr, pos, arr.Length - pos);
                    // Example: seek point 1,000,000 with a match at pos 40 after one slide. Then
                    // bytesReceived is 65536 + 65525 = 131061, so playingPos becomes 1,000,000 +
                    // 131061 - 65536 + 40 = 1,065,565.
                    playingPos += bytesReceived - arr.Length + pos;

                    // Pre-buffering; a zero-byte Read is the end of the stream and ends it.
                    long totalBytesRead = 0;

                    // These chunks go into backgroundStream after the keyframe bytes already
                    // written, not into mediaStream. bytesReceived keeps counting toward this
                    // response's length.
                    while (localCount == requestCount - 1 && totalBytesRead < BUFFER_SIZE)
                    {
                        int readCount = 0;

                        while (readCount < arr.Length)
                        {
                            lock (readingLock)
                            {
                                int bytesRead = networkStream.Read(arr, readCount, arr.Length - readCount);
                                readCount += bytesRead;

                                if (bytesRead == 0)
                                {
                                    break;
                                }
                            }
                        }

                        if (readCount == 0)
                        {
                            break;
                        }

                        lock (streamingLock)
                        {
                            backgroundStream.Write(arr, 0, readCount);
                            totalBytesRead += readCount;
                            bytesReceived += readCount;

                            if (fnBuffering != null)
                            {
                                fnBuffering(BUFFERINGMODE.PREPARE_BUFFERING, totalBytesRead, BUFFER_SIZE);
                            }
                        }
                    }

                    // Starting from the keyframe
                    Deployment.Current.Dispatcher.BeginInvoke(() =>
                    {
                        mediaElement.Volume = 1;
                        mediaElement.SetSource(new FlvMediaStreamSource());
                    });

                    // monitoring background buffering until finishing it
                    while (localCount == requestCount - 1)
                    {
                        int readCount = 0;

                        // Same 100 ms background loop as in StreamAsyncCompleted, except that it
                        // ends when bytesReceived reaches this response's ContentLength instead of
                        // the movie's.
                        Thread.Sleep(100);
                        
                        if (backgroundStream.Length < MAX_MEM)
                        {
                            lock (readingLock)
                            {
                                readCount = networkStream.Read(arr, 0, arr.Length);
                            }
                        }

                        if (readCount > 0)
                        {
                            lock (streamingLock)
                            {
                                backgroundStream.Write(arr, 0, readCount);
                            }
                        }

                        if (fnBuffering != null)
                        {
                            fnBuffering(BUFFERINGMODE.DOWNLOADED_BUFFERING, backgroundStream.Length, StreamLength);
                        }

                        bytesReceived += readCount;
                        if (bytesReceived >= streamLength)
                        {
                            // Download complete case
                            break;
                        }
                    }
                }
            }
            catch 
            {
                // SEEKING_ERR is sent only when the ranged request failed before its response
                // arrived and no newer request has been made since.
                if (fnError != null && localCount == requestCount - 1)
                {
                    if (!responseReceived)
                    {
                        fnError(MEDIAERR.SEEKING_ERR);
                    }
                }
            }
        }

        /// <summary>
        /// Moves playback to byte offset pos of the movie, not to a time. For a URL, it stops
        /// streaming and issues a Range request from pos that SeekAsyncCompleted handles. For a
        /// stored file, it stops playback, reopens the file, scans forward from pos for the
        /// keyframe pattern and posts a new source with mediaStream positioned at the tag found.
        /// Any exception is swallowed without a report.
        /// </summary>
        public static void StartSeeking(long pos, string newUrl = null)
        {
            try
            {
                playingPos = pos;
                firstTimestamp = 0;

                if (newUrl != null)
                {
                    movieUrl = newUrl;
                }

                // Any movieUrl containing "http" is treated as a network source.
                if (movieUrl.Contains("http"))
                {
                    StopStreaming();

                    // HTTP Keyframe Search
                    networkRequest = (HttpWebRequest)WebRequest.Create(movieUrl);
                    networkRequest.AllowReadStreamBuffering = false;

                    // Example: pos 1,000,000 and StreamLength 5,000,000 give
                    // "bytes=1000000-5000000".
                    networkRequest.Headers["Range"] = "bytes=" + pos.ToString() + "-" + StreamLength.ToString();
                    networkRequest.Method = "GET";

                    // StopStreaming has just bumped requestCount, so this id is the only one that
                    // the callback will find current.
                    networkRequest.BeginGetResponse(SeekAsyncCompleted,
                        new Movie_Downloader.Request(requestCount++, networkRequest));
                }
                else
                {
                    StopPlaying();

                    // Local Keyframe Search
                    using (IsolatedStorageFile isf = IsolatedStorageFile.GetUserStoreForApplication())
                    {
                        // The file is opened again because StopPlaying closed the previous stream.
                        mediaStream = isf.OpenFile(movieUrl, FileMode.Open);
                        StreamLength = mediaStream.Length;
                        mediaStream.Seek(playingPos, SeekOrigin.Begin);

                        if (fnPlaying != null)
                        {
                            fnPlaying(MEDIAMODE.KEYFRAME_SEARCHING, playingPos, StreamLength);
                        }

                        bool blockFound = false;
                        byte[] arr = new byte[64 * 1024];      // 64KB
                        int index = 0;

                        // Buffering for search a keyframe
                        mediaStream.Read(arr, 0, arr.Length);

                        while (!blockFound)
                        {
                            // Keyframe Search
                            while (index < arr.Length - 11)
                            {
                                // Same tag pattern as in SeekAsyncCompleted. playingPos moves with
                                // index, so on a match it is the file offset of the tag. Example:
                                // pos 1,000,000 and a match at index 300 give 1,000,300.
                                if (arr[index] == 0x09 && arr[index + 8] == 0x00 && arr[index + 9] == 0x00 && arr[index + 10] == 0x00
                                    && (arr[index + 11] == 0x17 || arr[index + 11] == 0x27 || arr[index + 11] == 0x37))
                                {
                                    blockFound = true;
                                    break;
                                }

                                index++;
                                playingPos++;
                            }

                            // Buffering if not searched
                            if (!blockFound)
                            {
                                // Carries the unscanned tail from index and reads index more bytes
                                // after it, so arr[0] now sits at file offset playingPos.
                                // SEEKING_ERR is sent once the file has no more bytes to read.
                                if (mediaStream.Position < mediaStream.Length - 1)
                                {
                                    byte[] tmpArr = new byte[arr.Length];
                                    Array.Copy(arr, index, tmpArr, 0, arr.Length - index);
                                    mediaStream.Read(tmpArr, arr.Length - index, index);

                                    arr = tmpArr;
                                    index = 0;
                                }
                                else
                                {
                                    if (fnError != null)
                                    {
                                        fnError(MEDIAERR.SEEKING_ERR);
                                    }

                                    return;
                                }
                            }
                        }

                        // Searched a Keyframe
                        firstTime = true;
                        audioPos = 0;
                        videoPos = 0;
                        // The lists start at the keyframe, with no codec setup tags to skip.
                        audioSampleIndex = 0;
                        videoSampleIndex = 0;
                        isPlaying = true;
                        audioSamples.Clear();
                        videoSamples.Clear();
                        flvFile.FlvFileBody.Tags.Clear();
                        // mediaStream is the whole file, so it is positioned at the keyframe and
                        // playingPos drops to 0, which makes file offsets in audioPos and videoPos
                        // the reported positions. With Tags cleared, the first sample request
                        // starts parsing at mediaStream.Position, which is this keyframe.
                        mediaStream.Seek(playingPos, SeekOrigin.Begin);
                        playingPos = 0;

                        Deployment.Current.Dispatcher.BeginInvoke(() =>
                        {
                            mediaElement.Volume = 1;
                            mediaElement.SetSource(new FlvMediaStreamSource());
                        });

                        isf.Dispose();
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Called by the media pipeline for each new source. If descriptions already exist, as
        /// after a seek, they are reported unchanged. Otherwise mediaStream is parsed as FLV and
        /// split into audio and video lists, and the audio format is derived from the first audio
        /// tag and the H.264 setup from the first video tag. Completion is reported only if both
        /// steps succeed; otherwise CODEC_ERR goes out and ErrorOccurred fails the open.
        /// </summary>
        protected override void OpenMediaAsync()
        {
            try
            {
                if (mediaSourceAttributes == null || mediaStreamDescriptions == null)
                {
                    bool completeAudio = false;
                    bool completeVideo = false;

                    lock (streamingLock)
                    {
                        // Parsing FLV file format
                        if (backgroundStream != null)
                        {
                            // A running download parses with -1. A stored file parses with
                            // BUFFER_SIZE, and the getters later parse further tags in BUFFER_SIZE
                            // batches.
                            flvFile = new FlvFile(mediaStream, -1);
                        }
                        else
                        {
                            flvFile = new FlvFile(mediaStream, BUFFER_SIZE);
                        }
                    }

                    ///
                    /// Media Only::
                    /// Separating Audio/Video Media Sample List
                    ///
                    
                    audioSamples = flvFile.FlvFileBody.Tags.Where(tag => tag.TagType == TagType.Audio).ToList();
                    videoSamples = flvFile.FlvFileBody.Tags.Where(tag => tag.TagType == TagType.Video).ToList();

                    ///
                    /// Compatibility with MediaElement
                    /// 

                    mediaSourceAttributes = new Dictionary<MediaSourceAttributesKeys, string>();
                    mediaSourceAttributes[MediaSourceAttributesKeys.Duration] = "0";
                    mediaSourceAttributes[MediaSourceAttributesKeys.CanSeek] = true.ToString();

                    mediaStreamDescriptions = new List<MediaStreamDescription>();
                    try
                    {
                        // Audio
                        byte soundInfo = audioSamples[0].MediaInfo;
                        byte soundType = (byte)((soundInfo >> 0) & 0x1);
                        byte soundSize = (byte)((soundInfo >> 1) & 0x1);
                        byte soundRate = (byte)((soundInfo >> 2) & 0x3);
                        byte soundFormat = (byte)((soundInfo >> 4) & 0xf);
                        audioFormat = soundFormat;

                        string codecPrivateData = null;

                        // MP3
                        if (soundFormat == 2)
                        {
                            WaveFormatExtensible wfx = new WaveFormatExtensible();
                            wfx.FormatTag = 0x55;   // Mp3

                            if (soundType == 0)             // MONO
                                wfx.Channels = 1;
                            else                            // STEREO
                                wfx.Channels = 2;

                            if (soundSize == 0)             // 8 bits
                                wfx.BitsPerSample = 8;
                            else                            // 16 bits
                                wfx.BitsPerSample = 16;

                            wfx.BlockAlign = (short)(wfx.Channels * wfx.BitsPerSample / 8);

                            if (soundRate == 1)             // 11KHz
                                wfx.SamplesPerSec = 11025;
                            else if (soundRate == 2)        // 22KHz
                                wfx.SamplesPerSec = 22050;
                            else if (soundRate == 3)        // 44KHz
                                wfx.SamplesPerSec = 44100;

                            wfx.AverageBytesPerSecond = wfx.SamplesPerSec * wfx.BlockAlign;

                            wfx.Size = 12;

                            MpegLayer3WaveFormat mp3wf = new MpegLayer3WaveFormat()
                            {
                                WaveFormatExtensible = wfx,
                                Id = 1,
                                BitratePaddingMode = 0,
                                FramesPerBlock = 1,
                                BlockSize = (short)audioSamples[0].Count,
                                CodecDelay = 0,
                            };

                            codecPrivateData = mp3wf.ToHexString();
                        }
                        else
                        {
                            WaveFormatExtensible wfx = new WaveFormatExtensible();
                            wfx.FormatTag = 0xFF;   // ADTS AAC

                            if (soundType == 0)             // MONO
                                wfx.Channels = 1;
                            else                            // STEREO
                                wfx.Channels = 2;

                            if (soundSize == 0)             // 8 bits
                                wfx.BitsPerSample = 8;
                            else                            // 16 bits
                                wfx.BitsPerSample = 16;

                            wfx.BlockAlign = (short)(wfx.Channels * wfx.BitsPerSample / 8);

                            if (soundRate == 1)             // 11KHz
                                wfx.SamplesPerSec = 11025;
                            else if (soundRate == 2)        // 22KHz
                                wfx.SamplesPerSec = 22050;
                            else if (soundRate == 3)        // 44KHz
                                wfx.SamplesPerSec = 44100;

                            wfx.AverageBytesPerSecond = wfx.SamplesPerSec * wfx.BlockAlign;

                            wfx.Size = 0;

                            codecPrivateData = wfx.ToHexString();
                        }

                        var audioAttributes = new Dictionary<MediaStreamAttributeKeys, string>();
                        audioAttributes[MediaStreamAttributeKeys.CodecPrivateData] = codecPrivateData;
                        audioStreamDescription = new MediaStreamDescription(MediaStreamType.Audio, audioAttributes);

                        mediaStreamDescriptions.Add(audioStreamDescription);

                        // Set only after the audio description was added, so any throw above
                        // leaves it false.
                        completeAudio = true;
                    }
                    catch { }

                    try
                    {
                        // Video
                        lock (streamingLock)
                        {
                            // The stream is positioned under the lock, but the reads below share
                            // the same position, so nothing else may move it until the setup is
                            // read.
                            mediaStream.Seek(videoSamples[0].Offset, SeekOrigin.Begin);
                        }

                        BinaryReader configReader = new BinaryReader(mediaStream);
                        configurationVersion = configReader.ReadByte();
                        avcProfileIndication = configReader.ReadByte();
                        avcCompatibleProfiles = configReader.ReadByte();
                        avcLevelIndication = configReader.ReadByte();
                        lengthSizeMinusOne = configReader.ReadByte();
                        naluLengthSize = (byte)(1 + (lengthSizeMinusOne & 0x3));

                        numOfSequenceParameterSets = (byte)(configReader.ReadByte() & 0x1f);
                        sequenceParameters = new List<byte[]>(numOfSequenceParameterSets);

                        for (uint n = 0; n < numOfSequenceParameterSets; ++n)
                        {
                            byte[] seqArr = new byte[FlvUtils.BytesToUInt16BE(configReader.ReadBytes(2))];
                            lock (streamingLock)
                            {
                                mediaStream.Read(seqArr, 0, seqArr.Length);
                            }
                            sequenceParameters.Add(seqArr);
                        }

                        numOfPictureParameterSets = configReader.ReadByte();
                        pictureParameters = new List<byte[]>(numOfPictureParameterSets);

                        for (uint m = 0; m < numOfPictureParameterSets; ++m)
                        {
                            byte[] picArr = new byte[FlvUtils.BytesToUInt16BE(configReader.ReadBytes(2))];
                            lock (streamingLock)
                            {
                                mediaStream.Read(picArr, 0, picArr.Length);
                            }
                            pictureParameters.Add(picArr);
                        }

                        sps = sequenceParameters[0];
                        pps = pictureParameters[0];

                        // Parsing width / height
                        Movie_Downloader.bs_t b = new Movie_Downloader.bs_t(sps);
                        uint width = 0, height = 0;
                        b.ParseSPS(ref width, ref height);

                        var videoAttributes = new Dictionary<MediaStreamAttributeKeys, string>();
                        videoAttributes[MediaStreamAttributeKeys.VideoFourCC] = "H264";
                        videoAttributes[MediaStreamAttributeKeys.Width] = width.ToString();
                        videoAttributes[MediaStreamAttributeKeys.Height] = height.ToString();
                        videoAttributes[MediaStreamAttributeKeys.CodecPrivateData] 
                            = "00000001" + BitConverter.ToString(sps).Replace("-", "") + "00000001" + BitConverter.ToString(pps).Replace("-", "");

                        videoStreamDescription = new MediaStreamDescription(MediaStreamType.Video, videoAttributes);
                        mediaStreamDescriptions.Add(videoStreamDescription);

                        // Set only after the video description was added, so any throw in the
                        // setup read leaves it false.
                        completeVideo = true;
                    }
                    catch { }

                    // Both streams are required. A movie with no audio tag or no readable H.264
                    // setup fails to open.
                    if (!completeAudio || !completeVideo)
                    {
                        if (fnError != null)
                        {
                            fnError(MEDIAERR.CODEC_ERR);
                        }

                        ErrorOccurred("Media codec not found");
                    }
                    else
                    {
                        ReportOpenMediaCompleted(mediaSourceAttributes, mediaStreamDescriptions);
                    }
                }
                else
                {
                    // Reached for sources created after a seek or after StreamFromAsyncCompleted,
                    // which reuse the descriptions built earlier.
                    ReportOpenMediaCompleted(mediaSourceAttributes, mediaStreamDescriptions);
                }
            }
            catch
            {
                // A file that cannot be parsed at all, such as one cut off in its header.
                if (fnError != null)
                {
                    fnError(MEDIAERR.CODEC_ERR);
                }

                ErrorOccurred("Media codec not found");
            }
        }

        /// <summary>
        /// Dispatches to the audio or video getter, which run on the calling thread and may block
        /// in 100 ms waits until data arrives. A sample is reported with buffering progress at 1,
        /// followed by a playback position. Example: playingPos 1,000,000, audioPos 20,000 and
        /// videoPos 25,000 report 1,025,000, the larger of the two ends.
        /// </summary>
        protected override void GetSampleAsync(MediaStreamType mediaStreamType)
        {
            try
            {
                MediaStreamSample mediaSample = null;

                if (mediaStreamType == MediaStreamType.Audio)
                {
                    mediaSample = GetAudioSample();
                }
                else if (mediaStreamType == MediaStreamType.Video)
                {
                    mediaSample = GetVideoSample();
                }

                // Null comes from a stream type other than audio or video, or from the file-mode
                // parse meeting a tag with a negative NextOffset. No sample is reported for that
                // request.
                if (mediaSample != null)
                {
                    ReportGetSampleProgress(1);
                    ReportGetSampleCompleted(mediaSample);

                    if (fnPlaying != null && isPlaying)
                    {
                        // Playback time
                        if (audioPos > videoPos)
                        {
                            fnPlaying(MEDIAMODE.PROGRESS_PLAYING, playingPos + audioPos, StreamLength);
                        }
                        else
                        {
                            fnPlaying(MEDIAMODE.PROGRESS_PLAYING, playingPos + videoPos, StreamLength);
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns the next audio tag as a sample, waiting in 100 ms steps until one exists,
        /// isPlaying is cleared or this source is replaced. When the list is used up it is emptied
        /// and refilled: in HTTP mode by merging the background download into a new foreground
        /// stream, in file mode by parsing the next batch of tags from mediaStream. Both refills
        /// add tags of both kinds, so one getter's refill also extends the other's list. A sample
        /// with a null stream, which marks end of stream, is returned when playback ends or stops.
        /// </summary>
        private MediaStreamSample GetAudioSample()
        {
            bool complete = false;
            MediaStreamSample sample = null;
            
            while (!complete && isPlaying && sourceCount == requestCount)
            {
                try
                {
                    FlvTag mediaSampleData = null;

                    if (audioSampleIndex < audioSamples.Count)
                    {
                        mediaSampleData = audioSamples[audioSampleIndex];
                    }
                    else
                    {
                        // Only this list is emptied. The video list keeps its unread tags, whose
                        // offsets the merge below shifts.
                        lock (streamingLock)
                        {
                            audioSamples.Clear();
                            audioSampleIndex = 0;
                        }

                        while (isPlaying && sourceCount == requestCount && audioSampleIndex >= audioSamples.Count)
                        {
                            // BACKGROUND BUFFER REPLACEMENT: BUFFER_SIZE at a time, or the rest of
                            // the movie once it is all downloaded (playingPos is where mediaStream
                            // starts in it).
                            if (movieUrl.Contains("http") && backgroundStream.Length > 0 && (backgroundStream.Length >= BUFFER_SIZE
                                || playingPos + mediaStream.Length + backgroundStream.Length >= StreamLength))
                            {
                                lock (streamingLock)
                                {
                                    // Saving remaining bytes on temp strem
                                    long cutPos = 0;

                                    // The cut is the smaller end position, the furthest byte both
                                    // streams have passed, so unread tags of the slower stream
                                    // stay in the kept remainder. Example: audioPos 300,000 and
                                    // videoPos 280,000 give cutPos 280,000.
                                    if (audioPos > videoPos)
                                    {
                                        cutPos = videoPos;
                                    }
                                    else
                                    {
                                        cutPos = audioPos;
                                    }

                                    // Initializing foreground stream position at playing point
                                    audioPos = 0;
                                    videoPos = 0;
                                    // Moving playingPos by the cut keeps it naming the movie
                                    // offset where the new mediaStream begins.
                                    playingPos += cutPos;
                                    
                                    // The background bytes are copied out and a new empty
                                    // background stream takes their place under streamingLock,
                                    // which the download thread also holds for each write.
                                    backgroundBuffer = new byte[backgroundStream.Length];
                                    backgroundStream.Seek(0, SeekOrigin.Begin);
                                    backgroundStream.Read(backgroundBuffer, 0, backgroundBuffer.Length);
                                    backgroundStream.Close();
                                    backgroundStream.Dispose();
                                    backgroundStream = new MemoryStream();

                                    // The new foreground stream is the unplayed remainder followed
                                    // by everything downloaded in the background. Every offset is
                                    // then shifted down by cutPos. Example: with
                                    // cutPos 280000, a tag at 300000 moves to 20000.
                                    mediaStream.Seek(cutPos, SeekOrigin.Begin);
                                    remainBytes = new byte[mediaStream.Length - mediaStream.Position];
                                    mediaStream.Read(remainBytes, 0, remainBytes.Length);
                                    (mediaStream as MemoryStream).Close();
                                    (mediaStream as MemoryStream).Dispose();
                                    mediaStream = new MemoryStream();
                                    mediaStream.Write(remainBytes, 0, remainBytes.Length);
                                    mediaStream.Write(backgroundBuffer, 0, backgroundBuffer.Length);
                                    mediaStream.Seek(0, SeekOrigin.Begin);

                                    // Copying & Adjusting remaining audio/video sample infomation
                                    backgroundBuffer = null;
                                    remainBytes = null;
                                    // Parsing resumes at the tag after the last one already
                                    // parsed, shifted by the cut, so no tag is added twice. With
                                    // no tags parsed yet, as after a seek, it starts at 0.
                                    long nextPos = 0;

                                    if (flvFile.FlvFileBody.Tags.Count > 0)
                                    {
                                        nextPos = flvFile.FlvFileBody.Tags[flvFile.FlvFileBody.Tags.Count - 1].NextOffset - cutPos;
                                    }
                                    
                                    flvFile.FlvFileBody.Tags.Clear();

                                    // Only the video list needs shifting, because the audio list
                                    // was emptied above. Entries before videoSampleIndex have been
                                    // played and are left as they are.
                                    for (int n = videoSampleIndex; n < videoSamples.Count; n++)
                                    {
                                        videoSamples[n].Offset -= cutPos;
                                    }

                                    // Takes tags while they are script, audio or video tags with a
                                    // non-negative NextOffset and data, and stops at the first one
                                    // that is not. Later merges resume from the last tag accepted.
                                    while (nextPos < mediaStream.Length)
                                    {
                                        FlvTag newtag = new FlvTag(mediaStream, ref nextPos);

                                        if (newtag != null
                                            && (newtag.TagType == TagType.ScriptData || newtag.TagType == TagType.Audio || newtag.TagType == TagType.Video)
                                            && newtag.NextOffset >= 0 && newtag.DataSize > 0)
                                        {
                                            flvFile.FlvFileBody.Tags.Add(newtag);

                                            if (newtag.TagType == TagType.Audio)
                                            {
                                                audioSamples.Add(newtag);
                                            }
                                            else if (newtag.TagType == TagType.Video)
                                            {
                                                videoSamples.Add(newtag);
                                            }
                                        }
                                        else
                                        {
                                            break;
                                        }
                                    }
                                }
                                // Goes back to the loop condition, which ends the wait once the
                                // merge added an audio tag.
                                continue;
                            }

                            // Not enough is buffered yet. The reported progress is the background
                            // size over BUFFER_SIZE, so 262,144 bytes gives 0.5.
                            if (movieUrl.Contains("http"))
                            {
                                ReportGetSampleProgress((double)backgroundStream.Length / BUFFER_SIZE);

                                if (fnBuffering != null)
                                {
                                    fnBuffering(BUFFERINGMODE.PROGRESS_BUFFERING, backgroundStream.Length, BUFFER_SIZE);
                                }

                                Thread.Sleep(100);
                            }
                            else
                            {
                                // In file mode mediaStream is the whole file. Parsing resumes
                                // after the last parsed tag, or at the stream position when there
                                // is none, and stops once nextPos passes about BUFFER_SIZE
                                // further. Example: nextPos 1,048,576 parses tags until nextPos
                                // reaches 1,572,864 or the end of the file.
                                lock (streamingLock)
                                {
                                    long nextPos = mediaStream.Position;

                                    if (flvFile.FlvFileBody.Tags.Count > 0)
                                    {
                                        nextPos = flvFile.FlvFileBody.Tags[flvFile.FlvFileBody.Tags.Count - 1].NextOffset;
                                    }

                                    // Complete to read whole file stream: the stream ends
                                    if (nextPos >= mediaStream.Length)
                                    {
                                        // The whole file has been parsed and every audio tag
                                        // handed out, so an empty sample ends the audio stream.
                                        return new MediaStreamSample(audioStreamDescription,
                                                                        null, 0, 0, 0, emptyDict);
                                    }

                                    // Parse new tags
                                    flvFile.FlvFileBody.Tags.Clear();
                                    long nextPosMax = nextPos + BUFFER_SIZE;

                                    while (nextPos < mediaStream.Length && nextPos < nextPosMax)
                                    {
                                        FlvTag newtag = new FlvTag(mediaStream, ref nextPos);

                                        // New audio/video data sample added
                                        if (newtag.NextOffset >= 0)
                                        {
                                            flvFile.FlvFileBody.Tags.Add(newtag);

                                            if (newtag.TagType == TagType.Audio)
                                            {
                                                audioSamples.Add(newtag);
                                            }
                                            else if (newtag.TagType == TagType.Video)
                                            {
                                                videoSamples.Add(newtag);
                                            }
                                            else if (newtag.TagType == TagType.ScriptData)
                                            {
                                                    
                                            }
                                            else
                                            {
                                                break;
                                            }
                                        }
                                        else
                                        {
                                            // A tag with a negative NextOffset ends the call with
                                            // null, which GetSampleAsync does not report.
                                            return null;
                                        }
                                    }
                                }
                            }
                        }

                        // The same checks as the wait loop are repeated, because that loop also
                        // exits on a stop or a replaced source.
                        if (isPlaying && sourceCount == requestCount && audioSampleIndex < audioSamples.Count)
                        {
                            mediaSampleData = audioSamples[audioSampleIndex];
                        }
                        else
                        {
                            mediaSampleData = null;
                        }
                    }

                    if (mediaSampleData != null)
                    {
                        lock (streamingLock)
                        {
                            // MP3 sample: a new stream holding the byte 0xFF followed by Count - 1
                            // bytes read from the tag's offset. The sample length is Count, which
                            // covers both parts.
                            if (audioFormat == 2)
                            {
                                audioSampleStream = new MemoryStream();

                                byte[] headerArr = new byte[] { 0xFF };
                                audioSampleStream.Write(headerArr, 0, 1);

                                byte[] dataArr = new byte[mediaSampleData.Count - 1];
                                mediaStream.Seek(mediaSampleData.Offset, SeekOrigin.Begin);
                                mediaStream.Read(dataArr, 0, dataArr.Length);
                                audioSampleStream.Write(dataArr, 0, dataArr.Length);
                                audioSampleStream.Seek(0, SeekOrigin.Begin);

                                sample = new MediaStreamSample(audioStreamDescription,
                                                audioSampleStream, 0, mediaSampleData.Count, mediaSampleData.Timestamp, emptyDict);
                            }
                            else
                            {
                                // AAC sample: points into mediaStream itself at the tag's offset
                                // with length Count - 1, but only if its last byte is inside the
                                // stream. Example: Offset 1000 and Count 200 need a length above
                                // 1198. Otherwise no sample is made and the index below still
                                // moves past the tag.
                                if (mediaSampleData.Offset + mediaSampleData.Count - 2 < mediaStream.Length)
                                {
                                    sample = new MediaStreamSample(audioStreamDescription,
                                                    mediaStream, mediaSampleData.Offset, mediaSampleData.Count - 1, mediaSampleData.Timestamp, emptyDict);
                                }
                            }

                            audioSampleIndex++;

                            // Example: Offset 1000 and Count 200 raise audioPos to at least 1198.
                            if (mediaSampleData.Offset + mediaSampleData.Count - 2 > audioPos)
                            {
                                audioPos = mediaSampleData.Offset + mediaSampleData.Count - 2;
                            }
                        }
                    }
                    
                    if (sample != null)
                    {
                        complete = true;
                    }
                    else
                    {
                        // A missing sample is reported as START_SEEKING while the loop waits 100
                        // ms. The loop only ends when a sample is built, isPlaying is cleared or the
                        // source is replaced.
                        if (fnPlaying != null)
                        {
                            fnPlaying(MEDIAMODE.START_SEEKING, playingPos, StreamLength);
                        }

                        Thread.Sleep(100);
                    }
                }
                catch
                {
                    sample = null;
                }
            }

            if (sample != null)
            {
                return sample;
            }
            else
            {
                // Reached when a stop or replacement ended the loop. The empty sample ends the
                // audio stream for this source.
                return new MediaStreamSample(audioStreamDescription,
                                                null, 0, 0, 0, emptyDict);
            }
        }

        /// <summary>
        /// Video counterpart of GetAudioSample, with the same waiting, merging and file-mode
        /// parsing, but it empties the video list and shifts the audio offsets. Each sample is
        /// built in a fresh MemoryStream: SPS and PPS after start codes when firstTime is set, then
        /// every length-prefixed NAL unit of the tag, with its length replaced by startCode.
        /// </summary>
        private MediaStreamSample GetVideoSample()    // Video...
        {
            bool complete = false;
            MediaStreamSample sample = null;

            while (!complete && isPlaying && sourceCount == requestCount)
            {
                try
                {
                    FlvTag mediaSampleData = null;

                    if (videoSampleIndex < videoSamples.Count)
                    {
                        mediaSampleData = videoSamples[videoSampleIndex];
                    }
                    else
                    {
                        lock (streamingLock)
                        {
                            // Only this list is emptied. The audio list keeps its unread tags,
                            // which the merge shifts.
                            videoSamples.Clear();
                            videoSampleIndex = 0;
                        }

                        while (isPlaying && sourceCount == requestCount && videoSampleIndex >= videoSamples.Count)
                        {
                            // BACKGROUND BUFFER REPLACEMENT: BUFFER_SIZE at a time, or the rest of
                            // the movie once it is all downloaded (playingPos is where mediaStream
                            // starts in it).
                            if (movieUrl.Contains("http") && backgroundStream.Length > 0 && (backgroundStream.Length >= BUFFER_SIZE
                                || playingPos + mediaStream.Length + backgroundStream.Length >= StreamLength))
                            {
                                lock (streamingLock)
                                {
                                    // Saving remaining bytes on temp strem
                                    long cutPos = 0;

                                    // Same cut as in GetAudioSample: the smaller of the two end
                                    // positions.
                                    if (audioPos > videoPos)
                                    {
                                        cutPos = videoPos;
                                    }
                                    else
                                    {
                                        cutPos = audioPos;
                                    }

                                    // Initializing foreground stream position at playing point
                                    audioPos = 0;
                                    videoPos = 0;
                                    playingPos += cutPos;
                                    
                                    backgroundBuffer = new byte[backgroundStream.Length];
                                    backgroundStream.Seek(0, SeekOrigin.Begin);
                                    backgroundStream.Read(backgroundBuffer, 0, backgroundBuffer.Length);
                                    backgroundStream.Close();
                                    backgroundStream.Dispose();
                                    backgroundStream = new MemoryStream();

                                    mediaStream.Seek(cutPos, SeekOrigin.Begin);
                                    remainBytes = new byte[mediaStream.Length - mediaStream.Position];
                                    mediaStream.Read(remainBytes, 0, remainBytes.Length);
                                    (mediaStream as MemoryStream).Close();
                                    (mediaStream as MemoryStream).Dispose();
                                    mediaStream = new MemoryStream();
                                    mediaStream.Write(remainBytes, 0, remainBytes.Length);
                                    mediaStream.Write(backgroundBuffer, 0, backgroundBuffer.Length);
                                    mediaStream.Seek(0, SeekOrigin.Begin);

                                    // Copying & Adjusting remaining audio/video sample infomation
                                    long nextPos = 0;

                                    if (flvFile.FlvFileBody.Tags.Count > 0)
                                    {
                                        nextPos = flvFile.FlvFileBody.Tags[flvFile.FlvFileBody.Tags.Count - 1].NextOffset - cutPos;
                                    }

                                    flvFile.FlvFileBody.Tags.Clear();

                                    // Only the audio list needs shifting, because the video list
                                    // was emptied above.
                                    for (int n = audioSampleIndex; n < audioSamples.Count; n++)
                                    {
                                        audioSamples[n].Offset -= cutPos;
                                    }

                                    while (nextPos < mediaStream.Length)
                                    {
                                        FlvTag newtag = new FlvTag(mediaStream, ref nextPos);

                                        if (newtag != null
                                            && (newtag.TagType == TagType.ScriptData || newtag.TagType == TagType.Audio || newtag.TagType == TagType.Video)
                                            && newtag.NextOffset >= 0 && newtag.DataSize > 0)
                                        {
                                            flvFile.FlvFileBody.Tags.Add(newtag);

                                            if (newtag.TagType == TagType.Audio)
                                            {
                                                audioSamples.Add(newtag);
                                            }
                                            else if (newtag.TagType == TagType.Video)
                                            {
                                                videoSamples.Add(newtag);
                                            }
                                        }
                                        else
                                        {
                                            break;
                                        }
                                    }
                                }
                                continue;
                            }

                            if (movieUrl.Contains("http"))
                            {
                                ReportGetSampleProgress((double)backgroundStream.Length / BUFFER_SIZE);

                                if (fnBuffering != null)
                                {
                                    fnBuffering(BUFFERINGMODE.PROGRESS_BUFFERING, backgroundStream.Length, BUFFER_SIZE);
                                }

                                Thread.Sleep(100);
                            }
                            else
                            {
                                // Reading
                                lock (streamingLock)
                                {
                                    // Resumes after the last parsed tag, as in GetAudioSample's
                                    // file branch.
                                    long nextPos = mediaStream.Position;

                                    if (flvFile.FlvFileBody.Tags.Count > 0)
                                    {
                                        nextPos = flvFile.FlvFileBody.Tags[flvFile.FlvFileBody.Tags.Count - 1].NextOffset;
                                    }

                                    // Complete to read whole file stream: the stream ends
                                    if (nextPos >= mediaStream.Length)
                                    {
                                        // End of file with no video tag left, so an empty sample
                                        // ends the video stream.
                                        return new MediaStreamSample(videoStreamDescription,
                                                                        null, 0, 0, 0, emptyDict);
                                    }

                                    // Parse new tags
                                    flvFile.FlvFileBody.Tags.Clear();
                                    long nextPosMax = nextPos + BUFFER_SIZE;

                                    while (nextPos < mediaStream.Length && nextPos < nextPosMax)
                                    {
                                        FlvTag newtag = new FlvTag(mediaStream, ref nextPos);

                                        // New audio/video data sample added
                                        if (newtag.NextOffset >= 0)
                                        {
                                            flvFile.FlvFileBody.Tags.Add(newtag);

                                            if (newtag.TagType == TagType.Audio)
                                            {
                                                audioSamples.Add(newtag);
                                            }
                                            else if (newtag.TagType == TagType.Video)
                                            {
                                                videoSamples.Add(newtag);
                                            }
                                            else if (newtag.TagType == TagType.ScriptData)
                                            {
                                                    
                                            }
                                            else
                                            {
                                                break;
                                            }
                                        }
                                        else
                                        {
                                            return null;
                                        }
                                    }
                                }
                            }
                        }

                        // If no tag is ready, mediaSampleData stays null and the outer loop
                        // reports START_SEEKING and waits.
                        if (isPlaying && sourceCount == requestCount && videoSampleIndex < videoSamples.Count)
                        {
                            mediaSampleData = videoSamples[videoSampleIndex];
                        }
                    }

                    if (mediaSampleData != null)
                    {
                        lock (streamingLock)
                        {
                            videoSampleStream = new MemoryStream();

                            // reset - key frame
                            if (firstTime)
                            {
                                if (isPlaying && fnPlaying != null)
                                {
                                    fnPlaying(MEDIAMODE.START_PLAYING, playingPos, StreamLength);
                                }
                                
                                // firstTime is set by each start and seek, so the first video
                                // sample after one carries the parameter sets in front of its
                                // first NAL unit.
                                firstTime = false;
                                videoSampleStream.Write(startCode, 0, startCode.Length);
                                videoSampleStream.Write(sps, 0, sps.Length);
                                videoSampleStream.Write(startCode, 0, startCode.Length);
                                videoSampleStream.Write(pps, 0, pps.Length);
                            }

                            // AVCVIDEOPACKET structure - http://osflash.org/flv
                            // Header Specific Idx 5 - AVC Nalu
                            mediaStream.Seek(mediaSampleData.Offset, SeekOrigin.Begin);

                            BinaryReader naluReader = new BinaryReader(mediaStream);
                            // Counts down from the tag's byte count as each 4-byte length and its
                            // NAL unit are consumed.
                            uint bytesRemaining = mediaSampleData.Count;

                            // The Nal network rbsp (payload) can be comprised of zero, one or more Inits
                            // Make sure we have at least sizeof(dword) left to read in the buffer
                            while (bytesRemaining > sizeof(uint))
                            {
                                // BinaryReader reads the four length bytes little-endian, and
                                // swaplong's result is used as the NAL length.
                                uint naluSize = naluReader.ReadUInt32();
                                ulong dataLength = OldSkool.swaplong(naluSize);

                                // The Nal unit must fit inside what is left of this tag
                                if (dataLength > bytesRemaining - sizeof(uint))
                                {
                                    break;
                                }

                                videoSampleStream.Write(startCode, 0, startCode.Length);
                                videoSampleStream.Write(naluReader.ReadBytes((int)dataLength), 0, (int)dataLength);
                                // Example: Count 1004 holding one NAL unit of 1000 bytes. It
                                // passes the size check, is copied, and bytesRemaining drops to 0,
                                // which ends the loop.
                                bytesRemaining -= (sizeof(uint) + (uint)dataLength);
                            }

                            // The sample covers the whole stream: the optional SPS and PPS prefix
                            // plus every NAL unit copied.
                            sample = new MediaStreamSample(videoStreamDescription,
                                            videoSampleStream, 0, videoSampleStream.Length, mediaSampleData.Timestamp, emptyDict);

                            videoSampleIndex++;

                            // The reader has moved mediaStream past the last NAL unit copied, so
                            // its position is the furthest video byte consumed.
                            if (mediaStream.Position > videoPos)
                            {
                                videoPos = mediaStream.Position;
                            }
                        }
                    }
                }
                catch 
                {
                    sample = null;
                }

                if (sample != null)
                {
                    complete = true;
                }
                else
                {
                    // Also reached after a caught exception, so a failed read is retried after the
                    // wait as long as playback continues.
                    if (fnPlaying != null)
                    {
                        fnPlaying(MEDIAMODE.START_SEEKING, playingPos, StreamLength);
                    }

                    Thread.Sleep(100);
                }
            }

            if (sample != null)
            {
                return sample;
            }
            else
            {
                return new MediaStreamSample(videoStreamDescription,
                                                null, 0, 0, 0, emptyDict);
            }
        }

        /// <summary>
        /// Reports completion at the requested time without moving anything. Byte-position seeks go
        /// through StartSeeking, which creates a new source.
        /// </summary>
        protected override void SeekAsync(Int64 seekToTime)
        {
            ReportSeekCompleted(seekToTime);
        }

        /// <summary>
        /// Streams are closed by StopStreaming and StopPlaying, not here.
        /// </summary>
        protected override void CloseMedia()
        {
            // Nothing to CloseMedia
        }

        protected override void SwitchMediaStreamAsync(MediaStreamDescription mediaStreamDescription)
        {
            //not need to use switchMediaStream 
        }

        protected override void GetDiagnosticAsync(MediaStreamSourceDiagnosticKind diagnosticKind)
        {
            // No diagnostics get.
        }
    }

    /// <summary>
    /// Codes passed to fnError.
    /// </summary>
    public enum MEDIAERR
    {
        /// <summary>
        /// Sent when the first chunk does not start with the FLV signature, and when OpenMediaAsync
        /// cannot build both stream descriptions.
        /// </summary>
        CODEC_ERR = 0,
        /// <summary>
        /// Sent when a download's first three bytes are all zero, which includes an empty body.
        /// </summary>
        FORMAT_ERR = 1,
        /// <summary>
        /// Sent when a request cannot be set up, or when a current request fails before its
        /// response arrives.
        /// </summary>
        NOVIDEO_ERR = 2,
        /// <summary>
        /// Sent when no keyframe tag is found before the data ends, or when a seek request fails
        /// before its response.
        /// </summary>
        SEEKING_ERR = 3,
        NETWORK_ERR = 4,
        DISK_ERR = 5,
        VIDEO_REQUEST_ERR = 6
    }

    /// <summary>
    /// PREPARE_BUFFERING is sent during pre-buffering, PROGRESS_BUFFERING while a getter waits for
    /// background bytes, and DOWNLOADED_BUFFERING from each round of the background loops.
    /// </summary>
    public enum BUFFERINGMODE
    {
        PREPARE_BUFFERING = 0,
        PROGRESS_BUFFERING = 1,
        DOWNLOADED_BUFFERING = 2
    }

    /// <summary>
    /// START_PLAYING comes with the first video sample after a start or seek, PROGRESS_PLAYING
    /// after each sample, KEYFRAME_SEARCHING when a seek scan begins, and START_SEEKING while a
    /// getter has no sample to give.
    /// </summary>
    public enum MEDIAMODE
    {
        START_PLAYING = 0,
        PROGRESS_PLAYING = 1,
        KEYFRAME_SEARCHING = 2,
        START_SEEKING = 3,
        DOWNLOADED_PLAYING = 4
    }

    public delegate void CallbackError(MEDIAERR mode);
    /// <summary>
    /// downloaded and total are byte counts whose meaning depends on the mode, as described on
    /// fnBuffering.
    /// </summary>
    public delegate void CallbackBuffering(BUFFERINGMODE mode, long downloaded, long total);
    /// <summary>
    /// position and total are byte offsets and lengths of the movie, not times.
    /// </summary>
    public delegate void CallbackPlaying(MEDIAMODE mode, long position, long total);
}
