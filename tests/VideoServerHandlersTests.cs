using System.Net;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Movie_Downloader;
using Xunit;

namespace Tests
{
    /// <summary>Host lookups as a play page starts them, in a stand-in WebBrowser on the UI thread, against the local sites.</summary>
    public class VideoServerHandlersTests
    {
        static VideoServerHandlersTests()
        {
            HttpClient.DefaultProxy = new WebProxy(new PhoneSession().Proxy);
        }

        /// <summary>Starts a lookup at the address with the browser's Tag and the host's handler; returns the
        /// statuses reported, the link handed over and the Tag, once the link is handed over (or once the
        /// first load came, when the page was left right after the start).</summary>
        static (List<string> Statuses, string Link, string Tag) Lookup(string tag, LoadCompletedEventHandler handler, string address, bool leave = false)
        {
            var statuses = new List<string>();
            string link = "(none)";
            var browser = new WebBrowser();
            var done = new ManualResetEventSlim();
            System.Windows.Deployment.Current.Dispatcher.Invoke(() =>
            {
                VideoServerHandlers.SetScanningStatus = statuses.Add;
                VideoServerHandlers.GetMovieLinkCompleted = l => { link = l; done.Set(); };
                VideoServerHandlers.Current = VideoServerHandlers.Count++;
                browser.Tag = tag;
                browser.LoadCompleted += handler;
                if (leave)
                {
                    VideoServerHandlers.Count++;
                    browser.LoadCompleted += (s, e) => done.Set();
                }
                browser.Navigate(new Uri(address));
            });
            Assert.True(done.Wait(TimeSpan.FromSeconds(30)));
            string last = null;
            System.Windows.Deployment.Current.Dispatcher.Invoke(() => last = (string)browser.Tag);
            return (statuses, link, last);
        }

        /// <summary>One lookup per kind of host: a form host (from SolarMovie's link page), a form host with a
        /// playlist, flashx, and a mobile host asking its api (from Movie2k's mirror page).</summary>
        [Theory]
        [InlineData("filenuke-step-1", "FileNuke", "http://solarmovie.eu/link/play/210101", "filenuke.com", 4, "http://www.filenuke.com/videos/movie.flv")]
        [InlineData("putlocker-step-2", "PutLocker", "http://www.putlocker.com/embed/8C3F2A91B7D4E605", "putlocker.com", 5, "http://www.putlocker.com/videos/movie.flv")]
        [InlineData("flashx-step-2", "Flashx", "http://play.flashx.tv/nuevo/player/cst.php?hash=fx6f8h0j2l4n5p7r", "flashx.tv", 3, "http://www.flashx.tv/videos/movie.flv")]
        [InlineData("novamov-step-1", "NovaMov", "http://www.movie2k.to/Charade-watch-movie-210205.html", "novamov.com", 3, "http://www.novamov.com/videos/movie.mp4")]
        public void ALookupWalksTheHostsStepsToItsVideo(string tag, string host, string address, string server, int total, string video)
        {
            var handler = (LoadCompletedEventHandler)Delegate.CreateDelegate(typeof(LoadCompletedEventHandler),
                typeof(VideoServerHandlers).GetMethod(host + "_EventHandler"));
            var r = Lookup(tag, handler, address);
            int from = int.Parse(tag.Substring(tag.Length - 1)) + 1;
            Assert.Equal(Enumerable.Range(from, total - from + 1).Select(k => $"Scanning {server} for videos: step {k}/{total}"), r.Statuses);
            Assert.Equal(video, r.Link);
        }

        [Fact]
        public void ALoadForALookupWhosePageWasLeftIsDropped()
        {
            var r = Lookup("filenuke-step-2", VideoServerHandlers.FileNuke_EventHandler, "http://www.filenuke.com/fn4k8q2x7d1m", leave: true);
            Assert.Empty(r.Statuses);
            Assert.Equal("(none)", r.Link);
            Assert.Equal("filenuke-step-2", r.Tag);
        }
    }
}
