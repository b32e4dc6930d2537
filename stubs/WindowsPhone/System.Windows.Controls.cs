// Stand-in for Silverlight for Windows Phone's System.Windows.Controls and System.Windows.Controls.Primitives.
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Navigation;

namespace System.Windows.Controls
{
    // a child collection that sets the children's Parent
    public class UIElementCollection : Collection<UIElement>
    {
        private readonly DependencyObject m_Owner;

        internal UIElementCollection(DependencyObject owner)
        {
            m_Owner = owner;
        }

        protected override void InsertItem(int index, UIElement item)
        {
            base.InsertItem(index, item);
            FrameworkElement.SetParent(item, m_Owner);
        }

        protected override void SetItem(int index, UIElement item)
        {
            FrameworkElement.SetParent(this[index], null);
            base.SetItem(index, item);
            FrameworkElement.SetParent(item, m_Owner);
        }

        protected override void RemoveItem(int index)
        {
            FrameworkElement.SetParent(this[index], null);
            base.RemoveItem(index);
        }

        protected override void ClearItems()
        {
            foreach (UIElement item in this)
            {
                FrameworkElement.SetParent(item, null);
            }
            base.ClearItems();
        }
    }

    public class ItemCollection : Collection<object>
    {
        private readonly DependencyObject m_Owner;

        internal ItemCollection(DependencyObject owner)
        {
            m_Owner = owner;
        }

        protected override void InsertItem(int index, object item)
        {
            base.InsertItem(index, item);
            FrameworkElement.SetParent(item, m_Owner);
            (m_Owner as ItemsControl)?.RefreshItems(false);
        }

        protected override void SetItem(int index, object item)
        {
            FrameworkElement.SetParent(this[index], null);
            base.SetItem(index, item);
            FrameworkElement.SetParent(item, m_Owner);
            (m_Owner as ItemsControl)?.RefreshItems(false);
        }

        protected override void RemoveItem(int index)
        {
            FrameworkElement.SetParent(this[index], null);
            base.RemoveItem(index);
            (m_Owner as ItemsControl)?.RefreshItems(false);
        }

        protected override void ClearItems()
        {
            foreach (object item in this)
            {
                FrameworkElement.SetParent(item, null);
            }
            base.ClearItems();
            (m_Owner as ItemsControl)?.RefreshItems(false);
        }
    }

    public class Control : FrameworkElement
    {
        public bool IsEnabled { get; set; } = true;
        public Brush Background { get; set; }
        public Brush Foreground { get; set; }
        public Thickness Padding { get; set; }
        public double FontSize { get; set; } = 20.0;
        public FontFamily FontFamily { get; set; }

        // the control with the focus; it loses it to the next control focused or when its page goes
        internal static Control Focused;

        public bool Focus()
        {
            if (!IsEnabled || Visibility != Visibility.Visible)
            {
                return false;
            }
            if (Focused != this)
            {
                Unfocus();
                Focused = this;
            }
            return true;
        }

        internal static void Unfocus()
        {
            Control old = Focused;
            Focused = null;
            old?.RaiseLostFocus();
        }
    }

    public class ContentControl : Control
    {
        private object m_Content;

        public object Content
        {
            get { return m_Content; }
            set
            {
                SetParent(m_Content, null);
                m_Content = value;
                SetParent(value, this);
            }
        }
    }

    public class UserControl : Control
    {
        private UIElement m_Content;

        public UIElement Content
        {
            get { return m_Content; }
            set
            {
                SetParent(m_Content, null);
                m_Content = value;
                SetParent(value, this);
            }
        }
    }

    public class Page : UserControl
    {
        public NavigationContext NavigationContext { get; internal set; }
        public NavigationService NavigationService { get; internal set; }

        protected virtual void OnNavigatedTo(NavigationEventArgs e)
        {
        }

        protected virtual void OnNavigatedFrom(NavigationEventArgs e)
        {
        }

