// Stand-in for the phone's XAML run time: Application.LoadComponent builds a component's tree from its
// embedded XAML (elements, attributes, events, names, resources, templates, bindings). Also the dark theme's
// resources, the item containers of items controls, routed-event bubbling and the tree walk the host uses.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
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
        private const BindingFlags Declared = BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly;
        private static readonly string[] DefaultNamespaces = { "System.Windows", "System.Windows.Controls", "System.Windows.Controls.Primitives",
            "System.Windows.Media", "System.Windows.Media.Animation", "System.Windows.Media.Imaging", "System.Windows.Shapes", "System.Windows.Documents" };
        private static readonly string[] ContentProperties = { "Children", "Items", "Content", "Child", "Text", "Inlines", "KeyFrames", "Buttons" };
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
        private static readonly ConcurrentDictionary<string, XElement> s_Documents = new ConcurrentDictionary<string, XElement>();
        private static readonly ConcurrentDictionary<XName, Type> s_Types = new ConcurrentDictionary<XName, Type>();
        private static readonly ConcurrentDictionary<(Type, string), MemberInfo> s_Members = new ConcurrentDictionary<(Type, string), MemberInfo>();
        private static readonly ConditionalWeakTable<FrameworkTemplate, Context> s_Templates = new ConditionalWeakTable<FrameworkTemplate, Context>();
        private static readonly ConditionalWeakTable<object, List<BindingExpression>> s_Bindings = new ConditionalWeakTable<object, List<BindingExpression>>();

        // how the type converters read an attribute string
        private static readonly Dictionary<Type, Func<string, object>> Parsers = new Dictionary<Type, Func<string, object>>
        {
            { typeof(bool), s => bool.Parse(s) },
            { typeof(double), s => s == "Auto" ? double.NaN : double.Parse(s, Invariant) },
            { typeof(Uri), s => new Uri(s, UriKind.RelativeOrAbsolute) },
            { typeof(TimeSpan), s => TimeSpan.Parse(s, Invariant) },
            { typeof(Duration), s => s == "Automatic" || s == "Forever" ? Duration.Automatic : new Duration(TimeSpan.Parse(s, Invariant)) },
            { typeof(KeyTime), s => KeyTime.FromTimeSpan(TimeSpan.Parse(s, Invariant)) },
            { typeof(RepeatBehavior), s => s == "Forever" ? RepeatBehavior.Forever : new RepeatBehavior(double.Parse(s.TrimEnd('x'), Invariant)) },
            { typeof(GridLength), s => s == "Auto" ? GridLength.Auto : !s.EndsWith("*") ? new GridLength(double.Parse(s, Invariant))
                : new GridLength(s == "*" ? 1 : double.Parse(s.TrimEnd('*'), Invariant), GridUnitType.Star) },
            { typeof(Color), s => ParseColor(s) },
            { typeof(InputScope), s => new InputScope() }
        };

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
            string path = marker < 0 ? text : text.Substring(marker + 11);
            Assembly assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => marker > 0 && string.Equals(a.GetName().Name, text.Substring(0, marker), StringComparison.OrdinalIgnoreCase))
                ?? component.GetType().Assembly;
            XElement root = s_Documents.GetOrAdd(assembly.FullName + "|" + path.ToLowerInvariant(), key =>
            {
                string name = assembly.GetManifestResourceNames().FirstOrDefault(n => string.Equals(n.Replace('\\', '/'), path, StringComparison.OrdinalIgnoreCase));
                if (name == null)
                {
                    throw new InvalidOperationException("No XAML resource " + path + " in " + assembly.GetName().Name + ".");
                }
                using (System.IO.Stream stream = assembly.GetManifestResourceStream(name))
                {
                    return XDocument.Load(stream).Root;
                }
            });
            Fill(component, root, new Context { Root = component, Scope = component as FrameworkElement, Source = path });
        }

        // a fresh tree from the template's XAML, its events bound to the component whose XAML held the template
        internal static DependencyObject LoadContent(FrameworkTemplate template)
        {
            Context saved;
            XElement element = s_Templates.TryGetValue(template, out saved) ? saved.Element.Elements().FirstOrDefault(c => !c.Name.LocalName.Contains('.')) : null;
            return element == null ? null
                : Create(element, new Context { Root = saved.Root, IsTemplate = true, Ancestors = new List<object>(saved.Ancestors), Source = saved.Source }) as DependencyObject;
        }

        private static object Create(XElement e, Context ctx)
        {
            Type type = ResolveType(e.Name);
            if (type == null)
            {
                // An unknown element only adds a warning and is dropped here, as are unknown
                // members and resources further down, where the phone's XAML parser throws a
                // XamlParseException and the page fails to load.
                Warn(ctx.Source + ": unknown element " + e.Name);
                return Unset;
            }
            if (type.IsValueType || type == typeof(string))
            {
                return FromString(Normalize(e.Value), type, e);
            }
            object obj = Activator.CreateInstance(type, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | NoWrap, null, null, null);
            if (obj is FrameworkTemplate template)
            {
                // a template keeps its XAML and where it was
                s_Templates.AddOrUpdate(template, new Context { Root = ctx.Root, Ancestors = new List<object>(ctx.Ancestors), Element = e, Source = ctx.Source });
                return obj;
            }
            Fill(obj, e, ctx);
            return obj;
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
                foreach (XElement child in e.Elements())
                {
                    if (child.Name.LocalName.Contains('.'))
                    {
                        SetPropertyElement(obj, child, ctx);
                    }
                    else
                    {
                        AddContent(obj, child, Create(child, ctx));
                    }
                }
                string text = string.Concat(e.Nodes().OfType<XText>().Select(t => t.Value));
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
            if (obj is IDictionary || obj is IList)
            {
                Add(obj, e, value);
                return;
            }
            // The content property is the first name from the fixed list that the type has, not
            // the one its ContentProperty attribute names as on the phone. A type whose content
            // property has another name only warns here, and a type having two of these names gets
            // the earlier one.
            PropertyInfo property = ContentProperties.Select(n => Property(obj.GetType(), n)).FirstOrDefault(p => p != null);
            if (property == null)
            {
                Warn("no content property on " + obj.GetType().Name);
                return;
            }
            Put(obj, property, e, value);
        }

        private static void Add(object collection, XElement e, object value)
        {
            if (collection is IDictionary dictionary)
            {
                // A resource with no x:Key, no x:Name and no Style target is keyed by its own type
                // here, where the phone's parser rejects a keyless resource. A second entry with
                // the same key replaces the first instead of failing as a duplicate key.
                dictionary[(string)e.Attribute(XName.Get("Key", XamlNs)) ?? (string)e.Attribute(XName.Get("Name", XamlNs)) ?? (object)(value as Style)?.TargetType ?? value.GetType()] = value;
            }
            else
            {
                ((IList)collection).Add(value);
            }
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
            if ((current is IDictionary || (current is IList && !(current is string))) && !settable)
            {
                Add(current, e, value);
            }
            else if (property.CanWrite && (value = ConvertValue(value, property.PropertyType, e)) != Unset)
            {
                property.SetValue(obj, value, NoWrap, null, null, null);
            }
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
                MethodInfo get = Static(owner, "Get" + name, 1, obj);
                MethodInfo set = Static(owner, "Set" + name, 2, obj);
                foreach (XElement child in pe.Elements())
                {
                    object existing = get?.Invoke(null, NoWrap, null, new[] { obj }, null);
                    if (existing != null && existing.GetType() == ResolveType(child.Name))
                    {
                        Fill(existing, child, ctx);
                        continue;
                    }
                    object value = Create(child, ctx);
                    value = value == Unset || set == null ? Unset : ConvertValue(value, set.GetParameters()[1].ParameterType, child);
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
            int dot = local.IndexOf('.');
            if (dot > 0)
            {
                // Owner.Prop="v": Owner.SetProp(obj, v)
                Type owner = ResolveType((ns.Length == 0 ? a.Parent.GetDefaultNamespace() : a.Name.Namespace) + local.Substring(0, dot));
                local = local.Substring(dot + 1);
                MethodInfo set = owner == null ? null : Static(owner, "Set" + local, 2, obj);
                if (set != null)
                {
                    Assign(a.Value, set.GetParameters()[1].ParameterType, v => set.Invoke(null, NoWrap, null, new[] { obj, v }, null), null, obj, a.Parent, ctx);
                    return;
                }
                if (owner == null || !owner.IsInstanceOfType(obj))
                {
                    Warn(ctx.Source + ": cannot set " + a.Name + " on " + obj.GetType().Name);
                    return;
                }
            }
            EventInfo ev = (EventInfo)Member(obj.GetType(), "event " + local, (t, n) => t.GetEvent(n.Substring(6), Declared));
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
            Assign(a.Value, property.PropertyType, v => property.SetValue(obj, v, NoWrap, null, null, null), property, obj, a.Parent, ctx);
        }

        // an attribute's value: a markup extension, or the string read as the member's type
        private static void Assign(string raw, Type type, Action<object> set, PropertyInfo property, object target, XElement e, Context ctx)
        {
            object value;
            if (raw.StartsWith("{") && !raw.StartsWith("{}"))
            {
                Markup markup = Markup.Parse(raw);
                if (markup.Name == "Binding")
                {
                    // A Binding on an attached property, such as Grid.Row="{Binding Row}", reaches
                    // here with no PropertyInfo and is dropped without a warning, whereas
                    // Silverlight binds it.
                    if (property != null)
                    {
                        new BindingExpression(target, property, markup, e, ctx).Attach();
                    }
                    return;
                }
                value = Provide(markup, ctx);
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

        // {StaticResource K}: the resources of the objects around (innermost first), the application's, the theme's;
        // {x:Null}; others (TemplateBinding...) leave the member unset, as no control templates are applied
        private static object Provide(Markup markup, Context ctx)
        {
            if (markup.Name == "Null")
            {
                return null;
            }
            if (markup.Name != "StaticResource")
            {
                return Unset;
            }
            string key = markup["ResourceKey"] ?? markup.First;
            object value;
            for (int i = ctx.Ancestors.Count - 1; i >= 0; i--)
            {
                ResourceDictionary resources = (ctx.Ancestors[i] as FrameworkElement)?.Resources ?? (ctx.Ancestors[i] as Application)?.Resources;
                if (resources != null && resources.TryGetValue(key, out value))
                {
                    return value;
                }
            }
            value = Application.Current?.Resources[key] ?? Theme.Find(key);
            if (value == null)
            {
                Warn(ctx.Source + ": no resource " + key);
            }
            return value ?? Unset;
        }

        // a delegate of the event's type calling the root component's method of that name
        private static Delegate Handler(Type delegateType, string methodName, Context ctx)
        {
            for (Type type = ctx.Root.GetType(); type != null; type = type.BaseType)
            {
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    Delegate handler = method.Name == methodName ? Delegate.CreateDelegate(delegateType, ctx.Root, method, false) : null;
                    if (handler != null)
                    {
                        return handler;
                    }
                }
            }
            // A missing handler method is reported as an InvalidOperationException here, where the
            // phone's parser reports it as a XamlParseException.
            throw new InvalidOperationException("XAML " + ctx.Source + ": no method " + methodName + " fit for " + delegateType.Name + " on " + ctx.Root.GetType().FullName + ".");
        }

        internal static Type ResolveType(XName name)
        {
            return s_Types.GetOrAdd(name, n =>
            {
                string ns = n.NamespaceName;
                IEnumerable<string> candidates = ns == Presentation ? DefaultNamespaces.Select(d => d + "." + n.LocalName)
                    : ns.StartsWith("clr-namespace:") ? new[] { ns.Substring(14).Split(';')[0].Trim() + "." + n.LocalName }
                    : ns == XamlNs ? new[] { "System." + n.LocalName } : new string[0];
                Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
                return candidates.SelectMany(c => assemblies.Select(a => a.GetType(c))).FirstOrDefault(t => t != null);
            });
        }

        // the most derived public instance property of that name
        internal static PropertyInfo Property(Type type, string name)
        {
            return (PropertyInfo)Member(type, name, (t, n) => t.GetProperty(n, Declared));
        }

        private static MemberInfo Member(Type type, string name, Func<Type, string, MemberInfo> find)
        {
            return s_Members.GetOrAdd((type, name), key =>
            {
                MemberInfo member = null;
                for (Type t = type; t != null && member == null; t = t.BaseType)
                {
                    member = find(t, name);
                }
                return member;
            });
        }

        // Owner's static method taking obj first
        private static MethodInfo Static(Type owner, string name, int count, object obj)
        {
            return owner.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy)
                .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == count && m.GetParameters()[0].ParameterType.IsInstanceOfType(obj));
        }

        // a value (a resource, a bound value) as the member's type; Unset when it cannot be
        internal static object ConvertValue(object value, Type type, XElement scope)
        {
            Type t = Nullable.GetUnderlyingType(type) ?? type;
            if (value == null)
            {
                return type.IsValueType && t == type ? Activator.CreateInstance(type) : null;
            }
            if (type.IsInstanceOfType(value))
            {
                return value;
            }
            if (value is string text)
            {
                return FromString(text, type, scope);
            }
            if (t == typeof(string))
            {
                return Convert.ToString(value, Invariant);
            }
            if (value is Uri || value is Color)
            {
                return FromString(value.ToString(), type, scope);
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
            Func<string, object> parse;
            try
            {
                if (t == typeof(string) || t == typeof(object))
                {
                    return s;
                }
                // Unlike the phone's converters, "Forever" for a Duration gives Duration.Automatic
                // rather than Duration.Forever. A RepeatBehavior reads only "Forever" or a count
                // such as "3x", so a time span like "0:0:2" fails and leaves the member unset. An
                // InputScope ignores its text, so no input scope name is ever set.
                if (Parsers.TryGetValue(t, out parse))
                {
                    return parse(s);
                }
                if (t.IsEnum || t.IsPrimitive)
                {
                    return t.IsEnum ? Enum.Parse(t, s, true) : Convert.ChangeType(s, t, Invariant);
                }
                if (t.IsAssignableFrom(typeof(SolidColorBrush)) || t.IsAssignableFrom(typeof(BitmapImage)))
                {
                    return t.IsAssignableFrom(typeof(SolidColorBrush)) ? new SolidColorBrush(ParseColor(s)) : new BitmapImage(new Uri(s, UriKind.RelativeOrAbsolute));
                }
                if (t == typeof(Type))
                {
                    // "prefix:Name" or "Name", as in Style TargetType
                    int colon = s.IndexOf(':');
                    XNamespace ns = colon < 0 ? scope.GetDefaultNamespace() : scope.GetNamespaceOfPrefix(s.Substring(0, colon));
                    return (ns == null ? null : ResolveType(ns + s.Substring(colon + 1))) ?? Unset;
                }
                ConstructorInfo byText = t.GetConstructor(new[] { typeof(string) });
                if (byText != null)
                {
                    return byText.Invoke(new object[] { s });
                }
                // numbers: "1", "1,2" or "1,2,3,4" for a Thickness, as many as a constructor takes otherwise (Point, Size, Rect)
                object[] n = s.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(x => (object)double.Parse(x, Invariant)).ToArray();
                if (t == typeof(Thickness) && n.Length < 4)
                {
                    // Three numbers, such as "1,2,3", give (1,2,1,2) here, while the phone's
                    // Thickness converter accepts only one, two or four numbers.
                    n = n.Length == 1 ? new[] { n[0], n[0], n[0], n[0] } : new[] { n[0], n[1], n[0], n[1] };
                }
                ConstructorInfo byNumbers = t.GetConstructors().FirstOrDefault(c => c.GetParameters().Length == n.Length && c.GetParameters().All(p => p.ParameterType == typeof(double)));
                if (t.IsValueType && byNumbers != null)
                {
                    return byNumbers.Invoke(n);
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
            if (!s.StartsWith("#"))
            {
                PropertyInfo named = typeof(Colors).GetProperty(s, BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase);
                System.Drawing.Color known = System.Drawing.Color.FromName(s);
                if (named == null && !known.IsKnownColor)
                {
                    throw new FormatException("No colour " + s);
                }
                return named != null ? (Color)named.GetValue(null) : Color.FromArgb(known.A, known.R, known.G, known.B);
            }
            string hex = s.Length <= 5 ? string.Concat(s.Substring(1).Select(c => new string(c, 2))) : s.Substring(1);
            uint argb = uint.Parse(hex.Length == 6 ? "FF" + hex : hex, NumberStyles.HexNumber, Invariant);
            return Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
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

            // one level of nesting is enough for the phone's XAML
            internal static Markup Parse(string text)
            {
                Match match = Regex.Match(text.Trim(), @"^\{\s*(?:\w+:)?(\w+)\s*(.*)\}$", RegexOptions.Singleline);
                Markup markup = new Markup { Name = match.Groups[1].Value };
                foreach (Match part in Regex.Matches(match.Groups[2].Value, @"(?:[^,{']|\{[^}]*\}|'[^']*')+"))
                {
                    Match named = Regex.Match(part.Value.Trim(), @"^(\w+)\s*=(.*)$", RegexOptions.Singleline);
                    string value = (named.Success ? named.Groups[2].Value : part.Value).Trim().Trim('\'');
                    if (named.Success)
                    {
                        markup.Named[named.Groups[1].Value] = value;
                    }
                    else if (value.Length > 0)
                    {
                        markup.Args.Add(value);
                    }
                }
                return markup;
            }
        }

        // a {Binding Path, Converter=, ConverterParameter=, Mode=}: evaluated against the inherited DataContext, again when
        // that changes or the source raises PropertyChanged; TwoWay writes the target's changes back
        private sealed class BindingExpression
        {
            private readonly object m_Target;
            private readonly PropertyInfo m_Property;
            private readonly FrameworkElement m_Element;
            private readonly XElement m_Xml;
            private readonly string[] m_Path;
            private readonly IValueConverter m_Converter;
            private readonly object m_Parameter;
            private readonly BindingMode m_Mode = BindingMode.OneWay;
            private readonly object m_Default;
            private readonly List<INotifyPropertyChanged> m_Watched = new List<INotifyPropertyChanged>();
            private bool m_Busy;

            internal BindingExpression(object target, PropertyInfo property, Markup markup, XElement e, Context ctx)
            {
                m_Target = target;
                m_Property = property;
                m_Xml = e;
                m_Element = ctx.Ancestors.OfType<FrameworkElement>().LastOrDefault();
                // Only Path, Converter, ConverterParameter and Mode are read. ElementName, Source,
                // RelativeSource, FallbackValue, TargetNullValue and StringFormat are ignored, so
                // a binding that uses them still reads the inherited DataContext, unlike
                // Silverlight.
                string path = markup["Path"] ?? markup.First;
                // The path is split on dots only. Indexers such as Items[0] and attached forms
                // such as (Grid.Row) therefore find no property and leave the target's own value,
                // where Silverlight resolves them.
                m_Path = string.IsNullOrEmpty(path) || path == "." ? new string[0] : path.Split('.');
                m_Converter = Value(markup["Converter"], ctx) as IValueConverter;
                m_Parameter = Value(markup["ConverterParameter"], ctx);
                m_Mode = markup["Mode"] == null ? m_Mode : (BindingMode)Enum.Parse(typeof(BindingMode), markup["Mode"], true);
                m_Default = property.CanRead ? property.GetValue(target) : null;
            }

            private static object Value(string text, Context ctx)
            {
                object value = text != null && text.StartsWith("{") ? Provide(Markup.Parse(text), ctx) : text;
                return value == Unset ? null : value;
            }

            internal void Attach()
            {
                s_Bindings.GetOrCreateValue((object)m_Element ?? m_Target).Add(this);
                if (m_Element != null)
                {
                    m_Element.DataContextChanged += OnContextChanged;
                }
                // TextChanged, ValueChanged, Checked/Unchecked... tell of the target's changes
                foreach (string name in m_Mode != BindingMode.TwoWay ? new string[0] : m_Property.Name == "IsChecked" ? new[] { "Checked", "Unchecked" } : new[] { m_Property.Name + "Changed" })
                {
                    // A TwoWay binding of TextBox.Text writes back on every TextChanged here,
                    // whereas Silverlight by default writes it back only when the box loses focus.
                    EventInfo ev = m_Target.GetType().GetEvent(name);
                    ev?.AddEventHandler(m_Target, Delegate.CreateDelegate(ev.EventHandlerType, this, typeof(BindingExpression).GetMethod(nameof(WriteBack), BindingFlags.Instance | BindingFlags.NonPublic)));
                }
                Update();
            }

            internal void Detach()
            {
                if (m_Element != null)
                {
                    m_Element.DataContextChanged -= OnContextChanged;
                }
                Watch(null);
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

            // watches the source (null: stops watching all)
            private void Watch(object source)
            {
                if (source is INotifyPropertyChanged notifying)
                {
                    notifying.PropertyChanged += OnSourceChanged;
                    m_Watched.Add(notifying);
                }
                else if (source == null)
                {
                    m_Watched.ForEach(w => w.PropertyChanged -= OnSourceChanged);
                    m_Watched.Clear();
                }
            }

            // a binding of DataContext itself reads the parent's
            private object Source()
            {
                return m_Property.Name == "DataContext" && m_Target == m_Element ? (m_Element.Parent as FrameworkElement)?.DataContext : m_Element?.DataContext;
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
                    Watch(null);
                    object value = Source();
                    bool found = value != null || m_Path.Length == 0;
                    for (int i = 0; i < m_Path.Length && found; i++)
                    {
                        Watch(m_Mode == BindingMode.OneTime ? Unset : value);
                        PropertyInfo property = Property(value.GetType(), m_Path[i]);
                        value = property?.GetValue(value, NoWrap, null, null, null);
                        found = property != null && (value != null || i == m_Path.Length - 1);
                    }
                    if (found && m_Converter != null)
                    {
                        value = m_Converter.Convert(value, m_Property.PropertyType, m_Parameter, CultureInfo.CurrentCulture);
                    }
                    // an unresolved path leaves the target's own value
                    value = found ? ConvertValue(value, m_Property.PropertyType, m_Xml) : m_Default;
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

            private void WriteBack(object sender, EventArgs e)
            {
                object owner = m_Busy || m_Path.Length == 0 ? null : Source();
                for (int i = 0; i < m_Path.Length - 1 && owner != null; i++)
                {
                    owner = Property(owner.GetType(), m_Path[i])?.GetValue(owner);
                }
                PropertyInfo property = owner == null ? null : Property(owner.GetType(), m_Path[m_Path.Length - 1]);
                object value = property == null || !property.CanWrite ? Unset : m_Property.GetValue(m_Target);
                if (value != Unset && m_Converter != null)
                {
                    value = m_Converter.ConvertBack(value, property.PropertyType, m_Parameter, CultureInfo.CurrentCulture);
                }
                if (value == Unset || (value = ConvertValue(value, property.PropertyType, m_Xml)) == Unset)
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
            if (node is ItemsControl || node is Panel)
            {
                return node is Panel panel ? panel.Children : ((ItemsControl)node).ItemContainers;
            }
            PropertyInfo content = node is FrameworkElement ? Xaml.Property(node.GetType(), "Content") ?? Xaml.Property(node.GetType(), "Child") : null;
            return content?.GetValue(node) is DependencyObject child ? new[] { child } : Enumerable.Empty<DependencyObject>();
        }

        internal static IEnumerable<DependencyObject> Descendants(DependencyObject node)
        {
            return new[] { node }.Concat(Children(node).ToList().SelectMany(Descendants));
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
            foreach (UIElement old in control.ItemContainers.Where(c => !items.Contains(c)))
            {
                FrameworkElement.SetParent(old, null);
                Xaml.Detach(old);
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
                if (container != item)
                {
                    Phone.Entered(container);
                }
            }
            Selector selector = control as Selector;
            if (selector?.SelectedItem != null && (reset || !items.Contains(selector.SelectedItem)))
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
