// Stand-in for the XAML runtime that Application.LoadComponent runs: creates the elements of an embedded .xaml,
// sets simple attributes, hooks event attributes to the component's handlers and registers x:Name'd elements.
// {StaticResource} and attached properties (Grid.Row...) are ignored; a DataTemplate keeps its XAML.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using System.Windows.Controls;

namespace System.Windows.Markup
{
    internal static class XamlLoader
    {
        private static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";
        private static readonly string[] Presentation = { "System.Windows.Controls", "System.Windows", "System.Windows.Media", "Microsoft.Phone.Controls" };

        /// <summary>Fills an existing component (page or application) from its XAML.</summary>
        public static void Load(object component, XElement xaml)
        {
            var scope = new Dictionary<string, object>();
            var fe = component as FrameworkElement;
            if (fe != null) fe.NameScope = scope;
            Fill(component, xaml, component, scope);
            if (component is Application) ((Application)component).NameScope = scope;
        }

        internal static object Create(XElement el, object owner, Dictionary<string, object> scope)
        {
            var obj = Activator.CreateInstance(ResolveType(el.Name));
            Fill(obj, el, owner, scope);
            return obj;
        }

        internal static Type ResolveType(XName name)
        {
            string ns = name.NamespaceName;
            IEnumerable<string> candidates = ns.StartsWith("clr-namespace:")
                ? new[] { ns.Substring(14).Split(';')[0] + "." + name.LocalName }
                : Presentation.Select(p => p + "." + name.LocalName);
            foreach (var full in candidates)
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    var t = asm.GetType(full);
                    if (t != null) return t;
                }
            throw new XamlParseException("Unknown element: " + name);
        }

        private static void Fill(object obj, XElement el, object owner, Dictionary<string, object> scope)
        {
            var type = obj.GetType();
            foreach (var a in el.Attributes())
            {
                if (a.IsNamespaceDeclaration || a.Name == X + "Class" || a.Name == X + "Key") continue;
                if (a.Name == X + "Name" || (a.Name.LocalName == "Name" && a.Name.Namespace == XNamespace.None))
                {
                    scope[a.Value] = obj;
                    var np = type.GetProperty("Name");
                    if (np != null && np.CanWrite) np.SetValue(obj, a.Value);
                    continue;
                }
                string name = a.Name.LocalName;
                if (name.Contains(".")) continue; // attached property
                var ev = type.GetEvent(name);
                if (ev != null)
                {
                    var handler = owner.GetType().GetMethod(a.Value, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (handler == null) throw new XamlParseException("Handler not found: " + a.Value);
                    ev.AddEventHandler(obj, Delegate.CreateDelegate(ev.EventHandlerType, owner, handler));
                    continue;
                }
                var p = type.GetProperty(name);
                // An attribute with no writable property of that name is skipped silently here,
                // while the real XAML parser throws a XamlParseException for it.
                if (p == null || !p.CanWrite) continue;
                if (a.Value.StartsWith("{Binding"))
                {
                    var fe = (FrameworkElement)obj;
                    if (fe.Bindings == null) fe.Bindings = new List<KeyValuePair<PropertyInfo, string>>();
                    fe.Bindings.Add(new KeyValuePair<PropertyInfo, string>(p, a.Value.Substring(8).Trim(' ', '}')));
                    continue;
                }
                if (a.Value.StartsWith("{")) continue; // {StaticResource ...}
                object value;
                // Only string, object, enum, Uri, ImageSource, bool, double and int values are
                // converted here; other types (brushes, thicknesses and more) and values that fail
                // to parse leave the property unset silently, whereas real XAML converts them
                // through type converters and throws on a bad value.
                if (TryConvert(a.Value, p.PropertyType, out value)) p.SetValue(obj, value);
            }

            foreach (var child in el.Elements())
            {
                string local = child.Name.LocalName;
                if (local.Contains("."))
                {
                    var p = type.GetProperty(local.Substring(local.IndexOf('.') + 1));
                    if (p == null) continue;
                    if (p.PropertyType == typeof(DataTemplate))
                    {
                        p.SetValue(obj, new DataTemplate { Xaml = child.Elements().First().Elements().First(), Owner = owner });
                        continue;
                    }
                    var list = p.GetValue(obj) as IList;
                    if (list != null && p.PropertyType != typeof(string))
                    {
                        foreach (var item in child.Elements()) list.Add(Adopt(obj, Create(item, owner, scope)));
                        continue;
                    }
                    var first = child.Elements().FirstOrDefault();
                    if (first != null && p.CanWrite) p.SetValue(obj, Adopt(obj, Create(first, owner, scope)));
                    continue;
                }
                AddContent(obj, Adopt(obj, Create(child, owner, scope)));
            }
        }

        private static object Adopt(object parent, object child)
        {
            var fe = child as FrameworkElement;
            if (fe != null && parent is FrameworkElement) fe.Parent = (FrameworkElement)parent;
            return child;
        }

        private static void AddContent(object parent, object child)
        {
            if (parent is Panel) ((Panel)parent).Children.Add((UIElement)child);
            else if (parent is ContentControl) ((ContentControl)parent).Content = child;
            else if (parent is ItemsControl) ((ItemsControl)parent).Items.Add(child);
            else if (parent is Microsoft.Phone.Shell.ApplicationBar)
            {
                var bar = (Microsoft.Phone.Shell.ApplicationBar)parent;
                if (child is Microsoft.Phone.Shell.ApplicationBarIconButton) bar.Buttons.Add(child);
                else bar.MenuItems.Add(child);
            }
        }

        private static bool TryConvert(string s, Type t, out object value)
        {
            value = null;
            var u = Nullable.GetUnderlyingType(t) ?? t;
            try
            {
                if (u == typeof(string) || u == typeof(object)) value = s;
                else if (u.IsEnum) value = Enum.Parse(u, s, true);
                else if (u == typeof(Uri)) value = new Uri(s, UriKind.RelativeOrAbsolute);
                else if (u == typeof(Media.ImageSource)) value = new Media.Imaging.BitmapImage(new Uri(s, UriKind.RelativeOrAbsolute));
                else if (u == typeof(bool) || u == typeof(double) || u == typeof(int)) value = Convert.ChangeType(s, u, CultureInfo.InvariantCulture);
                else return false;
                return true;
            }
            catch (FormatException) { return false; }
            catch (ArgumentException) { return false; }
        }
    }

    public class XamlParseException : Exception
    {
        public XamlParseException(string message) : base(message) { }
    }
}