        protected virtual void OnNavigatingFrom(NavigatingCancelEventArgs e)
        {
        }

        // for the host's navigation
        internal void RaiseNavigatedTo(NavigationEventArgs e)
        {
            OnNavigatedTo(e);
        }

        internal void RaiseNavigatedFrom(NavigationEventArgs e)
        {
            Control.Unfocus();
            OnNavigatedFrom(e);
        }

        internal void RaiseNavigatingFrom(NavigatingCancelEventArgs e)
        {
            OnNavigatingFrom(e);
        }
    }

    public class Frame : ContentControl
    {
        internal NavigationService NavigationService { get; } = new NavigationService();

        /// <summary>
        /// Navigated and NavigationFailed are never raised in this stub, since Frame has no code
        /// that invokes them, unlike Silverlight's frame, which raises them when a navigation ends
        /// or fails.
        /// </summary>
        public event NavigatedEventHandler Navigated;
        public event NavigationFailedEventHandler NavigationFailed;
    }

    public class ItemsPanelTemplate : FrameworkTemplate
    {
    }

    public class ItemsControl : Control
    {
        public ItemsControl()
        {
            Items = new ItemCollection(this);
        }

        private IEnumerable m_ItemsSource;
        // a source that tells no changes is enumerated once, when set, as the phone's ItemCollection does
        private IList m_Enumerated;
        private DataTemplate m_ItemTemplate;

        public ItemCollection Items { get; }
        public ItemsPanelTemplate ItemsPanel { get; set; }

        public IEnumerable ItemsSource
        {
            get { return m_ItemsSource; }
            set
            {
                if (ReferenceEquals(m_ItemsSource, value))
                {
                    return;
                }
                if (m_ItemsSource is INotifyCollectionChanged old)
                {
                    old.CollectionChanged -= OnCollectionChanged;
                }
                m_ItemsSource = value;
                m_Enumerated = value == null || value is INotifyCollectionChanged ? null : value.Cast<object>().ToList();
                if (value is INotifyCollectionChanged changing)
                {
                    changing.CollectionChanged += OnCollectionChanged;
                }
                RefreshItems(true);
            }
        }

        public DataTemplate ItemTemplate
        {
            get { return m_ItemTemplate; }
            set
            {
                if (!ReferenceEquals(m_ItemTemplate, value))
                {
                    m_ItemTemplate = value;
                    RefreshItems(false);
                }
            }
        }

        // one container per shown item, in order: the item itself when it is a UIElement, else built from the template
        internal List<UIElement> ItemContainers { get; } = new List<UIElement>();

        internal void RefreshItems(bool reset)
        {
            StandIn.Tree.Rebuild(this, reset);
        }

        // the element that holds a data item's template (null: the template's root itself)
        internal virtual ContentControl CreateContainer()
        {
            return null;
        }

        internal virtual DataTemplate SelectItemTemplate(object item, DependencyObject container)
        {
            return ItemTemplate;
        }

        private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            RefreshItems(false);
        }

