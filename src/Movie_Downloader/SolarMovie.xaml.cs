/*
 * Hosts a web browser with its own back stack of visited addresses. The scan button, the first
 * application bar button, is enabled only on watch pages. Pressing it runs script in the page to
 * read the title, the thumbnail and each row of the links table. Rows whose server name matches a
 * known host are kept and added to ServerItems, which fills the server list. Tapping a listed item
 * stores its Tag in SelectedMovieID and opens the play page. Back and touches on the browser first
 * close the open list before moving through the browser history.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Phone.Controls;
using System.ComponentModel;
using System.Windows.Navigation;
using Microsoft.Phone.Shell;

namespace Movie_Downloader
{
    public partial class SolarMovie : PhoneApplicationPage
    {
        /// <summary>
        /// Back stack of pages visited in the browser, with the current page on top. Addresses are
        /// pushed in WebBrowser_Navigating and popped in OnBackKeyPress.
        /// </summary>
        Stack<Uri> browserHistory = new Stack<Uri>();
        /// <summary>
        /// movieIDs and movieServers run in parallel with ServerItems: index k of each belongs to
        /// the same row, because all three are appended together in OnScanClick.
        /// </summary>
        List<string> movieIDs;
        List<string> movieServers;

        public SolarMovie()
        {
            try
            {
                InitializeComponent();

                DataContext = App.ViewModel;

            }
            catch
            {

            }
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {


            try
            {
                // Only a fresh navigation resets the history and shows the loading panel. Coming
                // back from the play page keeps the browser history as it was.
                if (e.NavigationMode == NavigationMode.New)
                {
                    browserHistory = new Stack<Uri>();
                    browserHistory.Clear();
                    stackpanelLoading.Visibility = Visibility.Visible;
                    listboxServers.Visibility = Visibility.Collapsed;
                }
                

                base.OnNavigatedTo(e);

            }
            catch
            {
            }
        }

        // Page back event
        protected override void OnBackKeyPress(CancelEventArgs e)
        {
            try
            {
                // While the server list is open, Back closes it and re-enables scanning instead of
                // leaving the page.
                if (listboxServers.Visibility == Visibility.Visible)
                {
                    listboxServers.Visibility = Visibility.Collapsed;
                    (ApplicationBar.Buttons[0] as ApplicationBarIconButton).IsEnabled = true;
                    e.Cancel = true;
                }
                else
                    if (browserHistory.Count > 0)
                    {
                        try
                        {
                            // Stops the current load before going back; a script failure here is
                            // ignored.
                            WebBrowser.InvokeScript("eval", new string[] { "document.execCommand('Stop');" });
                        }
                        catch
                        {
                        }

                        // Example: with stack [A, B] and B on top, popping leaves A on top, so the
                        // browser goes to A and the page stays. A second Back empties the stack,
                        // is not cancelled, and the page closes.
                        browserHistory.Pop();

                        if (browserHistory.Count > 0)
                        {
                            WebBrowser.Navigate(browserHistory.Peek());
                            e.Cancel = true;
                        }
                    }

                base.OnBackKeyPress(e);

            }
            catch
            {
            }
        }
                    
        // Page navigating event
        private void WebBrowser_Navigating(object sender, Microsoft.Phone.Controls.NavigatingEventArgs e)
        {
            try
            {
                // Any page other than a watch page disables the scan button. WebBrowser_Navigated
                // re-enables it only for watch addresses.
                if (!e.Uri.ToString().Contains("solarmovie.eu/watch"))
                {
                    (ApplicationBar.Buttons[0] as ApplicationBarIconButton).IsEnabled = false;                    
                }
                // The overlays stay up until WebBrowser_LoadCompleted hides them.
                stackpanelLoading.Visibility = Visibility.Visible;
                stackpanelBackground.Visibility = Visibility.Visible;
                // Skips the address already on top, so going back to a page does not add it again
                // and back does not loop between the same two pages.
                if (browserHistory.Count == 0 || browserHistory.Peek() != e.Uri)
                    browserHistory.Push(e.Uri);
            }
            catch
            {
            }
        }
        
        // Page navigated event
        private void WebBrowser_Navigated(object sender, System.Windows.Navigation.NavigationEventArgs e)
        {
            try
            {
                // Other pages keep scanning disabled, as set in WebBrowser_Navigating.
                if (e.Uri.ToString().Contains("solarmovie.eu/watch"))
                {
                    (ApplicationBar.Buttons[0] as ApplicationBarIconButton).IsEnabled = true;
                }                
            }
            catch
            {
            }
        }

        /* Load Completed */
        private void WebBrowser_LoadCompleted(object sender, System.Windows.Navigation.NavigationEventArgs e)
        {

            try
            {
                // Hides both overlays once the page finishes loading, whichever page it is.
                stackpanelLoading.Visibility = Visibility.Collapsed;
                stackpanelBackground.Visibility = Visibility.Collapsed;

               
            }
            catch
            {
            }
        }

        private void WebBrowser_ManipulationStarted(object sender, ManipulationStartedEventArgs e)
        {
            try
            {
                // Touching the browser while the list is open closes it, as Back does, and
                // re-enables scanning.
                if (listboxServers.Visibility == Visibility.Visible)
                {
                    listboxServers.Visibility = Visibility.Collapsed;
                    (ApplicationBar.Buttons[0] as ApplicationBarIconButton).IsEnabled = true;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Maps a link's server text to a known host domain by case-insensitive substring match,
        /// rewriting server in place. The first match in the listed order wins; unknown text
        /// returns false. Example: "AllMyVideos" lowers to "allmyvideos", matches "allmyvideo" and
        /// becomes "allmyvideos.net". A null server throws inside the method and gives false.
        /// </summary>
        private bool CheckServer(ref string server)
        {
            try
            {
                // Lower-casing first makes every Contains check below case-insensitive. The
                // lowered text is kept even when no host matches.
                server = server.ToLower();
                if (server.Contains("filenuke"))
                {
                    server = "filenuke.com";
                    return true;
                }
                else
                    if (server.Contains("putlocker"))
                    {
                        server = "putlocker.com";
                        return true;
                    }
                    else
                        if (server.Contains("allmyvideo"))
                        {
                            server = "allmyvideos.net";
                            return true;
                        }

                        else
                            if (server.Contains("nowvideo"))
                            {
                                server = "nowvideo.eu";
                                return true;
                            }
                            else
                                if (server.Contains("nosvideo"))
                                {
                                    server = "nosvideo.com";
                                    return true;
                                }
                                else
                                    if (server.Contains("clickto"))
                                    {
                                        server = "clicktoview.org";
                                        return true;
                                    }
                                    else
                                        if (server.Contains("vidbux"))
                                        {
                                            server = "vidbux.com";
                                            return true;
                                        }
                                        else
                                            if (server.Contains("vidxden"))
                                            {
                                                server = "vidxden.com";
                                                return true;
                                            }
                                            else
                                                if (server.Contains("sockshare"))
                                                {
                                                    server = "sockshare.com";
                                                    return true;
                                                }
                                                else
                                                    if (server.Contains("novamov"))
                                                    {
                                                        server = "novamov.com";
                                                        return true;
                                                    }
                                                    else
                                                        if (server.Contains("videoweed"))
                                                        {
                                                            server = "videoweed.es";
                                                            return true;
                                                        }
                                                        else
                                                            if (server.Contains("movshare"))
                                                            {
                                                                server = "movshare.net";
                                                                return true;
                                                            }
                                                            else
                                                                if (server.Contains("divxstage"))
                                                                {
                                                                    server = "divxstage.eu";
                                                                    return true;
                                                                }
                                                                else
                                                                    if (server.Contains("flashx"))
                                                                    {
                                                                        server = "flashx.tv";
                                                                        return true;
                                                                    }

                                                                    else
                                                                        if (server.Contains("played"))
                                                                        {
                                                                            server = "played.to";
                                                                            return true;
                                                                        }


                return false;

            }
            catch
            {
                return false;
            }
        }

        // Go
        private void OnScanClick(object sender, EventArgs e)
        {
            try
            {
                (ApplicationBar.Buttons[0] as ApplicationBarIconButton).IsEnabled = false;

                (App.ViewModel.ServerItems).Clear();
                // Rebuilt on each scan so their indexes line up with the cleared ServerItems.
                movieIDs = new List<string>();
                movieIDs.Clear();
                movieServers = new List<string>();
                movieServers.Clear();
                
                // count is the table row index. The loop ends when a script lookup throws, as it
                // does once count passes the last row.
                int count = 0;
                bool finished = false;
                string id = string.Empty;
                string views = string.Empty;
                // Get server items information
                try
                {

                    // The title is the inner HTML of the first span inside the first
                    // 'withButtonInside' element. Any <em> part is cut off below, so "Title
                    // <em>(year)</em>" gives "Title".
                    App.ViewModel.MovieTitle = (string)WebBrowser.InvokeScript("eval", new string[] { "document.getElementsByClassName('withButtonInside')[0].getElementsByTagName('span')[0].innerHTML" });
                    int posEM = App.ViewModel.MovieTitle.IndexOf("<em");
                    // If "<em" is missing, as for a title without a year, the whole span is the
                    // title.
                    App.ViewModel.MovieTitle = App.ViewModel.MovieTitle.Substring(0, posEM >= 0 ? posEM : App.ViewModel.MovieTitle.Length).Trim();
                    

                    App.ViewModel.MovieThumb = (string)WebBrowser.InvokeScript("eval", new string[] { "document.getElementsByClassName('coverImage')[0].getElementsByTagName('img')[0].src" });
                    App.ViewModel.MovieThumb = App.ViewModel.MovieThumb.Trim();

                    
                }
                catch
                {
                    // A failure reading the title or thumbnail gives this fallback pair, and the
                    // link scan still runs.
                    App.ViewModel.MovieTitle = "Unknown title";
                    App.ViewModel.MovieThumb = null;
                }

                while (!finished)
                {
                    try
                    {
                        // Reads the id of the row at index count in the first data table body. A
                        // null id becomes empty, so the "link_" check below fails for that row.
                        id = (string)WebBrowser.InvokeScript("eval", new string[] { "document.getElementsByClassName('dataTable')[0].getElementsByTagName('tbody')[0].getElementsByTagName('tr')[" + count.ToString() + "].id" });
                        if (id == null)
                        {
                            id = string.Empty;
                        }
                    }
                    catch
                    {
                        finished = true;

                    }
                    try
                    {
                        // Only rows whose id contains "link_" are treated as links. The first five
                        // characters are dropped, so "link_123" gives "123".
                        if (id.Contains("link_"))
                        {
                            id = id.Substring(5).Trim();
                            string server=string.Empty;
                            string linkDetail=string.Empty ;
                            try
                            {
                               // The first anchor's text is the server name, the second anchor's
                               // text the link detail, and the views cell the view count. A
                               // failure here also ends the loop after this row.
                               server = (string)WebBrowser.InvokeScript("eval", new string[] { "document.getElementsByClassName('dataTable')[0].getElementsByTagName('tbody')[0].getElementsByTagName('tr')[" + count.ToString() + "].getElementsByTagName('a')[0].innerHTML" });
                               linkDetail = (string)(WebBrowser.InvokeScript("eval", new string[] { "document.getElementsByClassName('dataTable')[0].getElementsByTagName('tbody')[0].getElementsByTagName('tr')[" + count.ToString() + "].getElementsByTagName('a')[1].innerHTML" }));

                                views = (string)WebBrowser.InvokeScript("eval", new string[] { "document.getElementsByClassName('dataTable')[0].getElementsByTagName('tbody')[0].getElementsByTagName('tr')[" + count.ToString() + "].getElementsByClassName('viewsCell')[0].innerHTML" });
                                if (views == null)
                                {
                                    views = string.Empty;
                                }

                                if (server == null)
                                {
                                    server = string.Empty;
                                }

                                linkDetail = linkDetail.Trim();
                                if (linkDetail == null)
                                {
                                    linkDetail = string.Empty;
                                }

                                linkDetail = linkDetail.Trim();
                            }
                            catch
                            {
                                finished = true;
                                server = string.Empty;
                            }

                            server = server.Trim();
                            

                            linkDetail = linkDetail.Trim();
                            
                            // Rows with empty server text are skipped. CheckServer drops unknown
                            // hosts and turns the rest into their domain.
                            if (server != string.Empty)
                            {
                                if (CheckServer(ref server))
                                {
                                    movieIDs.Add(id);
                                    movieServers.Add(server);
                                    ItemViewModel newItem = new ItemViewModel();
                                    newItem.LineOne = server.ToLower();
                                    newItem.LineTwo = "statistic: " + views + " views";
                                    newItem.MovieID = id;
                                    // LineThree holds a favicon lookup address built from the host
                                    // domain.
                                    newItem.LineThree = "http://www.google.com/s2/favicons?domain=" + server;
                                    // ID is the item's index in ServerItems, matching its index in
                                    // movieIDs and movieServers.
                                    newItem.ID = App.ViewModel.ServerItems.Count;
                                    // Rows alternate colour: positions 0, 2, 4 are Gray and
                                    // positions 1, 3 are DarkGray.
                                    if (App.ViewModel.ServerItems.Count % 2 == 0)
                                    {
                                        newItem.BackgroundColor = "Gray";
                                    }
                                    else
                                    {
                                        newItem.BackgroundColor = "DarkGray";
                                    }
                                    App.ViewModel.ServerItems.Add(newItem);
                                }
                            }
                            
                        }
                    }
                    catch
                    {
                    }

                    count++;
                }

                // With no matching rows, scanning is re-enabled so the user can retry once the
                // page has fully loaded.
                if (App.ViewModel.ServerItems.Count > 0)
                {
                    listboxServers.Visibility = Visibility.Visible;
                }
                else
                {
                    MessageBox.Show("No video server found! Please wait for the page to load completely and try again", "Flash Cinema", MessageBoxButton.OK);
                    (ApplicationBar.Buttons[0] as ApplicationBarIconButton).IsEnabled = true;
                }
            }
            catch
            {
                MessageBox.Show("No video server found! Please wait for the page to load completely and try again", "Flash Cinema", MessageBoxButton.OK);
                (ApplicationBar.Buttons[0] as ApplicationBarIconButton).IsEnabled = true;
            }
        }

        private void menuBack_Click(object sender, EventArgs e)
        {
            try
            {
                NavigationService.GoBack();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Dims the touched row while the finger is down; ListServerItem_ManipulationCompleted
        /// restores it.
        /// </summary>
        private void ListServerItem_ManipulationStarted(object sender, ManipulationStartedEventArgs e)
        {
            try
            {
                (sender as Grid).Opacity = 0.9;
            }
            catch
            {
            }
        }

        private void ListServerItem_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            try
            {
                (sender as Grid).Opacity = 1;
                // A tap is a manipulation with zero translation. Any drag, even by one unit in X
                // or Y, does not open the item.
                Point diff = e.TotalManipulation.Translation;

                if ((diff.X == 0) & (e.TotalManipulation.Translation.Y == 0))
                {
                    // Tag must hold a boxed int, or the cast throws and the catch drops the tap.
                    // The value reaches the play page through the view model.
                    App.ViewModel.SelectedMovieID = (int)(sender as Grid).Tag;
                    NavigationService.Navigate(new Uri("/SolarMoviePlay.xaml", UriKind.RelativeOrAbsolute));
                }
            }
            catch
            {
            }

        }

    }

    
}
