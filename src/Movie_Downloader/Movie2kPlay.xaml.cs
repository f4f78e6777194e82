/*
 * Resolves a playable video address for the chosen server entry, plays it, and writes the reached
 * position into the recent-items history when the user goes back. OnNavigatedTo wires the
 * screen-lock handlers, a one-second timer, the FlvMediaStreamSource callbacks and the
 * VideoServerHandlers delegates, then calls GetMovieLink. GetMovieLink tags HiddenBrowser with a
 * first step and attaches a server-specific LoadCompleted handler; the result comes back through
 * GetMovieLinkCompleted, which either sets MediaPlayer.Source directly (mp4) or hands the link to
 * the FLV engine. The static fields id, server, movieType and lastPosition outlive page instances
 * and carry the resume state between visits. OnNavigatedFrom and OnBackKeyPress detach the
 * handlers, stop the timer, advance VideoServerHandlers.Count and stop FLV streaming.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using System.Windows.Threading;
using MediaParsers;

namespace Movie_Downloader
{
    public partial class Movie2kPlay : PhoneApplicationPage
    {
        /// <summary>
        /// Identifier of the entry being resumed from history. GetMovieLink receives it as the
        /// address when no server item is selected, and OnBackKeyPress compares it with each recent
        /// item's MovieID.
        /// </summary>
        public static string id = string.Empty;
        /// <summary>
        /// Server name paired with id. It chooses the lookup branch in GetMovieLink and is compared
        /// with the LineThree of recent items when their positions are updated.
        /// </summary>
        public static string server = string.Empty;
        /// <summary>
        /// Chooses the start path in GetMovieLinkCompleted. ".mp4" plays directly with a resume
        /// seek, ".flv" streams from lastPosition, and any other value, including empty, streams
        /// from the beginning.
        /// </summary>
        public static string movieType = string.Empty;
        /// <summary>
        /// Last reported playback position in seconds, where -1 means nothing has been reported.
        /// Only OnPlayingProgress writes it during playback. It gates the history save on back and
        /// sets where a resumed film starts.
        /// </summary>
        public static long lastPosition = -1;

        // flag for slider change
        private bool ProgressChanged;

        /// <summary>
        /// True from the moment a finger lands on the slider until the drag finishes on mp4, the
        /// FLV engine reports START_PLAYING, or a seek fails. While it is true, playing-progress
        /// updates are dropped, which keeps the slider and lastPosition from jumping back under the
        /// finger.
        /// </summary>
        private bool IsSeeking;

        // This timer keeps the slider updated while mp4 video is playing
        private DispatcherTimer timer;

        /// <summary>
        /// Constructor
        /// </summary>
        public Movie2kPlay()
        {
            // Any exception while building the page is swallowed, and the page is still created.
            try
            {
                // The page binds to the shared view model, the same object whose MediaStatus,
                // MovieType and MovieLink the handlers below write.
                InitializeComponent();

                // DataContext
                this.DataContext = App.ViewModel;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Save history
        /// </summary>
        /// <param name="e"></param>
        protected override void OnBackKeyPress(System.ComponentModel.CancelEventArgs e)
        {
            // Every step runs inside the try. An exception anywhere, including in the history
            // code, skips the remaining cleanup and the base call.
            try
            {
                // History is touched only once playback has reported a position. lastPosition
                // stays at -1 when nothing has played, for example after a fresh start that never
                // got a link.
                if (Movie2kPlay.lastPosition >= 0)
                {
                    // A selected server item means the film was picked from the catalogue, so a
                    // new recent entry is created. A negative SelectedMovieID means the film was
                    // resumed from history, so matching entries are updated in place instead.
                    if (App.ViewModel.SelectedMovieID >= 0)
                    {
                        // Add a recent video
                        ItemViewModel obj = new ItemViewModel();
                        obj.LineOne = App.ViewModel.MovieTitle;
                        obj.LineTwo = App.ViewModel.MovieThumb;
                        obj.MovieType = App.ViewModel.MovieType;
                        // LineThree keeps the server name so that a later resume can match the
                        // entry against Movie2kPlay.server, and MovieID keeps the address
                        // GetMovieLink navigates to.
                        obj.LineThree = App.ViewModel.ServerItems[App.ViewModel.SelectedMovieID].LineOne;
                        obj.MovieID = App.ViewModel.ServerItems[App.ViewModel.SelectedMovieID].MovieID;
                        obj.PageName = "movie2k.to";
                        // ID is the count before insertion. With 5 entries the new one gets ID 5
                        // even though it lands at index 0.
                        obj.ID = App.ViewModel.RecentItems.Count;
                        obj.Value = Movie2kPlay.lastPosition;
                        // Caps the list. With 16 entries the last one, at index 15, is removed,
                        // and the insert below brings the count back to 16. Only one item is
                        // removed per call, so a list that is already longer does not shrink.
                        if (App.ViewModel.RecentItems.Count >= 16)
                        {
                            App.ViewModel.RecentItems.RemoveAt(App.ViewModel.RecentItems.Count - 1);
                        }
                        // Newest entries go to the front, which is why the oldest sit at the end
                        // where the cap removes them.
                        App.ViewModel.RecentItems.Insert(0, obj);
                    }
                    else
                    {
                        // The loop does not stop at the first hit, so every entry with the same id
                        // and server pair gets the new position.
                        for (int idx = 0; idx < App.ViewModel.RecentItems.Count; idx++ )
                        {
                            if (App.ViewModel.RecentItems[idx].MovieID == Movie2kPlay.id
                                && App.ViewModel.RecentItems[idx].LineThree == Movie2kPlay.server)
                            {
                                // Only the position changes; title, thumbnail and type stay as
                                // they were first recorded.
                                App.ViewModel.RecentItems[idx].Value = Movie2kPlay.lastPosition;
                            }
                        }
                    }
                    // Save to disk
                    App.SaveHistory();
                }

                // Remove the obscured event handler
                (Application.Current as App).RootFrame.Obscured -= this.OnObscured;
                (Application.Current as App).RootFrame.Unobscured -= this.Unobscured;
 
                // The timer is stopped before streaming is stopped, so no tick can push a stale
                // mp4 position after the page leaves.
                this.timer.Stop();
                // Moves the shared counter on. GetMovieLink copies this counter into
                // VideoServerHandlers.Current before incrementing it, so Count now differs from
                // the stamp of the lookup this page started.
                VideoServerHandlers.Count++;
                // OnNavigatedFrom also calls this when the back navigation completes, so on back
                // the stop runs twice and Count is advanced twice.
                FlvMediaStreamSource.StopStreaming();

                // The base call runs only after the cleanup, and only if no earlier step threw.
                base.OnBackKeyPress(e);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Refresh the slider every second to keep it in sync
        /// with the playing mp4 video.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void timer_Tick(object sender, EventArgs args)
        {
            // Exceptions from the media element, such as reading a duration that is not yet known,
            // end the tick silently, and the next tick tries again.
            try
            {
                // We need refresh the slider while MP4 is playing,
                // If you don't refresh it, you can't know on which
                // second the video is.
                if (App.ViewModel.MovieType.Contains("mp4"))
                {
                    // The FLV engine reports its own progress through fnPlaying; for mp4 nothing
                    // else does, so the tick feeds the same OnPlayingProgress path, which also
                    // updates lastPosition.
                    TimeSpan pos = MediaPlayer.Position;
                    // A zero position is skipped so that a resume value is not overwritten before
                    // the first-play seek runs. For example, with lastPosition 600 the element
                    // sits at 0 until it reaches Playing, so ticks are ignored and 600 survives to
                    // be used for the seek.
                    if (pos.TotalMilliseconds > 0)
                    {
                        // Both values are truncated to whole seconds, so a position of 95.7 s is
                        // reported as 95. Duration.TimeSpan throws while the duration is still
                        // Automatic, and the catch above absorbs that.
                        this.OnPlayingProgress(MEDIAMODE.PROGRESS_PLAYING, (long)MediaPlayer.Position.TotalSeconds, (long)MediaPlayer.NaturalDuration.TimeSpan.TotalSeconds);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Calls when the screen turned off
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnObscured(object sender, Microsoft.Phone.Controls.ObscuredEventArgs e)
        {
            // Only an active stream is paused. The controls are shown with the play button, so on
            // return the user resumes with one tap instead of the film running while the screen is
            // locked.
            if (MediaPlayer.CurrentState == System.Windows.Media.MediaElementState.Playing
                || MediaPlayer.CurrentState == System.Windows.Media.MediaElementState.Buffering)
            {
                BufferGrid.Visibility = Visibility.Visible;
                PausePlayGrid.Visibility = Visibility.Visible;
                PlayButton.Visibility = Visibility.Visible;
                PauseButton.Visibility = Visibility.Collapsed;
                MediaPlayer.Pause();
            }
        }

        /// <summary>
        /// Calls when the screen turned on
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Unobscured(object sender, EventArgs e)
        {
            // Playback is not resumed here. The controls are only brought back so the play button
            // is visible while paused.
            if (MediaPlayer.CurrentState == System.Windows.Media.MediaElementState.Paused)
            {
                BufferGrid.Visibility = Visibility.Visible;
                PausePlayGrid.Visibility = Visibility.Visible;
                PlayButton.Visibility = Visibility.Visible;
                PauseButton.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Add screen lock / unlock event listener and Start media streaming.
        /// </summary>
        /// <param name="e"></param>
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            // Handlers are added on every visit and removed in OnNavigatedFrom and OnBackKeyPress,
            // which keeps them from stacking across visits.
            try
            {
                // Add Obscured event handlers for Push Notify, etc
                (Application.Current as App).RootFrame.Obscured += new EventHandler<ObscuredEventArgs>(OnObscured);
                (Application.Current as App).RootFrame.Unobscured += new System.EventHandler(this.Unobscured);

                // set buffering time
                this.MediaPlayer.BufferingTime = TimeSpan.FromSeconds(10);

                // start timer
                this.timer = new DispatcherTimer();
                // One-second interval: days 0, hours 0, minutes 0, seconds 1.
                this.timer.Interval = new TimeSpan(0, 0, 0, 1);
                // Each visit builds a fresh timer. The previous one was stopped on leave and is
                // not reused.
                this.timer.Tick += new EventHandler(timer_Tick);
                // The timer starts before any link exists. Until MovieType contains "mp4" or the
                // element has a position, ticks do nothing.
                this.timer.Start();

                // Stop previous activity
                FlvMediaStreamSource.StopStreaming();
                // Any stream left from an earlier visit is ended before the engine's callbacks are
                // pointed at this instance.
                FlvMediaStreamSource.StopPlaying();

                // add ui events
                FlvMediaStreamSource.fnBuffering = new CallbackBuffering(OnBuffering);
                // The engine callbacks are static, so the most recent page instance is the one
                // that receives buffering, error and progress reports.
                FlvMediaStreamSource.fnError = new CallbackError(OnStreamingError);
                // This is the same entry point timer_Tick uses for mp4, so both formats update the
                // slider and lastPosition in one place.
                FlvMediaStreamSource.fnPlaying = new CallbackPlaying(OnPlayingProgress);

                // The lookup handlers report the resolved link and the scan steps through these
                // two delegates, which also point at the newest page.
                VideoServerHandlers.GetMovieLinkCompleted = new GETMOVIELINKCOMPLETED(GetMovieLinkCompleted);
                VideoServerHandlers.SetScanningStatus = new SETSCANNINGSTATUS(SetScanningStatus);

                // Get movie link from server
                if (App.ViewModel.SelectedMovieID >= 0)
                {
                    // A film newly picked from the catalogue starts fresh: the resume state is
                    // cleared so that it does not inherit the previous film's position or type.
                    // Back in the app, the film goes on from its position, in the type it played.
                    if (e.NavigationMode == NavigationMode.New)
                    {
                        Movie2kPlay.server = string.Empty;
                        Movie2kPlay.id = string.Empty;
                        Movie2kPlay.movieType = string.Empty;
                        Movie2kPlay.lastPosition = -1;
                    }
                    else if (Movie2kPlay.lastPosition >= 0)
                    {
                        // When the position is -1, movieType keeps whatever value it already had.
                        Movie2kPlay.movieType = App.ViewModel.MovieType;
                    }
                    // LineOne of the selected server item is the server name that picks the lookup
                    // branch. MovieID is the address the hidden browser opens first.
                    GetMovieLink(App.ViewModel.ServerItems[App.ViewModel.SelectedMovieID].MovieID,
                                       App.ViewModel.ServerItems[App.ViewModel.SelectedMovieID].LineOne);
                }
                else
                {
                    // Resume from history uses the static pair, which is filled outside this page
                    // before it is opened.
                    GetMovieLink(Movie2kPlay.id, Movie2kPlay.server);
                }

                // Change UI
                // Reset buffering text
                this.TextBuffered.Text = "(0KB)";


                // Show buffering grid
                this.BufferGrid.Visibility = Visibility.Visible;

                // Hide pause grid
                this.PausePlayGrid.Visibility = Visibility.Collapsed;

                // The UI is reset before the lookup reports back: the byte counter reads zero, the
                // buffering grid is shown and the pause grid is hidden.
                base.OnNavigatedTo(e);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Invalidate all callback when navigate away from this page
        /// </summary>
        /// <param name="e"></param>
        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            // On back this runs after OnBackKeyPress. Removing a handler that is already gone has
            // no effect, and the second StopStreaming call repeats the stop.
            try
            {
                // Remove the obscured event handler
                (Application.Current as App).RootFrame.Obscured -= this.OnObscured;
                (Application.Current as App).RootFrame.Unobscured -= this.Unobscured;

                // The timer is stopped but kept, and OnNavigatedTo replaces it on the next visit.
                timer.Stop();
                // Advances the counter for the same reason as in OnBackKeyPress. Navigating to
                // another page also moves it on, not only going back.
                VideoServerHandlers.Count++;

                // stop the media streaming    
                FlvMediaStreamSource.StopStreaming();
                // The base call is skipped if any earlier line throws.
                base.OnNavigatedFrom(e);
            }
            catch
            {

            }
        }

        /// <summary>
        /// This function is called by FLV streaming engine to update UI progress notification
        /// </summary>
        /// <param name="mode"></param>
        /// <param name="read"></param>
        /// <param name="total"></param>
        public void OnPlayingProgress(MEDIAMODE mode, long read, long total)
        {
            // All UI work is queued on the dispatcher because the slider, media element and view
            // model may only be touched there. Exceptions inside the queued delegate are
            // swallowed.
            Deployment.Current.Dispatcher.BeginInvoke(delegate()
            {
                try
                {
                    // Playing updates are ignored while the user drags or an FLV seek is pending,
                    // so the slider value the user chose is not overwritten.
                    if (MEDIAMODE.PROGRESS_PLAYING == mode && !IsSeeking)
                    {
                        // The only place during playback that records the resume point. For mp4
                        // the value is whole seconds from timer_Tick.
                        Movie2kPlay.lastPosition = read;
                        this.PlayingProgress.Value = read;
                        this.PlayingProgress.Maximum = total;
                        // Turns the slider back on, because PlayingProgress_ManipulationCompleted
                        // turns it off for the length of an FLV seek.
                        this.PlayingProgress.IsHitTestVisible = true;
                        // MediaStatus follows the element's real state, so progress arriving while
                        // paused still reads "Paused".
                        if (MediaPlayer.CurrentState != System.Windows.Media.MediaElementState.Paused)
                        {
                            App.ViewModel.MediaStatus = "Playing";
                        }
                        else
                        {
                            App.ViewModel.MediaStatus = "Paused";
                        }
                    }
                    else if (mode == MEDIAMODE.KEYFRAME_SEARCHING) // flv only
                    {
                        // Status text only; the slider and position are left untouched.
                        App.ViewModel.MediaStatus = "Searching key frames";
                    }
                    else if (mode == MEDIAMODE.START_SEEKING) // flv only
                    {
                        App.ViewModel.MediaStatus = "Seeking";

                        // Reset buffering text
                        this.TextBuffered.Text = "(0KB)";
                    }
                    else if (mode == MEDIAMODE.START_PLAYING)
                    {
                        // START_PLAYING updates the slider even while IsSeeking is true, because
                        // this is the engine's signal that the seek has finished. lastPosition is
                        // not changed here.
                        this.PlayingProgress.Value = read;
                        this.PlayingProgress.Maximum = total;
                        this.PlayingProgress.IsHitTestVisible = true;
                        if (MediaPlayer.CurrentState != System.Windows.Media.MediaElementState.Paused)
                        {
                            App.ViewModel.MediaStatus = "Playing";
                        }
                        else
                        {
                            App.ViewModel.MediaStatus = "Paused";
                        }
                        // Clearing the flag lets the PROGRESS_PLAYING updates that follow move the
                        // slider again.
                        IsSeeking = false;
                    }
                }
                catch
                {				
                }
            });
        }

        /// <summary>
        /// This function is called by FLV streaming engine to update UI buffering notification
        /// </summary>
        /// <param name="mode"></param>
        /// <param name="downloaded"></param>
        /// <param name="total"></param>
        public void OnBuffering(BUFFERINGMODE mode, long downloaded, long total)
        {
            // just update UI when it is not seeking was happening
            if (BUFFERINGMODE.PREPARE_BUFFERING == mode || !IsSeeking)
            {
                // PREPARE_BUFFERING always gets through; the other buffering reports are dropped
                // while a seek is in progress.
                Deployment.Current.Dispatcher.BeginInvoke(delegate()
                {
                    try
                    {
                        // The hidden browser's grid, shown by GetMovieLink while scanning, goes
                        // away once the engine starts buffering.
                        HiddenGrid.Visibility = Visibility.Collapsed;
                        if (mode == BUFFERINGMODE.DOWNLOADED_BUFFERING)
                        {
                            // Integer division by 1024: 1,536,000 bytes shows as "(1500KB)".
                            TextBuffered.Text = "(" + (downloaded / 1024).ToString() + "KB)";
                        }
                        else
                        {
                            if (MediaPlayer.CurrentState == System.Windows.Media.MediaElementState.Paused)
                            {
                                App.ViewModel.MediaStatus = "Paused";
                            }
                            else
                            {
                                // Integer percentage: 2,500 of 10,000 gives 25. A total of 0
                                // throws a divide-by-zero, which the catch absorbs and leaves the
                                // status unchanged.
                                App.ViewModel.MediaStatus = "Buffering " + (100 * downloaded / total).ToString() + "(%)";
                            }							
                        }
                    }
                    catch
                    {
                    }
                });
            }
        }

        /// <summary>
        /// Change Player status
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MediaPlayer_CurrentStateChanged(object sender, RoutedEventArgs e)
        {
            // Handles only three states; other transitions leave the UI as it is.
            try
            {
                if (System.Windows.Media.MediaElementState.Playing == MediaPlayer.CurrentState)
                {
                    // Play from the last position when switch back
                    if ((string)MediaPlayer.Tag == "FirstTime" && Movie2kPlay.lastPosition >= 0)
                    {
                        // The seek applies only on the first Playing state of an mp4 start,
                        // because GetMovieLinkCompleted sets "FirstTime" only on that path. A
                        // lastPosition of -1 skips the seek and playback starts at 0.
                        MediaPlayer.Position = TimeSpan.FromSeconds(Movie2kPlay.lastPosition);
                    }
                    // The tag is cleared unconditionally, so resuming after a pause does not jump
                    // back to the saved position.
                    MediaPlayer.Tag = string.Empty;

                    // Pop up playing grid when the control bar is shown
                    if (this.BufferGrid.Visibility == Visibility.Visible)
                    {
                        // The pause grid is shown only when the control bar is already visible, so
                        // playback starting does not bring up hidden controls.
                        this.PausePlayGrid.Visibility = Visibility.Visible;
                        this.PlayButton.Visibility = Visibility.Collapsed;
                        this.PauseButton.Visibility = Visibility.Visible;
                    }

                    // It must be mp4
                    if (App.ViewModel.MovieType.Contains("mp4"))
                    {
                        // For mp4 the slider's range comes from the element itself. For FLV it
                        // comes from the totals the engine reports.
                        this.PlayingProgress.Maximum = MediaPlayer.NaturalDuration.TimeSpan.TotalSeconds;
                    }
                    App.ViewModel.MediaStatus = "Playing";
                }
                else if (System.Windows.Media.MediaElementState.Closed == MediaPlayer.CurrentState)
                {
                    // Once the media is closed there is nothing to pause or play, so the buttons
                    // are hidden.
                    this.PausePlayGrid.Visibility = Visibility.Collapsed;
                }
                else if (System.Windows.Media.MediaElementState.Buffering == MediaPlayer.CurrentState)
                {
                    // The element is now doing the work, so the scanning grid is no longer needed.
                    HiddenGrid.Visibility = Visibility.Collapsed;
                    App.ViewModel.MediaStatus = "Buffering";
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Callback function when error occurred
        /// </summary>
        private void OnStreamingError(MEDIAERR error)
        {
            // Error reports are queued on the dispatcher just like progress reports.
            Deployment.Current.Dispatcher.BeginInvoke(delegate()
            {
                try
                {
                    // A failed seek only clears the seek state and re-enables the slider; playback
                    // continues where it was.
                    if (error == MEDIAERR.SEEKING_ERR)
                    {
                        IsSeeking = false;
                        this.PlayingProgress.IsHitTestVisible = true;
                        App.ViewModel.MediaStatus = "Seeking failed";
                    }
                    else if (error == MEDIAERR.NOVIDEO_ERR)
                    {
                        MessageBox.Show("No video found.", "Flash Cinema", MessageBoxButton.OK );
                        // Going back triggers OnNavigatedFrom, which stops the timer and
                        // streaming.
                        NavigationService.GoBack();
                    }
                    else if (error == MEDIAERR.CODEC_ERR)
                    {
                        MessageBox.Show("The media codec is not supported.", "Flash Cinema", MessageBoxButton.OK );
                        NavigationService.GoBack();
                    }
                    else if (error == MEDIAERR.FORMAT_ERR)
                    {
                        // When the engine rejects the format, the same link is played directly as
                        // mp4. The tag is not set to "FirstTime", so this fallback starts from the
                        // beginning without a resume seek.
                        App.ViewModel.MovieType = ".mp4";
                        App.ViewModel.MediaStatus = "Connecting to the video server";
                        MediaPlayer.Source = new Uri(App.ViewModel.MovieLink);
                        MediaPlayer.Play();
                    }
                }
                catch
                {
                }
            });
        }

        /// <summary>
        /// Set Scanning Status
        /// </summary>
        /// <param name="status"></param>
        private void SetScanningStatus(string status)
        {
            try
            {
                // Lookup handlers report each scan step here, and the text goes straight into the
                // bound status.
                App.ViewModel.MediaStatus = status;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Let's playing!
        /// </summary>
        /// <param name="link"></param>
        private void GetMovieLinkCompleted(string link)
        {
            try
            {
                // A null link means the lookup found nothing. The user is told, and the page goes
                // back.
                if (link != null)
                {
                    // The link is stored before playback so that the download button and the
                    // format fallback can reuse it.
                    App.ViewModel.MovieLink = link;
                    // movieType is empty after a fresh pick, so a new film falls to the last
                    // branch. Only a resume carries ".mp4" or ".flv".
                    if (Movie2kPlay.movieType == ".mp4")
                    {
                        // Direct mp4 playback has no byte count to show, so the counter is hidden.
                        TextBuffered.Visibility = Visibility.Collapsed;
                        App.ViewModel.MovieType = ".mp4";
                        App.ViewModel.MediaStatus = "Loading video...";
                        // Marks the first Playing transition, where
                        // MediaPlayer_CurrentStateChanged seeks to lastPosition.
                        MediaPlayer.Tag = "FirstTime";
                        MediaPlayer.Source = new Uri(link);
                        MediaPlayer.Play();
                    }
                    else if (Movie2kPlay.movieType == ".flv")
                    {
                        TextBuffered.Visibility = Visibility.Visible;
                        App.ViewModel.MovieType = ".flv";
                        App.ViewModel.MediaStatus = "Loading video...";
                        MediaPlayer.Tag = string.Empty;
                        // The engine receives the saved position directly instead of relying on a
                        // later seek.
                        FlvMediaStreamSource.StartStreamingFrom(MediaPlayer, link, Movie2kPlay.lastPosition);
                    }
                    else
                    {
                        TextBuffered.Visibility = Visibility.Visible;
                        App.ViewModel.MovieType = ".flv";
                        App.ViewModel.MediaStatus = "Loading video...";
                        MediaPlayer.Tag = string.Empty;
                        // The stream starts from the beginning. MovieType becomes ".flv" until a
                        // FORMAT_ERR switches it to ".mp4".
                        FlvMediaStreamSource.StartStreaming(MediaPlayer, link);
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
                // Any exception while starting playback, for example a link that is not a valid
                // absolute URI, is treated like a missing link.
                MessageBox.Show("No video found", "Flash Cinema", MessageBoxButton.OK);
                this.NavigationService.GoBack();
            }
        }

        /// <summary>
        /// Get move link
        /// </summary>
        /// <param name="id"></param>
        private void GetMovieLink(string id, string server)
        {
            try
            {
                // Shows the browser grid while scanning. OnBuffering and the Buffering state hide
                // it once data arrives.
                HiddenGrid.Visibility = Visibility.Visible;
                // Stamps this lookup with the counter's value and then advances the counter. With
                // Count at 3, Current becomes 3 and Count becomes 4.
                VideoServerHandlers.Current = VideoServerHandlers.Count++;
                // Servers are matched by lowercase substring in a fixed order, and the first match
                // wins. A name that matches none of the branches starts no lookup, so the status
                // stays as it was and no link ever arrives.
                if (server.ToLower().Contains("filenuke"))
                {
                    App.ViewModel.MediaStatus = "Scanning " + server + " for videos: step 1/4";
                    // The tag records the scan step, which the attached LoadCompleted handler
                    // reads and advances. The step count in the status text differs per server: 3,
                    // 4 or 5.
                    HiddenBrowser.Tag = "filenuke-step-1";
                    // The handler is attached with += on every call and is not detached anywhere
                    // in this page.
                    HiddenBrowser.LoadCompleted += VideoServerHandlers.FileNuke_EventHandler;
                    // id must be an absolute address. Otherwise new Uri throws, and the catch
                    // below shows the message and goes back.
                    HiddenBrowser.Navigate(new Uri(id));
                }
                else if (server.ToLower().Contains("nowvideo"))
                {
                    App.ViewModel.MediaStatus = "Scanning " + server + " for videos: step 1/3";
                    HiddenBrowser.Tag = "nowvideo-step-1";
                    HiddenBrowser.LoadCompleted += VideoServerHandlers.NowVideo_EventHandler;
                    HiddenBrowser.Navigate(new Uri(id));
                }
                else if (server.ToLower().Contains("clickto"))
                {
                    App.ViewModel.MediaStatus = "Scanning " + server + " for videos: step 1/5";
                    HiddenBrowser.Tag = "clicktoview-step-1";
                    HiddenBrowser.LoadCompleted += VideoServerHandlers.ClickToView_EventHandler;
                    HiddenBrowser.Navigate(new Uri(id));
                }
                else if (server.ToLower().Contains("vidbux"))
                {
                    App.ViewModel.MediaStatus = "Scanning " + server + " for videos: step 1/4";
                    HiddenBrowser.Tag = "vidbux-step-1";
                    HiddenBrowser.LoadCompleted += VideoServerHandlers.VidBux_EventHandler;
                    HiddenBrowser.Navigate(new Uri(id));
                }
                else if (server.ToLower().Contains("putlocker"))
                {
                    App.ViewModel.MediaStatus = "Scanning " + server + " for videos: step 1/5";
                    HiddenBrowser.Tag = "putlocker-step-1";
                    HiddenBrowser.LoadCompleted += VideoServerHandlers.PutLocker_EventHandler;
                    HiddenBrowser.Navigate(new Uri(id));
                }
                else if (server.ToLower().Contains("allmyvideo"))
                {
                    App.ViewModel.MediaStatus = "Scanning " + server + " for videos: step 1/4";
                    HiddenBrowser.Tag = "allmyvideo-step-1";
                    HiddenBrowser.LoadCompleted += VideoServerHandlers.AllMyVideo_EventHandler;
                    HiddenBrowser.Navigate(new Uri(id));
                }
                else if (server.ToLower().Contains("vidxden"))
                {
                    App.ViewModel.MediaStatus = "Scanning " + server + " for videos: step 1/4";
                    HiddenBrowser.Tag = "vidxden-step-1";
                    HiddenBrowser.LoadCompleted += VideoServerHandlers.VidXDen_EventHandler;
                    HiddenBrowser.Navigate(new Uri(id));
                }
                else if (server.ToLower().Contains("nosvideo"))
                {
                    App.ViewModel.MediaStatus = "Scanning " + server + " for videos: step 1/5";
                    HiddenBrowser.Tag = "nosvideo-step-1";
                    HiddenBrowser.LoadCompleted += VideoServerHandlers.NosVideo_EventHandler;
                    HiddenBrowser.Navigate(new Uri(id));
                }
                else if (server.ToLower().Contains("sockshare"))
                {
                    App.ViewModel.MediaStatus = "Scanning " + server + " for videos: step 1/5";
                    HiddenBrowser.Tag = "sockshare-step-1";
                    HiddenBrowser.LoadCompleted += VideoServerHandlers.SockShare_EventHandler;
                    HiddenBrowser.Navigate(new Uri(id));
                }
                else if (server.ToLower().Contains("novamov"))
                {
                    App.ViewModel.MediaStatus = "Scanning " + server + " for videos: step 1/3";
                    HiddenBrowser.Tag = "novamov-step-1";
                    HiddenBrowser.LoadCompleted += VideoServerHandlers.NovaMov_EventHandler;
                    HiddenBrowser.Navigate(new Uri(id));
                }
                else if (server.ToLower().Contains("videoweed"))
                {
                    App.ViewModel.MediaStatus = "Scanning " + server + " for videos: step 1/3";
                    HiddenBrowser.Tag = "videoweed-step-1";
                    HiddenBrowser.LoadCompleted += VideoServerHandlers.VideoWeed_EventHandler;
                    HiddenBrowser.Navigate(new Uri(id));
                }
                else if (server.ToLower().Contains("movshare"))
                {
                    App.ViewModel.MediaStatus = "Scanning " + server + " for videos: step 1/3";
                    HiddenBrowser.Tag = "movshare-step-1";
                    HiddenBrowser.LoadCompleted += VideoServerHandlers.MovShare_EventHandler;
                    HiddenBrowser.Navigate(new Uri(id));
                }
                else if (server.ToLower().Contains("divxstage"))
                {
                    App.ViewModel.MediaStatus = "Scanning " + server + " for videos: step 1/3";
                    HiddenBrowser.Tag = "divxstage-step-1";
                    HiddenBrowser.LoadCompleted += VideoServerHandlers.DivxStage_EventHandler;
                    HiddenBrowser.Navigate(new Uri(id));
                }
                else if (server.ToLower().Contains("flashx"))
                {
                    App.ViewModel.MediaStatus = "Scanning " + server + " for videos: step 1/3";
                    HiddenBrowser.Tag = "flashx-step-1";
                    HiddenBrowser.LoadCompleted += VideoServerHandlers.Flashx_EventHandler;
                    HiddenBrowser.Navigate(new Uri(id));
                }
                else if (server.ToLower().Contains("played"))
                {
                    App.ViewModel.MediaStatus = "Scanning " + server + " for videos: step 1/4";
                    HiddenBrowser.Tag = "played-step-1";
                    HiddenBrowser.LoadCompleted += VideoServerHandlers.PlayedTo_EventHandler;
                    HiddenBrowser.Navigate(new Uri(id));
                }
            }
            catch
            {
                MessageBox.Show("No video found", "Flash Cinema", MessageBoxButton.OK);
                this.NavigationService.GoBack();
            }
        }

        /// <summary>
        /// Navigation failed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void HiddenBrowser_NavigationFailed(object sender, NavigationFailedEventArgs e)
        {
            try
            {
                // A failed page load in any scan step ends the lookup the same way a missing link
                // does.
                MessageBox.Show("No video found", "Flash Cinema", MessageBoxButton.OK);
                this.NavigationService.GoBack();
            }
            catch
            {
            }
        }

        /// <summary>
        /// ManipulationStarted 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Play_ManipulationStarted(object sender, ManipulationStartedEventArgs e)
        {
            // Dims the panel while it is pressed; the completed handler restores it.
            try
            {
                (sender as StackPanel).Opacity = 0.5;
            }
            catch { }
        }

        /// <summary>
        /// ManipulationCompleted
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Play_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            try
            {
                (sender as StackPanel).Opacity = 1;
                // Zero translation means a tap rather than a drag. Only a tap is marked handled,
                // which keeps the routed event from reaching LayoutRoot and toggling the controls.
                if (e.TotalManipulation.Translation.X == 0
                    && e.TotalManipulation.Translation.Y == 0)
                {
                    e.Handled = true;
                }
            }
            catch { }
        }

        /// <summary>
        /// ManipulationCompleted
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void LayoutRoot_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            try
            {
                // A tap on the page toggles the control bar; drags are ignored.
                if (e.TotalManipulation.Translation.X == 0
                    && e.TotalManipulation.Translation.Y == 0)
                {
                    // Hiding collapses both grids together, so the pause grid never shows without
                    // the bar.
                    if (this.BufferGrid.Visibility == Visibility.Visible)
                    {
                        this.BufferGrid.Visibility = Visibility.Collapsed;
                        this.PausePlayGrid.Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        this.BufferGrid.Visibility = Visibility.Visible;
                        // When showing the bar, the play and pause buttons are left hidden for
                        // closed media, and otherwise the one matching the current state is shown.
                        if (MediaPlayer.CurrentState == System.Windows.Media.MediaElementState.Closed)
                        {
                            this.PausePlayGrid.Visibility = Visibility.Collapsed;
                        }
                        else if (this.BufferGrid.Visibility == Visibility.Visible)
                        {
                            this.PausePlayGrid.Visibility = Visibility.Visible;
                            if (MediaPlayer.CurrentState == System.Windows.Media.MediaElementState.Paused)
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
            catch
            {
            }
        }

        /// <summary>
        /// Commits a drag on the slider, or ends the seek state when the slider was only touched
        /// without moving it.
        /// </summary>
        private void PlayingProgress_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            try
            {
                if (ProgressChanged)
                {
                    // For FLV the slider is disabled and the engine is asked to seek. IsSeeking
                    // stays true until the engine reports START_PLAYING or SEEKING_ERR.
                    if (App.ViewModel.MovieType.Contains("flv"))
                    {
                        this.PlayingProgress.IsHitTestVisible = false;
                        FlvMediaStreamSource.StartSeeking((long)PlayingProgress.Value, null);
                    }
                    else
                    {
                        App.ViewModel.MediaStatus = "Playing";
                        IsSeeking = false;
                        // For mp4 the seek is immediate. The value is cast to int seconds, so
                        // 125.9 seeks to 125 s.
                        MediaPlayer.Position = new System.TimeSpan(0, 0, (int)PlayingProgress.Value);
                    }
                }
                else
                {
                    // A touch with no value change only clears the seek flag.
                    IsSeeking = false;
                }
                // Marked handled in every case so the slider drag never toggles the control bar.
                e.Handled = true;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Entering seek mode freezes progress updates for the length of the drag.
        /// </summary>
        private void PlayingProgress_ManipulationStarted(object sender, ManipulationStartedEventArgs e)
        {
            try
            {
                // ProgressChanged is cleared here, so it afterwards reflects only changes made
                // after the finger landed.
                IsSeeking = true;
                ProgressChanged = false;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Also fires when OnPlayingProgress sets the value, but those updates are blocked while
        /// IsSeeking is true, except for START_PLAYING.
        /// </summary>
        private void PlayingProgress_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            try
            {
                // The seeking status and byte reset appear only while the user is dragging.
                if (IsSeeking)
                {
                    App.ViewModel.MediaStatus = "Seeking";
                    TextBuffered.Text = "(0KB)";
                }
                ProgressChanged = true;
            }
            catch
            {
            }
        }


        /// <summary>
        /// Add to download queue
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Image_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            // Queues the current link for background download, using the thumbnail, title and type
            // the page already holds.
            try
            {
                (sender as Image).Opacity = 1;
                if (e.TotalManipulation.Translation.X == 0
                    && e.TotalManipulation.Translation.Y == 0)
                {
                    // Downloading is allowed only while buffering or playing, because by then
                    // MovieLink and MovieType hold the resolved values.
                    if (MediaPlayer.CurrentState == System.Windows.Media.MediaElementState.Buffering ||
                        MediaPlayer.CurrentState == System.Windows.Media.MediaElementState.Playing)
                    {
                        Downloader.AddBackgroundTransfer(App.ViewModel.MovieLink,
                                App.ViewModel.MovieThumb, App.ViewModel.MovieTitle, App.ViewModel.MovieType);
                    }
                    else
                    {
                        MessageBox.Show("The movie is not ready, please try again later.", "Flash Cinema", MessageBoxButton.OK);
                    }
                }
                // Marked handled even for drags, so touching the image never toggles the control
                // bar.
                e.Handled = true;
            }
            catch
            {
            }
        }

        /// <summary>
        /// ManipulationStarted
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Image_ManipulationStarted(object sender, ManipulationStartedEventArgs e)
        {
            // Press feedback; Image_ManipulationCompleted restores full opacity.
            try
            {
                (sender as Image).Opacity = 0.5;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Play button
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void PlayButton_ManipulationStarted(object sender, ManipulationStartedEventArgs e)
        {
            // Press feedback for the play image.
            try
            {
                (sender as Image).Opacity = 0.5;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Play button
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void PlayButton_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            // The opacity is restored even when the gesture turns out to be a drag.
            try
            {
                (sender as Image).Opacity = 1;
                // Only a tap plays; a drag just restores the opacity.
                if (e.TotalManipulation.Translation.X == 0
                    && e.TotalManipulation.Translation.Y == 0)
                {
                    // The buttons are swapped before Play so the bar shows pause at once, without
                    // waiting for the state change.
                    this.PlayButton.Visibility = Visibility.Collapsed;
                    this.PauseButton.Visibility = Visibility.Visible;
                    MediaPlayer.Play();
                }
                // Marked handled so the tap does not reach LayoutRoot and hide the bar.
                e.Handled = true;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Pause button
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void PauseButton_ManipulationStarted(object sender, ManipulationStartedEventArgs e)
        {
            // Press feedback for the pause image.
            try
            {
                (sender as Image).Opacity = 0.5;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Pause button
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void PauseButton_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            // The opacity is restored even when the gesture turns out to be a drag.
            try
            {
                (sender as Image).Opacity = 1;
                // Only a tap pauses.
                if (e.TotalManipulation.Translation.X == 0
                    && e.TotalManipulation.Translation.Y == 0)
                {
                    // Swaps to the play button, the same layout OnObscured and Unobscured use for
                    // a paused film.
                    this.PlayButton.Visibility = Visibility.Visible;
                    this.PauseButton.Visibility = Visibility.Collapsed;
                    // Pausing keeps the position, so a later Play continues from the same point.
                    MediaPlayer.Pause();
                }
                // Marked handled so the tap does not reach LayoutRoot and hide the bar.
                e.Handled = true;
            }
            catch
            {
            }
        }

        /// <summary>
        /// slim screen button
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void smallscreenBtn_ManipulationStarted(object sender, ManipulationStartedEventArgs e)
        {
            (sender as Image).Opacity = 0.5;
        }

        /// <summary>
        /// slim screen button
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void smallscreenBtn_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            (sender as Image).Opacity = 1;
            // Only a tap changes the size. Unlike the other buttons, this gesture is not marked
            // handled here.
            if (e.TotalManipulation.Translation.X == 0
                && e.TotalManipulation.Translation.Y == 0)
            {
                // Fixed width with NaN height, so the height follows the content.
                MediaPlayer.Width = 800;
                // Together with Uniform, the whole picture stays visible, with bars where the
                // aspect ratios differ.
                MediaPlayer.Height = double.NaN;
                // Swaps the two size buttons so the other mode can be selected next.
                this.smallscreenBtn.Visibility = Visibility.Collapsed;
                this.fullscreenBtn.Visibility = Visibility.Visible;
                // Uniform scales the picture to fit without cropping.
                MediaPlayer.Stretch = System.Windows.Media.Stretch.Uniform;
            }
        }

        /// <summary>
        /// full screen button
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void fullscreenBtn_ManipulationStarted(object sender, ManipulationStartedEventArgs e)
        {
            (sender as Image).Opacity = 0.5;
        }

        /// <summary>
        /// full screen button
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void fullscreenBtn_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            (sender as Image).Opacity = 1;
            // Only a tap changes the size. This gesture is not marked handled either.
            if (e.TotalManipulation.Translation.X == 0
                && e.TotalManipulation.Translation.Y == 0)
            {
                // A fixed 800 by 480 box.
                MediaPlayer.Width = 800;
                // Both dimensions are fixed, so the stretch mode below decides how the picture
                // fills the box.
                MediaPlayer.Height = 480;
                // Swaps the two size buttons so the other mode can be selected next.
                this.smallscreenBtn.Visibility = Visibility.Visible;
                this.fullscreenBtn.Visibility = Visibility.Collapsed;
                // UniformToFill fills the whole box and crops whatever does not fit the aspect
                // ratio.
                MediaPlayer.Stretch = System.Windows.Media.Stretch.UniformToFill;
            }
        }
    }
}
