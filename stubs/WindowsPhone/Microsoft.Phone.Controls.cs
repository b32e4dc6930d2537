// Stand-in for Microsoft.Phone.Controls as the phone SDK (Microsoft.Phone.dll: page, frame,
// orientation; Microsoft.Phone.Controls.dll: Panorama, Pivot) and the phone toolkit
// (gestures, context menu, hub tile, toggle switch, wrap panel, progress bar, tilt) declare it.
// Theme and ThemeManagerOverrideOptions are the app's own.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Navigation;
using Microsoft.Phone.Shell;

namespace Microsoft.Phone.Controls
{
    [Flags]
    public enum PageOrientation
    {
        None = 0,
        Portrait = 1,
        Landscape = 2,
        PortraitUp = 5,
        PortraitDown = 9,
        LandscapeLeft = 18,
        LandscapeRight = 34
    }

    // Flag values: Portrait | Landscape is PortraitOrLandscape.
    public enum SupportedPageOrientation
    {
        Portrait = 1,
        Landscape = 2,
        PortraitOrLandscape = 3
    }

    public class OrientationChangedEventArgs : EventArgs
    {
        public OrientationChangedEventArgs(PageOrientation orientation)
        {
            Orientation = orientation;
        }

        public PageOrientation Orientation { get; private set; }
    }

    public class PhoneApplicationPage : Page
    {
        public IApplicationBar ApplicationBar { get; set; }
        public PageOrientation Orientation { get; set; } = PageOrientation.PortraitUp;
        public SupportedPageOrientation SupportedOrientations { get; set; } = SupportedPageOrientation.Portrait;
        /// <summary>
        /// State can be used at any time here, whereas the phone SDK's page throws
        /// InvalidOperationException when State is touched outside the span from its OnNavigatedTo
        /// to its OnNavigatedFrom.
        /// </summary>
        public IDictionary<string, object> State { get; } = new Dictionary<string, object>();

        public event EventHandler<CancelEventArgs> BackKeyPress;
        public event EventHandler<OrientationChangedEventArgs> OrientationChanged;

        protected internal virtual void OnBackKeyPress(CancelEventArgs e)
        {
            BackKeyPress?.Invoke(this, e);
        }

        protected internal virtual void OnOrientationChanged(OrientationChangedEventArgs e)
        {
            Orientation = e.Orientation;
            OrientationChanged?.Invoke(this, e);
        }
    }

    // Registers with the phone's host when made; the host does its navigations.
    public class PhoneApplicationFrame : Frame
    {
        public PhoneApplicationFrame()
        {
            NavigationService.Frame = this;
            StandIn.Phone.Register(this);
        }

        // runs after the current handler, as on the phone; a null uri with Back goes back
        internal void QueueNavigation(Uri uri, NavigationMode mode)
        {
            Dispatcher.BeginInvoke(() => StandIn.Phone.Navigate(this, uri, mode));
        }
    }

    public class Panorama : ItemsControl
    {
        public object Title { get; set; }
    }

    public class PanoramaItem : ContentControl
    {
        public object Header { get; set; }
    }

    public class Pivot : ItemsControl
    {
        private int m_SelectedIndex;

        public object Title { get; set; }

        public int SelectedIndex
        {
            get { return m_SelectedIndex; }
            set
            {
                if (m_SelectedIndex == value)
                {
                    return;
                }
                object removed = SelectedItem;
                m_SelectedIndex = value;
                object added = SelectedItem;
                SelectionChanged?.Invoke(this, new SelectionChangedEventArgs(
                    removed == null ? new object[0] : new[] { removed },
                    added == null ? new object[0] : new[] { added }));
            }
        }

        /// <summary>
        /// SelectedItem can only be read here, whereas the phone SDK's Pivot also lets it be set to
        /// change the shown item.
        /// </summary>
        public object SelectedItem
        {
            get { return m_SelectedIndex >= 0 && m_SelectedIndex < Items.Count ? Items[m_SelectedIndex] : null; }
        }

        public event SelectionChangedEventHandler SelectionChanged;
    }

    public class PivotItem : ContentControl
    {
        public object Header { get; set; }
    }

    public class GestureEventArgs : EventArgs
    {
        // Where the finger was, in page coordinates; no layout here, so relative to every element.
        internal Point Position { get; set; }

        public bool Handled { get; set; }

        public Point GetPosition(UIElement relativeTo)
        {
            return Position;
        }
    }

    public class FlickGestureEventArgs : GestureEventArgs
    {
        public System.Windows.Controls.Orientation Direction { get; internal set; }
        public double HorizontalVelocity { get; internal set; }
        public double VerticalVelocity { get; internal set; }
    }

    public class MultiTouchGestureEventArgs : GestureEventArgs
    {
    }

    public class PinchGestureEventArgs : MultiTouchGestureEventArgs
    {
        public double DistanceRatio { get; internal set; } = 1.0;
        public double TotalAngleDelta { get; internal set; }
    }

    public class GestureListener : DependencyObject
    {
        public event EventHandler<GestureEventArgs> Tap;
        public event EventHandler<GestureEventArgs> DoubleTap;
        public event EventHandler<GestureEventArgs> Hold;
        public event EventHandler<FlickGestureEventArgs> Flick;
        public event EventHandler<PinchGestureEventArgs> PinchCompleted;

