/*
 * Runs the app's start page. On a new navigation it fetches a remote page once, while the first
 * featured slot is still empty, and scrapes up to six featured entries into the shared view model.
 * It also starts a scan of background downloads. On load it loads view model data once and offers
 * to stop playing music, ending the app if the user cancels. Touch handlers dim the pressed
 * element and, on a release without movement, open a page chosen by the element's Tag. Every
 * handler swallows all exceptions.
 */
using System;
using System.IO.IsolatedStorage;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using Microsoft.Xna.Framework.Media;
using Microsoft.Phone.Shell;
using Microsoft.Phone.Tasks;
using Movie_Downloader;

namespace Movie_Downloader
{     
    public partial class MainPage : PhoneApplicationPage
    {
        // Constructor
        public MainPage()
        {
            try
            {
                InitializeComponent();

                // XAML bindings read the shared App.ViewModel through this DataContext.
                DataContext = App.ViewModel;
                this.Loaded += new RoutedEventHandler(MainPage_Loaded);
            }
            catch { }
        }

        protected override void OnBackKeyPress(System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                base.OnBackKeyPress(e);
            }
            catch { }
        }

        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            try
            {
                // Only a fresh navigation starts the fetch and the download scan. Returning here
                // by the back key does not.
                if (e.NavigationMode == System.Windows.Navigation.NavigationMode.New)
                {
                    // An empty Featured1 means no featured data is stored yet. Once
                    // GetAsyncCompleted fills slot one, later new navigations skip the request.
                    if (App.ViewModel.Featured1 == String.Empty)
                    {
                        // GetAsyncCompleted collapses this indicator again.
                        progressLoading.Visibility = Visibility.Visible;
                        AsyncHttp.SendGetRequest("http://www.1channel.ch/", GetAsyncCompleted);
                    }

                    Downloader.ScanBackgroundDownloads();
                }
                base.OnNavigatedTo(e);
            }
            catch { }
        }

        // Load data for the ViewModel Items
        void MainPage_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // LoadData runs only while IsDataLoaded is false, so a repeat Loaded event does
                // not reload.
                if (App.ViewModel.IsDataLoaded == false)
                {
                    App.ViewModel.LoadData();
                }

                // If music is already playing, Cancel leaves the app with the music playing and OK
                // stops the music. This is the first page, so there is no page to go back to.
                if (Microsoft.Xna.Framework.Media.MediaPlayer.State == Microsoft.Xna.Framework.Media.MediaState.Playing)
                {
                    if (MessageBox.Show("This app will stop the current music. Would you like to continue?", "Flash Cinema", 
                        MessageBoxButton.OKCancel) == MessageBoxResult.Cancel)
                    {
                        Application.Current.Terminate();
                    }
                    else
                    {
                        Microsoft.Xna.Framework.Media.MediaPlayer.Stop();
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Receives the response bytes, or null. All parsing and every change to the view model and
        /// the indicator happen inside a dispatcher call, so they run on the UI thread.
        /// </summary>
        void GetAsyncCompleted(byte[] data)
        {
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    if (data != null)
                    {
                        string html = System.Text.Encoding.UTF8.GetString(data, 0, data.Length);
                        // Each found item is cut from its opening div to the next closing div. The
                        // href and img src values are then pulled from that text.
                        int indMovieItem = html.IndexOf("<div class=\"featured_movie_item\">");
                        while (indMovieItem >= 0)
                        {
                            // An item with no closing div after it is skipped, but the search
                            // still moves on.
                            int indEndMovieItem = html.IndexOf("</div>", indMovieItem);
                            if (indEndMovieItem >= 0)
                            {
                                string detailLine = html.Substring(indMovieItem, indEndMovieItem - indMovieItem);
                                // 8 is the length of `a href="`. For `a href="/watch-1"`, hrefPos is
                                // 0 and hrefEnd is 16, so Substring(8, 8) gives "/watch-1".
                                int hrefPos = detailLine.IndexOf("a href=\"");
                                int hrefEnd = -1;
                                if (hrefPos >= 0)
                                    hrefEnd = detailLine.IndexOf("\"", hrefPos + 8);
                                string href = null;
                                // If either marker or its closing quote is missing, href stays
                                // null and null is stored.
                                if (hrefPos >= 0 && hrefEnd >= 0)
                                    href = detailLine.Substring(hrefPos + 8, hrefEnd - hrefPos - 8);
                                // 9 is the length of `img src="`. For `img src="a.jpg"` at
                                // position 0, imgEnd is 14, and Substring(9, 5) gives "a.jpg".
                                int imgPos = detailLine.IndexOf("img src=\"");
                                int imgEnd = -1;
                                if (imgPos >= 0)
                                    imgEnd = detailLine.IndexOf("\"", imgPos + 9);
                                string img = null;
                                if (imgPos >= 0 && imgEnd >= 0)
                                    img = detailLine.Substring(imgPos + 9, imgEnd - imgPos - 9);

                                // Slots fill in order, and the first empty one takes the item. A
                                // null value is not String.Empty, so an item without an image
                                // still uses up its slot.
                                if (App.ViewModel.Featured1 == String.Empty)
                                {
                                    App.ViewModel.FeaturedLink1 = href;
                                    App.ViewModel.Featured1 = img;
                                }
                                else if (App.ViewModel.Featured2 == String.Empty)
                                {
                                    App.ViewModel.FeaturedLink2 = href;
                                    App.ViewModel.Featured2 = img;
                                }
                                else if (App.ViewModel.Featured3 == String.Empty)
                                {
                                    App.ViewModel.FeaturedLink3 = href;
                                    App.ViewModel.Featured3 = img;
                                }
                                else if (App.ViewModel.Featured4 == String.Empty)
                                {
                                    App.ViewModel.FeaturedLink4 = href;
                                    App.ViewModel.Featured4 = img;
                                }
                                else if (App.ViewModel.Featured5 == String.Empty)
                                {
                                    App.ViewModel.FeaturedLink5 = href;
                                    App.ViewModel.Featured5 = img;
                                }
                                else if (App.ViewModel.Featured6 == String.Empty)
                                {
                                    App.ViewModel.FeaturedLink6 = href;
                                    App.ViewModel.Featured6 = img;

                                    // The scan stops once the sixth slot is filled.
                                    break;
                                }
                            }

                            // Searching from one past the current start finds the next item's
                            // opening div.
                            indMovieItem = html.IndexOf("<div class=\"featured_movie_item\">", indMovieItem + 1);
                        }
                    }

                    // The indicator is collapsed however many slots were filled, also when no
                    // data came.
                    progressLoading.Visibility = Visibility.Collapsed;
                }
                catch { }
            });
        }

        /// <summary>
        /// Half opacity shows the press. The matching completed handler sets it back to 1.
        /// </summary>
        private void WebSitePanel_ManipulationStarted(object sender, ManipulationStartedEventArgs e)
        {
            try
            {
                (sender as StackPanel).Opacity = 0.5;
            }
            catch { }
        }

        private void WebSitePanel_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            try
            {
                (sender as StackPanel).Opacity = 1;
                // Zero total translation counts as a tap. Any drag only restores opacity and does
                // not navigate.
                if (e.TotalManipulation.Translation.X == 0 && e.TotalManipulation.Translation.Y == 0)
                {
                    // Tag must hold a boxed int. A null or non-int Tag throws, and the catch
                    // swallows it. Values outside 0 to 5 match no case and do nothing.
                    int websiteInd = (int)((sender as StackPanel).Tag);
                    switch (websiteInd)
                    {
                        case 0:
                            NavigationService.Navigate(new Uri("/SolarMovie.xaml", UriKind.Relative));
                            break;
                        case 1:
                            NavigationService.Navigate(new Uri("/Movie25.xaml", UriKind.Relative));
                            break;
                        case 2:
                            // Clearing the static initUrl stops a link left by a featured-item tap
                            // from carrying into this navigation.
                            _1Channel.initUrl = null;
                            NavigationService.Navigate(new Uri("/1Channel.xaml", UriKind.Relative));
                            break;
                        case 3:
                            NavigationService.Navigate(new Uri("/Tubeplus.xaml", UriKind.Relative));
                            break;
                        case 4:
                            NavigationService.Navigate(new Uri("/Movie2k.xaml", UriKind.Relative));
                            break;
                        case 5:
                            NavigationService.Navigate(new Uri("/ProjectFreeTV.xaml", UriKind.Relative));
                            break;
                    }
                }
            }
            catch { }
        }

        private void StackPanel_ManipulationStarted(object sender, ManipulationStartedEventArgs e)
        {
            try
            {
                (sender as StackPanel).Opacity = 0.5;
            }
            catch { }
        }

        private void StackPanel_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            try
            {
                (sender as StackPanel).Opacity = 1;
                // X equals Y and Y equals zero means both are zero, the same tap test the other
                // handlers use.
                if (e.TotalManipulation.Translation.X == e.TotalManipulation.Translation.Y && 
                    e.TotalManipulation.Translation.Y == 0)
                {
                    // Tag 0, 1 and 3 open pages, 2 opens the store review task, and any other
                    // value does nothing.
                    if ((int)((sender as StackPanel).Tag) == 0)
                    {
                        NavigationService.Navigate(new Uri("/DownloadPage.xaml", UriKind.Relative));
                    }
                    else if ((int)((sender as StackPanel).Tag) == 1)
                    {
                        NavigationService.Navigate(new Uri("/HistoryPage.xaml", UriKind.Relative));
                    }
                    else if ((int)((sender as StackPanel).Tag) == 2)
                    {
                        MarketplaceReviewTask reviewTask = new MarketplaceReviewTask();
                        
                        reviewTask.Show();
                    }
                    else if ((int)((sender as StackPanel).Tag) == 3)
                    {
                        NavigationService.Navigate(new Uri("/Help.xaml", UriKind.Relative));
                    }
                }
            }
            catch { }
        }

        private void Grid_ManipulationStarted(object sender, ManipulationStartedEventArgs e)
        {
            try
            {
                (sender as Grid).Opacity = 0.5;
            }
            catch { }
        }

        private void Grid_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            try
            {
                (sender as Grid).Opacity = 1;
                if (e.TotalManipulation.Translation.X == 0 && e.TotalManipulation.Translation.Y == 0)
                {
                    // The Tag string is appended to a fixed site root and handed over through a
                    // static field, since the navigation URI carries no query. A Tag of "/watch-1"
                    // gives the root plus "/watch-1", and a null Tag leaves only the root.
                    _1Channel.initUrl = "http://www.1channel.ch" + (string)((sender as Grid).Tag);
                    NavigationService.Navigate(new Uri("/1Channel.xaml", UriKind.Relative));
                }
            }
            catch { }
        }        
    }
}
