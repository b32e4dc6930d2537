using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.BackgroundAudio;
using System.Windows.Media.Imaging;
using TeldeLor.Classes.ImageCaching;
using TeldeLor.Classes;

namespace TeldeLor.Controls
{
    public partial class NowPlaying : UserControl
    {
        public NowPlaying()
        {
            InitializeComponent();

            // Everything below sits in one try block. If Track or its AlbumArt is null, the
            // exception skips the rest of the block, including the PlayStateChanged subscription,
            // and the tile keeps its XAML defaults.
            if (Microsoft.Phone.BackgroundAudio.BackgroundAudioPlayer.Instance != null)
            {

                try
                {
                    Helpers.CleanURL(Microsoft.Phone.BackgroundAudio.BackgroundAudioPlayer.Instance.Track.AlbumArt.ToString());

                    Microsoft.Phone.BackgroundAudio.BackgroundAudioPlayer.Instance.PlayStateChanged += new EventHandler(Instance_PlayStateChanged);

                    if (!Microsoft.Phone.BackgroundAudio.BackgroundAudioPlayer.Instance.Track.AlbumArt.ToString().Contains("file://"))
                    {
                        this._AlbumImage.Source = CachingImage.CachedImageURI(Microsoft.Phone.BackgroundAudio.BackgroundAudioPlayer.Instance.Track.AlbumArt.ToString());
                    }
                    else
                    {
                        this._AlbumImage.Source = new BitmapImage(Microsoft.Phone.BackgroundAudio.BackgroundAudioPlayer.Instance.Track.AlbumArt);
                    }

                    // Shows the state name in lower case; for example, PlayState.Playing becomes
                    // "playing".
                    this._AlbumName.Text = Microsoft.Phone.BackgroundAudio.BackgroundAudioPlayer.Instance.PlayerState.ToString().ToLower();
                    this._SongName.Text = Microsoft.Phone.BackgroundAudio.BackgroundAudioPlayer.Instance.Track.Title;
                }
                catch
                { }
            }
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            // Uses only the Minutes and Seconds components, without padding. For example, 1 minute
            // 5 seconds shows as "1:5", and 1 hour 2 minutes 7 seconds shows as "2:7".
            this._AlbumName.Text = string.Format("{0}:{1}", BackgroundAudioPlayer.Instance.Position.Minutes.ToString(), BackgroundAudioPlayer.Instance.Position.Seconds.ToString());
        }

        private void Instance_PlayStateChanged(object sender, EventArgs e)
        {
            try
            {
                // States not listed here, such as buffering, leave the status text alone and do
                // not remove the tile. The art and title are still refreshed below.
                switch (BackgroundAudioPlayer.Instance.PlayerState)
                {
                    case PlayState.Playing:
                        this._AlbumName.Text = "playing";
                        this.ClearThis();
                        break;
                    case PlayState.Paused:
                        this._AlbumName.Text = "paused";
                        this.ClearThis();
                        break;
                    case PlayState.Stopped:
                        this._AlbumName.Text = "stopped";
                        this.ClearThis();
                        break;
                    // On Error the player is closed before the tile is removed. Any exception from
                    // the track access that follows is caught by the empty catch.
                    case PlayState.Error:
                        BackgroundAudioPlayer.Instance.Close();
                        this.ClearThis();
                        break;
                }

                // Runs after the switch for every state, so the art and title follow track changes
                // as well as play or pause changes.
                Helpers.CleanURL(Microsoft.Phone.BackgroundAudio.BackgroundAudioPlayer.Instance.Track.AlbumArt.ToString());


                if (!Microsoft.Phone.BackgroundAudio.BackgroundAudioPlayer.Instance.Track.AlbumArt.ToString().Contains("file://"))
                {
                    this._AlbumImage.Source = CachingImage.CachedImageURI(Microsoft.Phone.BackgroundAudio.BackgroundAudioPlayer.Instance.Track.AlbumArt.ToString());
                }
                else
                {
                    this._AlbumImage.Source = new BitmapImage(Microsoft.Phone.BackgroundAudio.BackgroundAudioPlayer.Instance.Track.AlbumArt);
                }

                this._SongName.Text = Microsoft.Phone.BackgroundAudio.BackgroundAudioPlayer.Instance.Track.Title;
            }
            catch
            { }
        }

        private void toggleplayback_Tap(object sender, Microsoft.Phone.Controls.GestureEventArgs e)
        {
        }

        private void ClearThis()      
        {
            // Both lookups go by XAML name on Helpers.myParent. If no "_Panorama" panorama is
            // found, nothing is removed.
            Panorama parent = Helpers.myParent.FindName("_Panorama") as Panorama;
            if (parent != null)
            {
                object item = parent.FindName("_NowPlayingPano");
                parent.Items.Remove(item);
            }
        }

        private void _AlbumImage_ImageFailed(object sender, ExceptionRoutedEventArgs e)
        {
            // The fallback image is a relative URI, so it comes from the app package and not from
            // the network.
            this._AlbumImage.Source = new BitmapImage(new Uri("/Images/PlaceHolders/streaming.png", UriKind.RelativeOrAbsolute));
        }

        private void _NowPlaying_Tap(object sender, Microsoft.Phone.Controls.GestureEventArgs e)
        {
            try
            {
                // Paused and Stopped both resume with Play, and Playing pauses. Any other state
                // ignores the tap.
                switch (Microsoft.Phone.BackgroundAudio.BackgroundAudioPlayer.Instance.PlayerState)
                {
                    case PlayState.Paused:

                        Microsoft.Phone.BackgroundAudio.BackgroundAudioPlayer.Instance.Play();
                        break;
                    case PlayState.Stopped:
                        Microsoft.Phone.BackgroundAudio.BackgroundAudioPlayer.Instance.Play();
                        break;
                    case PlayState.Playing:
                        Microsoft.Phone.BackgroundAudio.BackgroundAudioPlayer.Instance.Pause();
                        break;
                }
            }
            catch
            { }
        }
    }
}
