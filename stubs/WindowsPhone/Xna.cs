// Stand-in for the XNA Framework pieces the app uses (Microsoft.Xna.Framework.dll and
// Microsoft.Xna.Framework.Media/Audio): the frame dispatcher, the phone's music player and its
// media library. The phone here has no music of its own, so the XNA queue is always empty.
using System;
using System.Collections.Generic;
using System.IO;

namespace Microsoft.Xna.Framework
{
    public static class FrameworkDispatcher
    {
        /// <summary>
        /// Does nothing in this stub, while XNA's Update dispatches the framework's pending events,
        /// such as those MediaPlayer raises.
        /// </summary>
        public static void Update()
        {
        }
    }
}

namespace Microsoft.Xna.Framework.Audio
{
    // The app only imports this namespace.
    public sealed class SoundEffect
    {
    }
}

namespace Microsoft.Xna.Framework.Media
{
    public enum MediaState
    {
        Stopped,
        Playing,
        Paused
    }

    public sealed class Artist
    {
        public string Name { get; internal set; }
    }

    public sealed class Album
    {
        public string Name { get; internal set; }
        internal byte[] Art { get; set; }

        public bool HasArt
        {
            get { return Art != null; }
        }

        public Stream GetAlbumArt()
        {
            return Art == null ? null : new MemoryStream(Art, false);
        }
    }

    public sealed class Song
    {
        public string Name { get; internal set; }
        public Artist Artist { get; internal set; }
        public Album Album { get; internal set; }
    }

    public sealed class MediaQueue
    {
        public Song ActiveSong { get; internal set; }
        public int ActiveSongIndex { get; internal set; } = -1;
    }

    public static class MediaPlayer
    {
        private static readonly MediaQueue m_Queue = new MediaQueue();

        public static MediaQueue Queue
        {
            get { return m_Queue; }
        }

        public static MediaState State { get; internal set; }
        public static TimeSpan PlayPosition { get; internal set; }

        public static event EventHandler<EventArgs> ActiveSongChanged;
        public static event EventHandler<EventArgs> MediaStateChanged;

        public static void Pause()
        {
            if (State == MediaState.Playing)
            {
                SetState(MediaState.Paused);
            }
        }

        public static void Resume()
        {
            if (m_Queue.ActiveSong != null)
            {
                SetState(MediaState.Playing);
            }
        }

        /// <summary>
        /// Only raises ActiveSongChanged, leaving ActiveSong and the queue as they are, whereas
        /// XNA's MoveNext moves playback to the next song in the queue.
        /// </summary>
        public static void MoveNext()
        {
            ActiveSongChanged?.Invoke(null, EventArgs.Empty);
        }

        public static void MovePrevious()
        {
            ActiveSongChanged?.Invoke(null, EventArgs.Empty);
        }

        private static void SetState(MediaState state)
        {
            State = state;
            MediaStateChanged?.Invoke(null, EventArgs.Empty);
        }
    }

    public sealed class Picture
    {
        public string Name { get; internal set; }
        internal byte[] Data { get; set; }
    }

    public sealed class MediaLibrary : IDisposable
    {
        // The phone's Saved Pictures album, shared by every library instance.
        internal static readonly List<Picture> SavedPictures = new List<Picture>();

        public Picture SavePicture(string name, byte[] imageBuffer)
        {
            if (imageBuffer == null)
            {
                throw new ArgumentNullException("imageBuffer");
            }
            Picture picture = new Picture { Name = name, Data = imageBuffer };
            SavedPictures.Add(picture);
            return picture;
        }

        public void Dispose()
        {
        }
    }
}
