using System;
using System.Text;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;

namespace Movie_Downloader
{
    /// <summary>
    /// Finds the video of a host link in a play page's hidden browser. The page starts a lookup
    /// (Current = Count++), names its first step in the browser's Tag ("host-step-K"), hooks the host's
    /// handler to LoadCompleted and navigates; each load is read, reported as "step K/N", and moves the
    /// browser on, until the video's address, or null, goes to GetMovieLinkCompleted.
    /// Step 1 is the site's link page, which embeds the host's page in an iframe. Then:
    /// - form hosts: two forms to continue, then the player, whose flashvars name the file or, with five
    ///   steps, a playlist whose track names it; flashx's player names its playlist with no form before;
    /// - mobile hosts: the mobile page's flashvars give the file and its key for the host's player api,
    ///   which answers url=ADDRESS&amp;...
    /// </summary>
    public static class VideoServerHandlers
    {
        public static int Count;
        public static int Current;
        public static GETMOVIELINKCOMPLETED GetMovieLinkCompleted;
        public static SETSCANNINGSTATUS SetScanningStatus;
        static NavigationEventArgs lastLoad;

        // What the pages hold, as read through InvokeScript.
        const string Embedded = "document.getElementsByTagName('iframe')[0].src";
        const string FormAction = "document.getElementsByTagName('form')[0].getAttribute('action') || ''";
        const string FormFields = "(function () { var e = document.getElementsByTagName('form')[0].getElementsByTagName('input'), d = [];"
            + " for (var i = 0; i < e.length; i++) if (e[i].name) d.push(encodeURIComponent(e[i].name) + '=' + encodeURIComponent(e[i].value));"
            + " return d.join('&'); })()";
        const string PlayerFile = "flashvars.file";
        const string PlayerPlaylist = "flashvars.playlist";
        const string PlaylistTrack = "document.getElementsByTagName('location')[0].textContent";
        const string MobileApi = "flashvars.domain + '/api/player.api.php?key=' + flashvars.filekey + '&file=' + flashvars.file";
        const string ApiUrl = "document.body.textContent.split('url=')[1].split('&')[0]";

        public static void FileNuke_EventHandler(object sender, NavigationEventArgs e)
        {
            FormHost(sender, e, "filenuke.com", 4);
        }

        public static void VidBux_EventHandler(object sender, NavigationEventArgs e)
        {
            FormHost(sender, e, "vidbux.com", 4);
        }

        public static void AllMyVideo_EventHandler(object sender, NavigationEventArgs e)
        {
            FormHost(sender, e, "allmyvideos.net", 4);
        }

        public static void VidXDen_EventHandler(object sender, NavigationEventArgs e)
        {
            FormHost(sender, e, "vidxden.com", 4);
        }

        public static void PlayedTo_EventHandler(object sender, NavigationEventArgs e)
        {
            FormHost(sender, e, "played.to", 4);
        }

        public static void ClickToView_EventHandler(object sender, NavigationEventArgs e)
        {
            FormHost(sender, e, "clicktoview.org", 5);
        }

        public static void NosVideo_EventHandler(object sender, NavigationEventArgs e)
        {
            FormHost(sender, e, "nosvideo.com", 5);
        }

        public static void PutLocker_EventHandler(object sender, NavigationEventArgs e)
        {
            FormHost(sender, e, "putlocker.com", 5);
        }

        public static void SockShare_EventHandler(object sender, NavigationEventArgs e)
        {
            FormHost(sender, e, "sockshare.com", 5);
        }

        public static void Flashx_EventHandler(object sender, NavigationEventArgs e)
        {
            Scan(sender, e, "flashx.tv", 3, 0, PlayerPlaylist, PlaylistTrack);
        }

        public static void NowVideo_EventHandler(object sender, NavigationEventArgs e)
        {
            Scan(sender, e, "nowvideo.eu", 3, 0, MobileApi, ApiUrl);
        }

        public static void NovaMov_EventHandler(object sender, NavigationEventArgs e)
        {
            Scan(sender, e, "novamov.com", 3, 0, MobileApi, ApiUrl);
        }

        public static void VideoWeed_EventHandler(object sender, NavigationEventArgs e)
        {
            Scan(sender, e, "videoweed.es", 3, 0, MobileApi, ApiUrl);
        }

        public static void MovShare_EventHandler(object sender, NavigationEventArgs e)
        {
            Scan(sender, e, "movshare.net", 3, 0, MobileApi, ApiUrl);
        }

        public static void DivxStage_EventHandler(object sender, NavigationEventArgs e)
        {
            Scan(sender, e, "divxstage.eu", 3, 0, MobileApi, ApiUrl);
        }

        static void FormHost(object sender, NavigationEventArgs e, string server, int total)
        {
            Scan(sender, e, server, total, 2, PlayerPlaylist, total == 5 ? PlaylistTrack : PlayerFile);
        }

        /// <summary>
        /// Reads the step that has loaded: step 1 leads to the host's page, the next forms steps each post the
        /// page's form, the steps before the last follow the address that toNext reads, and the last hands
        /// the address that toVideo reads to GetMovieLinkCompleted. A step that finds nothing gives null.
        /// </summary>
        static void Scan(object sender, NavigationEventArgs e, string server, int total, int forms, string toNext, string toVideo)
        {
            // Current is the lookup started last; Count has moved past Current + 1 once its page was left.
            if (Current != Count - 1)
                return;
            // A page navigated to again hooks its handler once more, so one load may arrive here twice.
            if (e == lastLoad)
                return;
            lastLoad = e;
            try
            {
                WebBrowser browser = (WebBrowser)sender;
                string tag = (string)browser.Tag;
                int step = int.Parse(tag.Substring(tag.LastIndexOf('-') + 1));
                string next = null, postData = null;
                if (step == 1)
                {
                    next = (string)browser.InvokeScript("eval", Embedded);
                }
                else if (step <= forms + 1)
                {
                    postData = (string)browser.InvokeScript("eval", FormFields);
                    next = (string)browser.InvokeScript("eval", FormAction);
                }
                else if (step < total)
                {
                    next = (string)browser.InvokeScript("eval", toNext);
                }
                if (next == null)
                {
                    GetMovieLinkCompleted(step == total ? (string)browser.InvokeScript("eval", toVideo) : null);
                    return;
                }
                step++;
                SetScanningStatus("Scanning " + server + " for videos: step " + step + "/" + total);
                browser.Tag = tag.Substring(0, tag.LastIndexOf('-') + 1) + step;
                if (postData == null)
                    browser.Navigate(new Uri(e.Uri, next));
                else
                    browser.Navigate(new Uri(e.Uri, next), Encoding.UTF8.GetBytes(postData), "Content-Type: application/x-www-form-urlencoded\r\n");
            }
            catch
            {
                GetMovieLinkCompleted(null);
            }
        }
    }
}
