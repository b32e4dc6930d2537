// Stand-in for Silverlight for Windows Phone's System.Windows core: element model, application, dispatcher,
// navigation, data binding, input event types and the host settings.
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace System.Windows
{
    public sealed class DependencyProperty
    {
        /// <summary>
        /// The property type is dropped, so SetValue takes a value of any type, whereas Silverlight
        /// throws for a value that does not fit the registered type.
        /// </summary>
        private DependencyProperty(string name, Type propertyType, Type ownerType, object defaultValue)
        {
            Name = name;
            OwnerType = ownerType;
            DefaultValue = defaultValue;
        }

        public string Name { get; }
        public Type OwnerType { get; }
        internal object DefaultValue { get; }

        internal static DependencyProperty Register(string name, Type propertyType, Type ownerType, object defaultValue = null)
        {
            return new DependencyProperty(name, propertyType, ownerType, defaultValue);
        }

        internal static DependencyProperty RegisterAttached(string name, Type propertyType, Type ownerType, object defaultValue = null)
        {
            return new DependencyProperty(name, propertyType, ownerType, defaultValue);
        }
    }

    public abstract class DependencyObject
    {
        private readonly Dictionary<DependencyProperty, object> m_Values = new Dictionary<DependencyProperty, object>();

        public Dispatcher Dispatcher => Deployment.Current.m_Dispatcher;

        public object GetValue(DependencyProperty dp)
        {
            object value;
            return m_Values.TryGetValue(dp, out value) ? value : dp.DefaultValue;
        }

        /// <summary>
        /// Stores the value with no check of the calling thread and no change callback; Silverlight
        /// throws for a call made off the UI thread.
        /// </summary>
        public void SetValue(DependencyProperty dp, object value)
        {
            m_Values[dp] = value;
        }
    }

    public sealed class Deployment : DependencyObject
    {
        internal readonly Dispatcher m_Dispatcher = new Dispatcher();

        public static Deployment Current { get; } = new Deployment();
    }

    public class ResourceDictionary : Dictionary<object, object>
    {
        // what answers a missing key (the application's dictionary: the phone's theme)
        internal Func<object, object> Fallback;

        // Silverlight answers null for a missing key
        public new object this[object key]
        {
            get
            {
                object value;
                return TryGetValue(key, out value) ? value : Fallback?.Invoke(key);
            }
            set { base[key] = value; }
        }
    }

    public abstract class FrameworkTemplate : DependencyObject
    {
    }

    public class DataTemplate : FrameworkTemplate
    {
        public DependencyObject LoadContent()
        {
            return StandIn.Xaml.LoadContent(this);
        }
    }

    public sealed class Style : DependencyObject
    {
        public Type TargetType { get; set; }
    }

    public sealed class PropertyPath
    {
        public PropertyPath(string path)
        {
            Path = path;
        }

        public string Path { get; }
    }

    public class UIElement : DependencyObject
    {
        public Visibility Visibility { get; set; }
        public double Opacity { get; set; } = 1.0;
        public bool IsHitTestVisible { get; set; } = true;
        public Geometry Clip { get; set; }
        public Transform RenderTransform { get; set; }

        public event EventHandler<Input.GestureEventArgs> Tap;
        public event EventHandler<Input.GestureEventArgs> DoubleTap;
        public event EventHandler<Input.GestureEventArgs> Hold;
        public event MouseButtonEventHandler MouseLeftButtonDown;
        public event MouseButtonEventHandler MouseLeftButtonUp;
        public event KeyEventHandler KeyUp;
        /// <summary>
        /// ManipulationStarted and ManipulationCompleted are never raised in this stub, which has
        /// no raise method for them, while Silverlight raises them when a touch manipulation begins
        /// and ends.
        /// </summary>
        public event EventHandler<ManipulationStartedEventArgs> ManipulationStarted;
        public event EventHandler<ManipulationCompletedEventArgs> ManipulationCompleted;
        public event RoutedEventHandler LostFocus;

        internal void RaiseLostFocus() => LostFocus?.Invoke(this, new RoutedEventArgs { OriginalSource = this });

        /// <summary>
        /// Runs no layout pass, whereas Silverlight measures and arranges the pending elements
        /// before it returns.
        /// </summary>
        public void UpdateLayout()
        {
        }

        // for the phone's host: raise the event here, then on each parent until handled
        internal bool RaiseTap(Input.GestureEventArgs e) => StandIn.Tree.Bubble(this, e, n => (n as UIElement)?.Tap?.Invoke(n, e));
        internal bool RaiseDoubleTap(Input.GestureEventArgs e) => StandIn.Tree.Bubble(this, e, n => (n as UIElement)?.DoubleTap?.Invoke(n, e));
        internal bool RaiseHold(Input.GestureEventArgs e) => StandIn.Tree.Bubble(this, e, n => (n as UIElement)?.Hold?.Invoke(n, e));
        internal bool RaiseMouseLeftButtonDown(MouseButtonEventArgs e) => StandIn.Tree.Bubble(this, e, n => (n as UIElement)?.MouseLeftButtonDown?.Invoke(n, e));
        internal bool RaiseMouseLeftButtonUp(MouseButtonEventArgs e) => StandIn.Tree.Bubble(this, e, n => (n as UIElement)?.MouseLeftButtonUp?.Invoke(n, e));
        internal bool RaiseKeyUp(KeyEventArgs e) => StandIn.Tree.Bubble(this, e, n => (n as UIElement)?.KeyUp?.Invoke(n, e));
    }

    public class FrameworkElement : UIElement
    {
        private object m_DataContext;
        private bool m_HasDataContext;
        private ResourceDictionary m_Resources;
        private DependencyObject m_Parent;
        // the name scope of a XAML root (page, user control, template root)
        internal Dictionary<string, object> m_NameScope;

        public DependencyObject Parent
        {
            get { return m_Parent; }
            internal set
            {
                object old = DataContext;
                m_Parent = value;
                if (!m_HasDataContext && !ReferenceEquals(old, DataContext))
                {
                    RaiseDataContextChanged();
                }
            }
        }
        public string Name { get; set; }
        public object Tag { get; set; }
        /// <summary>
        /// Only stored: this Style has no setters and nothing is applied, unlike Silverlight, which
        /// sets the style's values on the element.
        /// </summary>
        public Style Style { get; set; }
        public double Width { get; set; } = double.NaN;
        public double Height { get; set; } = double.NaN;
        public double MaxHeight { get; set; } = double.PositiveInfinity;
        /// <summary>
        /// These echo Width and Height, or 0 when unset, with no layout; Silverlight reports the
        /// arranged size, so an element without a set size gets the size of its content or slot
        /// there.
        /// </summary>
        public double ActualWidth => double.IsNaN(Width) ? 0 : Width;
        public double ActualHeight => double.IsNaN(Height) ? 0 : Height;
        public Thickness Margin { get; set; }
        public HorizontalAlignment HorizontalAlignment { get; set; }
        public VerticalAlignment VerticalAlignment { get; set; }

        // when not set here, the parent's data context is inherited
        public object DataContext
        {
            get
            {
                if (m_HasDataContext)
                {
                    return m_DataContext;
                }
                FrameworkElement parent = Parent as FrameworkElement;
                return parent == null ? null : parent.DataContext;
            }
            set
            {
                object old = DataContext;
                m_DataContext = value;
                m_HasDataContext = true;
                if (!ReferenceEquals(old, value))
                {
                    RaiseDataContextChanged();
                }
            }
        }

        // the data context (set here or inherited) changed; reaches the descendants that inherit it
        internal event EventHandler DataContextChanged;

        internal void RaiseDataContextChanged()
        {
            DataContextChanged?.Invoke(this, EventArgs.Empty);
            foreach (FrameworkElement child in StandIn.Tree.Children(this).OfType<FrameworkElement>().ToList())
            {
                if (!child.m_HasDataContext)
                {
                    child.RaiseDataContextChanged();
                }
            }
        }

        public ResourceDictionary Resources
        {
            get { return m_Resources ?? (m_Resources = new ResourceDictionary()); }
            set { m_Resources = value; }
        }

        /// <summary>
        /// Loaded and SizeChanged are never raised in this stub, unlike Silverlight, which raises
        /// Loaded when the element joins the live tree and SizeChanged when layout changes its
        /// size.
        /// </summary>
        public event RoutedEventHandler Loaded;
        public event SizeChangedEventHandler SizeChanged;

        public object FindName(string name)
        {
            for (DependencyObject node = this; node != null; node = (node as FrameworkElement)?.Parent)
            {
                FrameworkElement element = node as FrameworkElement;
                object found;
                if (element != null && element.m_NameScope != null && element.m_NameScope.TryGetValue(name, out found))
                {
                    return found;
                }
            }
            return null;
        }

        internal void RegisterName(string name, object element)
        {
            if (m_NameScope == null)
            {
                m_NameScope = new Dictionary<string, object>();
            }
            m_NameScope[name] = element;
        }

        internal static void SetParent(object child, DependencyObject parent)
        {
            FrameworkElement element = child as FrameworkElement;
            if (element != null)
            {
                element.Parent = parent;
            }
        }
    }

    public class Application
    {
        public Application()
        {
            Current = this;
        }

        public static Application Current { get; internal set; }
        private ResourceDictionary m_Resources = new ResourceDictionary { Fallback = StandIn.Theme.Find };

        // a missing key is looked up in the phone's theme
        public ResourceDictionary Resources
        {
            get { return m_Resources; }
            set
            {
                m_Resources = value;
                if (value != null)
                {
                    value.Fallback = StandIn.Theme.Find;
                }
            }
        }

        public UIElement RootVisual { get; set; }
        public IList ApplicationLifetimeObjects { get; } = new List<object>();
        public SilverlightHost Host { get; } = new SilverlightHost();

        public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException;
        public event EventHandler Exit;

        // for the host: answers whether the app's handler marked the exception handled
        internal bool RaiseUnhandledException(Exception ex)
        {
            ApplicationUnhandledExceptionEventArgs e = new ApplicationUnhandledExceptionEventArgs(ex, false);
            UnhandledException?.Invoke(this, e);
            return e.Handled;
        }

        internal void RaiseExit()
        {
            Exit?.Invoke(this, EventArgs.Empty);
        }

        // builds the component's tree from its embedded XAML
        public static void LoadComponent(object component, Uri resourceLocator)
        {
            StandIn.Xaml.LoadComponent(component, resourceLocator);
        }
    }

    public class ApplicationUnhandledExceptionEventArgs : EventArgs
    {
        public ApplicationUnhandledExceptionEventArgs(Exception ex, bool handled)
        {
            ExceptionObject = ex;
            Handled = handled;
        }

        public Exception ExceptionObject { get; set; }
        public bool Handled { get; set; }
    }

    public class ApplicationServiceContext
    {
    }

    public interface IApplicationService
    {
        void StartService(ApplicationServiceContext context);
        void StopService();
    }

    public static class MessageBox
    {
        // waits for the user's answer, which the host gives
        public static MessageBoxResult Show(string messageBoxText)
        {
            return StandIn.Phone.AskMessageBox(messageBoxText, "", MessageBoxButton.OK);
        }

        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button)
        {
            return StandIn.Phone.AskMessageBox(messageBoxText, caption, button);
        }
    }

    public enum MessageBoxButton
    {
        OK = 0,
        OKCancel = 1
    }

    public enum MessageBoxResult
    {
        None = 0,
        OK = 1,
        Cancel = 2
    }

    public class RoutedEventArgs : EventArgs
    {
        public object OriginalSource { get; internal set; }
    }

    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    public class ExceptionRoutedEventArgs : RoutedEventArgs
    {
        public ExceptionRoutedEventArgs(Exception errorException)
        {
            ErrorException = errorException;
        }

        public Exception ErrorException { get; }
    }

    public class RoutedPropertyChangedEventArgs<T> : RoutedEventArgs
    {
        public RoutedPropertyChangedEventArgs(T oldValue, T newValue)
        {
            OldValue = oldValue;
            NewValue = newValue;
        }

        public T OldValue { get; }
        public T NewValue { get; }
    }

    public delegate void RoutedPropertyChangedEventHandler<T>(object sender, RoutedPropertyChangedEventArgs<T> e);

    public class SizeChangedEventArgs : RoutedEventArgs
    {
        public SizeChangedEventArgs(Size previousSize, Size newSize)
        {
            PreviousSize = previousSize;
            NewSize = newSize;
        }

        public Size PreviousSize { get; }
        public Size NewSize { get; }
    }

    public delegate void SizeChangedEventHandler(object sender, SizeChangedEventArgs e);

    public struct Duration
    {
        private readonly bool m_HasTimeSpan;
        private readonly TimeSpan m_TimeSpan;

        public Duration(TimeSpan timeSpan)
        {
            m_HasTimeSpan = true;
            m_TimeSpan = timeSpan;
        }

        public static Duration Automatic => new Duration();
        public bool HasTimeSpan => m_HasTimeSpan;

        // throws while Automatic, as on the phone
        public TimeSpan TimeSpan
        {
            get
            {
                if (!m_HasTimeSpan)
                {
                    throw new InvalidOperationException("Duration has no TimeSpan.");
                }
                return m_TimeSpan;
            }
        }

        public static implicit operator Duration(TimeSpan timeSpan)
        {
            return new Duration(timeSpan);
        }
    }

    public enum GridUnitType
    {
        Auto,
        Pixel,
        Star
    }

    public struct GridLength
    {
        public GridLength(double pixels) : this(pixels, GridUnitType.Pixel)
        {
        }

        public GridLength(double value, GridUnitType type)
        {
            Value = value;
            GridUnitType = type;
        }

        public static GridLength Auto => new GridLength(1.0, GridUnitType.Auto);
        public double Value { get; }
        public GridUnitType GridUnitType { get; }
    }

    public struct Point
    {
        public Point(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; set; }
        public double Y { get; set; }
    }

    public struct Size
    {
        public Size(double width, double height)
        {
            Width = width;
            Height = height;
        }

        public double Width { get; set; }
        public double Height { get; set; }
    }

    public struct Rect
    {
        public Rect(double x, double y, double width, double height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
    }

    public struct Thickness
    {
        public Thickness(double left, double top, double right, double bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public double Left { get; set; }
        public double Top { get; set; }
        public double Right { get; set; }
        public double Bottom { get; set; }
    }

    public enum Visibility
    {
        Visible,
        Collapsed
    }

    public enum HorizontalAlignment
    {
        Left,
        Center,
        Right,
        Stretch
    }

    public enum VerticalAlignment
    {
        Top,
        Center,
        Bottom,
        Stretch
    }

    public enum TextWrapping
    {
        Wrap = 1,
        NoWrap = 2
    }

    public enum TextTrimming
    {
        None,
        WordEllipsis
    }
}

namespace System.Windows.Threading
{
    // one queue for the UI thread; the host pumps it
    public sealed class Dispatcher
    {
        private readonly Queue<Action> m_Queue = new Queue<Action>();

        internal Dispatcher()
        {
        }

        // the UI thread; null until the host launches the app
        internal Thread UiThread { get; set; }

        // set whenever work is posted, so that a waiting pump wakes
        internal AutoResetEvent Posted { get; } = new AutoResetEvent(false);

        public bool CheckAccess()
        {
            // Every thread gets true until the host sets UiThread, unlike Silverlight, where only
            // the UI thread gets true.
            return UiThread == null || UiThread == Thread.CurrentThread;
        }

        /// <summary>
        /// Returns nothing here, where Silverlight returns a DispatcherOperation for the queued
        /// work.
        /// </summary>
        public void BeginInvoke(Action a)
        {
            lock (m_Queue)
            {
                m_Queue.Enqueue(a);
            }
            Posted.Set();
        }

        public void BeginInvoke(Delegate d, params object[] args)
        {
            BeginInvoke(() => d.DynamicInvoke(args));
        }

        // the next queued work, or null when the queue is empty
        internal Action Take()
        {
            lock (m_Queue)
            {
                return m_Queue.Count == 0 ? null : m_Queue.Dequeue();
            }
        }

        internal void Clear()
        {
            lock (m_Queue)
            {
                m_Queue.Clear();
            }
        }
    }

    public class DispatcherTimer
    {
        // the started timers; the host ticks them when due
        internal static readonly List<DispatcherTimer> Running = new List<DispatcherTimer>();
        private bool m_IsEnabled;

        public TimeSpan Interval { get; set; }
        internal DateTime DueAt { get; set; }

        public bool IsEnabled
        {
            get { return m_IsEnabled; }
            set
            {
                m_IsEnabled = value;
                lock (Running)
                {
                    Running.Remove(this);
                    if (value)
                    {
                        DueAt = DateTime.UtcNow + Interval;
                        Running.Add(this);
                    }
                }
            }
        }

        public event EventHandler Tick;

        public void Start()
        {
            IsEnabled = true;
        }

        public void Stop()
        {
            IsEnabled = false;
        }

        internal void RaiseTick()
        {
            DueAt = DateTime.UtcNow + Interval;
            Tick?.Invoke(this, EventArgs.Empty);
        }
    }
}

namespace System.Windows.Navigation
{
    public enum NavigationMode
    {
        New,
        Back,
        Forward,
        Refresh
    }

    public sealed class NavigationContext
    {
        internal NavigationContext(IDictionary<string, string> queryString)
        {
            QueryString = queryString;
        }

        // a Dictionary: its indexer throws on a missing key, which the app relies on
        public IDictionary<string, string> QueryString { get; }
    }

    public class JournalEntry : DependencyObject
    {
        internal JournalEntry(Uri source, Page page)
        {
            Source = source;
            Page = page;
        }

        public Uri Source { get; }

        // the page instance, which going back shows again
        internal Page Page { get; }
    }

    // the journal of a frame; the frame does the navigations, queued on the dispatcher
    public sealed class NavigationService
    {
        // the newest entry is first, as on the phone
        internal readonly List<JournalEntry> Entries = new List<JournalEntry>();

        internal Microsoft.Phone.Controls.PhoneApplicationFrame Frame { get; set; }
        internal Uri CurrentSource { get; set; }
        public bool CanGoBack => Entries.Count > 0;
        public IEnumerable<JournalEntry> BackStack => Entries.ToArray();

        public bool Navigate(Uri source)
        {
            Frame.QueueNavigation(source, NavigationMode.New);
            return true;
        }

        public void GoBack()
        {
            if (!CanGoBack)
            {
                throw new InvalidOperationException("Cannot go back.");
            }
            Frame.QueueNavigation(null, NavigationMode.Back);
        }

        public JournalEntry RemoveBackEntry()
        {
            if (Entries.Count == 0)
            {
                throw new InvalidOperationException("The back stack is empty.");
            }
            JournalEntry entry = Entries[0];
            Entries.RemoveAt(0);
            return entry;
        }
    }

    public class NavigationEventArgs : EventArgs
    {
        public NavigationEventArgs(object content, Uri uri, NavigationMode mode)
        {
            Content = content;
            Uri = uri;
            NavigationMode = mode;
        }

        public object Content { get; }
        public Uri Uri { get; }
        public NavigationMode NavigationMode { get; }
    }

    public delegate void NavigatedEventHandler(object sender, NavigationEventArgs e);

    public class NavigatingCancelEventArgs : CancelEventArgs
    {
        public NavigatingCancelEventArgs(Uri uri, NavigationMode mode)
        {
            Uri = uri;
            NavigationMode = mode;
        }

        public Uri Uri { get; }
        public NavigationMode NavigationMode { get; }
    }

    public class NavigationFailedEventArgs : EventArgs
    {
        public NavigationFailedEventArgs(Uri uri, Exception exception)
        {
            Uri = uri;
            Exception = exception;
        }

        public Uri Uri { get; }
        public Exception Exception { get; }
        public bool Handled { get; set; }
    }

    public delegate void NavigationFailedEventHandler(object sender, NavigationFailedEventArgs e);
}

namespace System.Windows.Data
{
    public interface IValueConverter
    {
        object Convert(object value, Type targetType, object parameter, CultureInfo culture);
        object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture);
    }

    public enum BindingMode
    {
        OneWay = 1,
        OneTime = 2,
        TwoWay = 3
    }

    public class Binding
    {
        public PropertyPath Path { get; set; }
        public IValueConverter Converter { get; set; }
        public object ConverterParameter { get; set; }
        public BindingMode Mode { get; set; } = BindingMode.OneWay;
        public object Source { get; set; }
    }
}

