// Stand-in for the phone's XAML run time: Application.LoadComponent builds a component's tree from its
// embedded XAML (elements, attributes, events, names, resources, templates, bindings). Also the dark theme's
// resources, the item containers of items controls, routed-event bubbling and the tree walk the host uses.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Xml.Linq;

namespace StandIn
{
    internal static class Xaml
    {
        private const string XamlNs = "http://schemas.microsoft.com/winfx/2006/xaml";
        private const string Presentation = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";
        private const BindingFlags NoWrap = BindingFlags.DoNotWrapExceptions;
        private static readonly string[] DefaultNamespaces = { "System.Windows", "System.Windows.Controls", "System.Windows.Controls.Primitives",
            "System.Windows.Media", "System.Windows.Media.Animation", "System.Windows.Media.Imaging", "System.Windows.Shapes", "System.Windows.Documents" };
        private static readonly string[] ContentProperties = { "Children", "Items", "Content", "Child", "Text", "Inlines", "KeyFrames", "Buttons" };
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
        private static readonly Dictionary<string, XElement> s_Documents = new Dictionary<string, XElement>();
        private static readonly Dictionary<string, Type> s_Types = new Dictionary<string, Type>();
        private static readonly Dictionary<(Type, string), MemberInfo> s_Members = new Dictionary<(Type, string), MemberInfo>();
        private static readonly ConditionalWeakTable<FrameworkTemplate, Context> s_Templates = new ConditionalWeakTable<FrameworkTemplate, Context>();
        private static readonly ConditionalWeakTable<object, List<BindingExpression>> s_Bindings = new ConditionalWeakTable<object, List<BindingExpression>>();

        // a value that could not be made: the member is left unset
        internal static readonly object Unset = new object();

        // what the loader skipped (unknown elements, members, resources, values), for diagnosis
        internal static readonly List<string> Warnings = new List<string>();

        // where XAML is built: the component whose methods handle events, the name scope, the objects around
        private sealed class Context
        {
            internal object Root;
            internal FrameworkElement Scope;
            internal bool IsTemplate;
            internal List<object> Ancestors = new List<object>();
            internal XElement Element;
            internal string Source;
        }

        internal static void Warn(string message)
        {
            lock (Warnings)
            {
                Warnings.Add(message);
            }
        }

        // uri: "/Assembly;component/Path/Page.xaml"; the resource is named by the path (any case)
        internal static void LoadComponent(object component, Uri uri)
        {
            string text = uri.OriginalString.TrimStart('/');
            int marker = text.IndexOf(";component/", StringComparison.OrdinalIgnoreCase);
            string assemblyName = marker < 0 ? null : text.Substring(0, marker);
            string path = marker < 0 ? text : text.Substring(marker + 11);
            Assembly assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => string.Equals(a.GetName().Name, assemblyName, StringComparison.OrdinalIgnoreCase))
                ?? component.GetType().Assembly;
            XElement root;
            lock (s_Documents)
            {
                string key = assembly.FullName + "|" + path.ToLowerInvariant();
                if (!s_Documents.TryGetValue(key, out root))
                {
                    string name = assembly.GetManifestResourceNames().FirstOrDefault(n => string.Equals(n.Replace('\\', '/'), path, StringComparison.OrdinalIgnoreCase));
                    if (name == null)
                    {
                        throw new InvalidOperationException("No XAML resource " + path + " in " + assembly.GetName().Name + ".");
                    }
                    using (System.IO.Stream stream = assembly.GetManifestResourceStream(name))
                    {
                        root = XDocument.Load(stream, LoadOptions.SetLineInfo).Root;
                    }
                    s_Documents[key] = root;
                }
            }
            Fill(component, root, new Context { Root = component, Scope = component as FrameworkElement, Source = path });
        }

        // a fresh tree from the template's XAML, its events bound to the component whose XAML held the template
        internal static DependencyObject LoadContent(FrameworkTemplate template)
        {
            Context saved;
            XElement element = s_Templates.TryGetValue(template, out saved) ? saved.Element.Elements().FirstOrDefault(c => !c.Name.LocalName.Contains('.')) : null;
            if (element == null)
            {
                return null;
            }
            Context context = new Context { Root = saved.Root, IsTemplate = true, Ancestors = new List<object>(saved.Ancestors), Source = saved.Source };
            return Create(element, context) as DependencyObject;
        }

        private static object Create(XElement e, Context ctx)
        {
            Type type = ResolveType(e.Name);
            if (type == null)
            {
                Warn(ctx.Source + ": unknown element " + e.Name);
                return Unset;
            }
            if (typeof(FrameworkTemplate).IsAssignableFrom(type))
            {
                FrameworkTemplate template = (FrameworkTemplate)New(type);
                s_Templates.AddOrUpdate(template, new Context { Root = ctx.Root, Ancestors = new List<object>(ctx.Ancestors), Element = e, Source = ctx.Source });
                return template;
            }
            if (type.IsValueType || type == typeof(string))
            {
                return FromString(Normalize(e.Value), type, e);
            }
            object obj = New(type);
            Fill(obj, e, ctx);
            return obj;
        }

