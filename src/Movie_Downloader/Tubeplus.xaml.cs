using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;

namespace Movie_Downloader
{
    public partial class Tubeplus : PhoneApplicationPage
    {
        /// <summary>
        /// Stack of visited addresses whose top is the page currently shown. An address is pushed
        /// unless it is already on top, so going back to the entry below does not push it again.
        /// </summary>
        private Stack<Uri> browserHistory = new Stack<Uri>();

        /// <summary>
        /// Filled in the same order as App.ViewModel.ServerItems during a scan and reset on every
        /// scan.
        /// </summary>
        private List<String> movieIDs;
        private List<String> movieServers;

        /// <summary>
        /// Any failure in building the page is swallowed, so the page still opens with whatever was
        /// set up.
        /// </summary>
        public Tubeplus()
        {
            try
            {
                InitializeComponent();
                this.DataContext = App.ViewModel;
            }
            catch
            {
            }
        }

        // On a new navigation reset the browser history and the server list
        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            try
            {
                // Only a fresh navigation resets the history. Returning from the playback page
                // keeps the browser's history and the loading state.
                if (e.NavigationMode == System.Windows.Navigation.NavigationMode.New)
                {
                    // The history is recreated here on each new visit. OnBackKeyPress and
                    // WebBrowser_Navigating use it, so it must exist before the first browser
                    // navigation; a page shown again without a new visit keeps the one it has,
                    // empty when the page was created again.
                    browserHistory = new Stack<Uri>();
                    browserHistory.Clear();
                    stackpanelLoading.Visibility = System.Windows.Visibility.Visible;
                    listboxServers.Visibility = System.Windows.Visibility.Collapsed;
                }
                base.OnNavigatedTo(e);
            }
            catch
            {
            }
        }

