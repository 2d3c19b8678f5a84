// Stand-in for the phone's XAML loader (Application.LoadComponent): reads a page's embedded .xaml
// into its object. Attributes set properties or hook events to the root object's methods; the
// stand-in controls have no layout, so attributes and property elements naming a property they
// lack (margins, brushes, orientation) are passed over, as the text shell draws no layout.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Linq;

namespace PhoneStandIn
{
    internal static class XamlLoader
    {
        static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";
        const string Presentation = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";
        static readonly string[] PresentationNamespaces = { "System.Windows.Controls", "System.Windows", "System.Windows.Media" };
        const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>Reads "/Assembly;component/file.xaml" into the given object.</summary>
        public static void Load(object component, Uri uri)
        {
            var parts = uri.OriginalString.TrimStart('/').Split(new[] { ";component/" }, StringSplitOptions.None);
            var root = Read(Assembly.Load(new AssemblyName(parts[0])), parts[1]);
            Build(root, component, component, new Dictionary<string, object>());
        }

        /// <summary>Makes the page whose XAML is the given file of the running app.</summary>
        public static object CreatePage(string file)
        {
            var assembly = Application.Current.GetType().Assembly;
            var cls = (string)Read(assembly, file).Attribute(X + "Class");
            return Activator.CreateInstance(assembly.GetType(cls, true));
        }

        static XElement Read(Assembly assembly, string file)
        {
            using (var stream = assembly.GetManifestResourceStream(file))
            {
                if (stream == null) throw new FileNotFoundException("No XAML resource " + file + " in " + assembly.GetName().Name);
                return XDocument.Load(stream).Root;
            }
        }

        internal static object Build(XElement e, object obj, object root, Dictionary<string, object> scope)
        {
            if (obj == null) obj = Activator.CreateInstance(ResolveType(e.Name.Namespace, e.Name.LocalName));
            var template = obj as DataTemplate;
            if (template != null)
            {
                template.Xaml = e.Elements().Single();
                return template;
            }
            if (obj == root && obj is FrameworkElement) ((FrameworkElement)obj).NameScope = scope;

            foreach (var a in e.Attributes())
            {
                if (a.IsNamespaceDeclaration) continue;
                if (a.Name == X + "Name")
                {
                    if (scope != null) scope[a.Value] = obj;
                    if (obj is FrameworkElement) ((FrameworkElement)obj).Name = a.Value;
                    continue;
                }
                if (a.Name.Namespace == X) continue;
                var local = a.Name.LocalName;
                int dot = local.IndexOf('.');
                if (dot > 0)
                {
                    var owner = ResolveType(a.Name.Namespace == XNamespace.None ? e.Name.Namespace : a.Name.Namespace, local.Substring(0, dot), false);
                    var setter = owner == null ? null : owner.GetMethod("Set" + local.Substring(dot + 1), BindingFlags.Static | BindingFlags.Public);
                    if (setter != null)
                        setter.Invoke(null, new[] { obj, Convert(a.Value, setter.GetParameters()[1].ParameterType) });
                    continue;
                }
                var ev = obj.GetType().GetEvent(local);
                if (ev != null)
                {
                    var handler = root.GetType().GetMethod(a.Value, AnyInstance);
                    if (handler == null) throw new MissingMethodException(root.GetType().Name, a.Value);
                    ev.AddEventHandler(obj, Delegate.CreateDelegate(ev.EventHandlerType, root, handler));
                    continue;
                }
                var property = obj.GetType().GetProperty(local);
                if (property == null) continue;
                var value = a.Value.StartsWith("{") ? Markup(a.Value) : Convert(a.Value, property.PropertyType);
                if (value is Binding)
                    ((FrameworkElement)obj).Bindings[local] = (Binding)value;
                else
                    property.SetValue(obj, value);
            }

            foreach (var c in e.Elements())
            {
                var local = c.Name.LocalName;
                int dot = local.IndexOf('.');
                if (dot < 0)
                {
                    AddChild(obj, Build(c, null, root, scope));
                    continue;
                }
                var owner = ResolveType(c.Name.Namespace, local.Substring(0, dot));
                var name = local.Substring(dot + 1);
                if (!owner.IsInstanceOfType(obj))
                {
                    var setter = owner.GetMethod("Set" + name, BindingFlags.Static | BindingFlags.Public);
                    if (setter != null) setter.Invoke(null, new[] { obj, Build(c.Elements().Single(), null, root, scope) });
                    continue;
                }
                var property = obj.GetType().GetProperty(name);
                if (property == null) continue;
                var current = property.GetValue(obj);
                if (current is IDictionary)
                    foreach (var item in c.Elements())
                        ((IDictionary)current)[(string)item.Attribute(X + "Key")] = Build(item, null, root, scope);
                else if (current is IList)
                    foreach (var item in c.Elements())
                        ((IList)current).Add(Build(item, null, root, scope));
                else
                    property.SetValue(obj, Build(c.Elements().Single(), null, root, scope));
            }
            return obj;
        }