        private static object New(Type type)
        {
            return Activator.CreateInstance(type, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | NoWrap, null, null, null);
        }

        // puts the element's name, attributes, property elements and content onto obj
        private static void Fill(object obj, XElement e, Context ctx)
        {
            if (ctx.IsTemplate && ctx.Scope == null)
            {
                ctx.Scope = obj as FrameworkElement;
            }
            string name = (string)e.Attribute(XName.Get("Name", XamlNs)) ?? (string)e.Attribute("Name");
            if (name != null)
            {
                if (obj is FrameworkElement element)
                {
                    element.Name = name;
                }
                // not DependencyObjects (application bar buttons) stay out of the name scope, as on the phone
                if (obj is DependencyObject)
                {
                    ctx.Scope?.RegisterName(name, obj);
                }
            }
            if (obj is Storyboard storyboard)
            {
                storyboard.NameScope = ctx.Scope;
            }
            ctx.Ancestors.Add(obj);
            try
            {
                foreach (XAttribute a in e.Attributes())
                {
                    SetAttribute(obj, a, ctx);
                }
                string text = null;
                foreach (XNode node in e.Nodes())
                {
                    XElement child = node as XElement;
                    if (child == null)
                    {
                        text += (node as XText)?.Value;
                    }
                    else if (child.Name.LocalName.Contains('.'))
                    {
                        SetPropertyElement(obj, child, ctx);
                    }
                    else
                    {
                        AddContent(obj, child, Create(child, ctx));
                    }
                }
                if (!string.IsNullOrWhiteSpace(text))
                {
                    AddContent(obj, e, Normalize(text));
                }
            }
            finally
            {
                ctx.Ancestors.RemoveAt(ctx.Ancestors.Count - 1);
            }
        }

