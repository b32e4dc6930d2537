// Stand-in for Microsoft.Phone.Shell (Microsoft.Phone.dll): the application bar, the application's
// lifetime service and its events, start-screen tiles, the system tray and its progress indicator.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;

namespace Microsoft.Phone.Shell
{
    public enum ApplicationBarMode
    {
        Default,
        Minimized
    }

    public interface IApplicationBarMenuItem
    {
        string Text { get; set; }
        bool IsEnabled { get; set; }
        event EventHandler Click;
    }

    public interface IApplicationBarIconButton : IApplicationBarMenuItem
    {
        Uri IconUri { get; set; }
    }

    public interface IApplicationBar
    {
        bool IsVisible { get; set; }
        bool IsMenuEnabled { get; set; }
        ApplicationBarMode Mode { get; set; }
        IList Buttons { get; }
        IList MenuItems { get; }
    }

    // Not DependencyObjects on the phone either: an x:Name on them leaves the field null.
    public class ApplicationBarMenuItem : IApplicationBarMenuItem
    {
        public string Text { get; set; }
        public bool IsEnabled { get; set; } = true;

        /// <summary>
        /// Nothing in this stub raises Click for a menu item, unlike the phone, which raises it
        /// when the item is tapped.
        /// </summary>
        public event EventHandler Click;
    }

    public class ApplicationBarIconButton : IApplicationBarIconButton
    {
        public string Text { get; set; }
        public bool IsEnabled { get; set; } = true;
        public Uri IconUri { get; set; }

        public event EventHandler Click;

        internal void PerformClick()
        {
            Click?.Invoke(this, EventArgs.Empty);
        }
    }

    public class ApplicationBar : IApplicationBar
    {
        public bool IsVisible { get; set; } = true;
        public bool IsMenuEnabled { get; set; } = true;
        public ApplicationBarMode Mode { get; set; }
        public IList Buttons { get; } = new List<object>();
        public IList MenuItems { get; } = new List<object>();
    }

    public sealed class LaunchingEventArgs : EventArgs
    {
    }

    public sealed class ActivatedEventArgs : EventArgs
    {
        public bool IsApplicationInstancePreserved { get; internal set; }
    }

    public sealed class DeactivatedEventArgs : EventArgs
    {
    }

    public sealed class ClosingEventArgs : EventArgs
    {
    }

    // Named in App.xaml's ApplicationLifetimeObjects; the phone raises its four events.
    public class PhoneApplicationService : IApplicationService
    {
        public PhoneApplicationService()
        {
            Current = this;
        }

        public static PhoneApplicationService Current { get; internal set; }
        public IDictionary<string, object> State { get; } = new Dictionary<string, object>();

        public event EventHandler<LaunchingEventArgs> Launching;
        public event EventHandler<ActivatedEventArgs> Activated;
        public event EventHandler<DeactivatedEventArgs> Deactivated;
        public event EventHandler<ClosingEventArgs> Closing;

        /// <summary>
        /// Empty in this stub, so the four events come only through the internal Raise methods,
        /// whereas on the phone they follow the app's own launch, deactivation, reactivation and
        /// closing.
        /// </summary>
        void IApplicationService.StartService(ApplicationServiceContext context)
        {
        }

        void IApplicationService.StopService()
        {
        }

        internal void RaiseLaunching()
        {
            Launching?.Invoke(this, new LaunchingEventArgs());
        }

        internal void RaiseActivated(bool preserved)
        {
            Activated?.Invoke(this, new ActivatedEventArgs { IsApplicationInstancePreserved = preserved });
        }

        internal void RaiseDeactivated()
        {
            Deactivated?.Invoke(this, new DeactivatedEventArgs());
        }

        internal void RaiseClosing()
        {
            Closing?.Invoke(this, new ClosingEventArgs());
        }
    }

    public abstract class ShellTileData
    {
        public string Title { get; set; }
    }

    public class StandardTileData : ShellTileData
    {
        public Uri BackgroundImage { get; set; }
        public int? Count { get; set; }
        public string BackTitle { get; set; }
        public string BackContent { get; set; }
        public Uri BackBackgroundImage { get; set; }
    }

    public sealed class ShellTile
    {
        // The application's own tile is always there, and first.
        internal static readonly List<ShellTile> m_Tiles = new List<ShellTile> { new ShellTile(new Uri("/", UriKind.Relative), null) };

        private ShellTile(Uri navigationUri, ShellTileData data)
        {
            NavigationUri = navigationUri;
            Data = data;
        }

        public static IEnumerable<ShellTile> ActiveTiles
        {
            get { return m_Tiles.ToArray(); }
        }

        public Uri NavigationUri { get; private set; }
        internal ShellTileData Data { get; private set; }

        public static void Create(Uri navigationUri, ShellTileData initialData)
        {
            if (navigationUri == null || initialData == null)
            {
                throw new ArgumentNullException(navigationUri == null ? "navigationUri" : "initialData");
            }
            if (m_Tiles.Exists(t => t.NavigationUri.OriginalString == navigationUri.OriginalString))
            {
                throw new InvalidOperationException("Tiles can only be created once per navigation URI.");
            }
            m_Tiles.Add(new ShellTile(navigationUri, initialData));
        }

        public void Update(ShellTileData data)
        {
            Data = data;
        }

        public void Delete()
        {
            if (this == m_Tiles[0])
            {
                throw new InvalidOperationException("The application tile cannot be deleted.");
            }
            m_Tiles.Remove(this);
        }
    }

    public class ProgressIndicator : DependencyObject
    {
        /// <summary>
        /// These are plain properties in this stub, unlike the phone's ProgressIndicator, whose
        /// properties are dependency properties that can be bound.
        /// </summary>
        public bool IsIndeterminate { get; set; }
        public bool IsVisible { get; set; }
        public string Text { get; set; }
        public double Value { get; set; }
    }

    public static class SystemTray
    {
        public static readonly DependencyProperty IsVisibleProperty =
            DependencyProperty.RegisterAttached("IsVisible", typeof(bool), typeof(SystemTray), true);

        public static readonly DependencyProperty ProgressIndicatorProperty =
            DependencyProperty.RegisterAttached("ProgressIndicator", typeof(ProgressIndicator), typeof(SystemTray));

        /// <summary>
        /// This stub keeps this value apart from the attached IsVisible value, whereas on the phone
        /// the static property reads and sets the current page's tray visibility.
        /// </summary>
        public static bool IsVisible { get; set; } = true;

        public static bool GetIsVisible(DependencyObject element)
        {
            return (bool)element.GetValue(IsVisibleProperty);
        }

        public static void SetIsVisible(DependencyObject element, bool isVisible)
        {
            element.SetValue(IsVisibleProperty, isVisible);
        }

        public static ProgressIndicator GetProgressIndicator(DependencyObject element)
        {
            return (ProgressIndicator)element.GetValue(ProgressIndicatorProperty);
        }

        public static void SetProgressIndicator(DependencyObject element, ProgressIndicator progressIndicator)
        {
            element.SetValue(ProgressIndicatorProperty, progressIndicator);
        }
    }
}
