/*
 * Manages movie downloads through the phone's background transfer service and mirrors them into
 * two lists on the shared view model. AddBackgroundTransfer queues a GET request that saves under
 * shared/transfers with a time-based id, packs the title and thumbnail into the request tag, and
 * rescans. ScanBackgroundDownloads rebuilds DownloadingItems from each request carrying the app's
 * tag prefix and attaches the two handlers that keep each entry's progress text current. When a
 * transfer completes with HTTP 200 or 206 and all expected bytes, a two-line .inf file (title,
 * then thumbnail) named after the movie id is written to the store root. ScanDownloadedMovies
 * rebuilds DownloadedItems from the .inf files that have a matching .mp4 or .flv file.
 */
using System;
using System.Windows;
using Microsoft.Phone.BackgroundTransfer;
using System.IO.IsolatedStorage;
using System.IO;

namespace Movie_Downloader
{
    public class Downloader
    {

        /// <summary>
        /// Clears DownloadedItems first and then refills it; any exception ends the scan silently,
        /// leaving whatever items were added before it.
        /// </summary>
        public static void ScanDownloadedMovies()
        {

            try
            {
                App.ViewModel.DownloadedItems.Clear();

                using (IsolatedStorageFile isoFile = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    string[] mInfFiles = isoFile.GetFileNames("*.inf");

                    for (int j = 0; j < mInfFiles.Length; j++)
                    {

                        // Strips the four-character ".inf" extension, so "123.inf" gives the movie
                        // id "123", the base name of the video file.
                        string mMovieID = mInfFiles[j].Substring(0, mInfFiles[j].Length - 4);

                        // An .inf file with no video file beside it is skipped, so its metadata
                        // shows nothing.
                        if ((isoFile.FileExists("/shared/transfers/" + mMovieID + ".mp4")) || (isoFile.FileExists("/shared/transfers/" + mMovieID + ".flv")))
                        {
                            IsolatedStorageFileStream mFile = isoFile.OpenFile(mInfFiles[j], FileMode.Open);
                            StreamReader sr = new StreamReader(mFile);
                            ItemViewModel item = new ItemViewModel();
                            // The first line is the title and the second the thumbnail, the order
                            // in which both completion paths write them.
                            item.DownloadTitle = sr.ReadLine();
                            item.DownloadThumb = sr.ReadLine();

                            item.MovieID = mInfFiles[j].Substring(0, mInfFiles[j].Length - 4);
                            // The count before Add makes ID the item's position in the list; the
                            // third item added gets ID 2.
                            item.ID = App.ViewModel.DownloadedItems.Count;


                            App.ViewModel.DownloadedItems.Add(item);
                            sr.Close(); mFile.Close();

                        }
                    }

                    isoFile.Dispose();
                }
            }
            catch { }
        }

