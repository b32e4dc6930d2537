// Stand-in for the phone SDK's smaller namespaces (Microsoft.Phone.dll and friends): launcher tasks,
// marketplace licence, background audio, background transfers, network information, device info and
// Microsoft.Devices.
using System;
using System.Collections.Generic;

namespace Microsoft.Phone.Tasks
{
    // What the launchers showed, newest last; the phone's own part reads it.
    internal static class ShownTasks
    {
        internal static readonly List<object> All = new List<object>();

        internal static void Add(object task)
        {
            All.Add(task);
        }
    }

    public sealed class EmailComposeTask
    {
        public string To { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }

        public void Show()
        {
            ShownTasks.Add(this);
        }
    }

    public sealed class MarketplaceDetailTask
    {
        public string ContentIdentifier { get; set; }

        public void Show()
        {
            ShownTasks.Add(this);
        }
    }

    public sealed class MarketplaceReviewTask
    {
        public void Show()
        {
            ShownTasks.Add(this);
        }
    }

    public sealed class MediaPlayerLauncher
    {
        public Uri Media { get; set; }

        public void Show()
        {
            ShownTasks.Add(this);
        }
    }

    public sealed class WebBrowserTask
    {
        public Uri Uri { get; set; }

        public void Show()
        {
            ShownTasks.Add(this);
        }
    }
}

namespace Microsoft.Phone.Marketplace
{
    public sealed class LicenseInformation
    {
        // Unpaid unless a test says otherwise.
        internal static bool m_IsTrial = true;

        public bool IsTrial()
        {
            return m_IsTrial;
        }
    }
}

namespace Microsoft.Phone.BackgroundAudio
{
    public enum PlayState
    {
        Unknown,
        Stopped,
        Paused,
        Playing,
        BufferingStarted,
        BufferingStopped,
        TrackReady,
        TrackEnded,
        Rewinding,
        FastForwarding,
        Shutdown,
        Error
    }

    public enum UserAction
    {
        Stop = 1,
        Pause,
        Play,
        SkipNext,
        SkipPrevious,
        FastForward,
        Rewind,
        Seek
    }

    public sealed class AudioTrack
    {
        public AudioTrack()
        {
        }

        public AudioTrack(Uri source, string title, string artist, string album, Uri albumArt)
        {
            Source = source;
            Title = title;
            Artist = artist;
            Album = album;
            AlbumArt = albumArt;
        }

        public Uri Source { get; set; }
        public string Title { get; set; }
        public string Artist { get; set; }
        public string Album { get; set; }
        public Uri AlbumArt { get; set; }
        public string Tag { get; set; }
        public TimeSpan Duration { get; set; }
    }

    public sealed class BackgroundAudioPlayer
    {
        private static BackgroundAudioPlayer m_Instance;
        private PlayState m_PlayerState = PlayState.Unknown;

        private BackgroundAudioPlayer()
        {
        }

        public static BackgroundAudioPlayer Instance
        {
            get
            {
                if (m_Instance == null)
                {
                    m_Instance = new BackgroundAudioPlayer();
                }
                return m_Instance;
            }
        }

        public AudioTrack Track { get; set; }
        public TimeSpan Position { get; set; }
        public double Volume { get; set; } = 0.85;
        public Exception Error { get; internal set; }

        public PlayState PlayerState
        {
            get { return m_PlayerState; }
        }

        public event EventHandler PlayStateChanged;

        public void Play()
        {
            if (Track != null)
            {
                SetState(PlayState.Playing);
            }
        }

        public void Pause()
        {
            if (Track != null)
            {
                SetState(PlayState.Paused);
            }
        }

        public void Stop()
        {
            Position = TimeSpan.Zero;
            SetState(PlayState.Stopped);
        }

        // Moving between tracks is the app's agent's work.
        public void SkipNext()
        {
        }

        public void SkipPrevious()
        {
        }

        public void FastForward()
        {
        }

        public void Rewind()
        {
        }

        public void Close()
        {
            Track = null;
            Position = TimeSpan.Zero;
            SetState(PlayState.Shutdown);
        }

