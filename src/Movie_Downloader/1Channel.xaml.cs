/*
 * Hosts a web browser on a movie site and, when asked, reads the loaded watch page's title,
 * thumbnail and version links through injected script. It turns the links it recognises into
 * entries in the shared App.ViewModel.ServerItems and shows them in a list. The browser's
 * Navigating, Navigated and LoadCompleted events keep a private address stack, the loading
 * overlays and the scan button in step. The back key first closes the list, then walks that stack,
 * and only then leaves the page. Tapping a listed server stores its index in the view model and
 * opens the play page.
 */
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
    public partial class _1Channel : PhoneApplicationPage
    {
        /// <summary>
        /// Stack of visited addresses whose top is the page currently shown. An address is pushed
        /// unless it is already on top, so going back to the entry below does not push it again.
        /// </summary>
        private Stack<Uri> browserHistory = new Stack<Uri>();

        /// <summary>
        /// Full link of each accepted server, in the same order as movieServers and ServerItems;
        /// rebuilt on every scan.
        /// </summary>
        private List<String> movieIDs;
        /// <summary>
        /// Host name of each accepted server after CheckServer has turned it into its fixed domain
        /// form.
        /// </summary>
        private List<String> movieServers;

        /// <summary>
        /// Start address read on each new navigation to this page; when it is null the browser is
        /// left as it is.
        /// </summary>
        public static String initUrl = null;

        public _1Channel()
        {
            
                InitializeComponent();
                // Binding to the shared view model lets the list and title show what OnScanClick
                // writes there.
                this.DataContext = App.ViewModel;
         }

        // On a new navigation reset the browser history and open the start address
        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            try
            {
                // Only a fresh visit resets the page; coming back from the play page keeps the
                // history, the browser page and its scan state.
                if (e.NavigationMode == System.Windows.Navigation.NavigationMode.New)
                {
                    // The history has to be empty before the Navigating event of the start address
                    // pushes its first entry.
                    browserHistory = new Stack<Uri>();
                    browserHistory.Clear();
                    // The loading panel stays up until WebBrowser_LoadCompleted collapses it.
                    stackpanelLoading.Visibility = System.Windows.Visibility.Visible;
                    listboxServers.Visibility = System.Windows.Visibility.Collapsed;
                    if (initUrl != null)
                    {
                        // WebBrowser_Navigating pushes this address, so it becomes the bottom of
                        // the history.
                        WebBrowser.Navigate(new Uri(initUrl));
                    }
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
            try
            {
                // If the server list is shown, just hide it
                if (listboxServers.Visibility == System.Windows.Visibility.Visible)
                {
                    listboxServers.Visibility = System.Windows.Visibility.Collapsed;
                    (this.ApplicationBar.Buttons[0] as ApplicationBarIconButton).IsEnabled = true;
                    // Cancelling keeps the phone on this page; the back press is used up by
                    // closing the list.
                    e.Cancel = true;
                }
                else
                {
                    // If we have previous pages to navigate
                    if (browserHistory.Count > 0)
                    {
                        try
                        {
                            // Loading of the current page is stopped before going back, and a
                            // script error here does not stop the step back.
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
                            // The address is already on top, so WebBrowser_Navigating does
                            // not push it again.
                            WebBrowser.Navigate(browserHistory.Peek());
                            // Example: with history [A, B], B is popped and A is loaded, and the
                            // press is cancelled. With only [A], the pop leaves the stack empty,
                            // nothing is cancelled, and the page closes.
                            e.Cancel = true;
                        }
                    }
                }
                // The base handler runs after e.Cancel has been decided, so it sees the final
                // choice.
                base.OnBackKeyPress(e);
            }
            catch
            {
            }
        }

        private void WebBrowser_Navigating(object sender, Microsoft.Phone.Controls.NavigatingEventArgs e)
        {
            try
            {
                // Scanning only makes sense on a watch page, so the button is disabled for any
                // other address and WebBrowser_Navigated enables it again once a watch page
                // arrives.
                if (!(e.Uri.ToString().Contains("1channel.ch/watch")))
                {
                    (this.ApplicationBar.Buttons[0] as ApplicationBarIconButton).IsEnabled = false;
                }
                // Both overlays cover the browser until WebBrowser_LoadCompleted hides them.
                stackpanelLoading.Visibility = System.Windows.Visibility.Visible;
                stackpanelBackground.Visibility = System.Windows.Visibility.Visible;

                // If the page is not on top of the history yet, add it to history stack
                if (browserHistory.Count == 0 || browserHistory.Peek() != e.Uri)
                {
                     // Uri values compare whole, so revisiting an earlier address pushes it again
                     // above the later entries.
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
                // The check uses the same address fragment as WebBrowser_Navigating, so the button
                // is enabled exactly for the addresses that event disabled it for.
                if (e.Uri.ToString().Contains("1channel.ch/watch"))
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
                // This runs when loading ends, and the overlays that WebBrowser_Navigating showed
                // are hidden.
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
        /// Lowercases the name, then checks it against the listed fragments in order. The first
        /// fragment it contains wins, and the name is replaced by that fragment's fixed domain. Any
        /// other name gives false and is left lowercased. A null name throws inside and gives
        /// false.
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
        /// Collects the servers of the current page. The scan button stays disabled while the list
        /// is shown and is enabled again when nothing is found or the list is closed.
        /// </summary>
        private void OnScanClick(object sender, EventArgs e)
        {
            try
            {
                (this.ApplicationBar.Buttons[0] as ApplicationBarIconButton).IsEnabled = false;
                // Clearing first makes a second scan replace the list instead of adding to it.
                App.ViewModel.ServerItems.Clear();

                movieIDs = new List<String>();
                movieIDs.Clear();
                movieServers = new List<String>();
                movieServers.Clear();

                // i is the index into the page's version link and view count elements, which are
                // assumed to run in parallel.
                int i = 0;
                bool bad = false;
                String link = String.Empty;
                String views = String.Empty;

                // Get movie title
                // Without a title the page gets "Unknown title"; a title read is kept when only
                // the thumbnail lookup throws, and the thumbnail is then null.
                App.ViewModel.MovieTitle = "Unknown title";
                App.ViewModel.MovieThumb = null;
                try
                {
                    // A missing element makes the script fail, which throws here and leaves the
                    // fallback values in place.
                    App.ViewModel.MovieTitle = (String)WebBrowser.InvokeScript("eval", new string[] { "document.getElementsByClassName('index_container')[0].getElementsByClassName('titles')[0].getElementsByTagName('a')[0].innerHTML" });
                    App.ViewModel.MovieTitle = App.ViewModel.MovieTitle.Trim();
                    App.ViewModel.MovieThumb = (String)WebBrowser.InvokeScript("eval", new string[] { "document.getElementsByClassName('movie_thumb')[0].getElementsByTagName('img')[0].src" });
                    App.ViewModel.MovieThumb = App.ViewModel.MovieThumb.Trim();
                }
                catch
                {
                }

                // Walks the version links by index until a script call throws past the last one.
                // If the views lookup throws, the loop also ends, even when the link existed; that
                // link is listed with "0 views".
                while (!bad)
                {
                    // Reset each pass so a failed lookup cannot reuse the previous link or view
                    // count.
                    link = String.Empty;
                    views = "0 views";

                    // Get movie ID and server
                    try
                    {
                        link = (String)WebBrowser.InvokeScript("eval", new string[]
                        {
                            "document.getElementsByClassName('movie_version_link')[" + i.ToString() + "].getElementsByTagName('a')[0].href"
                        });
                        // An empty string lets the Contains checks below run without a null test.
                        if(link == null) link = String.Empty;

                        views = (String)WebBrowser.InvokeScript("eval", new string[]
                        {
                            "document.getElementsByClassName('version_veiws')[" + i.ToString() + "].innerHTML"
                        });

                        if (views == null)
                        {
                            views = "0 views";
                        }
                        views = views.Trim();
                    }
                    catch
                    {
                        bad = true;
                    }

                    try
                    {

                        // Only links that carry both the domain and url query values are used; any
                        // other link is skipped.
                        if (link.Contains("&url=") && link.Contains("&domain="))
                        {
                            // Each value runs from just after its key to the next '&'. Example:
                            // with "&domain=" at 10 and the next '&' at 30, the value is the 12
                            // characters from 18 to 29. A value with no '&' after it gives -1, so
                            // Substring throws and the link is skipped.
                            int domainPos = link.IndexOf("&domain=");
                            int domainEnd = link.IndexOf("&", domainPos + 1);

                            int urlPos = link.IndexOf("&url=");
                            int urlEnd = link.IndexOf("&", urlPos + 1);


                            String domain = link.Substring(domainPos + 8, domainEnd - domainPos - 8);
                            String url = link.Substring(urlPos + 5, urlEnd - urlPos - 5);

                            // Both values are Base64 text. Invalid Base64 throws FormatException,
                            // and the outer catch skips that link.
                            byte[] bb = Convert.FromBase64String(domain);
                            domain = System.Text.Encoding.UTF8.GetString(bb, 0, bb.Length);

                            bb = Convert.FromBase64String(url);
                            url = System.Text.Encoding.UTF8.GetString(bb, 0, bb.Length);

                            // If we found server add it to items
                            if (domain != String.Empty && CheckServer(ref domain))
                            {
                                movieIDs.Add(link);
                                movieServers.Add(domain);

                                ItemViewModel item = new ItemViewModel();
                                item.LineOne = domain.ToLower();
                                item.LineTwo = "statistic: " + views;
                                // The decoded url is what the item carries as its movie ID, not
                                // the raw link.
                                item.MovieID = url;
                                // A favicon address built from the domain CheckServer normalised
                                // becomes the item's icon.
                                item.LineThree = "http://www.google.com/s2/favicons?domain=" + domain;
                                // ID is the item's position in ServerItems, so the first item gets
                                // 0, the second 1.
                                item.ID = App.ViewModel.ServerItems.Count;
                                // Rows alternate colour by position: the item added at count 0 is
                                // Gray, at 1 DarkGray, at 2 Gray again.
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

                    // i counts every link, including skipped ones, to stay aligned with the
                    // page's element index.
                    i++;
                }

                // The list is shown only when at least one server was accepted, and the scan
                // button stays disabled while it is visible.
                if (App.ViewModel.ServerItems.Count > 0)
                {
                    listboxServers.Visibility = System.Windows.Visibility.Visible;
                }
                else
                {
                    // With nothing found the button is enabled again so the user can retry after
                    // the page finishes loading.
                    MessageBox.Show("No video server found! Please wait for the page to load completely and try again", "Flash Cinema", MessageBoxButton.OK);
                    (this.ApplicationBar.Buttons[0] as ApplicationBarIconButton).IsEnabled = true;
                }
            }
            catch
            {
                // Any failure outside the inner catches, such as a missing application bar button,
                // ends up with the same message.
                MessageBox.Show("No video server found! Please wait for the page to load completely and try again", "Flash Cinema", MessageBoxButton.OK);
                (this.ApplicationBar.Buttons[0] as ApplicationBarIconButton).IsEnabled = true;
            }
        }

        private void menuBack_Click(object sender, EventArgs e)
        {
            try
            {
                // GoBack throws when there is no earlier page, and that error is ignored.
                this.NavigationService.GoBack();
            }
            catch
            {
            }
        }

        /// <summary>
        /// The lowered opacity marks the pressed row until ManipulationCompleted restores it.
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
                // Only a touch that did not move counts as a tap, so scrolling the list does not
                // open a server.
                var posit = e.TotalManipulation.Translation;
                if (posit.X == 0 && e.TotalManipulation.Translation.Y == 0)
                {
                    // The row's Tag is read as an int and stored as the selected index before the
                    // play page is opened.
                    App.ViewModel.SelectedMovieID = (int)(sender as Grid).Tag;
                    this.NavigationService.Navigate(new Uri("/1ChannelMoviePlay.xaml", UriKind.Relative));
                }
            }
            catch
            {
            }
        }
    }
}
