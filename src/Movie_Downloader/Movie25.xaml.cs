/*
 * Shows a web page in an embedded browser and lets the user scan the page on screen for host
 * links. It lists the hosts it recognizes and opens the play page for the one tapped. Navigating,
 * Navigated and LoadCompleted drive the loading overlay, the scan button and a private stack of
 * visited URIs that OnBackKeyPress walks back through. OnScanClick reads the title, thumbnail and
 * link rows by running script in the browser, filters hosts through CheckServer and fills the
 * shared ServerItems list. The tap handler on a list row stores that row's index in the view model
 * before navigating.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using System.Windows.Input;
using System.Xml.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Media;

namespace Movie_Downloader
{
    public partial class Movie25 : PhoneApplicationPage
    {
        /// <summary>
        /// The page keeps its own back stack of visited URIs instead of using the browser's
        /// history. A URI already on top is not pushed again, so going back to the page below
        /// does not push it twice.
        /// </summary>
        private Stack<Uri> browserHistory = new Stack<Uri>();
        /// <summary>
        /// These lists are filled in step with ServerItems during a scan, so index n in each list
        /// refers to the same row.
        /// </summary>
        private List<String> movieIDs, movieServers;  

        //Constructor
        public Movie25()
        {
            // A failure in InitializeComponent skips setting DataContext and is swallowed.
            try
            {
                InitializeComponent();
                // Bindings resolve against the shared application view model, which also holds
                // ServerItems, MovieTitle, MovieThumb and SelectedMovieID.
                DataContext = App.ViewModel;
            }
            catch { }
        }

        //OnNavigatedTo
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            try
            {
                // Only a fresh arrival resets state. Coming back from the play page keeps the
                // history and the server list as they were.
                if (e.NavigationMode == NavigationMode.New)
                {
                    browserHistory = new Stack<Uri>();
                    browserHistory.Clear();
                    this.stackpanelLoading.Visibility = Visibility.Visible;
                    this.listboxServers.Visibility = Visibility.Collapsed;
                }

                base.OnNavigatedTo(e);
            }
            catch { }
        }

        //OnBackKeyPress
        protected override void OnBackKeyPress(CancelEventArgs e)
        {
            try
            {
                // Back first closes an open server list and cancels leaving. It also re-enables
                // scan, since the list is gone.
                if (this.listboxServers.Visibility == Visibility.Visible)
                {
                    this.listboxServers.Visibility = Visibility.Collapsed;
                    (ApplicationBar.Buttons[0] as ApplicationBarIconButton).IsEnabled = true;
                    e.Cancel = true;
                }
                else if (browserHistory.Count > 0)
                {
                    try
                    {
                        // A script error from stopping the current load is ignored, so the history
                        // step below still runs.
                        WebBrowser.InvokeScript("eval", "document.execCommand('Stop');");
                    }
                    catch { }
                    // The top entry is the page on screen. If another entry remains under it, the
                    // browser goes there and the page stays. If the stack empties, back falls
                    // through and leaves the page. Going to the peeked URI raises Navigating
                    // again, but the check on the top keeps it from being pushed twice.
                    browserHistory.Pop();

                    if (browserHistory.Count > 0)
                    {
                        WebBrowser.Navigate(browserHistory.Peek());
                        e.Cancel = true;
                    }
                }

                // This runs after the checks, so the base handling sees e.Cancel as set above.
                base.OnBackKeyPress(e);
            }
            catch { }
        }

        #region Methods

        //WebBrowser Navigating
        private void WebBrowser_Navigating(object sender, Microsoft.Phone.Controls.NavigatingEventArgs e)
        {
            try
            {
                // A URI lacking the movie path fragment cannot be scanned, so scan turns off as
                // soon as the browser heads there. Navigated turns scan back on once a matching
                // page arrives.
                if (!e.Uri.ToString().Contains("movie25.com/movies/"))
                {
                    (ApplicationBar.Buttons[0] as ApplicationBarIconButton).IsEnabled = false;
                }

                this.stackpanelLoading.Visibility = Visibility.Visible;
                this.stackpanelBackground.Visibility = Visibility.Visible;

                // Example: with history [A, B] and B on top, back pops B and navigates to A.
                // Navigating then finds A already on top and pushes nothing. Following a new link
                // C afterwards gives [A, C].
                if (browserHistory.Count == 0 || browserHistory.Peek() != e.Uri)
                {
                    browserHistory.Push(e.Uri);
                }
            }
            catch { }
        }

        //WebBrowser Navigated
        private void WebBrowser_Navigated(object sender, System.Windows.Navigation.NavigationEventArgs e)
        {
            try
            {
                // Scan is enabled only once a matching page has navigated, not while it is still
                // being requested.
                if (e.Uri.ToString().Contains("movie25.com/movies/"))
                {
                    (ApplicationBar.Buttons[0] as ApplicationBarIconButton).IsEnabled = true;
                }
            }
            catch { }
        }

        //WebBrowser LoadCompleted
        private void WebBrowser_LoadCompleted(object sender, System.Windows.Navigation.NavigationEventArgs e)
        {
            try
            {
                // Hides the overlay that Navigating showed, once the page has finished loading.
                this.stackpanelLoading.Visibility = Visibility.Collapsed;
                this.stackpanelBackground.Visibility = Visibility.Collapsed;
            }
            catch { }
        }

        //WebBrowser ManipulationStarted
        private void WebBrowser_ManipulationStarted(object sender, System.Windows.Input.ManipulationStartedEventArgs e)
        {
            try
            {
                // A touch on the page dismisses the list the same way back does, without
                // cancelling anything.
                if (this.listboxServers.Visibility == Visibility.Visible)
                {
                    this.listboxServers.Visibility = Visibility.Collapsed;
                    (ApplicationBar.Buttons[0] as ApplicationBarIconButton).IsEnabled = true;
                }
            }
            catch { }
        }

        //CheckServer
        private bool CheckServer(ref string server)
        {
            try
            {
                // Lowercasing first makes the key tests case-insensitive. A null server throws
                // here and the catch returns false, so callers need not check for null.
                server = server.ToLower();

                // Keys are tested in order, and the first one contained anywhere in the text wins,
                // replacing server with that host's canonical name. Text holding two keys maps to
                // the earlier one.
                if (server.Contains("filenuke"))
                {
                    server = "filenuke.com";
                    return true;
                }
                if (server.Contains("putlocker"))
                {
                    server = "putlocker.com";
                    return true;
                }
                if (server.Contains("allmyvideo"))
                {
                    server = "allmyvideos.net";
                    return true;
                }
                if (server.Contains("nowvideo"))
                {
                    server = "nowvideo.eu";
                    return true;
                }
                if (server.Contains("nosvideo"))
                {
                    server = "nosvideo.com"; 
                    return true;
                }
                if (server.Contains("clickto"))
                {
                    server = "clicktoview.org";
                    return true;
                }
                if (server.Contains("vidbux"))
                {
                    server = "vidbux.com";
                    return true;
                }
                if (server.Contains("vidxden"))
                {
                    server = "vidxden.com";
                    return true;
                }
                if (server.Contains("sockshare"))
                {
                    server = "sockshare.com"; 
                    return true;
                }
                if (server.Contains("novamov"))
                {
                    server = "novamov.com";
                    return true;
                }
                if (server.Contains("videoweed"))
                {
                    server = "videoweed.es"; 
                    return true;
                }
                if (server.Contains("movshare"))
                {
                    server = "movshare.net";
                    return true;
                }
                if (server.Contains("divxstage"))
                {
                    server = "divxstage.eu";
                    return true;
                }
                if (server.Contains("flashx"))
                {
                    server = "flashx.tv";
                    return true;
                }
                // This key is tested last, so text that also contains any earlier key never
                // reaches it.
                if (server.Contains("played"))
                {
                    server = "played.to";
                    return true;
                }

                // An unrecognized host returns false and leaves server lowercased but otherwise
                // unchanged.
                return false;
            }
            catch
            {
                return false;
            }
        }

        #endregion

        #region Events

        //OnScanClick
        private void OnScanClick(object sender, EventArgs e)
        {
            try
            {
                (ApplicationBar.Buttons[0] as ApplicationBarIconButton).IsEnabled = false;

                // Each scan starts from an empty list, so repeated scans of the same page do not
                // duplicate rows.
                App.ViewModel.ServerItems.Clear();
                movieIDs = new List<string>();
                movieIDs.Clear();
                movieServers = new List<string>();
                movieServers.Clear();
                int i = 0;
                bool done = false;
                string server = string.Empty, id = string.Empty, info = string.Empty, said = string.Empty;

                // A page without these elements gets "Unknown title" and no thumbnail; the scan
                // still runs, and a title read is kept when only the thumbnail is missing.
                App.ViewModel.MovieTitle = "Unknown title"; App.ViewModel.MovieThumb = null;
                // Both reads share one try. If the title read throws, the thumbnail is not tried
                // and both keep the defaults set above.
                try
                {
                    App.ViewModel.MovieTitle = (string)WebBrowser.InvokeScript("eval", 
                        "document.getElementsByClassName('movie_play_text')[0].getElementsByTagName('a')[0].innerHTML");
                    App.ViewModel.MovieTitle = App.ViewModel.MovieTitle.Trim();

                    App.ViewModel.MovieThumb = (string)WebBrowser.InvokeScript("eval", 
                        "document.getElementsByClassName('movie_pic')[0].getElementsByTagName('img')[0].src");
                    App.ViewModel.MovieThumb = App.ViewModel.MovieThumb.Trim();
                }
                catch { }

                // The loop walks link rows by index i. It ends on the first pass where a lookup
                // throws, which happens once i passes the last matching element. That pass's
                // values still go through the parsing block.
                while (!done)
                {
                    // Reset each pass so a failed lookup cannot reuse the previous row's link or
                    // rating.
                    id = string.Empty;
                    said = "0";

                    try
                    {
                        server = (string)WebBrowser.InvokeScript("eval", "document.getElementsByClassName('links_quality_about')[0].getElementsByClassName('playing_button')[" + i + "].innerHTML");
                        if (server == null) server = string.Empty;

                        // The rating is the row's span text. A missing value becomes "0", so the
                        // info line still shows a value.
                        said = (string)WebBrowser.InvokeScript("eval", "document.getElementsByClassName('links_quality_about')[0].getElementsByClassName('said_work')[" + i + "].getElementsByTagName('span')[0].innerHTML");
                        if (said == null) said = "0";
                        said = said.Trim();
                    }
                    catch { done = true; }

                    try
                    {
                        if (server.Contains("url=http://"))
                        {
                            int urlPos = server.IndexOf("url=http://");
                            int slashPos = server.IndexOf("/", urlPos + "url=http://".Length);

                            int quotePos = server.IndexOf("'", urlPos);

                            // Without both a quote and a slash after the prefix, id stays empty,
                            // and the test below skips the row.
                            if (quotePos >= 0 && slashPos >= 0)
                            {
                                id = server.Substring(urlPos + 4, quotePos - (urlPos + 4));

                                server = server.Substring(urlPos + "url=http://".Length, slashPos - (urlPos + "url=http://".Length));
                            }

                            id = id.Trim();
                            server = server.Trim();
                            info = "statistic: " + said + "% said work";

                            // A row is kept only if it has a nonempty host and link and
                            // CheckServer recognizes the host. CheckServer also swaps server for
                            // its canonical name before it is stored.
                            if (server != string.Empty && id != string.Empty && CheckServer(ref server))
                            {
                                movieIDs.Add(id);
                                movieServers.Add(server);

                                ItemViewModel item = new ItemViewModel();
                                item.LineOne = server.ToLower();
                                item.LineTwo = info.ToLower();
                                item.MovieID = id;

                                item.LineThree = "http://www.google.com/s2/favicons?domain=" + server;

                                item.ID = App.ViewModel.ServerItems.Count;

                                // Rows alternate shades by position: the first row (count 0) gets
                                // Gray, the second DarkGray, and so on.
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

                    i++;
                }

                // Scan stays disabled while the list is shown; closing the list with back or a
                // touch on the browser turns it on again.
                if (App.ViewModel.ServerItems.Count > 0)
                {
                    this.listboxServers.Visibility = Visibility.Visible;
                }
                else
                {
                    // Scan is re-enabled here only when nothing was found, so the user can retry
                    // after the page finishes loading.
                    MessageBox.Show("No video server found! Please wait for the page to load completely and try again", "Flash Cinema", MessageBoxButton.OK);
                    (ApplicationBar.Buttons[0] as ApplicationBarIconButton).IsEnabled = true;
                }
            }
            catch
            {
                // Any unexpected error in the scan is reported the same way as finding nothing,
                // and it restores the button.
                MessageBox.Show("No video server found! Please wait for the page to load completely and try again", "Flash Cinema", MessageBoxButton.OK);
                (ApplicationBar.Buttons[0] as ApplicationBarIconButton).IsEnabled = true;
            }
        }

        //Back
        private void menuBack_Click(object sender, EventArgs e)
        {
            try
            {
                // Leaves through the app's page stack, not the browser history. An error such as
                // there being no earlier page is swallowed.
                NavigationService.GoBack();
            }
            catch { }
        }

        //Server listbox item manipulation started
        private void ListServerItem_ManipulationStarted(object sender, System.Windows.Input.ManipulationStartedEventArgs e)
        {
            // Dims the pressed row slightly as feedback. ManipulationCompleted restores full
            // opacity.
            try
            {
                (sender as Grid).Opacity = 0.9;
            }
            catch { }
        }

        //Server listbox item manipulation completed
        private void ListServerItem_ManipulationCompleted(object sender, System.Windows.Input.ManipulationCompletedEventArgs e)
        {
            try
            {
                (sender as Grid).Opacity = 1;

                System.Windows.Point p = e.TotalManipulation.Translation;

                // Zero movement on both axes counts as a tap. Any drag, such as scrolling the
                // list, ends without selecting.
                if (p.X == 0 && e.TotalManipulation.Translation.Y == 0)
                {
                    // The row's Tag is unboxed as an int and stored as the selection for the play
                    // page to read. A Tag of another type throws, and the tap is ignored.
                    App.ViewModel.SelectedMovieID = (int)(sender as Grid).Tag;
                    NavigationService.Navigate(new Uri("/Movie25Play.xaml", UriKind.Relative));
                }
            }
            catch { }
       }
        #endregion
    }
}
