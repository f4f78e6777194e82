using Xunit;

namespace Tests
{
    /// <summary>The six play pages: a host tapped on a site page is looked up, its video played, and back saves it to history.</summary>
    public class PlayPagesTests
    {
        /// <summary>Opens site N of the main page, follows the link to the movie, scans and taps host H, then runs more;
        /// the screens after each command: [6] the play page as the lookup starts, then those of more.</summary>
        static List<string> Play(PhoneSession phone, int site, string movie, int host, params string[] more)
        {
            return phone.Run(new[] { "tap listboxSites " + site, "wait 2.5", "link " + movie, "wait 1.5", "button 0", "tap listboxServers " + host }
                .Concat(more).ToArray());
        }

        /// <summary>The history file in the phone's storage, seven lines a movie, or null.</summary>
        static string HistoryFile(PhoneSession phone)
        {
            return Directory.GetFiles(phone.Storage, "history1.1.txt", SearchOption.AllDirectories).SingleOrDefault();
        }

        [Theory]
        [InlineData(0, "SolarMoviePlay", "Night of the Living Dead", 0, "filenuke.com", "step 1/4", "210101", "solarmovie.eu")]
        [InlineData(1, "Movie25Play", "Night of the Living Dead", 1, "putlocker.com", "step 2/5", "http://www.putlocker.com/file/8C3F2A91B7D4E605", "movie25.com")]
        [InlineData(2, "_1ChannelMoviePlay", "Night of the Living Dead", 3, "nowvideo.eu", "step 2/3", "http://www.nowvideo.eu/video/nv5e1c0a9b2f4", "1channel.ch")]
        [InlineData(3, "TubeplusPlay", "His Girl Friday", 3, "flashx.tv", "step 2/3", "fx6f8h0j2l4n5p7r", "tubeplus.me")]
        [InlineData(4, "Movie2kPlay", "Charade", 3, "sockshare.com", "step 1/5", "http://www.movie2k.to/Charade-watch-movie-210204.html", "movie2k.to")]
        [InlineData(5, "ProjectFreeTVPlay", "His Girl Friday", 1, "movshare.net", "step 2/3", "ms4d6f8h0j2l3", "projectfreetv")]
        public void APlayPageStreamsTheHostsFlvAndBackSavesTheMovieToHistory(int site, string page, string movie, int host,
            string server, string firstStep, string id, string pageName)
        {
            var phone = new PhoneSession();
            var screens = Play(phone, site, movie, host, "wait 2.5", "back");
            Assert.StartsWith("[" + page + "]", screens[6]);
            Assert.Contains($"text \"Scanning {server} for videos: {firstStep}\"", screens[6]);
            Assert.Matches(@"MediaPlayer Playing audio [1-9]\d* samples \d+ bytes video [1-9]\d* samples \d+ bytes 320x240 at", screens[7]);
            Assert.Matches(@"TextBuffered ""\([1-9]\d*KB\)""", screens[7]);
            Assert.Contains("text \"Playing\"", screens[7]);
            Assert.DoesNotContain(page, screens[8]);

            var saved = File.ReadAllLines(HistoryFile(phone));
            Assert.Equal(7, saved.Length);
            Assert.Equal(new[] { movie, server, id, pageName, ".flv" }, new[] { saved[0], saved[2], saved[3], saved[4], saved[6] });
            Assert.EndsWith("/" + movie.ToLowerInvariant().Replace(' ', '-') + ".jpg", saved[1]);
            Assert.True(long.Parse(saved[5]) > 0);
        }

        /// <summary>played.to's file is an MP4: the FLV source reports FORMAT_ERR and the page plays the link itself,
        /// seeking by Position (from the two pages whose played.to address was built from a bare code).</summary>
        [Theory]
        [InlineData(3, "TubeplusPlay")]
        [InlineData(5, "ProjectFreeTVPlay")]
        public void AnMp4HostPlaysAfterFormatErrorAndSeeksByPosition(int site, string page)
        {
            var screens = Play(new PhoneSession(), site, "His Girl Friday", 4, "wait 1.5", "slide PlayingProgress 0.5");
            Assert.Contains("text \"Scanning played.to for videos: step 2/4\"", screens[6]);
            Assert.StartsWith("[" + page + "]", screens[7]);
            Assert.Matches(@"MediaPlayer Playing at [01]\.\ds", screens[7]);
            Assert.Contains(" max=2", screens[7]);
            Assert.DoesNotContain("TextBuffered", screens[7]);
            Assert.Contains("MediaPlayer Playing at 0.0s", screens[8]);
        }

