/*
 * Checks the downloads, history and help pages by driving the phone host through PhoneSession
 * runs. It asserts on the printed screens by index and on the files the app leaves in its isolated
 * storage. Some helpers seed that storage before a run: Root, Downloaded, and the history lines
 * built from Watched. Others read values back out of a screen: Progress and Listed. SlowProxy sits
 * between the app and the local sites so that a download is still running when a test looks at it.
 * screens[0] is the launch screen, so screens[i] is the screen after the i-th command.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    /// <summary>The menu's other pages: downloads (a movie queued from its play page, watched and deleted), history and help.</summary>
    public class DownloadsHistoryHelpTests
    {
        /// <summary>The root folder of the app's isolated storage in the phone's storage, made by a first launch.</summary>
        static string Root(PhoneSession phone)
        {
            // Launches the app with no commands only when no AppFiles folder exists yet under this
            // session's storage, so later calls reuse the folder without relaunching; Single below
            // throws if the storage holds more than one.
            if (!Directory.EnumerateDirectories(phone.Storage, "AppFiles", SearchOption.AllDirectories).Any()) phone.Run();
            return Directory.GetDirectories(phone.Storage, "AppFiles", SearchOption.AllDirectories).Single();
        }

        /// <summary>Leaves a movie in the phone's storage as a finished download does (the video under shared/transfers, its
        /// .inf with title and thumbnail in the root) and returns that root.</summary>
        static string Downloaded(PhoneSession phone, string id, string kind)
        {
            // Root comes first so the storage already exists. CreateDirectory does nothing when
            // the folder is there, which lets this be called for several ids on one phone.
            string root = Root(phone);
            Directory.CreateDirectory(Path.Combine(root, "shared", "transfers"));
            // File.Copy throws if the target already exists, so each id can be used only once per
            // storage.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "videos", "movie." + kind), Path.Combine(root, "shared", "transfers", id + "." + kind));
            // The .inf holds two lines, the title and then the thumbnail URL; a test can overwrite
            // it afterwards to make a damaged entry.
            File.WriteAllText(Path.Combine(root, id + ".inf"), "Charade\nhttp://img.example/charade.jpg\n");
            return root;
        }

        /// <summary>
        /// The slider value is the byte position in the movie file; if the screen has no
        /// PlayingProgress value, the group is empty and long.Parse throws, which fails the test.
        /// </summary>
        static long Progress(string screen)
        {
            return long.Parse(Regex.Match(screen, @"PlayingProgress value=(\d+)").Groups[1].Value);
        }

        /// <summary>A proxy in front of the local sites that passes the first 64 KB of each connection at once and the rest
        /// at about 320 KB/s, so that the 1.6 MB movie takes some seconds to download.</summary>
        static string SlowProxy()
        {
            // Port 0 lets the system choose a free port, which is read back into the returned URL.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var sites = new Uri(Sites.SitesServer.Url);
            // The accept loop keeps running in the background for the rest of the process.
            Task.Run(async () =>
            {
                while (true)
                {
                    var client = await listener.AcceptTcpClientAsync();
                    // Each connection gets its own task, so a slow transfer does not hold up the
                    // next accept.
                    _ = Task.Run(async () =>
                    {
                        using (client)
                        using (var server = new TcpClient(sites.Host, sites.Port))
                        {
                            // The request direction is copied as is, without being awaited or
                            // throttled; only the response is slowed.
                            _ = client.GetStream().CopyToAsync(server.GetStream());
                            var buffer = new byte[16384];
                            long sent = 0;
                            int n;
                            while ((n = await server.GetStream().ReadAsync(buffer)) > 0)
                            {
                                await client.GetStream().WriteAsync(buffer.AsMemory(0, n));
                                // Once more than 65536 bytes have gone out, every read of up to
                                // 16384 bytes is followed by 50 ms, at most 327680 bytes a second.
                                // For the 1623977-byte movie that is at least (1623977 − 65536) /
                                // 327680 ≈ 4.8 s.
                                if ((sent += n) > 65536) await Task.Delay(50);
                            }
                        }
                    });
                }
            });
            return "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        [Fact]
        public void APlayingMovieDownloadsWithItsProgressOrIsCancelledAndADownloadedOneCanBeDeleted()
        {
            var phone = new PhoneSession();
            phone.Proxy = SlowProxy();
            // screens[8] is after the first download tap; [14] is the downloads page holding both
            // queued copies; [15] is after cancelling copy 1; [16] is after waiting 8 s for copy 0
            // to finish.
            var screens = phone.Run("tap listboxSites 0", "wait 3", "link Night of the Living Dead", "wait 2", "button 0", "tap listboxServers 1", "wait 6",
                "tap Image_ManipulationCompleted", "tap Image_ManipulationCompleted", "back", "back", "back", "back", "tap listboxMenu 0",
                "tap listboxDownloading 1 imgCancel_ManipulationCompleted", "wait 8");
            Assert.Contains("message: The movie is added to the download queue.", screens[8]);
            Assert.Matches(@"\[0\] Night of the Living Dead \| Downloaded: \d\.\dMB \(\d+%\)\n    \[1\] Night of the Living Dead \| Downloaded", screens[14]);
            Assert.Contains("listboxDownloading: 1 items", screens[15]);
            Assert.Contains("[0] Night of the Living Dead | Completed", screens[16]);
            Assert.Contains("listboxDownloaded: 1 items\n    [0] Night of the Living Dead", screens[16]);
            string root = Root(phone);
            string inf = Directory.GetFiles(root, "*.inf").Single();
            Assert.StartsWith("Night of the Living Dead\n", File.ReadAllText(inf));
            // 1623977 bytes is the full movie, so the file in transfers is complete, not a partial
            // copy.
            Assert.Equal(1623977, new FileInfo(Directory.GetFiles(Path.Combine(root, "shared", "transfers")).Single()).Length);

            // A new launch on the same storage deletes the downloaded entry; both its .inf and its
            // video must go.
            string screen = phone.Last("tap listboxMenu 0", "tap listboxDownloaded 0 imgDelete_ManipulationCompleted");
            Assert.Contains("listboxDownloaded: 0 items", screen);
            Assert.Empty(Directory.GetFiles(root, "*.inf"));
            Assert.Empty(Directory.GetFiles(Path.Combine(root, "shared", "transfers")));
        }

        [Fact]
        public void ADownloadLeftRunningWhenTheAppClosesGoesOnAtTheNextLaunchOrFailsWhenItsFileIsGoneAndStaysQueuedUntilCancelled()
        {
            var phone = new PhoneSession();
            phone.Proxy = SlowProxy();
            // screens[15] is the downloads page just before quit, with both copies still queued
            // and the first one partly downloaded.
            var screens = phone.Run("tap listboxSites 0", "wait 3", "link Night of the Living Dead", "wait 2", "button 0", "tap listboxServers 1", "wait 5",
                "tap Image_ManipulationCompleted", "tap Image_ManipulationCompleted", "wait 1", "back", "back", "back", "back", "tap listboxMenu 0", "quit");
            Assert.Matches(@"\[0\] Night of the Living Dead \| Downloaded: \d\.\dMB \(\d+%\)\n    \[1\] Night of the Living Dead \| ", screens[15]);
            // Meanwhile the host has lost the second one's file: the queued request now asks for one it answers with 404.
            string queue = Path.Combine(phone.Storage, "BackgroundTransfers.json"), json = File.ReadAllText(queue);
            // LastIndexOf picks the later of the two queued requests for the movie; only that one
            // is rewritten. If the text is missing, last is -1 and Substring throws.
            int last = json.LastIndexOf("/videos/movie.flv");
            File.WriteAllText(queue, json.Substring(0, last) + "/videos/movie.gone" + json.Substring(last + "/videos/movie.flv".Length));

            // In this relaunch, [1] is the downloads page as the queue resumes and [2] is after
            // waiting 8 s. [3] and [4] show the completed movie being watched, and [6] is after
            // the cancel tap on the failed entry.
            screens = phone.Run("tap listboxMenu 0", "wait 8", "tap listboxDownloaded 0", "wait 2", "back", "tap listboxDownloading 0 imgCancel_ManipulationCompleted");
            Assert.Matches(@"\[0\] Night of the Living Dead \| (Downloaded: \d\.\dMB \(\d+%\)|Connecting|Waiting)\n", screens[1]);
            Assert.Contains("[0] Night of the Living Dead | Completed\n    [1] Night of the Living Dead | Downloading failed", screens[2]);
            Assert.Contains("listboxDownloaded: 1 items\n    [0] Night of the Living Dead", screens[2]);
            Assert.Matches(@"MediaPlayer Playing audio \d+ samples \d+ bytes video [1-9]\d* samples", screens[4]);
            Assert.Contains("listboxDownloading: 1 items\n    [0] Night of the Living Dead | Downloading failed", screens[6]);
            // At the next launch the failed one is still failed, not taken for a downloaded movie.
            Assert.Contains("listboxDownloading: 1 items\n    [0] Night of the Living Dead | Downloading failed\n  text \"downloaded\"\n  listboxDownloaded: 1 items",
                phone.Last("tap listboxMenu 0"));
        }

        /// <summary>The index of the movie of that id in the downloaded list of the screen.</summary>
        static int Listed(string screen, string id)
        {
            // Finds the row tagged with the id and returns its bracketed index. The id goes into
            // the pattern unescaped, which is fine for the digit ids used here.
            return int.Parse(Regex.Match(screen, @"\[(\d+)\][^\n]*\(tag=" + id + @"\)").Groups[1].Value);
        }

        [Fact]
        public void ADownloadedFlvPlaysFromItsFileAndSeeksInItAndAnMp4PlaysThroughSetSourceEachTimeItIsWatched()
        {
            var phone = new PhoneSession();
            string root = Downloaded(phone, "7", "flv");
            // screens[3] is playback after 3 s; [4] drags the slider to byte 1000000; [5] shows
            // play going on from past that byte.
            var screens = phone.Run("tap listboxMenu 0", "tap listboxDownloaded 0", "wait 3", "slide PlayingProgress 1000000", "wait 1.5");
            Assert.Contains("[0] Charade  (tag=7)", screens[1]);
            Assert.StartsWith("[WatchLocal]", screens[3]);
            Assert.Matches(@"MediaPlayer Playing audio \d+ samples \d+ bytes video [1-9]\d* samples \d+ bytes 320x240", screens[3]);
            Assert.Contains(" max=1623977", screens[3]);
            Assert.InRange(Progress(screens[3]), 1, 999999);
            Assert.Contains("text \"Playing\"", screens[5]);
            Assert.InRange(Progress(screens[5]), 1000001, 1623977);

            // Without its .inf, movie 7 is no longer listed, which is why two items are expected
            // later.
            File.Delete(Path.Combine(root, "7.inf"));
            Downloaded(phone, "8", "mp4");
            Downloaded(phone, "9", "flv");
            File.WriteAllText(Path.Combine(root, "9.inf"), "");
            // A separate launch reads the list first, because the test does not fix the order of
            // movies 8 and 9 and looks their indices up by tag.
            string list = phone.Last("tap listboxMenu 0");
            string mp4 = "tap listboxDownloaded " + Listed(list, "8");
            // [3] and [6] are the two watches of the mp4; [8] is after tapping the movie whose
            // .inf is empty.
            screens = phone.Run("tap listboxMenu 0", mp4, "wait 1", "back", mp4, "wait 1", "back", "tap listboxDownloaded " + Listed(list, "9"));
            Assert.StartsWith("[WatchLocal]", screens[3]);
            Assert.Matches(@"MediaPlayer Playing at [0-9.]+s\n", screens[3]);
            Assert.Matches(@"MediaPlayer Playing at [0-9.]+s\n", screens[6]);
            // An empty .inf: the movie is damaged, and the page goes back to a list that still holds both.
            Assert.Contains("message: Movie file damaged", screens[8]);
            Assert.StartsWith("[DownloadPage]", screens[8]);
            Assert.Contains("listboxDownloaded: 2 items", screens[8]);
        }

        /// <summary>A movie watched on each site as its play page saves it: page, title, host, video id, site.</summary>
        static readonly string[][] Watched =
        {
            new[] { "SolarMoviePlay", "Night of the Living Dead", "filenuke.com", "210101", "solarmovie.eu" },
            new[] { "Movie25Play", "Night of the Living Dead", "putlocker.com", "http://www.putlocker.com/file/8C3F2A91B7D4E605", "movie25.com" },
            new[] { "_1ChannelMoviePlay", "Night of the Living Dead", "nowvideo.eu", "http://www.nowvideo.eu/video/nv5e1c0a9b2f4", "1channel.ch" },
            new[] { "TubeplusPlay", "His Girl Friday", "flashx.tv", "fx6f8h0j2l4n5p7r", "tubeplus.me" },
            new[] { "Movie2kPlay", "Charade", "sockshare.com", "http://www.movie2k.to/Charade-watch-movie-210204.html", "movie2k.to" },
            new[] { "ProjectFreeTVPlay", "His Girl Friday", "movshare.net", "ms4d6f8h0j2l3", "projectfreetv" },
        };

        [Fact]
        public void HistoryListsTheMoviesWatchedAndResumesEachAtItsHostAndPositionOnItsSitesPlayPage()
        {
            var phone = new PhoneSession();
            // Each movie is seven lines: title, thumbnail, host, video id, site, byte position
            // 600000 and extension.
            File.WriteAllLines(Path.Combine(Root(phone), "history1.1.txt"),
                Watched.SelectMany(w => new[] { w[1], "http://img.example/thumb.jpg", w[2], w[3], w[4], "600000", ".flv" }));
            // For entry i, screens[2+3i] is its play page as the lookup starts, [3+3i] is after 3
            // s of play, and [4+3i] is the history page after back.
            var screens = phone.Run(new[] { "tap listboxMenu 1" }.Concat(Watched.SelectMany((w, i) => new[] { "select listboxHistory " + i, "wait 3", "back" })).ToArray());
            Assert.Contains("listboxHistory: 6 items\n    [0] Night of the Living Dead\n", screens[1]);
            for (int i = 0; i < Watched.Length; i++)
            {
                Assert.StartsWith("[" + Watched[i][0] + "]", screens[2 + 3 * i]);
                Assert.Contains("text \"Scanning " + Watched[i][2] + " for videos", screens[2 + 3 * i]);
                Assert.Contains("text \"Playing\"", screens[3 + 3 * i]);
                Assert.InRange(Progress(screens[3 + 3 * i]), 600000, 1623977);
                Assert.StartsWith("[HistoryPage]", screens[4 + 3 * i]);
            }
            // A replay updates its entry's position rather than adding one.
            Assert.Contains("listboxHistory: 6 items", screens.Last());
            var saved = File.ReadAllLines(Path.Combine(Root(phone), "history1.1.txt"));
            // Six movies times seven lines gives 42; more lines would mean a replay had been added
            // as a new entry.
            Assert.Equal(42, saved.Length);
            // The line at index 5 of each group of seven is the position, which must have moved
            // past the seeded 600000.
            Assert.All(saved.Where((line, i) => i % 7 == 5), position => Assert.InRange(long.Parse(position), 600001, 1623977));
        }

        [Fact]
        public void HelpPlaysTheTutorialWithoutTheIndicatorAndGoesBackWhenItStops()
        {
            // The menu tap is followed by eight half-second waits and a final 3 s wait, giving
            // eleven screens.
            var screens = new PhoneSession().Run(new[] { "tap listboxMenu 2" }.Concat(Enumerable.Repeat("wait 0.5", 8)).Append("wait 3").ToArray());
            Assert.StartsWith("[Help]", screens[1]);
            Assert.Contains("\n  Loading", screens[1]);
            var playing = screens.Where(s => s.Contains("MediaPlayer Playing")).ToList();
            Assert.NotEmpty(playing);
            // Every screen where the tutorial plays must have the Loading indicator gone.
            Assert.All(playing, s => Assert.DoesNotContain("Loading", s));
            Assert.StartsWith("[MainPage]", screens.Last());
        }
    }
}
