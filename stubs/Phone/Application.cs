// Stand-in for Silverlight's Application (System.Windows) with LoadComponent / GetResourceStream over the
// app assembly's embedded package files, and the phone's MessageBox.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Resources;

namespace System.Windows
{
    public class ApplicationUnhandledExceptionEventArgs : EventArgs
    {
        public ApplicationUnhandledExceptionEventArgs(Exception ex, bool handled) { ExceptionObject = ex; Handled = handled; }
        public Exception ExceptionObject { get; set; }
        public bool Handled { get; set; }
    }

    public class ResourceDictionary : Dictionary<object, object> { }

    public class Application
    {
        internal Dictionary<string, object> NameScope;
        private readonly ArrayList _lifetimeObjects = new ArrayList();
        private readonly ResourceDictionary _resources = new ResourceDictionary();

        public static Application Current { get; private set; }
        public UIElement RootVisual { get; set; }
        public IList ApplicationLifetimeObjects { get { return _lifetimeObjects; } }
        public ResourceDictionary Resources { get { return _resources; } }
        public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException;

        public Application()
        {
            // In this stub the light-theme resource is fixed to Collapsed, so Utils.LightTheme
            // always reports the dark theme; on the phone that resource follows the user's theme
            // setting.
            Current = this;
            // The phone's dark theme.
            _resources["PhoneLightThemeVisibility"] = Visibility.Collapsed;
        }

        internal static void RaiseUnhandledException(Exception e)
        {
            var args = new ApplicationUnhandledExceptionEventArgs(e, false);
            var app = Current;
            if (app != null && app.UnhandledException != null) app.UnhandledException(app, args);
            if (!args.Handled) Phone.PhoneHost.Report("UNHANDLED " + e);
        }

        /// <summary>"/Assembly;component/path" or "path" → the embedded package file.</summary>
        internal static Stream OpenPackageFile(Assembly asm, Uri uri)
        {
            string path = uri.OriginalString;
            int c = path.IndexOf(";component/");
            if (c >= 0) path = path.Substring(c + 11);
            path = path.TrimStart('/').Split('?')[0];
            var name = asm.GetManifestResourceNames().FirstOrDefault(n => string.Equals(n, path, StringComparison.OrdinalIgnoreCase));
            return name == null ? null : asm.GetManifestResourceStream(name);
        }

        internal static Assembly AppAssembly { get { return Current == null ? Assembly.GetEntryAssembly() : Current.GetType().Assembly; } }

        public static void LoadComponent(object component, Uri resourceLocator)
        {
            using (var s = OpenPackageFile(component.GetType().Assembly, resourceLocator))
            {
                if (s == null) throw new IOException("Package file not found: " + resourceLocator);
                Markup.XamlLoader.Load(component, Xml.Linq.XDocument.Load(s).Root);
            }
        }

        public static StreamResourceInfo GetResourceStream(Uri uriResource)
        {
            var s = OpenPackageFile(AppAssembly, uriResource);
            return s == null ? null : new StreamResourceInfo(s, null);
        }
    }

    public enum MessageBoxButton { OK, OKCancel }
    public enum MessageBoxResult { None = 0, OK = 1, Cancel = 2, Yes = 6, No = 7 }

    public static class MessageBox
    {
        /// <summary>The open modal message, if any: caption, text and whether it has Cancel.</summary>
        internal static string[] Open;
        private static MessageBoxResult _answer;
        private static readonly object _lock = new object();

        /// <summary>Blocks the calling thread until the user answers.</summary>
        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button)
        {
            lock (_lock)
            {
                Open = new[] { caption, messageBoxText, button == MessageBoxButton.OKCancel ? "ok/cancel" : "ok" };
                while (Open != null) Monitor.Wait(_lock);
                return button == MessageBoxButton.OK ? MessageBoxResult.OK : _answer;
            }
        }

        internal static void Answer(bool ok)
        {
            lock (_lock)
            {
                _answer = ok ? MessageBoxResult.OK : MessageBoxResult.Cancel;
                Open = null;
                Monitor.PulseAll(_lock);
            }
        }
    }
}

namespace System.Windows.Resources
{
    public class StreamResourceInfo
    {
        /// <summary>
        /// The content type is ignored in this stub, which has no ContentType property;
        /// Silverlight's StreamResourceInfo keeps it there.
        /// </summary>
        public StreamResourceInfo(Stream stream, string contentType) { Stream = stream; }
        public Stream Stream { get; private set; }
    }
}
