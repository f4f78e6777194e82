/*
 * Plays a movie in a phone page. On arrival it resolves a direct video link for the chosen host
 * and movie id by loading a host page in a hidden browser, then plays that link directly in the
 * MediaElement for mp4 or through the FLV stream source for anything else. Callbacks from the
 * stream source and the link resolver report progress, buffering, errors and status. They are
 * marshalled to the UI thread, where they drive the progress bar, the buffered-size label and the
 * view model's status text. The static id, server, movieType and lastPosition outlive the page
 * instance, so a resume from history or a return to the app can continue from a saved position.
 * The back key writes that position into the recent-items history. Leaving the page unhooks the
 * frame events, stops the timer, advances the lookup counter and stops streaming.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using System.Windows.Navigation;
using System.Windows.Resources;
using System.Windows.Threading;
using System.IO.IsolatedStorage;
using Microsoft.Phone.Shell;
using System.ComponentModel;
using System.Xml.Linq;
using Microsoft.Phone.Tasks;

namespace Movie_Downloader
{
    public partial class TubeplusPlay : PhoneApplicationPage
    {
        /// <summary>
        /// Static so they survive page instances. id and server name the movie to resolve when no
        /// server item is selected, movieType picks the player in GetMovieLinkCompleted, and
        /// lastPosition is the last playback position in seconds, where -1 means no position is
        /// known.
        /// </summary>
        public static string id = string.Empty, server = string.Empty, movieType = string.Empty;
        public static long lastPosition = -1;
        /// <summary>
        /// Set by PlayingProgress_ValueChanged and cleared when a drag starts, so
        /// PlayingProgress_ManipulationCompleted can tell a real drag from a plain tap on the bar.
        /// </summary>
        private bool ProgressChanged = false;
        /// <summary>
        /// True from the moment the user touches the progress bar until the seek is done: at once
        /// for mp4, or on START_PLAYING or SEEKING_ERR for flv. While it is set, playing-progress
        /// updates and all but PREPARE_BUFFERING updates are ignored, so they do not pull the
        /// slider back under the user's finger.
        /// </summary>
        private bool IsSeeking = false;
        /// <summary>
        /// Ticks once a second to poll the MediaElement position; only the mp4 path needs this,
        /// because the FLV stream source reports its own progress.
        /// </summary>
        DispatcherTimer timer;

        public TubeplusPlay()
        {
            try
            {
                InitializeComponent();
                // Gives the page the shared view model whose MovieType, MovieLink, MediaStatus and
                // history the handlers below read and write.
                DataContext = App.ViewModel;
            }
            catch 
            { }
        }

        /// <summary>
        /// Saves the playback position into history and then runs the same teardown as
        /// OnNavigatedFrom. Nothing is saved while lastPosition is still -1.
        /// </summary>
        protected override void OnBackKeyPress(System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                if (lastPosition >= 0)
                {
                    // A selected server item means the movie was picked fresh, so a new history
                    // entry is built at the front. Otherwise the movie came from history, and the
                    // entries for it are updated in place.
                    if (App.ViewModel.SelectedMovieID >= 0)
                    {
                        ItemViewModel movie = new ItemViewModel();
                        movie.LineOne = App.ViewModel.MovieTitle;
                        movie.LineTwo = App.ViewModel.MovieThumb;
                        movie.MovieType = App.ViewModel.MovieType;
                        movie.LineThree = App.ViewModel.ServerItems[App.ViewModel.SelectedMovieID].LineOne;
                        movie.MovieID = App.ViewModel.ServerItems[App.ViewModel.SelectedMovieID].MovieID;
                        movie.PageName = "tubeplus.me";
                        // The ID is the list count before insertion. For example, with 5 entries
                        // already present, the new entry gets ID 5 and sits at index 0.
                        movie.ID = App.ViewModel.RecentItems.Count;
                        movie.Value = lastPosition;
                        // Once the list holds 16 or more entries, the last one is removed before
                        // the insert, so this step never grows the list. At exactly 16 it stays at
                        // 16 with the newest entry first.
                        if (App.ViewModel.RecentItems.Count >= 16)
                        {
                            App.ViewModel.RecentItems.RemoveAt(App.ViewModel.RecentItems.Count - 1);
                        }
                        App.ViewModel.RecentItems.Insert(0, movie);
                    }
                    else
                    {
                        // Every entry whose movie id and server match is updated, not only the
                        // first one found.
                        for (int j = 0; j < App.ViewModel.RecentItems.Count; j++)
                        {
                            if (App.ViewModel.RecentItems[j].MovieID == id && App.ViewModel.RecentItems[j].LineThree == server)
                            {
                                App.ViewModel.RecentItems[j].Value = lastPosition;
                            }
                        }
                    }
                    // The history is written only when a position exists, so an aborted load
                    // leaves the saved history untouched.
                    App.SaveHistory();
                }

                PhoneApplicationFrame frame = (Application.Current as App).RootFrame;
                // Removing a new delegate for the same method and target detaches the handler that
                // OnNavigatedTo added. Without this step, later page instances would stack
                // handlers on the shared frame.
                frame.Obscured -= new EventHandler<ObscuredEventArgs>(OnObscured);
                frame.Unobscured -= new EventHandler(Unobscured);

                timer.Stop();
                // Advances the counter that GetMovieLink uses to number each lookup. After this,
                // Count no longer follows the value this page's lookup took.
                VideoServerHandlers.Count++;
                MediaParsers.FlvMediaStreamSource.StopStreaming();
                base.OnBackKeyPress(e);
            }
            catch
            { }
        }

        /// <summary>
        /// Reports mp4 progress on a one-second tick through the same OnPlayingProgress path that
        /// the FLV source uses.
        /// </summary>
        private void timer_Tick(object sender, EventArgs args)
        {
            try
            {
                if (App.ViewModel.MovieType.Contains("mp4"))
                {
                    TimeSpan pos = MediaPlayer.Position;
                    // Skips reporting until playback has actually moved. For example, at 95.7 s
                    // the position is passed as 95 and the duration is truncated to whole seconds
                    // the same way.
                    if (pos.TotalMilliseconds > 0)
                    {
                        OnPlayingProgress(MediaParsers.MEDIAMODE.PROGRESS_PLAYING, (long)MediaPlayer.Position.TotalSeconds, (long)MediaPlayer.NaturalDuration.TimeSpan.TotalSeconds);
                    }
                }
            }
            catch 
            { }
        }

        /// <summary>
        /// Runs when the shell covers the frame. If video is playing or buffering, it pauses and
        /// shows the overlay with the Play button, so the user resumes by hand.
        /// </summary>
        private void OnObscured(object sender, ObscuredEventArgs e)
        {
            if ((MediaPlayer.CurrentState == MediaElementState.Playing) || (MediaPlayer.CurrentState == MediaElementState.Buffering))
            {
                BufferGrid.Visibility = System.Windows.Visibility.Visible;
                PausePlayGrid.Visibility = System.Windows.Visibility.Visible;
                PlayButton.Visibility = System.Windows.Visibility.Visible;
                PauseButton.Visibility = System.Windows.Visibility.Collapsed;
                MediaPlayer.Pause();
            }
        }

        /// <summary>
        /// Playback is not restarted when the frame is uncovered; the handler only makes sure that
        /// a paused video shows its Play control.
        /// </summary>
        private void Unobscured(object sender, EventArgs e)
        {
            if (MediaPlayer.CurrentState == MediaElementState.Paused)
            {
                BufferGrid.Visibility = System.Windows.Visibility.Visible;
                PausePlayGrid.Visibility = System.Windows.Visibility.Visible;
                PlayButton.Visibility = System.Windows.Visibility.Visible;
                PauseButton.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            try
            {
                PhoneApplicationFrame frame = (Application.Current as App).RootFrame;
                frame.Obscured += new EventHandler<ObscuredEventArgs>(OnObscured);
                frame.Unobscured += new EventHandler(Unobscured);
                
                // Asks the MediaElement to buffer 10 seconds before it starts or resumes playing.
                MediaPlayer.BufferingTime = TimeSpan.FromSeconds(10);
                timer = new System.Windows.Threading.DispatcherTimer();
                timer.Interval = new TimeSpan(0, 0, 0, 1);
                timer.Tick += new EventHandler(timer_Tick);
                timer.Start();

                // Stops any earlier streaming or playing before this page installs its own
                // callbacks. The callbacks are static, so the newest page replaces the previous
                // page's handlers.
                MediaParsers.FlvMediaStreamSource.StopStreaming();
                MediaParsers.FlvMediaStreamSource.StopPlaying();
                MediaParsers.FlvMediaStreamSource.fnBuffering = OnBuffering;
                MediaParsers.FlvMediaStreamSource.fnError = OnStreamingError;
                MediaParsers.FlvMediaStreamSource.fnPlaying = OnPlayingProgress;
                // The link resolver calls back through these delegates: one with the final link or
                // null, the other with status text while it scans.
                VideoServerHandlers.GetMovieLinkCompleted = new GETMOVIELINKCOMPLETED(GetMovieLinkCompleted);
                VideoServerHandlers.SetScanningStatus = new SETSCANNINGSTATUS(SetScanningStatus);

                // A non-negative SelectedMovieID means a new pick from the server list, so on a new
                // visit the saved id, server, type and position are cleared first, and back in the
                // app the movie goes on from its position, in the type it played; otherwise the
                // page resumes from history using the static id and server, and lastPosition stays
                // as set by the caller.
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
                    // The selected server item supplies the movie id on that host and, in LineOne,
                    // the host name that GetMovieLink matches on.
                    GetMovieLink(App.ViewModel.ServerItems[App.ViewModel.SelectedMovieID].MovieID, App.ViewModel.ServerItems[App.ViewModel.SelectedMovieID].LineOne);
                }
                else
                {
                    GetMovieLink(id, server);
                }
                // Starts with the buffer overlay up and the Play/Pause controls hidden.
                // MediaPlayer_CurrentStateChanged shows the controls once playback reaches
                // Playing.
                TextBuffered.Text = "(0KB)";
                BufferGrid.Visibility = System.Windows.Visibility.Visible;
                PausePlayGrid.Visibility = System.Windows.Visibility.Collapsed;
                base.OnNavigatedTo(e);
            }
            catch 
            { }
        }

        /// <summary>
        /// Tears down the same hooks and streaming as the back-key path, but does not touch
        /// history.
        /// </summary>
        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            try
            {
                PhoneApplicationFrame frame = (Application.Current as App).RootFrame;
                frame.Obscured -= new EventHandler<ObscuredEventArgs>(OnObscured);
                frame.Unobscured -= new EventHandler(Unobscured);

                timer.Stop();
                VideoServerHandlers.Count++;
                MediaParsers.FlvMediaStreamSource.StopStreaming();
                base.OnNavigatedFrom(e);
            }
            catch 
            { }
        }

        /// <summary>
        /// Called by the FLV stream source and by timer_Tick. The work is posted to the UI thread
        /// through the dispatcher, so it can be called from any thread. For PROGRESS_PLAYING and
        /// START_PLAYING, read is the current position and total is the length, both in the units
        /// the slider uses.
        /// </summary>
        public void OnPlayingProgress(MediaParsers.MEDIAMODE mode, long read, long total)
        {
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    // lastPosition is updated only here and only while the user is not dragging.
                    // That value is what the back key stores and what a resume starts from.
                    if (mode == MediaParsers.MEDIAMODE.PROGRESS_PLAYING && !IsSeeking)
                    {
                        lastPosition = read;
                        PlayingProgress.Value = read;
                        PlayingProgress.Maximum = total;
                        PlayingProgress.IsHitTestVisible = true;
                        if (MediaPlayer.CurrentState != MediaElementState.Paused)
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
                        TextBuffered.Text = "(0KB)";
                    }
                    else if (mode == MediaParsers.MEDIAMODE.START_PLAYING)
                    {
                        PlayingProgress.Value = read;
                        PlayingProgress.Maximum = total;
                        PlayingProgress.IsHitTestVisible = true;
                        if (MediaPlayer.CurrentState != MediaElementState.Paused)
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
                catch 
                { }
            });
        }

        /// <summary>
        /// The seeking filter runs on the calling thread before anything is posted.
        /// PREPARE_BUFFERING always passes, and other modes pass only when no seek is in progress.
        /// </summary>
        public void OnBuffering(MediaParsers.BUFFERINGMODE mode, long downloaded, long total)
        {
            try
            {
                if (mode == MediaParsers.BUFFERINGMODE.PREPARE_BUFFERING || !IsSeeking)
                {
                    Deployment.Current.Dispatcher.BeginInvoke(() =>
                    {
                        try
                        {
                            // Buffering means the link lookup is over, so the lookup overlay is
                            // hidden.
                            HiddenGrid.Visibility = Visibility.Collapsed;
                            if (mode == MediaParsers.BUFFERINGMODE.DOWNLOADED_BUFFERING)
                            {
                                // Shows whole kilobytes by integer division. For example,
                                // 1,500,000 bytes shows as (1464KB).
                                TextBuffered.Text = "(" + (downloaded / 1024).ToString() + "KB)";
                            }
                            else if (MediaPlayer.CurrentState == MediaElementState.Paused)
                            {
                                App.ViewModel.MediaStatus = "Paused";
                            }
                            else
                            {
                                // Multiplying before dividing keeps integer precision. For
                                // example, 300 of 1200 gives 30000 / 1200 = 25, while 300 / 1200 *
                                // 100 would give 0.
                                App.ViewModel.MediaStatus = "Buffering " + (((100 * downloaded) / total)).ToString() + "(%)";
                            }
                        }
                        catch
                        { }
                    });
                }
            }
            catch 
            { }
        }

        private void MediaPlayer_CurrentStateChanged(object sender, RoutedEventArgs e)
        {
            try
            {
                if (MediaPlayer.CurrentState == MediaElementState.Playing)
                {
                    // GetMovieLinkCompleted sets the "FirstTime" tag only on the mp4 path. The
                    // resume jump to lastPosition therefore happens once, on the first Playing
                    // state, and clearing the tag stops later play/pause cycles from jumping back.
                    // The FLV path gets its start position from StartStreamingFrom instead.
                    string tag = (string)MediaPlayer.Tag;
                    if (tag == "FirstTime" && lastPosition >= 0)
                    {
                        MediaPlayer.Position = TimeSpan.FromSeconds(lastPosition);
                    }
                    MediaPlayer.Tag = string.Empty;
                    // The controls are switched to the Pause button only if the overlay is already
                    // showing, so a hidden overlay stays hidden.
                    if (BufferGrid.Visibility == System.Windows.Visibility.Visible)
                    {
                        PausePlayGrid.Visibility = System.Windows.Visibility.Visible;
                        PlayButton.Visibility = System.Windows.Visibility.Collapsed;
                        PauseButton.Visibility = System.Windows.Visibility.Visible;
                    }
                    if (App.ViewModel.MovieType.Contains("mp4"))
                    {
                        // For mp4, the slider range is the media length in seconds, which matches
                        // the positions that timer_Tick reports.
                        PlayingProgress.Maximum = MediaPlayer.NaturalDuration.TimeSpan.TotalSeconds;
                    }
                    App.ViewModel.MediaStatus = "Playing";
                }
                else if (MediaPlayer.CurrentState == MediaElementState.Closed)
                {
                    PausePlayGrid.Visibility = System.Windows.Visibility.Collapsed;
                }
                else if (MediaPlayer.CurrentState == MediaElementState.Buffering)
                {
                    HiddenGrid.Visibility = Visibility.Collapsed;
                    App.ViewModel.MediaStatus = "Buffering";
                }
            }
            catch 
            { }
        }

        /// <summary>
        /// Handles stream-source failures on the UI thread. A failed seek only re-enables the
        /// slider. A missing video or codec shows a message and leaves the page. A format error
        /// retries the same link in the MediaElement as mp4.
        /// </summary>
        private void OnStreamingError(MediaParsers.MEDIAERR error)
        {
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    if (error == MediaParsers.MEDIAERR.SEEKING_ERR)
                    {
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
                        // From here on, MovieType reads mp4, so timer_Tick polls the position, and
                        // seeks and state changes follow the mp4 branches.
                        App.ViewModel.MovieType = ".mp4";
                        App.ViewModel.MediaStatus = "Connecting to the video server";
                        MediaPlayer.Source = new Uri(App.ViewModel.MovieLink);
                        MediaPlayer.Play();
                    }
                }
                catch 
                { }
            });
        }

        /// <summary>
        /// Shows the resolver's step-by-step progress text in the status field.
        /// </summary>
        private void SetScanningStatus(string status)
        {
            try
            {
                App.ViewModel.MediaStatus = status;
            }
            catch
            { }
        }

        /// <summary>
        /// Receives the resolved link. A null link, or any exception while starting playback, shows
        /// "No video found" and navigates back.
        /// </summary>
        private void GetMovieLinkCompleted(string link)
        {
            try
            {
                if (link != null)
                {
                    App.ViewModel.MovieLink = link;
                    // The page-level movieType, set by history or by a return to the app, chooses
                    // the player: ".mp4" plays directly through MediaElement, anything else goes
                    // to the FLV stream source.
                    if (movieType == ".mp4")
                    {
                        TextBuffered.Visibility = Visibility.Collapsed;
                        App.ViewModel.MovieType = ".mp4";
                        App.ViewModel.MediaStatus = "Loading video...";
                        // Marks the first Playing state so MediaPlayer_CurrentStateChanged can
                        // jump to lastPosition. With lastPosition at -1, no jump happens.
                        MediaPlayer.Tag = "FirstTime";
                        MediaPlayer.Source = new Uri(link);
                        MediaPlayer.Play();
                    }
                    else if (movieType == ".flv")
                    {
                        TextBuffered.Visibility = Visibility.Visible;
                        App.ViewModel.MovieType = ".flv";
                        App.ViewModel.MediaStatus = "Loading video...";
                        MediaPlayer.Tag = string.Empty;
                        // Asks the stream source to start at the saved position rather than at the
                        // beginning.
                        MediaParsers.FlvMediaStreamSource.StartStreamingFrom(MediaPlayer, link, lastPosition);
                    }
                    else
                    {
                        // With no remembered type, the link is treated as FLV and streamed from
                        // the start. A FORMAT_ERR from the stream source later switches it to
                        // direct mp4 playback.
                        TextBuffered.Visibility = Visibility.Visible;
                        App.ViewModel.MovieType = ".flv";
                        App.ViewModel.MediaStatus = "Loading video...";
                        MediaPlayer.Tag = string.Empty;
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
        /// Chooses the host by a case-insensitive substring match on the server name, testing the
        /// branches in order so the first match wins. Each branch sets a "step 2 of N" status and a
        /// host-and-step tag on the hidden browser, attaches that host's LoadCompleted handler and
        /// loads the host page for the id. The result arrives later through GetMovieLinkCompleted.
        /// </summary>
        private void GetMovieLink(string id, string server)
        {
            try
            {
                // Shows the lookup overlay. OnBuffering and the Buffering state hide it again.
                HiddenGrid.Visibility = Visibility.Visible;
                // Records the counter value before the increment as this lookup's number, then
                // moves Count on by one.
                VideoServerHandlers.Current = VideoServerHandlers.Count++;

                if (server.ToLower().Contains("filenuke"))
                {
                    App.ViewModel.MediaStatus = "Scanning " + server + " for videos: step 2/4";
                    HiddenBrowser.Tag = "filenuke-step-2";
                    HiddenBrowser.LoadCompleted += VideoServerHandlers.FileNuke_EventHandler;
                    HiddenBrowser.Navigate(new Uri("http://www.filenuke.com/" + id));
                }
                else if (server.ToLower().Contains("nowvideo"))
                {
                    App.ViewModel.MediaStatus = "Scanning " + server + " for videos: step 2/3";
                    HiddenBrowser.Tag = "nowvideo-step-2";
                    HiddenBrowser.LoadCompleted += VideoServerHandlers.NowVideo_EventHandler;
                    HiddenBrowser.Navigate(new Uri("http://www.nowvideo.eu/mobile/index.php?id=" + id));
                }
                else if (server.ToLower().Contains("clickto"))
                {
                    App.ViewModel.MediaStatus = "Scanning " + server + " for videos: step 2/5";
                    HiddenBrowser.Tag = "clicktoview-step-2";
                    HiddenBrowser.LoadCompleted += VideoServerHandlers.ClickToView_EventHandler;
                    HiddenBrowser.Navigate(new Uri("http://www.clicktoview.org/" + id));
                }
                else if (server.ToLower().Contains("vidbux"))
                {
                    App.ViewModel.MediaStatus = "Scanning " + server + " for videos: step 2/4";
                    HiddenBrowser.Tag = "vidbux-step-2";
                    HiddenBrowser.LoadCompleted += VideoServerHandlers.VidBux_EventHandler;
                    HiddenBrowser.Navigate(new Uri("http://www.vidbux.com/" + id));
                }
                else if (server.ToLower().Contains("putlocker"))
                {
                    App.ViewModel.MediaStatus = "Scanning " + server + " for videos: step 2/5";
                    HiddenBrowser.Tag = "putlocker-step-2";
                    HiddenBrowser.LoadCompleted += VideoServerHandlers.PutLocker_EventHandler;
                    HiddenBrowser.Navigate(new Uri("http://www.putlocker.com/embed/" + id));
                }
                else if (server.ToLower().Contains("allmyvideo"))
                {
                    App.ViewModel.MediaStatus = "Scanning " + server + " for videos: step 2/4";
                    HiddenBrowser.Tag = "allmyvideo-step-2";
                    HiddenBrowser.LoadCompleted += VideoServerHandlers.AllMyVideo_EventHandler;
                    HiddenBrowser.Navigate(new Uri("http://www.allmyvideos.net/" + id));
                }
                else if (server.ToLower().Contains("vidxden"))
                {
                    App.ViewModel.MediaStatus = "Scanning " + server + " for videos: step 2/4";
                    HiddenBrowser.Tag = "vidxden-step-2";
                    HiddenBrowser.LoadCompleted += VideoServerHandlers.VidXDen_EventHandler;
                    HiddenBrowser.Navigate(new Uri("http://www.vidxden.com/" + id));
                }
                else if (server.ToLower().Contains("nosvideo"))
                {
                    App.ViewModel.MediaStatus = "Scanning " + server + " for videos: step 2/5";
                    HiddenBrowser.Tag = "nosvideo-step-2";
                    HiddenBrowser.LoadCompleted += VideoServerHandlers.NosVideo_EventHandler;
                    HiddenBrowser.Navigate(new Uri("http://nosvideo.com/?v=" + id));
                }
                else if (server.ToLower().Contains("sockshare"))
                {
                    App.ViewModel.MediaStatus = "Scanning " + server + " for videos: step 2/5";
                    HiddenBrowser.Tag = "sockshare-step-2";
                    HiddenBrowser.LoadCompleted += VideoServerHandlers.SockShare_EventHandler;
                    string link = "http://www.sockshare.com/embed/" + id;
                    HiddenBrowser.Navigate(new Uri(link));
                }
                else if (server.ToLower().Contains("novamov"))
                {
                    App.ViewModel.MediaStatus = "Scanning " + server + " for videos: step 2/3";
                    HiddenBrowser.Tag = "novamov-step-2";
                    HiddenBrowser.LoadCompleted += VideoServerHandlers.NovaMov_EventHandler;
                    HiddenBrowser.Navigate(new Uri("http://www.novamov.com/mobile/index.php?id=" + id));
                }
                else if (server.ToLower().Contains("videoweed"))
                {
                    App.ViewModel.MediaStatus = "Scanning " + server + " for videos: step 2/3";
                    HiddenBrowser.Tag = "videoweed-step-2";
                    HiddenBrowser.LoadCompleted += VideoServerHandlers.VideoWeed_EventHandler;
                    HiddenBrowser.Navigate(new Uri("http://www.videoweed.es/mobile/index.php?id=" + id));
                }
                else if (server.ToLower().Contains("movshare"))
                {
                    App.ViewModel.MediaStatus = "Scanning " + server + " for videos: step 2/3";
                    HiddenBrowser.Tag = "movshare-step-2";
                    HiddenBrowser.LoadCompleted += VideoServerHandlers.MovShare_EventHandler;
                    HiddenBrowser.Navigate(new Uri("http://www.movshare.net/mobile/index.php?id=" + id));
                }
                else if (server.ToLower().Contains("divxstage"))
                {
                    App.ViewModel.MediaStatus = "Scanning " + server + " for videos: step 2/3";
                    HiddenBrowser.Tag = "divxstage-step-2";
                    HiddenBrowser.LoadCompleted += VideoServerHandlers.DivxStage_EventHandler;
                    HiddenBrowser.Navigate(new Uri("http://www.divxstage.eu/mobile/index.php?id=" + id));
                }
                else if (server.ToLower().Contains("flashx"))
                {
                    App.ViewModel.MediaStatus = "Scanning " + server + " for videos: step 2/3";
                    HiddenBrowser.Tag = "flashx-step-2";
                    HiddenBrowser.LoadCompleted += VideoServerHandlers.Flashx_EventHandler;
                    HiddenBrowser.Navigate(new Uri("http://play.flashx.tv/nuevo/player/cst.php?hash=" + id));
                }
                else if (server.ToLower().Contains("played"))
                {
                    App.ViewModel.MediaStatus = "Scanning " + server + " for videos: step 2/4";
                    HiddenBrowser.Tag = "played-step-2";
                    HiddenBrowser.LoadCompleted += VideoServerHandlers.PlayedTo_EventHandler;
                    HiddenBrowser.Navigate(new Uri("http://played.to/" + id));
                }
            }
            catch
            {
                MessageBox.Show("No video found", "Flash Cinema", MessageBoxButton.OK);
                NavigationService.GoBack();
            }
        }

        /// <summary>
        /// Any failure to load a host page ends the lookup with a message and a return to the
        /// previous page.
        /// </summary>
        private void HiddenBrowser_NavigationFailed(object sender, NavigationFailedEventArgs e)
        {
            try
            {
                MessageBox.Show("No video found", "Flash Cinema", MessageBoxButton.OK);
                NavigationService.GoBack();
            }
            catch
            { }
        }

        /// <summary>
        /// Dims the touched panel while it is held; the matching Completed handler restores full
        /// opacity.
        /// </summary>
        private void Play_ManipulationStarted(object sender, ManipulationStartedEventArgs e)
        {
            try
            {
                (sender as StackPanel).Opacity = 0.5;
            }
            catch 
            { }
        }

        private void Play_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            try
            {
                (sender as StackPanel).Opacity = 1;
                System.Windows.Point point = e.TotalManipulation.Translation;
                // A manipulation with zero translation in both X and Y counts as a tap. Marking
                // the tap handled stops the routed event from bubbling further.
                if (point.X == 0)
                {
                    if (e.TotalManipulation.Translation.Y == 0)
                    {
                        e.Handled = true;
                    }
                }
            }
            catch 
            { }
        }

        /// <summary>
        /// A tap anywhere toggles the overlay. Hiding it also hides the controls. Showing it brings
        /// up the controls unless the media is Closed, with Play shown when paused and Pause shown
        /// otherwise.
        /// </summary>
        private void LayoutRoot_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            try
            {
                System.Windows.Point point = e.TotalManipulation.Translation;
                if (point.X == 0)
                {
                    if (e.TotalManipulation.Translation.Y == 0)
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
            }
            catch 
            {  }
        }

        /// <summary>
        /// On release, a drag that moved the slider becomes a seek. For flv, the slider is disabled
        /// and the stream source is asked to seek, and IsSeeking stays set until START_PLAYING or
        /// SEEKING_ERR. For mp4, the position is set directly and IsSeeking is cleared at once. For
        /// example, a value of 125.6 becomes 125 s, or 0:02:05.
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
                    // A plain tap with no value change just ends the seeking state.
                    IsSeeking = false;
                }
                // Marked handled so that the release does not also reach the overlay toggle.
                e.Handled = true;
            }
            catch
            { }
        }

        /// <summary>
        /// Flags the drag and clears the change marker, so only value changes during this touch
        /// count as a seek.
        /// </summary>
        private void PlayingProgress_ManipulationStarted(object sender, ManipulationStartedEventArgs e)
        {
            try
            {
                IsSeeking = true;
                ProgressChanged = false;
            }
            catch 
            { }
        }

        /// <summary>
        /// Fires for user drags and for values set in code. The seeking text is shown only during a
        /// drag, but any change marks ProgressChanged.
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
            catch 
            { }
        }

        /// <summary>
        /// On a tap, queues a background download of the current link with its thumbnail, title and
        /// type. This happens only once the player is buffering or playing, which means the link
        /// has already been resolved.
        /// </summary>
        private void Image_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            try
            {
                (sender as Image).Opacity = 1;
                System.Windows.Point point = e.TotalManipulation.Translation;
                if (point.X == 0)
                {
                    if (e.TotalManipulation.Translation.Y == 0)
                    {
                        if ((MediaPlayer.CurrentState == MediaElementState.Buffering) || (MediaPlayer.CurrentState == MediaElementState.Playing))
                        {
                            Downloader.AddBackgroundTransfer(App.ViewModel.MovieLink, App.ViewModel.MovieThumb, App.ViewModel.MovieTitle, App.ViewModel.MovieType);
                        }
                        else
                        {
                            MessageBox.Show("The movie is not ready, please try again later.", "Flash Cinema", MessageBoxButton.OK);
                        }
                    }
                }
                e.Handled = true;
            }
            catch 
            { }
        }

        private void Image_ManipulationStarted(object sender, ManipulationStartedEventArgs e)
        {
            try
            {
                (sender as Image).Opacity = 0.5;
            }
            catch 
            { }
        }

        private void PlayButton_ManipulationStarted(object sender, ManipulationStartedEventArgs e)
        {
            try
            {
                (sender as Image).Opacity = 0.5;
            }
            catch 
            { }
        }

        /// <summary>
        /// On a tap, swaps the controls to show Pause and resumes playback.
        /// </summary>
        private void PlayButton_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            try
            {
                (sender as Image).Opacity = 1;
                System.Windows.Point point = e.TotalManipulation.Translation;
                if (point.X == 0)
                {
                    if (e.TotalManipulation.Translation.Y == 0)
                    {
                        PlayButton.Visibility = Visibility.Collapsed;
                        PauseButton.Visibility = Visibility.Visible;
                        MediaPlayer.Play();
                    }
                }
                e.Handled = true;
            }
            catch 
            { }
        }

        private void PauseButton_ManipulationStarted(object sender, ManipulationStartedEventArgs e)
        {
            try
            {
                (sender as Image).Opacity = 0.5;
            }
            catch 
            { }
        }

        /// <summary>
        /// On a tap, swaps the controls to show Play and pauses playback.
        /// </summary>
        private void PauseButton_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            try
            {
                (sender as Image).Opacity = 1;
                System.Windows.Point point = e.TotalManipulation.Translation;
                if (point.X == 0)
                {
                    if (e.TotalManipulation.Translation.Y == 0)
                    {
                        PlayButton.Visibility = Visibility.Visible;
                        PauseButton.Visibility = Visibility.Collapsed;
                        MediaPlayer.Pause();
                    }
                }
                e.Handled = true;
            }
            catch 
            { }
        }

        private void smallscreenBtn_ManipulationStarted(object sender, ManipulationStartedEventArgs e)
        {
            (sender as Image).Opacity = 0.5;
        }

        /// <summary>
        /// Returns to normal size: width 800 with automatic height, and Uniform stretch so the
        /// whole frame fits with its aspect ratio kept.
        /// </summary>
        private void smallscreenBtn_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            (sender as Image).Opacity = 1;
            System.Windows.Point point = e.TotalManipulation.Translation;
            if (point.X == 0)
            {
                if (e.TotalManipulation.Translation.Y == 0)
                {
                    MediaPlayer.Width = 800;
                    MediaPlayer.Height = Double.NaN;
                    smallscreenBtn.Visibility = Visibility.Collapsed;
                    fullscreenBtn.Visibility = Visibility.Visible;
                    MediaPlayer.Stretch = Stretch.Uniform;
                }
            }
        }

        private void fullscreenBtn_ManipulationStarted(object sender, ManipulationStartedEventArgs e)
        {
            (sender as Image).Opacity = 0.5;
        }

        /// <summary>
        /// Fills the 800 by 480 area with UniformToFill, which keeps the aspect ratio and crops
        /// whatever overflows.
        /// </summary>
        private void fullscreenBtn_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            (sender as Image).Opacity = 1;
            System.Windows.Point point = e.TotalManipulation.Translation;
            if (point.X == 0)
            {
                if (e.TotalManipulation.Translation.Y == 0)
                {
                    MediaPlayer.Width = 800;
                    MediaPlayer.Height = 480;
                    smallscreenBtn.Visibility = Visibility.Visible;
                    fullscreenBtn.Visibility = Visibility.Collapsed;
                    MediaPlayer.Stretch = Stretch.UniformToFill;
                }
            }
        }
    }
}
