// Stand-in for the phone around the app: launch and lifecycle, the UI thread's queue, navigation,
// touch and keys, message boxes, and the screen as text. Used by stubs/PhoneHost and by the tests.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Navigation;
using System.Windows.Threading;
using System.Xml.Linq;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Telerik.Windows.Controls;
using InputGesture = System.Windows.Input.GestureEventArgs;
using ToolkitGesture = Microsoft.Phone.Controls.GestureEventArgs;

namespace StandIn
{
    /// <summary>
    /// Drives the app the way a phone would, for a test: Launch reads the manifest's default page,
    /// creates the Application, starts its lifetime services, raises Launching and queues the first
    /// navigation. Every user action (tap, hold, flick, typing, keys, back, app bar) goes through
    /// Input, which runs the work under Guard so that exceptions reach
    /// Application.UnhandledException, then calls Pump so the call returns only once the UI queue
    /// and due timers are drained. Navigate is run from the frame's queue once Register has stored
    /// the frame; it raises the leaving and arriving page events, keeps the back journal and fires
    /// Loaded down the new tree. Find and Item locate elements for the actions, Screen renders what
    /// is visible as text, and Reset clears all static state so the next test starts with a new
    /// phone.
    /// </summary>
    public static class Phone
    {
        private static readonly Queue<MessageBoxResult> m_Answers = new Queue<MessageBoxResult>();
        private static Assembly m_App;
        private static PhoneApplicationFrame m_Frame;

        // set by the host program: shows the message box (given as text) and answers it
        public static Func<string, MessageBoxResult> AnswerMessageBox { get; set; }
        // exceptions the app left unhandled; with RethrowUnhandled they are also thrown to the caller
        public static List<Exception> Unhandled { get; } = new List<Exception>();
        public static bool RethrowUnhandled { get; set; } = true;
        // every message box shown, as text, and the one waiting for an answer
        public static List<string> MessageBoxes { get; } = new List<string>();
        public static string PendingMessageBox { get; private set; }
        public static bool IsRunning { get; private set; }
        public static PhoneApplicationPage CurrentPage => m_Frame?.Content as PhoneApplicationPage;
        public static Uri PageUri => m_Frame?.NavigationService.CurrentSource;
        private static Dispatcher UI => Deployment.Current.Dispatcher;
        private static IEnumerable<IApplicationService> Services => Application.Current.ApplicationLifetimeObjects.OfType<IApplicationService>();

        public static void Launch(Assembly app)
        {
            m_App = app;
            UI.UiThread = Thread.CurrentThread;
            // an installed app's store has the folder for its tiles' images, as on the phone
            using (System.IO.IsolatedStorage.IsolatedStorageFile store = System.IO.IsolatedStorage.IsolatedStorageFile.GetUserStoreForApplication())
            {
                store.CreateDirectory("Shared/ShellContent");
            }
            SynchronizationContext.SetSynchronizationContext(new UiContext());
            XElement task = XDocument.Load(app.GetManifestResourceStream("WMAppManifest.xml")).Descendants().First(e => e.Name.LocalName == "DefaultTask");
            try
            {
                Activator.CreateInstance(app.GetTypes().First(t => typeof(Application).IsAssignableFrom(t)));
            }
            catch (TargetInvocationException ex)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            }
            IsRunning = true;
            Input(() =>
            {
                foreach (IApplicationService service in Services)
                {
                    service.StartService(new ApplicationServiceContext());
                }
                PhoneApplicationService.Current?.RaiseLaunching();
                m_Frame.QueueNavigation(new Uri("/" + (string)task.Attribute("NavigationPage"), UriKind.Relative), NavigationMode.New);
            });
        }

        public static void Deactivate() => Input(() =>
        {
            LeavePage();
            PhoneApplicationService.Current?.RaiseDeactivated();
        });

        // preserved: the app was kept in memory; else it was tombstoned (its instance is new)
        public static void Activate(bool preserved = true) => Input(() =>
        {
            PhoneApplicationService.Current?.RaiseActivated(preserved);
            CurrentPage?.RaiseNavigatedTo(new NavigationEventArgs(CurrentPage, PageUri, NavigationMode.Back));
        });

