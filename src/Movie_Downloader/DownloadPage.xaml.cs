/*
 * A phone page that shows the shared view model's downloaded and downloading movies and reacts to
 * taps on them. Each time the page is shown, isolated storage is rescanned so the downloaded list
 * matches the files on disk. A tap with no movement on a movie opens the local player page for
 * that movie's id. The cancel rectangle removes the matching background transfer and its entry in
 * the downloading list. The delete rectangle removes the movie's .inf file and its transfer file,
 * then rescans. Most handlers wrap their work in empty catch blocks, so failures leave the page as
 * it was without any message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using System.IO.IsolatedStorage;
using Microsoft.Phone.BackgroundTransfer;

namespace Movie_Downloader
{
    public partial class DownloadPage : Microsoft.Phone.Controls.PhoneApplicationPage
    {

        public DownloadPage()
        {

            InitializeComponent();
            // Bindings in the page resolve against the app-wide view model, the same object whose
            // DownloadedItems and DownloadingItems lists Downloader fills.
            DataContext = App.ViewModel;
        }



        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            try
            {
                // DownloadedItems is rebuilt from isolated storage on every visit, so movies that
                // finished or were deleted since the last visit show correctly.
                Downloader.ScanDownloadedMovies();
                base.OnNavigatedTo(e);
            }
            catch { }
        }

        protected override void OnNavigatedFrom(System.Windows.Navigation.NavigationEventArgs e)
        {

            try
            {
  
                base.OnNavigatedFrom(e);
            }
            catch { }
        }




        private void StackPanel_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            try
            {
              
                Point translation = e.TotalManipulation.Translation;

                // Only a tap counts: the total translation must be zero on both axes. For example,
                // a pan with translation (12, 0) opens nothing.
                if (translation.X == 0)
                {
                    if (e.TotalManipulation.Translation.Y == 0)
                    {
                      
                        // The panel's Tag holds the movie id, which is handed over through the
                        // static WatchLocal.MovieID and assigned before navigation starts.
                        WatchLocal.MovieID = (string)(sender as StackPanel).Tag;
                        NavigationService.Navigate(new Uri("/WatchLocal.xaml", UriKind.Relative));

                    }

                }
            }
            catch { }
        }

        /// <summary>
        /// Dims the cancel rectangle to half opacity as press feedback; the completed handler sets
        /// it back to 1.
        /// </summary>
        private void imgCancel_ManipulationStarted(object sender, System.Windows.Input.ManipulationStartedEventArgs e)
        {
            try
            {
        
                (sender as Rectangle).Opacity = 0.5;
              
            }
            catch { }
        }

        private void imgCancel_ManipulationCompleted(object sender, System.Windows.Input.ManipulationCompletedEventArgs e)
        {
            (sender as Rectangle).Opacity = 1;
            try
            {
                // The cancel rectangle's Tag carries the background transfer's RequestId, the same
                // value ScanBackgroundDownloads stores in each item's LineOne.
                string requestId = (string)(sender as Rectangle).Tag;
           
                try
                {
                    foreach (var request in BackgroundTransferService.Requests)
                    {
                        // Only requests carrying the app's tag prefix are considered, the prefix
                        // AddBackgroundTransfer puts on every request; the loop stops after the
                        // first matching request is removed.
                        if (request.Tag.Contains("SOLBETO_MOVIE_"))
                        {
                            if (request.RequestId == requestId)
                            {
                                BackgroundTransferService.Remove(request);
                                break;
                            }
                        }
                    }
                }
                catch { }

                // The list entry is removed in its own try, so it still disappears even when
                // removing the transfer threw.
                try
                {
                    int i;
                    for (i = 0; i < App.ViewModel.DownloadingItems.Count; i++)
                    {
                        // For downloading items LineOne holds the request id, so this finds the
                        // entry for the transfer just cancelled.
                        if (App.ViewModel.DownloadingItems[i].LineOne == requestId)
                        {                                          
                            App.ViewModel.DownloadingItems.RemoveAt(i); break;
                        }
                    }
                }
                catch { }
            }
            catch { }

        }

        private void imgDelete_ManipulationStarted(object sender, System.Windows.Input.ManipulationStartedEventArgs e)
        {
            try
            {
                (sender as Rectangle).Opacity = 0.5;
                // Marking the event handled keeps it from bubbling on to parent elements.
                e.Handled = true;
            }
            catch { }
        }

        private void imgDelete_ManipulationCompleted(object sender, System.Windows.Input.ManipulationCompletedEventArgs e)
        {

            try
            {
                (sender as Rectangle).Opacity = 1;
                // Handling the completed event as well stops parent elements'
                // ManipulationCompleted handlers from also reacting to this tap.
                e.Handled = true;
                Point translation = e.TotalManipulation.Translation;

                if (translation.X == 0)
                {
                    if (e.TotalManipulation.Translation.Y == 0)
                    {
                        // Here the Tag is the movie id, the base name shared by the .inf file in
                        // the store root and the video file under shared/transfers.
                        string movieId = (sender as Rectangle).Tag as string;

                        using (IsolatedStorageFile isoFile = IsolatedStorageFile.GetUserStoreForApplication())
                        {
                            // The wildcard matches the movie file whatever its extension; for id
                            // "123" the pattern "shared/transfers/123.*" matches "123.mp4". The
                            // returned names carry no directory, which is why the folder is
                            // prepended again before deleting.
                            string[] mFiles = isoFile.GetFileNames("shared/transfers/" + movieId + ".*");

                            try
                            {
                                // Removing the .inf file alone is enough to drop the movie from
                                // the downloaded list, because ScanDownloadedMovies lists only ids
                                // that have an .inf file; its own try lets the video deletion
                                // still be attempted.
                                isoFile.DeleteFile(movieId + ".inf");
                            }
                            catch { }

                            if (mFiles != null)
                            {
                                // Only the first matching file is deleted.
                                if (mFiles.Length > 0)
                                {
                                    try
                                    {
                                        isoFile.DeleteFile("/shared/transfers/" + mFiles[0]);
                                        isoFile.Dispose();
                                    }
                                    catch { }
                                }
                            }
      
                        }
               
                    }
                }
           
                // The rescan runs after any press on the delete rectangle, including a drag that
                // deleted nothing.
                Downloader.ScanDownloadedMovies();  


            }       
            catch { }

        }


    }

}
