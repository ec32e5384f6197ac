// Stand-in for the phone's frame, pages and navigation (Microsoft.Phone.Controls, System.Windows.Navigation),
// the application bar and lifetime service (Microsoft.Phone.Shell) and the phone toolkit's controls.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace System.Windows.Navigation
{
    public class NavigationEventArgs : EventArgs { }
    public delegate void NavigatedEventHandler(object sender, NavigationEventArgs e);

    public class NavigationFailedEventArgs : EventArgs
    {
        public bool Handled { get; set; }
    }
    public delegate void NavigationFailedEventHandler(object sender, NavigationFailedEventArgs e);

    public class NavigationContext
    {
        internal NavigationContext(IDictionary<string, string> query) { QueryString = query; }
        public IDictionary<string, string> QueryString { get; private set; }
    }

    public class NavigationService
    {
        private readonly Microsoft.Phone.Controls.PhoneApplicationFrame _frame;
        internal NavigationService(Microsoft.Phone.Controls.PhoneApplicationFrame frame) { _frame = frame; }
        public bool Navigate(Uri source) { return _frame.Navigate(source); }
        public void GoBack() { _frame.GoBack(); }
        public bool CanGoBack { get { return _frame.CanGoBack; } }
    }
}

namespace Microsoft.Phone.Controls
{
    public class ObscuredEventArgs : EventArgs
    {
        public ObscuredEventArgs(bool isLocked) { IsLocked = isLocked; }
        public bool IsLocked { get; private set; }
    }

    public class PhoneApplicationPage : Page
    {
        public Microsoft.Phone.Shell.ApplicationBar ApplicationBar { get; set; }
        public NavigationService NavigationService { get; internal set; }
        public NavigationContext NavigationContext { get; internal set; }
        public event EventHandler<CancelEventArgs> BackKeyPress;

        protected virtual void OnNavigatedTo(NavigationEventArgs e) { }
        protected virtual void OnNavigatedFrom(NavigationEventArgs e) { }

        internal void NavigatedTo(NavigationEventArgs e) { OnNavigatedTo(e); }
        internal void NavigatedFrom(NavigationEventArgs e) { OnNavigatedFrom(e); }
        internal bool RaiseBackKeyPress()
        {
            var args = new CancelEventArgs();
            if (BackKeyPress != null) BackKeyPress(this, args);
            return args.Cancel;
        }
    }

    public class PhoneApplicationFrame : ContentControl
    {
        /// <summary>The frame the phone shows: the first one the app creates.</summary>
        internal static PhoneApplicationFrame Root;
        private readonly List<KeyValuePair<Uri, PhoneApplicationPage>> _backStack = new List<KeyValuePair<Uri, PhoneApplicationPage>>();
        private Uri _current;

        public event NavigatedEventHandler Navigated;
        public event NavigationFailedEventHandler NavigationFailed;
        public event EventHandler<ObscuredEventArgs> Obscured;
        public event EventHandler Unobscured;

        public PhoneApplicationFrame() { if (Root == null) Root = this; }

        public bool CanGoBack { get { return _backStack.Count > 0; } }

        /// <summary>Queued as on the phone: the page changes after the caller returns.</summary>
        public bool Navigate(Uri source)
        {
            Dispatcher.BeginInvoke(() =>
            {
                PhoneApplicationPage page;
                try
                {
                    var asm = Application.AppAssembly;
                    using (var s = Application.OpenPackageFile(asm, source))
                    {
                        if (s == null) throw new InvalidOperationException("No XAML at " + source);
                        var cls = (string)System.Xml.Linq.XDocument.Load(s).Root.Attribute((System.Xml.Linq.XNamespace)"http://schemas.microsoft.com/winfx/2006/xaml" + "Class");
                        page = (PhoneApplicationPage)Activator.CreateInstance(asm.GetType(cls, true));
                    }
                }
                catch (Exception ex)
                {
                    var args = new NavigationFailedEventArgs();
                    if (NavigationFailed != null) NavigationFailed(this, args);
                    if (!args.Handled) throw;
                    global::Phone.PhoneHost.Report("Navigation failed: " + source + ": " + (ex.InnerException ?? ex).Message);
                    return;
                }
                var old = Content as PhoneApplicationPage;
                if (old != null) _backStack.Add(new KeyValuePair<Uri, PhoneApplicationPage>(_current, old));
                Show(page, source, old);
            });
            return true;
        }

