/*
 * Plays a movie already saved in isolated storage, picked by the static MovieID. On arrival it
 * reads the title and thumbnail from MovieID.inf, finds the movie under shared/transfers and
 * either hands an MP4 stream straight to the MediaElement or starts the static
 * FlvMediaStreamSource with this page's callbacks. Playback progress reaches OnPlayingProgress
 * from a one-second timer for MP4 and from the FLV source's callback for FLV, and it feeds a
 * slider that doubles as the seek bar. IsSeeking and ProgressChanged tie the slider's drag
 * gestures together so updates do not fight a drag and a seek only runs when the value moved.
 * Teardown on leaving unhooks frame events, stops the timer and stops FLV streaming.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Navigation;
using System.IO;
using System.IO.IsolatedStorage;
using System.ComponentModel;
using System.Windows.Threading;

using Microsoft.Phone.Controls;

using MediaParsers;

namespace Movie_Downloader
{
    public partial class WatchLocal : PhoneApplicationPage
    {
        /// <summary>
        /// Set by every slider value change and cleared when a drag starts, so a release only seeks
        /// if the value moved during that drag.
        /// </summary>
        private bool ProgressChanged;
        /// <summary>
        /// True from the start of a slider drag until the seek ends; meanwhile PROGRESS_PLAYING
        /// updates are skipped and buffering percentages shown only for PREPARE_BUFFERING, so the
        /// thumb is not pulled away from the finger.
        /// </summary>
        private bool IsSeeking;
        /// <summary>
        /// Stays open while the MediaElement plays from it and is closed in OnNavigatedFrom.
        /// </summary>
        IsolatedStorageFileStream movieStream;
        /// <summary>
        /// Static so it can be set before navigating here; it is the base name of both the .inf
        /// file and the movie file.
        /// </summary>
        public static string MovieID = string.Empty;
        DispatcherTimer timer;
        
        /// <summary>
        /// Binding to the shared App.ViewModel lets the XAML show MovieTitle, MovieThumb and
        /// MediaStatus as this page updates them.
        /// </summary>
        public WatchLocal()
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
        /// <summary>
        /// Only MP4 is polled, because FLV progress arrives through the fnPlaying callback.
        /// Positions are truncated to whole seconds: at 75.8 s of 300.4 s this reports read 75 and
        /// total 300. A zero position is skipped so the slider is not reset before playback starts.
        /// </summary>
        void timer_Tick(object sender, EventArgs args)
        {
            try
            {
                if (App.ViewModel.MovieType.Contains("mp4"))
                {
                    TimeSpan position = MediaPlayer.Position;
                    if (position.TotalMilliseconds > 0)
                    {
                        OnPlayingProgress(MEDIAMODE.PROGRESS_PLAYING, (long)MediaPlayer.Position.TotalSeconds, (long)MediaPlayer.NaturalDuration.TimeSpan.TotalSeconds);
                    }
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// When the lock screen or another overlay covers the page, playing or buffering media is
        /// paused and the Play button shown, so the user resumes by hand.
        /// </summary>
        private void OnObscured(object sender, ObscuredEventArgs e)
        {
            if (MediaPlayer.CurrentState == System.Windows.Media.MediaElementState.Playing || MediaPlayer.CurrentState == System.Windows.Media.MediaElementState.Buffering)
            {
                BufferGrid.Visibility = Visibility.Visible;
                PausePlayGrid.Visibility = Visibility.Visible;
                PlayButton.Visibility = System.Windows.Visibility.Visible;
                PauseButton.Visibility = System.Windows.Visibility.Collapsed;

                MediaPlayer.Pause();
            }
        }
        /// <summary>
        /// Playback is not resumed here; paused media only gets its overlay and Play button shown
        /// again.
        /// </summary>
        private void Unobscured(object sender, EventArgs e)
        {
            if (MediaPlayer.CurrentState == System.Windows.Media.MediaElementState.Paused)
            {
                BufferGrid.Visibility = Visibility.Visible;
                PausePlayGrid.Visibility = Visibility.Visible;
                PlayButton.Visibility = System.Windows.Visibility.Visible;
                PauseButton.Visibility = System.Windows.Visibility.Collapsed;
            }
        }
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            try
            {
                // These handlers are removed in both OnNavigatedFrom and OnBackKeyPress.
                PhoneApplicationFrame rootFrame = (Application.Current as App).RootFrame;
                rootFrame.Obscured += new EventHandler<ObscuredEventArgs>(OnObscured);
                rootFrame.Unobscured += new EventHandler(Unobscured);

                // The media element buffers ten seconds of media before playing.
                MediaPlayer.BufferingTime = new TimeSpan(0, 0, 10);

                timer = new DispatcherTimer();
                timer.Interval = new TimeSpan(0, 0, 0, 1);
                timer.Tick += new EventHandler(timer_Tick);
                timer.Start();

                // FlvMediaStreamSource is used through static members, so any earlier session is
                // stopped before this page's callbacks replace the old ones.
                FlvMediaStreamSource.StopStreaming();
                FlvMediaStreamSource.StopPlaying();

                FlvMediaStreamSource.fnBuffering = new CallbackBuffering(OnBuffering);
                FlvMediaStreamSource.fnError = new CallbackError(OnStreamingError);
                FlvMediaStreamSource.fnPlaying = new CallbackPlaying(OnPlayingProgress);

                using (IsolatedStorageFile storage = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    // The wildcard matches the movie whatever its extension; only the first match
                    // is used.
                    string[] movies = storage.GetFileNames("shared/transfers/" + MovieID + ".*");

                    // The .inf file holds the title on its first line and the thumbnail on its
                    // second.
                    IsolatedStorageFileStream inf = storage.FileExists(MovieID + ".inf") ? storage.OpenFile(MovieID + ".inf", FileMode.Open) : null;

                    // Both the movie and a non-empty .inf file are required; otherwise the user is
                    // told the movie is damaged and sent back.
                    if (movies != null && movies.Length > 0 && inf != null && inf.Length > 0)
                    {
                        StreamReader sr = new StreamReader(inf);

                        App.ViewModel.MovieTitle = sr.ReadLine();
                        App.ViewModel.MovieThumb = sr.ReadLine();

                        sr.Close();

                        inf.Close();
                        
                        string moviePath = "/shared/transfers/" + movies[0];

                        // The extension picks the player, and the ".mp4" or ".flv" stored in
                        // MovieType is what the timer, state handler and slider later test with
                        // Contains.
                        if (moviePath.Contains(".mp4"))
                        {
                            App.ViewModel.MovieType = ".mp4";

                            movieStream = storage.OpenFile(moviePath, FileMode.Open);

                            MediaPlayer.SetSource(movieStream);

                            MediaPlayer.Play();
                        }
                        else
                        {
                            App.ViewModel.MovieType = ".flv";

                            FlvMediaStreamSource.fnError = new CallbackError(OnStreamingError);
                            FlvMediaStreamSource.fnPlaying = new CallbackPlaying(OnPlayingProgress);

                            // The FLV source is handed the MediaElement and path and reports back
                            // through fnBuffering, fnError and fnPlaying.
                            FlvMediaStreamSource.StartPlaying(MediaPlayer, moviePath);
                        }

                        storage.Dispose();
                    }
                    else
                    {
                        if (inf != null)
                            inf.Close();

                        storage.Dispose();

                        MessageBox.Show("Movie file damaged", "Flash Cinema", MessageBoxButton.OK);

                        NavigationService.GoBack();
                    }
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Removing a newly built delegate works because delegates compare equal when they share
        /// target and method.
        /// </summary>
        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            try
            {
                PhoneApplicationFrame rootFrame = (Application.Current as App).RootFrame;
                rootFrame.Obscured -= new EventHandler<ObscuredEventArgs>(OnObscured);
                rootFrame.Unobscured -= new EventHandler(Unobscured);

                timer.Stop();

                FlvMediaStreamSource.StopStreaming();

                // Closed here so that the MP4 can be opened again on the next visit.
                if (movieStream != null)
                    movieStream.Close();

                base.OnNavigatedFrom(e);
            }
            catch
            {
            }
        }
        /// <summary>
        /// Does the same teardown as OnNavigatedFrom except closing the movie stream, which is left
        /// to OnNavigatedFrom.
        /// </summary>
        protected override void OnBackKeyPress(CancelEventArgs e)
        {
            try
            {
                PhoneApplicationFrame rootFrame = (Application.Current as App).RootFrame;
                rootFrame.Obscured -= new EventHandler<ObscuredEventArgs>(OnObscured);
                rootFrame.Unobscured -= new EventHandler(Unobscured);
                
                timer.Stop();

                FlvMediaStreamSource.StopStreaming();

                base.OnBackKeyPress(e);
            }
            catch
            {
            }
  
        }
        /// <summary>
        /// Work is queued on the UI dispatcher because the FLV source may call from a thread other
        /// than the UI thread. PROGRESS_PLAYING updates the slider only outside a drag, while
        /// START_PLAYING always updates it and ends the seek. Any other mode is ignored.
        /// </summary>
        public void OnPlayingProgress(MEDIAMODE mode, Int64 read, Int64 total)
        {
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    if (mode == MEDIAMODE.PROGRESS_PLAYING && !IsSeeking)
                    {
                        PlayingProgress.Value = read;
                        PlayingProgress.Maximum = total;

                        // Re-enables the slider, which an FLV seek disables.
                        PlayingProgress.IsHitTestVisible = true;

                        App.ViewModel.MediaStatus = "Playing";

                    }
                    else if (mode == MEDIAMODE.KEYFRAME_SEARCHING)
                    {
                        App.ViewModel.MediaStatus = "Searching key frames";
                    }
                    else if (mode == MEDIAMODE.START_SEEKING)
                    {
                        App.ViewModel.MediaStatus = "Seeking";
                    }
                    else if (mode == MEDIAMODE.START_PLAYING)
                    {
                        PlayingProgress.Value = read;
                        PlayingProgress.Maximum = total;

                        PlayingProgress.IsHitTestVisible = true;

                        App.ViewModel.MediaStatus = "Playing";

                        // START_PLAYING is what marks an FLV seek as finished and lets regular
                        // progress updates resume.
                        IsSeeking = false;
                    }
                }
                catch
                {
                }
            });
        }
        /// <summary>
        /// The percentage uses integer math, multiplying before dividing: 3,500,000 of 10,000,000
        /// gives 35. A total of zero throws inside the queued lambda, where it is caught and the
        /// status left unchanged.
        /// </summary>
        public void OnBuffering(BUFFERINGMODE mode, Int64 downloaded, Int64 total)
        {
            try
            {
                if (mode == BUFFERINGMODE.PREPARE_BUFFERING || !IsSeeking)
                {
                    Deployment.Current.Dispatcher.BeginInvoke(() =>
                    {
                        try
                        {
                            App.ViewModel.MediaStatus = "Buffering " + (100 * downloaded / total).ToString() + "(%)";
                        }
                        catch
                        {
                        }
                    });
                }
            }
            catch
            {
            }
        }
        private void MediaPlayer_CurrentStateChanged(object sender, RoutedEventArgs e)
        {
            try
            {
                if (MediaPlayer.CurrentState == System.Windows.Media.MediaElementState.Playing)
                {
                    if (App.ViewModel.MovieType.Contains("mp4"))
                    {
                        // For MP4 the slider range is set in seconds once the duration is known;
                        // the timer then moves Value in whole seconds within it.
                        PlayingProgress.Maximum = MediaPlayer.NaturalDuration.TimeSpan.TotalSeconds;
                    }
                }
                else if (MediaPlayer.CurrentState == System.Windows.Media.MediaElementState.Buffering)
                {
                    App.ViewModel.MediaStatus = "Buffering";
                }
            }

            catch
            {
            }
        }
        /// <summary>
        /// SEEKING_ERR ends the seek and re-enables the slider so the user can try again;
        /// NOVIDEO_ERR and CODEC_ERR end playback by going back. Other errors are ignored.
        /// </summary>
        private void OnStreamingError(MEDIAERR error)
        {
            Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    try
                    {
                        if (error == MEDIAERR.SEEKING_ERR)
                        {
                            IsSeeking = false;

                            PlayingProgress.IsHitTestVisible = true;

                            App.ViewModel.MediaStatus = "Seeking failed";
                        }
                        else if (error == MEDIAERR.NOVIDEO_ERR)
                        {
                            MessageBox.Show("No video found.", "Flash Cinema", MessageBoxButton.OK);

                            NavigationService.GoBack();
                        }
                        else if (error == MEDIAERR.CODEC_ERR)
                        {
                            MessageBox.Show("The media codec is not supported.", "Flash Cinema", MessageBoxButton.OK);

                            NavigationService.GoBack();
                        }
                    }
                    catch
                    {
                    }
                });
        }
        /// <summary>
        /// Dims the tapped panel as press feedback; a sender that is not a StackPanel throws and
        /// the exception is caught.
        /// </summary>
        private void Play_ManipulationStarted(object sender, ManipulationStartedEventArgs e)
        {
            try
            {
                (sender as StackPanel).Opacity = 0.5;
            }
            catch
            {
            }
        }
        private void Play_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            try
            {
                (sender as StackPanel).Opacity = 1;

                // Zero total translation means a tap rather than a drag; marking it handled keeps
                // the page-level handler from toggling the overlay as well.
                if (e.TotalManipulation.Translation.X == 0 && e.TotalManipulation.Translation.Y == 0)
                {
                    e.Handled = true;
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// A tap anywhere else toggles the overlay; when showing it, Pause appears for playing or
        /// buffering media and Play for any other state.
        /// </summary>
        private void LayoutRoot_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            try
            {
                if (e.TotalManipulation.Translation.X == 0 && e.TotalManipulation.Translation.Y == 0)
                {
                    if (BufferGrid.Visibility == Visibility.Visible)
                    {
                        BufferGrid.Visibility = Visibility.Collapsed;
                        PausePlayGrid.Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        BufferGrid.Visibility = Visibility.Visible;
                        PausePlayGrid.Visibility = Visibility.Visible;

                        switch (MediaPlayer.CurrentState)
                        {
                            case System.Windows.Media.MediaElementState.Playing:
                            case System.Windows.Media.MediaElementState.Buffering:

                                PauseButton.Visibility = System.Windows.Visibility.Visible;
                                PlayButton.Visibility = System.Windows.Visibility.Collapsed;

                                break;

                            default:

                                PauseButton.Visibility = System.Windows.Visibility.Collapsed;
                                PlayButton.Visibility = System.Windows.Visibility.Visible;

                                break;
                        }
                    }
                }
            }
            catch
            {
            }
        }
        private void PlayingProgress_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            try
            {
                // FLV seeks go through the stream source, which disables the slider and leaves
                // IsSeeking set until START_PLAYING or SEEKING_ERR arrives. MP4 seeks set the
                // position directly and end the seek at once.
                if (ProgressChanged)
                {
                    // Flv Video
                    if (App.ViewModel.MovieType.Contains("flv"))
                    {
                        PlayingProgress.IsHitTestVisible = false;

                        FlvMediaStreamSource.StartSeeking((Int64)PlayingProgress.Value, null);
                    }
                    else
                    {
                        App.ViewModel.MediaStatus = "Playing";

                        IsSeeking = false;

                        // The value is truncated to whole seconds, so 125.7 becomes 125 s, or
                        // 2:05.
                        MediaPlayer.Position = new TimeSpan(0, 0, (int)PlayingProgress.Value);
                    }
                }
                else
                {
                    IsSeeking = false;
                }

                // Handled so releasing the slider does not also toggle the overlay.
                e.Handled = true;
            }
            catch
            {
            }
        }
        private void PlayingProgress_ManipulationStarted(object sender, ManipulationStartedEventArgs e)
        {
            try
            {
                IsSeeking = true;

                ProgressChanged = false;
            }
            catch
            {
            }
        }
        /// <summary>
        /// Code-driven value changes also land here and set ProgressChanged, which is why each drag
        /// start clears it first.
        /// </summary>
        private void PlayingProgress_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            try
            {
                if (IsSeeking)
                {
                    App.ViewModel.MediaStatus = "Seeking";
                }

                ProgressChanged = true;
            }
            catch
            {
            }
        }
        private void PlayButton_ManipulationStarted(object sender, ManipulationStartedEventArgs e)
        {
            try
            {
                (sender as Image).Opacity = 0.5;
            }
            catch
            {
            }
        }
        /// <summary>
        /// Only a tap starts playback; the button swap keeps Play and Pause mutually exclusive.
        /// </summary>
        private void PlayButton_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            try
            {
                (sender as Image).Opacity = 1;

                if (e.TotalManipulation.Translation.X == 0 && e.TotalManipulation.Translation.Y == 0)
                {
                    PlayButton.Visibility = System.Windows.Visibility.Collapsed;
                    PauseButton.Visibility = System.Windows.Visibility.Visible;

                    MediaPlayer.Play();
                }

                e.Handled = true;
            }
            catch
            {
            }
        }
        private void PauseButton_ManipulationStarted(object sender, ManipulationStartedEventArgs e)
        {
            try
            {
                (sender as Image).Opacity = 0.5;
            }
            catch
            {
            }
        }
        /// <summary>
        /// Only a tap pauses; the event is handled either way so the overlay stays as it is.
        /// </summary>
        private void PauseButton_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            try
            {
                (sender as Image).Opacity = 1;

                if (e.TotalManipulation.Translation.X == 0 && e.TotalManipulation.Translation.Y == 0)
                {
                    PlayButton.Visibility = System.Windows.Visibility.Visible;
                    PauseButton.Visibility = System.Windows.Visibility.Collapsed;

                    MediaPlayer.Pause();
                }

                e.Handled = true;
            }
            catch
            {
            }
        }
        private void smallscreenBtn_ManipulationStarted(object sender, ManipulationStartedEventArgs e)
        {
            (sender as Image).Opacity = 0.5;
        }
        /// <summary>
        /// A Height of NaN lets the height follow the content, and Uniform scales the video to fit
        /// without cropping.
        /// </summary>
        private void smallscreenBtn_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            (sender as Image).Opacity = 1;

            if (e.TotalManipulation.Translation.X == 0 && e.TotalManipulation.Translation.Y == 0)
            {
                MediaPlayer.Width = 800;
                MediaPlayer.Height = double.NaN;
                
                smallscreenBtn.Visibility = Visibility.Collapsed;
                fullscreenBtn.Visibility = Visibility.Visible;
                MediaPlayer.Stretch = System.Windows.Media.Stretch.Uniform;
            }
        }
        private void fullscreenBtn_ManipulationStarted(object sender, ManipulationStartedEventArgs e)
        {
            (sender as Image).Opacity = 0.5;
        }
        /// <summary>
        /// The element is fixed at 800 by 480, and UniformToFill fills it, cropping whatever
        /// overflows.
        /// </summary>
        private void fullscreenBtn_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            (sender as Image).Opacity = 1;

            if (e.TotalManipulation.Translation.X == 0 && e.TotalManipulation.Translation.Y == 0)
            {
                MediaPlayer.Width = 800;
                MediaPlayer.Height = 480;

                smallscreenBtn.Visibility = Visibility.Visible;
                fullscreenBtn.Visibility = Visibility.Collapsed;
                MediaPlayer.Stretch = System.Windows.Media.Stretch.UniformToFill;
            }
        }
    }
}
