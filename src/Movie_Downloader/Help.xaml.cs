/*
 * Plays a video, hiding the loading indicator once playback starts. When the player stops, pauses
 * or closes, the page navigates back, so even a pause leaves the page. Any exception in the
 * handler is swallowed.
 */
using System.Windows;
using Microsoft.Phone.Controls;

namespace Movie_Downloader
{
    public partial class Help : PhoneApplicationPage
    {
        public Help()
        {
            InitializeComponent();            
        }

        private void MediaPlayer_CurrentStateChanged(object sender, RoutedEventArgs e)
        {
            try
            {
                if (MediaPlayer.CurrentState == System.Windows.Media.MediaElementState.Playing)
                {
                    // Only the Playing state hides the indicator; buffering or opening states fall
                    // through and leave it shown.
                    Loading.Visibility = Visibility.Collapsed;
                }
                else if (MediaPlayer.CurrentState == System.Windows.Media.MediaElementState.Stopped
                    || MediaPlayer.CurrentState == System.Windows.Media.MediaElementState.Paused
                    || MediaPlayer.CurrentState == System.Windows.Media.MediaElementState.Closed)
                {
                    NavigationService.GoBack();
                }
                
            }
            catch
            {
            }
        }
    }
}
