using System;
using System.Diagnostics;
using System.Resources;
using System.Windows;
using System.Windows.Navigation;
using Microsoft.Phone.Shell;
using Microsoft.Phone.Controls;
using System.IO.IsolatedStorage;
using System.Windows.Controls;
using System.IO;
using System.Net;

namespace Movie_Downloader
{
    public partial class App : Application
    {
        private static MainViewModel viewModel = null;

        /// <summary>
        /// Created once on first use and shared by every page for the life of the process.
        /// </summary>
        public static MainViewModel ViewModel
        {
            get
            {
                // Delay creation of the view model until necessary
                if (viewModel == null)
                    viewModel = new MainViewModel();

                return viewModel;
            }
        }


        /// <summary>
        /// Provides easy access to the root frame of the Phone Application.
        /// </summary>
        /// <returns>The root frame of the Phone Application.</returns>
        public PhoneApplicationFrame RootFrame { get; private set; }






        /// <summary>
        /// Constructor for the Application object.
        /// </summary>
        /// 
        public App()
        {
            // Global handler for uncaught exceptions. 
            UnhandledException += Application_UnhandledException;

            // Standard Silverlight initialization
            InitializeComponent();

            // Phone-specific initialization
            InitializePhoneApplication();

            // Show graphics profiling information while debugging.
            if (Debugger.IsAttached)
            {
                // Display the current frame rate counters.
                Application.Current.Host.Settings.EnableFrameRateCounter = true;

                // Disable the application idle detection by setting the UserIdleDetectionMode property of the
                // application's PhoneApplicationService object to Disabled.
                // Caution:- Use this under debug mode only. Application that disables user idle detection will continue to run
                // and consume battery power when the user is not using the phone.
                PhoneApplicationService.Current.UserIdleDetectionMode = IdleDetectionMode.Disabled;
            }

        }

        /// <summary>
        /// Shows Microsoft adverts only when the remote config text contains the marker; any
        /// failure leaves the default setting from launch.
        /// </summary>
        static void GetConfigAsync(IAsyncResult res)
        {
            HttpWebRequest req = (HttpWebRequest)res.AsyncState;
            HttpWebResponse httpWebResponse = null;
            try
            {
                httpWebResponse = (HttpWebResponse)req.EndGetResponse(res);

                Stream result = httpWebResponse.GetResponseStream();
                long length = result.Length;
                // The whole body is read into one array, whose length is known because the
                // response is buffered.
                byte[] data = new byte[length];

                result.Read(data, 0, (int)length);

                result.Close();
                result.Dispose();

                string resStr = System.Text.Encoding.GetEncoding("utf-8").GetString(data, 0, (int)length);

                if (resStr.Contains("ADS: MICROSOFT"))
                {
                    ViewModel.MicrosoftAdsVisible = "Visible";
                }


            }
            catch
            {
            }
        }

        private void GetAppConfig()
        {

            try
            {
                string url = "http://appconfig.example/flashcinema/config.txt";

                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(new Uri(url, UriKind.Absolute));
                req.AllowReadStreamBuffering = true;
                req.Method = "GET";
                req.BeginGetResponse(new AsyncCallback(GetConfigAsync), req);
            }
            catch
            {
            }
        }
        /// <summary>
        /// Rewrites the history as a fresh file, seven lines per item, in the same order
        /// LoadHistory reads them back.
        /// </summary>
        public static void SaveHistory()
        {
            try
            {
                using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    // Remove the existing settings, if any, and create a new file.
                    if (store.FileExists("history1.1.txt"))
                        store.DeleteFile("history1.1.txt");

                    IsolatedStorageFileStream iso = store.CreateFile("history1.1.txt");
                    StreamWriter sw = new StreamWriter(iso);

                    for (int i = 0; i < ViewModel.RecentItems.Count; i++)
                    {
                        sw.WriteLine(ViewModel.RecentItems[i].LineOne);
                        sw.WriteLine(ViewModel.RecentItems[i].LineTwo);
                        sw.WriteLine(ViewModel.RecentItems[i].LineThree);
                        sw.WriteLine(ViewModel.RecentItems[i].MovieID);
                        sw.WriteLine(ViewModel.RecentItems[i].PageName);
                        sw.WriteLine(ViewModel.RecentItems[i].Value);
                        sw.WriteLine(ViewModel.RecentItems[i].MovieType);

                    }

                    // Close the file.
                    sw.Close();
                    iso.Close();

                    store.Dispose();
                }
            }
            catch
            {
            }
        }
        public static void LoadHistory()
        {
            try
            {
                ViewModel.RecentItems.Clear();
                using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
                {
                  
                    if (store.FileExists("history1.1.txt"))
                    {
                       
                        IsolatedStorageFileStream iso = store.OpenFile("history1.1.txt", System.IO.FileMode.Open);
                        // Disposing the reader closes the file, also when the parse below throws.
                        using (StreamReader sr = new StreamReader(iso))
                        {
                            // A file whose line count is not a multiple of seven ends with a partial
                            // item whose missing fields are null, or the parse throws.
                            while (!sr.EndOfStream)
                            {
                                ItemViewModel newItem = new ItemViewModel();
                                newItem.LineOne = sr.ReadLine();
                                newItem.LineTwo = sr.ReadLine();
                                newItem.LineThree = sr.ReadLine();
                                newItem.MovieID = sr.ReadLine();
                                newItem.PageName = sr.ReadLine();
                                // Value must parse as a number; a malformed file throws here and stops
                                // loading, keeping the items read so far.
                                newItem.Value = Int64.Parse(sr.ReadLine());
                                newItem.MovieType = sr.ReadLine();
                                newItem.ID = ViewModel.RecentItems.Count;
                                ViewModel.RecentItems.Add(newItem);
                            }
                        }
                    }

                    store.Dispose();
                }
            }
            catch
            {
            }
        }