        /// <summary>
        /// Rebuilds DownloadingItems from the transfer service's current requests, turning each
        /// request's status into progress text.
        /// </summary>
        public static void ScanBackgroundDownloads()
        {

            try
            {
                App.ViewModel.DownloadingItems.Clear();

                foreach (var request in BackgroundTransferService.Requests)
                {
                
                    // Contains means the prefix is matched anywhere in the tag; requests without
                    // it are left out of the list.
                    if (request.Tag.Contains("SOLBETO_MOVIE_"))
                    {
                        // Detached first, so a request handed back by an earlier scan or by
                        // AddBackgroundTransfer does not get its handlers a second time.
                        request.TransferStatusChanged -= new EventHandler<BackgroundTransferEventArgs>(transfer_TransferStatusChanged);
                        request.TransferProgressChanged -= new EventHandler<BackgroundTransferEventArgs>(transfer_TransferProgressChanged);
                        request.TransferStatusChanged += new EventHandler<BackgroundTransferEventArgs>(transfer_TransferStatusChanged);
                        request.TransferProgressChanged += new EventHandler<BackgroundTransferEventArgs>(transfer_TransferProgressChanged);
                    
                        ItemViewModel item = new ItemViewModel();
                        // As with downloaded items, ID is the entry's index in the list.
                        item.ID = App.ViewModel.DownloadingItems.Count;
                        // LineOne carries the request id, the key the event handlers and the
                        // cancel button use to find this entry.
                        item.LineOne = request.RequestId;
         
                        // The tag has the form "SOLBETO_MOVIE_" + title + "_THUMB_" + thumb. A
                        // title that itself contains "_THUMB_" would be cut at its first
                        // occurrence.
                        int mStartIndexOfTitle = "SOLBETO_MOVIE_".Length, mEndIndexOfTitle = request.Tag.IndexOf("_THUMB_");
                        int mStartIndexOfThumb = mEndIndexOfTitle + "_THUMB_".Length;


                        // For tag "SOLBETO_MOVIE_Film_THUMB_t.jpg" the title starts at 14 and
                        // "_THUMB_" is at 18, giving title "Film"; the thumbnail starts at 25,
                        // giving "t.jpg".
                        item.DownloadTitle = request.Tag.Substring(mStartIndexOfTitle, mEndIndexOfTitle - mStartIndexOfTitle);
                        item.DownloadThumb = request.Tag.Substring(mStartIndexOfThumb);

                        switch (request.TransferStatus)
                        {
                            case TransferStatus.Transferring:
                                // Megabytes are bytes divided by 1048576, shown to one decimal,
                                // and the percentage uses integer division: 5242880 of 20971520
                                // bytes gives "Downloaded: 5.0MB (25%)". A total that is not
                                // positive shows "Connecting" and avoids dividing by zero.
                                if (request.TotalBytesToReceive > 0)
                                    item.DownloadProgress = "Downloaded: " + (request.BytesReceived / 1048576.0).ToString("F1") + "MB ("
                                        + ((100 * request.BytesReceived) / request.TotalBytesToReceive).ToString()
                                        + "%)";
                                else
                                    item.DownloadProgress = "Connecting";
                                break;
                            case TransferStatus.Paused:
                                item.DownloadProgress = "Pausing";
                                break;
                            case TransferStatus.Completed:
                                // As in the status handler, only HTTP 200 or 206 with all expected
                                // bytes received counts as success; anything else is reported as
                                // failed.
                                if ((request.StatusCode == 200 || request.StatusCode == 206) && request.BytesReceived == request.TotalBytesToReceive)
                                {
                                    item.DownloadProgress = "Completed";

                                    using (IsolatedStorageFile isoFile = IsolatedStorageFile.GetUserStoreForApplication())
                                    {
                                        // A completed transfer found during a scan also gets its
                                        // .inf file, so it can appear in DownloadedItems.
                                        if (isoFile.FileExists(request.DownloadLocation.ToString()))
                                        {
                                            // "shared/transfers/123.mp4" loses its folder prefix
                                            // to give "123.mp4", and the next step drops the last
                                            // four characters to give "123"; this assumes a dot
                                            // plus a three-letter extension.
                                            string movieID = request.DownloadLocation.ToString().Substring("shared/transfers/".Length);
                                            movieID = movieID.Substring(0, movieID.Length - 4);
                                            // An existing .inf file is kept rather than rewritten.
                                            if (!isoFile.FileExists(movieID + ".inf"))
                                            {
                                                IsolatedStorageFileStream mInfoFile = isoFile.CreateFile(movieID + ".inf");
                                                StreamWriter sw = new StreamWriter(mInfoFile);

                                                sw.WriteLine(item.DownloadTitle);
                                                sw.WriteLine(item.DownloadThumb);

                                                sw.Close(); mInfoFile.Close();

                                            }
                                        }
                                        isoFile.Dispose();
                                    }
                                }
                                else
                                    item.DownloadProgress = "Downloading failed";
                                break;



                            case TransferStatus.Waiting:
                                item.DownloadProgress = "Waiting";
                                break;


                        
                            case TransferStatus.WaitingForExternalPower:
                                item.DownloadProgress = "Plz use an external power";
                                break;
                            case TransferStatus.WaitingForExternalPowerDueToBatterySaverMode:
                                item.DownloadProgress = "Plz disable the battery saver";
                                break;
                            case TransferStatus.WaitingForNonVoiceBlockingNetwork:
                                item.DownloadProgress = "Plz use a WIFI connection";
                                break;
                            case TransferStatus.WaitingForWiFi:
                                item.DownloadProgress = "Plz use a WIFI connection";
                                break;

                            default:
                                item.DownloadProgress = "Unknown status";
                                break;
                        }

                        // Each tagged request is added whatever its status, so completed and
                        // failed transfers also show in the downloading list.
                        App.ViewModel.DownloadingItems.Add(item);


                    }

                }

            }
            catch { }
        }