        // the items shown: ItemsSource when set, else Items
        internal virtual IList ItemList
        {
            get
            {
                if (ItemsSource == null)
                {
                    return Items;
                }
                return m_Enumerated ?? ItemsSource as IList ?? ItemsSource.Cast<object>().ToList();
            }
        }
    }

    public class ListBox : Selector
    {
    }

    public class Panel : FrameworkElement
    {
        public Panel()
        {
            Children = new UIElementCollection(this);
        }

        public UIElementCollection Children { get; }
        public Brush Background { get; set; }
    }

    public class StackPanel : Panel
    {
        public Orientation Orientation { get; set; } = Orientation.Vertical;
    }

    public class Canvas : Panel
    {
        public static readonly DependencyProperty LeftProperty = DependencyProperty.RegisterAttached("Left", typeof(double), typeof(Canvas), 0.0);
        public static readonly DependencyProperty TopProperty = DependencyProperty.RegisterAttached("Top", typeof(double), typeof(Canvas), 0.0);
        public static readonly DependencyProperty ZIndexProperty = DependencyProperty.RegisterAttached("ZIndex", typeof(int), typeof(Canvas), 0);

        public static double GetLeft(UIElement element) => (double)element.GetValue(LeftProperty);
        public static void SetLeft(UIElement element, double length) => element.SetValue(LeftProperty, length);
        public static double GetTop(UIElement element) => (double)element.GetValue(TopProperty);
        public static void SetTop(UIElement element, double length) => element.SetValue(TopProperty, length);
        public static int GetZIndex(UIElement element) => (int)element.GetValue(ZIndexProperty);
        public static void SetZIndex(UIElement element, int value) => element.SetValue(ZIndexProperty, value);
    }

    public class Grid : Panel
    {
        public static readonly DependencyProperty RowProperty = DependencyProperty.RegisterAttached("Row", typeof(int), typeof(Grid), 0);
        public static readonly DependencyProperty ColumnProperty = DependencyProperty.RegisterAttached("Column", typeof(int), typeof(Grid), 0);
        public static readonly DependencyProperty RowSpanProperty = DependencyProperty.RegisterAttached("RowSpan", typeof(int), typeof(Grid), 1);
        public static readonly DependencyProperty ColumnSpanProperty = DependencyProperty.RegisterAttached("ColumnSpan", typeof(int), typeof(Grid), 1);

        public RowDefinitionCollection RowDefinitions { get; } = new RowDefinitionCollection();
        public ColumnDefinitionCollection ColumnDefinitions { get; } = new ColumnDefinitionCollection();

        public static int GetRow(FrameworkElement element) => (int)element.GetValue(RowProperty);
        public static void SetRow(FrameworkElement element, int value) => element.SetValue(RowProperty, value);
        public static int GetColumn(FrameworkElement element) => (int)element.GetValue(ColumnProperty);
        public static void SetColumn(FrameworkElement element, int value) => element.SetValue(ColumnProperty, value);
        public static int GetRowSpan(FrameworkElement element) => (int)element.GetValue(RowSpanProperty);
        public static void SetRowSpan(FrameworkElement element, int value) => element.SetValue(RowSpanProperty, value);
        public static int GetColumnSpan(FrameworkElement element) => (int)element.GetValue(ColumnSpanProperty);
        public static void SetColumnSpan(FrameworkElement element, int value) => element.SetValue(ColumnSpanProperty, value);
    }

    public sealed class RowDefinition : DependencyObject
    {
        public GridLength Height { get; set; } = new GridLength(1.0, GridUnitType.Star);
    }

    public sealed class ColumnDefinition : DependencyObject
    {
        public GridLength Width { get; set; } = new GridLength(1.0, GridUnitType.Star);
    }

    public sealed class RowDefinitionCollection : Collection<RowDefinition>
    {
    }

    public sealed class ColumnDefinitionCollection : Collection<ColumnDefinition>
    {
    }

    public enum Orientation
    {
        Vertical,
        Horizontal
    }

    public class Border : FrameworkElement
    {
        private UIElement m_Child;

        public UIElement Child
        {
            get { return m_Child; }
            set
            {
                SetParent(m_Child, null);
                m_Child = value;
                SetParent(value, this);
            }
        }

        public Brush Background { get; set; }
        public Thickness Padding { get; set; }
    }

    public sealed class TextBlock : FrameworkElement
    {
        public string Text { get; set; } = "";
        public Brush Foreground { get; set; }
        public double FontSize { get; set; } = 20.0;
        public FontFamily FontFamily { get; set; }
        public TextWrapping TextWrapping { get; set; } = TextWrapping.NoWrap;
        public TextTrimming TextTrimming { get; set; }
    }

    public class TextBox : Control
    {
        private string m_Text = "";

        public string Text
        {
            get { return m_Text; }
            set
            {
                string text = value ?? "";
                if (text != m_Text)
                {
                    m_Text = text;
                    TextChanged?.Invoke(this, new TextChangedEventArgs());
                }
            }
        }

        public Input.InputScope InputScope { get; set; }

        public event TextChangedEventHandler TextChanged;
    }

    public class TextChangedEventArgs : RoutedEventArgs
    {
    }

    public delegate void TextChangedEventHandler(object sender, TextChangedEventArgs e);

    public sealed class PasswordBox : Control
    {
        public string Password { get; set; } = "";
    }

    public sealed class Image : FrameworkElement
    {
        private ImageSource m_Source;

        // The picture's ImageOpened and ImageFailed are raised as the image's own; a picture that is
        // already open raises ImageOpened once more for the image showing it.
        public ImageSource Source
        {
            get { return m_Source; }
            set
            {
                if (m_Source is Media.Imaging.BitmapImage old)
                {
                    old.ImageOpened -= Opened;
                    old.ImageFailed -= Failed;
                }
                m_Source = value;
                if (value is Media.Imaging.BitmapImage bitmap)
                {
                    bitmap.ImageOpened += Opened;
                    bitmap.ImageFailed += Failed;
                    if (bitmap.IsOpened)
                    {
                        Dispatcher.BeginInvoke(() =>
                        {
                            if (m_Source == bitmap)
                            {
                                Opened(bitmap, null);
                            }
                        });
                    }
                }
            }
        }

        public Stretch Stretch { get; set; } = Stretch.Uniform;

        private void Opened(object sender, RoutedEventArgs e)
        {
            ImageOpened?.Invoke(this, new RoutedEventArgs { OriginalSource = this });
        }

        private void Failed(object sender, ExceptionRoutedEventArgs e)
        {
            ImageFailed?.Invoke(this, e);
        }

        public event EventHandler<RoutedEventArgs> ImageOpened;
        public event EventHandler<ExceptionRoutedEventArgs> ImageFailed;
    }

    // Plays nothing. A source opens through the dispatcher (Opening, then MediaOpened and Playing with
    // AutoPlay); a Source is fetched off the UI thread first, and an HTTP error or a refused connection
    // raises MediaFailed instead. The position advances while Playing and stops at the length, when known.
    public sealed class MediaElement : FrameworkElement
    {
        private static readonly System.Net.Http.HttpClient m_Http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        private Uri m_Source;
        private TimeSpan m_Position;
        private DateTime m_Since;
        private int m_Opening;

        public Uri Source
        {
            get { return m_Source; }
            set
            {
                m_Source = value;
                if (value != null)
                {
                    Open(value, TimeSpan.Zero);
                }
            }
        }

        public bool AutoPlay { get; set; } = true;

        public TimeSpan Position
        {
            get
            {
                TimeSpan position = CurrentState == MediaElementState.Playing ? m_Position + (DateTime.UtcNow - m_Since) : m_Position;
                return NaturalDuration.HasTimeSpan && position > NaturalDuration.TimeSpan ? NaturalDuration.TimeSpan : position;
            }
            // no effect while the media can't seek (opening, or after MediaFailed), as on the phone
            set
            {
                if (CanSeek)
                {
                    m_Position = value < TimeSpan.Zero ? TimeSpan.Zero : value;
                    m_Since = DateTime.UtcNow;
                }
            }
        }

        public TimeSpan BufferingTime { get; set; }
        public Duration NaturalDuration { get; internal set; }
        public MediaElementState CurrentState { get; internal set; }
        public Stretch Stretch { get; set; } = Stretch.Uniform;
        public bool CanPause { get; internal set; }
        public bool CanSeek { get; internal set; }
        public double BufferingProgress { get; internal set; }
        public double DownloadProgress { get; internal set; }
        public double Volume { get; set; } = 0.5;

        public event RoutedEventHandler MediaOpened;
        public event EventHandler<ExceptionRoutedEventArgs> MediaFailed;
        public event RoutedEventHandler CurrentStateChanged;
        public event RoutedEventHandler BufferingProgressChanged;
        public event RoutedEventHandler DownloadProgressChanged;

        public void Play()
        {
            if (CanPause)
            {
                SetState(MediaElementState.Playing);
            }
        }

        public void Pause()
        {
            if (CanPause)
            {
                SetState(MediaElementState.Paused);
            }
        }

        public void Stop()
        {
            SetState(MediaElementState.Stopped);
            m_Position = TimeSpan.Zero;
        }

        // Nothing is decoded, so the stream is let go of (closed) once its length is read, as the
        // phone's player does when its page goes.
        public void SetSource(Stream stream)
        {
            m_Source = null;
            TimeSpan length = ReadLength(stream);
            stream.Dispose();
            Open(null, length);
        }

        // The length in time read from the container (MP4/M4A, WMV/WMA, WAV, MP3) with TagLib; zero when unreadable.
        internal static TimeSpan ReadLength(Stream stream)
        {
            foreach (string type in new[] { "taglib/mp4", "taglib/wmv", "taglib/wav", "taglib/mp3" })
            {
                try
                {
                    stream.Position = 0;
                    using (TagLib.File file = TagLib.File.Create(new StreamAbstraction(stream), type, TagLib.ReadStyle.Average))
                    {
                        return file.Properties.Duration;
                    }
                }
                catch (Exception)
                {
                }
            }
            return TimeSpan.Zero;
        }

        // Fetches media as the phone's players do (throwing on an HTTP error, a refused connection or
        // no answer in time), and reads its length from the whole file when its size is known (not a
        // live stream) and not too large to hold.
        internal static async System.Threading.Tasks.Task<TimeSpan> FetchLength(Uri source)
        {
            try
            {
                using (System.Net.Http.HttpResponseMessage response = await m_Http.GetAsync(source, System.Net.Http.HttpCompletionOption.ResponseHeadersRead))
                {
                    response.EnsureSuccessStatusCode();
                    long? size = response.Content.Headers.ContentLength;
                    if (size == null || size > 64 << 20)
                    {
                        return TimeSpan.Zero;
                    }
                    return ReadLength(new MemoryStream(await response.Content.ReadAsByteArrayAsync()));
                }
            }
            catch (System.Threading.Tasks.TaskCanceledException ex)
            {
                throw new TimeoutException("The media did not answer.", ex);
            }
        }

        // the stream as a file TagLib reads; left open for the player
        private sealed class StreamAbstraction : TagLib.File.IFileAbstraction
        {
            public StreamAbstraction(Stream stream)
            {
                ReadStream = stream;
            }

            public string Name => "stream";
            public Stream ReadStream { get; }
            public Stream WriteStream => ReadStream;

            public void CloseStream(Stream stream)
            {
            }
        }

        // Opens the source (null: a stream of the given length, zero when unknown), then MediaOpened or
        // MediaFailed on the UI thread.
        private void Open(Uri source, TimeSpan length)
        {
            int opening = ++m_Opening;
            Application app = Application.Current;
            CanPause = CanSeek = false;
            NaturalDuration = Duration.Automatic;
            SetState(MediaElementState.Opening);
            m_Position = TimeSpan.Zero;
            void Opened(Exception error)
            {
                if (opening != m_Opening || app != Application.Current)
                {
                    return;
                }
                if (error != null)
                {
                    SetState(MediaElementState.Closed);
                    MediaFailed?.Invoke(this, new ExceptionRoutedEventArgs(error) { OriginalSource = this });
                    return;
                }
                NaturalDuration = length > TimeSpan.Zero ? new Duration(length) : Duration.Automatic;
                CanPause = CanSeek = true;
                MediaOpened?.Invoke(this, new RoutedEventArgs { OriginalSource = this });
                SetState(AutoPlay ? MediaElementState.Playing : MediaElementState.Stopped);
            }
            if (source == null)
            {
                Dispatcher.BeginInvoke(() => Opened(null));
                return;
            }
            FetchLength(source).ContinueWith(fetch => Dispatcher.BeginInvoke(() =>
            {
                length = fetch.IsCompletedSuccessfully ? fetch.Result : TimeSpan.Zero;
                Opened(fetch.Exception?.InnerException);
            }));
        }

        private void SetState(MediaElementState state)
        {
            m_Position = Position;
            m_Since = DateTime.UtcNow;
            CurrentState = state;
            Dispatcher.BeginInvoke(() => CurrentStateChanged?.Invoke(this, new RoutedEventArgs { OriginalSource = this }));
        }
    }

    public class Slider : RangeBase
    {
        public Slider()
        {
            Maximum = 10.0;
        }

        public Orientation Orientation { get; set; } = Orientation.Horizontal;
    }

    public class ProgressBar : RangeBase
    {
        public bool IsIndeterminate { get; set; }
    }

    public sealed class ScrollViewer : ContentControl
    {
    }

    public class Button : ButtonBase
    {
    }

    public class SelectionChangedEventArgs : RoutedEventArgs
    {
        public SelectionChangedEventArgs(IList removedItems, IList addedItems)
        {
            RemovedItems = removedItems;
            AddedItems = addedItems;
        }

        public IList AddedItems { get; }
        public IList RemovedItems { get; }
    }

    public delegate void SelectionChangedEventHandler(object sender, SelectionChangedEventArgs e);
}

