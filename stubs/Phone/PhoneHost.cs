// The host stand-in: plays the phone's part. It creates the app on the UI thread, raises Launching, opens the
// manifest's first page, then takes the user's actions one a line and prints the screen after each.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Coding4Fun.Phone.Controls;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;

namespace Phone
{
    public static class PhoneHost
    {
        private static readonly List<string> _reports = new List<string>();
        private static Dispatcher UI { get { return Deployment.Current.Dispatcher; } }
        private static PhoneApplicationFrame Frame { get { return PhoneApplicationFrame.Root; } }

        public const string Usage = "actions: tap <name|text> | tap item <N> [name] | select <N> | type <name> <text> | switch <name|header> | time <name> <HH:mm> | slide <name> <value> | ok | cancel | answer <text> | back | lock | unlock | deactivate | activate | wait <seconds> | screen | quit";

        /// <summary>What launchers, the vibrator and the platform were asked, for the host's output.</summary>
        internal static void Report(string line) { lock (_reports) _reports.Add(line); }

        internal static string[] TakeReports()
        {
            lock (_reports) { var r = _reports.ToArray(); _reports.Clear(); return r; }
        }

        /// <summary>The start: options --mic file.wav and --camera folder, then actions from standard input.</summary>
        public static int Run(string[] args, Func<Application> createApp)
        {
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--mic") CaptureDeviceConfiguration.MicrophoneWav = args[i + 1];
                else if (args[i] == "--camera") CaptureDeviceConfiguration.CameraFolder = args[i + 1];
            }
            Console.WriteLine(Usage);
            Console.WriteLine(Launch(createApp));
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                Console.WriteLine("> " + line);
                Console.WriteLine(Do(line));
                if (line == "quit" || Frame.Content == null) break;
            }
            return 0;
        }

        internal static Application App;

        /// <summary>Creates the app, raises Launching and opens the manifest's first page.</summary>
        internal static string Launch(Func<Application> createApp)
        {
            UI.Invoke(() =>
            {
                App = createApp();
                Service(s => s.RaiseLaunching());
                using (var s = Application.OpenPackageFile(App.GetType().Assembly, new Uri("WMAppManifest.xml", UriKind.Relative)))
                {
                    var page = (string)System.Xml.Linq.XDocument.Load(s).Descendants("DefaultTask").First().Attribute("NavigationPage");
                    Frame.Navigate(new Uri("/" + page, UriKind.Relative));
                }
            });
            WaitIdle();
            return Screen();
        }

        private static void Service(Action<PhoneApplicationService> a)
        {
            foreach (var s in App.ApplicationLifetimeObjects.OfType<PhoneApplicationService>()) a(s);
        }

        /// <summary>Performs one user action, waits until the app is idle (or a message box waits) and returns the screen.</summary>
        internal static string Do(string line)
        {
            var words = line.Split(new[] { ' ' }, 2);
            string verb = words[0], rest = words.Length > 1 ? words[1].Trim() : string.Empty;
            switch (verb)
            {
                case "ok": case "cancel": case "answer":
                    if (MessageBox.Open != null) MessageBox.Answer(verb != "cancel");
                    else Post(() => { var p = TopPopup(); if (p != null) p.Answer(verb != "cancel", verb == "answer" ? rest : null); });
                    break;
                case "wait": Thread.Sleep((int)(double.Parse(rest, System.Globalization.CultureInfo.InvariantCulture) * 1000)); break;
                case "lock": Post(() => Frame.RaiseObscured(true)); break;
                case "unlock": Post(() => Frame.RaiseUnobscured()); break;
                // Only the Deactivated event is raised and the app's objects stay in memory,
                // whereas the phone may end a deactivated app's process and start it fresh when
                // the user returns.
                case "deactivate": Post(() => Service(s => s.RaiseDeactivated())); break;
                case "activate": Post(() => Service(s => s.RaiseActivated())); break;
                case "quit": Post(() => { Service(s => s.RaiseClosing()); Frame.Content = null; }); break;
                case "back":
                    Post(() =>
                    {
                        var popup = TopPopup();
                        if (popup != null) { popup.Answer(false, null); return; }
                        var page = Frame.Content as PhoneApplicationPage;
                        if (page != null && page.RaiseBackKeyPress()) return;
                        if (Frame.CanGoBack) Frame.GoBack();
                        else { Service(s => s.RaiseClosing()); Frame.Content = null; }
                    });
                    break;
                case "screen": break;
                default: Post(() => Act(verb, rest)); break;
            }
            WaitIdle();
            return Screen();
        }

        private static void Post(Action a) { UI.BeginInvoke(a); }

        private static void Act(string verb, string rest)
        {
            var args = rest.Split(new[] { ' ' }, 2);
            switch (verb)
            {
                case "tap":
                    if (args[0] == "item") { TapItem(rest.Substring(4).Trim()); return; }
                    var target = Find(rest);
                    if (target is Button) { if (((Button)target).IsEnabled) ((Button)target).RaiseClick(); }
                    else if (target is ToggleSwitch) { if (((ToggleSwitch)target).IsEnabled) ((ToggleSwitch)target).Toggle(); }
                    else if (target is ApplicationBarMenuItem) { if (((ApplicationBarMenuItem)target).IsEnabled) ((ApplicationBarMenuItem)target).RaiseClick(); }
                    else if (target is UIElement) ((UIElement)target).RaiseTap(new GestureEventArgs());
                    else Report("Nothing to tap: " + rest);
                    return;
                case "select": List().SelectedIndex = int.Parse(rest); return;
                case "switch":
                    var sw = Find(rest) as ToggleSwitch;
                    if (sw != null && sw.IsEnabled) sw.Toggle();
                    return;
                case "type":
                    var box = Find(args[0]) as TextBox;
                    if (box == null || !box.IsEnabled) { Report("No enabled box: " + args[0]); return; }
                    box.Text = args.Length > 1 ? args[1] : string.Empty;
                    box.RaiseLostFocus();
                    return;
                case "time":
                    var picker = Find(args[0]) as TimePicker;
                    if (picker != null && picker.IsEnabled) picker.Value = DateTime.Today + TimeSpan.Parse(args[1]);
                    return;
                case "slide":
                    var slider = Find(args[0]) as RangeBase;
                    if (slider != null) slider.Value = double.Parse(args[1], System.Globalization.CultureInfo.InvariantCulture);
                    return;
                default: Report("Unknown action: " + verb + ". " + Usage); return;
            }
        }

        /// <summary>Touching item N selects it, then the tap goes to the named element in it (if any) and bubbles to the list.</summary>
        private static void TapItem(string rest)
        {
            var args = rest.Split(new[] { ' ' }, 2);
            var list = List();
            int n = int.Parse(args[0]);
            if (n >= list.Containers.Count) { Report("No item " + n); return; }
            list.SelectedIndex = n;
            var e = new GestureEventArgs();
            if (args.Length > 1)
            {
                var element = list.Containers[n].FindName(args[1]) as UIElement;
                if (element == null) { Report("No " + args[1] + " in item " + n); return; }
                element.RaiseTap(e);
            }
            if (!e.Handled) list.RaiseTap(e);
        }

        private static ActionPopUp<string, PopUpResult> TopPopup()
        {
            lock (PopUp<string, PopUpResult>.OpenPopups) return PopUp<string, PopUpResult>.OpenPopups.OfType<ActionPopUp<string, PopUpResult>>().LastOrDefault();
        }

        private static ListBox List() { return Visible(Frame.Content).OfType<ListBox>().First(); }

        private static object Find(string key)
        {
            var page = Frame.Content as PhoneApplicationPage;
            var elements = Visible(page).ToList();
            Func<object, string> text = o => o is FrameworkElement && ((FrameworkElement)o).Name != null && ((FrameworkElement)o).Name.Equals(key, StringComparison.OrdinalIgnoreCase) ? key
                : o is ContentControl && !(o is ToggleSwitch) ? Convert.ToString(((ContentControl)o).Content)
                : o is ToggleSwitch ? Convert.ToString(((ToggleSwitch)o).Header)
                : o is TextBlock ? ((TextBlock)o).Text
                : o is ApplicationBarMenuItem ? ((ApplicationBarMenuItem)o).Text : null;
            var bar = page != null && page.ApplicationBar != null ? page.ApplicationBar.Buttons.Concat(page.ApplicationBar.MenuItems) : new object[0];
            var named = bar.FirstOrDefault(o => o == page.FindName(key)); // an app-bar button by its x:Name
            return named ?? elements.Concat(bar).FirstOrDefault(o => key.Equals(text(o), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The visible elements of a tree, depth first.</summary>
        private static IEnumerable<object> Visible(object root)
        {
            var ui = root as UIElement;
            if (root == null || (ui != null && ui.Visibility == Visibility.Collapsed)) yield break;
            yield return root;
            var fe = root as FrameworkElement;
            if (fe == null || fe is ItemsControl) yield break;
            foreach (var c in fe.LogicalChildren)
                foreach (var d in Visible(c)) yield return d;
        }

        internal static void WaitIdle()
        {
            int quiet = 0;
            while (quiet < 3)
            {
                Thread.Sleep(30);
                if (MessageBox.Open != null) return;
                quiet = UI.IsIdle ? quiet + 1 : 0;
            }
        }

        /// <summary>The page's visible texts, buttons, switches, boxes, list items, app bar, open popups and reports.</summary>
        internal static string Screen()
        {
            string result = null;
            Action draw = () => result = Draw();
            if (MessageBox.Open != null) draw(); else UI.Invoke(draw);
            return result;
        }

        private static string Draw()
        {
            var sb = new StringBuilder();
            var page = Frame == null ? null : Frame.Content as PhoneApplicationPage;
            if (page == null) sb.AppendLine("== (closed) ==");
            else
            {
                sb.AppendLine("== " + page.GetType().Name + " ==");
                foreach (var o in Visible(page)) Line(sb, o, "  ");
                var bar = page.ApplicationBar;
                if (bar != null && bar.IsVisible)
                    sb.AppendLine("  appbar: " + string.Join(" ", bar.Buttons.Concat(bar.MenuItems).OfType<ApplicationBarMenuItem>()
                        .Select(b => "[" + b.Text + (b.IsEnabled ? "" : " (disabled)") + "]")));
            }
            if (page != null)
                lock (PopUp<string, PopUpResult>.OpenPopups)
                    foreach (var p in PopUp<string, PopUpResult>.OpenPopups.OfType<ActionPopUp<string, PopUpResult>>())
                        sb.AppendLine("  popup " + p.GetType().Name + ": " + p.Title + ": " + Flat(p.Message)
                            + (p is InputPrompt ? " \"" + ((InputPrompt)p).Value + "\"" : "") + (p.IsCancelVisible ? " [ok/cancel]" : " [ok]"));
            var box = MessageBox.Open;
            if (box != null) sb.AppendLine("  messagebox: " + box[0] + ": " + Flat(box[1]) + " [" + box[2] + "]");
            foreach (var r in TakeReports()) sb.AppendLine("  * " + Flat(r));
            return sb.ToString().TrimEnd();
        }

        private static string Flat(string s) { return (s ?? string.Empty).Replace("\r\n", " / ").Replace("\r", " / ").Replace("\n", " / "); }

        private static void Line(StringBuilder sb, object o, string indent)
        {
            string off = o is Control && !((Control)o).IsEnabled ? " (disabled)" : "";
            if (o is TextBlock && !string.IsNullOrEmpty(((TextBlock)o).Text))
            {
                var fg = ((TextBlock)o).Foreground as string;
                sb.AppendLine(indent + Flat(((TextBlock)o).Text) + (fg == "Red" ? " (red)" : ""));
            }
            else if (o is ToggleSwitch) sb.AppendLine(indent + "switch " + ((ToggleSwitch)o).Name + " \"" + ((ToggleSwitch)o).Header + "\": " + (((ToggleSwitch)o).IsChecked == true ? "On" : "Off") + off);
            else if (o is Button) sb.AppendLine(indent + "[" + ((Button)o).Content + "]" + off);
            else if (o is TextBox) sb.AppendLine(indent + "box " + ((TextBox)o).Name + ": \"" + ((TextBox)o).Text + "\"" + off);
            else if (o is TimePicker) sb.AppendLine(indent + "time " + ((TimePicker)o).Name + ": " + (((TimePicker)o).Value.HasValue ? ((TimePicker)o).Value.Value.ToString("HH:mm") : "") + off);
            else if (o is Slider) sb.AppendLine(indent + "slider " + ((Slider)o).Name + ": " + ((Slider)o).Value.ToString("0.#") + " of " + ((Slider)o).Maximum.ToString("0.#"));
            else if (o is MediaElement)
            {
                var m = (MediaElement)o;
                sb.AppendLine(indent + "media " + m.Name + ": " + m.CurrentState + " " + (int)m.Position.TotalSeconds + "s of " + (int)m.NaturalDuration.TimeSpan.TotalSeconds + "s");
            }
            else if (o is Image && ((Image)o).Source is System.Windows.Media.Imaging.WriteableBitmap)
            {
                var b = (System.Windows.Media.Imaging.WriteableBitmap)((Image)o).Source;
                sb.AppendLine(indent + "image " + ((Image)o).Name + ": " + b.PixelWidth + "x" + b.PixelHeight);
            }
            else if (o is ListBox)
            {
                var list = (ListBox)o;
                sb.AppendLine(indent + "list " + list.Name + ":");
                for (int i = 0; i < list.Containers.Count; i++)
                {
                    var parts = Visible(list.Containers[i]).ToList();
                    var texts = parts.OfType<TextBlock>().Where(t => !string.IsNullOrEmpty(t.Text)).Select(t => Flat(t.Text) + ((t.Foreground as string) == "Red" ? " (red)" : ""));
                    var names = parts.OfType<Image>().Where(x => x.Name != null).Select(x => x.Name);
                    sb.AppendLine(indent + "  " + (i == list.SelectedIndex ? "*" : " ") + "[" + i + "] " + string.Join(" | ", texts) + (names.Any() ? "  (" + string.Join(", ", names) + ")" : ""));
                }
            }
        }
    }
}