        public void GoBack()
        {
            Dispatcher.BeginInvoke(() =>
            {
                // An empty back stack is ignored here; on the phone, GoBack with nothing to go
                // back to throws InvalidOperationException.
                if (_backStack.Count == 0) return;
                var entry = _backStack[_backStack.Count - 1];
                _backStack.RemoveAt(_backStack.Count - 1);
                Show(entry.Value, entry.Key, Content as PhoneApplicationPage);
            });
        }

        private void Show(PhoneApplicationPage page, Uri uri, PhoneApplicationPage old)
        {
            var args = new NavigationEventArgs();
            if (old != null) old.NavigatedFrom(args);
            string q = uri.OriginalString.Contains("?") ? uri.OriginalString.Substring(uri.OriginalString.IndexOf('?') + 1) : string.Empty;
            page.NavigationContext = new NavigationContext(q.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(kv => kv.Split(new[] { '=' }, 2)).ToDictionary(kv => Uri.UnescapeDataString(kv[0]), kv => kv.Length > 1 ? Uri.UnescapeDataString(kv[1]) : string.Empty));
            page.NavigationService = new NavigationService(this);
            page.Parent = this;
            _current = uri;
            Content = page;
            if (Navigated != null) Navigated(this, args);
            page.NavigatedTo(args);
            if (old != null) old.RaiseUnloaded();
            Dispatcher.BeginInvoke(() => { if (Content == page) page.RaiseLoaded(); });
        }

        internal void RaiseObscured(bool locked) { if (Obscured != null) Obscured(this, new ObscuredEventArgs(locked)); }
        internal void RaiseUnobscured() { if (Unobscured != null) Unobscured(this, EventArgs.Empty); }
    }

    /// <summary>The phone toolkit's frame with page transitions; transitions are not drawn.</summary>
    public class TransitionFrame : PhoneApplicationFrame { }

    public class ToggleSwitch : ContentControl
    {
        public object Header { get; set; }
        public bool? IsChecked { get; set; }
        public event EventHandler<RoutedEventArgs> Click;
        internal void Toggle()
        {
            IsChecked = IsChecked != true;
            if (Click != null) Click(this, new RoutedEventArgs());
        }
    }

    public class DateTimeValueChangedEventArgs : EventArgs { }

    public class TimePicker : Control
    {
        private DateTime? _value;
        public event EventHandler<DateTimeValueChangedEventArgs> ValueChanged;
        public DateTime? Value
        {
            get { return _value; }
            set
            {
                bool changed = _value != value;
                _value = value;
                if (changed && ValueChanged != null) ValueChanged(this, new DateTimeValueChangedEventArgs());
            }
        }
    }
}

namespace Microsoft.Phone.Shell
{
    public class ApplicationBar
    {
        private readonly List<object> _buttons = new List<object>();
        private readonly List<object> _menuItems = new List<object>();
        private bool _visible = true;
        /// <summary>
        /// There is no limit on the number of buttons here; the phone's ApplicationBar accepts at
        /// most four icon buttons.
        /// </summary>
        public List<object> Buttons { get { return _buttons; } }
        public List<object> MenuItems { get { return _menuItems; } }
        public bool IsVisible { get { return _visible; } set { _visible = value; } }
    }

    public class ApplicationBarMenuItem
    {
        private bool _enabled = true;
        public string Text { get; set; }
        public bool IsEnabled { get { return _enabled; } set { _enabled = value; } }
        public event EventHandler Click;
        internal void RaiseClick() { if (Click != null) Click(this, EventArgs.Empty); }
    }

    public class ApplicationBarIconButton : ApplicationBarMenuItem
    {
        public Uri IconUri { get; set; }
    }

    public class LaunchingEventArgs : EventArgs { }
    public class ClosingEventArgs : EventArgs { }
    public class ActivatedEventArgs : EventArgs { }
    public class DeactivatedEventArgs : EventArgs { }

    public class PhoneApplicationService
    {
        public static PhoneApplicationService Current { get; private set; }
        public event EventHandler<LaunchingEventArgs> Launching;
        public event EventHandler<ClosingEventArgs> Closing;
        public event EventHandler<ActivatedEventArgs> Activated;
        public event EventHandler<DeactivatedEventArgs> Deactivated;

        public PhoneApplicationService() { Current = this; }

        internal void RaiseLaunching() { if (Launching != null) Launching(this, new LaunchingEventArgs()); }
        internal void RaiseClosing() { if (Closing != null) Closing(this, new ClosingEventArgs()); }
        internal void RaiseActivated() { if (Activated != null) Activated(this, new ActivatedEventArgs()); }
        internal void RaiseDeactivated() { if (Deactivated != null) Deactivated(this, new DeactivatedEventArgs()); }
    }

    /// <summary>The status bar: attached in the XAML, not drawn.</summary>
    public static class SystemTray { }
}