        /// <summary>The movie goes on from where it was stopped, not from its start: the FLV is read on from the byte
        /// position it had reached.</summary>
        [Theory]
        [InlineData(0, "SolarMoviePlay", "Night of the Living Dead", "putlocker.com", "step 1/5")]
        [InlineData(5, "ProjectFreeTVPlay", "His Girl Friday", "movshare.net", "step 2/3")]
        public void StartStopsAPlayingPageAndResumeLooksTheMovieUpAgainAndPlaysIt(int site, string page, string movie, string server, string firstStep)
        {
            var phone = new PhoneSession();
            var screens = Play(phone, site, movie, 1, "wait 4", "start", "wait 1", "resume", "wait 3",
                "back", "back", "back", "back", "tap listboxMenu 1");
            Assert.Contains("text \"Playing\"", screens[7]);
            Assert.Contains("MediaPlayer Closed at 0.0s", screens[8]);
            Assert.Contains("MediaPlayer Closed at 0.0s", screens[9]);
            Assert.StartsWith("[" + page + "]", screens[10]);
            Assert.Contains($"text \"Scanning {server} for videos: {firstStep}\"", screens[10]);
            Assert.Matches(@"MediaPlayer Playing audio [1-9]\d* samples \d+ bytes video [1-9]\d* samples", screens[11]);
            Assert.True(Progress(screens[11]) > Progress(screens[7]), screens[7] + screens[11]);
            Assert.Contains("listboxSites: 6 items", screens[15]);
            Assert.Contains("listboxHistory: 1 items\n    [0] " + movie, screens[16]);
        }

        /// <summary>The progress slider's value on a screen: the FLV's byte position.</summary>
        static double Progress(string screen)
        {
            return double.Parse(screen.Split("PlayingProgress value=")[1].Split(' ')[0]);
        }

        [Fact]
        public void AHostPageWithoutAVideoSaysSoAndGoesBack()
        {
            var screens = Play(new PhoneSession(), 4, "Charade", 1, "wait 2");
            Assert.StartsWith("[Movie2k]", screens[7]);
            Assert.Contains("message: No video found\n", screens[7]);
        }

        [Fact]
        public void ControlsPauseSeekResizeToggleTheOverlayAndObscuringPauses()
        {
            var screens = Play(new PhoneSession(), 1, "Charade", 0, "tap LayoutRoot", "tap LayoutRoot", "wait 3", "tap PauseButton",
                "tap PlayButton", "slide PlayingProgress 1000000", "wait 1.5", "tap fullscreenBtn", "tap smallscreenBtn", "tap LayoutRoot", "obscure");
            // A tap hides the overlay; the next shows it, without play/pause while the player is still closed.
            Assert.DoesNotContain("BufferGrid", screens[7]);
            Assert.Contains("MediaPlayer Closed", screens[8]);
            Assert.Contains("BufferGrid", screens[8]);
            Assert.DoesNotContain("PausePlayGrid", screens[8]);

            Assert.Contains("MediaPlayer Paused", screens[10]);
            Assert.Contains("  PlayButton", screens[10]);
            Assert.Contains("MediaPlayer Playing", screens[11]);
            Assert.Contains("  PauseButton", screens[11]);

            // The FLV restarts from the byte position the slider was let go at.
            Assert.Contains("MediaPlayer Playing audio", screens[13]);
            Assert.True(double.Parse(screens[13].Split("PlayingProgress value=")[1].Split(' ')[0]) >= 1000000);

            Assert.Contains("smallscreenBtn", screens[14]);
            Assert.DoesNotContain("fullscreenBtn", screens[14]);
            Assert.Contains("fullscreenBtn", screens[15]);
            Assert.DoesNotContain("smallscreenBtn", screens[15]);
            Assert.DoesNotContain("BufferGrid", screens[16]);

            Assert.Contains("MediaPlayer Paused", screens[17]);
            Assert.Contains("BufferGrid", screens[17]);
            Assert.Contains("  PlayButton", screens[17]);
        }

        /// <summary>The history read at launch keeps at most 16 movies: a new one goes first and the oldest is dropped.</summary>
        [Fact]
        public void HistoryKeepsTheNewestSixteen()
        {
            var first = new PhoneSession();
            first.Run("quit");
            string dir = Path.GetDirectoryName(Directory.GetFiles(first.Storage, "__ApplicationSettings", SearchOption.AllDirectories).Single());
            File.WriteAllLines(Path.Combine(dir, "history1.1.txt"), Enumerable.Range(0, 16)
                .SelectMany(i => new[] { "Movie " + i, "thumb", "filenuke.com", "id" + i, "solarmovie.eu", "" + i, ".flv" }));

            var phone = new PhoneSession(first.Storage);
            Play(phone, 0, "Charade", 2, "wait 2", "back");
            var saved = File.ReadAllLines(HistoryFile(phone));
            Assert.Equal(16 * 7, saved.Length);
            Assert.Equal(new[] { "Charade", "vidxden.com", "solarmovie.eu" }, new[] { saved[0], saved[2], saved[4] });
            Assert.Equal("Movie 0", saved[7]);
            Assert.Equal("Movie 14", saved[15 * 7]);
        }
    }
}