        public static void Close()
        {
            if (IsRunning)
            {
                IsRunning = false;
                Input(() =>
                {
                    LeavePage();
                    PhoneApplicationService.Current?.RaiseClosing();
                    foreach (IApplicationService service in Services)
                    {
                        service.StopService();
                    }
                    Application.Current.RaiseExit();
                });
            }
        }

        // the app is left for another (deactivation or closing)
        private static void LeavePage()
        {
            Uri external = new Uri("app://external/");
            CurrentPage?.RaiseNavigatingFrom(new NavigatingCancelEventArgs(external, NavigationMode.New));
            CurrentPage?.RaiseNavigatedFrom(new NavigationEventArgs(null, external, NavigationMode.New));
        }

        // Queues a message box's answer, for a test.
        public static void Answer(MessageBoxResult result) => m_Answers.Enqueue(result);

        internal static MessageBoxResult AskMessageBox(string text, string caption, MessageBoxButton button)
        {
            string box = (string.IsNullOrEmpty(caption) ? "" : caption + ": ") + OneLine(text) + (button == MessageBoxButton.OKCancel ? "  [ok] [cancel]" : "  [ok]");
            MessageBoxes.Add(box);
            if (m_Answers.Count > 0)
            {
                return m_Answers.Dequeue();
            }
            PendingMessageBox = box;
            try
            {
                return (AnswerMessageBox ?? throw new InvalidOperationException("Message box with no answer queued: " + box))(box);
            }
            finally
            {
                PendingMessageBox = null;
            }
        }

        // Runs queued work and due timer ticks until there is none (each timer ticks at most once).
        public static void Pump()
        {
            HashSet<DispatcherTimer> ticked = new HashSet<DispatcherTimer>();
            // Pump gives up with a TimeoutException after a minute of continuous work, and a timer
            // that comes due again is left for the next call; the phone's dispatcher never stops
            // like this.
            for (DateTime limit = DateTime.UtcNow.AddSeconds(60); DateTime.UtcNow < limit;)
            {
                Action work = UI.Take();
                DispatcherTimer due = null;
                lock (DispatcherTimer.Running)
                {
                    due = work == null ? DispatcherTimer.Running.FirstOrDefault(t => t.DueAt <= DateTime.UtcNow && ticked.Add(t)) : null;
                }
                if (work == null && due == null)
                {
                    return;
                }
                Guard(work ?? due.RaiseTick);
            }
            throw new TimeoutException("The UI thread did not become idle within a minute.");
        }

        // Pumps for the given time, so that work posted from other threads (network callbacks) runs.
        public static void Wait(double seconds) => WaitFor(() => false, seconds);

        // Pumps until the condition holds (true) or the time is up (false).
        public static bool WaitFor(Func<bool> condition, double seconds = 10)
        {
            for (DateTime end = DateTime.UtcNow.AddSeconds(seconds); ;)
            {
                Pump();
                TimeSpan left = end - DateTime.UtcNow;
                if (condition() || left <= TimeSpan.Zero)
                {
                    return condition();
                }
                UI.Posted.WaitOne(left < TimeSpan.FromMilliseconds(20) ? left : TimeSpan.FromMilliseconds(20));
            }
        }

        // Runs app code as the phone would: an exception goes to Application.UnhandledException.
        private static void Guard(Action work)
        {
            try
            {
                work();
            }
            catch (Exception ex)
            {
                while (ex is TargetInvocationException && ex.InnerException != null)
                {
                    ex = ex.InnerException;
                }
                if (Application.Current == null || !Application.Current.RaiseUnhandledException(ex))
                {
                    Unhandled.Add(ex);
                    if (RethrowUnhandled)
                    {
                        ExceptionDispatchInfo.Capture(ex).Throw();
                    }
                }
            }
        }

        private static void Input(Action work)
        {
            Guard(work);
            Pump();
        }

        // WebClient and async code post their callbacks here, as on the phone's UI thread
        private sealed class UiContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => UI.BeginInvoke(() => d(state));

