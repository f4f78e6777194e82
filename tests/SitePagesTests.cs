using Xunit;

namespace Tests
{
    /// <summary>The six site pages: a site opened from the main page, a link followed to a movie, its hosts scanned.</summary>
    public class SitePagesTests
    {
        /// <summary>Opens site N of the main page's list, follows the link to the movie and scans; the screens after each
        /// command: [1] the site opening, [2] its start page, [4] the movie page, [5] the scan, then those of more.</summary>
        static List<string> Scan(int site, string movie, params string[] more)
        {
            return new PhoneSession().Run(new[] { "tap listboxSites " + site, "wait 3", "link " + movie, "wait 2", "button 0" }.Concat(more).ToArray());
        }

        static List<string> Rows(string screen)
        {
            return screen.Split('\n').Where(l => l.StartsWith("    [")).ToList();
        }

        [Theory]
        [InlineData(0, "SolarMovie", "1520 views", false)]
        [InlineData(1, "Movie25", "87% said work", false)]
        [InlineData(2, "_1Channel", "1520 views", false)]
        [InlineData(3, "Tubeplus", "87% said work", false)]
        [InlineData(4, "Movie2k", "unknown", true)]
        [InlineData(5, "ProjectFreeTV", "87% said work", true)]
        public void ScanListsEachKnownHostOnceInPageOrder(int site, string page, string firstStatistic, bool scanOnStartPage)
        {
            var screens = Scan(site, "Night of the Living Dead", "tap WebBrowser", "button 0", "tap listboxServers 1");
            Assert.StartsWith("[" + page + "]", screens[1]);
            Assert.Contains("stackpanelLoading", screens[1]);
            Assert.DoesNotContain("stackpanelLoading", screens[2]);
            Assert.Equal(scanOnStartPage, screens[2].Contains("button 0: scan\n"));
            Assert.Contains("button 0: scan\n", screens[4]);

            // Project Free TV has no rating after its last link (nosvideo.com): that link is listed all the same.
            var rows = Rows(screens[5]);
            Assert.Equal(new[] { "filenuke.com", "putlocker.com", "allmyvideos.net", "nowvideo.eu", "nosvideo.com" },
                rows.Select(r => r.Substring(8, r.IndexOf(" |") - 8)));
            Assert.Equal("    [0] filenuke.com | statistic: " + firstStatistic + "  (tag=0)  (Gray)", rows[0]);
            for (int i = 0; i < rows.Count; i++) Assert.EndsWith(i % 2 == 0 ? "  (Gray)" : "  (DarkGray)", rows[i]);
            Assert.Contains("button 0: scan (disabled)", screens[5]);

            // A touch on the browser hides the list and lets the page be scanned again.
            Assert.DoesNotContain("listboxServers", screens[6]);
            Assert.Contains("button 0: scan\n", screens[6]);
            Assert.Equal(rows, Rows(screens[7]));

            // The host's play page is another page's; tapping a host must not break this one.
            Assert.StartsWith("[", screens[8]);
        }

        [Fact]
        public void AMovieWithNoKnownHostSaysSoAndScanCanBeRetried()
        {
            string screen = Scan(1, "Plan 9")[5];
            Assert.Contains("message: No video server found!", screen);
            Assert.DoesNotContain("listboxServers", screen);
            Assert.Contains("button 0: scan\n", screen);
        }

        /// <summary>The start page is visited again through the movie page's link home: back walks the pages in the
        /// order they were shown, the start page, the movie, the start page, then leaves.</summary>
        [Theory]
        [InlineData(2, "_1Channel", "http://www.1channel.ch/", "watch-2102-Charade")]
        [InlineData(3, "Tubeplus", "http://www.tubeplus.me/", "player/2102/Charade/")]
        public void BackClosesTheHostsThenStepsBackThroughTheSiteThenLeaves(int site, string page, string start, string movie)
        {
            var screens = Scan(site, "Charade", "back", "link Home", "wait 2", "back", "wait 2", "back", "wait 2", "back");
            Assert.DoesNotContain("listboxServers", screens[6]);
            Assert.Contains("WebBrowser at " + start + movie + "\n", screens[6]);
            Assert.Contains("button 0: scan\n", screens[6]);
            Assert.Contains("WebBrowser at " + start + "\n", screens[8]);
            Assert.StartsWith("[" + page + "]", screens[10]);
            Assert.Contains("WebBrowser at " + start + movie + "\n", screens[10]);
            Assert.Contains("button 0: scan\n", screens[10]);
            Assert.StartsWith("[" + page + "]", screens[12]);
            Assert.Contains("WebBrowser at " + start + "\n", screens[12]);
            Assert.StartsWith("[MainPage]", screens[13]);
        }
    }
}
