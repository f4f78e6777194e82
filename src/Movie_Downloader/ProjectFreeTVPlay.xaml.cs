/*
 * Plays one selected video: it resolves a playable link for a host and id by loading that host's
 * page in a hidden browser, then plays the link directly in the media element (MP4) or through
 * FlvMediaStreamSource (FLV). OnNavigatedTo attaches the frame obscure events, a one-second timer
 * and the callbacks for the stream source and VideoServerHandlers, then calls GetMovieLink. The
 * handler returns the link through GetMovieLinkCompleted, which picks the playback path. Playback
 * position flows from the stream callbacks or the timer into the static lastPosition, which
 * OnBackKeyPress writes into the recent-history list. The static id, server, movieType and
 * lastPosition outlive the page instance so playback can resume, and IsSeeking and ProgressChanged
 * coordinate slider drags with incoming progress reports.
 */
using Microsoft.Phone.Controls;

using System;

using System.ComponentModel;

using System.Windows;

using System.Windows.Controls;

using System.Windows.Input;

using System.Windows.Navigation;

using System.Windows.Media;

using System.Windows.Threading;



namespace Movie_Downloader

{

    public partial class ProjectFreeTVPlay : PhoneApplicationPage

    {

        /// <summary>
        /// Host-specific movie identifier used when the page is opened from history; OnBackKeyPress
        /// matches it against each history entry's MovieID.
        /// </summary>
        public static string id = string.Empty;

        /// <summary>
        /// Host name. GetMovieLink uses it to choose a host, and OnBackKeyPress matches it against
        /// each history entry's LineThree.
        /// </summary>
        public static string server = string.Empty;

        /// <summary>
        /// ".mp4", ".flv" or empty; GetMovieLinkCompleted uses it to choose the playback path.
        /// </summary>
        public static string movieType = string.Empty;

        /// <summary>
        /// Last reported playback position, or -1 when there is nothing to resume or save.
        /// OnPlayingProgress sets it, StartStreamingFrom receives it for FLV, and
        /// CurrentStateChanged seeks to it on the first MP4 play.
        /// </summary>
        public static long lastPosition = -1;

        /// <summary>
        /// Set by the slider's ValueChanged and cleared when a drag starts, so at drag end it tells
        /// whether the user actually moved the slider.
        /// </summary>
        bool ProgressChanged;

        /// <summary>
        /// True from the start of a slider drag until the seek settles. While true,
        /// PROGRESS_PLAYING reports are ignored so the slider is not pulled out from under the
        /// finger, and OnBuffering passes only PREPARE_BUFFERING.
        /// </summary>
        bool IsSeeking;

        /// <summary>
        /// Created on each OnNavigatedTo and stopped on leaving. Its ticks do work only for MP4,
        /// because FLV reports progress through its own callback.
        /// </summary>
        DispatcherTimer timer;

        /// <summary>
        /// Exceptions here are swallowed, so a failure leaves the page without its view-model
        /// binding instead of ending the app.
        /// </summary>
        public ProjectFreeTVPlay()

        {

            try

            {

                InitializeComponent();

                DataContext = App.ViewModel;

            }

            catch { }

        }

        /// <summary>
        /// Saves the resume point before leaving, but only once a position is known. A fresh pick
        /// (non-negative SelectedMovieID) adds a new history entry at the top. A page opened from
        /// history instead updates the matching entries. It then performs the same teardown as
        /// OnNavigatedFrom.
        /// </summary>
        protected override void OnBackKeyPress(CancelEventArgs e)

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

                        // The selected server entry gives the host name (LineOne) and the host's
                        // movie id; the history replay reads these back as server and id.
                        newItem.LineThree = App.ViewModel.ServerItems[App.ViewModel.SelectedMovieID].LineOne;

                        newItem.MovieID = App.ViewModel.ServerItems[App.ViewModel.SelectedMovieID].MovieID;

                        newItem.PageName = "projectfreetv";

                        // The ID is the count before insertion. With 3 items, the new entry gets
                        // ID 3 even though it is placed at index 0.
                        newItem.ID = App.ViewModel.RecentItems.Count;

                        newItem.Value = lastPosition;