        static void AddChild(object parent, object child)
        {
            IList list = null;
            // The phone places a child through the parent's ContentProperty attribute. This stub
            // tries Children, Items and Buttons, then falls back to Content, and a parent with
            // none of these throws.
            foreach (var name in new[] { "Children", "Items", "Buttons" })
            {
                var p = parent.GetType().GetProperty(name);
                if (p != null) { list = (IList)p.GetValue(parent); break; }
            }
            if (list != null) list.Add(child);
            else parent.GetType().GetProperty("Content").SetValue(parent, child);
            if (child is FrameworkElement && parent is FrameworkElement)
                ((FrameworkElement)child).Parent = (FrameworkElement)parent;
        }

        /// <summary>{StaticResource key} or {Binding [Path=]path[, Source={StaticResource key}]}.</summary>
        static object Markup(string text)
        {
            text = text.Trim().TrimStart('{');
            text = text.Substring(0, text.Length - 1).Trim();
            int space = text.IndexOf(' ');
            var kind = space < 0 ? text : text.Substring(0, space);
            var rest = space < 0 ? "" : text.Substring(space + 1).Trim();
            if (kind == "StaticResource")
            {
                object value;
                if (Application.Current.Resources.TryGetValue(rest, out value)) return value;
                // A missing key starting with Phone gives null in this stub, whereas the phone
                // supplies its Phone theme resources. Any other missing key throws.
                if (rest.StartsWith("Phone")) return null;
                throw new KeyNotFoundException("No resource " + rest);
            }
            // Only StaticResource and Binding are read, and a binding keeps just Path and Source.
            // Other extensions the phone knows, such as TemplateBinding, throw here, and binding
            // settings such as Mode or Converter are dropped.
            if (kind != "Binding") throw new NotSupportedException(kind);
            var binding = new Binding();
            foreach (var part in SplitTopLevel(rest))
            {
                int eq = part.IndexOf('=');
                var key = eq < 0 ? "Path" : part.Substring(0, eq).Trim();
                var value = eq < 0 ? part : part.Substring(eq + 1).Trim();
                if (key == "Path") binding.Path = value;
                else if (key == "Source") binding.Source = value.StartsWith("{") ? Markup(value) : value;
            }
            return binding;
        }

        static IEnumerable<string> SplitTopLevel(string text)
        {
            int depth = 0, start = 0;
            for (int i = 0; i <= text.Length; i++)
            {
                if (i == text.Length || (text[i] == ',' && depth == 0))
                {
                    var part = text.Substring(start, i - start).Trim();
                    if (part.Length > 0) yield return part;
                    start = i + 1;
                }
                else if (text[i] == '{') depth++;
                else if (text[i] == '}') depth--;
            }
        }

        internal static object Convert(string text, Type type)
        {
            if (type == typeof(string) || type == typeof(object)) return text;
            if (type == typeof(bool)) return bool.Parse(text);
            if (type.IsEnum) return Enum.Parse(type, text);
            if (type == typeof(Uri)) return new Uri(text, UriKind.RelativeOrAbsolute);
            if (type == typeof(ImageSource)) return new BitmapImage(new Uri(text, UriKind.RelativeOrAbsolute));
            // Values go through Convert.ChangeType instead of the type converters the phone's
            // loader uses, so text for types such as Thickness or brushes is not read here.
            return System.Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        static readonly Dictionary<string, Type> types = new Dictionary<string, Type>();

        internal static Type ResolveType(XNamespace ns, string name, bool required = true)
        {
            var key = ns.NamespaceName + "|" + name;
            Type type;
            if (types.TryGetValue(key, out type)) return type;
            var candidates = ns.NamespaceName == Presentation ? PresentationNamespaces
                : new[] { ns.NamespaceName.Substring("clr-namespace:".Length).Split(';')[0] };
            foreach (var c in candidates)
                foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    type = assembly.GetType(c + "." + name);
                    if (type != null) return types[key] = type;
                }
            if (!required) return null;
            throw new TypeLoadException("No type " + name + " in " + ns.NamespaceName);
        }
    }
}
