/*
 * Finds a playable link for the chosen server entry and plays it in MediaPlayer, either directly
 * as mp4 or through FlvMediaStreamSource as flv, while keeping the watched position for the recent
 * list. OnNavigatedTo registers callbacks with the stream source and with VideoServerHandlers. It
 * then calls GetMovieLink, which points HiddenBrowser at the host page with a host-specific
 * LoadCompleted handler; that handler later answers through GetMovieLinkCompleted, which picks the
 * playback path from movieType. Progress, buffering and error callbacks are moved onto the UI
 * thread with Dispatcher.BeginInvoke. The static fields outlive the page instance so a later visit
 * can resume, and OnBackKeyPress writes the last position into RecentItems. Touch handlers drive
 * the overlay, seeking, play and pause, screen size and a background download.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Windows.Input;
using Microsoft.Phone.Controls;
using System.Windows.Resources;
using System.Windows.Media;
using System.Windows.Threading;
using System.IO.IsolatedStorage;

namespace Movie_Downloader
{
    public partial class Movie25Play : PhoneApplicationPage
    {
        /// <summary>
        /// Static, so it survives between page instances. OnNavigatedTo passes it to GetMovieLink
        /// when no server item is selected (SelectedMovieID below 0), and OnBackKeyPress matches it
        /// against the MovieID of history entries. A fresh navigation with a selected item clears
        /// it.
        /// </summary>
        public static string id = string.Empty;
        /// <summary>
        /// Static server name. It is matched against LineThree of history entries in OnBackKeyPress
        /// and, when used for GetMovieLink, its text picks the host branch there.
        /// </summary>
        public static string server = string.Empty;
        /// <summary>
        /// Chooses the path in GetMovieLinkCompleted: ".mp4" plays through MediaElement, ".flv"
        /// resumes streaming from lastPosition, and any other value, empty included, starts flv
        /// streaming from the beginning.
        /// </summary>
        public static string movieType = string.Empty;
        /// <summary>
        /// Last reported playback position, in seconds on the mp4 path where timer_Tick feeds whole
        /// seconds. The value -1 means nothing has played yet, so OnBackKeyPress records no history
        /// and the first Playing state does not seek.
        /// </summary>
        public static long lastPosition = -1;
        /// <summary>
        /// IsSeeking is true from the start of a slider drag until the seek settles. While it is
        /// set, OnPlayingProgress leaves the slider and lastPosition alone, and OnBuffering drops
        /// every report except PREPARE_BUFFERING. ProgressChanged records whether the slider value
        /// moved during the drag.
        /// </summary>
        bool ProgressChanged, IsSeeking;
        /// <summary>
        /// Created anew on every OnNavigatedTo and stopped in both OnNavigatedFrom and
        /// OnBackKeyPress.
        /// </summary>
        DispatcherTimer timer;
        
        /// <summary>
        /// Binds the page to the shared App.ViewModel, whose MediaStatus, MovieType and MovieLink
        /// every handler below updates.
        /// </summary>
        public Movie25Play()
        {
            try
            {
                InitializeComponent();
                DataContext = App.ViewModel;
            }
            catch { }
        }

        /// <summary>
        /// If anything played, this stores the position before leaving. With a selected server
        /// item, a new history entry is built from the view model and put at the front. Without
        /// one, the existing entries for this id and server get the new position. Either way the
        /// history is saved, then the setup from OnNavigatedTo is undone.
        /// </summary>
        protected override void OnBackKeyPress(System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                if (lastPosition >= 0)
                {
                    if (App.ViewModel.SelectedMovieID >= 0)
                    {
                        ItemViewModel rvm = new ItemViewModel();
                        rvm.LineOne = App.ViewModel.MovieTitle;
                        rvm.LineTwo = App.ViewModel.MovieThumb;
                        rvm.MovieType = App.ViewModel.MovieType;
                        rvm.LineThree = App.ViewModel.ServerItems[App.ViewModel.SelectedMovieID].LineOne;
                        rvm.MovieID = App.ViewModel.ServerItems[App.ViewModel.SelectedMovieID].MovieID;
                        rvm.PageName = "movie25.com";
                        // ID is the count before insertion. With 5 entries the new one gets ID 5,
                        // even though it sits at index 0.
                        rvm.ID = App.ViewModel.RecentItems.Count;
                        rvm.Value = lastPosition;
                        // Removing the last entry before the insert keeps a list of 16 at 16, with
                        // the oldest entry at the end dropped.
                        if (App.ViewModel.RecentItems.Count >= 16)
                            App.ViewModel.RecentItems.RemoveAt(App.ViewModel.RecentItems.Count - 1);
                        App.ViewModel.RecentItems.Insert(0, rvm);
                    }
                    else
                    {
                        // Every matching entry is updated, not just the first, so duplicates of
                        // the same id and server all carry the new position.
                        for (int j = 0; j < App.ViewModel.RecentItems.Count; j++)
                        {
                            if (App.ViewModel.RecentItems[j].MovieID == id && App.ViewModel.RecentItems[j].LineThree == server)
                            {
                                App.ViewModel.RecentItems[j].Value = lastPosition;
                            }
                        }
                    }
                    App.SaveHistory();
                }

                // Removing a new delegate instance works because delegate equality compares target
                // and method, so this detaches the handlers added in OnNavigatedTo.
                PhoneApplicationFrame frame = (Application.Current as App).RootFrame;
                frame.Obscured -= new EventHandler<ObscuredEventArgs>(OnObscured);
                frame.Unobscured -= new EventHandler(Unobscured);
                timer.Stop();
                MediaParsers.FlvMediaStreamSource.StopStreaming();
                // Bumping Count means the scan number stored in Current by GetMovieLink no longer
                // matches the latest counter once the page is left. OnNavigatedFrom does the same,
                // so the counter can advance twice on one back press.
                VideoServerHandlers.Count++;
                base.OnBackKeyPress(e);
            }
            catch { }
        }

       

        /// <summary>
        /// Only the mp4 path needs polling; flv progress arrives through fnPlaying. Once Position
        /// is past zero, the position and duration are cut to whole seconds (83.9 s becomes 83) and
        /// fed to OnPlayingProgress as PROGRESS_PLAYING, so lastPosition and the slider follow the
        /// MediaElement.
        /// </summary>
        void timer_Tick(object sender, EventArgs args)
        {
            try
            {
                if (App.ViewModel.MovieType.Contains("mp4") )
                {
                    if (MediaPlayer.Position.TotalMilliseconds > 0)
                    {
                        OnPlayingProgress(MediaParsers.MEDIAMODE.PROGRESS_PLAYING, (long)MediaPlayer.Position.TotalSeconds,
                            (long)MediaPlayer.NaturalDuration.TimeSpan.TotalSeconds);
                        
                    }
                }
                
            }
            catch { }            
        }

        /// <summary>
        /// Raised when the frame is covered. Active or buffering playback is paused and the overlay
        /// is shown with Play, so the user resumes by hand.
        /// </summary>
        void OnObscured(object sender, ObscuredEventArgs e)
        {
            if (MediaPlayer.CurrentState == MediaElementState.Playing || 
                    MediaPlayer.CurrentState == MediaElementState.Buffering)
            {
                BufferGrid.Visibility = Visibility.Visible;
                PausePlayGrid.Visibility = Visibility.Visible;
                PlayButton.Visibility = Visibility.Visible;
                PauseButton.Visibility = Visibility.Collapsed;
                MediaPlayer.Pause();
            }
        }

        /// <summary>
        /// Nothing is resumed here. If playback is paused, only the overlay with the Play button is
        /// shown again.
        /// </summary>
        void Unobscured(object sender, EventArgs e)
        {
            if (MediaPlayer.CurrentState == MediaElementState.Paused)
            {
                BufferGrid.Visibility = Visibility.Visible;
                PausePlayGrid.Visibility = Visibility.Visible;
                PlayButton.Visibility = Visibility.Visible;
                PauseButton.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// The order matters: frame events and the one-second timer come first, then any streaming
        /// left from an earlier visit is stopped before the static callbacks are pointed at this
        /// instance. Only after that is the link lookup started, so its completion reaches this
        /// page.
        /// </summary>
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            try
            {
                PhoneApplicationFrame frame = (Application.Current as App).RootFrame;
                frame.Obscured += new EventHandler<ObscuredEventArgs>(OnObscured);
                frame.Unobscured += new EventHandler(Unobscured);
                // The MediaElement buffers 10 seconds before it plays; this only affects the mp4
                // path, where MediaElement reads the link directly.
                this.MediaPlayer.BufferingTime = TimeSpan.FromSeconds(10);
                timer = new DispatcherTimer();
                timer.Interval = new TimeSpan(0, 0, 0, 1);
                timer.Tick += new EventHandler(timer_Tick);
                timer.Start();
                MediaParsers.FlvMediaStreamSource.StopStreaming();
                MediaParsers.FlvMediaStreamSource.StopPlaying();
                // These callback slots are static, so the page instance that set them last
                // receives all buffering, error and playing reports.
                MediaParsers.FlvMediaStreamSource.fnBuffering = new MediaParsers.CallbackBuffering(OnBuffering);
                MediaParsers.FlvMediaStreamSource.fnError = new MediaParsers.CallbackError(OnStreamingError);
                MediaParsers.FlvMediaStreamSource.fnPlaying = new MediaParsers.CallbackPlaying(OnPlayingProgress);
                // The host handlers call GetMovieLinkCompleted with the found link, or with null,
                // and call SetScanningStatus to report their steps.
                VideoServerHandlers.GetMovieLinkCompleted =
                    new GETMOVIELINKCOMPLETED(GetMovieLinkCompleted);
                VideoServerHandlers.SetScanningStatus =
                    new SETSCANNINGSTATUS(SetScanningStatus);

                // A selected server item means a fresh start. On a new visit the static state is
                // cleared here so nothing resumes and movieType falls through to plain
                // StartStreaming in GetMovieLinkCompleted; back in the app, the movie goes on from
                // its position, in the type it played.
                if (App.ViewModel.SelectedMovieID >= 0)
                {
                    if (e.NavigationMode == NavigationMode.New)
                    {
                        server = string.Empty;
                        id = string.Empty;
                        movieType = string.Empty;
                        lastPosition = -1;
                    }
                    else if (lastPosition >= 0)
                    {
                        movieType = App.ViewModel.MovieType;
                    }
                    // The selected item supplies MovieID as the id and LineOne as the server name.
                    // GetMovieLink's parameters shadow the static fields, so id and server
                    // themselves are not changed.
                    GetMovieLink(App.ViewModel.ServerItems[App.ViewModel.SelectedMovieID].MovieID,
                        App.ViewModel.ServerItems[App.ViewModel.SelectedMovieID].LineOne);
                }
                else
                    GetMovieLink(id, server);

                // Resets the buffer text and shows the overlay with play and pause hidden;
                // MediaPlayer_CurrentStateChanged shows the pair once playback reaches Playing.
                TextBuffered.Text = "(0KB)";
                BufferGrid.Visibility = Visibility.Visible;
                PausePlayGrid.Visibility = Visibility.Collapsed;
                base.OnNavigatedTo(e);
            }
            catch { }
        }

        /// <summary>
        /// Undoes the frame subscriptions and the timer from OnNavigatedTo and stops flv streaming.
        /// History is written only by OnBackKeyPress, never here.
        /// </summary>
        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            try
            {
                PhoneApplicationFrame frame = (Application.Current as App).RootFrame;
                frame.Obscured -= new EventHandler<ObscuredEventArgs>(OnObscured);
                frame.Unobscured -= new EventHandler(Unobscured);
                timer.Stop();
                MediaParsers.FlvMediaStreamSource.StopStreaming();
                VideoServerHandlers.Count++;
                base.OnNavigatedFrom(e);
            }
            catch { }
        }

        /// <summary>
        /// Reached from the stream source and from timer_Tick, and always applied on the UI thread.
        /// PROGRESS_PLAYING moves lastPosition and the slider unless a drag is in progress.
        /// START_PLAYING sets the slider and ends a seek, but leaves lastPosition for the next
        /// PROGRESS_PLAYING. The other two modes only change the status text.
        /// </summary>
        public void OnPlayingProgress(MediaParsers.MEDIAMODE mode, long read, long total)
        {
            Dispatcher.BeginInvoke(() =>
            {
                try
                {                        
                    if (mode == MediaParsers.MEDIAMODE.PROGRESS_PLAYING && !IsSeeking)
                    {                        
                        lastPosition = read;
                        PlayingProgress.Value = read;
                        PlayingProgress.Maximum = total;
                        // Re-enabling hit testing undoes the lock that
                        // PlayingProgress_ManipulationCompleted sets before an flv seek.
                        PlayingProgress.IsHitTestVisible = true;
                        if (MediaPlayer.CurrentState != MediaElementState.Paused)
                            App.ViewModel.MediaStatus = "Playing";
                        else
                            App.ViewModel.MediaStatus = "Paused";
                    }
                    else if (mode == MediaParsers.MEDIAMODE.KEYFRAME_SEARCHING)
                    {
                        App.ViewModel.MediaStatus = "Searching key frames";
                    }
                    else if (mode == MediaParsers.MEDIAMODE.START_SEEKING)
                    {
                        App.ViewModel.MediaStatus = "Seeking";
                        TextBuffered.Text = "(0KB)";
                    }
                    else if (mode == MediaParsers.MEDIAMODE.START_PLAYING)
                    {
                        PlayingProgress.Value = read;
                        PlayingProgress.Maximum = total;
                        PlayingProgress.IsHitTestVisible = true;
                        if (MediaPlayer.CurrentState != MediaElementState.Paused)
                            App.ViewModel.MediaStatus = "Playing";
                        else
                            App.ViewModel.MediaStatus = "Paused";
                        // This is where an flv seek ends; the stream source reports START_PLAYING
                        // after a seek, and OnStreamingError covers a failed one.
                        IsSeeking = false;
                    }
                }
                catch { }
            });
        }

        /// <summary>
        /// Filtered on the calling thread: PREPARE_BUFFERING always passes, while other modes pass
        /// only when no seek is running. The first report that passes hides the scanning browser.
        /// </summary>
        public void OnBuffering(MediaParsers.BUFFERINGMODE mode, long downloaded, long total)
        {

            try
            {
                if (mode == MediaParsers.BUFFERINGMODE.PREPARE_BUFFERING || !IsSeeking)
                {
                    Dispatcher.BeginInvoke(() =>
                    {
                        try
                        {
                            HiddenGrid.Visibility = Visibility.Collapsed;
                            // DOWNLOADED_BUFFERING shows kilobytes with integer division, so
                            // 2,560,000 bytes reads "(2500KB)". Any other mode shows a percentage:
                            // 300 of 1200 gives "Buffering 25(%)". A total of zero throws inside
                            // the lambda, the catch swallows it, and the status stays as it was.
                            if (mode == MediaParsers.BUFFERINGMODE.DOWNLOADED_BUFFERING)
                            {
                                TextBuffered.Text = "(" + (downloaded / 1024) +
                                    "KB)";
                            }
                            else if (MediaPlayer.CurrentState == MediaElementState.Paused)
                                App.ViewModel.MediaStatus = "Paused";
                            else
                                App.ViewModel.MediaStatus = "Buffering " + ((100 * downloaded) / total) + "(%)";
                        }
                        catch { }
                    });
                }

            }
            catch { }
        }

        /// <summary>
        /// On Playing, the first Playing after an mp4 start, marked by Tag "FirstTime", jumps to
        /// lastPosition. Tag is then cleared, so later Playing states after a pause do not seek
        /// again. The flv path sets Tag empty because StartStreamingFrom already starts at the
        /// position.
        /// </summary>
        private void MediaPlayer_CurrentStateChanged(object sender, RoutedEventArgs e)
        {
            try
            {
                if (MediaPlayer.CurrentState == MediaElementState.Playing)
                {
                    // Tag starts out null, and casting null to string gives null, which does not
                    // equal "FirstTime", so no seek happens.
                    if ((string)MediaPlayer.Tag == "FirstTime" && lastPosition >= 0)
                        MediaPlayer.Position = TimeSpan.FromSeconds(lastPosition);

                    MediaPlayer.Tag = string.Empty;

                    // The play and pause pair is shown only if the overlay is already up;
                    // otherwise the overlay stays hidden until the user taps.
                    if (BufferGrid.Visibility == Visibility.Visible)
                    {
                        PausePlayGrid.Visibility = Visibility.Visible;
                        PlayButton.Visibility = Visibility.Collapsed;
                        PauseButton.Visibility = Visibility.Visible;
                    }
                    if (App.ViewModel.MovieType.Contains("mp4"))
                    {
                        // For mp4 the slider's range is the natural duration in seconds, matching
                        // the whole-second values timer_Tick sends.
                        PlayingProgress.Maximum = MediaPlayer.NaturalDuration.TimeSpan.TotalSeconds;
                    }
                    App.ViewModel.MediaStatus = "Playing";
                }
                else if (MediaPlayer.CurrentState == MediaElementState.Closed)
                {
                    PausePlayGrid.Visibility = Visibility.Collapsed;                
                }
                else if (MediaPlayer.CurrentState == MediaElementState.Buffering)
                {
                    HiddenGrid.Visibility = Visibility.Collapsed;                
                    App.ViewModel.MediaStatus = "Buffering";
                }
                
            }
            catch { }

        }



        /// <summary>
        /// Runs on the UI thread. NOVIDEO_ERR and CODEC_ERR show a message and leave the page.
        /// FORMAT_ERR means the stream was not usable as flv, so the same MovieLink is played
        /// directly through MediaElement, and MovieType becomes ".mp4" so timer polling and direct
        /// seeking apply. Tag is not set to "FirstTime" on that path, so playback starts from the
        /// beginning.
        /// </summary>
        void OnStreamingError(MediaParsers.MEDIAERR error)
        {
            Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    if (error == MediaParsers.MEDIAERR.SEEKING_ERR)
                    {
                        // A failed seek unlocks the slider that PlayingProgress_ManipulationCompleted disabled.
                        IsSeeking = false;
                        PlayingProgress.IsHitTestVisible = true;
                        App.ViewModel.MediaStatus = "Seeking failed";
                    }
                    else if (error == MediaParsers.MEDIAERR.NOVIDEO_ERR)
                    {
                        MessageBox.Show("No video found.", "Flash Cinema", MessageBoxButton.OK);
                        NavigationService.GoBack();
                    }
                    else if (error == MediaParsers.MEDIAERR.CODEC_ERR)
                    {
                        MessageBox.Show("The media codec is not supported.", "Flash Cinema", MessageBoxButton.OK);
                        NavigationService.GoBack();
                    }
                    else if (error == MediaParsers.MEDIAERR.FORMAT_ERR)
                    {
                        TextBuffered.Visibility = Visibility.Collapsed;
                        App.ViewModel.MovieType = ".mp4";
                        App.ViewModel.MediaStatus = "Connecting to the video server";
                        MediaPlayer.Source = new Uri(App.ViewModel.MovieLink);
                        MediaPlayer.Play();
                    }
                }
                catch { }
            });
        }

        

        /// <summary>
        /// Handed to VideoServerHandlers so the host handlers can show their scan step in
        /// MediaStatus.
        /// </summary>
        void SetScanningStatus(string status)
        {
            try
            {
                App.ViewModel.MediaStatus = status;
            }
            catch { }
        }

        /// <summary>
        /// A null link means the scan found nothing, so the user is told and the page goes back.
        /// Otherwise MovieLink is stored, because the download button and the FORMAT_ERR fallback
        /// reuse it. On a fresh visit movieType is empty, so StartStreaming runs as flv; if the
        /// source then reports FORMAT_ERR, OnStreamingError switches to mp4.
        /// </summary>
        void GetMovieLinkCompleted(string link)
        {
            try
            {

                if (link != null)
                {
                    App.ViewModel.MovieLink = link;
                    if (movieType == ".mp4")
                    {
                        TextBuffered.Visibility = Visibility.Collapsed;
                        App.ViewModel.MovieType = ".mp4";
                        App.ViewModel.MediaStatus = "Loading video";
                        // Marks the start so the first Playing state in
                        // MediaPlayer_CurrentStateChanged seeks to lastPosition.
                        MediaPlayer.Tag = "FirstTime";
                        MediaPlayer.Source = new Uri(link);                        
                        MediaPlayer.Play();
                    }
                    else if(movieType == ".flv")
                    {
                        TextBuffered.Visibility = Visibility.Visible;
                        App.ViewModel.MovieType = ".flv";
                        App.ViewModel.MediaStatus = "Loading video";
                        MediaPlayer.Tag = string.Empty;
                        // Streaming resumes from lastPosition on the stream source side, so no
                        // seek in the state handler is needed.
                        MediaParsers.FlvMediaStreamSource.StartStreamingFrom(MediaPlayer, link,
                            lastPosition);
                    }
                    else
                    {
                        TextBuffered.Visibility = Visibility.Visible;
                        App.ViewModel.MovieType = ".flv";
                        App.ViewModel.MediaStatus = "Loading video...";
                        MediaPlayer.Tag = string.Empty;
                        MediaParsers.FlvMediaStreamSource.StartStreaming(MediaPlayer, link);
                    }
                }
                else
                {
                    MessageBox.Show("No video found", 
                        "Flash Cinema", MessageBoxButton.OK);
                    NavigationService.GoBack();
                }
            }
            catch
            {
                // A link that cannot be played (not an address) is no video either.
                MessageBox.Show("No video found", "Flash Cinema", MessageBoxButton.OK);
                NavigationService.GoBack();
            }
        }

        /// <summary>
        /// The lowercased server name is tested for each host key in turn, and the first key it
        /// contains wins, so the order of branches decides names that hold more than one key. Each
        /// branch shows step 2 of that host's step count, tags HiddenBrowser with the step name,
        /// attaches that host's LoadCompleted handler and navigates. If no key matches, no
        /// navigation starts and no callback follows.
        /// </summary>
        void GetMovieLink(string id, string server)
        {
            try
            {
                // The hidden browser is shown while scanning and is covered again by OnBuffering once
                // buffering reports arrive.
                HiddenGrid.Visibility = Visibility.Visible;
                // Post-increment: with Count at 7, Current becomes 7 and Count 8. Leaving the page
                // then moves Count on again.
                VideoServerHandlers.Current = VideoServerHandlers.Count++;
                if (server.ToLower().Contains("filenuke"))
                {

                    App.ViewModel.MediaStatus = "Scanning " + server + " for videos: step 2/4";
                    // The tag names the step the LoadCompleted handler is about to process.
                    HiddenBrowser.Tag = "filenuke-step-2";
                    this.HiddenBrowser.LoadCompleted += new LoadCompletedEventHandler(
                        VideoServerHandlers.FileNuke_EventHandler);
                    // A relative or malformed id makes the Uri constructor throw, and the catch
                    // below shows "No video found" and goes back.
                    this.HiddenBrowser.Navigate(new Uri(id));
                }
                else if (server.ToLower().Contains("nowvideo"))
                {
                    App.ViewModel.MediaStatus = "Scanning " + server + " for videos: step 2/3";
                    HiddenBrowser.Tag = "nowvideo-step-2";
                    this.HiddenBrowser.LoadCompleted += new LoadCompletedEventHandler(
                        VideoServerHandlers.NowVideo_EventHandler);
                    // When "video/" is missing, IndexOf returns -1 and start becomes 5, so the id is
                    // cut from index 5 instead of after a marker. The same applies to the other
                    // hosts that use this pattern.
                    int start = id.IndexOf("video/") + "video/".Length;
                    id = id.Substring(start);
                    this.HiddenBrowser.Navigate(new Uri("http://www.nowvideo.eu/mobile/index.php?id=" + id));
                }
                else if (server.ToLower().Contains("clickto"))
                {
                    App.ViewModel.MediaStatus = "Scanning " + server + " for videos: step 2/5";
                    HiddenBrowser.Tag = "clicktoview-step-2";
                    this.HiddenBrowser.LoadCompleted += new LoadCompletedEventHandler(
                        VideoServerHandlers.ClickToView_EventHandler);
                    this.HiddenBrowser.Navigate(new Uri(id));
                    
                }
                else if (server.ToLower().Contains("vidbux"))
                {
                    App.ViewModel.MediaStatus = "Scanning " + server + " for videos: step 2/4";
                    HiddenBrowser.Tag = "vidbux-step-2";
                    this.HiddenBrowser.LoadCompleted += new LoadCompletedEventHandler(
                        VideoServerHandlers.VidBux_EventHandler);
                    this.HiddenBrowser.Navigate(new Uri(id));
                }
                else if (server.ToLower().Contains("putlocker"))
                {
                    App.ViewModel.MediaStatus = "Scanning " + server + " for videos: step 2/5";
                    HiddenBrowser.Tag = "putlocker-step-2";
                    this.HiddenBrowser.LoadCompleted += new LoadCompletedEventHandler(
                        VideoServerHandlers.PutLocker_EventHandler);
                    this.HiddenBrowser.Navigate(new Uri(id));
                }
                else if (server.ToLower().Contains("allmyvideo"))
                {
                    App.ViewModel.MediaStatus = "Scanning " + server + " for videos: step 2/4";
                    HiddenBrowser.Tag = "allmyvideo-step-2";
                    this.HiddenBrowser.LoadCompleted += new LoadCompletedEventHandler(
                        VideoServerHandlers.AllMyVideo_EventHandler);
                    this.HiddenBrowser.Navigate(new Uri(id));
                }
                else if (server.ToLower().Contains("vidxden"))
                {
                    App.ViewModel.MediaStatus = "Scanning " + server + " for videos: step 2/4";
                    HiddenBrowser.Tag = "vidxden-step-2";
                    this.HiddenBrowser.LoadCompleted += new LoadCompletedEventHandler(
                        VideoServerHandlers.VidXDen_EventHandler);
                    this.HiddenBrowser.Navigate(new Uri(id));
                }
                else if (server.ToLower().Contains("nosvideo"))
                {
                    App.ViewModel.MediaStatus = "Scanning " + server + " for videos: step 2/5";
                    HiddenBrowser.Tag = "nosvideo-step-2";
                    this.HiddenBrowser.LoadCompleted += new LoadCompletedEventHandler(
                        VideoServerHandlers.NosVideo_EventHandler);
                    this.HiddenBrowser.Navigate(new Uri(id));
                }
                else if (server.ToLower().Contains("sockshare"))
                {
                    App.ViewModel.MediaStatus = "Scanning " + server + " for videos: step 2/5";
                    HiddenBrowser.Tag = "sockshare-step-2";
                    this.HiddenBrowser.LoadCompleted += new LoadCompletedEventHandler(
                        VideoServerHandlers.SockShare_EventHandler);
                    // Swaps the "/file/" path segment for "/embed/". An id without that segment is
                    // used unchanged.
                    string url = id.Replace("/file/", "/embed/");
                    this.HiddenBrowser.Navigate(new Uri(url));
                }
                else if (server.ToLower().Contains("novamov"))
                {
                    App.ViewModel.MediaStatus = "Scanning " + server + " for videos: step 2/3";
                    HiddenBrowser.Tag = "novamov-step-2";
                    this.HiddenBrowser.LoadCompleted += new LoadCompletedEventHandler(
                        VideoServerHandlers.NovaMov_EventHandler);
                    int start = id.IndexOf("video/") + "video/".Length;
                    id = id.Substring(start);
                    this.HiddenBrowser.Navigate(new Uri("http://www.novamov.com/mobile/index.php?id=" + id));
                }
                else if (server.ToLower().Contains("videoweed"))
                {
                    App.ViewModel.MediaStatus = "Scanning " + server + " for videos: step 2/3";
                    HiddenBrowser.Tag = "videoweed-step-2";
                    this.HiddenBrowser.LoadCompleted += new LoadCompletedEventHandler(
                        VideoServerHandlers.VideoWeed_EventHandler);
                    int start = id.IndexOf("video/") + "video/".Length;
                    id = id.Substring(start);
                    this.HiddenBrowser.Navigate(new Uri("http://www.videoweed.es/mobile/index.php?id=" + id));
                }
                else if (server.ToLower().Contains("movshare"))
                {
                    App.ViewModel.MediaStatus = "Scanning " + server + " for videos: step 2/3";
                    HiddenBrowser.Tag = "movshare-step-2";
                    this.HiddenBrowser.LoadCompleted += new LoadCompletedEventHandler(
                        VideoServerHandlers.MovShare_EventHandler);
                    int start = id.IndexOf("video/") + "video/".Length;
                    id = id.Substring(start);
                    this.HiddenBrowser.Navigate(new Uri("http://www.movshare.net/mobile/index.php?id=" + id));
                }

                else if (server.ToLower().Contains("divxstage"))
                {
                    App.ViewModel.MediaStatus = "Scanning " + server + " for videos: step 2/3";
                    HiddenBrowser.Tag = "divxstage-step-2";
                    this.HiddenBrowser.LoadCompleted += new LoadCompletedEventHandler(
                        VideoServerHandlers.DivxStage_EventHandler);
                    int start = id.IndexOf("video/") + "video/".Length;
                    id = id.Substring(start);
                    this.HiddenBrowser.Navigate(new Uri("http://www.divxstage.eu/mobile/index.php?id=" + id));
                }

                else if (server.ToLower().Contains("flashx"))
                {
                    App.ViewModel.MediaStatus = "Scanning " + server + " for videos: step 2/3";
                    HiddenBrowser.Tag = "flashx-step-2";
                    this.HiddenBrowser.LoadCompleted += new LoadCompletedEventHandler(
                        VideoServerHandlers.Flashx_EventHandler);
                    int start = id.IndexOf("video/") + "video/".Length;
                    // A "/" must follow the hash. Otherwise end is -1, Substring throws, and the
                    // catch below reports "No video found".
                    int end = id.IndexOf("/", start);
                    // For example, a link ending in "video/ab12cd/title" gives start just after
                    // "video/", end at the next "/", and the hash "ab12cd".
                    id = id.Substring(start, end - start);
                    this.HiddenBrowser.Navigate(new Uri("http://play.flashx.tv/nuevo/player/cst.php?hash=" + id));
                }
                else if (server.ToLower().Contains("played"))
                {
                    App.ViewModel.MediaStatus = "Scanning " + server + " for videos: step 2/4";
                    HiddenBrowser.Tag = "played-step-2";
                    this.HiddenBrowser.LoadCompleted += new LoadCompletedEventHandler(
                        VideoServerHandlers.PlayedTo_EventHandler);
                    this.HiddenBrowser.Navigate(new Uri(id));
                }
            }
            catch
            {
                MessageBox.Show("No video found",
                        "Flash Cinema", MessageBoxButton.OK);
                NavigationService.GoBack();
            }
        }

        /// <summary>
        /// Any failed load in the scanning browser, at any step, ends the page the same way as a
        /// link that was not found.
        /// </summary>
        private void HiddenBrowser_NavigationFailed(object sender, NavigationFailedEventArgs e)
        {
            try
            {
                MessageBox.Show("No video found",
                    "Flash Cinema", MessageBoxButton.OK);
                NavigationService.GoBack();
            }
            catch { }
        }

        #region Buffering Control . . .

        /// <summary>
        /// Dims the panel while it is touched, as feedback for the press.
        /// </summary>
        private void Play_ManipulationStarted(object sender, ManipulationStartedEventArgs e)
        {
            try
            {
                (sender as StackPanel).Opacity = .5;
            }
            catch { }
        }

        /// <summary>
        /// Zero total translation counts as a tap. Marking it handled stops the event from bubbling
        /// up to LayoutRoot and toggling the overlay.
        /// </summary>
        private void Play_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            try
            {
                (sender as StackPanel).Opacity = 1;
                Point p = e.TotalManipulation.Translation;
                if (p.X == 0 && e.TotalManipulation.Translation.Y == 0)
                {
                    e.Handled = true;
                }
            }
            catch { }
        }

        /// <summary>
        /// A tap on empty space toggles the overlay. The Play/Pause pair is hidden when the player
        /// is closed. Otherwise it reflects the current state.
        /// </summary>
        private void LayoutRoot_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            try
            {
                // Only a tap with no movement toggles the overlay; drags are ignored.
                Point p = e.TotalManipulation.Translation;
                if (p.X == 0 && e.TotalManipulation.Translation.Y == 0)
                {
                    if (BufferGrid.Visibility == Visibility.Visible)
                    {
                        BufferGrid.Visibility = Visibility.Collapsed;
                        PausePlayGrid.Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        BufferGrid.Visibility = Visibility.Visible;
                        if (MediaPlayer.CurrentState == MediaElementState.Closed)
                        {
                            PausePlayGrid.Visibility = Visibility.Collapsed;                            
                        }
                        else if (BufferGrid.Visibility == Visibility.Visible)
                        {
                            PausePlayGrid.Visibility = Visibility.Visible;
                            if (MediaPlayer.CurrentState == MediaElementState.Paused)
                            {
                                PlayButton.Visibility = Visibility.Visible;
                                PauseButton.Visibility = Visibility.Collapsed;
                            }
                            else
                            {
                                PlayButton.Visibility = Visibility.Collapsed;
                                PauseButton.Visibility = Visibility.Visible;
                            }                            
                        }
                    }
                    
                }
            }
            catch { }
        }

        /// <summary>
        /// A seek happens only if the value moved during the drag. For flv, the slider is locked
        /// and the stream source seeks; IsSeeking stays set until START_PLAYING or SEEKING_ERR
        /// arrives. For mp4 the position is set directly in whole seconds: 125.7 becomes 125, and
        /// TimeSpan(0,0,125) is 2:05. The event is handled so the overlay does not toggle.
        /// </summary>
        private void PlayingProgress_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            try
            {
                if (ProgressChanged)
                {
                    if (App.ViewModel.MovieType.Contains("flv"))
                    {
                        PlayingProgress.IsHitTestVisible = false;
                        MediaParsers.FlvMediaStreamSource.StartSeeking((long)(PlayingProgress.Value), null);
                    }
                    else
                    {
                        App.ViewModel.MediaStatus = "Playing";
                        IsSeeking = false;

                        MediaPlayer.Position = new TimeSpan(0, 0, (int)(PlayingProgress.Value));
                    }
                }
                else
                    IsSeeking = false;
                e.Handled = true;
            }
            catch { }
        }

        /// <summary>
        /// Setting IsSeeking before the first value change keeps progress reports from pulling the
        /// thumb back while the user drags.
        /// </summary>
        private void PlayingProgress_ManipulationStarted(object sender, ManipulationStartedEventArgs e)
        {
            try
            {
                IsSeeking = true;
                ProgressChanged = false;
            }
            catch { }
        }

        /// <summary>
        /// ValueChanged also fires when code sets the value. Since ManipulationStarted clears
        /// ProgressChanged, only changes after the drag starts decide whether a seek is issued.
        /// </summary>
        private void PlayingProgress_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            try
            {
                if (IsSeeking)
                {
                    App.ViewModel.MediaStatus = "Seeking";
                    TextBuffered.Text = "(0KB)";
                    
                }
                ProgressChanged = true;
            }
            catch { }
        }

        /// <summary>
        /// A tap on the download image queues a background transfer of MovieLink with its
        /// thumbnail, title and type. This only happens while playing or buffering, because before
        /// that MovieLink may not have been resolved.
        /// </summary>
        private void Image_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            try
            {
                (sender as Image).Opacity = 1;
                Point p = e.TotalManipulation.Translation;
                if (p.X == 0 && e.TotalManipulation.Translation.Y == 0)
                {
                    if (MediaPlayer.CurrentState == MediaElementState.Playing ||
                        MediaPlayer.CurrentState == MediaElementState.Buffering)
                    {
                        Downloader.AddBackgroundTransfer(App.ViewModel.MovieLink, App.ViewModel.MovieThumb, App.ViewModel.MovieTitle,
                            App.ViewModel.MovieType);
                    }
                    else
                    {
                        MessageBox.Show("The movie is not ready, please try again later.",
                            "Flash Cinema", MessageBoxButton.OK);
                    }
                }
                e.Handled = true;
            }
            catch { }
        }

        private void Image_ManipulationStarted(object sender, ManipulationStartedEventArgs e)
        {
            try
            {
                (sender as Image).Opacity = .5;
            }
            catch { }
        }


        private void PlayButton_ManipulationStarted(object sender, ManipulationStartedEventArgs e)
        {
            try
            {
                (sender as Image).Opacity = .5;
            }
            catch { }
        }

        /// <summary>
        /// A tap swaps the buttons and resumes; the event is handled whether or not it was a tap,
        /// so LayoutRoot never sees it.
        /// </summary>
        private void PlayButton_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            try
            {
                (sender as Image).Opacity = 1;
                Point p = e.TotalManipulation.Translation;
                if (p.X == 0 && e.TotalManipulation.Translation.Y == 0)
                {
                    PlayButton.Visibility = Visibility.Collapsed;
                    PauseButton.Visibility = Visibility.Visible;
                    MediaPlayer.Play();
                }
                e.Handled = true;
            }
            catch { }
        }

        private void PauseButton_ManipulationStarted(object sender, ManipulationStartedEventArgs e)
        {
            try
            {
                (sender as Image).Opacity = .5;
            }
            catch { }
        }

        /// <summary>
        /// Mirrors PlayButton: a tap shows Play and pauses, and the event is always handled.
        /// </summary>
        private void PauseButton_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            try
            {
                (sender as Image).Opacity = 1;
                Point p = e.TotalManipulation.Translation;
                if (p.X == 0 && e.TotalManipulation.Translation.Y == 0)
                {
                    PlayButton.Visibility = Visibility.Visible;
                    PauseButton.Visibility = Visibility.Collapsed;
                    MediaPlayer.Pause();
                }
                e.Handled = true;
            }
            catch { }
        }


        #endregion

        #region options . . .
        private void smallscreenBtn_ManipulationStarted(object sender, ManipulationStartedEventArgs e)
        {
            (sender as Image).Opacity = .5;
        }

        /// <summary>
        /// Width 800 with Height NaN lets the height size itself, and Uniform fits the whole frame
        /// with bars where needed.
        /// </summary>
        private void smallscreenBtn_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            (sender as Image).Opacity = 1;
            Point p = e.TotalManipulation.Translation;
            if (p.X == 0 && e.TotalManipulation.Translation.Y == 0)
            {
                MediaPlayer.Width = 800;
                MediaPlayer.Height = Double.NaN;
                smallscreenBtn.Visibility = Visibility.Collapsed;
                fullscreenBtn.Visibility = Visibility.Visible;
                MediaPlayer.Stretch = Stretch.Uniform;
            }
        }

        private void fullscreenBtn_ManipulationStarted(object sender, ManipulationStartedEventArgs e)
        {
            (sender as Image).Opacity = .5;
        }

        /// <summary>
        /// A fixed 800 by 480 box filled with UniformToFill covers the whole area and crops
        /// whatever overflows.
        /// </summary>
        private void fullscreenBtn_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            (sender as Image).Opacity = 1;
            Point p = e.TotalManipulation.Translation;
            if (p.X == 0 && e.TotalManipulation.Translation.Y == 0)
            {
                MediaPlayer.Width = 800;
                MediaPlayer.Height = 480;
                smallscreenBtn.Visibility = Visibility.Visible;
                fullscreenBtn.Visibility = Visibility.Collapsed;
                MediaPlayer.Stretch = Stretch.UniformToFill;
            }
        }

        #endregion
    }


}
