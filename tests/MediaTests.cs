/*
 * Drives the FLV streaming source into a MediaElement, from the local sites and from isolated
 * storage, and records each callback as a space-separated string in one shared list. The tests
 * read that list and the element's tracks to find out what happened. The static constructor starts
 * the sites once and routes all web requests through them. Each instance stops both kinds of
 * playback before and after its test, because the source's state and callbacks are static. The
 * source works off the test thread, so every check polls through WaitFor. The later tests call the
 * parser pieces directly: FlvFile and FlvTag, the SPS reader, and the wave-format hex writers.
 */
using System.IO.IsolatedStorage;
using System.Net;
using System.Windows.Controls;
using System.Windows.Media;
using MediaParsers;
using MediaParsers.FlvParser;
using MediaParsers.Mp3Parser;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The FLV streaming source played into the stand-in MediaElement through the entry points the play pages call,
    /// from the local sites (movie.flv: 8 s, 320x240 H.264 + AAC 44.1 kHz stereo, a keyframe each second) and from
    /// isolated storage; then the rules it rests on.
    /// </summary>
    public class MediaTests : IDisposable
    {
        /// <summary>
        /// This host is reached through the proxy set below, so the local sites answer it.
        /// </summary>
        const string MovieUrl = "http://www.nowvideo.eu/videos/movie.flv";
        /// <summary>
        /// The AAC wave format as little-endian hex: tag FF00, 2 channels 0200, 44100 Hz 44AC0000,
        /// 176400 bytes/s 10B10200, block 0400, 16 bits 1000, size 0000.
        /// </summary>
        const string AacFormat = "FF00020044AC000010B10200040010000000";
        /// <summary>
        /// Read from the test output folder; byte offsets and lengths found in the tests are
        /// checked against these bytes.
        /// </summary>
        static readonly byte[] Movie = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "videos", "movie.flv"));

        readonly MediaElement me = new MediaElement();
        readonly List<string> events = new List<string>();     // "MODE position total" of each callback, in order

        static MediaTests()
        {
            // PhoneSession starts the same static server, so it is started here only if nothing
            // else in the process has started it.
            if (Sites.SitesServer.Url == null) Sites.SitesServer.Start(0);
            // Both request APIs get the proxy, so requests made through either reach the local
            // sites.
            WebRequest.DefaultWebProxy = new WebProxy(Sites.SitesServer.Url);
            HttpClient.DefaultProxy = new WebProxy(Sites.SitesServer.Url);
            // A fresh temporary data folder keeps the files these tests store apart from any
            // earlier run.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("media").FullName);
        }

        /// <summary>
        /// xUnit builds a new instance for each test. Reassigning the static callbacks points them
        /// at this instance's list, and the stops clear whatever an earlier test left running.
        /// </summary>
        public MediaTests()
        {
            // As the play pages do before each start.
            FlvMediaStreamSource.StopStreaming();
            FlvMediaStreamSource.StopPlaying();
            FlvMediaStreamSource.fnError = e => Log(e.ToString());
            FlvMediaStreamSource.fnBuffering = (m, a, b) => Log(m + " " + a + " " + b);
            FlvMediaStreamSource.fnPlaying = (m, a, b) => Log(m + " " + a + " " + b);
        }

        /// <summary>
        /// Deletes every stored file, so a later test never sees onestream.flv or cut.flv.
        /// </summary>
        public void Dispose()
        {
            FlvMediaStreamSource.StopStreaming();
            FlvMediaStreamSource.StopPlaying();
            using (var isf = IsolatedStorageFile.GetUserStoreForApplication())
                foreach (var name in isf.GetFileNames()) isf.DeleteFile(name);
        }

        /// <summary>
        /// Callbacks arrive on the source's threads while the test thread reads, hence the lock
        /// here and in the readers below.
        /// </summary>
        void Log(string e) { lock (events) events.Add(e); }

        /// <summary>
        /// Returns the first error logged, not the latest, so a follow-on error cannot hide the
        /// cause.
        /// </summary>
        string Error() { lock (events) return events.FirstOrDefault(e => e.EndsWith("_ERR")); }

        /// <summary>
        /// After the split, [0] is the mode, [1] the position and [2] the total.
        /// </summary>
        List<string[]> Events(string mode) { lock (events) return events.Select(e => e.Split(' ')).Where(e => e[0] == mode).ToList(); }

        MediaElement.Track Track(MediaStreamType type) { return me.Tracks.FirstOrDefault(t => t.Description.Type == type); }

        /// <summary>
        /// Polls every 50 ms and fails with the element's description once the deadline passes.
        /// </summary>
        void WaitFor(Func<bool> done, double seconds, string what)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            while (!done())
            {
                Assert.True(DateTime.Now < until, "timed out waiting for " + what + "; the element: " + me.Describe());
                Thread.Sleep(50);
            }
        }

        /// <summary>Waits until both streams have played to the timestamp, checking that their timestamps only rise.</summary>
        void PlaysTo(double seconds)
        {
            // Starting at -1 lets the first reading, even a timestamp of 0, pass the rise check.
            long audio = -1, video = -1;
            WaitFor(() =>
            {
                var a = Track(MediaStreamType.Audio);
                var v = Track(MediaStreamType.Video);
                if (a == null || v == null) return false;
                Assert.True(a.Last >= audio && v.Last >= video, "timestamps went back");
                audio = a.Last;
                video = v.Last;
                // Timestamps are in 100 ns units, so 7.9 s is 79,000,000.
                return audio >= seconds * 1e7 && video >= seconds * 1e7;
            }, seconds + 8, "playing to " + seconds + " s");
        }

        /// <summary>The first AVC video tag at or after the offset, as the seek's keyframe search finds it (0x17, 0x27, 0x37).</summary>
        static long VideoTagFrom(long offset)
        {
            while (!(Movie[offset] == 9 && Movie[offset + 8] == 0 && Movie[offset + 9] == 0 && Movie[offset + 10] == 0 && Movie[offset + 11] is 0x17 or 0x27 or 0x37)) offset++;
            // The loop above matches tag type 9 (video) with a zero stream ID in bytes 8–10 and a
            // first data byte holding codec 7 (AVC) with frame type 1–3.
            return offset;
        }

        /// <summary>
        /// Writes the bytes as a file in the application's isolated store; StartPlaying is then
        /// given its name.
        /// </summary>
        static void Store(string name, byte[] data)
        {
            using (var isf = IsolatedStorageFile.GetUserStoreForApplication())
            using (var file = isf.CreateFile(name)) file.Write(data, 0, data.Length);
        }

        [Fact]
        public void StreamsFromUrlAndSwapsInTheBackgroundDownload()
        {
            FlvMediaStreamSource.StartStreaming(me, MovieUrl);

            WaitFor(() => me.CurrentState == MediaElementState.Playing && Track(MediaStreamType.Video) != null, 10, "playing");
            Assert.Equal(320, me.VideoWidth);
            Assert.Equal(240, me.VideoHeight);
            Assert.Equal(AacFormat, Track(MediaStreamType.Audio).Description.MediaAttributes[MediaStreamAttributeKeys.CodecPrivateData]);
            // 524288 is 512 × 1024: the foreground buffer was filled to its full size.
            Assert.Equal(new[] { "PREPARE_BUFFERING", "524288", "524288" }, Events("PREPARE_BUFFERING").Last());
            // Playing starts once, from byte 0, with the whole file's length as the total.
            Assert.Equal(new[] { "START_PLAYING", "0", Movie.Length.ToString() }, Events("START_PLAYING").Single());

            // The foreground holds the first 512 KB (about 2.5 s); the rest plays from the swapped-in background.
            PlaysTo(7.9);
            // The background download reports the full file length as downloaded.
            Assert.Equal(Movie.Length.ToString(), Events("DOWNLOADED_BUFFERING").Last()[2]);
            // The last progress report is within 32 KB of the file's end.
            Assert.True(long.Parse(Events("PROGRESS_PLAYING").Last()[1]) > Movie.Length - 32 * 1024);
            Assert.True(Track(MediaStreamType.Video).Bytes > 1000000 && Track(MediaStreamType.Audio).Samples > 330);
            Assert.Empty(Events("CODEC_ERR"));

            // At the end the source waits for more. Started again right after a stop, that wait ends with the old
            // start and takes none of the new one's frames (40 ms apart).
            WaitFor(() => me.CurrentState == MediaElementState.Buffering, 5, "the end");
            // The stop and restart happen while the old start is still waiting at the end of the
            // data.
            FlvMediaStreamSource.StopStreaming();
            FlvMediaStreamSource.StartStreaming(me, MovieUrl);
            PlaysTo(1);
            var video = Track(MediaStreamType.Video);
            FlvMediaStreamSource.StopStreaming();
            // Frames are 400000 units apart. For example, First 0 and Last 10,000,000 give 25 + 1
            // = 26 samples; a frame taken twice or lost breaks the equality.
            Assert.Equal((video.Last - video.First) / 400000 + 1, video.Samples);
        }

        [Fact]
        public void StartsFromAPositionAndSeeksOverHttp()
        {
            // 1200000 is a byte offset into the file, not a time.
            FlvMediaStreamSource.StartStreamingFrom(me, MovieUrl, 1200000);

            WaitFor(() => Events("START_PLAYING").Count == 1, 10, "the found video tag");
            // KEYFRAME_SEARCHING reports the requested offset, and START_PLAYING reports the
            // offset of the tag found from it.
            Assert.Equal("1200000", Events("KEYFRAME_SEARCHING").Single()[1]);
            Assert.Equal(VideoTagFrom(1200000).ToString(), Events("START_PLAYING").Single()[1]);
            PlaysTo(1.5);
            // Although the tag lies mid-file, the first video timestamp the element receives is 0.
            Assert.Equal(0, Track(MediaStreamType.Video).First);

            // Fewer than 512 KB follow the found tag: the movie plays to its end, then waits for more.
            WaitFor(() => me.CurrentState == MediaElementState.Buffering, 5, "the end");
            // The seek is issued while the source waits at the end of the data.
            FlvMediaStreamSource.StartSeeking(600000);

            WaitFor(() => Events("START_PLAYING").Count == 2, 10, "the second found tag");
            // The waiting request reports START_SEEKING shortly after the new start.
            WaitFor(() => Events("START_SEEKING").Count > 0, 1, "the waiting request to see the seek");
            Assert.Equal("600000", Events("KEYFRAME_SEARCHING").Last()[1]);
            Assert.Equal(VideoTagFrom(600000).ToString(), Events("START_PLAYING").Last()[1]);
            PlaysTo(1);
            Assert.Equal(0, Track(MediaStreamType.Video).First);
            Assert.Equal(320, me.VideoWidth);

            // Less than the 64 KB search window is left: the tag is found in what there is; then none is left to find.
            FlvMediaStreamSource.StartSeeking(Movie.Length - 20000);
            WaitFor(() => Events("START_PLAYING").Count == 3, 10, "the tag near the end");
            Assert.Equal(VideoTagFrom(Movie.Length - 20000).ToString(), Events("START_PLAYING").Last()[1]);
            // Eight bytes before the end leaves no room for a whole tag header.
            FlvMediaStreamSource.StartSeeking(Movie.Length - 8);
            WaitFor(() => Error() != null, 10, "an error");
            Assert.Equal("SEEKING_ERR", Error());
        }

        [Fact]
        public void StopEndsPlayback()
        {
            FlvMediaStreamSource.StartStreaming(me, MovieUrl);
            WaitFor(() => Track(MediaStreamType.Video) != null && Track(MediaStreamType.Video).Samples > 5, 10, "playing");

            FlvMediaStreamSource.StopStreaming();
            // The state is Closed as soon as StopStreaming returns.
            Assert.Equal(MediaElementState.Closed, me.CurrentState);
            // The first pause lets callbacks already under way finish before the count is taken;
            // the second checks that no more follow.
            Thread.Sleep(300);
            int count = Events("PROGRESS_PLAYING").Count;
            Thread.Sleep(500);
            Assert.Equal(count, Events("PROGRESS_PLAYING").Count);
            Assert.Empty(me.Tracks);
        }

        [Theory]
        [InlineData("http://www.nowvideo.eu/videos/movie.mp4", "FORMAT_ERR")]   // an MP4 begins 00 00 00
        [InlineData("http://www.solarmovie.eu/", "CODEC_ERR")]                 // a web page
        [InlineData("http://unreachable.example/movie.flv", "NOVIDEO_ERR")]
        [InlineData("http://www.nowvideo.eu/videos/movie.mp4", "SEEKING_ERR", 0)]   // shorter than the 128 KB read first; no video tag
        public void RefusesWhatIsNotAnFlvStream(string url, string error, long from = -1)
        {
            // The default from of -1 selects StartStreaming; any other value starts at that byte
            // offset.
            if (from < 0) FlvMediaStreamSource.StartStreaming(me, url);
            else FlvMediaStreamSource.StartStreamingFrom(me, url, from);

            WaitFor(() => Error() != null, 10, "an error");
            Assert.Equal(error, Error());
            // Checks that nothing starts playing after the error.
            Thread.Sleep(200);
            Assert.NotEqual(MediaElementState.Playing, me.CurrentState);
        }

        [Theory]
        [InlineData(8)]
        [InlineData(9)]
        public void RefusesAFileWithOnlyOneStream(int droppedTagType)
        {
            // movie.flv's header and its first 300 KB of tags, without those of one type.
            var file = new MemoryStream();
            // The 9-byte FLV header plus the 4-byte size of the nonexistent previous tag.
            file.Write(Movie, 0, 13);
            // The loop stops at the first tag boundary at or past 300000, so only whole tags are
            // copied.
            for (int offset = 13; offset < 300000;)
            {
                // An 11-byte header, the 24-bit data size and the 4-byte trailing size. For the
                // first keyframe tag, 11 + 13485 + 4 = 13500.
                int size = 11 + (Movie[offset + 1] << 16 | Movie[offset + 2] << 8 | Movie[offset + 3]) + 4;
                // Type 8 is audio and type 9 is video; dropping one type leaves a single stream.
                if (Movie[offset] != droppedTagType) file.Write(Movie, offset, size);
                offset += size;
            }
            Store("onestream.flv", file.ToArray());

            FlvMediaStreamSource.StartPlaying(me, "onestream.flv");

            WaitFor(() => Error() != null, 10, "an error");
            Assert.Equal("CODEC_ERR", Error());
            WaitFor(() => me.CurrentState == MediaElementState.Closed, 5, "closing");
        }

        [Fact]
        public void PlaysAStoredFileToItsEndAndRefusesOneCutOffInItsHeader()
        {
            Store("movie.flv", Movie);
            FlvMediaStreamSource.StartPlaying(me, "movie.flv");
            PlaysTo(7.9);
            // A stored file ends in Paused, with every track marked Ended.
            WaitFor(() => me.CurrentState == MediaElementState.Paused && me.Tracks.All(t => t.Ended), 3, "both streams to end");

            // Only the 9 header bytes, with no tag after them.
            Store("cut.flv", Movie.Take(9).ToArray());
            // The stored file's playback must be stopped before a new one starts.
            FlvMediaStreamSource.StopPlaying();
            FlvMediaStreamSource.StartPlaying(me, "cut.flv");
            WaitFor(() => Error() != null, 10, "an error");
            Assert.Equal("CODEC_ERR", Error());
            WaitFor(() => me.CurrentState == MediaElementState.Closed, 5, "closing");
        }

        [Fact]
        public void ParsesTagsUpToACutOffEnd()
        {
            // Cut in the middle of the first keyframe tag (at 730, 13485 bytes of data).
            var stream = new MemoryStream(Movie, 0, 5000);
            // firstTimestamp is static, so whatever an earlier test left in it is cleared before
            // the tags below are read.
            FlvMediaStreamSource.firstTimestamp = 0;
            var flv = new FlvFile(stream);

            Assert.Equal("FLV", flv.FlvHeader.Signature);
            // Only these four tags fit whole in the first 5000 bytes.
            Assert.Equal(new[] { TagType.ScriptData, TagType.Video, TagType.Audio, TagType.Audio }, flv.FlvFileBody.Tags.Select(t => t.TagType));
            FlvTag config = flv.FlvFileBody.Tags[1], aac = flv.FlvFileBody.Tags[3];
            Assert.Equal(1, Movie[config.Offset]);                                  // AVCDecoderConfigurationRecord version
            // Data ends 4 bytes before the next tag, leaving room for the trailing size field.
            Assert.Equal(config.Offset + config.Count, config.NextOffset - 4);
            Assert.Equal(0xAF, aac.MediaInfo);                                     // AAC, 44 kHz, 16 bits, stereo
            Assert.Equal(aac.Offset + aac.Count - 1, aac.NextOffset - 4);         // Count - 1 raw AAC bytes at Offset

            long offset = aac.NextOffset;
            // A tag read past the stream's end gives a negative NextOffset and leaves the offset
            // where it was.
            var cut = new FlvTag(stream, ref offset);
            Assert.True(cut.NextOffset < 0);
            Assert.Equal(aac.NextOffset, offset);

            offset = aac.NextOffset;
            // The same offset read from the whole movie gives a complete tag.
            var whole = new FlvTag(new MemoryStream(Movie), ref offset);
            Assert.Equal(23 * 10000, whole.Timestamp);                            // 23 ms after the first tag
            Assert.Equal(whole.Offset + whole.Count, whole.NextOffset - 4);
        }

        /// <summary>An SPS (NAL header 0x67) with the fields ParseSPS reads; cut off, it ends on a byte boundary right after the frame size.</summary>
        static byte[] Sps(int profile, int widthMbs, int heightMapUnits, bool frameMbsOnly, int cropBottom, bool cut = false)
        {
            var bits = new List<int>();
            // Appends v's low n bits, most significant first.
            void U(int n, long v) { for (int i = n - 1; i >= 0; i--) bits.Add((int)(v >> i) & 1); }
            // Exp-Golomb: n zero bits, then v + 1 in n + 1 bits. For v = 7, n = 3 and the bits are
            // 000 1000.
            void Ue(long v) { int n = 0; while ((v + 1) >> (n + 1) != 0) n++; U(n, 0); U(n + 1, v + 1); }
            // profile_idc, the constraint flags, level 30, and seq_parameter_set_id 0.
            U(8, profile); U(8, 0); U(8, 30); Ue(0);
            // The High profiles add chroma_format_idc 1, zero bit-depth offsets, and off flags for
            // transform bypass and scaling matrices.
            if (profile == 244) { Ue(1); Ue(0); Ue(0); U(1, 0); U(1, 0); }
            // log2_max_frame_num_minus4, picture order count type 0 and its lsb size,
            // max_num_ref_frames 7, and no frame-number gaps.
            Ue(1); Ue(0); Ue(0); Ue(7); U(1, 0);
            // The frame size is coded as counts minus one.
            Ue(widthMbs - 1); Ue(heightMapUnits - 1);
            if (!cut)
            {
                U(1, frameMbsOnly ? 1 : 0);
                // mb_adaptive_frame_field_flag is present only when frames may be field coded.
                if (!frameMbsOnly) U(1, 0);
                // direct_8x8_inference set, then the cropping flag; when it is set, left, right
                // and top crops are 0 and bottom is cropBottom.
                U(1, 1); U(1, cropBottom > 0 ? 1 : 0);
                if (cropBottom > 0) { Ue(0); Ue(0); Ue(0); Ue(cropBottom); }
                // No VUI, then the stop bit that ends the data.
                U(1, 0); U(1, 1);
            }
            // A cut SPS must end exactly on a byte, so no padding bits are read as fields.
            Assert.False(cut && bits.Count % 8 != 0);
            while (bits.Count % 8 != 0) bits.Add(0);
            // Prefixes the NAL header and packs the bits eight to a byte, most significant first.
            return new byte[] { 0x67 }.Concat(Enumerable.Range(0, bits.Count / 8).Select(i => (byte)bits.Skip(i * 8).Take(8).Aggregate(0, (a, b) => a * 2 + b))).ToArray();
        }

        [Theory]
        [InlineData(66, 20, 15, true, 0, false, 320, 240)]
        [InlineData(244, 120, 68, true, 4, false, 1920, 1080)]    // High 4:4:4 profile, 8 lines cropped
        [InlineData(77, 120, 34, false, 2, false, 1920, 1080)]    // field coded: map units and crop units are two lines each
        [InlineData(66, 120, 68, true, 0, true, 1920, 2176)]      // cut off: the missing bits read as zeros
        public void ReadsTheFrameSizeFromTheSps(int profile, int widthMbs, int heightMapUnits, bool frameMbsOnly, int cropBottom, bool cut, int width, int height)
        {
            uint w = 0, h = 0;
            // Width is macroblocks × 16. Height is map units × 16, doubled when frames are field
            // coded, less bottom crop units of 2 lines (4 when field coded). For example, 68 × 16
            // − 4 × 2 = 1080, and 34 × 2 × 16 − 2 × 4 = 1080.
            new Movie_Downloader.bs_t(Sps(profile, widthMbs, heightMapUnits, frameMbsOnly, cropBottom, cut)).ParseSPS(ref w, ref h);
            Assert.Equal((uint)width, w);
            Assert.Equal((uint)height, h);
        }

        [Fact]
        public void WritesTheWaveFormatsAsLittleEndianHex()
        {
            // Each field is written little-endian in order; the hex matches AacFormat.
            var aac = new WaveFormatExtensible { FormatTag = 0xFF, Channels = 2, SamplesPerSec = 44100, AverageBytesPerSecond = 176400, BlockAlign = 4, BitsPerSample = 16 };
            Assert.Equal(AacFormat, aac.ToHexString());

            var mp3 = new MpegLayer3WaveFormat
            {
                WaveFormatExtensible = new WaveFormatExtensible { FormatTag = 0x55, Channels = 1, SamplesPerSec = 22050, AverageBytesPerSecond = 44100, BlockAlign = 2, BitsPerSample = 16, Size = 12 },
                Id = 1, BitratePaddingMode = 2, BlockSize = 417, FramesPerBlock = 1, CodecDelay = 1393,
            };
            // For example, 22050 = 0x5622 gives 22560000, BlockSize 417 = 0x1A1 gives A101, and
            // CodecDelay 1393 = 0x571 gives 7105. The size, 0C00, comes before the MP3 fields.
            Assert.Equal("5500" + "0100" + "22560000" + "44AC0000" + "0200" + "1000" + "0C00"
                + "0100" + "02000000" + "A101" + "0100" + "7105", mp3.ToHexString());
        }
    }
}