namespace System.Windows.Resources
{
    public class StreamResourceInfo
    {
    }
}

namespace System.Windows.Interop
{
    public sealed class Settings
    {
        public bool EnableFrameRateCounter { get; set; }
    }

    public sealed class SilverlightHost
    {
        public Settings Settings { get; } = new Settings();
    }
}

namespace System.Windows.Input
{
    public sealed class GestureEventArgs : RoutedEventArgs
    {
        public bool Handled { get; set; }
    }

    public class MouseEventArgs : RoutedEventArgs
    {
    }

    public class MouseButtonEventArgs : MouseEventArgs
    {
        public bool Handled { get; set; }
    }

    public delegate void MouseButtonEventHandler(object sender, MouseButtonEventArgs e);

    public enum Key
    {
        None = 0,
        Enter = 3
    }

    public class KeyEventArgs : RoutedEventArgs
    {
        public KeyEventArgs(Key key)
        {
            Key = key;
        }

        public Key Key { get; }
        public bool Handled { get; set; }
    }

    public delegate void KeyEventHandler(object sender, KeyEventArgs e);

    public sealed class ManipulationStartedEventArgs : RoutedEventArgs
    {
        public bool Handled { get; set; }
    }

    public sealed class ManipulationCompletedEventArgs : RoutedEventArgs
    {
        public bool Handled { get; set; }
    }

    public sealed class InputScope : DependencyObject
    {
    }
}