namespace System.Windows.Controls.Primitives
{
    public class Selector : ItemsControl
    {
        private int m_SelectedIndex = -1;
        private object m_SelectedItem;

        public int SelectedIndex
        {
            get { return m_SelectedIndex; }
            set
            {
                IList items = ItemList;
                Select(value >= 0 && value < items.Count ? value : -1, items);
            }
        }

        public object SelectedItem
        {
            get { return m_SelectedItem; }
            set
            {
                IList items = ItemList;
                Select(value == null ? -1 : items.IndexOf(value), items);
            }
        }

        public event SelectionChangedEventHandler SelectionChanged;

        // selects item index (or none) and raises SelectionChanged when the selection changes
        private void Select(int index, IList items)
        {
            object item = index < 0 ? null : items[index];
            if (index == m_SelectedIndex && Equals(item, m_SelectedItem))
            {
                return;
            }
            object old = m_SelectedItem;
            m_SelectedIndex = index;
            m_SelectedItem = item;
            IList removed = old == null ? new object[0] : new[] { old };
            IList added = item == null ? new object[0] : new[] { item };
            SelectionChanged?.Invoke(this, new SelectionChangedEventArgs(removed, added));
        }
    }

    public abstract class RangeBase : Control
    {
        private double m_Value;

        public double Minimum { get; set; }
        public double Maximum { get; set; } = 1.0;

        public double Value
        {
            get { return m_Value; }
            set
            {
                double old = m_Value;
                // The value is stored as given, with no coercion into the Minimum to Maximum
                // range, unlike Silverlight's RangeBase, which keeps Value within that range.
                m_Value = value;
                if (old != value)
                {
                    ValueChanged?.Invoke(this, new RoutedPropertyChangedEventArgs<double>(old, value));
                }
            }
        }

        public event RoutedPropertyChangedEventHandler<double> ValueChanged;
    }

    public abstract class ButtonBase : ContentControl
    {
        /// <summary>
        /// Click is never raised in this stub, since nothing here invokes it, unlike Silverlight's
        /// buttons, which raise it when tapped or clicked.
        /// </summary>
        public event RoutedEventHandler Click;
    }

    public sealed class Popup : FrameworkElement
    {
        private UIElement m_Child;

        public UIElement Child
        {
            get { return m_Child; }
            set
            {
                SetParent(m_Child, null);
                m_Child = value;
                SetParent(value, this);
            }
        }

        public bool IsOpen { get; set; }
    }
}
