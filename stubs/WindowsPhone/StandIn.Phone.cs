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

namespace StandIn
{
    public static class Phone
    {
        private static readonly Queue<MessageBoxResult> m_Answers = new Queue<MessageBoxResult>();
        private static Assembly m_App;
        private static PhoneApplicationFrame m_Frame;
        private static PageOrientation m_Orientation = PageOrientation.PortraitUp;

        // set by the host program: shows the message box (given as text) and answers it
        public static Func<string, MessageBoxResult> AnswerMessageBox { get; set; }

        // exceptions the app left unhandled; with RethrowUnhandled they are also thrown to the caller
        public static List<Exception> Unhandled { get; } = new List<Exception>();
        public static bool RethrowUnhandled { get; set; } = true;

        // every message box shown, as text, and the one waiting for an answer
        public static List<string> MessageBoxes { get; } = new List<string>();
        public static string PendingMessageBox { get; private set; }

        public static bool IsRunning { get; private set; }
        public static PhoneApplicationFrame Frame => m_Frame;
        public static PhoneApplicationPage CurrentPage => m_Frame?.Content as PhoneApplicationPage;
        public static Uri PageUri => m_Frame?.NavigationService.CurrentSource;
        private static Dispatcher UI => Deployment.Current.Dispatcher;

        public static void Launch(Assembly app)
        {
            m_App = app;
            UI.UiThread = Thread.CurrentThread;
            SynchronizationContext.SetSynchronizationContext(new UiContext());
            string page;
            using (Stream manifest = app.GetManifestResourceStream("WMAppManifest.xml"))
            {
                page = XDocument.Load(manifest).Descendants().First(e => e.Name.LocalName == "DefaultTask").Attribute("NavigationPage").Value;
            }
            System.Type appType = app.GetTypes().First(t => typeof(Application).IsAssignableFrom(t) && !t.IsAbstract);
            try
            {
                Activator.CreateInstance(appType);
            }
            catch (TargetInvocationException ex)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            }
            if (m_Frame == null)
            {
                throw new InvalidOperationException("The app made no PhoneApplicationFrame.");
            }
            IsRunning = true;
            Input(() =>
            {
                foreach (IApplicationService service in Application.Current.ApplicationLifetimeObjects.OfType<IApplicationService>())
                {
                    service.StartService(new ApplicationServiceContext());
                }
                PhoneApplicationService.Current?.RaiseLaunching();
                m_Frame.QueueNavigation(new Uri("/" + page, UriKind.Relative), NavigationMode.New);
            });
        }

        public static void Deactivate()
        {
            Input(() =>
            {
                LeavePage();
                PhoneApplicationService.Current?.RaiseDeactivated();
            });
        }

        public static void Activate()
        {
            Input(() =>
            {
                PhoneApplicationService.Current?.RaiseActivated(true);
                CurrentPage?.RaiseNavigatedTo(new NavigationEventArgs(CurrentPage, PageUri, NavigationMode.Back));
            });
        }

        public static void Close()
        {
            if (!IsRunning)
            {
                return;
            }
            Input(() =>
            {
                LeavePage();
                PhoneApplicationService.Current?.RaiseClosing();
                foreach (IApplicationService service in Application.Current.ApplicationLifetimeObjects.OfType<IApplicationService>())
                {
                    service.StopService();
                }
                Application.Current.RaiseExit();
            });
            IsRunning = false;
            lock (DispatcherTimer.Running)
            {
                DispatcherTimer.Running.Clear();
            }
        }

        // the app is left for another (deactivation or closing)
        private static void LeavePage()
        {
            Page page = CurrentPage;
            if (page != null)
            {
                Uri external = new Uri("app://external/");
                page.RaiseNavigatingFrom(new NavigatingCancelEventArgs(external, NavigationMode.New));
                page.RaiseNavigatedFrom(new NavigationEventArgs(null, external, NavigationMode.New));
            }
        }

        // Queues a message box's answer, for a test.
        public static void Answer(MessageBoxResult result)
        {
            m_Answers.Enqueue(result);
        }

