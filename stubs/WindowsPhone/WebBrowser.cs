// Stand-in for the phone's WebBrowser control: loads pages over HTTP into BrowserPage (AngleSharp with its
// scripts) on a worker, raises its events on the UI thread, and runs InvokeScript in the loaded page.
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Navigation;

namespace Microsoft.Phone.Controls
{
    public class NavigatingEventArgs : EventArgs
    {
        public NavigatingEventArgs(Uri uri) { Uri = uri; }
        public Uri Uri { get; private set; }
    }

    public class WebBrowser : FrameworkElement
    {
        BrowserPage page;
        int loads;
        Uri source;

        public WebBrowser()
        {
            // A Source given in XAML is opened once the control is loaded, unless the page navigated first.
            Loaded += (s, e) => { if (source != null && loads == 0) Navigate(source); };
        }

        public bool IsScriptEnabled { get; set; }
        public Uri Source
        {
            get { return page != null ? page.Uri : source; }
            set { source = value; }
        }

        public event EventHandler<NavigatingEventArgs> Navigating;
        public event EventHandler<NavigationEventArgs> Navigated;
        public event LoadCompletedEventHandler LoadCompleted;
        public event NavigationFailedEventHandler NavigationFailed;

        public void Navigate(Uri uri)
        {
            Navigate(uri, null, null);
        }

        public void Navigate(Uri uri, byte[] postData, string additionalHeaders)
        {
            var args = new NavigatingEventArgs(uri);
            if (Navigating != null) Navigating(this, args);
            int load = ++loads;
            var ui = Deployment.Current.Dispatcher;
            Task.Run(() =>
            {
                try
                {
                    var loaded = BrowserPage.Load(uri, postData == null ? "GET" : "POST", postData, additionalHeaders);
                    ui.BeginInvoke(() =>
                    {
                        if (load != loads) return;
                        page = loaded;
                        if (Navigated != null) Navigated(this, new NavigationEventArgs(null, loaded.Uri));
                        if (LoadCompleted != null) LoadCompleted(this, new NavigationEventArgs(null, loaded.Uri));
                    });
                }
                catch (Exception e)
                {
                    ui.BeginInvoke(() =>
                    {
                        if (load == loads && NavigationFailed != null) NavigationFailed(this, new NavigationFailedEventArgs(uri, e));
                    });
                }
            });
        }

        /// <summary>The page's markup as it stands now.</summary>
        public string SaveToString()
        {
            return (string)InvokeScript("eval", "document.documentElement.outerHTML");
        }

        internal override string Describe() { return "at " + Source; }

        /// <summary>Runs script in the loaded page; throws when there is none or the script fails, as the phone does.</summary>
        public object InvokeScript(string scriptName, params string[] args)
        {
            if (page == null) throw new InvalidOperationException("No page is loaded.");
            if (scriptName != "eval") throw new NotSupportedException(scriptName);
            return page.Eval(args[0]);
        }
    }
}