        public static void SendNewUser(string msg)
        {
            try
            {
                // msg is added to the URL without escaping.
                string url = "http://appconfig.example/adduser.php?app=flashcinema&desc=" + msg;
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(new Uri(url, UriKind.Absolute));
                req.AllowReadStreamBuffering = true;
                req.Method = "GET";
                req.BeginGetResponse(new AsyncCallback(NewUserAsyncRequest), req);
            }
            catch
            {
            }
        }

        private static void NewUserAsyncRequest(IAsyncResult res)
        {
            try
            {
                HttpWebRequest req = (HttpWebRequest)res.AsyncState;
                HttpWebResponse httpWebResponse = (HttpWebResponse)req.EndGetResponse(res);

                Stream result = httpWebResponse.GetResponseStream();

                result.Close();
                result.Dispose();
            }
            catch
            {
            }

        }

        // Code to execute when the application is launching (eg, from Start)
        // This code will not execute when the application is reactivated
        private void Application_Launching(object sender, LaunchingEventArgs e)
        {
            try
            {
                // Defaults are set before the config request runs, so the remote response can only
                // switch Microsoft adverts on.
                ViewModel.AdsVisible = "Visible";
                ViewModel.MicrosoftAdsVisible = "Collapsed";
                ViewModel.AdduplexVisible = "Visible";

                GetAppConfig();

                // The flag is stored before the report is sent, so a failed report is never
                // retried.
                if (!IsolatedStorageSettings.ApplicationSettings.Contains("FirstTime"))
                {
                    IsolatedStorageSettings.ApplicationSettings["FirstTime"] = false;
                    
                    try
                    {
                        SendNewUser(DateTime.Now.ToShortDateString() + ":" + System.Globalization.CultureInfo.CurrentCulture.EnglishName + " Version 1.1");
                    }
                    catch
                    {
                    }
                }

                LoadHistory();
            }
            catch
            {
            }
        }

        // Code to execute when the application is activated (brought to foreground)
        // This code will not execute when the application is first launched
        private void Application_Activated(object sender, ActivatedEventArgs e)
        {
            // Reactivation may follow tombstoning, which lost the in-memory view model, so the
            // data and history are reloaded.
            if (!ViewModel.IsDataLoaded)
            {
                ViewModel.LoadData();
            }

            LoadHistory();
        }

        // Code to execute when the application is deactivated (sent to background)
        // This code will not execute when the application is closing
        private void Application_Deactivated(object sender, DeactivatedEventArgs e)
        {
        }

        // Code to execute when the application is closing (eg, user hit Back)
        // This code will not execute when the application is deactivated
        private void Application_Closing(object sender, ClosingEventArgs e)
        {
        }

        // Code to execute if a navigation fails
        private void RootFrame_NavigationFailed(object sender, NavigationFailedEventArgs e)
        {
            if (Debugger.IsAttached)
            {
                // A navigation has failed; break into the debugger
                Debugger.Break();
            }
        }

        // Code to execute on Unhandled Exceptions
        private void Application_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
        {
            if (Debugger.IsAttached)
            {
                // An unhandled exception has occurred; break into the debugger
                Debugger.Break();
            }
            else
            {
                MessageBox.Show(e.ExceptionObject.Message, "Flash Cinema", MessageBoxButton.OK);
            }
        }

        #region Phone application initialization

        // Avoid double-initialization
        private bool phoneApplicationInitialized = false;

        // Do not add any additional code to this method
        private void InitializePhoneApplication()
        {
            if (phoneApplicationInitialized)
                return;

            // Create the frame but don't set it as RootVisual yet; this allows the splash
            // screen to remain active until the application is ready to render.
            RootFrame = new PhoneApplicationFrame();
            RootFrame.Navigated += CompleteInitializePhoneApplication;

            // Handle navigation failures
            RootFrame.NavigationFailed += RootFrame_NavigationFailed;

            phoneApplicationInitialized = true;
        }

        // Do not add any additional code to this method
        private void CompleteInitializePhoneApplication(object sender, NavigationEventArgs e)
        {
            // Set the root visual to allow the application to render
            if (RootVisual != RootFrame)
                RootVisual = RootFrame;

            // Remove this handler since it is no longer needed
            RootFrame.Navigated -= CompleteInitializePhoneApplication;
        }

        #endregion
    }

   
}