        private static string Normalize(string text)
        {
            return string.Join(" ", text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
        }

        private static void AddContent(object obj, XElement e, object value)
        {
            if (value == Unset)
            {
                return;
            }
            if (obj is IDictionary dictionary)
            {
                dictionary[Key(e, value)] = value;
                return;
            }
            if (obj is IList list)
            {
                list.Add(value);
                return;
            }
            PropertyInfo property = ContentProperties.Select(n => Property(obj.GetType(), n)).FirstOrDefault(p => p != null);
            if (property == null)
            {
                Warn("no content property on " + obj.GetType().Name);
                return;
            }
            Put(obj, property, e, value);
        }

        // sets the property, or adds to the collection it holds
        private static void Put(object obj, PropertyInfo property, XElement e, object value)
        {
            if (value == Unset)
            {
                return;
            }
            bool settable = property.CanWrite && (value == null || property.PropertyType.IsInstanceOfType(value));
            object current = property.CanRead && property.PropertyType != typeof(object) ? property.GetValue(obj, NoWrap, null, null, null) : null;
            if (current is IDictionary dictionary && !settable)
            {
                dictionary[Key(e, value)] = value;
            }
            else if (current is IList list && !(current is string) && !settable)
            {
                list.Add(value);
            }
            else if (property.CanWrite)
            {
                object converted = ConvertValue(value, property.PropertyType, e);
                if (converted != Unset)
                {
                    property.SetValue(obj, converted, NoWrap, null, null, null);
                }
            }
        }

        private static object Key(XElement e, object value)
        {
            return (string)e.Attribute(XName.Get("Key", XamlNs)) ?? (string)e.Attribute(XName.Get("Name", XamlNs))
                ?? (object)(value as Style)?.TargetType ?? value.GetType();
        }

        // <Owner.Prop>: an attached property (Owner.SetProp, or filling what Owner.GetProp gives), else a property of obj
        private static void SetPropertyElement(object obj, XElement pe, Context ctx)
        {
            string local = pe.Name.LocalName;
            int dot = local.IndexOf('.');
            Type owner = ResolveType(pe.Name.Namespace + local.Substring(0, dot));
            string name = local.Substring(dot + 1);
            if (owner != null && !owner.IsInstanceOfType(obj))
            {
                MethodInfo get = Static(owner, "Get" + name, 1);
                MethodInfo set = Static(owner, "Set" + name, 2);
                foreach (XElement child in pe.Elements())
                {
                    object existing = get != null && get.GetParameters()[0].ParameterType.IsInstanceOfType(obj) ? get.Invoke(null, NoWrap, null, new[] { obj }, null) : null;
                    if (existing != null && existing.GetType() == ResolveType(child.Name))
                    {
                        Fill(existing, child, ctx);
                        continue;
                    }
                    object value = Create(child, ctx);
                    if (set == null || !set.GetParameters()[0].ParameterType.IsInstanceOfType(obj))
                    {
                        Warn(ctx.Source + ": cannot set " + pe.Name);
                        continue;
                    }
                    value = value == Unset ? Unset : ConvertValue(value, set.GetParameters()[1].ParameterType, child);
                    if (value != Unset)
                    {
                        set.Invoke(null, NoWrap, null, new[] { obj, value }, null);
                    }
                }
                return;
            }
            PropertyInfo property = Property(obj.GetType(), name);
            if (property == null)
            {
                Warn(ctx.Source + ": no property " + obj.GetType().Name + "." + name);
                return;
            }
            if (!pe.HasElements && !string.IsNullOrWhiteSpace(pe.Value))
            {
                Put(obj, property, pe, Normalize(pe.Value));
            }
            foreach (XElement child in pe.Elements())
            {
                Put(obj, property, child, Create(child, ctx));
            }
        }

        private static void SetAttribute(object obj, XAttribute a, Context ctx)
        {
            string ns = a.Name.NamespaceName;
            string local = a.Name.LocalName;
            // x: directives, mc:Ignorable, d:* and the name (done in Fill) are not members
            if (a.IsNamespaceDeclaration || ns == XamlNs || (ns.Length > 0 && ns != Presentation && !ns.StartsWith("clr-namespace:")) || (ns.Length == 0 && local == "Name"))
            {
                return;
            }
            XElement e = a.Parent;
            int dot = local.IndexOf('.');
            if (dot > 0)
            {
                Type owner = ResolveType((ns.Length == 0 ? e.GetDefaultNamespace() : a.Name.Namespace) + local.Substring(0, dot));
                local = local.Substring(dot + 1);
                MethodInfo set = owner == null ? null : Static(owner, "Set" + local, 2);
                if (set != null && set.GetParameters()[0].ParameterType.IsInstanceOfType(obj))
                {
                    Assign(a.Value, set.GetParameters()[1].ParameterType, v => set.Invoke(null, NoWrap, null, new[] { obj, v }, null), null, obj, e, ctx);
                    return;
                }
                if (owner == null || !owner.IsInstanceOfType(obj))
                {
                    Warn(ctx.Source + ": cannot set " + a.Name + " on " + obj.GetType().Name);
                    return;
                }
            }
            EventInfo ev = Event(obj.GetType(), local);
            if (ev != null)
            {
                ev.AddEventHandler(obj, Handler(ev.EventHandlerType, a.Value, ctx));
                return;
            }
            PropertyInfo property = Property(obj.GetType(), local);
            if (property == null || !property.CanWrite)
            {
                Warn(ctx.Source + ": no settable property " + obj.GetType().Name + "." + local);
                return;
            }
            Assign(a.Value, property.PropertyType, v => property.SetValue(obj, v, NoWrap, null, null, null), property, obj, e, ctx);
        }

        // an attribute's value: a markup extension or a string converted to the member's type
        private static void Assign(string raw, Type type, Action<object> set, PropertyInfo property, object target, XElement e, Context ctx)
        {
            object value;
            if (raw.StartsWith("{") && !raw.StartsWith("{}"))
            {
                Markup markup = Markup.Parse(raw);
                if (markup.Name == "Binding")
                {
                    if (property != null)
                    {
                        new BindingExpression(target, property, markup, e, ctx).Attach();
                    }
                    return;
                }
                value = Provide(markup, e, ctx);
                value = value == Unset ? Unset : ConvertValue(value, type, e);
            }
            else
            {
                value = FromString(raw.StartsWith("{}") ? raw.Substring(2) : raw, type, e);
            }
            if (value != Unset)
            {
                set(value);
            }
        }

        private static object Provide(Markup markup, XElement e, Context ctx)
        {
            switch (markup.Name)
            {
                case "StaticResource":
                    string key = markup["ResourceKey"] ?? markup.First;
                    object found = FindResource(key, ctx);
                    if (found == Unset)
                    {
                        Warn(ctx.Source + ": no resource " + key);
                    }
                    return found;
                case "Null":
                    return null;
                default:
                    // TemplateBinding, RelativeSource and the like: no templates of controls are applied
                    return Unset;
            }
        }

        // the resources of the objects around (innermost first), then the application's, then the theme's
        private static object FindResource(string key, Context ctx)
        {
            object value;
            for (int i = ctx.Ancestors.Count - 1; i >= 0; i--)
            {
                ResourceDictionary resources = (ctx.Ancestors[i] as FrameworkElement)?.Resources ?? (ctx.Ancestors[i] as Application)?.Resources;
                if (resources != null && resources.TryGetValue(key, out value))
                {
                    return value;
                }
            }
            return Application.Current?.Resources[key] ?? Theme.Find(key) ?? Unset;
        }

        // a delegate of the event's type calling the root component's method of that name
        private static Delegate Handler(Type delegateType, string methodName, Context ctx)
        {
            ParameterInfo[] parameters = delegateType.GetMethod("Invoke").GetParameters();
            for (Type type = ctx.Root.GetType(); type != null; type = type.BaseType)
            {
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (method.Name != methodName || method.GetParameters().Length != parameters.Length)
                    {
                        continue;
                    }
                    Delegate handler = Delegate.CreateDelegate(delegateType, ctx.Root, method, false);
                    if (handler != null)
                    {
                        return handler;
                    }
                    // the method takes narrower arguments than the event gives: cast them
                    ParameterExpression[] args = parameters.Select(p => Expression.Parameter(p.ParameterType)).ToArray();
                    ParameterInfo[] wanted = method.GetParameters();
                    return Expression.Lambda(delegateType, Expression.Call(Expression.Constant(ctx.Root), method,
                        args.Select((p, i) => (Expression)Expression.Convert(p, wanted[i].ParameterType))), args).Compile();
                }
            }
            throw new InvalidOperationException("XAML " + ctx.Source + ": no method " + methodName + " on " + ctx.Root.GetType().FullName + ".");
        }

