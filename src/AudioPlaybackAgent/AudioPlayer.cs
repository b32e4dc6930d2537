using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Xml.Linq;
using Microsoft.Phone.BackgroundAudio;

namespace AudioPlaybackAgent
{
    /// <summary>
    /// The background audio agent (WMAppManifest.xml). MusicPlayscreen writes its queue to
    /// audiotracks.xml and calls Play; the agent reads that file each time it needs a track, so it
    /// keeps nothing between calls. Each track's Tag is its index in the file, which the play screen
    /// parses to list the next tracks.
    /// </summary>
    public class AudioPlayer : AudioPlayerAgent
    {
        protected override void OnPlayStateChanged(BackgroundAudioPlayer player, AudioTrack track, PlayState playState)
        {
            switch (playState)
            {
                case PlayState.TrackReady:
                    player.Play();
                    break;
                case PlayState.TrackEnded:
                    player.Track = GetTrack(track, 1);
                    break;
            }
            NotifyComplete();
        }

        protected override void OnUserAction(BackgroundAudioPlayer player, AudioTrack track, UserAction action, object param)
        {
            switch (action)
            {
                case UserAction.Play:
                    // A new queue (after Close) starts at its first track.
                    if (player.Track == null)
                    {
                        player.Track = GetTrack(null, 0);
                    }
                    else if (player.PlayerState != PlayState.Playing)
                    {
                        player.Play();
                    }
                    break;
                case UserAction.Pause:
                    player.Pause();
                    break;
                case UserAction.Stop:
                    player.Stop();
                    break;
                case UserAction.SkipNext:
                    player.Track = GetTrack(track, 1);
                    break;
                case UserAction.SkipPrevious:
                    player.Track = GetTrack(track, -1);
                    break;
                case UserAction.FastForward:
                    player.FastForward();
                    break;
                case UserAction.Rewind:
                    player.Rewind();
                    break;
                case UserAction.Seek:
                    player.Position = (TimeSpan)param;
                    break;
            }
            NotifyComplete();
        }

        protected override void OnError(BackgroundAudioPlayer player, AudioTrack track, Exception error, bool isFatal)
        {
            if (isFatal)
            {
                Abort();
            }
            else
            {
                NotifyComplete();
            }
        }

        /// <summary>
        /// The track step places from the given one in the queue, wrapping round at either end; the
        /// first track when none is given. Null when the queue is empty.
        /// </summary>
        private static AudioTrack GetTrack(AudioTrack current, int step)
        {
            List<AudioTrack> tracks = LoadTracks();
            if (tracks.Count == 0)
            {
                return null;
            }

            int index = 0;
            if (current != null && int.TryParse(current.Tag, out index))
            {
                index = ((index + step) % tracks.Count + tracks.Count) % tracks.Count;
            }
            return tracks[index];
        }

        /// <summary>
        /// Reads audiotracks.xml (the play screen's list of BramevelFolders) in order. The URLs are
        /// already absolute; a stream's image is a relative placeholder path.
        /// </summary>
        private static List<AudioTrack> LoadTracks()
        {
            List<AudioTrack> tracks = new List<AudioTrack>();
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (!store.FileExists("audiotracks.xml"))
                {
                    return tracks;
                }

                using (Stream stream = store.OpenFile("audiotracks.xml", FileMode.Open, FileAccess.Read))
                {
                    foreach (XElement item in XDocument.Load(stream).Root.Elements())
                    {
                        string image = (string)item.Element("LargeImage") ?? string.Empty;
                        tracks.Add(new AudioTrack(new Uri((string)item.Element("URL"), UriKind.Absolute),
                            (string)item.Element("Name"),
                            (string)item.Element("Artist"),
                            (string)item.Element("Album"),
                            new Uri(image, image.Contains("://") ? UriKind.Absolute : UriKind.Relative),
                            tracks.Count.ToString(),
                            EnabledPlayerControls.All));
                    }
                }
            }
            return tracks;
        }
    }
}