        internal static MessageBoxResult AskMessageBox(string text, string caption, MessageBoxButton button)
        {
            string box = (string.IsNullOrEmpty(caption) ? "" : caption + ": ") + OneLine(text)
                + (button == MessageBoxButton.OKCancel ? "  [ok] [cancel]" : "  [ok]");
            MessageBoxes.Add(box);
            if (m_Answers.Count > 0)
            {
                return m_Answers.Dequeue();
            }
            if (AnswerMessageBox == null)
            {
                throw new InvalidOperationException("Message box with no answer queued: " + box);
            }
            PendingMessageBox = box;
            try
            {
                return AnswerMessageBox(box);
            }
            finally
            {
                PendingMessageBox = null;
            }
        }

        // ---- the UI thread ----

        // Runs queued work and due timer ticks until there is none (each timer ticks at most once).
        public static void Pump()
        {
            HashSet<DispatcherTimer> ticked = new HashSet<DispatcherTimer>();
            DateTime limit = DateTime.UtcNow.AddSeconds(60);
            while (DateTime.UtcNow < limit)
            {
                Action work = UI.Take();
                if (work != null)
                {
                    Guard(work);
                    continue;
                }
                DispatcherTimer due;
                lock (DispatcherTimer.Running)
                {
                    due = DispatcherTimer.Running.FirstOrDefault(t => t.DueAt <= DateTime.UtcNow && !ticked.Contains(t));
                }
                if (due == null)
                {
                    return;
                }
                ticked.Add(due);
                Guard(due.RaiseTick);
            }
            throw new TimeoutException("The UI thread did not become idle within a minute.");
        }

        // Pumps for the given time, so that work posted from other threads (network callbacks) runs.
        public static void Wait(double seconds)
        {
            WaitFor(() => false, seconds);
        }

        // Pumps until the condition holds (true) or the time is up (false).
        public static bool WaitFor(Func<bool> condition, double seconds = 10)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (true)
            {
                Pump();
                if (condition())
                {
                    return true;
                }
                TimeSpan left = end - DateTime.UtcNow;
                if (left <= TimeSpan.Zero)
                {
                    return false;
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
                if (Application.Current != null && Application.Current.RaiseUnhandledException(ex))
                {
                    return;
                }
                Unhandled.Add(ex);
                if (RethrowUnhandled)
                {
                    ExceptionDispatchInfo.Capture(ex).Throw();
                }
            }
        }

        private static void Input(Action work)
        {
            Guard(work);
            Pump();
        }

