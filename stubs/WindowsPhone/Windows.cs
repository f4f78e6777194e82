// Stand-in for the phone's System.Windows core: elements as property bags with the events the app hooks,
// the application object, resources, message boxes.
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Input;
using System.Windows.Resources;
using System.Windows.Threading;

namespace System.Windows
{
    public enum Visibility { Visible, Collapsed }
    public enum MessageBoxButton { OK, OKCancel }
    public enum MessageBoxResult { None = 0, OK = 1, Cancel = 2 }

    public struct Point
    {
        public double X { get; set; }
        public double Y { get; set; }
    }

    public class RoutedEventArgs : EventArgs { }
    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    public class DependencyObject
    {
        public Dispatcher Dispatcher { get { return Deployment.Current.Dispatcher; } }
    }

    public class UIElement : DependencyObject
    {
        public Visibility Visibility { get; set; }
        public double Opacity { get; set; } = 1;
        public bool IsHitTestVisible { get; set; } = true;
        public event EventHandler<ManipulationStartedEventArgs> ManipulationStarted;
        public event EventHandler<ManipulationCompletedEventArgs> ManipulationCompleted;

        /// <summary>A touch as the screen reports it: started, the change made meanwhile, completed with no translation.</summary>
        internal void Touch(Action meanwhile)
        {
            if (ManipulationStarted != null) ManipulationStarted(this, new ManipulationStartedEventArgs());
            if (meanwhile != null) meanwhile();
            if (ManipulationCompleted != null) ManipulationCompleted(this, new ManipulationCompletedEventArgs());
        }

        internal bool HasTapHandler(string method)
        {
            return ManipulationCompleted != null && ManipulationCompleted.GetInvocationList().Any(d => d.Method.Name == method);
        }
    }

    /// <summary>Element with a name, a tag, an inherited DataContext, children and {Binding} paths.</summary>
    public class FrameworkElement : UIElement
    {
        object dataContext;
        internal Dictionary<string, object> NameScope;
        internal readonly List<KeyValuePair<PropertyInfo, string>> Bindings = new List<KeyValuePair<PropertyInfo, string>>();

        public string Name { get; set; }
        public object Tag { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public FrameworkElement Parent { get; internal set; }
        public event RoutedEventHandler Loaded;

        public object DataContext
        {
            get { return dataContext ?? (Parent != null ? Parent.DataContext : null); }
            set { dataContext = value; }
        }

        public object FindName(string name)
        {
            for (FrameworkElement e = this; e != null; e = e.Parent)
                if (e.NameScope != null)
                {
                    object found;
                    return e.NameScope.TryGetValue(name, out found) ? found : null;
                }
            return null;
        }

        /// <summary>What the host's screen shows of this element besides its name.</summary>
        internal virtual string Describe() { return Tag != null ? "tag=" + Tag : ""; }

        internal virtual IEnumerable<FrameworkElement> LogicalChildren { get { return Enumerable.Empty<FrameworkElement>(); } }

        internal IEnumerable<FrameworkElement> Descendants()
        {
            foreach (var c in LogicalChildren)
            {
                yield return c;
                foreach (var d in c.Descendants()) yield return d;
            }
        }

        internal bool IsShown
        {
            get
            {
                for (FrameworkElement e = this; e != null; e = e.Parent)
                    if (e.Visibility != Visibility.Visible) return false;
                return true;
            }
        }

        internal void RaiseLoaded()
        {
            if (Loaded != null) Loaded(this, new RoutedEventArgs());
        }

        /// <summary>Sets every bound property of this element and its children from the DataContext.</summary>
        internal void UpdateBindings()
        {
            foreach (var b in Bindings)
            {
                object source = DataContext;
                if (source == null) continue;
                var p = source.GetType().GetProperty(b.Value);
                if (p != null) Xaml.SetValue(this, b.Key, p.GetValue(source));
            }
            foreach (var c in LogicalChildren.ToList()) c.UpdateBindings();
        }
    }

    public class Deployment
    {
        public static Deployment Current { get; } = new Deployment();
        public Dispatcher Dispatcher { get; } = new Dispatcher();
    }

    public class ApplicationUnhandledExceptionEventArgs : EventArgs
    {
        public Exception ExceptionObject { get; set; }
    }

    public class Settings { public bool EnableFrameRateCounter { get; set; } }
    public class SilverlightHost { public Settings Settings { get; } = new Settings(); }

    public class Application
    {
        public static Application Current { get; private set; }
        public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException;
        public UIElement RootVisual { get; set; }
        public SilverlightHost Host { get; } = new SilverlightHost();
        public IList ApplicationLifetimeObjects { get; } = new List<object>();

        public Application() { Current = this; }

        /// <summary>Set by Terminate: the app has ended itself, without Closing, as on the phone; the host then stops.</summary>
        internal bool Terminated { get; private set; }
        public void Terminate() { Terminated = true; }

        internal static void RaiseUnhandled(Exception e)
        {
            var args = new ApplicationUnhandledExceptionEventArgs { ExceptionObject = e };
            if (Current != null && Current.UnhandledException != null) Current.UnhandledException(Current, args);
        }

        public static void LoadComponent(object component, Uri resourceLocator)
        {
            Xaml.Load(component, GetResourceStream(resourceLocator).Stream);
        }

        /// <summary>Reads "/Assembly;component/path" from that assembly's embedded resources; null when absent.</summary>
        public static StreamResourceInfo GetResourceStream(Uri uriResource)
        {
            string s = uriResource.OriginalString.TrimStart('/');
            int sep = s.IndexOf(";component/");
            if (sep < 0) return null;
            string asmName = s.Substring(0, sep), path = s.Substring(sep + ";component/".Length);
            var asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == asmName);
            Stream stream = asm == null ? null : asm.GetManifestResourceStream(path);
            return stream == null ? null : new StreamResourceInfo(stream, null);
        }
    }

    public static class MessageBox
    {
        /// <summary>Every text shown, for the host's screen; the stand-in user answers OK unless the host set Cancel for the next OK/Cancel question.</summary>
        internal static readonly List<string> Shown = new List<string>();
        internal static MessageBoxResult NextAnswer = MessageBoxResult.OK;

        public static MessageBoxResult Show(string messageBoxText)
        {
            return Show(messageBoxText, "", MessageBoxButton.OK);
        }

        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button)
        {
            lock (Shown) Shown.Add(messageBoxText);
            if (button == MessageBoxButton.OK) return MessageBoxResult.OK;
            var answer = NextAnswer;
            NextAnswer = MessageBoxResult.OK;
            return answer;
        }
    }
}

namespace System.Windows.Resources
{
    public class StreamResourceInfo
    {
        public StreamResourceInfo(Stream stream, string contentType) { Stream = stream; }
        public Stream Stream { get; private set; }
    }
}

namespace System.Windows.Input
{
    public class ManipulationDelta { public Point Translation { get; set; } }
    public class ManipulationStartedEventArgs : RoutedEventArgs { public bool Handled { get; set; } }
    public class ManipulationCompletedEventArgs : RoutedEventArgs
    {
        public ManipulationDelta TotalManipulation { get; } = new ManipulationDelta();
        public bool Handled { get; set; }
    }
}
