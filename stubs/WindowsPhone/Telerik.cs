// Stand-in for Telerik RadControls for Windows Phone (Telerik.Windows.*): controls hold their values, events exist.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Telerik.Windows.Data;

namespace Telerik.Windows.Controls
{
    public static class ApplicationUsageHelper
    {
        public static string ApplicationVersion { get; private set; }

        public static void Init(string version)
        {
            ApplicationVersion = version;
        }
    }

    // Once initialised, an exception that the app leaves unhandled offers to e-mail a report of it to EmailTo.
    public class RadDiagnostics
    {
        public string EmailTo { get; set; }
        public bool IncludeScreenshot { get; set; }
        public bool IsInitialized { get; private set; }

        public void Init()
        {
            IsInitialized = true;
            Application.Current.UnhandledException += (sender, e) =>
            {
                if (!e.Handled && MessageBox.Show("An unexpected error occurred. Would you like to send a report of it by e-mail?", "Error report", MessageBoxButton.OKCancel) == MessageBoxResult.OK)
                {
                    new Microsoft.Phone.Tasks.EmailComposeTask { To = EmailTo, Subject = "Error report", Body = e.ExceptionObject.ToString() }.Show();
                }
            };
        }
    }

    // Counts the calls to Notify across starts, in the phone's store; every RecurrencePerUsageCount-th asks to rate the app.
    public class RadRateApplicationReminder
    {
        private const string CountFile = "RadRateApplicationReminder.txt";

        public int RecurrencePerUsageCount { get; set; }
        public bool AllowUsersToSkipFurtherReminders { get; set; }

        public void Notify()
        {
            int count;
            using (System.IO.IsolatedStorage.IsolatedStorageFile store = System.IO.IsolatedStorage.IsolatedStorageFile.GetUserStoreForApplication())
            {
                using (System.IO.Stream file = store.OpenFile(CountFile, System.IO.FileMode.OpenOrCreate))
                {
                    int.TryParse(new System.IO.StreamReader(file).ReadToEnd(), out count);
                    count++;
                    file.SetLength(0);
                    byte[] text = System.Text.Encoding.ASCII.GetBytes(count.ToString());
                    file.Write(text, 0, text.Length);
                }
            }
            if (RecurrencePerUsageCount > 0 && count % RecurrencePerUsageCount == 0
                && MessageBox.Show("Would you like to rate this app in the Marketplace?", "Rate", MessageBoxButton.OKCancel) == MessageBoxResult.OK)
            {
                new Microsoft.Phone.Tasks.MarketplaceReviewTask().Show();
            }
        }
    }

    public class RadPhoneApplicationFrame : Microsoft.Phone.Controls.PhoneApplicationFrame
    {
        public RadAnimation OrientationChangeAnimation { get; set; }
    }

    public enum TransitionPlayMode
    {
        Consecutively,
        Simultaneously
    }

    public class RadTransition : DependencyObject
    {
        public RadAnimation BackwardInAnimation { get; set; }
        public RadAnimation BackwardOutAnimation { get; set; }
        public RadAnimation ForwardInAnimation { get; set; }
        public RadAnimation ForwardOutAnimation { get; set; }
        public TransitionPlayMode PlayMode { get; set; }
    }

    public abstract class RadAnimation : DependencyObject
    {
        public Duration Duration { get; set; }
        public RepeatBehavior RepeatBehavior { get; set; }

        // Sets the animation's end value on the target, as when it has run to its end
        internal virtual void ApplyEndValue(UIElement target)
        {
        }
    }

    public class RadFadeAnimation : RadAnimation
    {
        public double StartOpacity { get; set; }
        public double EndOpacity { get; set; } = 1;

        internal override void ApplyEndValue(UIElement target)
        {
            target.Opacity = EndOpacity;
        }
    }

    public class RadMoveAnimation : RadAnimation
    {
        public Point? EndPoint { get; set; }
    }

    public class RadContinuumAnimation : RadAnimation
    {
        public static readonly DependencyProperty ContinuumElementProperty =
            DependencyProperty.RegisterAttached("ContinuumElement", typeof(object), typeof(RadContinuumAnimation), null);
    }

    public class RadTileAnimation : RadAnimation
    {
        public static readonly DependencyProperty ContainerToAnimateProperty =
            DependencyProperty.RegisterAttached("ContainerToAnimate", typeof(object), typeof(RadTileAnimation), null);
    }