        // Override the browser "back" key press
        protected override void OnBackKeyPress(System.ComponentModel.CancelEventArgs e)
        {
            // Back first closes the server list, then walks the browser history, and only lets the
            // page close when the history has one entry or none.
            try
            {
                // If the server list is shown, just hide it
                if (listboxServers.Visibility == System.Windows.Visibility.Visible)
                {
                    listboxServers.Visibility = System.Windows.Visibility.Collapsed;
                    (this.ApplicationBar.Buttons[0] as ApplicationBarIconButton).IsEnabled = true;
                    // Cancelling keeps the page open; only the list is dismissed.
                    e.Cancel = true;
                }
                else
                {
                    // If we have previous pages to navigate
                    if (browserHistory.Count > 0)
                    {
                        try
                        {
                            // Stops any load in progress before leaving the page. Failure is
                            // ignored, for example when no document is loaded yet.
                            WebBrowser.InvokeScript("eval", new string[]
                            {
                                "document.execCommand('Stop');"
                            });
                        }
                        catch (Exception)
                        {
                        }

                        // Remove current page address from history
                        browserHistory.Pop();

                        // And go to previous page, if any
                        if (browserHistory.Count > 0)
                        {
                            // Navigating to the new top fires WebBrowser_Navigating with the
                            // address already on top, so nothing is pushed and the top stays
                            // correct.
                            WebBrowser.Navigate(browserHistory.Peek());
                            e.Cancel = true;
                        }
                    }
                }
                // Without a cancel, the base handler lets the phone leave the page. That happens
                // when the history had one entry or none.
                base.OnBackKeyPress(e);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The scan button is disabled on any address outside the site's player pages.
        /// WebBrowser_Navigated enables it again once a player page is reached.
        /// </summary>
        private void WebBrowser_Navigating(object sender, Microsoft.Phone.Controls.NavigatingEventArgs e)
        {
            try
            {
                // Plain substring test on the whole address, so query strings and other hosts
                // containing this text also count.
                if (!(e.Uri.ToString().Contains("tubeplus.me/player/")))
                {
                    (this.ApplicationBar.Buttons[0] as ApplicationBarIconButton).IsEnabled = false;
                }
                stackpanelLoading.Visibility = System.Windows.Visibility.Visible;
                stackpanelBackground.Visibility = System.Windows.Visibility.Visible;

                // If the page is not on top of the history yet, add it to history stack
                if (browserHistory.Count == 0 || browserHistory.Peek() != e.Uri)
                {
                    // Uri values compare whole. Revisiting an earlier address pushes it again, above
                    // the later entries.
                    browserHistory.Push(e.Uri);
                }
            }
            catch
            {
            }
        }

        private void WebBrowser_Navigated(object sender, System.Windows.Navigation.NavigationEventArgs e)
        {
            try
            {
                // Enabled on Navigated rather than Navigating, so a scan cannot start before the
                // player page has begun loading.
                if (e.Uri.ToString().Contains("tubeplus.me/player/"))
                {
                    (this.ApplicationBar.Buttons[0] as ApplicationBarIconButton).IsEnabled = true;
                }
            }
            catch
            {
            }
        }

        private void WebBrowser_LoadCompleted(object sender, System.Windows.Navigation.NavigationEventArgs e)
        {
            try
            {
                // Hides the overlays shown in WebBrowser_Navigating once the document finishes
                // loading.
                stackpanelLoading.Visibility = System.Windows.Visibility.Collapsed;
                stackpanelBackground.Visibility = System.Windows.Visibility.Collapsed;
            }
            catch
            {
            }
        }

        private void WebBrowser_ManipulationStarted(object sender, System.Windows.Input.ManipulationStartedEventArgs e)
        {
            try
            {
                // A touch on the browser hides the server list and, like the back key, re-enables
                // the scan button.
                if (listboxServers.Visibility == System.Windows.Visibility.Visible)
                {
                    listboxServers.Visibility = System.Windows.Visibility.Collapsed;
                    (this.ApplicationBar.Buttons[0] as ApplicationBarIconButton).IsEnabled = true;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Maps a host name found on the page to one canonical domain and returns true only for
        /// known hosts. The input is lowercased first and the first matching fragment wins, so
        /// order matters. "played" is tested last because it is the most generic fragment. Example:
        /// "PutLocker" becomes "putlocker.com".
        /// </summary>
        private bool CheckServer(ref String server)
        {
            try
            {
                server = server.ToLower();
                if (server.Contains("filenuke")) { server = "filenuke.com"; return true; }
                if (server.Contains("putlocker")) { server = "putlocker.com"; return true; }
                if (server.Contains("allmyvideo")) { server = "allmyvideos.net"; return true; }
                if (server.Contains("nowvideo")) { server = "nowvideo.eu"; return true; }
                if (server.Contains("nosvideo")) { server = "nosvideo.com"; return true; }
                if (server.Contains("clickto")) { server = "clicktoview.org"; return true; }
                if (server.Contains("vidbux")) { server = "vidbux.com"; return true; }
                if (server.Contains("vidxden")) { server = "vidxden.com"; return true; }
                if (server.Contains("sockshare")) { server = "sockshare.com"; return true; }
                if (server.Contains("novamov")) { server = "novamov.com"; return true; }
                if (server.Contains("videoweed")) { server = "videoweed.es"; return true; }
                if (server.Contains("movshare")) { server = "movshare.net"; return true; }
                if (server.Contains("divxstage")) { server = "divxstage.eu"; return true; }
                if (server.Contains("flashx")) { server = "flashx.tv"; return true; }
                if (server.Contains("played")) { server = "played.to"; return true; }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Scans the loaded page for host links and fills App.ViewModel.ServerItems. The scan
        /// button stays disabled while the list is shown and is re-enabled when nothing is found
        /// or the list is closed.
        /// </summary>
        private void OnScanClick(object sender, EventArgs e)
        {
            try
            {
                (this.ApplicationBar.Buttons[0] as ApplicationBarIconButton).IsEnabled = false;
                App.ViewModel.ServerItems.Clear();

                movieIDs = new List<String>();
                movieIDs.Clear();
                movieServers = new List<String>();
                movieServers.Clear();

                int i = 0;
                bool bad = false;
                String server = String.Empty;
                String id = String.Empty;
                String statistic = String.Empty;

                // Get movie title
                // Both fall back first, so the thumbnail is never left from a previous page, and a
                // title read is kept when only the thumbnail lookup throws.
                App.ViewModel.MovieTitle = "Unknown title";
                App.ViewModel.MovieThumb = null;
                try
                {
                    App.ViewModel.MovieTitle = (String)WebBrowser.InvokeScript("eval", new string[] { "document.getElementById('title').getElementsByTagName('h1')[0].innerHTML" });
                    App.ViewModel.MovieTitle = App.ViewModel.MovieTitle.Trim();
                    App.ViewModel.MovieThumb = (String)WebBrowser.InvokeScript("eval", new string[] { "document.getElementsByTagName('link')[0].href" });
                    App.ViewModel.MovieThumb = App.ViewModel.MovieThumb.Trim();
                }
                catch
                {
                }

                // Walks the 'online' entries by index until the script call throws, which happens
                // once i is past the last entry.
                while (!bad)
                {
                    // Get movie ID and server
                    try
                    {
                        server = (String)WebBrowser.InvokeScript("eval", new string[]
                        {
                            "document.getElementsByClassName('wonline')[0].getElementsByClassName('online')[" + i.ToString() + "].innerHTML"
                        });
                        if (server == null) server = String.Empty;
                    }
                    catch
                    {
                        bad = true;
                    }

                    try
                    {

                        // The entry's link looks like javascript:show('ID','X','HOST'). Each pair
                        // of quotes encloses one argument: the first is the ID, the second is
                        // skipped and the third is the host. Example: show('42','a','filenuke')
                        // gives id "42" and host "filenuke".
                        if (server.Contains("javascript:show"))
                        {
                            int pos = server.IndexOf("javascript:show");
                            int idOpen = server.IndexOf("'", pos);
                            int idClose = server.IndexOf("'", idOpen+1);
                            id = server.Substring(idOpen + 1, idClose - idOpen - 1);

                            int skipOpen = server.IndexOf("'", idClose + 1);
                            int skipClose = server.IndexOf("'", skipOpen + 1);

                            pos = server.IndexOf("'", skipClose + 1);
                            int hostClose = server.IndexOf("'", pos + 1);

                            // Walks back from "% said work" to the nearest '>' and keeps the text
                            // up to the end of that phrase. Example: "<b>85% said work" gives "85%
                            // said work". An entry without it shows no statistic.
                            statistic = String.Empty;
                            int statStart = server.IndexOf("% said work");
                            int statEnd = statStart + "% said work".Length;
                            for (; statStart >= 0 && server[statStart] != '>'; statStart--) ;
                            if (statStart >= 0)
                            {
                                statistic = server.Substring(statStart+1, statEnd - statStart-1);
                            }

                            server = server.Substring(pos + 1, hostClose - pos - 1);
                            id = id.Trim();
                            server = server.Trim();

                            // If we found server add it to items
                            if (server != String.Empty && id != String.Empty && CheckServer(ref server))
                            {
                                movieIDs.Add(id);
                                movieServers.Add(server);

                                ItemViewModel item = new ItemViewModel();
                                item.LineOne = server.ToLower();
                                item.LineTwo = "statistic: " + statistic;
                                item.MovieID = id;
                                // The icon comes from Google's public favicon service for the
                                // canonical domain.
                                item.LineThree = "http://www.google.com/s2/favicons?domain=" + server;
                                // ID is the item's position in ServerItems at the moment it is
                                // added.
                                item.ID = App.ViewModel.ServerItems.Count;
                                // Alternating row colours by position: even rows are Gray, odd
                                // rows DarkGray.
                                if (App.ViewModel.ServerItems.Count % 2 == 0)
                                {
                                    item.BackgroundColor = "Gray";
                                }
                                else
                                {
                                    item.BackgroundColor = "DarkGray";
                                }
                                App.ViewModel.ServerItems.Add(item);
                            }
                        }
                    }
                    catch
                    {
                    }

                    // i counts all entries, including skipped ones, so it stays aligned with the
                    // page's element index.
                    i++;
                }

                if (App.ViewModel.ServerItems.Count > 0)
                {
                    listboxServers.Visibility = System.Windows.Visibility.Visible;
                }
                else
                {
                    // Both the empty result and an unexpected failure re-enable the scan button so
                    // the user can retry after the page finishes loading.
                    MessageBox.Show("No video server found! Please wait for the page to load completely and try again", "Flash Cinema", MessageBoxButton.OK);
                    (this.ApplicationBar.Buttons[0] as ApplicationBarIconButton).IsEnabled = true;
                }
            }
            catch
            {
                MessageBox.Show("No video server found! Please wait for the page to load completely and try again", "Flash Cinema", MessageBoxButton.OK);
                (this.ApplicationBar.Buttons[0] as ApplicationBarIconButton).IsEnabled = true;
            }
        }

        private void menuBack_Click(object sender, EventArgs e)
        {
            try
            {
                // Throws when there is no back entry; that is ignored.
                this.NavigationService.GoBack();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Dims the pressed row as touch feedback; ManipulationCompleted restores it.
        /// </summary>
        private void ListServerItem_ManipulationStarted(object sender, System.Windows.Input.ManipulationStartedEventArgs e)
        {
            try
            {
                (sender as Grid).Opacity = 0.9;
            }
            catch
            {
            }
        }

        private void ListServerItem_ManipulationCompleted(object sender, System.Windows.Input.ManipulationCompletedEventArgs e)
        {
            try
            {
                (sender as Grid).Opacity = 1;
                var posit = e.TotalManipulation.Translation;
                // Only a touch with no movement counts as a tap, so scrolling the list does not
                // open a host.
                if (posit.X == 0 && e.TotalManipulation.Translation.Y == 0)
                {
                    // The row's Tag is cast to int and passed on as the selected item.
                    App.ViewModel.SelectedMovieID = (int)(sender as Grid).Tag;
                    this.NavigationService.Navigate(new Uri("/TubeplusPlay.xaml", UriKind.Relative));
                }
            }
            catch
            {
            }
        }
    }
}
