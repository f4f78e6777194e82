// Stand-in for the phone's navigation: System.Windows.Navigation, the page and the root frame
// (Microsoft.Phone.Controls), which create pages from their embedded XAML and keep the back stack.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Xml.Linq;
using Microsoft.Phone.Shell;

namespace System.Windows.Navigation
{
    public enum NavigationMode { New, Back, Forward, Refresh, Reset }

    public class NavigationEventArgs : EventArgs
    {
        public NavigationEventArgs(object content, Uri uri) { Content = content; Uri = uri; }
        public object Content { get; private set; }
        public Uri Uri { get; private set; }
        public NavigationMode NavigationMode { get; internal set; }
    }

    public class NavigationFailedEventArgs : EventArgs
    {
        public NavigationFailedEventArgs(Uri uri, Exception exception) { Uri = uri; Exception = exception; }
        public Uri Uri { get; private set; }
        public Exception Exception { get; private set; }
    }

    public delegate void NavigatedEventHandler(object sender, NavigationEventArgs e);
    public delegate void LoadCompletedEventHandler(object sender, NavigationEventArgs e);
    public delegate void NavigationFailedEventHandler(object sender, NavigationFailedEventArgs e);

    public class NavigationService
    {
        readonly PhoneApplicationFrameBase frame;
        internal NavigationService(PhoneApplicationFrameBase frame) { this.frame = frame; }
        public bool Navigate(Uri source) { return frame.Navigate(source); }
        public void GoBack() { frame.GoBack(); }
    }

    /// <summary>The frame's navigation; pages are created from the XAML resource of exactly the path asked for.</summary>
    public class PhoneApplicationFrameBase : ContentControl
    {
        static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";
        readonly Stack<Microsoft.Phone.Controls.PhoneApplicationPage> backStack = new Stack<Microsoft.Phone.Controls.PhoneApplicationPage>();
        readonly NavigationService service;

        public PhoneApplicationFrameBase() { service = new NavigationService(this); }

        public event NavigatedEventHandler Navigated;
        public event NavigationFailedEventHandler NavigationFailed;
        public bool CanGoBack { get { return backStack.Count > 0; } }

        public bool Navigate(Uri source)
        {
            Dispatcher.BeginInvoke(() => Open(source));
            return true;
        }

        public void GoBack()
        {
            if (!CanGoBack) throw new InvalidOperationException("Cannot go back when CanGoBack is false.");
            Dispatcher.BeginInvoke(() =>
            {
                var old = Content as Microsoft.Phone.Controls.PhoneApplicationPage;
                var page = backStack.Pop();
                if (old != null) old.OnNavigatedFrom(new NavigationEventArgs(page, page.PageUri) { NavigationMode = NavigationMode.Back });
                Show(page, page.PageUri, NavigationMode.Back);
            });
        }

        void Open(Uri source)
        {
            Microsoft.Phone.Controls.PhoneApplicationPage page = null;
            Exception error = null;
            // The query string is dropped here and reaches the page nowhere, whereas the phone
            // gives it to the page through NavigationContext.QueryString.
            string path = source.OriginalString.Split('?')[0];
            try
            {
                var asm = Application.Current.GetType().Assembly;
                using (var s = asm.GetManifestResourceStream(path.TrimStart('/')))
                {
                    if (s == null) throw new InvalidOperationException("No XAML was found at the location '" + path + "'.");
                    string cls = XDocument.Load(s).Root.Attribute(X + "Class").Value;
                    page = (Microsoft.Phone.Controls.PhoneApplicationPage)Activator.CreateInstance(asm.GetType(cls, true));
                }
            }
            catch (Exception e)
            {
                error = e is Reflection.TargetInvocationException && e.InnerException != null ? e.InnerException : e;
            }
            if (page == null)
            {
                if (NavigationFailed != null) NavigationFailed(this, new NavigationFailedEventArgs(source, error));
                return;
            }
            var old = Content as Microsoft.Phone.Controls.PhoneApplicationPage;
            if (old != null)
            {
                // The shown page gets no OnNavigatingFrom first and cannot cancel, unlike the
                // phone, where OnNavigatingFrom comes before OnNavigatedFrom and can cancel a new
                // navigation.
                old.OnNavigatedFrom(new NavigationEventArgs(page, source) { NavigationMode = NavigationMode.New });
                backStack.Push(old);
            }
            Show(page, source, NavigationMode.New);
        }