        internal void SetState(PlayState state)
        {
            if (m_PlayerState != state)
            {
                m_PlayerState = state;
                PlayStateChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public class AudioPlayerAgent
    {
        internal bool IsCompleted { get; private set; }
        internal bool IsAborted { get; private set; }

        protected internal virtual void OnPlayStateChanged(BackgroundAudioPlayer player, AudioTrack track, PlayState playState)
        {
            NotifyComplete();
        }

        protected internal virtual void OnUserAction(BackgroundAudioPlayer player, AudioTrack track, UserAction action, object param)
        {
            NotifyComplete();
        }

        protected internal virtual void OnError(BackgroundAudioPlayer player, AudioTrack track, Exception error, bool isFatal)
        {
            NotifyComplete();
        }

        protected internal virtual void OnCancel()
        {
            NotifyComplete();
        }

        protected void NotifyComplete()
        {
            IsCompleted = true;
        }

        protected void Abort()
        {
            IsAborted = true;
        }
    }
}

namespace Microsoft.Phone.BackgroundTransfer
{
    // Names are shown through ToString(), so they must stay as they are.
    public enum TransferStatus
    {
        None,
        Transferring,
        Waiting,
        WaitingForWiFi,
        WaitingForExternalPower,
        WaitingForExternalPowerDueToBatterySaverMode,
        WaitingForNonVoiceBlockingNetwork,
        Paused,
        Completed
    }

    public enum TransferPreferences
    {
        None,
        AllowCellular,
        AllowBattery,
        AllowCellularAndBattery
    }

    public sealed class BackgroundTransferEventArgs : EventArgs
    {
        public BackgroundTransferEventArgs(BackgroundTransferRequest request)
        {
            Request = request;
        }

        public BackgroundTransferRequest Request { get; private set; }
    }

    public sealed class BackgroundTransferRequest : IDisposable
    {
        public BackgroundTransferRequest(Uri requestUri)
        {
            RequestUri = requestUri;
        }

        public Uri RequestUri { get; private set; }
        public string RequestId { get; } = Guid.NewGuid().ToString();
        public string Method { get; set; } = "GET";
        public string Tag { get; set; }
        public Uri DownloadLocation { get; set; }
        public TransferPreferences TransferPreferences { get; set; }
        public TransferStatus TransferStatus { get; internal set; }
        public Exception TransferError { get; internal set; }
        public long StatusCode { get; internal set; }
        public long BytesReceived { get; internal set; }
        public long TotalBytesToReceive { get; internal set; } = -1;

        public event EventHandler<BackgroundTransferEventArgs> TransferStatusChanged;
        public event EventHandler<BackgroundTransferEventArgs> TransferProgressChanged;

        internal void RaiseStatusChanged()
        {
            TransferStatusChanged?.Invoke(this, new BackgroundTransferEventArgs(this));
        }

        internal void RaiseProgressChanged()
        {
            TransferProgressChanged?.Invoke(this, new BackgroundTransferEventArgs(this));
        }

        public void Dispose()
        {
            TransferStatusChanged = null;
            TransferProgressChanged = null;
        }
    }

    public static class BackgroundTransferService
    {
        private static readonly List<BackgroundTransferRequest> m_Requests = new List<BackgroundTransferRequest>();

        public static IEnumerable<BackgroundTransferRequest> Requests
        {
            get { return m_Requests.ToArray(); }
        }

        public static void Add(BackgroundTransferRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException("request");
            }
            if (m_Requests.Contains(request))
            {
                throw new InvalidOperationException("The request has already been submitted.");
            }
            m_Requests.Add(request);
            request.TransferStatus = TransferStatus.Waiting;
        }

        public static void Remove(BackgroundTransferRequest request)
        {
            m_Requests.Remove(request);
        }

        public static BackgroundTransferRequest Find(string requestId)
        {
            return m_Requests.Find(r => r.RequestId == requestId);
        }
    }
}

namespace Microsoft.Phone.Net.NetworkInformation
{
    public enum NetworkInterfaceType
    {
        None = 0
    }
}

namespace Microsoft.Phone.Info
{
    // The app only imports this namespace.
    public static class DeviceStatus
    {
    }
}

namespace Microsoft.Devices
{
    public sealed class VibrateController
    {
        private static readonly VibrateController m_Default = new VibrateController();

        private VibrateController()
        {
        }

        public static VibrateController Default
        {
            get { return m_Default; }
        }

        // Recorded only: the last vibration asked for.
        internal TimeSpan LastDuration { get; private set; }

        public void Start(TimeSpan duration)
        {
            LastDuration = duration;
        }

        public void Stop()
        {
        }
    }
}