                        // New entries go in at index 0, so the last one is the oldest. Removing it
                        // first keeps the list at 16 at most: 16 becomes 15, and the insert brings
                        // it back to 16.
                        if (App.ViewModel.RecentItems.Count >= 16)

                        {

                            App.ViewModel.RecentItems.RemoveAt(App.ViewModel.RecentItems.Count - 1);

                        }

                        App.ViewModel.RecentItems.Insert(0, newItem);

                    }

                    else

                    {

                        // Every entry whose id and server both match is updated, not only the
                        // first. When none match, no position is changed, but the history is still
                        // saved below.
                        for (int i = 0; i < App.ViewModel.RecentItems.Count; i++)

                        {

                            if (App.ViewModel.RecentItems[i].MovieID == id && App.ViewModel.RecentItems[i].LineThree == server)

                            {

                                App.ViewModel.RecentItems[i].Value = lastPosition;

                            }

                        }

                    }

                    // History is written only inside the lastPosition check, so backing out before
                    // any progress report leaves the stored history untouched.
                    App.SaveHistory();

                }

                PhoneApplicationFrame frame = (Application.Current as App).RootFrame;

                frame.Obscured -= new System.EventHandler<ObscuredEventArgs>(OnObscured);

                frame.Unobscured -= new System.EventHandler(Unobscured);

                timer.Stop();

                // Moves Count past the value GetMovieLink copied into Current, so the two no
                // longer match for the request this page started.
                VideoServerHandlers.Count++;

                // Ends any FLV stream before the base back-key handling lets navigation go ahead.
                MediaParsers.FlvMediaStreamSource.StopStreaming();

                base.OnBackKeyPress(e);

            }

            catch { }

        }

        /// <summary>
        /// MP4 playback produces no stream callbacks, so this tick feeds the media element's
        /// position into OnPlayingProgress once a second. That gives it the same lastPosition
        /// update and IsSeeking gating as FLV.
        /// </summary>
        private void timer_Tick(object sender, EventArgs args)

        {

            try

            {

                if (App.ViewModel.MovieType.Contains("mp4"))

                {

                    TimeSpan ts = MediaPlayer.Position;

                    // A zero position is skipped. Otherwise a tick before playback starts would
                    // overwrite a resume value in lastPosition before CurrentStateChanged applies
                    // it.
                    if (ts.TotalMilliseconds > 0)

                    {

                        // Both values are truncated to whole seconds, so 83.7 s is reported as 83.
                        this.OnPlayingProgress(MediaParsers.MEDIAMODE.PROGRESS_PLAYING, (long)MediaPlayer.Position.TotalSeconds, (long)MediaPlayer.NaturalDuration.TimeSpan.TotalSeconds);

                    }

                }

            }

            catch { }

        }

        /// <summary>
        /// Runs when the frame raises Obscured. Active or buffering playback is paused and the
        /// overlay is shown with the play button, so the user resumes by hand.
        /// </summary>
        private void OnObscured(object sender, ObscuredEventArgs e)

        {

            if (this.MediaPlayer.CurrentState == MediaElementState.Playing ||

                this.MediaPlayer.CurrentState == MediaElementState.Buffering)

            {

                this.BufferGrid.Visibility = Visibility.Visible;

                this.PausePlayGrid.Visibility = Visibility.Visible;

                this.PlayButton.Visibility = Visibility.Visible;

                this.PauseButton.Visibility = Visibility.Collapsed;

                this.MediaPlayer.Pause();

            }

        }

        /// <summary>
        /// Runs when the frame raises Unobscured. Playback is not restarted; a paused player only
        /// gets its overlay and play button shown again.
        /// </summary>
        private void Unobscured(object sender, System.EventArgs e)

        {

            if (this.MediaPlayer.CurrentState == MediaElementState.Paused)

            {

                this.BufferGrid.Visibility = Visibility.Visible;

                this.PausePlayGrid.Visibility = Visibility.Visible;

                this.PlayButton.Visibility = Visibility.Visible;

                this.PauseButton.Visibility = Visibility.Collapsed;

            }

        }

        protected override void OnNavigatedTo(NavigationEventArgs e)

        {

            try

            {

                PhoneApplicationFrame frame = (Application.Current as App).RootFrame;

                frame.Obscured += new System.EventHandler<ObscuredEventArgs>(OnObscured);

                frame.Unobscured += new System.EventHandler(Unobscured);

                // The media element buffers 10 seconds before playing.
                this.MediaPlayer.BufferingTime = TimeSpan.FromSeconds(10);

                // A new timer is made on each visit; the previous one was stopped in
                // OnNavigatedFrom or OnBackKeyPress.
                timer = new DispatcherTimer();

                timer.Interval = new TimeSpan(0, 0, 0, 1);

                timer.Tick += new EventHandler(timer_Tick);

                timer.Start();

                // Stops any stream and playback left from an earlier visit before this page
                // registers its callbacks.
                MediaParsers.FlvMediaStreamSource.StopStreaming();

                MediaParsers.FlvMediaStreamSource.StopPlaying();

                // The callbacks are static fields on the stream source, so they report to
                // whichever page instance registered last.
                MediaParsers.FlvMediaStreamSource.fnBuffering = new MediaParsers.CallbackBuffering(this.OnBuffering);

                MediaParsers.FlvMediaStreamSource.fnError = new MediaParsers.CallbackError(this.OnStreamingError);

                MediaParsers.FlvMediaStreamSource.fnPlaying = new MediaParsers.CallbackPlaying(this.OnPlayingProgress);

                // The host handlers return the resolved link and their progress text through these
                // two delegates.
                VideoServerHandlers.GetMovieLinkCompleted = new GETMOVIELINKCOMPLETED(this.GetMovieLinkCompleted);

                VideoServerHandlers.SetScanningStatus = new SETSCANNINGSTATUS(this.SetScanningStatus);

                // A non-negative SelectedMovieID means a fresh pick from the server list. On a new
                // visit the static resume fields are reset so the previous movie's position is not
                // applied; back in the app, the movie goes on from its position, in the type it
                // played. A negative ID means the page was opened from history, and the static id,
                // server, movieType and lastPosition left in place are reused.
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

                    this.GetMovieLink(App.ViewModel.ServerItems[App.ViewModel.SelectedMovieID].MovieID, App.ViewModel.ServerItems[App.ViewModel.SelectedMovieID].LineOne);

                }

                else

                {

                    // A history replay reuses the static id and server left by the history page.
                    this.GetMovieLink(id, server);

                }

                // Resets the buffered-size text and shows the overlay without play or pause
                // controls; CurrentStateChanged adds those once playback begins.
                this.TextBuffered.Text = "(0KB)";

                this.BufferGrid.Visibility = Visibility.Visible;

                this.PausePlayGrid.Visibility = Visibility.Collapsed;

                base.OnNavigatedTo(e);

            }

            catch { }

        }

        /// <summary>
        /// Same teardown as the back key, without saving history. A back-key exit passes through
        /// both methods, so Count is raised twice. The static lastPosition and movieType are kept,
        /// which lets a return to the page resume.
        /// </summary>
        protected override void OnNavigatedFrom(NavigationEventArgs e)

        {

            try

            {

                PhoneApplicationFrame frame = (Application.Current as App).RootFrame;

                frame.Obscured -= new System.EventHandler<ObscuredEventArgs>(OnObscured);

                frame.Unobscured -= new System.EventHandler(Unobscured);

                timer.Stop();

                VideoServerHandlers.Count++;

                MediaParsers.FlvMediaStreamSource.StopStreaming();

                base.OnNavigatedFrom(e);

            }

            catch { }

        }

        /// <summary>
        /// Receives progress from the stream source and from the timer. All control updates are
        /// queued on the UI dispatcher because the callers are not guaranteed to run on the UI
        /// thread.
        /// </summary>
        public void OnPlayingProgress(MediaParsers.MEDIAMODE mode, long read, long total)

        {

            Deployment.Current.Dispatcher.BeginInvoke(() =>

            {

                try

                {

                    // During normal play the report becomes both the resume point and the slider
                    // value, with total as the slider maximum. The timer passes whole seconds for
                    // both.
                    if (mode == MediaParsers.MEDIAMODE.PROGRESS_PLAYING && !this.IsSeeking)

                    {

                        lastPosition = read;

                        this.PlayingProgress.Value = read;

                        this.PlayingProgress.Maximum = total;

                        this.PlayingProgress.IsHitTestVisible = true;

                        if (this.MediaPlayer.CurrentState != MediaElementState.Paused)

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

                        this.TextBuffered.Text = "(0KB)";

                    }

                    else if (mode == MediaParsers.MEDIAMODE.START_PLAYING)

                    {

                        // The first report after a seek moves the slider to the new position and
                        // clears IsSeeking, so later PROGRESS_PLAYING reports are let through
                        // again. lastPosition is not changed here.
                        this.PlayingProgress.Value = read;

                        this.PlayingProgress.Maximum = total;

                        this.PlayingProgress.IsHitTestVisible = true;

                        if (this.MediaPlayer.CurrentState != MediaElementState.Paused)

                        {

                            App.ViewModel.MediaStatus = "Playing";

                        }

                        else

                        {

                            App.ViewModel.MediaStatus = "Paused";

                        }

                        this.IsSeeking = false;

                    }

                }

                catch { }

            });

        }

        /// <summary>
        /// The filter runs on the calling thread before dispatch. While seeking, only
        /// PREPARE_BUFFERING gets through, so stale percentages do not overwrite the "Seeking"
        /// status.
        /// </summary>
        public void OnBuffering(MediaParsers.BUFFERINGMODE mode, long downloaded, long total)

        {

            if (mode == MediaParsers.BUFFERINGMODE.PREPARE_BUFFERING || !this.IsSeeking)

            {

                Deployment.Current.Dispatcher.BeginInvoke(() =>

                {

                    try

                    {

                        // Hides the HiddenGrid shown by GetMovieLink once buffering reports
                        // arrive.
                        this.HiddenGrid.Visibility = Visibility.Collapsed;

                        if (mode == MediaParsers.BUFFERINGMODE.DOWNLOADED_BUFFERING)

                        {

                            // Shows whole kilobytes. For example, 2,560,000 bytes gives 2,560,000
                            // / 1024 = 2500, shown as "(2500KB)".
                            this.TextBuffered.Text = "(" + (downloaded / 1024).ToString() + "KB)";

                        }

                        else if (this.MediaPlayer.CurrentState == MediaElementState.Paused)

                        {

                            App.ViewModel.MediaStatus = "Paused";

                        }

                        else

                        {

                            // Multiplying before dividing keeps integer precision: 300 of 1200
                            // gives 30000 / 1200 = 25, shown as "Buffering 25(%)". A total of zero
                            // throws, and the catch leaves the status unchanged.
                            App.ViewModel.MediaStatus = "Buffering " + (100 * downloaded / total).ToString() + "(%)";

                        }

                    }

                    catch { }

                });

            }

        }

        /// <summary>
        /// Keeps the overlay and status in step with the media element's state changes.
        /// </summary>
        private void MediaPlayer_CurrentStateChanged(object sender, RoutedEventArgs e)

        {

            try

            {

                if (MediaPlayer.CurrentState == MediaElementState.Playing)

                {

                    // The "FirstTime" tag is set only when MP4 playback starts, so the resume seek
                    // happens once. Clearing the tag stops later Playing transitions, such as
                    // after a pause, from seeking again.
                    if ((string)MediaPlayer.Tag == "FirstTime" && lastPosition >= 0)

                    {

                        MediaPlayer.Position = TimeSpan.FromSeconds((double)lastPosition);

                    }

                    MediaPlayer.Tag = string.Empty;

                    // Play and pause controls appear only if the overlay is already showing;
                    // otherwise a tap on the page shows them.
                    if (this.BufferGrid.Visibility == Visibility.Visible)

                    {

                        this.PausePlayGrid.Visibility = Visibility.Visible;

                        this.PlayButton.Visibility = Visibility.Collapsed;

                        this.PauseButton.Visibility = Visibility.Visible;

                    }

                    if (App.ViewModel.MovieType.Contains("mp4"))

                    {

                        // For MP4 the slider runs in seconds up to the clip's natural duration.
                        this.PlayingProgress.Maximum = MediaPlayer.NaturalDuration.TimeSpan.TotalSeconds;

                    }

                    App.ViewModel.MediaStatus = "Playing";

                }

                else if (MediaPlayer.CurrentState == MediaElementState.Closed)

                {

                    // A closed player has nothing to play or pause, so those controls are hidden.
                    this.PausePlayGrid.Visibility = Visibility.Collapsed;

                }

                else if (MediaPlayer.CurrentState == MediaElementState.Buffering)

                {

                    this.HiddenGrid.Visibility = Visibility.Collapsed;

                    App.ViewModel.MediaStatus = "Buffering";

                }

            }

            catch { }

        }

        /// <summary>
        /// Handles errors from the stream source on the UI dispatcher. Seek failures re-enable the
        /// slider, fatal errors go back, and a format error retries the same link as MP4.
        /// </summary>
        private void OnStreamingError(MediaParsers.MEDIAERR error)

        {

            Deployment.Current.Dispatcher.BeginInvoke(() =>

            {

                try

                {

                    if (error == MediaParsers.MEDIAERR.SEEKING_ERR)

                    {

                        this.IsSeeking = false;

                        this.PlayingProgress.IsHitTestVisible = true;

                        App.ViewModel.MediaStatus = "Seeking failed";

                    }

                    else if (error == MediaParsers.MEDIAERR.NOVIDEO_ERR)

                    {

                        MessageBox.Show("No video found.", "Flash Cinema", MessageBoxButton.OK);

                        // GoBack does not raise OnBackKeyPress, so leaving here runs only the
                        // OnNavigatedFrom teardown and writes no history.
                        this.NavigationService.GoBack();

                    }

                    else if (error == MediaParsers.MEDIAERR.CODEC_ERR)

                    {

                        MessageBox.Show("The media codec is not supported.", "Flash Cinema", MessageBoxButton.OK);

                        this.NavigationService.GoBack();

                    }

                    else if (error == MediaParsers.MEDIAERR.FORMAT_ERR)

                    {

                        // Falls back to direct playback of the same link. The tag keeps the empty
                        // value set on the FLV path, so no resume seek is applied.
                        this.TextBuffered.Visibility = Visibility.Collapsed;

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
        /// Called by the host handlers to show their scanning progress.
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
        /// A null link, or any exception while starting playback, shows "No video found" and goes
        /// back.
        /// </summary>
        private void GetMovieLinkCompleted(string link)

        {

            try

            {

                if (link != null)

                {

                    App.ViewModel.MovieLink = link;

                    // movieType is set by history replay and by a return to the app. ".flv"
                    // resumes the stream at lastPosition. An empty value, as after a fresh pick,
                    // streams FLV from the start, and FORMAT_ERR can still switch it to MP4.
                    if (movieType == ".mp4")

                    {

                        this.TextBuffered.Visibility = Visibility.Collapsed;

                        App.ViewModel.MovieType = ".mp4";

                        App.ViewModel.MediaStatus = "Loading video...";

                        // Marks the first Playing state so CurrentStateChanged seeks to
                        // lastPosition.
                        MediaPlayer.Tag = "FirstTime";

                        MediaPlayer.Source = new Uri(link);

                        MediaPlayer.Play();

                    }

                    else if (movieType == ".flv")

                    {

                        this.TextBuffered.Visibility = Visibility.Visible;

                        App.ViewModel.MovieType = ".flv";

                        App.ViewModel.MediaStatus = "Loading video...";

                        MediaPlayer.Tag = string.Empty;

                        // Lets the stream source start at the stored position itself, which is why
                        // the tag is cleared rather than set to "FirstTime".
                        MediaParsers.FlvMediaStreamSource.StartStreamingFrom(MediaPlayer, link, lastPosition);

                    }

                    else

                    {

                        this.TextBuffered.Visibility = Visibility.Visible;

                        App.ViewModel.MovieType = ".flv";

                        App.ViewModel.MediaStatus = "Loading video...";

                        MediaPlayer.Tag = string.Empty;

                        // Streams from the start. A FORMAT_ERR from the stream source can still
                        // switch this to MP4 playback.
                        MediaParsers.FlvMediaStreamSource.StartStreaming(MediaPlayer, link);

                    }

                }

                else

                {

                    MessageBox.Show("No video found", "Flash Cinema", MessageBoxButton.OK);

                    this.NavigationService.GoBack();

                }

            }

            catch

            {

                MessageBox.Show("No video found", "Flash Cinema", MessageBoxButton.OK);

                this.NavigationService.GoBack();

            }

        }

        /// <summary>
        /// Chooses the host by a case-insensitive substring match on the server name. Keys are
        /// checked in order and the first match wins. Each branch sets the browser's Tag to its
        /// step-2 state, attaches that host's LoadCompleted handler before navigating, and sets a
        /// status whose step total varies by host. A name that matches no key loads nothing and
        /// leaves HiddenGrid visible with no message.
        /// </summary>
        private void GetMovieLink(string id, string server)

        {

            try

            {

                this.HiddenGrid.Visibility = Visibility.Visible;

                // Current takes Count's value before the increment. If Count is 5, Current becomes
                // 5 and Count 6; a later teardown raises Count to 7.
                VideoServerHandlers.Current=VideoServerHandlers.Count++;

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

                    this.HiddenBrowser.Tag = "sockshare-step-2";

                    this.HiddenBrowser.LoadCompleted += VideoServerHandlers.SockShare_EventHandler;

                    // The embed link is built first and then navigated to, like the other
                    // branches.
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

                    this.HiddenBrowser.Tag = "videoweed-step-2";

                    this.HiddenBrowser.LoadCompleted += VideoServerHandlers.VideoWeed_EventHandler;

                    HiddenBrowser.Navigate(new Uri("http://www.videoweed.es/mobile/index.php?id=" + id));

                }

                else if (server.ToLower().Contains("movshare"))

                {

                    App.ViewModel.MediaStatus = "Scanning " + server + " for videos: step 2/3";

                    this.HiddenBrowser.Tag = "movshare-step-2";

                    this.HiddenBrowser.LoadCompleted += VideoServerHandlers.MovShare_EventHandler;

                    HiddenBrowser.Navigate(new Uri("http://www.movshare.net/mobile/index.php?id=" + id));

                }

                else if (server.ToLower().Contains("divxstage"))

                {

                    App.ViewModel.MediaStatus = "Scanning " + server + " for videos: step 2/3";

                    this.HiddenBrowser.Tag = "divxstage-step-2";

                    this.HiddenBrowser.LoadCompleted += VideoServerHandlers.DivxStage_EventHandler;

                    HiddenBrowser.Navigate(new Uri("http://www.divxstage.eu/mobile/index.php?id=" + id));

                }

                else if (server.ToLower().Contains("flashx"))

                {

                    App.ViewModel.MediaStatus = "Scanning " + server + " for videos: step 2/3";

                    this.HiddenBrowser.Tag = "flashx-step-2";

                    this.HiddenBrowser.LoadCompleted += VideoServerHandlers.Flashx_EventHandler;

                    HiddenBrowser.Navigate(new Uri("http://play.flashx.tv/nuevo/player/cst.php?hash=" + id));

                }

                else if (server.ToLower().Contains("played"))

                {

                    App.ViewModel.MediaStatus = "Scanning " + server + " for videos: step 2/4";

                    this.HiddenBrowser.Tag = "played-step-2";

                    this.HiddenBrowser.LoadCompleted += VideoServerHandlers.PlayedTo_EventHandler;

                    HiddenBrowser.Navigate(new Uri("http://played.to/" + id));

                }

            }

            catch

            {

                MessageBox.Show("No video found", "Flash Cinema", MessageBoxButton.OK);

                this.NavigationService.GoBack();

            }

        }

        /// <summary>
        /// Any page-load failure in the hidden browser ends the attempt with "No video found" and a
        /// return to the previous page.
        /// </summary>
        private void HiddenBrowser_NavigationFailed(object sender, NavigationFailedEventArgs e)

        {

            try

            {

                MessageBox.Show("No video found", "Flash Cinema", MessageBoxButton.OK);

                this.NavigationService.GoBack();

            }

            catch { }

        }

        /// <summary>
        /// Dims the pressed panel as touch feedback; ManipulationCompleted restores it.
        /// </summary>
        private void Play_ManipulationStarted(object sender, ManipulationStartedEventArgs e)

        {

            try

            {

                (sender as StackPanel).Opacity = 0.5;

            }

            catch { }

        }

        private void Play_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)

        {

            try

            {

                (sender as StackPanel).Opacity = 1.0;

                // Zero translation means a tap, not a drag. Marking the tap handled keeps it from
                // reaching LayoutRoot's overlay toggle.
                Point p = e.TotalManipulation.Translation;

                if (p.X == 0 && e.TotalManipulation.Translation.Y == 0)

                {

                    e.Handled = true;

                }

            }

            catch { }

        }

        /// <summary>
        /// A tap on the page toggles the overlay. On show, the play/pause controls appear unless
        /// the player is closed, with the button matching the current state.
        /// </summary>
        private void LayoutRoot_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)

        {

            try

            {

                Point p = e.TotalManipulation.Translation;

                if (p.X == 0 && e.TotalManipulation.Translation.Y == 0)

                {

                    if (this.BufferGrid.Visibility == Visibility.Visible)

                    {

                        this.BufferGrid.Visibility = Visibility.Collapsed;

                        this.PausePlayGrid.Visibility = Visibility.Collapsed;

                    }

                    else

                    {

                        this.BufferGrid.Visibility = Visibility.Visible;

                        if (MediaPlayer.CurrentState == MediaElementState.Closed)

                        {

                            this.PausePlayGrid.Visibility = Visibility.Collapsed;

                        }

                        else if (this.BufferGrid.Visibility == Visibility.Visible)

                        {

                            this.PausePlayGrid.Visibility = Visibility.Visible;

                            if (MediaPlayer.CurrentState == MediaElementState.Paused)

                            {

                                this.PlayButton.Visibility = Visibility.Visible;

                                this.PauseButton.Visibility = Visibility.Collapsed;

                            }

                            else

                            {

                                this.PlayButton.Visibility = Visibility.Collapsed;

                                this.PauseButton.Visibility = Visibility.Visible;

                            }

                        }

                    }

                }

            }

            catch { }

        }

        /// <summary>
        /// Ends a slider drag. If the value moved, FLV seeks through the stream source and the
        /// slider stays disabled until START_PLAYING or SEEKING_ERR re-enables it; IsSeeking stays
        /// true until then. MP4 jumps directly and clears IsSeeking at once.
        /// </summary>
        private void PlayingProgress_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)

        {

            try

            {

                if (this.ProgressChanged)

                {

                    if (App.ViewModel.MovieType.Contains("flv"))

                    {

                        this.PlayingProgress.IsHitTestVisible = false;

                        MediaParsers.FlvMediaStreamSource.StartSeeking((long)this.PlayingProgress.Value, null);

                    }

                    else

                    {

                        App.ViewModel.MediaStatus = "Playing";

                        this.IsSeeking = false;

                        // Whole seconds only: a slider value of 125.6 becomes 125, that is 2:05.
                        this.MediaPlayer.Position = new TimeSpan(0, 0, (int)this.PlayingProgress.Value);

                    }

                }

                else

                {

                    this.IsSeeking = false;

                }

                e.Handled = true;

            }

            catch { }

        }

        /// <summary>
        /// Starting a drag blocks progress reports from moving the slider and clears
        /// ProgressChanged, so only changes during this drag count.
        /// </summary>
        private void PlayingProgress_ManipulationStarted(object sender, ManipulationStartedEventArgs e)

        {

            try

            {

                this.IsSeeking = true;

                this.ProgressChanged = false;

            }

            catch { }

        }

        /// <summary>
        /// Also fires when OnPlayingProgress sets the value in code, which is why ProgressChanged
        /// is cleared at drag start rather than trusted from before.
        /// </summary>
        private void PlayingProgress_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)

        {

            try

            {

                if (this.IsSeeking)

                {

                    App.ViewModel.MediaStatus = "Seeking";

                    this.TextBuffered.Text = "(0KB)";

                }

                this.ProgressChanged = true;

            }

            catch { }

        }

        /// <summary>
        /// Queues a background download of the resolved link. A Buffering or Playing state means
        /// GetMovieLinkCompleted has already set MovieLink and MovieType.
        /// </summary>
        private void Image_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)

        {

            try

            {

                (sender as Image).Opacity = 1;

                Point p = e.TotalManipulation.Translation;

                if (p.X == 0 && e.TotalManipulation.Translation.Y == 0)

                {

                    if (this.MediaPlayer.CurrentState == MediaElementState.Buffering || this.MediaPlayer.CurrentState == MediaElementState.Playing)

                    {

                        Downloader.AddBackgroundTransfer(App.ViewModel.MovieLink, App.ViewModel.MovieThumb, App.ViewModel.MovieTitle, App.ViewModel.MovieType);

                    }

                    else

                    {

                        MessageBox.Show("The movie is not ready, please try again later.", "Flash Cinema", MessageBoxButton.OK);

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

                (sender as Image).Opacity = 0.5;

            }

            catch { }

        }

        private void PlayButton_ManipulationStarted(object sender, ManipulationStartedEventArgs e)

        {

            try

            {

                (sender as Image).Opacity = 0.5;

            }

            catch { }

        }

        /// <summary>
        /// A tap swaps the play button for pause and resumes the media element.
        /// </summary>
        private void PlayButton_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)

        {

            try

            {

                (sender as Image).Opacity = 1;

                Point p = e.TotalManipulation.Translation;

                if (p.X == 0 && e.TotalManipulation.Translation.Y == 0)

                {

                    this.PlayButton.Visibility = Visibility.Collapsed;

                    this.PauseButton.Visibility = Visibility.Visible;

                    this.MediaPlayer.Play();

                }

                e.Handled = true;

            }

            catch { }

        }

        private void PauseButton_ManipulationStarted(object sender, ManipulationStartedEventArgs e)

        {

            try

            {

                (sender as Image).Opacity = 0.5;

            }

            catch { }

        }

        /// <summary>
        /// A tap swaps the pause button for play and pauses the media element.
        /// </summary>
        private void PauseButton_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)

        {

            try

            {

                (sender as Image).Opacity = 1;

                Point p = e.TotalManipulation.Translation;

                if (p.X == 0 && e.TotalManipulation.Translation.Y == 0)

                {

                    this.PlayButton.Visibility = Visibility.Visible;

                    this.PauseButton.Visibility = Visibility.Collapsed;

                    this.MediaPlayer.Pause();

                }

                e.Handled = true;

            }

            catch { }

        }

        private void smallscreenBtn_ManipulationStarted(object sender, ManipulationStartedEventArgs e)

        {

            (sender as Image).Opacity = 0.5;

        }

        /// <summary>
        /// Returns to the normal view: a width of 800, automatic height (NaN) and Uniform stretch
        /// keep the whole frame visible.
        /// </summary>
        private void smallscreenBtn_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)

        {

            (sender as Image).Opacity = 1.0;

            Point p = e.TotalManipulation.Translation;

            if (p.X == 0 && e.TotalManipulation.Translation.Y == 0)

            {

                this.MediaPlayer.Width = 800;

                this.MediaPlayer.Height = double.NaN;

                this.smallscreenBtn.Visibility = Visibility.Collapsed;

                this.fullscreenBtn.Visibility = Visibility.Visible;

                this.MediaPlayer.Stretch = Stretch.Uniform;

            }

        }

        private void fullscreenBtn_ManipulationStarted(object sender, ManipulationStartedEventArgs e)

        {

            (sender as Image).Opacity = 0.5;

        }

        /// <summary>
        /// Fills a fixed 800 by 480 area with UniformToFill, which crops the video instead of
        /// letterboxing it.
        /// </summary>
        private void fullscreenBtn_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)

        {

            (sender as Image).Opacity = 1.0;

            Point p = e.TotalManipulation.Translation;

            if (p.X == 0 && e.TotalManipulation.Translation.Y == 0)

            {

                this.MediaPlayer.Width = 800;

                this.MediaPlayer.Height = 480;

                this.smallscreenBtn.Visibility = Visibility.Visible;

                this.fullscreenBtn.Visibility = Visibility.Collapsed;

                this.MediaPlayer.Stretch = Stretch.UniformToFill;

            }

        }

    }

}