        void Show(Microsoft.Phone.Controls.PhoneApplicationPage page, Uri uri, NavigationMode mode)
        {
            var old = Content as Microsoft.Phone.Controls.PhoneApplicationPage;
            if (old != null && old != page)
                foreach (var media in old.Descendants().OfType<MediaElement>()) media.Unload();
            foreach (var media in page.Descendants().OfType<MediaElement>()) media.Reload();
            Content = page;
            page.Parent = this;
            page.NavigationService = service;
            page.PageUri = uri;
            var args = new NavigationEventArgs(page, uri) { NavigationMode = mode };
            if (Navigated != null) Navigated(this, args);
            page.OnNavigatedTo(args);
            page.UpdateBindings();
            page.RaiseLoaded();
            foreach (var e in page.Descendants()) e.RaiseLoaded();
        }

        /// <summary>The back key: the page may cancel it; otherwise the frame goes back, or the app closes.</summary>
        internal bool BackKey()
        {
            var page = Content as Microsoft.Phone.Controls.PhoneApplicationPage;
            var e = new CancelEventArgs();
            if (page != null) page.OnBackKeyPress(e);
            if (e.Cancel) return true;
            if (CanGoBack) { GoBack(); return true; }
            PhoneApplicationService.Current.Raise("Closing");
            return false;
        }

        /// <summary>The Start key: the shown page is navigated from, its media closes, and the app is deactivated.</summary>
        internal void Deactivate()
        {
            var page = (Microsoft.Phone.Controls.PhoneApplicationPage)Content;
            page.OnNavigatedFrom(new NavigationEventArgs(null, new Uri("app://external/")) { NavigationMode = NavigationMode.New });
            foreach (var media in page.Descendants().OfType<MediaElement>()) media.Unload();
            PhoneApplicationService.Current.Raise("Deactivated");
        }

        /// <summary>Back to the app: it is activated and the same page is navigated to again.</summary>
        internal void Activate()
        {
            var page = (Microsoft.Phone.Controls.PhoneApplicationPage)Content;
            PhoneApplicationService.Current.Raise("Activated");
            // Shows the same page instance again with NavigationMode.Back, as a fast resume does
            // on the phone; a page lost to tombstoning is never created anew here, as it would be
            // on the phone.
            Show(page, page.PageUri, NavigationMode.Back);
        }
    }
}

namespace Microsoft.Phone.Controls
{
    public class ObscuredEventArgs : EventArgs { }

    public class PhoneApplicationFrame : PhoneApplicationFrameBase
    {
        internal static PhoneApplicationFrame Current;
        public PhoneApplicationFrame() { Current = this; }
        public event EventHandler<ObscuredEventArgs> Obscured;
        public event EventHandler Unobscured;

        internal void Obscure(bool obscured)
        {
            if (obscured) { if (Obscured != null) Obscured(this, new ObscuredEventArgs()); }
            else if (Unobscured != null) Unobscured(this, EventArgs.Empty);
        }
    }

    public class PhoneApplicationPage : UserControl
    {
        internal Uri PageUri;
        public NavigationService NavigationService { get; internal set; }
        public IApplicationBar ApplicationBar { get; set; }
        protected internal virtual void OnNavigatedTo(NavigationEventArgs e) { }
        protected internal virtual void OnNavigatedFrom(NavigationEventArgs e) { }
        protected internal virtual void OnBackKeyPress(CancelEventArgs e) { }
    }
}
