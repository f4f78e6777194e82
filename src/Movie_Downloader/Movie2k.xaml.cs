/*
 * Hosts a browser for a second listing site and offers the same scan-and-pick flow as the page
 * above, opening its own play page for the chosen row. Navigation events run the loading overlay,
 * the scan button and a private URI history that the back key walks. OnScanClick pulls one HTML
 * block from the page and cuts the thumbnail address and title out of it with string searches. It
 * then walks the rows of the content table by index, keeping rows with a particular id whose first
 * anchor names a host CheckServer recognizes. Each kept row becomes an item in the shared
 * ServerItems list, which the tap handler indexes into.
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
    public partial class Movie2k : PhoneApplicationPage
    {
        /// <summary>
        /// The page keeps its own back stack of visited URIs. A URI already on top is not pushed
        /// again, so going back to the page below does not push it twice.
        /// </summary>
        private Stack<Uri> browserHistory = new Stack<Uri>();
        /// <summary>
        /// These lists grow in step with ServerItems during a scan and are replaced at the start of
        /// each one.
        /// </summary>
        private List<String> movieIDs, movieServers;

        //Constructor
        public Movie2k()
        {
            try
            {
                InitializeComponent();
                // The shared application view model is the data context, so the list binds to the
                // same ServerItems the scan fills.
                DataContext = App.ViewModel;
            }
            catch { }
        }

        //OnNavigatedTo
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            try
            {
                // A back navigation from the play page keeps the history and the open list. Only a
                // new arrival starts over.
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
                // Closing an open server list takes priority over browser history and consumes the
                // back press.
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
                        WebBrowser.InvokeScript("eval", "document.execCommand('Stop');");
                    }
                    catch { }
                    // The top entry is the page on screen. If another entry remains, the browser
                    // goes there and the page stays; otherwise back leaves the page. The check on
                    // the top in Navigating stops the revisited URI from being pushed twice.
                    browserHistory.Pop();

                    // Example: with history [A, B], back pops B, finds A below, navigates to A and
                    // cancels leaving. With only [A], the pop empties the stack and the page is
                    // left.
                    if (browserHistory.Count > 0)
                    {
                        WebBrowser.Navigate(browserHistory.Peek());
                        e.Cancel = true;
                    }
                }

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
                // Any address outside the site's path fragment disables scan. This test covers the
                // whole site rather than one section of it.
                if (!e.Uri.ToString().Contains("movie2k.to/"))
                {
                    (ApplicationBar.Buttons[0] as ApplicationBarIconButton).IsEnabled = false;
                }

                this.stackpanelLoading.Visibility = Visibility.Visible;
                this.stackpanelBackground.Visibility = Visibility.Visible;

                // Pushing only when the top differs keeps a revisit made by a back step from
                // adding its URI a second time.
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
                // Re-enables scan for any page on the site once navigation lands.
                if (e.Uri.ToString().Contains("movie2k.to/"))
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
                // Both overlay panels hide together once the page has completed loading, not just
                // navigating.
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
                // A touch on the page closes an open list and returns the scan button.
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
                // A null argument throws here and the catch answers with false.
                server = server.ToLower();

                // The first matching key wins, and the ref argument comes back as that key's
                // canonical host name. Order matters when the text contains several keys.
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
                if (server.Contains("played"))
                {
                    server = "played.to";
                    return true;
                }

                // No key matched. Server stays lowercased, so callers see the lowered text.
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

                // Clears rows from any previous scan. The two link lists are recreated below for
                // the same reason.
                App.ViewModel.ServerItems.Clear();
                movieIDs = new List<string>();
                movieIDs.Clear();
                movieServers = new List<string>();
                movieServers.Clear();
                int i = 0;
                bool done = false;
                string server = string.Empty, id = string.Empty, info = string.Empty;

                try
                {
                    // The block's HTML sits in MovieTitle only as a scratch value until the title
                    // is cut out of it below.
                    App.ViewModel.MovieTitle = (string)WebBrowser.InvokeScript("eval", 
                        "document.getElementById('maincontent5').innerHTML");

                    // Example: if the prefix starts at 100 and the next double quote is at 140,
                    // the thumbnail is the 40 characters from 100. If the prefix is absent, ti is
                    // -1 and the quote search throws, sending both values to the defaults in the
                    // catch.
                    int ti = App.ViewModel.MovieTitle.IndexOf("http://img.movie2k.to/thumbs");
                    int tj = App.ViewModel.MovieTitle.IndexOf("\"", ti);

                    // The title is the text after the first title=" up to the next double quote.
                    int si = App.ViewModel.MovieTitle.IndexOf("title=\"") + "title=\"".Length;
                    int sj = App.ViewModel.MovieTitle.IndexOf("\"", si);

                    // The thumbnail is sliced first because the title slice overwrites the HTML
                    // that both searches run on.
                    App.ViewModel.MovieThumb = App.ViewModel.MovieTitle.Substring(ti, tj - ti);
                    App.ViewModel.MovieThumb = App.ViewModel.MovieThumb.Trim();

                    App.ViewModel.MovieTitle = App.ViewModel.MovieTitle.Substring(si, sj - si);
                    App.ViewModel.MovieTitle = App.ViewModel.MovieTitle.Trim();
                }
                catch { App.ViewModel.MovieTitle = "Unknown title"; App.ViewModel.MovieThumb = null; }

                // The loop steps through the table rows under the content element. It stops on the
                // first pass whose script call throws, which happens once i runs past the last
                // row.
                while (!done)
                {
                    // Reset each pass so a failed lookup cannot reuse the previous row's server and
                    // link.
                    server = string.Empty;
                    id = string.Empty;

                    try
                    {
                        server = (string)WebBrowser.InvokeScript("eval", "document.getElementById('content').getElementsByTagName('tr')[" + i + "].id");
                        if (server == null) server = string.Empty;
                        server = server.Trim();

                        // Only rows with this id are link rows. For any other row, id stays empty
                        // and the row is skipped below.
                        if (server == "tablemoviesindex2")
                        {
                            server = (string)WebBrowser.InvokeScript("eval", "document.getElementById('content').getElementsByTagName('tr')[" + i + "].getElementsByTagName('a')[0].innerHTML");
                            // The host name follows the first tag in the anchor. Example: anchor
                            // text <img src=x>&nbsp;Name puts hi at the img tag's closing bracket
                            // and leaves &nbsp;Name, which becomes Name after the removal below.
                            // With no '>', hi is -1 and the whole text is kept.
                            int hi = server.IndexOf(">");
                            server = server.Substring(hi + 1);

                            // The link kept for the row is the href of the same first anchor.
                            id = (string)WebBrowser.InvokeScript("eval", "document.getElementById('content').getElementsByTagName('tr')[" + i + "].getElementsByTagName('a')[0].href");
                        }
                    }
                    catch { done = true; }

                    try
                    {
                        id = id.Trim();
                        server = server.Replace("&nbsp;", "");
                        server = server.Trim();
                        // This page shows no rating, so every row gets the same fixed info text.
                        info = "statistic: unknown";

                        // The row is kept only if both texts are nonempty and CheckServer
                        // recognizes and normalizes the host.
                        if (server != string.Empty && id != string.Empty && CheckServer(ref server))
                        {
                            movieIDs.Add(id);
                            movieServers.Add(server);

                            ItemViewModel item = new ItemViewModel();
                            item.LineOne = server.ToLower();
                            item.LineTwo = info.ToLower();
                            item.MovieID = id;

                            item.LineThree = "http://www.google.com/s2/favicons?domain=" + server;

                            // The item's position in ServerItems at insertion serves as its index.
                            // Even positions get Gray and odd ones DarkGray.
                            item.ID = App.ViewModel.ServerItems.Count;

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
                    // With no rows, scan is turned back on here so the user can try again once
                    // loading finishes.
                    MessageBox.Show("No video server found! Please wait for the page to load completely and try again", "Flash Cinema", MessageBoxButton.OK);
                    (ApplicationBar.Buttons[0] as ApplicationBarIconButton).IsEnabled = true;
                }
            }
            catch
            {
                // Errors outside the inner try blocks end up here and are shown as an empty
                // result.
                MessageBox.Show("No video server found! Please wait for the page to load completely and try again", "Flash Cinema", MessageBoxButton.OK);
                (ApplicationBar.Buttons[0] as ApplicationBarIconButton).IsEnabled = true;
            }
        }

        //Back
        private void menuBack_Click(object sender, EventArgs e)
        {
            try
            {
                // Uses the app's page stack, so it leaves this page regardless of browser history.
                // A failure is swallowed.
                NavigationService.GoBack();
            }
            catch { }
        }

        //Server listbox item manipulation started
        private void ListServerItem_ManipulationStarted(object sender, System.Windows.Input.ManipulationStartedEventArgs e)
        {
            // Dims a row while it is pressed. ManipulationCompleted undoes this.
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

                // A row opens only when the gesture moved zero in both directions, so a scroll
                // that began on a row does not select it.
                if (p.X == 0 && e.TotalManipulation.Translation.Y == 0)
                {
                    // Stores the row's int Tag as the selection for the play page, then opens that
                    // page. A Tag that is not an int throws, and nothing happens.
                    App.ViewModel.SelectedMovieID = (int)(sender as Grid).Tag;
                    NavigationService.Navigate(new Uri("/Movie2kPlay.xaml", UriKind.Relative));
                }
            }
            catch { }
       }
        #endregion
    }
}