        internal static Type ResolveType(XName name)
        {
            string key = name.ToString();
            Type type;
            lock (s_Types)
            {
                if (s_Types.TryGetValue(key, out type))
                {
                    return type;
                }
            }
            string ns = name.NamespaceName;
            IEnumerable<string> candidates = ns == Presentation ? DefaultNamespaces.Select(n => n + "." + name.LocalName)
                : ns.StartsWith("clr-namespace:") ? new[] { ns.Substring(14).Split(';')[0].Trim() + "." + name.LocalName }
                : ns == XamlNs ? new[] { "System." + name.LocalName } : new string[0];
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            type = candidates.SelectMany(c => assemblies.Select(a => a.GetType(c))).FirstOrDefault(t => t != null);
            lock (s_Types)
            {
                s_Types[key] = type;
            }
            return type;
        }

        // "prefix:Name" or "Name", as in Style TargetType
        private static Type ResolveTypeName(string text, XElement scope)
        {
            int colon = text.IndexOf(':');
            XNamespace ns = colon < 0 ? scope.GetDefaultNamespace() : scope.GetNamespaceOfPrefix(text.Substring(0, colon));
            return ns == null ? null : ResolveType(ns + text.Substring(colon + 1));
        }

        // the most derived public instance property of that name
        internal static PropertyInfo Property(Type type, string name)
        {
            return (PropertyInfo)Member(type, name, (t, n) => t.GetProperty(n, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly));
        }

        private static EventInfo Event(Type type, string name)
        {
            return (EventInfo)Member(type, "event " + name, (t, n) => t.GetEvent(n.Substring(6), BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly));
        }

        private static MemberInfo Member(Type type, string name, Func<Type, string, MemberInfo> find)
        {
            MemberInfo member;
            lock (s_Members)
            {
                if (s_Members.TryGetValue((type, name), out member))
                {
                    return member;
                }
            }
            for (Type t = type; t != null && member == null; t = t.BaseType)
            {
                member = find(t, name);
            }
            lock (s_Members)
            {
                s_Members[(type, name)] = member;
            }
            return member;
        }

