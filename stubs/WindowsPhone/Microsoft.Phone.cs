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

        /// <summary>
        /// This stub only records the task in ShownTasks, whereas the phone opens its email compose
        /// screen and the app is deactivated. The same holds for the other launchers' Show.
        /// </summary>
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

    public enum MediaLocationType
    {
        None,
        Install,
        Data
    }

    // A relative Media is found by its Location: Data, the app's isolated store; Install, the app's folder.
    public sealed class MediaPlayerLauncher
    {
        public Uri Media { get; set; }
        public MediaLocationType Location { get; set; }

        public void Show()
        {
            if (!Media.IsAbsoluteUri)
            {
                string path = Media.OriginalString.TrimStart('/');
                bool found;
                if (Location == MediaLocationType.Data)
                {
                    using (System.IO.IsolatedStorage.IsolatedStorageFile store = System.IO.IsolatedStorage.IsolatedStorageFile.GetUserStoreForApplication())
                    {
                        found = store.FileExists(path);
                    }
                }
                else
                {
                    found = Location == MediaLocationType.Install && System.IO.File.Exists(System.IO.Path.Combine(AppContext.BaseDirectory, path));
                }
                if (!found)
                {
                    throw new System.IO.FileNotFoundException("The media was not found where its Location says.", path);
                }
            }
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
            // This stub reads a process-wide flag that starts true, whereas the phone reports the
            // installed app's own licence.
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

    [Flags]
    public enum EnabledPlayerControls
    {
        None = 0,
        SkipNext = 1,
        SkipPrevious = 2,
        FastForward = 4,
        Rewind = 8,
        Pause = 16,
        All = 31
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

        public AudioTrack(Uri source, string title, string artist, string album, Uri albumArt, string tag, EnabledPlayerControls enabledControls)
            : this(source, title, artist, album, albumArt)
        {
            // the controls matter only to the phone's own volume/track overlay, which is not shown here
            Tag = tag;
        }

        public Uri Source { get; set; }
        public string Title { get; set; }
        public string Artist { get; set; }
        public string Album { get; set; }
        public Uri AlbumArt { get; set; }
        public string Tag { get; set; }
        // known once the player has opened the track (zero when its length cannot be told)
        public TimeSpan Duration { get; internal set; }
    }

    // The phone's background player. The app's calls are user actions handed to the app's agent (the
    // AudioPlayerAgent named in WMAppManifest.xml), which runs on the UI thread after the caller, as the
    // phone's agent runs after the app; the agent's own calls act on the player. Setting Track opens the
    // media (a GET of its URL, whose length is read as MediaElement reads it; a live stream has none),
    // then TrackReady; Position moves with the clock while Playing (four times as fast while
    // fast-forwarding or rewinding); a track of known length ends (TrackEnded) when Position reaches it.
    // Each state change raises PlayStateChanged and is told to the agent. No sound.
    public sealed class BackgroundAudioPlayer
    {
        internal static BackgroundAudioPlayer m_Instance;
        private PlayState m_PlayerState = PlayState.Unknown;
        private AudioTrack m_Track;
        private TimeSpan m_Position;
        private DateTime m_PositionAt = DateTime.UtcNow;
        private System.Windows.Threading.DispatcherTimer m_EndTimer;
        private Type m_Agent;
        private bool m_InAgent;

        private BackgroundAudioPlayer()
        {
            System.Windows.Application app = System.Windows.Application.Current;
            System.IO.Stream manifest = app?.GetType().Assembly.GetManifestResourceStream("WMAppManifest.xml");
            System.Xml.Linq.XElement agent = manifest == null ? null : System.Linq.Enumerable.FirstOrDefault(System.Xml.Linq.XDocument.Load(manifest).Descendants(),
                e => e.Name.LocalName == "BackgroundServiceAgent" && (string)e.Attribute("Specifier") == "AudioPlayerAgent");
            if (agent != null)
            {
                string type = (string)agent.Attribute("Type") ?? (string)agent.Attribute("EntryPoint");
                m_Agent = app.GetType().Assembly.GetType(type) ?? System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.Select(AppDomain.CurrentDomain.GetAssemblies(), a => a.GetType(type)), t => t != null);
            }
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

        public AudioTrack Track
        {
            get { return m_Track; }
            set
            {
                m_Track = value;
                Error = null;
                m_Position = TimeSpan.Zero;
                m_PositionAt = DateTime.UtcNow;
                if (value == null)
                {
                    SetState(PlayState.Stopped);
                    return;
                }
                SetState(PlayState.BufferingStarted);
                Open(value);
            }
        }

        public TimeSpan Position
        {
            get
            {
                double rate = m_PlayerState == PlayState.Playing ? 1 : m_PlayerState == PlayState.FastForwarding ? 4 : m_PlayerState == PlayState.Rewinding ? -4 : 0;
                TimeSpan position = m_Position + TimeSpan.FromTicks((long)((DateTime.UtcNow - m_PositionAt).Ticks * rate));
                TimeSpan duration = m_Track?.Duration ?? TimeSpan.Zero;
                return position < TimeSpan.Zero ? TimeSpan.Zero : duration > TimeSpan.Zero && position > duration ? duration : position;
            }
            set
            {
                m_Position = value;
                m_PositionAt = DateTime.UtcNow;
                WatchEnd();
            }
        }

        public double Volume { get; set; } = 0.85;
        public Exception Error { get; internal set; }

        public PlayState PlayerState
        {
            get { return m_PlayerState; }
        }

        public event EventHandler PlayStateChanged;

        public void Play()
        {
            Act(UserAction.Play, () =>
            {
                if (m_Track != null && m_PlayerState != PlayState.BufferingStarted && m_PlayerState != PlayState.Error)
                {
                    SetState(PlayState.Playing);
                }
            });
        }

        public void Pause()
        {
            Act(UserAction.Pause, () =>
            {
                if (m_PlayerState == PlayState.Playing || m_PlayerState == PlayState.FastForwarding || m_PlayerState == PlayState.Rewinding)
                {
                    SetState(PlayState.Paused);
                }
            });
        }

        public void Stop()
        {
            Act(UserAction.Stop, () =>
            {
                Position = TimeSpan.Zero;
                SetState(PlayState.Stopped);
            });
        }

        // Moving between tracks is the agent's work: its own skips do nothing.
        public void SkipNext()
        {
            Act(UserAction.SkipNext, () => { });
        }

        public void SkipPrevious()
        {
            Act(UserAction.SkipPrevious, () => { });
        }

        public void FastForward()
        {
            Act(UserAction.FastForward, () => Move(PlayState.FastForwarding));
        }

        public void Rewind()
        {
            Act(UserAction.Rewind, () => Move(PlayState.Rewinding));
        }

        // Shuts the player and its agent down (pending agent work is dropped).
        public void Close()
        {
            m_Track = null;
            m_Position = TimeSpan.Zero;
            m_PositionAt = DateTime.UtcNow;
            SetState(PlayState.Shutdown);
        }

        private void Move(PlayState state)
        {
            if (m_Track != null && m_PlayerState != PlayState.BufferingStarted && m_PlayerState != PlayState.Error)
            {
                SetState(state);
            }
        }

        // From the agent, or with no agent, the player itself acts; from the app, the agent is told.
        private void Act(UserAction action, Action own)
        {
            if (m_InAgent || m_Agent == null)
            {
                own();
                return;
            }
            AudioTrack track = m_Track;
            Later(() => RunAgent(agent => agent.OnUserAction(this, track, action, null)));
        }

        private void RunAgent(Action<AudioPlayerAgent> call)
        {
            bool was = m_InAgent;
            m_InAgent = true;
            try
            {
                call((AudioPlayerAgent)Activator.CreateInstance(m_Agent));
            }
            finally
            {
                m_InAgent = was;
            }
        }

        // Runs on the UI thread after the current work, unless the phone has been reset since.
        private void Later(Action work)
        {
            System.Windows.Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                if (m_Instance == this)
                {
                    work();
                }
            });
        }

        internal void SetState(PlayState state)
        {
            if (m_PlayerState != state)
            {
                m_Position = Position;
                m_PositionAt = DateTime.UtcNow;
                m_PlayerState = state;
                WatchEnd();
                PlayStateChanged?.Invoke(this, EventArgs.Empty);
                AudioTrack track = m_Track;
                if (m_Agent != null && state != PlayState.Shutdown)
                {
                    Later(() =>
                    {
                        if (m_Track == track)
                        {
                            RunAgent(agent => agent.OnPlayStateChanged(this, track, state));
                        }
                    });
                }
            }
        }

        // A track of known length that is moving forward ends when its position reaches the length.
        private void WatchEnd()
        {
            m_EndTimer?.Stop();
            TimeSpan duration = m_Track?.Duration ?? TimeSpan.Zero;
            double rate = m_PlayerState == PlayState.Playing ? 1 : m_PlayerState == PlayState.FastForwarding ? 4 : 0;
            if (duration <= TimeSpan.Zero || rate == 0)
            {
                return;
            }
            AudioTrack track = m_Track;
            m_EndTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromTicks((long)(Math.Max(0, (duration - Position).Ticks) / rate)) };
            m_EndTimer.Tick += (sender, e) =>
            {
                m_EndTimer.Stop();
                if (m_Instance == this && m_Track == track && Position >= duration)
                {
                    m_Position = duration;
                    m_PositionAt = DateTime.UtcNow;
                    SetState(PlayState.TrackEnded);
                }
            };
            m_EndTimer.Start();
        }

        // Opens the track's media as the phone does, away from the UI thread, then TrackReady (or Error).
        private void Open(AudioTrack track)
        {
            System.Windows.Controls.MediaElement.FetchLength(track.Source).ContinueWith(fetch => Later(() =>
            {
                if (m_Track != track)
                {
                    return;
                }
                if (fetch.IsCompletedSuccessfully)
                {
                    track.Duration = fetch.Result;
                    SetState(PlayState.TrackReady);
                    return;
                }
                Exception error = fetch.Exception.InnerException;
                Error = error;
                SetState(PlayState.Error);
                if (m_Agent != null)
                {
                    RunAgent(agent => agent.OnError(this, track, error, false));
                }
            }));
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
            // This stub only sets IsCompleted, whereas on the phone this tells the system that the
            // agent's work is done so that its process can be ended.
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
        // stops the download when the request is removed
        internal readonly System.Threading.CancellationTokenSource Stop = new System.Threading.CancellationTokenSource();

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

        // The service hands back the same request objects on every read, so a disposed one keeps
        // its handlers, as the phone keeps raising events on requests the app has disposed.
        public void Dispose()
        {
        }
    }

    // Downloads each added request's Uri (GET, no credentials) into the isolated store at its
    // DownloadLocation on a worker thread; the request's state changes and its events come on the
    // UI thread. The phone is on Wi-Fi and external power, so no TransferPreferences holds a request.
    public static class BackgroundTransferService
    {
        internal static readonly List<BackgroundTransferRequest> m_Requests = new List<BackgroundTransferRequest>();
        private static readonly System.Net.Http.HttpClient m_Http = new System.Net.Http.HttpClient();

        public static IEnumerable<BackgroundTransferRequest> Requests
        {
            get
            {
                lock (m_Requests)
                {
                    return m_Requests.ToArray();
                }
            }
        }

        public static void Add(BackgroundTransferRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException("request");
            }
            // Unlike the phone, this stub does not check that DownloadLocation lies under
            // /shared/transfers in the isolated store, and it puts no limit on how many requests
            // may be queued.
            if (!request.RequestUri.IsAbsoluteUri || request.DownloadLocation == null)
            {
                throw new ArgumentException("The request needs an absolute Uri and a DownloadLocation.");
            }
            lock (m_Requests)
            {
                if (m_Requests.Contains(request))
                {
                    throw new InvalidOperationException("The request has already been submitted.");
                }
                m_Requests.Add(request);
            }
            request.TransferStatus = TransferStatus.Waiting;
            System.Windows.Threading.Dispatcher ui = System.Windows.Deployment.Current.Dispatcher;
            new System.Threading.Thread(() => Download(request, ui)) { IsBackground = true }.Start();
        }

        public static void Remove(BackgroundTransferRequest request)
        {
            lock (m_Requests)
            {
                m_Requests.Remove(request);
            }
            request?.Stop.Cancel();
        }

        public static BackgroundTransferRequest Find(string requestId)
        {
            lock (m_Requests)
            {
                return m_Requests.Find(r => r.RequestId == requestId);
            }
        }

        // still queued (not removed, and not cleared with a new phone)
        private static bool Queued(BackgroundTransferRequest request)
        {
            lock (m_Requests)
            {
                return m_Requests.Contains(request);
            }
        }

        // runs the change on the UI thread, if the request is still queued then
        private static void Post(System.Windows.Threading.Dispatcher ui, BackgroundTransferRequest request, Action change)
        {
            ui.BeginInvoke(() =>
            {
                if (Queued(request))
                {
                    change();
                }
            });
        }

        private static void Download(BackgroundTransferRequest request, System.Windows.Threading.Dispatcher ui)
        {
            string path = request.DownloadLocation.OriginalString;
            long status = 0, received = 0;
            Exception error = null;
            try
            {
                using (System.Net.Http.HttpRequestMessage get = new System.Net.Http.HttpRequestMessage(new System.Net.Http.HttpMethod(request.Method ?? "GET"), request.RequestUri))
                using (System.Net.Http.HttpResponseMessage response = m_Http.Send(get, System.Net.Http.HttpCompletionOption.ResponseHeadersRead, request.Stop.Token))
                {
                    status = (long)response.StatusCode;
                    long total = response.Content.Headers.ContentLength ?? -1;
                    Post(ui, request, () =>
                    {
                        request.StatusCode = status;
                        request.TotalBytesToReceive = total;
                        request.TransferStatus = TransferStatus.Transferring;
                        request.RaiseStatusChanged();
                    });
                    if (response.IsSuccessStatusCode)
                    {
                        using (System.IO.IsolatedStorage.IsolatedStorageFile store = System.IO.IsolatedStorage.IsolatedStorageFile.GetUserStoreForApplication())
                        {
                            using (System.IO.Stream body = response.Content.ReadAsStream())
                            using (System.IO.Stream file = store.CreateFile(path))
                            {
                                byte[] buffer = new byte[65536];
                                DateTime shown = DateTime.MinValue;
                                for (int read; (read = body.ReadAsync(buffer, request.Stop.Token).AsTask().GetAwaiter().GetResult()) > 0 && Queued(request);)
                                {
                                    file.Write(buffer, 0, read);
                                    received += read;
                                    long now = received;
                                    if (DateTime.UtcNow - shown > TimeSpan.FromMilliseconds(100))
                                    {
                                        shown = DateTime.UtcNow;
                                        Post(ui, request, () =>
                                        {
                                            request.BytesReceived = now;
                                            request.RaiseProgressChanged();
                                        });
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        error = new System.Net.WebException("The server answered " + status + ".");
                    }
                }
            }
            catch (Exception ex)
            {
                error = ex;
            }
            // a removed request leaves no file behind
            if (!Queued(request))
            {
                using (System.IO.IsolatedStorage.IsolatedStorageFile store = System.IO.IsolatedStorage.IsolatedStorageFile.GetUserStoreForApplication())
                {
                    if (store.FileExists(path))
                    {
                        store.DeleteFile(path);
                    }
                }
                return;
            }
            Post(ui, request, () =>
            {
                request.StatusCode = status;
                request.BytesReceived = received;
                request.TransferError = error;
                request.RaiseProgressChanged();
                request.TransferStatus = TransferStatus.Completed;
                request.RaiseStatusChanged();
            });
        }
    }
}

namespace Microsoft.Phone.Net.NetworkInformation
{
    public enum NetworkInterfaceType
    {
        None = 0,
        Wireless80211 = 71
    }

    // The phone is on this machine's LAN over Wi-Fi.
    public static class NetworkInterface
    {
        public static NetworkInterfaceType NetworkInterfaceType
        {
            get { return NetworkInterfaceType.Wireless80211; }
        }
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

        /// <summary>
        /// This stub records the duration and accepts any value, whereas the phone vibrates and
        /// throws ArgumentOutOfRangeException for a duration that is negative or longer than five
        /// seconds.
        /// </summary>
        public void Start(TimeSpan duration)
        {
            LastDuration = duration;
        }

        /// <summary>
        /// This stub does nothing and leaves LastDuration as it was, whereas the phone stops a
        /// running vibration.
        /// </summary>
        public void Stop()
        {
        }
    }
}
