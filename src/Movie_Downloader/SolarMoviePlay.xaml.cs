/*
 * Plays one movie on a phone page, either as a direct mp4 in the MediaElement or as an FLV stream
 * that the FlvMediaStreamSource parser feeds into it. On arrival the page hooks frame events, a
 * one-second timer, and the parser and VideoServerHandlers callbacks, then GetMovieLink loads a
 * play page in a hidden browser and attaches a LoadCompleted handler chosen by the server name.
 * GetMovieLinkCompleted later receives the resolved link and starts playback along the path given
 * by movieType. Progress from the parser, or from the timer for mp4, moves the slider and updates
 * the static lastPosition, which the back key writes into the recent list and saves through
 * App.SaveHistory. Leaving the page unhooks the events, stops the timer, advances
 * VideoServerHandlers.Count and stops streaming.
 */
#pragma warning disable 108

using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Movie_Downloader
{
    public partial class SolarMoviePlay : Microsoft.Phone.Controls.PhoneApplicationPage
    {
        /// <summary>
        /// These fields are static, so they outlive any one page instance and can be set before
        /// navigating here. id and server are only used when no ServerItems entry is selected
        /// (SelectedMovieID below zero), and then they also pick which recent entries the back key
        /// updates.
        /// </summary>
        public static string id = string.Empty;
        public static string server = string.Empty;
        /// <summary>
        /// Picks the playback path in GetMovieLinkCompleted: ".mp4" plays directly with a resume
        /// seek, ".flv" streams from lastPosition, and any other value, including empty, streams
        /// FLV from the start.
        /// </summary>
        public static string movieType = string.Empty;

        /// <summary>
        /// -1 means no position is recorded. OnPlayingProgress sets it from PROGRESS_PLAYING
        /// reports, in whole seconds on the mp4 path. The back key writes history only when it is
        /// zero or more.
        /// </summary>
        public static long lastPosition = -1;
        /// <summary>
        /// Set by every slider ValueChanged and cleared when a drag starts, so on release it tells
        /// whether the thumb actually moved.
        /// </summary>
        private bool ProgressChanged;
        /// <summary>
        /// True while the user drags the slider or an FLV seek is pending. It blocks progress
        /// reports so the thumb stays under the finger. It is cleared on an unmoved release, on an
        /// mp4 seek, on START_PLAYING or on SEEKING_ERR.
        /// </summary>
        private bool IsSeeking;
        /// <summary>
        /// Created and started in OnNavigatedTo and stopped on leaving. It drives progress only for
        /// mp4, where the parser sends no reports.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer timer;

        // Constructor
        public SolarMoviePlay()
        {
            try
            {
                InitializeComponent();

                // Binds the page to the shared App.ViewModel, the same object whose MediaStatus,
                // MovieType and MovieLink the handlers below write.
                DataContext = App.ViewModel;
            }
            catch { }
        }
        /// <summary>
        /// Records the watch position in history before leaving. If a server item is selected, a
        /// new recent entry goes to the top. If not, existing entries matching id and server get
        /// the new position. Either way history is saved only when a position exists. The cleanup
        /// then matches OnNavigatedFrom.
        /// </summary>
        protected override void OnBackKeyPress(System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                if (lastPosition >= 0)
                {
                    if (App.ViewModel.SelectedMovieID >= 0)
                    {
                        ItemViewModel newItem = new ItemViewModel();
                        newItem.LineOne = App.ViewModel.MovieTitle;
                        newItem.LineTwo = App.ViewModel.MovieThumb;
                        newItem.MovieType = App.ViewModel.MovieType;
                        // LineThree stores the server name and MovieID the item id. The else
                        // branch later matches on exactly these two fields.
                        newItem.LineThree = App.ViewModel.ServerItems[App.ViewModel.SelectedMovieID].LineOne;
                        newItem.MovieID = App.ViewModel.ServerItems[App.ViewModel.SelectedMovieID].MovieID;
                        newItem.PageName = "solarmovie.eu";
                        // ID is the count before insertion. With 5 entries, the new one gets ID 5
                        // even though it sits at index 0.
                        newItem.ID = App.ViewModel.RecentItems.Count;
                        newItem.Value = lastPosition;
                        // At 16 entries the last one is removed before inserting, so a list of 16
                        // stays at 16, with the new entry first.
                        if (App.ViewModel.RecentItems.Count >= 16)
                            App.ViewModel.RecentItems.RemoveAt(App.ViewModel.RecentItems.Count - 1);
                        App.ViewModel.RecentItems.Insert(0, newItem);
                    }
                    else
                    {
                        // Every matching entry is updated, not only the first. With no match
                        // nothing changes, but history is still saved below.
                        for (int i = 0; i < App.ViewModel.RecentItems.Count; i++)
                        {
                            if (App.ViewModel.RecentItems[i].MovieID == id && App.ViewModel.RecentItems[i].LineThree == server)
                            {
                                App.ViewModel.RecentItems[i].Value = lastPosition;
                            }
                        }
                    }
                    App.SaveHistory();
                }
                // Removing with new delegate instances works because delegate equality compares
                // target and method. This pairs with the subscriptions in OnNavigatedTo, so a
                // later page instance does not receive this page's events.
                Microsoft.Phone.Controls.PhoneApplicationFrame frame = (Application.Current as App).RootFrame;
                frame.Obscured -= new EventHandler<Microsoft.Phone.Controls.ObscuredEventArgs>(OnObscured);
                frame.Unobscured -= new EventHandler(Unobscured);
                timer.Stop();
                // Advances VideoServerHandlers.Count past the Current value GetMovieLink took for
                // this page's lookup.
                VideoServerHandlers.Count++;
                MediaParsers.FlvMediaStreamSource.StopStreaming();
                // Runs after the cleanup. e.Cancel is never set, so the back navigation goes
                // ahead, and OnNavigatedFrom then runs as well and advances Count a second time.
                base.OnBackKeyPress(e);
            }
            catch { }
        }

        /// <summary>
        /// Feeds mp4 progress through the same OnPlayingProgress path the FLV parser uses, in whole
        /// seconds. At position 83.7 s with duration 5400.2 s, it reports read 83 and total 5400,
        /// which updates the slider and lastPosition.
        /// </summary>
        private void timer_Tick(object sender, EventArgs args)
        {
            try
            {
                if (App.ViewModel.MovieType.Contains("mp4"))
                {
                    TimeSpan pos = MediaPlayer.Position;
                    // A zero position is skipped, so a saved lastPosition is not overwritten with
                    // 0 before the resume seek in MediaPlayer_CurrentStateChanged happens.
                    if (pos.TotalMilliseconds > 0)
                    {
                        OnPlayingProgress(MediaParsers.MEDIAMODE.PROGRESS_PLAYING, (long)MediaPlayer.Position.TotalSeconds, (long)MediaPlayer.NaturalDuration.TimeSpan.TotalSeconds);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Raised when the frame is covered, for example by the lock screen or a call. Active or
        /// buffering playback is paused and the overlay is shown with the Play button, so the state
        /// matches what the user sees on return.
        /// </summary>
        private void OnObscured(object sender, Microsoft.Phone.Controls.ObscuredEventArgs e)
        {
            if (MediaPlayer.CurrentState == System.Windows.Media.MediaElementState.Playing || MediaPlayer.CurrentState == System.Windows.Media.MediaElementState.Buffering)
            {
                BufferGrid.Visibility = System.Windows.Visibility.Visible;
                PausePlayGrid.Visibility = System.Windows.Visibility.Visible;
                PlayButton.Visibility = System.Windows.Visibility.Visible;
                PauseButton.Visibility = System.Windows.Visibility.Collapsed;
                MediaPlayer.Pause();
            }
        }
        /// <summary>
        /// Playback does not resume on its own here. If the player is paused, the overlay shows
        /// Play so the user restarts it.
        /// </summary>
        private void Unobscured(object sender, EventArgs e)
        {
            if (MediaPlayer.CurrentState == System.Windows.Media.MediaElementState.Paused)
            {
                BufferGrid.Visibility = System.Windows.Visibility.Visible;
                PausePlayGrid.Visibility = System.Windows.Visibility.Visible;
                PlayButton.Visibility = System.Windows.Visibility.Visible;
                PauseButton.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Order matters: parser callbacks and link handlers must be in place before GetMovieLink
        /// starts a lookup whose results come back through them.
        /// </summary>
        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            try
            {
                Microsoft.Phone.Controls.PhoneApplicationFrame frame = (Application.Current as App).RootFrame;
                frame.Obscured += new EventHandler<Microsoft.Phone.Controls.ObscuredEventArgs>(OnObscured);
                frame.Unobscured += new EventHandler(Unobscured);
                // Lets the MediaElement collect ten seconds of media before it starts or resumes
                // playing.
                MediaPlayer.BufferingTime = TimeSpan.FromSeconds(10);
                timer = new System.Windows.Threading.DispatcherTimer();
                timer.Interval = new TimeSpan(0, 0, 0, 1);
                timer.Tick += new EventHandler(timer_Tick);
                timer.Start();
                // Stops any earlier stream and playback in the static parser before this page
                // installs its callbacks, so leftover reports do not land in a fresh session.
                MediaParsers.FlvMediaStreamSource.StopStreaming();
                MediaParsers.FlvMediaStreamSource.StopPlaying();
                // These callbacks are static, so the most recent page instance receives them. The
                // handlers move their work onto the UI thread with Dispatcher.BeginInvoke.
                MediaParsers.FlvMediaStreamSource.fnBuffering = new MediaParsers.CallbackBuffering(OnBuffering);
                MediaParsers.FlvMediaStreamSource.fnError = new MediaParsers.CallbackError(OnStreamingError);
                MediaParsers.FlvMediaStreamSource.fnPlaying = new MediaParsers.CallbackPlaying(OnPlayingProgress);
                VideoServerHandlers.GetMovieLinkCompleted = new GETMOVIELINKCOMPLETED(GetMovieLinkCompleted);
                VideoServerHandlers.SetScanningStatus = new SETSCANNINGSTATUS(SetScanningStatus);
                if (App.ViewModel.SelectedMovieID >= 0)
                {
                    // Back in the app, the movie goes on from its position, in the type it played.
                    if (e.NavigationMode == System.Windows.Navigation.NavigationMode.New)
                    {
                        // A fresh selection drops any resume data. With movieType empty,
                        // GetMovieLinkCompleted takes the default FLV path starting from zero.
                        server = string.Empty;
                        id = string.Empty;
                        movieType = string.Empty;
                        lastPosition = -1;
                    }
                    else if (lastPosition >= 0)
                    {
                        // The saved type is reused so GetMovieLinkCompleted picks the resume path.
                        // When the navigation is not New and no position exists, movieType keeps
                        // whatever value it already held.
                        movieType = App.ViewModel.MovieType;
                    }
                    GetMovieLink(App.ViewModel.ServerItems[App.ViewModel.SelectedMovieID].MovieID, App.ViewModel.ServerItems[App.ViewModel.SelectedMovieID].LineOne);
                }
                else
                {
                    // Uses the static id and server set before navigating here.
                    GetMovieLink(id, server);
                }
                // Resets the buffered counter and shows the buffer overlay, with the play/pause
                // controls hidden until playback reaches the Playing state.
                TextBuffered.Text = "(0KB)";
                this.BufferGrid.Visibility = System.Windows.Visibility.Visible;
                this.PausePlayGrid.Visibility = System.Windows.Visibility.Collapsed;
                base.OnNavigatedTo(e);
            }
            catch { }
        }

        /// <summary>
        /// Runs for every navigation away from the page, including the one that follows a back key
        /// press. Unlike the back key, it writes no history.
        /// </summary>
        protected override void OnNavigatedFrom(System.Windows.Navigation.NavigationEventArgs e)
        {
            try
            {
                Microsoft.Phone.Controls.PhoneApplicationFrame frame = (Application.Current as App).RootFrame;
                frame.Obscured -= new EventHandler<Microsoft.Phone.Controls.ObscuredEventArgs>(OnObscured);
                frame.Unobscured -= new EventHandler(Unobscured);
                this.timer.Stop();
                VideoServerHandlers.Count++;
                MediaParsers.FlvMediaStreamSource.StopStreaming();
                base.OnNavigatedFrom(e);
            }
            catch { }
        }

        /// <summary>
        /// The dispatcher hop lets the parser or the timer call this from any thread. What read and
        /// total mean depends on mode. For PROGRESS_PLAYING and START_PLAYING they are the slider
        /// value and maximum.
        /// </summary>
        public void OnPlayingProgress(MediaParsers.MEDIAMODE mode, long read, long total)
        {
            Deployment.Current.Dispatcher.BeginInvoke(new Action(delegate()
            {
                try
                {
                    // Progress is ignored during a drag so the thumb is not pulled away from the
                    // finger. A KEYFRAME_SEARCHING or START_SEEKING report still updates the
                    // status text.
                    if (mode == MediaParsers.MEDIAMODE.PROGRESS_PLAYING && !IsSeeking)
                    {
                        lastPosition = read;
                        PlayingProgress.Value = read;
                        PlayingProgress.Maximum = total;
                        PlayingProgress.IsHitTestVisible = true;
                        if (MediaPlayer.CurrentState != System.Windows.Media.MediaElementState.Paused)
                        {
                            App.ViewModel.MediaStatus = "Playing";
                        }
                        else
                        {
                            App.ViewModel.MediaStatus = "Paused";
                        }
                    }
                    else if (mode == MediaParsers.MEDIAMODE.KEYFRAME_SEARCHING)
                    {
                        App.ViewModel.MediaStatus = "Searching key frames";
                    }
                    else if (mode == MediaParsers.MEDIAMODE.START_SEEKING)
                    {

                        App.ViewModel.MediaStatus = "Seeking";
                        // A new seek restarts the downloaded counter that OnBuffering fills.
                        TextBuffered.Text = "(0KB)";
                    }
                    else if (mode == MediaParsers.MEDIAMODE.START_PLAYING)
                    {
                        // Ends a pending FLV seek. The slider is re-enabled and IsSeeking cleared,
                        // but lastPosition waits for the next PROGRESS_PLAYING report.
                        PlayingProgress.Value = read;
                        PlayingProgress.Maximum = total;
                        PlayingProgress.IsHitTestVisible = true;
                        if (MediaPlayer.CurrentState != System.Windows.Media.MediaElementState.Paused)
                        {
                            App.ViewModel.MediaStatus = "Playing";
                        }
                        else
                        {
                            App.ViewModel.MediaStatus = "Paused";
                        }
                        IsSeeking = false;
                    }
                }
                catch { }
            }));
        }

        /// <summary>
        /// IsSeeking is read on the calling thread before dispatching. During a seek, only
        /// PREPARE_BUFFERING reports get through, so progress text from the old position is
        /// dropped.
        /// </summary>
        public void OnBuffering(MediaParsers.BUFFERINGMODE mode, long downloaded, long total)
        {
            try
            {
                if (mode != MediaParsers.BUFFERINGMODE.PREPARE_BUFFERING && IsSeeking)
                {
                    return;
                }
                Deployment.Current.Dispatcher.BeginInvoke(new Action(delegate()
                {
                    try
                    {
                        // Hides the hidden-browser area shown during link scanning, since data is
                        // now arriving.
                        this.HiddenGrid.Visibility = System.Windows.Visibility.Collapsed;
                        if (mode == MediaParsers.BUFFERINGMODE.DOWNLOADED_BUFFERING)
                        {
                            // Shows whole kilobytes by integer division: 1536000 gives "(1500KB)".
                            TextBuffered.Text = "(" + (downloaded / 1024).ToString() + "KB)";
                        }
                        else if (MediaPlayer.CurrentState == System.Windows.Media.MediaElementState.Paused)
                        {
                            App.ViewModel.MediaStatus = "Paused";
                        }
                        else
                        {
                            // Integer percentage: downloaded 300 of total 1200 gives "Buffering
                            // 25(%)". A total of zero throws, which the inner catch absorbs, and
                            // the status stays as it was.
                            App.ViewModel.MediaStatus = "Buffering " + (((100 * downloaded) / total).ToString()) + "(%)";
                        }
                    }
                    catch { }
                }));
            }
            catch { }
        }

        private void MediaPlayer_CurrentStateChanged(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                if (MediaPlayer.CurrentState == System.Windows.Media.MediaElementState.Playing)
                {
                    // Tag is "FirstTime" only after the mp4 start in GetMovieLinkCompleted, so the
                    // saved position is applied once on the first Playing state. FLV resumes
                    // through StartStreamingFrom instead.
                    if ((string)MediaPlayer.Tag == "FirstTime" && lastPosition >= 0)
                    {
                        MediaPlayer.Position = TimeSpan.FromSeconds((double)lastPosition);
                    }
                    // Clearing the Tag keeps later Playing transitions, such as after a pause,
                    // from jumping back to the saved position.
                    MediaPlayer.Tag = string.Empty;
                    // Only a visible overlay gets its button switched to Pause. A hidden overlay
                    // stays hidden.
                    if (BufferGrid.Visibility == System.Windows.Visibility.Visible)
                    {
                        PausePlayGrid.Visibility = System.Windows.Visibility.Visible;
                        PlayButton.Visibility = System.Windows.Visibility.Collapsed;
                        PauseButton.Visibility = System.Windows.Visibility.Visible;
                    }
                    if (App.ViewModel.MovieType.Contains("mp4"))
                    {
                        // For mp4, the slider range comes from the media duration in seconds. For
                        // FLV it comes from the totals the parser reports.
                        PlayingProgress.Maximum = MediaPlayer.NaturalDuration.TimeSpan.TotalSeconds;
                    }
                    App.ViewModel.MediaStatus = "Playing";
                }
                else if (MediaPlayer.CurrentState == System.Windows.Media.MediaElementState.Closed)
                {
                    PausePlayGrid.Visibility = System.Windows.Visibility.Collapsed;
                }
                else if (MediaPlayer.CurrentState == System.Windows.Media.MediaElementState.Buffering)
                {
                    // Media is loading, so the scanning area is no longer needed.
                    this.HiddenGrid.Visibility = System.Windows.Visibility.Collapsed;
                    App.ViewModel.MediaStatus = "Buffering";
                }
            }
            catch { }
        }

        /// <summary>
        /// Parser errors are handled on the UI thread. A seek failure keeps the page open. No video
        /// or an unsupported codec returns to the previous page. A format error retries the same
        /// link as mp4.
        /// </summary>
        private void OnStreamingError(MediaParsers.MEDIAERR error)
        {
            Deployment.Current.Dispatcher.BeginInvoke(new Action(delegate()
            {
                try
                {
                    if (error == MediaParsers.MEDIAERR.SEEKING_ERR)
                    {
                        // Undoes the slider lock set when an FLV seek began, so the user can try
                        // again.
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
                        // Plays MovieLink directly in the MediaElement. Setting MovieType to
                        // ".mp4" hands progress to the timer. No "FirstTime" Tag is set, so this
                        // start does not seek to lastPosition.
                        this.TextBuffered.Visibility = System.Windows.Visibility.Collapsed;
                        App.ViewModel.MovieType = ".mp4";
                        App.ViewModel.MediaStatus = "Connecting to the video server";
                        MediaPlayer.Source = new Uri(App.ViewModel.MovieLink);
                        MediaPlayer.Play();
                    }
                }
                catch { }
            }));
        }

        /// <summary>
        /// Passes resolver progress text to the status shown on the page.
        /// </summary>
        private void SetScanningStatus(string status)
        {
            try
            {
                App.ViewModel.MediaStatus = status;
            }
            catch { }
        }
        /// <summary>
        /// A null link and any exception both end in the same message and a return to the previous
        /// page.
        /// </summary>
        private void GetMovieLinkCompleted(string link)
        {
            try
            {
                if (link != null)
                {
                    App.ViewModel.MovieLink = link;
                    if (movieType == ".mp4")
                    {
                        this.TextBuffered.Visibility = System.Windows.Visibility.Collapsed;
                        App.ViewModel.MovieType = ".mp4";
                        App.ViewModel.MediaStatus = "Loading video...";
                        // Marks the first Playing state so MediaPlayer_CurrentStateChanged seeks
                        // to lastPosition.
                        MediaPlayer.Tag = "FirstTime";
                        MediaPlayer.Source = new Uri(link);
                        MediaPlayer.Play();
                    }
                    else if (movieType == ".flv")
                    {
                        this.TextBuffered.Visibility = System.Windows.Visibility.Visible;
                        App.ViewModel.MovieType = ".flv";
                        App.ViewModel.MediaStatus = "Loading video...";
                        MediaPlayer.Tag = string.Empty;
                        // The parser starts streaming into the MediaElement from lastPosition
                        // instead of from the start.
                        MediaParsers.FlvMediaStreamSource.StartStreamingFrom(MediaPlayer, link, lastPosition);
                    }
                    else
                    {
                        this.TextBuffered.Visibility = System.Windows.Visibility.Visible;
                        App.ViewModel.MovieType = ".flv";
                        App.ViewModel.MediaStatus = "Loading video...";
                        MediaPlayer.Tag = string.Empty;
                        // The default path. It is taken when movieType is empty, as after a fresh
                        // navigation, and it always plays from the beginning.
                        MediaParsers.FlvMediaStreamSource.StartStreaming(MediaPlayer, link);
                    }
                }
                else
                {
                    MessageBox.Show("No video found", "Flash Cinema", MessageBoxButton.OK);
                    NavigationService.GoBack();
                }
            }
            catch
            {
                MessageBox.Show("No video found", "Flash Cinema", MessageBoxButton.OK);
                NavigationService.GoBack();
            }
        }
        /// <summary>
        /// The parameters shadow the static id and server. Hosts are tested in order by
        /// case-insensitive substring, and the first match wins. Each branch shows the scanning
        /// area, sets a status naming the step total, tags the browser with "&lt;host&gt;-step-1",
        /// attaches that host's LoadCompleted handler and navigates to the play page for id. A
        /// server that matches no branch starts nothing, and the scanning area stays visible with
        /// no link arriving.
        /// </summary>
        private void GetMovieLink(string id, string server)
        {
            try
            {
                HiddenGrid.Visibility = System.Windows.Visibility.Visible;
                // Takes the current Count as this lookup's number and advances it. With Count 7,
                // Current becomes 7 and Count 8.
                VideoServerHandlers.Current = VideoServerHandlers.Count++;
                // A null server throws here, and the catch below shows the message and goes back.
                if (server.ToLower().Contains("filenuke"))
                {
                    App.ViewModel.MediaStatus = "Scanning " + server + " for videos: step 1/4";
                    // The Tag names the host and step next to the handler attached on the
                    // following line. Handlers are added on each call and none are removed in this
                    // method.
                    HiddenBrowser.Tag = "filenuke-step-1";
                    HiddenBrowser.LoadCompleted += new System.Windows.Navigation.LoadCompletedEventHandler(VideoServerHandlers.FileNuke_EventHandler);
                    HiddenBrowser.Navigate(new Uri("http://solarmovie.eu/link/play/" + id));
                }
                else if (server.ToLower().Contains("nowvideo"))
                {
                    App.ViewModel.MediaStatus = "Scanning " + server + " for videos: step 1/3";
                    HiddenBrowser.Tag = "nowvideo-step-1";
                    HiddenBrowser.LoadCompleted += new System.Windows.Navigation.LoadCompletedEventHandler(VideoServerHandlers.NowVideo_EventHandler);
                    HiddenBrowser.Navigate(new Uri("http://solarmovie.eu/link/play/" + id));
                }
                else if (server.ToLower().Contains("clickto"))
                {
                    App.ViewModel.MediaStatus = "Scanning " + server + " for videos: step 1/5";
                    HiddenBrowser.Tag = "clicktoview-step-1";
                    HiddenBrowser.LoadCompleted += new System.Windows.Navigation.LoadCompletedEventHandler(VideoServerHandlers.ClickToView_EventHandler);
                    HiddenBrowser.Navigate(new Uri("http://solarmovie.eu/link/play/" + id));
                }
                else if (server.ToLower().Contains("vidbux"))
                {
                    App.ViewModel.MediaStatus = "Scanning " + server + " for videos: step 1/4";
                    HiddenBrowser.Tag = "vidbux-step-1";
                    HiddenBrowser.LoadCompleted += new System.Windows.Navigation.LoadCompletedEventHandler(VideoServerHandlers.VidBux_EventHandler);
                    HiddenBrowser.Navigate(new Uri("http://solarmovie.eu/link/play/" + id));
                }
                else if (server.ToLower().Contains("putlocker"))
                {
                    App.ViewModel.MediaStatus = "Scanning " + server + " for videos: step 1/5";
                    HiddenBrowser.Tag = "putlocker-step-1";
                    HiddenBrowser.LoadCompleted += new System.Windows.Navigation.LoadCompletedEventHandler(VideoServerHandlers.PutLocker_EventHandler);
                    HiddenBrowser.Navigate(new Uri("http://solarmovie.eu/link/play/" + id));
                }
                else if (server.ToLower().Contains("allmyvideo"))
                {
                    App.ViewModel.MediaStatus = "Scanning " + server + " for videos: step 1/4";
                    HiddenBrowser.Tag = "allmyvideo-step-1";
                    HiddenBrowser.LoadCompleted += new System.Windows.Navigation.LoadCompletedEventHandler(VideoServerHandlers.AllMyVideo_EventHandler);
                    HiddenBrowser.Navigate(new Uri("http://solarmovie.eu/link/play/" + id));
                }
                else if (server.ToLower().Contains("vidxden"))
                {
                    App.ViewModel.MediaStatus = "Scanning " + server + " for videos: step 1/4";
                    HiddenBrowser.Tag = "vidxden-step-1";
                    HiddenBrowser.LoadCompleted += new System.Windows.Navigation.LoadCompletedEventHandler(VideoServerHandlers.VidXDen_EventHandler);
                    HiddenBrowser.Navigate(new Uri("http://solarmovie.eu/link/play/" + id));
                }
                else if (server.ToLower().Contains("nosvideo"))
                {
                    App.ViewModel.MediaStatus = "Scanning " + server + " for videos: step 1/5";
                    HiddenBrowser.Tag = "nosvideo-step-1";
                    HiddenBrowser.LoadCompleted += new System.Windows.Navigation.LoadCompletedEventHandler(VideoServerHandlers.NosVideo_EventHandler);
                    HiddenBrowser.Navigate(new Uri("http://solarmovie.eu/link/play/" + id));
                }
                else if (server.ToLower().Contains("sockshare"))
                {
                    App.ViewModel.MediaStatus = "Scanning " + server + " for videos: step 1/5";
                    HiddenBrowser.Tag = "sockshare-step-1";
                    HiddenBrowser.LoadCompleted += new System.Windows.Navigation.LoadCompletedEventHandler(VideoServerHandlers.SockShare_EventHandler);
                    HiddenBrowser.Navigate(new Uri("http://solarmovie.eu/link/play/" + id));
                }
                else if (server.ToLower().Contains("novamov"))
                {
                    App.ViewModel.MediaStatus = "Scanning " + server + " for videos: step 1/3";
                    HiddenBrowser.Tag = "novamov-step-1";
                    HiddenBrowser.LoadCompleted += new System.Windows.Navigation.LoadCompletedEventHandler(VideoServerHandlers.NovaMov_EventHandler);
                    HiddenBrowser.Navigate(new Uri("http://solarmovie.eu/link/play/" + id));
                }
                else if (server.ToLower().Contains("videoweed"))
                {
                    App.ViewModel.MediaStatus = "Scanning " + server + " for videos: step 1/3";
                    HiddenBrowser.Tag = "videoweed-step-1";
                    HiddenBrowser.LoadCompleted += new System.Windows.Navigation.LoadCompletedEventHandler(VideoServerHandlers.VideoWeed_EventHandler);
                    HiddenBrowser.Navigate(new Uri("http://solarmovie.eu/link/play/" + id));
                }
                else if (server.ToLower().Contains("movshare"))
                {
                    App.ViewModel.MediaStatus = "Scanning " + server + " for videos: step 1/3";
                    HiddenBrowser.Tag = "movshare-step-1";
                    HiddenBrowser.LoadCompleted += new System.Windows.Navigation.LoadCompletedEventHandler(VideoServerHandlers.MovShare_EventHandler);
                    HiddenBrowser.Navigate(new Uri("http://solarmovie.eu/link/play/" + id));
                }
                else if (server.ToLower().Contains("divxstage"))
                {
                    App.ViewModel.MediaStatus = "Scanning " + server + " for videos: step 1/3";
                    HiddenBrowser.Tag = "divxstage-step-1";
                    HiddenBrowser.LoadCompleted += new System.Windows.Navigation.LoadCompletedEventHandler(VideoServerHandlers.DivxStage_EventHandler);
                    HiddenBrowser.Navigate(new Uri("http://solarmovie.eu/link/play/" + id));
                }
                else if (server.ToLower().Contains("flashx"))
                {
                    App.ViewModel.MediaStatus = "Scanning " + server + " for videos: step 1/3";
                    HiddenBrowser.Tag = "flashx-step-1";
                    HiddenBrowser.LoadCompleted += new System.Windows.Navigation.LoadCompletedEventHandler(VideoServerHandlers.Flashx_EventHandler);
                    HiddenBrowser.Navigate(new Uri("http://solarmovie.eu/link/play/" + id));
                }
                else if (server.ToLower().Contains("played"))
                {
                    App.ViewModel.MediaStatus = "Scanning " + server + " for videos: step 1/4";
                    HiddenBrowser.Tag = "played-step-1";
                    HiddenBrowser.LoadCompleted += new System.Windows.Navigation.LoadCompletedEventHandler(VideoServerHandlers.PlayedTo_EventHandler);
                    HiddenBrowser.Navigate(new Uri("http://solarmovie.eu/link/play/" + id));
                }
            }
            catch
            {
                MessageBox.Show("No video found", "Flash Cinema", MessageBoxButton.OK);
                NavigationService.GoBack();
            }
        }

        /// <summary>
        /// Any failed load in the hidden browser ends the lookup with the same message and a
        /// return.
        /// </summary>
        private void HiddenBrowser_NavigationFailed(object sender, System.Windows.Navigation.NavigationFailedEventArgs e)
        {
            try
            {
                MessageBox.Show("No video found", "Flash Cinema", MessageBoxButton.OK);
                NavigationService.GoBack();
            }
            catch { }
        }

        #region GUI Events
        /// <summary>
        /// Dims the pressed panel. Its completed handler restores full opacity.
        /// </summary>
        private void Play_ManipulationStarted(object sender, System.Windows.Input.ManipulationStartedEventArgs e)
        {
            try
            {
                (sender as StackPanel).Opacity = 0.5;
            }
            catch { }
        }
        private void Play_ManipulationCompleted(object sender, System.Windows.Input.ManipulationCompletedEventArgs e)
        {
            try
            {
                (sender as StackPanel).Opacity = 1;
                // Only a manipulation with zero translation counts as a tap. It is marked handled
                // so the layout root's tap handler does not also toggle the overlay. A drag is
                // left unhandled.
                System.Windows.Point pt = e.TotalManipulation.Translation;
                if (pt.X == 0)
                    if (e.TotalManipulation.Translation.Y == 0)
                    {
                        e.Handled = true;
                    }
            }
            catch { }
        }

        /// <summary>
        /// A tap on the page toggles the overlay. If visible, both grids hide. If hidden, the
        /// buffer grid shows, and the play/pause grid shows unless the media is closed, offering
        /// Play when paused and Pause otherwise.
        /// </summary>
        private void LayoutRoot_ManipulationCompleted(object sender, System.Windows.Input.ManipulationCompletedEventArgs e)
        {
            try
            {
                System.Windows.Point pt = e.TotalManipulation.Translation;
                if (pt.X == 0)
                    if (e.TotalManipulation.Translation.Y == 0)
                    {
                        if (BufferGrid.Visibility == System.Windows.Visibility.Visible)
                        {
                            BufferGrid.Visibility = System.Windows.Visibility.Collapsed;
                            PausePlayGrid.Visibility = System.Windows.Visibility.Collapsed;
                        }
                        else
                        {
                            BufferGrid.Visibility = System.Windows.Visibility.Visible;
                            if (MediaPlayer.CurrentState == System.Windows.Media.MediaElementState.Closed)
                            {
                                PausePlayGrid.Visibility = System.Windows.Visibility.Collapsed;
                            }
                            else if (BufferGrid.Visibility == System.Windows.Visibility.Visible)
                            {
                                PausePlayGrid.Visibility = System.Windows.Visibility.Visible;
                                if (MediaPlayer.CurrentState == System.Windows.Media.MediaElementState.Paused)
                                {
                                    PlayButton.Visibility = System.Windows.Visibility.Visible;
                                    PauseButton.Visibility = System.Windows.Visibility.Collapsed;
                                }
                                else
                                {
                                    PlayButton.Visibility = System.Windows.Visibility.Collapsed;
                                    PauseButton.Visibility = System.Windows.Visibility.Visible;
                                }
                            }
                        }
                    }
            }
            catch { }
        }

        /// <summary>
        /// On release after a real move, FLV locks the slider and asks the parser to seek.
        /// IsSeeking then stays true until START_PLAYING or SEEKING_ERR. mp4 jumps directly in
        /// whole seconds: 3725.6 becomes TimeSpan(0,0,3725), which is 1:02:05.
        /// </summary>
        private void PlayingProgress_ManipulationCompleted(object sender, System.Windows.Input.ManipulationCompletedEventArgs e)
        {
            try
            {
                if (ProgressChanged)
                {
                    if (App.ViewModel.MovieType.Contains("flv"))
                    {
                        PlayingProgress.IsHitTestVisible = false;
                        MediaParsers.FlvMediaStreamSource.StartSeeking((long)PlayingProgress.Value, null);
                    }
                    else
                    {
                        App.ViewModel.MediaStatus = "Playing";
                        IsSeeking = false;
                        MediaPlayer.Position = new TimeSpan(0, 0, (int)PlayingProgress.Value);
                    }
                }
                else
                {
                    // A touch that never moved the thumb simply ends the seek state.
                    IsSeeking = false;
                }
                // Marked handled so releasing the slider does not toggle the overlay.
                e.Handled = true;
            }
            catch { }
        }

        private void PlayingProgress_ManipulationStarted(object sender, System.Windows.Input.ManipulationStartedEventArgs e)
        {
            try
            {
                // Blocks progress reports for the whole drag and clears any ValueChanged left from
                // programmatic updates.
                IsSeeking = true;
                ProgressChanged = false;
            }
            catch { }
        }

        /// <summary>
        /// Also fires when OnPlayingProgress sets the value. In that case IsSeeking is false and
        /// only ProgressChanged is set, and the next drag start clears it.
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
        /// A tap queues a background download of the resolved link, with thumbnail, title and type,
        /// but only while the media is buffering or playing, so a link is known to be loaded.
        /// </summary>
        private void Image_ManipulationCompleted(object sender, System.Windows.Input.ManipulationCompletedEventArgs e)
        {
            try
            {
                (sender as Image).Opacity = 1;
                System.Windows.Point pt = e.TotalManipulation.Translation;
                if (pt.X == 0)
                    if (e.TotalManipulation.Translation.Y == 0)
                    {
                        if (MediaPlayer.CurrentState == System.Windows.Media.MediaElementState.Buffering || MediaPlayer.CurrentState == System.Windows.Media.MediaElementState.Playing)
                        {
                            Downloader.AddBackgroundTransfer(App.ViewModel.MovieLink, App.ViewModel.MovieThumb, App.ViewModel.MovieTitle, App.ViewModel.MovieType);
                        }
                        else
                        {
                            MessageBox.Show("The movie is not ready, please try again later.", "Flash Cinema", MessageBoxButton.OK);
                        }
                    }
                // Marked handled even after a drag, so touching this image never toggles the
                // overlay.
                e.Handled = true;
            }
            catch { }
        }
        private void Image_ManipulationStarted(object sender, System.Windows.Input.ManipulationStartedEventArgs e)
        {
            try
            {
                (sender as Image).Opacity = 0.5;
            }
            catch { }
        }
        /// <summary>
        /// Dims the Play image while it is pressed.
        /// </summary>
        private void PlayButton_ManipulationStarted(object sender, System.Windows.Input.ManipulationStartedEventArgs e)
        {
            try
            {
                (sender as Image).Opacity = 0.5;
            }
            catch { }
        }

        /// <summary>
        /// A tap switches the overlay to Pause and resumes the MediaElement, whether it plays an
        /// mp4 or the FLV stream source.
        /// </summary>
        private void PlayButton_ManipulationCompleted(object sender, System.Windows.Input.ManipulationCompletedEventArgs e)
        {
            try
            {
                (sender as Image).Opacity = 1;
                System.Windows.Point pt = e.TotalManipulation.Translation;
                if (pt.X == 0)
                    if (e.TotalManipulation.Translation.Y == 0)
                    {
                        PlayButton.Visibility = System.Windows.Visibility.Collapsed;
                        PauseButton.Visibility = System.Windows.Visibility.Visible;
                        MediaPlayer.Play();
                    }
                e.Handled = true;
            }
            catch { }
        }

        /// <summary>
        /// Dims the Pause image while it is pressed.
        /// </summary>
        private void PauseButton_ManipulationStarted(object sender, System.Windows.Input.ManipulationStartedEventArgs e)
        {
            try
            {
                (sender as Image).Opacity = 0.5;
            }
            catch { }
        }

        /// <summary>
        /// A tap pauses playback and shows Play. OnPlayingProgress then reports "Paused" from the
        /// player state.
        /// </summary>
        private void PauseButton_ManipulationCompleted(object sender, System.Windows.Input.ManipulationCompletedEventArgs e)
        {
            try
            {
                (sender as Image).Opacity = 1;
                System.Windows.Point pt = e.TotalManipulation.Translation;
                if (pt.X == 0)
                    if (e.TotalManipulation.Translation.Y == 0)
                    {
                        PlayButton.Visibility = System.Windows.Visibility.Visible;
                        PauseButton.Visibility = System.Windows.Visibility.Collapsed;
                        MediaPlayer.Pause();
                    }
                e.Handled = true;
            }
            catch { }
        }

        /// <summary>
        /// Dims the small-screen button while it is pressed.
        /// </summary>
        private void smallscreenBtn_ManipulationStarted(object sender, ManipulationStartedEventArgs e)
        {
            (sender as Image).Opacity = 0.5;
        }

        /// <summary>
        /// A tap sets width to 800 and height to NaN, which lets layout choose the height, and
        /// Uniform scaling keeps the whole picture visible. The buttons swap so that full screen is
        /// offered next.
        /// </summary>
        private void smallscreenBtn_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            (sender as Image).Opacity = 1;
            System.Windows.Point pt = e.TotalManipulation.Translation;
            if (pt.X == 0)
                if (e.TotalManipulation.Translation.Y == 0)
                {
                    MediaPlayer.Width = 800;
                    MediaPlayer.Height = double.NaN;
                    smallscreenBtn.Visibility = System.Windows.Visibility.Collapsed;
                    fullscreenBtn.Visibility = System.Windows.Visibility.Visible;
                    MediaPlayer.Stretch = System.Windows.Media.Stretch.Uniform;
                }
        }

        /// <summary>
        /// Dims the full-screen button while it is pressed.
        /// </summary>
        private void fullscreenBtn_ManipulationStarted(object sender, ManipulationStartedEventArgs e)
        {
            (sender as Image).Opacity = 0.5;
        }

        /// <summary>
        /// A tap fixes the player at 800x480, and UniformToFill fills that area, cropping any part
        /// of the picture whose shape differs. The buttons swap so that small screen is offered
        /// next.
        /// </summary>
        private void fullscreenBtn_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            (sender as Image).Opacity = 1;
            System.Windows.Point pt = e.TotalManipulation.Translation;
            if (pt.X == 0)
                if (e.TotalManipulation.Translation.Y == 0)
                {
                    MediaPlayer.Width = 800;
                    MediaPlayer.Height = 480;
                    smallscreenBtn.Visibility = System.Windows.Visibility.Visible;
                    fullscreenBtn.Visibility = System.Windows.Visibility.Collapsed;
                    MediaPlayer.Stretch = System.Windows.Media.Stretch.UniformToFill;
                }
        }
        #endregion
    }
}