        private sealed class UiContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state)
            {
                UI.BeginInvoke(() => d(state));
            }

            public override void Send(SendOrPostCallback d, object state)
            {
                if (UI.CheckAccess())
                {
                    d(state);
                    return;
                }
                using (ManualResetEventSlim done = new ManualResetEventSlim())
                {
                    UI.BeginInvoke(() =>
                    {
                        try
                        {
                            d(state);
                        }
                        finally
                        {
                            done.Set();
                        }
                    });
                    done.Wait();
                }
            }

            public override SynchronizationContext CreateCopy()
            {
                return this;
            }
        }

        // ---- navigation ----

        internal static void Register(PhoneApplicationFrame frame)
        {
            m_Frame = frame;
        }

        // One navigation, run from the queue: leave the old page, show the new one.
        internal static void Navigate(PhoneApplicationFrame frame, Uri uri, NavigationMode mode)
        {
            NavigationService nav = frame.NavigationService;
            Page old = frame.Content as Page;
            JournalEntry back = null;
            if (mode == NavigationMode.Back)
            {
                if (nav.Entries.Count == 0)
                {
                    return;
                }
                back = nav.Entries[0];
                uri = back.Source;
            }
            if (old != null)
            {
                NavigatingCancelEventArgs leaving = new NavigatingCancelEventArgs(uri, mode);
                old.RaiseNavigatingFrom(leaving);
                if (leaving.Cancel)
                {
                    return;
                }
            }
            Page page;
            if (back != null)
            {
                nav.Entries.RemoveAt(0);
                page = back.Page;
            }
            else
            {
                try
                {
                    page = CreatePage(uri);
                }
                catch (Exception ex)
                {
                    Exception error = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                    NavigationFailedEventArgs failed = new NavigationFailedEventArgs(uri, error);
                    Fire(frame, "NavigationFailed", frame, failed);
                    if (!failed.Handled)
                    {
                        ExceptionDispatchInfo.Capture(error).Throw();
                    }
                    return;
                }
                page.NavigationContext = new NavigationContext(Query(uri));
            }
            NavigationEventArgs args = new NavigationEventArgs(page, uri, mode);
            if (old != null)
            {
                old.RaiseNavigatedFrom(args);
                if (mode == NavigationMode.New)
                {
                    nav.Entries.Insert(0, new JournalEntry(nav.CurrentSource, old));
                }
            }
            nav.CurrentSource = uri;
            page.NavigationService = nav;
            frame.Content = page;
            Fire(frame, "Navigated", frame, args);
            page.RaiseNavigatedTo(args);
            PhoneApplicationPage phonePage = page as PhoneApplicationPage;
            if (phonePage != null && (m_Orientation & PageOrientation.Landscape) != 0 && (phonePage.Orientation & PageOrientation.Landscape) == 0
                && phonePage.SupportedOrientations != SupportedPageOrientation.Portrait)
            {
                phonePage.OnOrientationChanged(new OrientationChangedEventArgs(m_Orientation));
            }
            foreach (object element in Walk(page))
            {
                Fire(element, "Loaded", element, new RoutedEventArgs { OriginalSource = element });
            }
        }

        // The page whose XAML (an embedded resource named by its path, any case) is at the uri's path.
        private static Page CreatePage(Uri uri)
        {
            Assembly app = m_App ?? Application.Current.GetType().Assembly;
            string path = uri.OriginalString.Split('?')[0].TrimStart('/');
            int component = path.IndexOf(";component/", StringComparison.OrdinalIgnoreCase);
            if (component >= 0)
            {
                path = path.Substring(component + 11);
            }
            string resource = app.GetManifestResourceNames().FirstOrDefault(n => string.Equals(n, path, StringComparison.OrdinalIgnoreCase));
            if (resource == null)
            {
                throw new InvalidOperationException("No XAML file at " + uri.OriginalString + ".");
            }
            XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
            string name;
            using (Stream xaml = app.GetManifestResourceStream(resource))
            {
                name = (string)XDocument.Load(xaml).Root.Attribute(x + "Class");
            }
            return (Page)Activator.CreateInstance(app.GetType(name, true));
        }

        private static Dictionary<string, string> Query(Uri uri)
        {
            Dictionary<string, string> query = new Dictionary<string, string>();
            string text = uri.OriginalString;
            int mark = text.IndexOf('?');
            if (mark < 0)
            {
                return query;
            }
            foreach (string pair in text.Substring(mark + 1).Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = pair.IndexOf('=');
                string key = Uri.UnescapeDataString(eq < 0 ? pair : pair.Substring(0, eq));
                query[key] = eq < 0 ? "" : Uri.UnescapeDataString(pair.Substring(eq + 1));
            }
            return query;
        }

        // ---- input ----

        public static void Tap(string name)
        {
            TapOn(Find(name));
        }

        public static void Tap(string name, int index)
        {
            TapOn(Item(name, index));
        }

        public static void Tap(string name, int index, string child)
        {
            TapOn(Child(Item(name, index), child));
        }

        public static void DoubleTap(string name)
        {
            UIElement target = Find(name);
            TapOn(target);
            Input(() => Gesture(target, "DoubleTap", new System.Windows.Input.GestureEventArgs(), new Microsoft.Phone.Controls.GestureEventArgs()));
        }

        public static void Hold(string name, int index = -1)
        {
            HoldOn(index < 0 ? Find(name) : Item(name, index));
        }

        // direction: left, right, up or down
        public static void Flick(string name, string direction)
        {
            UIElement target = Find(name);
            Input(() =>
            {
                string d = direction.ToLowerInvariant();
                FlickGestureEventArgs e = new FlickGestureEventArgs
                {
                    Direction = d == "left" || d == "right" ? Orientation.Horizontal : Orientation.Vertical,
                    HorizontalVelocity = d == "left" ? -2000 : d == "right" ? 2000 : 0,
                    VerticalVelocity = d == "up" ? -2000 : d == "down" ? 2000 : 0
                };
                Gesture(target, "Flick", null, e);
                Pivot pivot = Up<Pivot>(target);
                if (!e.Handled && pivot != null && pivot.Items.Count > 0 && e.Direction == Orientation.Horizontal)
                {
                    pivot.SelectedIndex = (pivot.SelectedIndex + (d == "left" ? 1 : pivot.Items.Count - 1)) % pivot.Items.Count;
                }
            });
        }

        // Holds the element (or item) to open its context menu, then clicks the menu item with that header.
        public static void Menu(string name, int index, string header)
        {
            HoldOn(index < 0 ? Find(name) : Item(name, index));
            ContextMenu menu = ContextMenu.OpenMenus.LastOrDefault();
            if (menu == null)
            {
                throw new InvalidOperationException("No context menu opened on " + name + ".");
            }
            MenuItem item = menu.Items.OfType<MenuItem>().FirstOrDefault(m => string.Equals(Text(m.Header), header, StringComparison.OrdinalIgnoreCase));
            if (item == null)
            {
                throw new ArgumentException("The context menu has no item " + header + ".");
            }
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
            IApplicationBarMenuItem item = bar == null || !bar.IsVisible ? null : bar.Buttons.Cast<IApplicationBarMenuItem>().Concat(bar.MenuItems.Cast<IApplicationBarMenuItem>())
                .FirstOrDefault(b => string.Equals(b.Text, text, StringComparison.OrdinalIgnoreCase));
            if (item == null || !item.IsEnabled)
            {
                throw new ArgumentException(item == null ? "No application bar item " + text + "." : text + " is disabled.");
            }
            Input(() => Fire(item, "Click", item, EventArgs.Empty));
        }

        public static void Type(string name, string text)
        {
            UIElement target = Find(name);
            CheckEnabled(target, name);
            TextBox box = target as TextBox;
            PasswordBox password = target as PasswordBox;
            if (box == null && password == null)
            {
                throw new ArgumentException(name + " is not a text box.");
            }
            Input(() =>
            {
                if (box != null)
                {
                    box.Text = text;
                }
                else
                {
                    password.Password = text;
                    Fire(password, "PasswordChanged", password, new RoutedEventArgs { OriginalSource = password });
                }
            });
        }

        public static void Key(string name, string key)
        {
            UIElement target = Find(name);
            KeyEventArgs e = new KeyEventArgs((System.Windows.Input.Key)Enum.Parse(typeof(System.Windows.Input.Key), key, true)) { OriginalSource = target };
            Input(() => Bubble(target, "KeyUp", e, () => e.Handled));
        }

        public static void Select(string name, int index)
        {
            UIElement target = Find(name);
            Input(() =>
            {
                switch (target)
                {
                    case Selector selector:
                        selector.SelectedIndex = index;
                        break;
                    case Pivot pivot:
                        pivot.SelectedIndex = index;
                        break;
                    case RadListPicker picker:
                        picker.SelectedIndex = index;
                        break;
                    case RadDataBoundListBox list:
                        list.SelectedItem = list.ItemList[index];
                        break;
                    default:
                        throw new ArgumentException(name + " is not a list.");
                }
            });
        }

        // The hardware back key: an open context menu closes, else the page may cancel, else back (or out of the app).
        public static void Back()
        {
            ContextMenu menu = ContextMenu.OpenMenus.LastOrDefault();
            if (menu != null)
            {
                Input(() => menu.IsOpen = false);
                return;
            }
            PhoneApplicationPage page = CurrentPage;
            CancelEventArgs e = new CancelEventArgs();
            Input(() => page?.OnBackKeyPress(e));
            if (e.Cancel)
            {
                return;
            }
            if (m_Frame.NavigationService.CanGoBack)
            {
                Input(() => m_Frame.NavigationService.GoBack());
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

        // landscape, portrait or a PageOrientation name; the page turns only if it supports it
        public static void Rotate(string orientation)
        {
            string o = orientation.ToLowerInvariant();
            m_Orientation = o == "landscape" ? PageOrientation.LandscapeLeft : o == "portrait" ? PageOrientation.PortraitUp
                : (PageOrientation)Enum.Parse(typeof(PageOrientation), orientation, true);
            PhoneApplicationPage page = CurrentPage;
            bool landscape = (m_Orientation & PageOrientation.Landscape) != 0;
            if (page == null || page.Orientation == m_Orientation
                || (landscape ? page.SupportedOrientations == SupportedPageOrientation.Portrait : page.SupportedOrientations == SupportedPageOrientation.Landscape))
            {
                return;
            }
            Input(() => page.OnOrientationChanged(new OrientationChangedEventArgs(m_Orientation)));
        }

        // A finger down and up: mouse events, a button's Click / toggle / list selection, Tap, a Rad list's ItemTap.
        private static void TapOn(UIElement target)
        {
            CheckEnabled(target, (target as FrameworkElement)?.Name);
            Input(() =>
            {
                MouseButtonEventArgs down = new MouseButtonEventArgs { OriginalSource = target };
                Bubble(target, "MouseLeftButtonDown", down, () => down.Handled);
                MouseButtonEventArgs up = new MouseButtonEventArgs { OriginalSource = target };
                Bubble(target, "MouseLeftButtonUp", up, () => up.Handled);
                for (object node = target; node != null; node = (node as FrameworkElement)?.Parent)
                {
                    if (node is ButtonBase)
                    {
                        Fire(node, "Click", node, new RoutedEventArgs { OriginalSource = target });
                        break;
                    }
                    if (node is ToggleSwitch toggle)
                    {
                        toggle.IsChecked = toggle.IsChecked != true;
                        Fire(node, "Click", node, new RoutedEventArgs { OriginalSource = target });
                        break;
                    }
                }
                ItemsControl list;
                int index = ItemIndex(target, out list);
                if (list is Selector selector)
                {
                    selector.SelectedIndex = index;
                }
                else if (list is RadDataBoundListBox rad)
                {
                    rad.SelectedItem = rad.ItemList[index];
                }
                Gesture(target, "Tap", new System.Windows.Input.GestureEventArgs { OriginalSource = target }, new Microsoft.Phone.Controls.GestureEventArgs());
                if (list is RadDataBoundListBox radList)
                {
                    radList.RaiseItemTap(Containers(radList)[index] as RadDataBoundListBoxItem ?? new RadDataBoundListBoxItem { DataContext = radList.ItemList[index] });
                }
            });
        }

        // A finger held: Hold, then the toolkit opens the context menu of the element or of one around it.
        private static void HoldOn(UIElement target)
        {
            CheckEnabled(target, (target as FrameworkElement)?.Name);
            Input(() =>
            {
                MouseButtonEventArgs down = new MouseButtonEventArgs { OriginalSource = target };
                Bubble(target, "MouseLeftButtonDown", down, () => down.Handled);
                Gesture(target, "Hold", new System.Windows.Input.GestureEventArgs { OriginalSource = target }, new Microsoft.Phone.Controls.GestureEventArgs());
                ContextMenu menu = Walk(target).Concat(Ancestors(target)).OfType<DependencyObject>()
                    .Select(ContextMenuService.GetContextMenu).FirstOrDefault(m => m != null);
                if (menu != null && ContextMenu.OpenMenus.Count == 0)
                {
                    menu.IsOpen = true;
                }
            });
        }

        // raises a UIElement gesture event and the toolkit listener's, each bubbling until handled
        private static void Gesture(UIElement target, string name, System.Windows.Input.GestureEventArgs e, Microsoft.Phone.Controls.GestureEventArgs toolkit)
        {
            if (e != null)
            {
                Bubble(target, name, e, () => e.Handled);
            }
            foreach (DependencyObject node in Ancestors(target).OfType<DependencyObject>())
            {
                if (toolkit.Handled)
                {
                    break;
                }
                GestureListener listener = node.GetValue(GestureService.GestureListenerProperty) as GestureListener;
                if (listener != null)
                {
                    Fire(listener, name, node, toolkit);
                }
            }
        }

        private static void Bubble(UIElement target, string name, EventArgs e, Func<bool> handled)
        {
            foreach (object node in Ancestors(target))
            {
                if (handled())
                {
                    break;
                }
                Fire(node, name, node, e);
            }
        }

        // Raises the event (a field-like event of owner's class or a base) with the given sender and args.
        private static void Fire(object owner, string name, object sender, object args)
        {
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

        private static void CheckEnabled(UIElement target, string name)
        {
            foreach (object node in Ancestors(target))
            {
                UIElement element = node as UIElement;
                if (element != null && (element.Visibility != Visibility.Visible || !element.IsHitTestVisible || (element as Control)?.IsEnabled == false))
                {
                    throw new InvalidOperationException((name ?? target.GetType().Name) + " is hidden or disabled.");
                }
            }
        }

        // ---- finding elements ----

        // The element of that name on the page (its name scope, then the whole tree and open menus).
        public static UIElement Find(string name)
        {
            PhoneApplicationPage page = CurrentPage;
            if (page == null)
            {
                throw new InvalidOperationException("No page is shown.");
            }
            UIElement found = page.FindName(name) as UIElement
                ?? Walk(page).Concat(ContextMenu.OpenMenus.SelectMany(Walk)).OfType<FrameworkElement>().FirstOrDefault(e => e.Name == name);
            if (found == null)
            {
                throw new ArgumentException("No element " + name + " on " + PageUri + ".");
            }
            return found;
        }

        // The container of item index in the items control of that name.
        public static UIElement Item(string name, int index)
        {
            ItemsControl list = Find(name) as ItemsControl;
            if (list == null)
            {
                throw new ArgumentException(name + " is not a list.");
            }
            IList<UIElement> items = Containers(list);
            if (index < 0 || index >= items.Count)
            {
                throw new ArgumentException(name + " has no item " + index + " (" + items.Count + " items).");
            }
            return items[index];
        }

        private static UIElement Child(UIElement item, string name)
        {
            UIElement found = Walk(item).OfType<FrameworkElement>().FirstOrDefault(e => e.Name == name);
            if (found == null)
            {
                throw new ArgumentException("The item has no element " + name + ".");
            }
            return found;
        }

        // the item containers of a list, in order
        private static IList<UIElement> Containers(ItemsControl list)
        {
            return Children(list).OfType<UIElement>().ToList();
        }

        // the index of the list item holding the element, and the list (null when none)
        private static int ItemIndex(UIElement target, out ItemsControl list)
        {
            object below = null;
            foreach (object node in Ancestors(target))
            {
                list = node as ItemsControl;
                if (list != null && !(list is Pivot) && below != null)
                {
                    int index = Containers(list).IndexOf((UIElement)below);
                    if (index >= 0)
                    {
                        return index;
                    }
                }
                below = node;
            }
            list = null;
            return -1;
        }

        private static T Up<T>(object node) where T : class
        {
            return Ancestors(node).OfType<T>().FirstOrDefault();
        }

        private static IEnumerable<object> Ancestors(object node)
        {
            for (; node != null; node = (node as FrameworkElement)?.Parent)
            {
                yield return node;
            }
        }

        // the element and everything below it, in tree order
        private static IEnumerable<object> Walk(object root)
        {
            yield return root;
            foreach (object child in Children(root))
            {
                foreach (object node in Walk(child))
                {
                    yield return node;
                }
            }
        }

        private static MethodInfo m_TreeChildren;

        // The XAML run time's own enumeration when there, else the plain content properties.
        private static IEnumerable<object> Children(object node)
        {
            if (m_TreeChildren == null)
            {
                m_TreeChildren = typeof(Phone).Assembly.GetType("StandIn.Tree")?.GetMethod("Children", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                    ?? typeof(Phone).GetMethod(nameof(PlainChildren), BindingFlags.Static | BindingFlags.NonPublic);
            }
            DependencyObject d = node as DependencyObject;
            return d == null ? Enumerable.Empty<object>() : ((IEnumerable)m_TreeChildren.Invoke(null, new object[] { d })).Cast<object>();
        }

        private static IEnumerable<object> PlainChildren(DependencyObject node)
        {
            switch (node)
            {
                case Panel panel:
                    return panel.Children;
                case Border border:
                    return new object[] { border.Child };
                case Popup popup:
                    return new object[] { popup.Child };
                case UserControl user:
                    return new object[] { user.Content };
                case ContentControl content:
                    return new[] { content.Content }.OfType<UIElement>();
                case ItemsControl items:
                    return items.Items.OfType<UIElement>();
                default:
                    return Enumerable.Empty<object>();
            }
        }

        // ---- the screen ----

        // The current page as text: what is visible, in tree order, then menus, app bar, message box and launcher.
        public static string Screen()
        {
            StringBuilder screen = new StringBuilder();
            if (!IsRunning)
            {
                screen.AppendLine("(the app is closed)");
            }
            PhoneApplicationPage page = CurrentPage;
            if (page != null)
            {
                screen.AppendLine("page " + PageUri + (page.Orientation != PageOrientation.PortraitUp ? " (" + page.Orientation + ")" : ""));
                Describe(page, 1, screen);
            }
            foreach (ContextMenu menu in ContextMenu.OpenMenus)
            {
                screen.AppendLine("context menu: " + string.Join(", ", menu.Items.OfType<MenuItem>().Select(m => Text(m.Header))));
            }
            IApplicationBar bar = page?.ApplicationBar;
            if (bar != null && bar.IsVisible)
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
                    .Select(p => new { p.Name, Value = p.GetValue(task) }).Where(p => p.Value != null).Select(p => p.Name + "=" + p.Value)));
            }
            return screen.ToString();
        }

        private static void Describe(object node, int depth, StringBuilder screen)
        {
            UIElement element = node as UIElement;
            if (element == null || element.Visibility != Visibility.Visible || element.Opacity == 0
                || (node as Popup)?.IsOpen == false || (node as RadWindow)?.IsOpen == false)
            {
                return;
            }
            string line = Line(node);
            if (line != null)
            {
                screen.Append(' ', depth * 2).AppendLine(line);
            }
            if (node is ButtonBase || node is ToggleSwitch || node is TextBox || node is RadListPicker || node is HubTile)
            {
                return;
            }
            int inner = line == null ? depth : depth + 1;
            if (node is ItemsControl list && !(node is Pivot) && !(node is Panorama))
            {
                int index = 0;
                foreach (UIElement item in Containers(list))
                {
                    if (item.Visibility == Visibility.Visible)
                    {
                        screen.Append(' ', inner * 2).AppendLine("#" + index + " " + string.Join(" | ", Texts(item)));
                    }
                    index++;
                }
                return;
            }
            foreach (object child in Children(node))
            {
                Describe(child, inner, screen);
            }
        }

        private static string Line(object node)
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
                    return "[" + (string.IsNullOrEmpty(content) ? name : content) + "]";
                case ToggleSwitch toggle:
                    return (Text(toggle.Header) ?? name) + ": " + (toggle.IsChecked == true ? "on" : "off");
                case RadListPicker picker:
                    int i = picker.SelectedIndex;
                    return (Text(picker.Header) ?? name) + ": " + (i >= 0 && i < picker.ItemList.Count ? Text(picker.ItemList[i]) : "");
                case HubTile tile:
                    return "tile " + tile.Title + (string.IsNullOrEmpty(tile.Message) ? "" : ": " + tile.Message);
                case RangeBase range when node is Slider:
                    return (name ?? "slider") + ": " + range.Value;
                case PivotItem pivotItem:
                    return "== " + Text(pivotItem.Header) + " ==";
                case PanoramaItem panoramaItem:
                    return "== " + Text(panoramaItem.Header) + " ==";
                case Popup _:
                case RadWindow _:
                    return "(" + (name ?? "popup") + ")";
                case RadBusyIndicator busy:
                    return busy.IsRunning ? "(busy) " + Text(busy.Content) : null;
                default:
                    return null;
            }
        }

        // the visible texts inside an element
        private static IEnumerable<string> Texts(object root)
        {
            UIElement element = root as UIElement;
            if (element != null && (element.Visibility != Visibility.Visible || element.Opacity == 0))
            {
                yield break;
            }
            string own = root is TextBlock text ? text.Text : root is TextBox box ? box.Text : null;
            if (!string.IsNullOrWhiteSpace(own))
            {
                yield return OneLine(own);
            }
            foreach (string inner in Children(root).SelectMany(Texts))
            {
                yield return inner;
            }
        }

        private static string Text(object value)
        {
            return value == null || value is UIElement ? null : value.ToString();
        }

        private static string OneLine(string text)
        {
            return text.Replace("\r", "").Replace("\n", " / ").Trim();
        }

        // ---- a new phone, for tests ----

        // Clears the stand-in's own state: frame, queue, timers, answers, player, tiles, transfers, launchers.
        public static void Reset()
        {
            UI.Clear();
            UI.UiThread = null;
            lock (DispatcherTimer.Running)
            {
                DispatcherTimer.Running.Clear();
            }
            m_Frame = null;
            m_App = null;
            IsRunning = false;
            m_Orientation = PageOrientation.PortraitUp;
            m_Answers.Clear();
            MessageBoxes.Clear();
            Unhandled.Clear();
            PendingMessageBox = null;
            ContextMenu.OpenMenus.Clear();
            Microsoft.Phone.Tasks.ShownTasks.All.Clear();
            Microsoft.Phone.Marketplace.LicenseInformation.m_IsTrial = true;
            Application.Current = null;
            SystemTray.IsVisible = true;
            ResetStatic(typeof(PhoneApplicationService), "<Current>k__BackingField");
            ResetStatic(typeof(Microsoft.Phone.BackgroundAudio.BackgroundAudioPlayer), "m_Instance");
            ResetStatic(typeof(Microsoft.Phone.BackgroundTransfer.BackgroundTransferService), "m_Requests");
            ResetStatic(typeof(Microsoft.Xna.Framework.Media.MediaLibrary), "SavedPictures");
            ResetStatic(typeof(LocalyticsSession), "<Events>k__BackingField");
            IList tiles = (IList)typeof(ShellTile).GetField("m_Tiles", BindingFlags.Static | BindingFlags.NonPublic)?.GetValue(null);
            while (tiles != null && tiles.Count > 1)
            {
                tiles.RemoveAt(1);
            }
            // static events (the media player's) lose the handlers of earlier apps
            foreach (System.Type type in typeof(Phone).Assembly.GetTypes().Where(t => !t.ContainsGenericParameters))
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (typeof(Delegate).IsAssignableFrom(field.FieldType) && type.GetEvent(field.Name, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic) != null)
                    {
                        field.SetValue(null, null);
                    }
                }
            }
        }

        // a static list is emptied, another static field set back to null
        private static void ResetStatic(System.Type type, string name)
        {
            FieldInfo field = type.GetField(name, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            if (field?.GetValue(null) is IList list && field.IsInitOnly)
            {
                list.Clear();
            }
            else if (field != null && !field.IsInitOnly)
            {
                field.SetValue(null, null);
            }
        }
    }
}