        private static MethodInfo Static(Type owner, string name, int count)
        {
            return owner.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy).FirstOrDefault(m => m.Name == name && m.GetParameters().Length == count);
        }

        // a value (a resource, a bound value) as the member's type; Unset when it cannot be
        internal static object ConvertValue(object value, Type type, XElement scope)
        {
            if (value == null)
            {
                return type.IsValueType && Nullable.GetUnderlyingType(type) == null ? Activator.CreateInstance(type) : null;
            }
            if (type.IsInstanceOfType(value))
            {
                return value;
            }
            if (value is string text)
            {
                return FromString(text, type, scope);
            }
            Type t = Nullable.GetUnderlyingType(type) ?? type;
            if (t == typeof(string))
            {
                return Convert.ToString(value, Invariant);
            }
            if (value is Uri uri && t.IsAssignableFrom(typeof(BitmapImage)))
            {
                return new BitmapImage(uri);
            }
            if (value is Color color && t.IsAssignableFrom(typeof(SolidColorBrush)))
            {
                return new SolidColorBrush(color);
            }
            try
            {
                return t.IsEnum ? Enum.ToObject(t, value) : Convert.ChangeType(value, t, Invariant);
            }
            catch (Exception ex) when (ex is InvalidCastException || ex is FormatException || ex is OverflowException || ex is ArgumentException)
            {
                Warn("cannot convert " + value.GetType().Name + " to " + type.Name);
                return Unset;
            }
        }

        // an attribute string as the member's type, as the phone's type converters read it
        internal static object FromString(string s, Type type, XElement scope)
        {
            Type t = Nullable.GetUnderlyingType(type) ?? type;
            try
            {
                if (t == typeof(string) || t == typeof(object))
                {
                    return s;
                }
                if (t.IsEnum)
                {
                    return Enum.Parse(t, s, true);
                }
                if (t == typeof(bool))
                {
                    return bool.Parse(s);
                }
                if (t == typeof(double))
                {
                    return s == "Auto" ? double.NaN : double.Parse(s, Invariant);
                }
                if (t.IsPrimitive)
                {
                    return Convert.ChangeType(s, t, Invariant);
                }
                if (t == typeof(Uri))
                {
                    return new Uri(s, UriKind.RelativeOrAbsolute);
                }
                if (t == typeof(TimeSpan))
                {
                    return TimeSpan.Parse(s, Invariant);
                }
                if (t == typeof(Duration))
                {
                    return s == "Automatic" || s == "Forever" ? Duration.Automatic : new Duration(TimeSpan.Parse(s, Invariant));
                }
                if (t == typeof(KeyTime))
                {
                    return KeyTime.FromTimeSpan(TimeSpan.Parse(s, Invariant));
                }
                if (t == typeof(RepeatBehavior))
                {
                    return s == "Forever" ? RepeatBehavior.Forever : new RepeatBehavior(double.Parse(s.TrimEnd('x'), Invariant));
                }
                if (t == typeof(GridLength))
                {
                    return s == "Auto" ? GridLength.Auto : s.EndsWith("*") ? new GridLength(s == "*" ? 1 : double.Parse(s.TrimEnd('*'), Invariant), GridUnitType.Star)
                        : new GridLength(double.Parse(s, Invariant));
                }
                if (t == typeof(Color))
                {
                    return ParseColor(s);
                }
                if (t.IsAssignableFrom(typeof(SolidColorBrush)))
                {
                    return new SolidColorBrush(ParseColor(s));
                }
                if (t.IsAssignableFrom(typeof(BitmapImage)))
                {
                    return new BitmapImage(new Uri(s, UriKind.RelativeOrAbsolute));
                }
                if (t == typeof(Type))
                {
                    return ResolveTypeName(s, scope) ?? Unset;
                }
                if (t == typeof(InputScope))
                {
                    return new InputScope();
                }
                ConstructorInfo byName = t.GetConstructor(new[] { typeof(string) });
                if (byName != null)
                {
                    return byName.Invoke(new object[] { s });
                }
                if (t.IsValueType)
                {
                    // "1", "1,2" or "1,2,3,4" (Thickness); otherwise as many numbers as a constructor takes (Point, Size, Rect)
                    object[] n = s.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(x => (object)double.Parse(x, Invariant)).ToArray();
                    if (t == typeof(Thickness) && n.Length < 4)
                    {
                        n = n.Length == 1 ? new[] { n[0], n[0], n[0], n[0] } : new[] { n[0], n[1], n[0], n[1] };
                    }
                    ConstructorInfo byNumbers = t.GetConstructors().FirstOrDefault(c => c.GetParameters().Length == n.Length && c.GetParameters().All(p => p.ParameterType == typeof(double)));
                    if (byNumbers != null)
                    {
                        return byNumbers.Invoke(n);
                    }
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException || ex is ArgumentException || ex is InvalidCastException || ex is IndexOutOfRangeException)
            {
            }
            Warn("cannot read '" + s + "' as " + type.Name);
            return Unset;
        }

        // "#AARRGGBB", "#RRGGBB", "#ARGB", "#RGB" or a colour's name
        internal static Color ParseColor(string s)
        {
            if (s.StartsWith("#"))
            {
                string hex = s.Substring(1);
                if (hex.Length <= 4)
                {
                    hex = string.Concat(hex.Select(c => new string(c, 2)));
                }
                uint argb = uint.Parse(hex.Length == 6 ? "FF" + hex : hex, NumberStyles.HexNumber, Invariant);
                return Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
            }
            PropertyInfo named = typeof(Colors).GetProperty(s, BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase);
            if (named != null)
            {
                return (Color)named.GetValue(null);
            }
            System.Drawing.Color known = System.Drawing.Color.FromName(s);
            if (!known.IsKnownColor)
            {
                throw new FormatException("No colour " + s);
            }
            return Color.FromArgb(known.A, known.R, known.G, known.B);
        }

        // ends the bindings of the element and everything below it (containers an items control dropped)
        internal static void Detach(DependencyObject root)
        {
            foreach (DependencyObject node in Tree.Descendants(root))
            {
                List<BindingExpression> bindings;
                if (s_Bindings.TryGetValue(node, out bindings))
                {
                    bindings.ForEach(b => b.Detach());
                    s_Bindings.Remove(node);
                }
            }
        }

        // {Name arg, Key=Value, Key={Nested ...}, Key='quoted, text'}
        private sealed class Markup
        {
            internal string Name;
            internal readonly List<string> Args = new List<string>();
            internal readonly Dictionary<string, string> Named = new Dictionary<string, string>();

            internal string this[string key] => Named.TryGetValue(key, out string value) ? value : null;
            internal string First => Args.Count > 0 ? Args[0] : null;

            internal static Markup Parse(string text)
            {
                string body = text.Trim();
                body = body.Substring(1, body.Length - 2).Trim();
                int space = body.IndexOfAny(new[] { ' ', '\t', '\r', '\n' });
                string name = space < 0 ? body : body.Substring(0, space);
                Markup markup = new Markup { Name = name.Substring(name.IndexOf(':') + 1) };
                string rest = space < 0 ? "" : body.Substring(space + 1);
                int depth = 0;
                int start = 0;
                bool quoted = false;
                for (int i = 0; i <= rest.Length; i++)
                {
                    if (i == rest.Length || (rest[i] == ',' && depth == 0 && !quoted))
                    {
                        markup.Add(rest.Substring(start, i - start).Trim());
                        start = i + 1;
                    }
                    else if (rest[i] == '\'')
                    {
                        quoted = !quoted;
                    }
                    else if (!quoted)
                    {
                        depth += rest[i] == '{' ? 1 : rest[i] == '}' ? -1 : 0;
                    }
                }
                return markup;
            }

            private void Add(string part)
            {
                int equals = part.IndexOf('=');
                int brace = part.IndexOf('{');
                if (part.Length == 0)
                {
                    return;
                }
                if (equals > 0 && (brace < 0 || equals < brace))
                {
                    Named[part.Substring(0, equals).Trim()] = Unquote(part.Substring(equals + 1).Trim());
                }
                else
                {
                    Args.Add(Unquote(part));
                }
            }

            private static string Unquote(string s)
            {
                return s.Length >= 2 && s[0] == '\'' && s[s.Length - 1] == '\'' ? s.Substring(1, s.Length - 2) : s;
            }
        }

        // a {Binding}: evaluated against the inherited DataContext (or Source / ElementName), again when that
        // changes or the source raises PropertyChanged; TwoWay writes the target's changes back
        private sealed class BindingExpression
        {
            private readonly object m_Target;
            private readonly PropertyInfo m_Property;
            private readonly FrameworkElement m_Element;
            private readonly FrameworkElement m_Scope;
            private readonly XElement m_Xml;
            private readonly string[] m_Path;
            private readonly IValueConverter m_Converter;
            private readonly object m_Parameter;
            private readonly BindingMode m_Mode = BindingMode.OneWay;
            private readonly string m_ElementName;
            private readonly string m_Format;
            private readonly object m_Source = Unset;
            private readonly object m_Default;
            private readonly List<INotifyPropertyChanged> m_Watched = new List<INotifyPropertyChanged>();
            private bool m_Busy;

            internal BindingExpression(object target, PropertyInfo property, Markup markup, XElement e, Context ctx)
            {
                m_Target = target;
                m_Property = property;
                m_Xml = e;
                m_Scope = ctx.Scope;
                m_Element = ctx.Ancestors.OfType<FrameworkElement>().LastOrDefault();
                string path = markup["Path"] ?? markup.First;
                m_Path = string.IsNullOrEmpty(path) || path == "." ? new string[0] : path.Split('.');
                m_Converter = markup["Converter"] == null ? null : Value(markup["Converter"], e, ctx) as IValueConverter;
                m_Parameter = markup["ConverterParameter"] == null ? null : Value(markup["ConverterParameter"], e, ctx);
                if (markup["Mode"] != null)
                {
                    m_Mode = (BindingMode)Enum.Parse(typeof(BindingMode), markup["Mode"], true);
                }
                m_ElementName = markup["ElementName"];
                m_Format = markup["StringFormat"];
                if (markup["Source"] != null)
                {
                    m_Source = Value(markup["Source"], e, ctx);
                }
                m_Default = property.CanRead ? property.GetValue(target) : null;
            }

            private static object Value(string text, XElement e, Context ctx)
            {
                object value = text.StartsWith("{") ? Provide(Markup.Parse(text), e, ctx) : text;
                return value == Unset ? null : value;
            }

            internal void Attach()
            {
                object key = (object)m_Element ?? m_Target;
                s_Bindings.GetOrCreateValue(key).Add(this);
                if (m_Element != null)
                {
                    m_Element.DataContextChanged += OnContextChanged;
                }
                if (m_Mode == BindingMode.TwoWay)
                {
                    Action back = WriteBack;
                    foreach (string name in m_Property.Name == "IsChecked" ? new[] { "Checked", "Unchecked" } : new[] { m_Property.Name + "Changed" })
                    {
                        EventInfo ev = Event(m_Target.GetType(), name);
                        if (ev != null)
                        {
                            ParameterExpression[] args = ev.EventHandlerType.GetMethod("Invoke").GetParameters().Select(p => Expression.Parameter(p.ParameterType)).ToArray();
                            ev.AddEventHandler(m_Target, Expression.Lambda(ev.EventHandlerType, Expression.Invoke(Expression.Constant(back)), args).Compile());
                        }
                    }
                }
                Update();
            }

            internal void Detach()
            {
                if (m_Element != null)
                {
                    m_Element.DataContextChanged -= OnContextChanged;
                }
                Unwatch();
            }

            private void OnContextChanged(object sender, EventArgs e)
            {
                Update();
            }

            private void OnSourceChanged(object sender, PropertyChangedEventArgs e)
            {
                if (string.IsNullOrEmpty(e.PropertyName) || m_Path.Contains(e.PropertyName))
                {
                    Update();
                }
            }

            private object Source()
            {
                if (m_Source != Unset)
                {
                    return m_Source;
                }
                if (m_ElementName != null)
                {
                    return m_Scope?.FindName(m_ElementName);
                }
                // a binding of DataContext itself reads the parent's
                return m_Property.Name == "DataContext" && m_Target == m_Element ? (m_Element.Parent as FrameworkElement)?.DataContext : m_Element?.DataContext;
            }

            private void Unwatch()
            {
                m_Watched.ForEach(w => w.PropertyChanged -= OnSourceChanged);
                m_Watched.Clear();
            }

            private void Update()
            {
                if (m_Busy)
                {
                    return;
                }
                m_Busy = true;
                try
                {
                    Unwatch();
                    object value = Source();
                    bool found = value != null || m_Path.Length == 0;
                    for (int i = 0; i < m_Path.Length && found; i++)
                    {
                        if (value is INotifyPropertyChanged source)
                        {
                            source.PropertyChanged += OnSourceChanged;
                            m_Watched.Add(source);
                        }
                        PropertyInfo property = Property(value.GetType(), m_Path[i]);
                        value = property?.GetValue(value, NoWrap, null, null, null);
                        found = property != null && (value != null || i == m_Path.Length - 1);
                    }
                    if (!found)
                    {
                        value = m_Default;
                    }
                    else
                    {
                        if (m_Converter != null)
                        {
                            value = m_Converter.Convert(value, m_Property.PropertyType, m_Parameter, CultureInfo.CurrentCulture);
                        }
                        if (m_Format != null)
                        {
                            value = string.Format(CultureInfo.CurrentCulture, m_Format.Contains("{0") ? m_Format : "{0:" + m_Format + "}", value);
                        }
                        value = ConvertValue(value, m_Property.PropertyType, m_Xml);
                    }
                    if (value != Unset)
                    {
                        m_Property.SetValue(m_Target, value, NoWrap, null, null, null);
                    }
                }
                finally
                {
                    m_Busy = false;
                }
            }

            private void WriteBack()
            {
                if (m_Busy || m_Path.Length == 0)
                {
                    return;
                }
                object owner = Source();
                for (int i = 0; i < m_Path.Length - 1 && owner != null; i++)
                {
                    owner = Property(owner.GetType(), m_Path[i])?.GetValue(owner);
                }
                PropertyInfo property = owner == null ? null : Property(owner.GetType(), m_Path[m_Path.Length - 1]);
                if (property == null || !property.CanWrite)
                {
                    return;
                }
                object value = m_Property.GetValue(m_Target);
                if (m_Converter != null)
                {
                    value = m_Converter.ConvertBack(value, property.PropertyType, m_Parameter, CultureInfo.CurrentCulture);
                }
                value = ConvertValue(value, property.PropertyType, m_Xml);
                if (value == Unset)
                {
                    return;
                }
                m_Busy = true;
                try
                {
                    property.SetValue(owner, value, NoWrap, null, null, null);
                }
                finally
                {
                    m_Busy = false;
                }
            }
        }
    }

    // the element tree as the phone's host and the run time walk it
    internal static class Tree
    {
        // an element's children: an items control's containers, a panel's children, the content or child
        internal static IEnumerable<DependencyObject> Children(DependencyObject node)
        {
            if (node is ItemsControl items)
            {
                return items.ItemContainers;
            }
            if (node is Panel panel)
            {
                return panel.Children;
            }
            PropertyInfo content = node is FrameworkElement ? Xaml.Property(node.GetType(), "Content") ?? Xaml.Property(node.GetType(), "Child") : null;
            return content?.GetValue(node) is DependencyObject child ? new[] { child } : Enumerable.Empty<DependencyObject>();
        }

        internal static IEnumerable<DependencyObject> Descendants(DependencyObject node)
        {
            yield return node;
            foreach (DependencyObject child in Children(node).ToList())
            {
                foreach (DependencyObject below in Descendants(child))
                {
                    yield return below;
                }
            }
        }

        // raises an event on origin, then on each parent until a handler sets Handled; answers whether one did
        internal static bool Bubble(DependencyObject origin, EventArgs e, Action<DependencyObject> raise)
        {
            if (e is RoutedEventArgs routed && routed.OriginalSource == null)
            {
                routed.OriginalSource = origin;
            }
            PropertyInfo handled = e.GetType().GetProperty("Handled");
            for (DependencyObject node = origin; node != null; node = (node as FrameworkElement)?.Parent)
            {
                raise(node);
                if (handled != null && (bool)handled.GetValue(e))
                {
                    return true;
                }
            }
            return false;
        }

        // one container per item: the item when it is a UIElement, else its template's tree (in the control's
        // container, if it makes one) with the item as DataContext; reset (a new ItemsSource) clears the selection
        internal static void Rebuild(ItemsControl control, bool reset)
        {
            List<object> items = control.ItemList.Cast<object>().ToList();
            foreach (UIElement old in control.ItemContainers)
            {
                if (!items.Contains(old))
                {
                    FrameworkElement.SetParent(old, null);
                    Xaml.Detach(old);
                }
            }
            control.ItemContainers.Clear();
            foreach (object item in items)
            {
                UIElement container = item as UIElement;
                if (container == null)
                {
                    ContentControl wrapper = control.CreateContainer();
                    DataTemplate template = control.SelectItemTemplate(item, (DependencyObject)wrapper ?? control);
                    DependencyObject content = template?.LoadContent() ?? new TextBlock { Text = item?.ToString() ?? "" };
                    if (wrapper != null)
                    {
                        wrapper.Content = content;
                    }
                    FrameworkElement element = wrapper ?? content as FrameworkElement;
                    if (element == null)
                    {
                        continue;
                    }
                    element.DataContext = item;
                    container = element;
                }
                FrameworkElement.SetParent(container, control);
                control.ItemContainers.Add(container);
            }
            Selector selector = control as Selector;
            if (selector != null && selector.SelectedItem != null && (reset || !items.Contains(selector.SelectedItem)))
            {
                selector.SelectedIndex = -1;
            }
        }
    }

    // the phone's theme resources (dark theme, blue accent); any other Phone* key gets a plain default
    internal static class Theme
    {
        private static readonly Dictionary<string, object> s_Values = Build();

        internal static object Find(object key)
        {
            string name = key as string;
            if (name == null || !name.StartsWith("Phone", StringComparison.Ordinal))
            {
                return null;
            }
            lock (s_Values)
            {
                object value;
                if (!s_Values.TryGetValue(name, out value))
                {
                    value = name.EndsWith("Brush") ? new SolidColorBrush(Colors.White) : name.EndsWith("Color") ? Colors.White
                        : name.EndsWith("Style") ? new Style() : name.EndsWith("Visibility") ? Visibility.Visible
                        : name.Contains("FontFamily") ? new FontFamily("Segoe WP") : name.Contains("FontSize") ? 20.0
                        : name.EndsWith("Margin") || name.EndsWith("Overhang") || name.EndsWith("Thickness") ? new Thickness(12, 12, 12, 12)
                        : name.EndsWith("Opacity") ? (object)1.0 : null;
                    s_Values[name] = value;
                }
                return value;
            }
        }

        private static Dictionary<string, object> Build()
        {
            Dictionary<string, object> values = new Dictionary<string, object>
            {
                { "PhoneLightThemeVisibility", Visibility.Collapsed }, { "PhoneDarkThemeVisibility", Visibility.Visible },
                { "PhoneLightThemeOpacity", 0.0 }, { "PhoneDarkThemeOpacity", 1.0 },
                { "PhoneHorizontalMargin", new Thickness(12, 0, 12, 0) }, { "PhoneVerticalMargin", new Thickness(0, 12, 0, 12) },
                { "PhoneMargin", new Thickness(12, 12, 12, 12) }, { "PhoneTouchTargetOverhang", new Thickness(12, 12, 12, 12) },
                { "PhoneTouchTargetLargeOverhang", new Thickness(12, 20, 12, 20) }, { "PhoneBorderThickness", new Thickness(3, 3, 3, 3) },
                { "PhoneStrokeThickness", 3.0 }
            };
            string[] colors = { "Accent", "FF1BA1E2", "Foreground", "FFFFFFFF", "Background", "FF000000", "ContrastForeground", "FF000000",
                "ContrastBackground", "FFFFFFFF", "Disabled", "66FFFFFF", "Subtle", "99FFFFFF", "Chrome", "FF1F1F1F", "Border", "BFFFFFFF",
                "Inactive", "33FFFFFF", "Semitransparent", "AA000000", "TextBox", "BFFFFFFF", "TextBoxForeground", "FF000000",
                "TextBoxEditBackground", "FFFFFFFF", "TextBoxReadOnly", "77000000", "TextCaret", "FF000000", "Transparent", "00FFFFFF" };
            for (int i = 0; i < colors.Length; i += 2)
            {
                Color color = Xaml.ParseColor("#" + colors[i + 1]);
                values["Phone" + colors[i] + "Color"] = color;
                values["Phone" + colors[i] + "Brush"] = new SolidColorBrush(color);
            }
            foreach (string weight in new[] { "Normal", "Light", "SemiLight", "SemiBold", "Bold", "Black" })
            {
                values["PhoneFontFamily" + weight] = new FontFamily(weight == "Normal" ? "Segoe WP" : "Segoe WP " + weight);
            }
            string[] sizes = { "Small", "18.667", "Normal", "20", "Medium", "22.667", "MediumLarge", "25.333", "Large", "32",
                "ExtraLarge", "42.667", "ExtraExtraLarge", "72", "Huge", "186.667" };
            for (int i = 0; i < sizes.Length; i += 2)
            {
                values["PhoneFontSize" + sizes[i]] = double.Parse(sizes[i + 1], CultureInfo.InvariantCulture);
            }
            return values;
        }
    }
}