        // for the phone's host: raise on the listener of the element, then of each parent, until handled; the sender is the element
        internal static bool RaiseTap(DependencyObject origin, GestureEventArgs e) => StandIn.Tree.Bubble(origin, e, n => Of(n)?.Tap?.Invoke(n, e));
        internal static bool RaiseDoubleTap(DependencyObject origin, GestureEventArgs e) => StandIn.Tree.Bubble(origin, e, n => Of(n)?.DoubleTap?.Invoke(n, e));
        internal static bool RaiseHold(DependencyObject origin, GestureEventArgs e) => StandIn.Tree.Bubble(origin, e, n => Of(n)?.Hold?.Invoke(n, e));
        internal static bool RaiseFlick(DependencyObject origin, FlickGestureEventArgs e) => StandIn.Tree.Bubble(origin, e, n => Of(n)?.Flick?.Invoke(n, e));

        private static GestureListener Of(DependencyObject element)
        {
            return element.GetValue(GestureService.GestureListenerProperty) as GestureListener;
        }
    }

    public static class GestureService
    {
        public static readonly DependencyProperty GestureListenerProperty =
            DependencyProperty.RegisterAttached("GestureListener", typeof(GestureListener), typeof(GestureService));

        // The toolkit makes the listener on first use.
        public static GestureListener GetGestureListener(DependencyObject obj)
        {
            GestureListener listener = (GestureListener)obj.GetValue(GestureListenerProperty);
            if (listener == null)
            {
                listener = new GestureListener();
                obj.SetValue(GestureListenerProperty, listener);
            }
            return listener;
        }

        public static void SetGestureListener(DependencyObject obj, GestureListener value)
        {
            obj.SetValue(GestureListenerProperty, value);
        }
    }

    public class HeaderedItemsControl : ItemsControl
    {
        public object Header { get; set; }
    }

    public class MenuBase : ItemsControl
    {
    }

    public class ContextMenu : MenuBase
    {
        // the open menus, newest last, for the host
        internal static readonly List<ContextMenu> OpenMenus = new List<ContextMenu>();
        private bool m_IsOpen;

        public DependencyObject Owner { get; internal set; }
        public double VerticalOffset { get; set; }

        public bool IsOpen
        {
            get { return m_IsOpen; }
            set
            {
                if (m_IsOpen == value)
                {
                    return;
                }
                m_IsOpen = value;
                OpenMenus.Remove(this);
                if (value)
                {
                    OpenMenus.Add(this);
                }
                RoutedEventHandler handler = value ? Opened : Closed;
                handler?.Invoke(this, new RoutedEventArgs());
            }
        }

        public event RoutedEventHandler Opened;
        public event RoutedEventHandler Closed;
    }

    public class MenuItem : HeaderedItemsControl
    {
        public event RoutedEventHandler Click;
    }

    public static class ContextMenuService
    {
        public static readonly DependencyProperty ContextMenuProperty =
            DependencyProperty.RegisterAttached("ContextMenu", typeof(ContextMenu), typeof(ContextMenuService));

        public static ContextMenu GetContextMenu(DependencyObject element)
        {
            return (ContextMenu)element.GetValue(ContextMenuProperty);
        }

        // The menu takes its owner's data context, as the toolkit's does.
        public static void SetContextMenu(DependencyObject element, ContextMenu value)
        {
            element.SetValue(ContextMenuProperty, value);
            if (value != null)
            {
                value.Owner = element;
                FrameworkElement.SetParent(value, element);
            }
        }
    }

    public class HubTile : Control
    {
        public string Title { get; set; }
        public string Message { get; set; }
        public ImageSource Source { get; set; }
    }

    public class ToggleSwitch : ContentControl
    {
        private bool? m_IsChecked = false;

        public object Header { get; set; }

        // A change raises Checked or Unchecked, as the toolkit's does.
        public bool? IsChecked
        {
            get { return m_IsChecked; }
            set
            {
                if (m_IsChecked == value)
                {
                    return;
                }
                m_IsChecked = value;
                EventHandler<RoutedEventArgs> handler = value == true ? Checked : value == false ? Unchecked : Indeterminate;
                handler?.Invoke(this, new RoutedEventArgs());
            }
        }

        public event EventHandler<RoutedEventArgs> Checked;
        public event EventHandler<RoutedEventArgs> Unchecked;
        public event EventHandler<RoutedEventArgs> Indeterminate;
        public event EventHandler<RoutedEventArgs> Click;
    }

    public class WrapPanel : Panel
    {
    }

    public class PerformanceProgressBar : Control
    {
        public bool IsIndeterminate { get; set; }
    }

    public static class TiltEffect
    {
        /// <summary>
        /// Setting this flag only stores it here, whereas the toolkit's TiltEffect also hooks the
        /// element's manipulation events so that the element tilts when pressed.
        /// </summary>
        public static readonly DependencyProperty IsTiltEnabledProperty =
            DependencyProperty.RegisterAttached("IsTiltEnabled", typeof(bool), typeof(TiltEffect), false);

        /// <summary>
        /// The list starts empty here, whereas the toolkit's list already holds ButtonBase and
        /// ListBoxItem.
        /// </summary>
        public static List<Type> TiltableItems { get; } = new List<Type>();

        public static bool GetIsTiltEnabled(DependencyObject source)
        {
            return (bool)source.GetValue(IsTiltEnabledProperty);
        }

        public static void SetIsTiltEnabled(DependencyObject source, bool value)
        {
            source.SetValue(IsTiltEnabledProperty, value);
        }
    }
}
