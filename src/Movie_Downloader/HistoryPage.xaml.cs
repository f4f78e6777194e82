/*
 * Shows the recently watched list from the shared view model and reopens a chosen entry on its
 * matching player page. Picking a row copies the entry's title and thumbnail into the view model,
 * and its server, id, type and saved position into static fields of one player page class, then
 * navigates to that page. The player page is chosen by which marker text the entry's PageName
 * contains, tested in a fixed order. Clearing the selection on every arrival lets the same row be
 * picked again.
 */
using System;
using System.IO.IsolatedStorage;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using System.Windows.Input;
using System.Windows.Resources;

namespace Movie_Downloader
{
    public partial class HistoryPage : PhoneApplicationPage
    {


        // Constructor
        public HistoryPage()
        {
            // Any exception from loading the XAML is swallowed; if InitializeComponent throws,
            // DataContext is never set and the page shows no data instead of crashing.
            try
            {
                InitializeComponent();
                
                // Set the data context of the page to the view model
                DataContext = App.ViewModel;

            }
            catch { }
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            // Resetting to -1 on each arrival, including coming back from a player, lets a tap on
            // the last opened row still raise SelectionChanged; the handler ignores -1, so this
            // reset does not navigate.
            listboxHistory.SelectedIndex = -1;
            base.OnNavigatedTo(e);
        }

        private void StackPanel_ManipulationStarted(object sender, ManipulationStartedEventArgs e)
        {
            // Dims the touched row to half opacity as press feedback; if the sender is not a
            // StackPanel the cast gives null and the exception is ignored.
            try { (sender as StackPanel).Opacity = 0.5; }
            catch { }
        }


        private void StackPanel_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            // Puts the row back to full opacity when the touch ends, undoing the dimming above.
            try { (sender as StackPanel).Opacity = 1.0; }
            catch { }
        }

        private void ListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // SelectedIndex is -1 whenever the selection is cleared, as OnNavigatedTo does, so
                // that change does nothing.
                if (listboxHistory.SelectedIndex >= 0)
                {
                    int index = listboxHistory.SelectedIndex;
                    // The list box index is used directly on RecentItems, so both must list
                    // entries in the same order; an out-of-range index falls into the empty catch.
                    App.ViewModel.MovieTitle = App.ViewModel.RecentItems[index].LineOne;
                    App.ViewModel.MovieThumb = App.ViewModel.RecentItems[index].LineTwo;
                    string id = App.ViewModel.RecentItems[index].MovieID;
                    string server = App.ViewModel.RecentItems[index].LineThree;
                    string pageName = App.ViewModel.RecentItems[index].PageName;
                    string movieType = App.ViewModel.RecentItems[index].MovieType;
                    // Value is handed on as lastPosition, the point where playback should resume.
                    long lastP = App.ViewModel.RecentItems[index].Value;

                    // Matching is by substring and the first matching branch wins, so a PageName
                    // holding two markers goes to the earlier branch; one holding none leaves the
                    // row selected and does nothing, and a null PageName throws into the empty
                    // catch.
                    if (pageName.Contains("1channel"))
                    {
                        // The entry reaches the player page through static fields, so each branch
                        // assigns them all before calling Navigate.
                        _1ChannelMoviePlay.server = server;
                        _1ChannelMoviePlay.id = id;
                        _1ChannelMoviePlay.movieType = movieType;
                        _1ChannelMoviePlay.lastPosition = lastP;
                        App.ViewModel.SelectedMovieID = -1;
                        NavigationService.Navigate(new Uri("/1ChannelMoviePlay.xaml", UriKind.Relative));
                    }

                    else if (pageName.Contains("movie25"))
                    {
                        Movie25Play.server = server;
                        Movie25Play.id = id;
                        Movie25Play.movieType = movieType;
                        Movie25Play.lastPosition = lastP;
                        App.ViewModel.SelectedMovieID = -1;
                        NavigationService.Navigate(new Uri("/Movie25Play.xaml", UriKind.Relative));
                    }
                    else if (pageName.Contains("movie2k"))
                    {
                        Movie2kPlay.server = server;
                        Movie2kPlay.id = id;
                        Movie2kPlay.movieType = movieType;
                        Movie2kPlay.lastPosition = lastP;
                        App.ViewModel.SelectedMovieID = -1;
                        NavigationService.Navigate(new Uri("/Movie2kPlay.xaml", UriKind.Relative));
                    }
                    else if (pageName.Contains("projectfree"))
                    {
                        ProjectFreeTVPlay.server = server;
                        ProjectFreeTVPlay.id = id;
                        ProjectFreeTVPlay.movieType = movieType;
                        ProjectFreeTVPlay.lastPosition = lastP;
                        App.ViewModel.SelectedMovieID = -1;
                        NavigationService.Navigate(new Uri("/ProjectFreeTVPlay.xaml", UriKind.Relative));
                    }
                    else if (pageName.Contains("solarmovie"))
                    {
                        SolarMoviePlay.server = server;
                        SolarMoviePlay.id = id;
                        SolarMoviePlay.movieType = movieType;
                        SolarMoviePlay.lastPosition = lastP;
                        App.ViewModel.SelectedMovieID = -1;
                        NavigationService.Navigate(new Uri("/SolarMoviePlay.xaml", UriKind.Relative));
                    }
                    else if (pageName.Contains("tubeplus"))
                    {
                        // Same handoff as the branches above, for the last marker tested.
                        TubeplusPlay.server = server;
                        TubeplusPlay.id = id;
                        TubeplusPlay.movieType = movieType;
                        TubeplusPlay.lastPosition = lastP;
                        App.ViewModel.SelectedMovieID = -1;
                        NavigationService.Navigate(new Uri("/TubeplusPlay.xaml", UriKind.Relative));
                    }
                }
            }
            catch { }
        }
       

    }
}