        /// <summary>
        /// type is appended verbatim to the file name, so it must include the dot; the rest of this
        /// class assumes a four-character extension such as .mp4 or .flv.
        /// </summary>
        public static void AddBackgroundTransfer(string downloadUrl, string thumb, string title, string type)
        {

            try
            {

                var requests = BackgroundTransferService.Requests;
                // The id is the current time as a Windows file time, written as a decimal string,
                // and it becomes the download's file name.
                string movieId = DateTime.Now.ToFileTime().ToString();

                using (IsolatedStorageFile isoFile = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    // The platform's background transfers save only under /shared/transfers, so
                    // the folder is created if it is absent.
                    if (!isoFile.DirectoryExists("/shared/transfers"))
                        isoFile.CreateDirectory("/shared/transfers");
                    isoFile.Dispose();
                }

                // Create a new BackgroundTransferRequest object for the source URI.
                Uri source = new Uri(downloadUrl, UriKind.Absolute);
                BackgroundTransferRequest request = new BackgroundTransferRequest(source);

                request.Method = "GET";

                Uri dest = new Uri("shared/transfers/" + movieId + type, UriKind.Relative);
                request.DownloadLocation = dest;

                // Title and thumbnail travel inside the tag so ScanBackgroundDownloads can rebuild
                // the list entry from the request alone, and the prefix marks the request as the
                // app's.
                request.Tag = "SOLBETO_MOVIE_" + title + "_THUMB_" + thumb;
                // With TransferPreferences.None the service transfers only on Wi-Fi with external
                // power, which is when the waiting statuses shown to the user come up.
                request.TransferPreferences = TransferPreferences.None;

                request.TransferStatusChanged += new EventHandler<BackgroundTransferEventArgs>(transfer_TransferStatusChanged);
                request.TransferProgressChanged += new EventHandler<BackgroundTransferEventArgs>(transfer_TransferProgressChanged);
                try
                {
                    // Pass the BackgroundTransferRequest object to the Add method to hand it off to BackgroundTransferService.
                    BackgroundTransferService.Add(request);
                    // Rescanning after Add puts the new request into DownloadingItems, so the
                    // handlers can find its entry by request id.
                    ScanBackgroundDownloads();
                    MessageBox.Show("The movie is added to the download queue.", "Flash Cinema", System.Windows.MessageBoxButton.OK);

                }
                catch (InvalidOperationException ex)
                {
                    MessageBox.Show(ex.Message, "Flash Cinema", System.Windows.MessageBoxButton.OK);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "Flash Cinema", System.Windows.MessageBoxButton.OK);
                }



            }
            catch { }

        }

