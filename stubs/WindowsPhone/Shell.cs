// Stand-in for Microsoft.Phone.Shell, Microsoft.Phone.Tasks and Microsoft.Xna.Framework.Media: the lifetime
// service, the application bar, the store's review task and the phone's music player.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;

namespace Microsoft.Phone.Shell
{
    public enum IdleDetectionMode { Enabled, Disabled }
    public class LaunchingEventArgs : EventArgs { }
    public class ActivatedEventArgs : EventArgs { }
    public class DeactivatedEventArgs : EventArgs { }
    public class ClosingEventArgs : EventArgs { }

    public class PhoneApplicationService
    {
        public static PhoneApplicationService Current { get; private set; }
        public PhoneApplicationService() { Current = this; }
        public IdleDetectionMode UserIdleDetectionMode { get; set; }
        public event EventHandler<LaunchingEventArgs> Launching;
        public event EventHandler<ActivatedEventArgs> Activated;
        public event EventHandler<DeactivatedEventArgs> Deactivated;
        public event EventHandler<ClosingEventArgs> Closing;

        internal void Raise(string lifetimeEvent)
        {
            switch (lifetimeEvent)
            {
                case "Launching": if (Launching != null) Launching(this, new LaunchingEventArgs()); break;
                case "Activated": if (Activated != null) Activated(this, new ActivatedEventArgs()); break;
                case "Deactivated": if (Deactivated != null) Deactivated(this, new DeactivatedEventArgs()); break;
                case "Closing": if (Closing != null) Closing(this, new ClosingEventArgs()); break;
            }
        }
    }

    public interface IApplicationBar
    {
        IList Buttons { get; }
        IList MenuItems { get; }
        bool IsVisible { get; set; }
    }

    public class ApplicationBar : IApplicationBar
    {
        public IList Buttons { get; } = new List<object>();
        public IList MenuItems { get; } = new List<object>();
        public bool IsVisible { get; set; } = true;
        public bool IsMenuEnabled { get; set; } = true;
    }

    public class ApplicationBarMenuItem
    {
        public string Text { get; set; }
        public bool IsEnabled { get; set; } = true;
        public event EventHandler Click;
        internal void PerformClick() { if (Click != null) Click(this, EventArgs.Empty); }
    }

    public class ApplicationBarIconButton : ApplicationBarMenuItem { }
}

namespace Microsoft.Phone.Tasks
{
    public class MarketplaceReviewTask
    {
        /// <summary>The store is not here: asking for its review page is recorded for the host's screen.</summary>
        public void Show()
        {
            MessageBox.Show("[store: review page asked for]");
        }
    }
}

namespace Microsoft.Xna.Framework.Media
{
    public enum MediaState { Stopped, Playing, Paused }

    /// <summary>The phone's music player: it plays nothing here, but the host can leave it Playing, as another app would.</summary>
    public static class MediaPlayer
    {
        public static MediaState State { get; internal set; }
        public static void Stop() { State = MediaState.Stopped; }
    }
}