            public override SynchronizationContext CreateCopy() => this;
        }

        internal static void Register(PhoneApplicationFrame frame) => m_Frame = frame;

        // One navigation, run from the queue: leave the old page, show the new one (or the one gone back to).
        internal static void Navigate(PhoneApplicationFrame frame, Uri uri, NavigationMode mode)
        {
            NavigationService nav = frame.NavigationService;
            Page old = frame.Content as Page;
            JournalEntry back = mode == NavigationMode.Back ? nav.Entries.FirstOrDefault() : null;
            if (mode == NavigationMode.Back && back == null)
            {
                return;
            }
            NavigatingCancelEventArgs leaving = new NavigatingCancelEventArgs(uri = back?.Source ?? uri, mode);
            old?.RaiseNavigatingFrom(leaving);
            if (leaving.Cancel)
            {
                return;
            }
            Page page = back?.Page;
            if (back != null)
            {
                nav.Entries.RemoveAt(0);
            }
            else
            {
                try
                {
                    page = CreatePage(uri);
                }
                catch (Exception ex)
                {
                    NavigationFailedEventArgs failed = new NavigationFailedEventArgs(uri, (ex as TargetInvocationException)?.InnerException ?? ex);
                    Fire(frame, "NavigationFailed", frame, failed);
                    if (!failed.Handled)
                    {
                        ExceptionDispatchInfo.Capture(failed.Exception).Throw();
                    }
                    return;
                }
                page.NavigationContext = new NavigationContext(Query(uri.OriginalString));
            }
            NavigationEventArgs args = new NavigationEventArgs(page, uri, mode);
            old?.RaiseNavigatedFrom(args);
            if (old != null && mode == NavigationMode.New)
            {
                nav.Entries.Insert(0, new JournalEntry(nav.CurrentSource, old));
            }
            nav.CurrentSource = uri;
            page.NavigationService = nav;
            frame.Content = page;
            Fire(frame, "Navigated", frame, args);
            page.RaiseNavigatedTo(args);
            foreach (DependencyObject element in Tree.Descendants(page).ToList())
            {
                Fire(element, "Loaded", element, new RoutedEventArgs { OriginalSource = element });
                // a new pivot selects its first item when loaded
                if (back == null && element is Pivot pivot && pivot.SelectedItem != null)
                {
                    Fire(pivot, "SelectionChanged", pivot, new SelectionChangedEventArgs(new object[0], new[] { pivot.SelectedItem }));
                }
            }
        }

        // The page whose XAML (an embedded resource named by its path, any case) is at the uri's path.
        private static Page CreatePage(Uri uri)
        {
            Assembly app = m_App ?? Application.Current.GetType().Assembly;
            string path = uri.OriginalString.Split('?')[0];
            path = path.Substring(path.IndexOf(";component/", StringComparison.OrdinalIgnoreCase) + 1 is int at && at > 0 ? at + 10 : 0).TrimStart('/');
            string resource = app.GetManifestResourceNames().FirstOrDefault(n => string.Equals(n, path, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException("No XAML file at " + uri.OriginalString + ".");
            XName type = XName.Get("Class", "http://schemas.microsoft.com/winfx/2006/xaml");
            return (Page)Activator.CreateInstance(app.GetType((string)XDocument.Load(app.GetManifestResourceStream(resource)).Root.Attribute(type), true));
        }

        // the uri's query, decoded
        private static Dictionary<string, string> Query(string uri)
        {
            Dictionary<string, string> query = new Dictionary<string, string>();
            foreach (string pair in uri.Substring(uri.IndexOf('?') + 1 is int at && at > 0 ? at : uri.Length).Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = pair.Split('=', 2);
                query[Uri.UnescapeDataString(parts[0])] = parts.Length > 1 ? Uri.UnescapeDataString(parts[1]) : "";
            }
            return query;
        }

        public static void Tap(string name) => TapOn(Find(name));

        // the finger lands on the item's content, inside its container, so both see the tap
        public static void Tap(string name, int index) => TapOn(Item(name, index) is ContentControl item && item.Content is UIElement content ? content : Item(name, index));

        public static void Tap(string name, int index, string child) => TapOn(Tree.Descendants(Item(name, index)).OfType<FrameworkElement>()
            .FirstOrDefault(e => e.Name == child) ?? throw new ArgumentException("Item " + index + " of " + name + " has no element " + child + "."));

        // a finger's double tap: a tap, then DoubleTap
        public static void DoubleTap(string name)
        {
            UIElement target = Find(name);
            TapOn(target);
            Input(() =>
            {
                target.RaiseDoubleTap(new InputGesture());
                GestureListener.RaiseDoubleTap(target, new ToolkitGesture());
            });
        }

        public static void Hold(string name, int index = -1) => HoldOn(index < 0 ? Find(name) : Item(name, index));

        // direction: left, right, up or down; a sideways flick not handled turns a pivot
        public static void Flick(string name, string direction)
        {
            UIElement target = Find(name);
            int sign = Same(direction, "left") || Same(direction, "up") ? -1 : 1;
            bool sideways = Same(direction, "left") || Same(direction, "right");
            // The velocity is always 2000 in the flick's direction, whatever the gesture; on the
            // phone the toolkit reports the finger's measured velocity.
            FlickGestureEventArgs e = new FlickGestureEventArgs
            {
                Direction = sideways ? Orientation.Horizontal : Orientation.Vertical,
                HorizontalVelocity = sideways ? sign * 2000 : 0,
                VerticalVelocity = sideways ? 0 : sign * 2000
            };
            Pivot pivot = Ancestors(target).Concat(Tree.Descendants(target)).OfType<Pivot>().FirstOrDefault();
            Input(() =>
            {
                if (!GestureListener.RaiseFlick(target, e) && sideways && pivot?.Items.Count > 0)
                {
                    pivot.SelectedIndex = (pivot.SelectedIndex - sign + pivot.Items.Count) % pivot.Items.Count;
                }
            });
        }

        // Holds the element (or item) to open its context menu, then clicks the menu item with that header.
        public static void Menu(string name, int index, string header)
        {
            Hold(name, index);
            ContextMenu menu = ContextMenu.OpenMenus.LastOrDefault() ?? throw new InvalidOperationException("No context menu opened on " + name + ".");
            MenuItem item = menu.Items.OfType<MenuItem>().FirstOrDefault(m => Same(Text(m.Header), header)) ?? throw new ArgumentException("No menu item " + header + ".");
            Input(() =>
            {
                menu.IsOpen = false;
                Fire(item, "Click", item, new RoutedEventArgs { OriginalSource = item });
            });
        }

        // Clicks the application bar button or menu item with that text.
        public static void AppBar(string text)
        {
            IApplicationBar bar = CurrentPage?.ApplicationBar;
            IApplicationBarMenuItem item = bar?.IsVisible != true ? null
                : bar.Buttons.Cast<IApplicationBarMenuItem>().Concat(bar.MenuItems.Cast<IApplicationBarMenuItem>()).FirstOrDefault(b => Same(b.Text, text));
            if (item?.IsEnabled != true)
            {
                throw new ArgumentException(item == null ? "No application bar item " + text + "." : text + " is disabled.");
            }
            Input(() => Fire(item, "Click", item, EventArgs.Empty));
        }

        // Types into a text or password box (replacing its text).
        public static void Type(string name, string text)
        {
            UIElement target = Find(name);
            CheckEnabled(target);
            Input(() =>
            {
                if (target is TextBox box)
                {
                    // The whole text is set in one step, so no key events are raised for each
                    // character and TextChanged fires at most once; typing on the phone raises
                    // them for every key.
                    box.Text = text;
                }
                else
                {
                    (target as PasswordBox ?? throw new ArgumentException(name + " is not a text box.")).Password = text;
                    Fire(target, "PasswordChanged", target, new RoutedEventArgs { OriginalSource = target });
                }
            });
        }

        public static void Key(string name, string key)
        {
            UIElement target = Find(name);
            // Only KeyUp is raised, with no KeyDown before it; on the phone a key press raises
            // KeyDown and then KeyUp, so a handler that listens only on KeyDown never runs here.
            Input(() => target.RaiseKeyUp(new KeyEventArgs(Enum.Parse<System.Windows.Input.Key>(key, true))));
        }

        public static void Select(string name, int index)
        {
            ItemsControl list = Find(name) as ItemsControl ?? throw new ArgumentException(name + " is not a list.");
            PropertyInfo selected = list.GetType().GetProperty("SelectedIndex");
            Input(() =>
            {
                if (selected == null)
                {
                    ((RadDataBoundListBox)list).SelectedItem = list.ItemList[index];
                }
                else
                {
                    selected.SetValue(list, index);
                }
            });
        }

        // Ticks (or unticks) the check box of item index of a Rad list whose check mode is on.
        public static void Check(string name, int index)
        {
            RadDataBoundListBox list = Find(name) as RadDataBoundListBox;
            if (list?.IsCheckModeEnabled != true)
            {
                throw new ArgumentException(name + " has no check boxes.");
            }
            CheckEnabled(Item(name, index));
            object item = list.ItemList[index];
            Input(() =>
            {
                if (!list.CheckedItems.Remove(item))
                {
                    list.CheckedItems.Add(item);
                }
            });
        }

        // The hardware back key: an open context menu closes, else the page may cancel, else back (or out of the app).
        public static void Back()
        {
            ContextMenu menu = ContextMenu.OpenMenus.LastOrDefault();
            CancelEventArgs e = new CancelEventArgs { Cancel = menu != null };
            Input(() =>
            {
                if (menu != null)
                {
                    menu.IsOpen = false;
                }
                else
                {
                    CurrentPage?.OnBackKeyPress(e);
                }
            });
            if (e.Cancel)
            {
                return;
            }
            if (m_Frame.NavigationService.CanGoBack)
            {
                Input(m_Frame.NavigationService.GoBack);
            }
            else
            {
                Close();
            }
        }

        // As a tile or a deep link: the frame navigates to the uri.
        public static void Open(string uri)
        {
            if (!IsRunning)
            {
                throw new InvalidOperationException("The app is closed.");
            }
            Input(() => m_Frame.QueueNavigation(new Uri(uri, UriKind.RelativeOrAbsolute), NavigationMode.New));
        }

        // landscape or portrait; the page turns only if it supports it
        public static void Rotate(string orientation)
        {
            bool landscape = Same(orientation, "landscape");
            PhoneApplicationPage page = CurrentPage;
            if (page != null && ((page.Orientation & PageOrientation.Landscape) != 0) != landscape
                && (page.SupportedOrientations & (landscape ? SupportedPageOrientation.Landscape : SupportedPageOrientation.Portrait)) != 0)
            {
                // The new orientation is always LandscapeLeft or PortraitUp; a phone turned the
                // other way reports LandscapeRight or PortraitDown.
                Input(() => page.OnOrientationChanged(new OrientationChangedEventArgs(landscape ? PageOrientation.LandscapeLeft : PageOrientation.PortraitUp)));
            }
        }

        // A finger down and up: mouse events, a button's Click / toggle / list selection, Tap, a Rad list's ItemTap.
        private static void TapOn(UIElement target)
        {
            CheckEnabled(target);
            Input(() =>
            {
                target.RaiseMouseLeftButtonDown(new MouseButtonEventArgs());
                target.RaiseMouseLeftButtonUp(new MouseButtonEventArgs());
                object clicked = Ancestors(target).FirstOrDefault(n => n is ButtonBase || n is ToggleSwitch);
                if (clicked is ToggleSwitch toggle)
                {
                    toggle.IsChecked = toggle.IsChecked != true;
                }
                if (clicked != null)
                {
                    Fire(clicked, "Click", clicked, new RoutedEventArgs { OriginalSource = target });
                }
                UIElement container = null;
                ItemsControl list = Ancestors(target).OfType<ItemsControl>()
                    .FirstOrDefault(c => !(c is Pivot) && (container = Ancestors(target).OfType<UIElement>().FirstOrDefault(c.ItemContainers.Contains)) != null);
                if (list is Selector selector)
                {
                    selector.SelectedIndex = list.ItemContainers.IndexOf(container);
                }
                else if (list is RadDataBoundListBox rad)
                {
                    rad.SelectedItem = rad.ItemList[list.ItemContainers.IndexOf(container)];
                }
                target.RaiseTap(new InputGesture());
                GestureListener.RaiseTap(target, new ToolkitGesture());
                (list as RadDataBoundListBox)?.RaiseItemTap(container as RadDataBoundListBoxItem);
            });
        }

        // A finger held: Hold, then the toolkit opens the context menu of the element, of one in it or around it.
        private static void HoldOn(UIElement target)
        {
            CheckEnabled(target);
            Input(() =>
            {
                target.RaiseMouseLeftButtonDown(new MouseButtonEventArgs());
                target.RaiseHold(new InputGesture());
                GestureListener.RaiseHold(target, new ToolkitGesture());
                ContextMenu menu = Tree.Descendants(target).Concat(Ancestors(target)).Select(ContextMenuService.GetContextMenu).FirstOrDefault(m => m != null);
                if (menu != null && ContextMenu.OpenMenus.Count == 0)
                {
                    menu.IsOpen = true;
                }
            });
        }

        // An element that enters the shown page's tree later (an items control's new container) is loaded then, as on the phone.
        internal static void Entered(UIElement element)
        {
            if (CurrentPage != null && Ancestors(element).Contains(CurrentPage))
            {
                foreach (DependencyObject node in Tree.Descendants(element).ToList())
                {
                    Fire(node, "Loaded", node, new RoutedEventArgs { OriginalSource = node });
                }
            }
        }

        // Raises the event (a field-like event of owner's class or a base) with the given sender and args.
        private static void Fire(object owner, string name, object sender, object args)
        {
            // Only the handlers stored in the event's backing field are invoked; the control's own
            // On… method that raises the event on the phone, and any override of it, does not run.
            for (System.Type type = owner.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                if (field != null && typeof(Delegate).IsAssignableFrom(field.FieldType))
                {
                    (field.GetValue(owner) as Delegate)?.DynamicInvoke(sender, args);
                    return;
                }
            }
        }

        private static IEnumerable<DependencyObject> Ancestors(DependencyObject node)
        {
            for (; node != null; node = (node as FrameworkElement)?.Parent)
            {
                yield return node;
            }
        }

        private static void CheckEnabled(UIElement target)
        {
            if (Ancestors(target).Any(n => !Shown(n) || !((UIElement)n).IsHitTestVisible || (n as Control)?.IsEnabled == false))
            {
                throw new InvalidOperationException(((target as FrameworkElement)?.Name ?? target.GetType().Name) + " is hidden or disabled.");
            }
        }

        private static bool Shown(DependencyObject node) => node is UIElement element && element.Visibility == Visibility.Visible && element.Opacity > 0
            && (node as Popup)?.IsOpen != false && (node as RadWindow)?.IsOpen != false && !OffScreen(element);

        // slid off the 480x800 screen by its translate transform (down past the bottom, or up by its own height)
        private static bool OffScreen(UIElement element) => element.RenderTransform is System.Windows.Media.TranslateTransform slide
            && (Math.Abs(slide.X) >= 800 || slide.Y >= 800 || slide.Y <= -((element as FrameworkElement)?.Height > 0 ? ((FrameworkElement)element).Height : 800));

        // The element of that name on the page (its name scope, then the whole tree and open menus).
        public static UIElement Find(string name)
        {
            PhoneApplicationPage page = CurrentPage ?? throw new InvalidOperationException("No page is shown.");
            object named = page.FindName(name);
            return named as UIElement
                // a named gesture listener stands for the element it listens on
                ?? (named is GestureListener ? Tree.Descendants(page).OfType<UIElement>().FirstOrDefault(e => e.GetValue(GestureService.GestureListenerProperty) == named) : null)
                ?? Tree.Descendants(page).Concat(ContextMenu.OpenMenus.SelectMany(Tree.Descendants)).OfType<FrameworkElement>().FirstOrDefault(e => e.Name == name)
                ?? throw new ArgumentException("No element " + name + " on " + PageUri + ".");
        }

        // The container of item index in the items control of that name.
        public static UIElement Item(string name, int index)
        {
            ItemsControl list = Find(name) as ItemsControl ?? throw new ArgumentException(name + " is not a list.");
            return index >= 0 && index < list.ItemContainers.Count ? list.ItemContainers[index]
                : throw new ArgumentException(name + " has no item " + index + " (" + list.ItemContainers.Count + " items).");
        }

        // The current page as text: what is visible, in tree order, then menus, app bar, message box and launcher.
        public static string Screen()
        {
            StringBuilder screen = new StringBuilder(IsRunning ? "" : "(the app is closed)\n");
            PhoneApplicationPage page = CurrentPage;
            if (page != null)
            {
                screen.AppendLine("page " + PageUri + ((page.Orientation & PageOrientation.Landscape) != 0 ? " (landscape)" : ""));
                Describe(page, 1, screen);
            }
            foreach (ContextMenu menu in ContextMenu.OpenMenus)
            {
                screen.AppendLine("context menu: " + string.Join(", ", menu.Items.OfType<MenuItem>().Select(m => Text(m.Header))));
            }
            IApplicationBar bar = page?.ApplicationBar;
            if (bar?.IsVisible == true)
            {
                screen.AppendLine("appbar: " + string.Join(" ", bar.Buttons.Cast<IApplicationBarMenuItem>().Select(b => "[" + b.Text + "]"))
                    + (bar.MenuItems.Count > 0 ? "  menu: " + string.Join(", ", bar.MenuItems.Cast<IApplicationBarMenuItem>().Select(b => b.Text)) : ""));
            }
            if (PendingMessageBox != null)
            {
                screen.AppendLine("message box: " + PendingMessageBox);
            }
            object task = Microsoft.Phone.Tasks.ShownTasks.All.LastOrDefault();
            if (task != null)
            {
                screen.AppendLine("launcher: " + task.GetType().Name + " " + string.Join(" ", task.GetType().GetProperties()
                    .Select(p => new { p.Name, Value = p.GetValue(task) }).Where(p => p.Value != null).Select(p => p.Name + "=" + OneLine(p.Value.ToString()))));
            }
            // the app's tiles pinned to Start (its own tile, the first, is not listed): uri | title | back content | back title
            foreach (ShellTile tile in ShellTile.ActiveTiles.Skip(1))
            {
                StandardTileData data = tile.Data as StandardTileData;
                screen.AppendLine("start tile: " + string.Join(" | ", new[] { tile.NavigationUri.OriginalString, tile.Data?.Title, data?.BackContent, data?.BackTitle }.Where(t => !string.IsNullOrEmpty(t))));
            }
            // the app's own tile, once the app has given it a picture: image | title
            if (ShellTile.ActiveTiles.First().Data is StandardTileData own)
            {
                screen.AppendLine("app tile: " + own.BackgroundImage?.OriginalString + " | " + own.Title);
            }
            return screen.ToString();
        }

        // an element's line (if any), then its children one step in; a list shows one line per item
        private static void Describe(DependencyObject node, int depth, StringBuilder screen)
        {
            string line = Shown(node) ? Line(node) : null;
            if (line != null)
            {
                screen.Append(' ', depth * 2).AppendLine(line);
            }
            if (!Shown(node) || node is ButtonBase || node is ToggleSwitch || node is TextBox || node is RadListPicker)
            {
                return;
            }
            depth += line == null ? 0 : 1;
            ItemsControl list = node is Pivot || node is Panorama ? null : node as ItemsControl;
            for (int i = 0; i < list?.ItemContainers.Count; i++)
            {
                if (Shown(list.ItemContainers[i]))
                {
                    string check = (list as RadDataBoundListBox)?.IsCheckModeEnabled != true ? "" : ((RadDataBoundListBox)list).CheckedItems.Contains(list.ItemList[i]) ? "[x] " : "[ ] ";
                    screen.Append(' ', depth * 2).AppendLine("#" + i + " " + check + string.Join(" | ", Texts(list.ItemContainers[i])));
                }
            }
            foreach (DependencyObject child in list == null ? Tree.Children(node) : Enumerable.Empty<DependencyObject>())
            {
                Describe(child, depth, screen);
            }
        }

        private static string Line(DependencyObject node)
        {
            string name = (node as FrameworkElement)?.Name;
            switch (node)
            {
                case TextBlock text:
                    return string.IsNullOrWhiteSpace(text.Text) ? null : OneLine(text.Text);
                case TextBox box:
                    return (name ?? "textbox") + ": " + box.Text;
                case PasswordBox password:
                    return (name ?? "password") + ": " + new string('*', password.Password.Length);
                case ButtonBase button:
                    string content = Text(button.Content) ?? string.Join(" ", Texts(button));
                    return "[" + (content.Length > 0 ? content : name) + "]";
                case ToggleSwitch toggle:
                    return (Text(toggle.Header) ?? name) + ": " + (toggle.IsChecked == true ? "on" : "off");
                case RadListPicker picker:
                    return (Text(picker.Header) ?? name) + ": " + picker.ItemList.Cast<object>().ElementAtOrDefault(picker.SelectedIndex);
                case PivotItem pivotItem:
                    return "== " + Text(pivotItem.Header) + " ==";
                case PanoramaItem panoramaItem:
                    return "== " + Text(panoramaItem.Header) + " ==";
                case Image image:
                    return name == null ? null : "(image " + name + ")";
                case Popup _:
                case RadWindow _:
                    return "(" + (name ?? "popup") + ")";
                case MediaElement media:
                    return media.Source == null ? null : "(media " + name + ": " + media.CurrentState + " " + media.Source + ")";
                case Microsoft.SilverlightMediaFramework.Core.SMFPlayer player:
                    return player.CurrentPlaylistItem == null ? null : "(player " + name + ": " + player.CurrentPlaylistItem.Title + " " + player.CurrentPlaylistItem.MediaSource + ")";
                case RadBusyIndicator busy:
                    return busy.IsRunning ? "(busy) " + Text(busy.Content) : null;
                default:
                    return null;
            }
        }

        // the visible texts in an element
        private static IEnumerable<string> Texts(DependencyObject root)
        {
            string own = Shown(root) ? (root as TextBlock)?.Text ?? (root as TextBox)?.Text ?? (root as HubTile)?.Title : null;
            return (string.IsNullOrWhiteSpace(own) ? new string[0] : new[] { OneLine(own) }).Concat(Shown(root) ? Tree.Children(root).SelectMany(Texts) : new string[0]);
        }

        private static string Text(object value) => value == null || value is UIElement ? null : value.ToString();

        private static string OneLine(string text) => text.Replace("\r", "").Replace("\n", " / ").Trim();

        private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        // Clears the stand-in's own state, for a test's new phone: frame, queue, timers, answers, player, tiles, transfers, launchers.
        public static void Reset()
        {
            UI.Clear();
            UI.UiThread = null;
            m_Frame = null;
            m_App = null;
            IsRunning = false;
            PendingMessageBox = null;
            Application.Current = null;
            SystemTray.IsVisible = true;
            Microsoft.Phone.Marketplace.LicenseInformation.m_IsTrial = true;
            foreach (IList list in new IList[] { MessageBoxes, Unhandled, ContextMenu.OpenMenus, Microsoft.Phone.Tasks.ShownTasks.All, DispatcherTimer.Running })
            {
                list.Clear();
            }
            m_Answers.Clear();
            PhoneApplicationService.Current = null;
            Microsoft.Phone.BackgroundAudio.BackgroundAudioPlayer.m_Instance = null;
            lock (Microsoft.Phone.BackgroundTransfer.BackgroundTransferService.m_Requests)
            {
                Microsoft.Phone.BackgroundTransfer.BackgroundTransferService.m_Requests.Clear();
            }
            Microsoft.Xna.Framework.Media.MediaLibrary.SavedPictures.Clear();
            LocalyticsSession.Events.Clear();
            com.mtiks.winmobile.mtiks.Instance.Events.Clear();
            Control.Focused = null;
            ShellTile.m_Tiles.RemoveRange(1, ShellTile.m_Tiles.Count - 1);
            ShellTile.ActiveTiles.First().Update(null);
            // static events (the media player's) lose the handlers of earlier apps
            foreach (System.Type type in typeof(Phone).Assembly.GetTypes().Where(t => !t.ContainsGenericParameters))
            {
                foreach (EventInfo e in type.GetEvents(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    type.GetField(e.Name, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)?.SetValue(null, null);
                }
            }
        }
    }
}