        /// <summary>
        /// Updates every entry whose LineOne matches the request id, using the same megabyte and
        /// percentage text as the scan; if no entry matches, nothing changes.
        /// </summary>
        public static void transfer_TransferProgressChanged(object sender, BackgroundTransferEventArgs e)
        {
            try
            {
                for (int j = 0; j < App.ViewModel.DownloadingItems.Count; j++)
                {
                    if (App.ViewModel.DownloadingItems[j].LineOne == e.Request.RequestId)
                    {
                        if (e.Request.TotalBytesToReceive > 0)
                            App.ViewModel.DownloadingItems[j].DownloadProgress = "Downloaded: " + (e.Request.BytesReceived / 1048576.0).ToString("F1") + "MB ("
                                + ((100 * e.Request.BytesReceived) / e.Request.TotalBytesToReceive).ToString()
                                + "%)";
                        else
                            App.ViewModel.DownloadingItems[j].DownloadProgress = "Connecting";
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Finds the entry by request id and sets its text from the new status. If no entry
        /// matches, mIndex ends at Count, the indexer throws, and the catch leaves the list
        /// untouched.
        /// </summary>
        public static void transfer_TransferStatusChanged(object sender, BackgroundTransferEventArgs e)
        {
            try
            {
                int mIndex = 0;
                for (mIndex = 0; mIndex < App.ViewModel.DownloadingItems.Count; mIndex++)
                {
                    if (App.ViewModel.DownloadingItems[mIndex].LineOne == e.Request.RequestId)
                        break;
                }
                switch (e.Request.TransferStatus)
                {
                    case TransferStatus.Completed:
                        // Success needs HTTP 200 or 206 and every expected byte; any other outcome
                        // drops through to "Downloading failed".
                        if (e.Request.StatusCode == 200 || e.Request.StatusCode == 206)
                        {
                            if (e.Request.BytesReceived == e.Request.TotalBytesToReceive)
                            {
                                App.ViewModel.DownloadingItems[mIndex].DownloadProgress = "Completed";


                                using (IsolatedStorageFile isoFile = IsolatedStorageFile.GetUserStoreForApplication())
                                {

                                    string movieID = e.Request.DownloadLocation.ToString().Substring("shared/transfers/".Length);
                                    movieID = movieID.Substring(0, movieID.Length - 4);

                                    // Unlike the scan, this writes the .inf file without checking,
                                    // since CreateFile replaces any file already there.
                                    IsolatedStorageFileStream mInfoFile = isoFile.CreateFile(movieID + ".inf");
                                    StreamWriter sw = new StreamWriter(mInfoFile);

                                    sw.WriteLine(App.ViewModel.DownloadingItems[mIndex].DownloadTitle);
                                    sw.WriteLine(App.ViewModel.DownloadingItems[mIndex].DownloadThumb);

                                    sw.Close(); mInfoFile.Close();
     
                            
                                }

                                // The rescan makes the finished movie appear in DownloadedItems
                                // straight away.
                                ScanDownloadedMovies();

                                break;

                            }
                        }
                        // Reached for a status code other than 200 or 206, or when fewer bytes
                        // arrived than expected.
                        App.ViewModel.DownloadingItems[mIndex].DownloadProgress = "Downloading failed";

                        break;




                    case TransferStatus.WaitingForExternalPower:
                        App.ViewModel.DownloadingItems[mIndex].DownloadProgress = "Plz use an external power";
                        break;
                    case TransferStatus.WaitingForExternalPowerDueToBatterySaverMode:
                        App.ViewModel.DownloadingItems[mIndex].DownloadProgress = "Plz disable the battery saver";
                        break;
                    case TransferStatus.WaitingForNonVoiceBlockingNetwork:
                        App.ViewModel.DownloadingItems[mIndex].DownloadProgress = "Plz use a WIFI connection";
                        break;
                    case TransferStatus.WaitingForWiFi:
                        App.ViewModel.DownloadingItems[mIndex].DownloadProgress = "Plz use a WIFI connection";
                        break;


                    case TransferStatus.Paused:
                        App.ViewModel.DownloadingItems[mIndex].DownloadProgress = "Paused";
                        break;

                    // Same progress text as the progress handler; a total that is not positive
                    // shows "Connecting".
                    case TransferStatus.Transferring:
                        if (e.Request.TotalBytesToReceive > 0)
                            App.ViewModel.DownloadingItems[mIndex].DownloadProgress = "Downloaded: " + (e.Request.BytesReceived / 1048576.0).ToString("F1") + "MB ("
                                + ((100 * e.Request.BytesReceived) / e.Request.TotalBytesToReceive).ToString()
                                + "%)";
                        else
                            App.ViewModel.DownloadingItems[mIndex].DownloadProgress = "Connecting";
                        break;


                    default:
                        App.ViewModel.DownloadingItems[mIndex].DownloadProgress = "Unknown status";
                        break;
                }

            }
            catch { }

        }
    }

    public delegate void CALLBACK(byte[] data);
    internal delegate void SERVER_EVENTHANDLER(object sender, System.Windows.Navigation.NavigationEventArgs e);
    public delegate void SETPARSINGSTRING(string parsingString);
    public delegate void SETSCANNINGSTATUS(string status);
}
