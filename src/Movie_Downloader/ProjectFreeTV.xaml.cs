/*
 * Lets the user browse a movie listing site in an embedded browser and turn the current page's
 * player links into a list of video hosts to choose from. The page keeps its own stack of visited
 * URIs, so the hardware back key walks back through the browser pages before it leaves the page.
 * The first application bar button starts a scan. It is enabled only on movie pages and while the
 * server list is hidden. A scan reads the loaded HTML and fills App.ViewModel with the title, the
 * thumbnail and one ServerItems entry per recognised host. Tapping an entry stores its number in
 * App.ViewModel.SelectedMovieID and opens the play page.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using System.Windows.Navigation;
using Microsoft.Xna.Framework.Media;
using System.ComponentModel;
using System.Collections.Generic;

namespace Movie_Downloader
{
    public partial class ProjectFreeTV : PhoneApplicationPage
    {
        /// <summary>
        /// Holds the URIs the browser has visited, with the page being shown on top; back presses
        /// pop it and reload the new top.
        /// </summary>
        Stack<Uri> browserHistory = new Stack<Uri>();

        /// <summary>
        /// Filled by OnScanClick in step with ServerItems, so position n in each list belongs to
        /// the same link.
        /// </summary>
        List<string> movieIDs;
        List<string> movieServers;

        public ProjectFreeTV()
        {
            try
            {
                InitializeComponent();

                // Bindings on the page read from the shared App.ViewModel, which OnScanClick also
                // fills; any failure during setup is swallowed.
                DataContext = App.ViewModel;
            }catch{}
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        { 
           try
           {
               // Only a fresh visit resets the history and the overlay; coming back from the play
               // page keeps the list and browser state as they were.
               if (e.NavigationMode == NavigationMode.New)
               {
                   browserHistory = new Stack<Uri>();
                   browserHistory.Clear();

                   stackpanelLoading.Visibility = Visibility.Visible;
                   listboxServers.Visibility = Visibility.Collapsed;
               }
               base.OnNavigatedTo(e);
           }catch{}
        }

        protected override void OnBackKeyPress(System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                // Back has three levels: first it closes an open server list, then it steps back
                // through browser pages, and only then does it leave the page.
                if (listboxServers.Visibility == Visibility.Visible)
                {
                    listboxServers.Visibility = Visibility.Collapsed;
                    (ApplicationBar.Buttons[0] as ApplicationBarIconButton).IsEnabled = true;

                    e.Cancel = true;
                }
                else if (browserHistory.Count > 0)
                {
                    try
                    {
                        // Stops any load in progress before going to the previous page; a script
                        // failure is ignored.
                        this.WebBrowser.InvokeScript("eval", "document.execCommand('Stop');");
                    }
                    catch { }

                    // The top entry is the page now shown, so it is popped first and the new top
                    // is the page to return to.
                    browserHistory.Pop();

                    // When the popped page was the only one, e.Cancel stays false and the back
                    // press leaves this page.
                    if (browserHistory.Count > 0)
                    {
                        // This navigation raises Navigating for a URI that is already on top, so
                        // it is not pushed a second time.
                        this.WebBrowser.Navigate(browserHistory.Peek());
                        e.Cancel = true;
                    }
                }

                base.OnBackKeyPress(e);
            }catch{}
        }

        private void WebBrowser_Navigating(object sender, NavigatingEventArgs e)
        {
            try
            {
                // The scan button is turned off for every navigation except movie pages; Navigated
                // turns it back on for those.
                if (!e.Uri.ToString().Contains("free-tv-video-online.me/movies/"))
                {
                    (ApplicationBar.Buttons[0] as ApplicationBarIconButton).IsEnabled = false;
                }

                // Both overlays stay up until LoadCompleted hides them.
                stackpanelLoading.Visibility = Visibility.Visible;
                stackpanelBackground.Visibility = Visibility.Visible;

                // A page already on top is not pushed again, so going back to it does not grow
                // the back history.
                if (browserHistory.Count == 0 || browserHistory.Peek() != e.Uri)
                {
                    browserHistory.Push(e.Uri);
                }
            }catch{}
        }

        private void WebBrowser_Navigated(object sender, System.Windows.Navigation.NavigationEventArgs e)
        {
            try
            {
                if (e.Uri.ToString().Contains("free-tv-video-online.me/movies/"))
                {
                    (ApplicationBar.Buttons[0] as ApplicationBarIconButton).IsEnabled = true;
                }
            }
            catch { }
        }

        private void WebBrowser_LoadCompleted(object sender, System.Windows.Navigation.NavigationEventArgs e)
        {
            try
            {
                
                stackpanelLoading.Visibility = Visibility.Collapsed;
                stackpanelBackground.Visibility = Visibility.Collapsed;
            }catch{}
        }

        private void WebBrowser_ManipulationStarted(object sender, ManipulationStartedEventArgs e)
        {
            try
            {
                // Touching the browser hides the list so the page can be used, and scanned, again.
                if (listboxServers.Visibility == Visibility.Visible)
                {
                    listboxServers.Visibility = Visibility.Collapsed;
                    (ApplicationBar.Buttons[0] as ApplicationBarIconButton).IsEnabled = true;
                }
            }catch{}
        }

        /// <summary>
        /// Maps a scraped host fragment to a full domain, passed back through server. The text is
        /// lowercased and tested against the fragments in the order written, and the first one
        /// found wins, so a string that holds two fragments takes the earlier one. For example,
        /// "NowVideo" becomes "nowvideo", which matches its fragment and is rewritten to the domain
        /// listed beside it. It returns false for an unknown host or if an exception is thrown
        /// (such as on null), and server then keeps its lowercased text.
        /// </summary>
        private bool CheckServer(ref string server)
        {
            try
            {
                server = server.ToLower();

                if (server.Contains("filenuke"))
                {
                    server = "filenuke.com";
                    return true;
                }
                else if (server.Contains("putlocker"))
                {
                    server = "putlocker.com";
                    return true;
                }
                else if (server.Contains("allmyvideo"))
                {
                    server = "allmyvideos.net";
                    return true;
                }
                else if (server.Contains("nowvideo"))
                {
                    server = "nowvideo.eu";
                    return true;
                }
                else if (server.Contains("nosvideo"))
                {
                    server = "nosvideo.com";
                    return true;
                }
                else if (server.Contains("clickto"))
                {
                    server = "clicktoview.org";
                    return true;
                }
                else if (server.Contains("vidbux"))
                {
                    server = "vidbux.com";
                    return true;
                }
                else if (server.Contains("vidxden"))
                {
                    server = "vidxden.com";
                    return true;
                }
                else if (server.Contains("sockshare"))
                {
                    server = "sockshare.com";
                    return true;
                }
                else if (server.Contains("novamov"))
                {
                    server = "novamov.com";
                    return true;
                }
                else if (server.Contains("videoweed"))
                {
                    server = "videoweed.es";
                    return true;
                }
                else if (server.Contains("movshare"))
                {
                    server = "movshare.net";
                    return true;
                }
                else if (server.Contains("divxstage"))
                {
                    server = "divxstage.eu";
                    return true;
                }
                else if (server.Contains("flashx"))
                {
                    server = "flashx.tv";
                    return true;
                }
                else if (server.Contains("played"))
                {
                    server = "played.to";
                    return true;
                }
                else
                {
                    return false;
                }
            }catch{
                return false;
            }
        }

        /// <summary>
        /// Runs when the first application bar button is pressed. It rebuilds the server list from
        /// the HTML the browser has loaded. The button stays disabled while the list is shown, and
        /// closing the list by back or by touching the browser turns it on again.
        /// </summary>
        private void OnScanClick(object sender, EventArgs e)
        {
            try
            {
                (ApplicationBar.Buttons[0] as ApplicationBarIconButton).IsEnabled = false;

                // Clear list
                App.ViewModel.ServerItems.Clear();
                movieIDs = new List<string>(); movieIDs.Clear();
                movieServers = new List<string>(); movieServers.Clear();

                bool stop = false;

                string server = string.Empty;
                string id = string.Empty;
                string stats = string.Empty;

                // The scan works on the page's HTML at this moment, so a page that has not
                // finished loading may have too few links.
                string source = WebBrowser.SaveToString();

                int index = source.IndexOf("free-tv-video-online.me/player/");

                #region GET CURRENT MOVIE THUMB AND TITLE
                try
                {
                    // Without a poster begin is 4 (-1 + 5), and there is no thumbnail.
                    int begin = source.IndexOf("src=\"http://www.free-tv-video-online.me/img/posters/") + 5;
                    int end = source.IndexOf("\"", begin);
                    App.ViewModel.MovieThumb = begin >= 5 ? source.Substring(begin, end - begin).Trim() : null;

                    // The h1 search starts after the poster, if any, so the title used is the
                    // first heading after it.
                    begin = source.ToLower().IndexOf("<h1", begin);
                    begin = source.IndexOf(">", begin);
                    end = source.IndexOf("<", begin);
                    // This takes the text between the heading's '>' and the next '<': for <h1
                    // class="t">Title</h1> it yields "Title". If there is no h1, IndexOf(">", -1)
                    // throws and the catch sets a placeholder title and clears the thumbnail even
                    // if one was found.
                    App.ViewModel.MovieTitle = source.Substring(begin + 1, end - 1 - begin).Trim();
                }
                catch
                {
                    App.ViewModel.MovieTitle = "Unknown title";
                    App.ViewModel.MovieThumb = null;
                }
                #endregion

                // Each pass handles one occurrence of the player-link marker, and the link text
                // runs from the marker to the next double quote.
                while (index >= 0 && !stop)
                {
                    int final = source.IndexOf("\"", index);
                    server = source.Substring(index, final - index);

                    try
                    {
                        // The link text begins with the marker, so the host starts right after it
                        // and ends at the first '.' that follows. For marker + "host.php?id=42"
                        // the host is "host" and the ID is "42".
                        int lowerLimit = "free-tv-video-online.me/player/".Length;
                        int upperLimit = server.IndexOf(".", lowerLimit); int idPos = server.IndexOf("id=");

                        // The rating is taken from the first "Said Work" text after this link, so
                        // it belongs to the link that precedes it in the page. A link with none
                        // after it gets an empty rating.
                        int start = source.IndexOf("Said Work", final);
                        int limit = start >= 0 ? source.IndexOf("<", start) : -1;

                        if (upperLimit >= 0 && idPos >= 0)
                        {
                            if (start >= 0 && limit >= 0)
                            {
                                // Walks back from "Said Work" to the nearest '>', so the rating is
                                // the whole text of that element. "<td>3 Said Work</td>" gives "3
                                // said work" once &nbsp; is removed and the text is lowercased.
                                while (start >= 0 && source[start] != '>')
                                {
                                    start--;
                                }

                                if (start >= 0)
                                {
                                    stats = source.Substring(start + 1, limit - start - 1);
                                }
                                stats = stats.Replace("&nbsp;", "");
                                stats = stats.ToLower().Trim();
                            }
                            else
                            {
                                stats = string.Empty;
                            }

                            id = server.Substring(idPos + 3);
                            server = server.Substring(lowerLimit, upperLimit - lowerLimit);

                            id = id.Trim();
                            server = server.Trim();

                            stats = "statistic: " + stats;

                            // A link counts only when both host and ID are non-empty and the host
                            // is recognised. CheckServer also rewrites server to the host's full
                            // domain.
                            if (server != string.Empty && id != string.Empty && CheckServer(ref server))
                            {
                                movieIDs.Add(id);
                                movieServers.Add(server);

                                ItemViewModel item = new ItemViewModel();
                                item.LineOne = server.ToLower();
                                item.LineTwo = stats.ToLower();

                                item.MovieID = id;
                                item.LineThree = @"http://www.google.com/s2/favicons?domain=" + server;
                                // ID is the item's zero-based position, taken before the item is
                                // added; it matches the index of the same link in movieIDs and
                                // movieServers.
                                item.ID = App.ViewModel.ServerItems.Count;
                                // Rows take turns by position: the first is Gray, the second
                                // DarkGray, and so on.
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
                    catch { }

                    // The next search starts one character on, so the same occurrence is never
                    // found twice and the loop ends when IndexOf returns -1.
                    index = source.IndexOf("free-tv-video-online.me/player/", index + 1);
                }

                if (App.ViewModel.ServerItems.Count > 0)
                {
                    listboxServers.Visibility = Visibility.Visible;
                }
                else
                {
                    // With nothing found the list stays hidden and the button is turned on again
                    // so the user can retry after the page loads.
                    MessageBox.Show("No video server found! Please wait for the page to load completely and try again", "Flash Cinema", MessageBoxButton.OK);
                    (ApplicationBar.Buttons[0] as ApplicationBarIconButton).IsEnabled = true;
                }
            }catch
            {
               // The same message is shown for any exception outside the per-link try, so a failed
               // parse looks like an empty page.
               MessageBox.Show("No video server found! Please wait for the page to load completely and try again", "Flash Cinema", MessageBoxButton.OK);
               (ApplicationBar.Buttons[0] as ApplicationBarIconButton).IsEnabled = true;
            }
        }

        private void menuBack_Click(object sender, EventArgs e)
        {
            try
            {
                // Errors while going back, such as having no back entry, are swallowed.
                NavigationService.GoBack();
            }catch{}
        }

        private void ListServerItem_ManipulationStarted(object sender, ManipulationStartedEventArgs e)
        {
            try
            {
                (sender as Grid).Opacity = 0.9;
            }
            catch { }
        }

        private void ListServerItem_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            try
            {
                (sender as Grid).Opacity = 1;
                // Only a touch with no movement counts as a tap, so a scroll that starts on a row
                // does not open the play page.
                if ((e.TotalManipulation.Translation.X == 0) && (e.TotalManipulation.Translation.Y == 0))
                {
                    // The row's Tag is read as an int and handed to the play page through the
                    // shared view model, which must be set before navigating.
                    App.ViewModel.SelectedMovieID = (int)((sender as Grid).Tag);

                    this.NavigationService.Navigate(new Uri("/ProjectFreeTVPlay.xaml", UriKind.Relative));
                }
            }
            catch { }
        }
    }
}