    public static class RadAnimationManager
    {
        public static bool Play(UIElement target, RadAnimation animation)
        {
            if (target == null || animation == null)
            {
                return false;
            }
            // This stub sets the animation's end value on the target at once, so only a fade has
            // any effect and no time passes; Telerik's RadAnimationManager.Play runs the animation
            // over its Duration.
            animation.ApplyEndValue(target);
            return true;
        }
    }

    public class RadBusyIndicator : ContentControl
    {
        public bool IsRunning { get; set; }
    }

    public enum PlacementMode
    {
        TopLeft,
        TopCenter,
        TopRight,
        CenterCenter,
        BottomCenter
    }

    public class RadWindow : ContentControl
    {
        public bool IsOpen { get; set; }
        public bool IsFullScreen { get; set; }
        public PlacementMode Placement { get; set; }
    }

    public class DataTemplateSelector : ContentControl
    {
        public virtual DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            return null;
        }
    }

    public class RadDataBoundListBoxItem : ContentControl
    {
    }

    public class ListBoxItemTapEventArgs : EventArgs
    {
        internal ListBoxItemTapEventArgs(RadDataBoundListBoxItem item)
        {
            Item = item;
        }

        // The tapped item's container; its DataContext is the data item
        public RadDataBoundListBoxItem Item { get; }
    }

    public class GroupPickerItemTapEventArgs : EventArgs
    {
        internal GroupPickerItemTapEventArgs(object dataItem)
        {
            DataItem = dataItem;
        }

        public object DataItem { get; }
        public object DataItemToNavigate { get; set; }
    }

    public class RadListPicker : ItemsControl
    {
        private int m_SelectedIndex = -1;

        public object Header { get; set; }

        public int SelectedIndex
        {
            get
            {
                return m_SelectedIndex;
            }
            set
            {
                if (m_SelectedIndex != value)
                {
                    m_SelectedIndex = value;
                    // The added and removed lists are always empty in this stub, whereas a
                    // selection change in Telerik's list picker reports the items that left and
                    // joined the selection.
                    SelectionChanged?.Invoke(this, new SelectionChangedEventArgs(new object[0], new object[0]));
                }
            }
        }

        public event SelectionChangedEventHandler SelectionChanged;
    }

    public class RadDataBoundListBox : ItemsControl
    {
        private object m_SelectedItem;

        public DataTemplateSelector ItemTemplateSelector { get; set; }
        public bool IsCheckModeEnabled { get; set; }

        internal override ContentControl CreateContainer()
        {
            return new RadDataBoundListBoxItem();
        }

        internal override DataTemplate SelectItemTemplate(object item, DependencyObject container)
        {
            return ItemTemplateSelector?.SelectTemplate(item, container) ?? ItemTemplate;
        }
        public ObservableCollection<object> CheckedItems { get; } = new ObservableCollection<object>();

        public object SelectedItem
        {
            get
            {
                return m_SelectedItem;
            }
            set
            {
                if (!Equals(m_SelectedItem, value))
                {
                    object old = m_SelectedItem;
                    m_SelectedItem = value;
                    SelectionChanged?.Invoke(this, new SelectionChangedEventArgs(
                        old == null ? new object[0] : new[] { old }, value == null ? new object[0] : new[] { value }));
                }
            }
        }

        public event SelectionChangedEventHandler SelectionChanged;
        public event EventHandler<ListBoxItemTapEventArgs> ItemTap;

        public void BringIntoView(object item)
        {
            // Nothing scrolls in the stand-in
        }

        // Called when an item is tapped, with the item's container
        internal void RaiseItemTap(RadDataBoundListBoxItem container)
        {
            // a jump list's group header is no item
            if (container == null)
            {
                return;
            }
            ItemTap?.Invoke(this, new ListBoxItemTapEventArgs(container));
        }
    }

    public class RadJumpList : RadDataBoundListBox
    {
        public ObservableCollection<DataDescriptor> GroupDescriptors { get; } = new ObservableCollection<DataDescriptor>();
        public ObservableCollection<DataDescriptor> SortDescriptors { get; } = new ObservableCollection<DataDescriptor>();
        public IEnumerable GroupPickerItemsSource { get; set; }
        public DataTemplate GroupHeaderTemplate { get; set; }
        public DataTemplate GroupPickerItemTemplate { get; set; }
        public bool IsGroupPickerOpen { get; internal set; }

        public event EventHandler<GroupPickerItemTapEventArgs> GroupPickerItemTap;

        // The items sorted by the sort descriptors, grouped by the first group descriptor, groups in key order
        public IEnumerable<DataGroup> Groups
        {
            get
            {
                GroupDescriptorBase group = GroupDescriptors.OfType<GroupDescriptorBase>().FirstOrDefault();
                if (group == null || ItemsSource == null)
                {
                    return new DataGroup[0];
                }
                IEnumerable<object> items = ItemsSource.Cast<object>();
                // OrderBy is stable, so the first descriptor applied last wins
                foreach (SortDescriptorBase sort in SortDescriptors.OfType<SortDescriptorBase>().Reverse())
                {
                    items = items.OrderBy(sort.GetKey, Comparer<object>.Default);
                }
                return items.GroupBy(group.GetKey).OrderBy(g => g.Key, Comparer<object>.Default)
                    .Select(g => new DataGroup(g.Key, g.ToList())).ToList();
            }
        }

        // Shown as the phone shows it: each group's header (its key), then the group's items
        internal override IList ItemList => GroupDescriptors.Count == 0 ? base.ItemList
            : Groups.SelectMany(g => new object[] { new TextBlock { Text = g.Key?.ToString() } }.Concat(g.Items.Cast<object>())).ToList();

        public void BeginAsyncBalance()
        {
        }

        // Called when a group picker entry is tapped; returns the group to jump to, if the handler chose one
        internal object RaiseGroupPickerItemTap(object dataItem)
        {
            GroupPickerItemTapEventArgs e = new GroupPickerItemTapEventArgs(dataItem);
            GroupPickerItemTap?.Invoke(this, e);
            IsGroupPickerOpen = false;
            return e.DataItemToNavigate;
        }
    }
}

