/*
 * Checks what launch shows on the main page and what it does. It covers the config-driven ads and
 * menu, the new-user report counted by the in-process sites server, the featured tiles, the menu's
 * pages and the prompt about music already playing.
 */
using Xunit;

namespace Tests
{
    /// <summary>The start: launch, the featured movies, the menu and leaving, on the main page as the host shows it.</summary>
    public class StartTests
    {
        static int NewUserReports()
        {
            // The sites server runs in this process and takes requests while a test runs, so the
            // count is read under a lock on the collection itself.
            lock (Sites.SitesServer.NewUsers) return Sites.SitesServer.NewUsers.Count;
        }

        [Fact]
        public void LaunchReadsTheConfigAndReportsANewUserOnlyOnce()
        {
            var phone = new PhoneSession();
            // The sites server is shared by every session in the process. Tests run one at a time
            // here, so the difference from this count is this session's reports only.
            int before = NewUserReports();
            var screen = phone.Last("wait 1", "screen");
            Assert.StartsWith("[MainPage]", screen);
            Assert.Contains("microsoftAd", screen);
            Assert.Contains("[3] feedback", screen);
            Assert.Contains("[5] PROJECT FREE TV", screen);
            Assert.Equal(before + 1, NewUserReports());

            // A second launch on the same storage must not report the user again.
            phone.Run("wait 1");
            Assert.Equal(before + 1, NewUserReports());
        }

        [Fact]
        public void WithoutAnAnswerMicrosoftAdsStayCollapsedAndTheLoadingIndicatorStops()
        {
            // The proxy points at a loopback port the local sites do not serve, so no ad or config
            // answer arrives.
            var screen = new PhoneSession { Proxy = "http://127.0.0.1:9" }.Last("wait 1", "screen");
            Assert.DoesNotContain("microsoftAd", screen);
            Assert.Contains("adduplexAd", screen);
            Assert.DoesNotContain("progressLoading", screen);
        }

        [Fact]
        public void FeaturedTilesFillFromTheFrontPageAndOpenTheMovie()
        {
            var screens = new PhoneSession().Run("wait 3", "tap Featured3", "wait 3");
            Assert.DoesNotContain("progressLoading", screens[1]);
            // Single throws unless exactly one line holds the tile; its link is the text after
            // "tag=".
            string tile = screens[1].Split('\n').Single(l => l.Contains("Featured3 "));
            string link = tile.Substring(tile.IndexOf("tag=") + 4).Trim();
            Assert.StartsWith("/watch-", link);
            Assert.Contains("[_1Channel]", screens[3]);
            Assert.Contains("WebBrowser at http://www.1channel.ch" + link, screens[3]);
        }

        [Fact]
        public void MenuAsksForTheReviewPageAndOpensPages()
        {
            // [1] is after the feedback item, [2] is the downloads page, and [4] is after tapping
            // the third site.
            var screens = new PhoneSession().Run("tap listboxMenu 3", "tap listboxMenu 0", "back", "tap listboxSites 2");
            Assert.Contains("message: [store: review page asked for]", screens[1]);
            Assert.StartsWith("[DownloadPage]", screens[2]);
            Assert.StartsWith("[_1Channel]", screens[4]);
        }

        [Fact]
        public void MusicPlayingWhenTheMainPageLoadsIsStoppedOnlyIfTheUserAgrees()
        {
            const string Question = "message: This app will stop the current music. Would you like to continue?";
            var screens = new PhoneSession().Run("music", "tap listboxMenu 1", "back", "tap listboxMenu 1", "back",
                "music", "answer cancel", "tap listboxMenu 1", "back");
            // OK stops the music, so the question does not come again; Cancel leaves the app with it playing.
            Assert.Contains(Question, screens[3]);
            // Music was started before the history tap, so going back loads the main page with the
            // question on it.
            Assert.StartsWith("[MainPage]", screens[3]);
            Assert.DoesNotContain(Question, screens[5]);
            // After cancel, back closes the app, and the last screen is the host's closing line
            // alone.
            Assert.Equal("[the app has closed]\n", screens[9]);
        }
    }
}
