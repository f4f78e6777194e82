/*
 * Plays a movie picked from a server list or from the history, and records where playback stopped.
 * On arrival the page hooks the frame's Obscured and Unobscured events, starts a one-second timer
 * and installs its callbacks on FlvMediaStreamSource and VideoServerHandlers. It then asks
 * GetMovieLink to load the host page in a hidden browser, and the handler later returns a link
 * through GetMovieLinkCompleted. That link either goes straight to the MediaElement (the mp4 path,
 * polled by the timer) or to FlvMediaStreamSource, which reports back through OnBuffering,
 * OnPlayingProgress and OnStreamingError. The static id, server, movieType and lastPosition fields
 * outlive each page instance and carry the resume state that OnBackKeyPress writes into
 * RecentItems.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Phone.Controls;
using System.ComponentModel;
using System.Windows.Navigation;

namespace Movie_Downloader
{
    public partial class _1ChannelMoviePlay : PhoneApplicationPage
    {
        /// <summary>
        /// Static, so values assigned before navigating here are still present in the new page
        /// instance; OnNavigatedTo's else branch passes id and server to GetMovieLink, and
        /// OnBackKeyPress matches history entries on them.
        /// </summary>
        public static string id = string.Empty;
        public static string server = string.Empty;
        /// <summary>
        /// Read by GetMovieLinkCompleted: ".mp4" plays the link directly, ".flv" streams from
        /// lastPosition, and any other value, including empty, streams from the start.
        /// </summary>
        public static string movieType = string.Empty;
        /// <summary>
        /// Playback position in whole seconds, with -1 meaning none yet; a non-negative value makes
        /// OnBackKeyPress save history and makes the first mp4 Playing state seek here.
        /// </summary>
        public static long lastPosition = -1;
        /// <summary>
        /// Set by ValueChanged and cleared when a slider drag starts, so on release it tells a real
        /// drag apart from a touch that left the value unchanged.
        /// </summary>
        bool ProgressChanged = false;
        /// <summary>
        /// True from slider touch until the seek lands; while set, PROGRESS_PLAYING reports are
        /// ignored so the thumb isn't pulled back under the finger, and only PREPARE_BUFFERING
        /// reports get through.
        /// </summary>
        bool IsSeeking = false;

        /// <summary>
        /// Created fresh in each OnNavigatedTo and stopped on leaving; only the mp4 path uses it,
        /// because the MediaElement raises no progress callbacks of its own.
        /// </summary>
        System.Windows.Threading.DispatcherTimer timer;

        public _1ChannelMoviePlay()
        {
            InitializeComponent();
            // Bindings such as MediaStatus and the title resolve against the shared view model, so
            // status strings set anywhere in this page show up in the UI.
            DataContext = App.ViewModel;
        }

        /// <summary>
        /// Saves the last position before leaving. A pick from the server list adds a new history
        /// entry, while a playback started from history updates the matching entries in place, then
        /// the page detaches and stops streaming.
        /// </summary>
        protected override void OnBackKeyPress(System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                // A position is only known once a progress report has arrived; with -1 nothing is
                // written and the history is left untouched.
                if (lastPosition >= 0)
                {
                    if (App.ViewModel.SelectedMovieID >= 0)
                    {
                        ItemViewModel viewitem = new ItemViewModel();
                        viewitem.LineOne = App.ViewModel.MovieTitle;
                        viewitem.LineTwo = App.ViewModel.MovieThumb;
                        viewitem.MovieType = App.ViewModel.MovieType;
                        viewitem.LineThree = App.ViewModel.ServerItems[App.ViewModel.SelectedMovieID].LineOne;
                        viewitem.MovieID = App.ViewModel.ServerItems[App.ViewModel.SelectedMovieID].MovieID;
                        viewitem.PageName = "1channel.ch";

                        // The ID is the count before the removal and insert, so a list of 5 gives
                        // ID 5 and a full list of 16 gives ID 16.
                        viewitem.ID = App.ViewModel.RecentItems.Count;

                        viewitem.Value = lastPosition;

                        // Keeps at most 16 entries: with 16 present the oldest (last) one is
                        // dropped to 15, and the insert at the front brings it back to 16.
                        if (App.ViewModel.RecentItems.Count >= 16)
                        {
                            App.ViewModel.RecentItems.RemoveAt(App.ViewModel.RecentItems.Count - 1);
                        }
                        App.ViewModel.RecentItems.Insert(0, viewitem);
                    }
                    else
                    {
                        // Every entry whose MovieID and server name both match gets the new
                        // position, not only the first one found.
                        for (int i = 0; i < App.ViewModel.RecentItems.Count; i++)
                        {
                            if (App.ViewModel.RecentItems[i].MovieID == id && App.ViewModel.RecentItems[i].LineThree == server)
                            {
                                App.ViewModel.RecentItems[i].Value = lastPosition;
                            }
                        }
                    }

                    // Persists RecentItems so the position survives an app restart.
                    App.SaveHistory();
                }

                // The frame outlives this page, so the handlers must come off; otherwise covering
                // the screen later would still call into this page's controls.
                PhoneApplicationFrame rootFrame = (Application.Current as App).RootFrame;
                rootFrame.Obscured -= OnObscured;
                rootFrame.Unobscured -= Unobscured;
                timer.Stop();

                // Count is advanced on every exit, as GetMovieLink also does on each request.
                VideoServerHandlers.Count++;
                // Stops the FLV download before the base class performs the back navigation.
                MediaParsers.FlvMediaStreamSource.StopStreaming();
                base.OnBackKeyPress(e);
            }
            catch { }
        }

        /// <summary>
        /// Feeds mp4 progress into OnPlayingProgress once a second, as the streaming source does
        /// for FLV. The Position &gt; 0 guard stops a zero position from overwriting lastPosition
        /// before the resume seek runs. Casts truncate, so 95.7 s is reported as 95; if
        /// NaturalDuration is not yet a TimeSpan, reading it throws and the catch skips the tick.
        /// </summary>
        private void timer_Tick(object sender, EventArgs args)
        {
            try
            {
                if (App.ViewModel.MovieType.Contains("mp4"))
                {
                    if (MediaPlayer.Position.TotalMilliseconds > 0)
                        OnPlayingProgress(MediaParsers.MEDIAMODE.PROGRESS_PLAYING, (long)MediaPlayer.Position.TotalSeconds, (long)MediaPlayer.NaturalDuration.TimeSpan.TotalSeconds);
                }
            }
            catch { }

        }

        /// <summary>
        /// When shell UI covers the frame, active playback is paused and the overlay is shown with
        /// the Play button, so the user must resume by hand.
        /// </summary>
        private void OnObscured(object sender, ObscuredEventArgs e)
        {
            if (MediaPlayer.CurrentState == MediaElementState.Playing || MediaPlayer.CurrentState == MediaElementState.Buffering)
            {
                BufferGrid.Visibility = System.Windows.Visibility.Visible;
                PausePlayGrid.Visibility = System.Windows.Visibility.Visible;
                PlayButton.Visibility = System.Windows.Visibility.Visible;
                PauseButton.Visibility = System.Windows.Visibility.Collapsed;
                MediaPlayer.Pause();
            }
        }

        /// <summary>
        /// Uncovering never resumes playback; it only makes sure a paused player shows its Play
        /// control again.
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

        /// <summary>
        /// Wires up a new playback session. Callbacks and delegates are installed before
        /// GetMovieLink runs, so that the completion and status calls have a target when the hidden
        /// browser finishes.
        /// </summary>
        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            try
            {
                PhoneApplicationFrame rootFrame = (Application.Current as App).RootFrame;
                rootFrame.Obscured += OnObscured;
                rootFrame.Unobscured += Unobscured;

                // The MediaElement fills 10 seconds of media before it starts or resumes playing.
                MediaPlayer.BufferingTime = TimeSpan.FromSeconds(10);

                timer = new System.Windows.Threading.DispatcherTimer();
                // A one-second interval matches the whole-second positions that OnPlayingProgress
                // stores.
                timer.Interval = new TimeSpan(0, 0, 0, 1);
                timer.Tick += new EventHandler(timer_Tick);
                timer.Start();

                // Ends any stream or playback left from an earlier session, so its callbacks
                // cannot land on the delegates installed below.
                MediaParsers.FlvMediaStreamSource.StopStreaming();
                MediaParsers.FlvMediaStreamSource.StopPlaying();
                // These are static delegates, so each new page instance replaces the previous
                // one's, and only the latest page receives streaming events.
                MediaParsers.FlvMediaStreamSource.fnBuffering = new MediaParsers.CallbackBuffering(OnBuffering);
                MediaParsers.FlvMediaStreamSource.fnError = new MediaParsers.CallbackError(OnStreamingError);
                MediaParsers.FlvMediaStreamSource.fnPlaying = new MediaParsers.CallbackPlaying(OnPlayingProgress);

                // Also static; the site handlers call back through these to report the final link
                // and intermediate status text.
                VideoServerHandlers.GetMovieLinkCompleted = new GETMOVIELINKCOMPLETED(GetMovieLinkCompleted);
                VideoServerHandlers.SetScanningStatus = new SETSCANNINGSTATUS(SetScanningStatus);

                // A fresh pick from the server list resets the static resume fields on a new visit;
                // back in the app, the movie goes on from its position, in the type it played. The
                // else branch reuses id and server left by the caller, with lastPosition as the
                // resume point.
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
                    // ServerItems[SelectedMovieID] supplies the page URL as MovieID and the host
                    // name as LineOne; GetMovieLink dispatches on the host name.
                    GetMovieLink(App.ViewModel.ServerItems[App.ViewModel.SelectedMovieID].MovieID, App.ViewModel.ServerItems[App.ViewModel.SelectedMovieID].LineOne);
                }
                else
                {
                    GetMovieLink(id, server);
                }

                // Resets the downloaded-size label that OnBuffering updates for FLV streams.
                TextBuffered.Text = "(0KB)";

                // The status overlay stays up while the link is being resolved; play/pause
                // controls stay hidden until the Playing state shows them.
                BufferGrid.Visibility = System.Windows.Visibility.Visible;
                PausePlayGrid.Visibility = System.Windows.Visibility.Collapsed;
                base.OnNavigatedTo(e);
            }
            catch { }
        }

        /// <summary>
        /// Same detach and stop as the back key, so leaving by any route, including app
        /// deactivation, ends the timer, the frame hooks and the download.
        /// </summary>
        protected override void OnNavigatedFrom(System.Windows.Navigation.NavigationEventArgs e)
        {
            try
            {
                PhoneApplicationFrame rootFrame = (Application.Current as App).RootFrame;
                rootFrame.Obscured -= OnObscured;
                rootFrame.Unobscured -= Unobscured;
                timer.Stop();

                VideoServerHandlers.Count++;
                MediaParsers.FlvMediaStreamSource.StopStreaming();

                base.OnNavigatedFrom(e);
            }
            catch { }
        }

        /// <summary>
        /// Called from the streaming source and from timer_Tick, and marshalled onto the UI thread
        /// because it touches controls. On the mp4 path, read and total are the position and
        /// duration in seconds; PROGRESS_PLAYING also records read as the resume point.
        /// </summary>
        public void OnPlayingProgress(MediaParsers.MEDIAMODE mode, long read, long total)
        {
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    // Skipped while the user drags the slider, so incoming progress doesn't fight
                    // the finger; lastPosition is then frozen until the seek completes.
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
                        // A seek restarts the download, so the size counter goes back to zero.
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
                catch { }
            });

        }

        /// <summary>
        /// Filters before dispatching: PREPARE_BUFFERING always gets through, other modes only
        /// while no seek is pending. Any report hides the scanning browser, since data is now
        /// arriving.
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
                            HiddenGrid.Visibility = System.Windows.Visibility.Collapsed;
                            if (mode == MediaParsers.BUFFERINGMODE.DOWNLOADED_BUFFERING)
                            {
                                // Integer division in kilobytes: 2,560,000 bytes gives "(2500KB)",
                                // and fewer than 1024 bytes gives "(0KB)".
                                TextBuffered.Text = "(" + (downloaded / 1024).ToString() + "KB)";
                            }
                            else
                            {
                                if (MediaPlayer.CurrentState == MediaElementState.Paused)
                                {
                                    App.ViewModel.MediaStatus = "Paused";
                                }
                                else
                                {
                                    // Multiplying before dividing keeps integer precision, so 300
                                    // of 1200 gives 25 and "Buffering 25(%)". A total of 0 throws,
                                    // and the inner catch leaves the status unchanged.
                                    App.ViewModel.MediaStatus = "Buffering " + (100 * downloaded / total).ToString() + "(%)";
                                }
                            }
                        }
                        catch { }
                    });
                }
            }
            catch { }
        }

        /// <summary>
        /// Keeps the overlay and status text in step with the MediaElement, and performs the
        /// one-time resume seek for the mp4 path.
        /// </summary>
        private void MediaPlayer_CurrentStateChanged(object sender, RoutedEventArgs e)
        {
            try
            {
                if (MediaPlayer.CurrentState == MediaElementState.Playing)
                {
                    // The "FirstTime" tag is only set by the mp4 branch of GetMovieLinkCompleted;
                    // the FLV source starts at lastPosition by itself, so it needs no seek here.
                    if ((string)MediaPlayer.Tag == "FirstTime" && lastPosition >= 0)
                    {
                        MediaPlayer.Position = TimeSpan.FromSeconds(lastPosition);
                    }

                    // The tag is cleared so later Playing transitions, for example after a pause,
                    // don't jump back to the saved position.
                    MediaPlayer.Tag = string.Empty;
                    // The Pause button is only shown when the overlay is already visible; a hidden
                    // overlay stays hidden.
                    if (BufferGrid.Visibility == System.Windows.Visibility.Visible)
                    {
                        PausePlayGrid.Visibility = System.Windows.Visibility.Visible;
                        PlayButton.Visibility = System.Windows.Visibility.Collapsed;
                        PauseButton.Visibility = System.Windows.Visibility.Visible;
                    }

                    if (App.ViewModel.MovieType.Contains("mp4"))
                    {
                        // For mp4 the slider's range comes from the media's own duration; FLV
                        // ranges come from the totals passed to OnPlayingProgress.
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
                    HiddenGrid.Visibility = System.Windows.Visibility.Collapsed;
                    App.ViewModel.MediaStatus = "Buffering";
                }
            }
            catch { }
        }

        /// <summary>
        /// Runs on the UI thread. Seek failures only restore the slider, no-video and codec errors
        /// leave the page, and a format error retries the same link as a directly played mp4.
        /// </summary>
        private void OnStreamingError(MediaParsers.MEDIAERR error)
        {
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    if (error == MediaParsers.MEDIAERR.SEEKING_ERR)
                    {
                        // Ends the seek that PlayingProgress_ManipulationCompleted started, so the
                        // slider can be dragged and updated again.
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
                        // The fallback skips the "FirstTime" tag, so the direct player starts from
                        // the beginning, with no resume seek.
                        TextBuffered.Visibility = System.Windows.Visibility.Collapsed;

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
        /// Status callback for the site handlers; any error while setting the text is ignored.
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
        /// Receives the resolved link from a site handler, and null means nothing was found.
        /// movieType, set only by OnNavigatedTo, picks the playback path. A link that isn't a valid
        /// URI throws and ends the same way as a null link.
        /// </summary>
        private void GetMovieLinkCompleted(string link)
        {
            try
            {
                if (link != null)
                {
                    // Stored so the download button and the format-error fallback can reuse it.
                    App.ViewModel.MovieLink = link;
                    if (movieType == ".mp4")
                    {
                        TextBuffered.Visibility = System.Windows.Visibility.Collapsed;
                        App.ViewModel.MovieType = ".mp4";
                        App.ViewModel.MediaStatus = "Loading video...";
                        // Marks the load so MediaPlayer_CurrentStateChanged seeks to lastPosition
                        // on the first Playing state.
                        MediaPlayer.Tag = "FirstTime";
                        MediaPlayer.Source = new Uri(link);
                        MediaPlayer.Play();
                    }
                    else if (movieType == ".flv")
                    {
                        TextBuffered.Visibility = System.Windows.Visibility.Visible;
                        App.ViewModel.MovieType = ".flv";
                        App.ViewModel.MediaStatus = "Loading video...";
                        MediaPlayer.Tag = string.Empty;
                        // The stream starts at lastPosition, which is how a resumed FLV movie
                        // continues where it stopped.
                        MediaParsers.FlvMediaStreamSource.StartStreamingFrom(MediaPlayer, link, lastPosition);
                    }
                    else
                    {
                        // Unknown type: try FLV from the start and record ".flv"; if the data
                        // isn't FLV, OnStreamingError switches to ".mp4".
                        TextBuffered.Visibility = System.Windows.Visibility.Visible;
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
        /// Picks a site handler by substring match on the lowercased host name; branches are tested
        /// in order and the first match wins. Each branch sets HiddenBrowser.Tag so the handler
        /// knows it is on step 2, attaches the handler to LoadCompleted, and navigates to a page
        /// derived from id.
        /// </summary>
        private void GetMovieLink(string id, string server)
        {
            try
            {
                HiddenGrid.Visibility = System.Windows.Visibility.Visible;
                // Current gets the value before the increment, so a Count of 3 gives Current 3 and
                // a Count of 4.
                VideoServerHandlers.Current = VideoServerHandlers.Count++;

                if (server.ToLower().Contains("filenuke"))
                {
                    App.ViewModel.MediaStatus = "Scanning " + server + " for videos: step 2/4";
                    HiddenBrowser.Tag = "filenuke-step-2";
                    HiddenBrowser.LoadCompleted += new LoadCompletedEventHandler(VideoServerHandlers.FileNuke_EventHandler);
                    HiddenBrowser.Navigate(new Uri(id));
                }
                else if (server.ToLower().Contains("nowvideo"))
                {
                    App.ViewModel.MediaStatus = "Scanning " + server + " for videos: step 2/3";
                    HiddenBrowser.Tag = "nowvideo-step-2";
                    HiddenBrowser.LoadCompleted += new LoadCompletedEventHandler(VideoServerHandlers.NowVideo_EventHandler);

                    // Keeps the text after "video/", so ".../video/abc123" becomes "abc123". If
                    // "video/" is absent, IndexOf gives -1 and the cut starts at index 5.
                    int start = id.IndexOf("video/") + "video/".Length;
                    id = id.Substring(start);

                    HiddenBrowser.Navigate(new Uri("http://www.nowvideo.eu/mobile/index.php?id=" + id));
                }
                else if (server.ToLower().Contains("clickto"))
                {
                    App.ViewModel.MediaStatus = "Scanning " + server + " for videos: step 2/5";
                    HiddenBrowser.Tag = "clicktoview-step-2";
                    HiddenBrowser.LoadCompleted += new LoadCompletedEventHandler(VideoServerHandlers.ClickToView_EventHandler);
                    HiddenBrowser.Navigate(new Uri(id));
                }
                else if (server.ToLower().Contains("vidbux"))
                {

                    App.ViewModel.MediaStatus = "Scanning " + server + " for videos: step 2/4";
                    HiddenBrowser.Tag = "vidbux-step-2";
                    HiddenBrowser.LoadCompleted += new LoadCompletedEventHandler(VideoServerHandlers.VidBux_EventHandler);
                    HiddenBrowser.Navigate(new Uri(id));
                }
                else if (server.ToLower().Contains("putlocker"))
                {

                    App.ViewModel.MediaStatus = "Scanning " + server + " for videos: step 2/5";
                    HiddenBrowser.Tag = "putlocker-step-2";
                    HiddenBrowser.LoadCompleted += new LoadCompletedEventHandler(VideoServerHandlers.PutLocker_EventHandler);
                    HiddenBrowser.Navigate(new Uri(id));
                }
                else if (server.ToLower().Contains("allmyvideo"))
                {
                    App.ViewModel.MediaStatus = "Scanning " + server + " for videos: step 2/4";
                    HiddenBrowser.Tag = "allmyvideo-step-2";
                    HiddenBrowser.LoadCompleted += new LoadCompletedEventHandler(VideoServerHandlers.AllMyVideo_EventHandler);
                    HiddenBrowser.Navigate(new Uri(id));
                }
                else if (server.ToLower().Contains("vidxden"))
                {
                    App.ViewModel.MediaStatus = "Scanning " + server + " for videos: step 2/4";
                    HiddenBrowser.Tag = "vidxden-step-2";
                    HiddenBrowser.LoadCompleted += new LoadCompletedEventHandler(VideoServerHandlers.VidXDen_EventHandler);
                    HiddenBrowser.Navigate(new Uri(id));
                }
                else if (server.ToLower().Contains("nosvideo"))
                {
                    App.ViewModel.MediaStatus = "Scanning " + server + " for videos: step 2/5";
                    HiddenBrowser.Tag = "nosvideo-step-2";
                    HiddenBrowser.LoadCompleted += new LoadCompletedEventHandler(VideoServerHandlers.NosVideo_EventHandler);
                    HiddenBrowser.Navigate(new Uri(id));
                }
                else if (server.ToLower().Contains("sockshare"))
                {
                    App.ViewModel.MediaStatus = "Scanning " + server + " for videos: step 2/5";
                    HiddenBrowser.Tag = "sockshare-step-2";
                    HiddenBrowser.LoadCompleted += new LoadCompletedEventHandler(VideoServerHandlers.SockShare_EventHandler);
                    // This host is loaded through its embed page, so the "/file/" path segment is
                    // swapped for "/embed/".
                    string url = id.Replace("/file/", "/embed/");
                    HiddenBrowser.Navigate(new Uri(url));
                }
                else if (server.ToLower().Contains("novamov"))
                {
                    App.ViewModel.MediaStatus = "Scanning " + server + " for videos: step 2/3";
                    HiddenBrowser.Tag = "novamov-step-2";
                    HiddenBrowser.LoadCompleted += new LoadCompletedEventHandler(VideoServerHandlers.NovaMov_EventHandler);

                    // Same cut as above: everything after "video/" becomes the mobile page id.
                    int start = id.IndexOf("video/") + "video/".Length;
                    id = id.Substring(start);

                    HiddenBrowser.Navigate(new Uri("http://www.novamov.com/mobile/index.php?id=" + id));
                }
                else if (server.ToLower().Contains("videoweed"))
                {
                    App.ViewModel.MediaStatus = "Scanning " + server + " for videos: step 2/3";
                    HiddenBrowser.Tag = "videoweed-step-2";
                    HiddenBrowser.LoadCompleted += new LoadCompletedEventHandler(VideoServerHandlers.VideoWeed_EventHandler);

                    // Same cut as above: everything after "video/" becomes the mobile page id.
                    int start = id.IndexOf("video/") + "video/".Length;
                    id = id.Substring(start);

                    HiddenBrowser.Navigate(new Uri("http://www.videoweed.es/mobile/index.php?id=" + id));
                }
                else if (server.ToLower().Contains("movshare"))
                {
                    App.ViewModel.MediaStatus = "Scanning " + server + " for videos: step 2/3";
                    HiddenBrowser.Tag = "movshare-step-2";
                    HiddenBrowser.LoadCompleted += new LoadCompletedEventHandler(VideoServerHandlers.MovShare_EventHandler);

                    // Same cut as above: everything after "video/" becomes the mobile page id.
                    int start = id.IndexOf("video/") + "video/".Length;
                    id = id.Substring(start);

                    HiddenBrowser.Navigate(new Uri("http://www.movshare.net/mobile/index.php?id=" + id));
                }
                else if (server.ToLower().Contains("divxstage"))
                {
                    App.ViewModel.MediaStatus = "Scanning " + server + " for videos: step 2/3";
                    HiddenBrowser.Tag = "divxstage-step-2";
                    HiddenBrowser.LoadCompleted += new LoadCompletedEventHandler(VideoServerHandlers.DivxStage_EventHandler);

                    // Same cut as above: everything after "video/" becomes the mobile page id.
                    int start = id.IndexOf("video/") + "video/".Length;
                    id = id.Substring(start);

                    HiddenBrowser.Navigate(new Uri("http://www.divxstage.eu/mobile/index.php?id=" + id));
                }
                else if (server.ToLower().Contains("flashx"))
                {
                    App.ViewModel.MediaStatus = "Scanning " + server + " for videos: step 2/3";
                    HiddenBrowser.Tag = "flashx-step-2";
                    HiddenBrowser.LoadCompleted += new LoadCompletedEventHandler(VideoServerHandlers.Flashx_EventHandler);

                    // Takes only the segment between "video/" and the next slash, so
                    // ".../video/XYZ/name" gives "XYZ". Without a following slash, end is -1,
                    // Substring throws, and the catch shows "No video found".
                    int start = id.IndexOf("video/") + "video/".Length;
                    int end = id.IndexOf("/", start);
                    id = id.Substring(start, end - start);

                    HiddenBrowser.Navigate(new Uri("http://play.flashx.tv/nuevo/player/cst.php?hash=" + id));
                }
                else if (server.ToLower().Contains("played"))
                {
                    App.ViewModel.MediaStatus = "Scanning " + server + " for videos: step 2/4";
                    HiddenBrowser.Tag = "played-step-2";
                    HiddenBrowser.LoadCompleted += new LoadCompletedEventHandler(VideoServerHandlers.PlayedTo_EventHandler);
                    HiddenBrowser.Navigate(new Uri(id));
                }
            }
            catch
            {
                // Bad URIs and failed string cuts end here: the user is told and returned to the
                // previous page.
                MessageBox.Show("No video found", "Flash Cinema", MessageBoxButton.OK);
                NavigationService.GoBack();
            }
        }

        /// <summary>
        /// Any failed load in the hidden browser ends the attempt the same way as a null link.
        /// </summary>
        private void HiddenBrowser_NavigationFailed(object sender, NavigationFailedEventArgs e)
        {
            try
            {
                MessageBox.Show("No video found", "Flash Cinema", MessageBoxButton.OK);
                NavigationService.GoBack();
            }
            catch { }
        }

        /// <summary>
        /// Dims the pressed panel; the Completed handler restores it.
        /// </summary>
        private void Play_ManipulationStarted(object sender, ManipulationStartedEventArgs e)
        {
            try
            {
                (sender as StackPanel).Opacity = 0.5;
            }
            catch { }
        }

        /// <summary>
        /// A manipulation with zero X and Y translation counts as a tap. Marking it handled keeps
        /// it from bubbling to LayoutRoot, so tapping the panel doesn't toggle the overlay.
        /// </summary>
        private void Play_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            try
            {
                (sender as StackPanel).Opacity = 1;

                Point translation = e.TotalManipulation.Translation;
                if (translation.X == 0)
                {
                    if (e.TotalManipulation.Translation.Y == 0)
                    {
                        e.Handled = true;
                    }
                }


            }
            catch { }
        }

        /// <summary>
        /// A tap on the video toggles the overlay. Hiding collapses both grids; showing reveals the
        /// play/pause row unless the media is Closed, with the button chosen by whether playback is
        /// paused.
        /// </summary>
        private void LayoutRoot_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            try
            {
                Point translation = e.TotalManipulation.Translation;
                if (translation.X == 0)
                {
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
                            if (MediaPlayer.CurrentState == MediaElementState.Closed)
                            {
                                PausePlayGrid.Visibility = System.Windows.Visibility.Collapsed;
                            }
                            else if (BufferGrid.Visibility == System.Windows.Visibility.Visible)
                            {
                                PausePlayGrid.Visibility = System.Windows.Visibility.Visible;
                                if (MediaPlayer.CurrentState == MediaElementState.Paused)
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
            }
            catch { }
        }

        /// <summary>
        /// On slider release, an unchanged value is just a touch and only clears IsSeeking. FLV
        /// seeks go through the stream, with the slider locked until START_PLAYING or SEEKING_ERR
        /// clears IsSeeking. The mp4 path jumps directly: a value of 125.8 truncates to 125, and
        /// TimeSpan(0,0,125) becomes 2:05.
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
                    IsSeeking = false;
                }
                // Handled so the release doesn't also reach LayoutRoot and toggle the overlay.
                e.Handled = true;
            }
            catch { }
        }

        /// <summary>
        /// Freezes progress updates for the drag; ProgressChanged is cleared here because the
        /// programmatic updates in OnPlayingProgress also raise ValueChanged.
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
        /// Fires for programmatic updates too, which is why only ManipulationStarted's reset makes
        /// ProgressChanged mean "moved by the user".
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
        /// A tap queues a background download of the resolved link with its thumbnail, title and
        /// type. It is refused unless the player is Buffering or Playing, that is, until a link has
        /// been resolved and loaded.
        /// </summary>
        private void Image_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            try
            {
                (sender as Image).Opacity = 1;

                Point translation = e.TotalManipulation.Translation;
                if (translation.X == 0)
                {
                    if (e.TotalManipulation.Translation.Y == 0)
                    {
                        if (MediaPlayer.CurrentState == MediaElementState.Buffering || MediaPlayer.CurrentState == MediaElementState.Playing)
                        {
                            Downloader.AddBackgroundTransfer(App.ViewModel.MovieLink, App.ViewModel.MovieThumb, App.ViewModel.MovieTitle, App.ViewModel.MovieType);
                        }
                        else
                        {
                            MessageBox.Show("The movie is not ready, please try again later.", "Flash Cinema", MessageBoxButton.OK);
                        }
                    }
                }
                // Handled so the tap doesn't reach LayoutRoot and toggle the overlay.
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
        /// A tap swaps to the Pause button and resumes; the overlay itself stays visible.
        /// </summary>
        private void PlayButton_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            try
            {
                (sender as Image).Opacity = 1;

                Point translation = e.TotalManipulation.Translation;
                if (translation.X == 0)
                {
                    if (e.TotalManipulation.Translation.Y == 0)
                    {
                        PlayButton.Visibility = System.Windows.Visibility.Collapsed;
                        PauseButton.Visibility = System.Windows.Visibility.Visible;
                        MediaPlayer.Play();
                    }
                }
                // Handled so the tap doesn't reach LayoutRoot and toggle the overlay.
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
        /// A tap swaps to the Play button and pauses; lastPosition keeps the last reported value.
        /// </summary>
        private void PauseButton_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            try
            {
                (sender as Image).Opacity = 1;

                Point translation = e.TotalManipulation.Translation;
                if (translation.X == 0)
                {
                    if (e.TotalManipulation.Translation.Y == 0)
                    {
                        PlayButton.Visibility = System.Windows.Visibility.Visible;
                        PauseButton.Visibility = System.Windows.Visibility.Collapsed;
                        MediaPlayer.Pause();
                    }
                }
                // Handled so the tap doesn't reach LayoutRoot and toggle the overlay.
                e.Handled = true;
            }
            catch { }
        }

        /// <summary>
        /// Dims the button while pressed; the Completed handler restores it.
        /// </summary>
        private void smallscreenBtn_ManipulationStarted(object sender, System.Windows.Input.ManipulationStartedEventArgs e)
        {
            (sender as Image).Opacity = 0.5;
        }

        /// <summary>
        /// Restores the fitted view: width 800, NaN height so layout sizes it automatically, and
        /// Uniform so the whole frame is visible.
        /// </summary>
        private void smallscreenBtn_ManipulationCompleted(object sender, System.Windows.Input.ManipulationCompletedEventArgs e)
        {
            (sender as Image).Opacity = 1;

            Point translation = e.TotalManipulation.Translation;
            if (translation.X == 0)
            {
                if (e.TotalManipulation.Translation.Y == 0)
                {
                    MediaPlayer.Width = 800;
                    MediaPlayer.Height = double.NaN;
                    smallscreenBtn.Visibility = System.Windows.Visibility.Collapsed;
                    fullscreenBtn.Visibility = System.Windows.Visibility.Visible;
                    MediaPlayer.Stretch = Stretch.Uniform;
                }
            }
        }

        /// <summary>
        /// Dims the button while pressed; the Completed handler restores it.
        /// </summary>
        private void fullscreenBtn_ManipulationStarted(object sender, System.Windows.Input.ManipulationStartedEventArgs e)
        {
            (sender as Image).Opacity = 0.5;
        }

        /// <summary>
        /// Fills a fixed 800 by 480 box; UniformToFill keeps the aspect ratio and crops whatever
        /// overflows.
        /// </summary>
        private void fullscreenBtn_ManipulationCompleted(object sender, System.Windows.Input.ManipulationCompletedEventArgs e)
        {
            (sender as Image).Opacity = 1;

            Point translation = e.TotalManipulation.Translation;
            if (translation.X == 0)
            {
                if (e.TotalManipulation.Translation.Y == 0)
                {
                    MediaPlayer.Width = 800;
                    MediaPlayer.Height = 480;
                    smallscreenBtn.Visibility = System.Windows.Visibility.Visible;
                    fullscreenBtn.Visibility = System.Windows.Visibility.Collapsed;
                    MediaPlayer.Stretch = Stretch.UniformToFill;
                }
            }
        }
    }
}