namespace Telerik.Windows.Data
{
    public abstract class DataDescriptor
    {
    }

    public abstract class GroupDescriptorBase : DataDescriptor
    {
        internal abstract object GetKey(object item);
    }

    public abstract class SortDescriptorBase : DataDescriptor
    {
        internal abstract object GetKey(object item);
    }

    public class GenericGroupDescriptor<TElement, TKey> : GroupDescriptorBase
    {
        public GenericGroupDescriptor(Func<TElement, TKey> keySelector)
        {
            KeySelector = keySelector;
        }

        public Func<TElement, TKey> KeySelector { get; set; }

        internal override object GetKey(object item)
        {
            return item is TElement element ? KeySelector(element) : null;
        }
    }

    public class GenericSortDescriptor<TElement, TKey> : SortDescriptorBase
    {
        public GenericSortDescriptor(Func<TElement, TKey> keySelector)
        {
            KeySelector = keySelector;
        }

        public Func<TElement, TKey> KeySelector { get; set; }

        internal override object GetKey(object item)
        {
            return item is TElement element ? KeySelector(element) : null;
        }
    }

    public class DataGroup
    {
        internal DataGroup(object key, IList<object> items)
        {
            Key = key;
            Items = items;
        }

        public object Key { get; }
        public IList<object> Items { get; }
    }
}

// Namespaces the app only imports
namespace Telerik.Windows.Controls.Data.PropertyGrid
{
    public static class PropertyGridPlaceholder
    {
    }
}

namespace Telerik.Windows.Controls.Primitives
{
    public static class ControlsPrimitivesPlaceholder
    {
    }
}

namespace Telerik.Windows.Controls.Slider
{
    public static class SliderPlaceholder
    {
    }
}

namespace Telerik.Windows.Controls.TileView
{
    public static class TileViewPlaceholder
    {
    }
}

namespace Telerik.Windows.Controls.ListBox
{
    public static class ListBoxPlaceholder
    {
    }
}

namespace Telerik.Windows.Controls.InteractionBehaviors
{
    public static class InteractionBehaviorsPlaceholder
    {
    }
}

namespace Telerik.Windows.Input
{
    public static class InputPlaceholder
    {
    }
}

namespace Telerik.Windows.Primitives
{
    public static class WindowsPrimitivesPlaceholder
    {
    }
}

namespace Telerik.Windows.Shapes
{
    public static class ShapesPlaceholder
    {
    }
}
