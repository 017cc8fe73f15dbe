// The phone's part for one run of the app (one "process"): seeds the device profile and the app settings, creates App,
// raises Launching, navigates to the start page, then carries out the user's actions and prints what the screen shows.
// PhoneProcess runs each launch in its own load context, so a new launch starts with fresh statics, as on the phone.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Info;
using Microsoft.Phone.Shell;
using Microsoft.Phone.Tasks;

namespace PhoneHost
{
    /// <summary>
    /// Drives the app without a phone. Launch seeds the device profile, server settings and Start
    /// tiles, hooks host events so they print what they show, creates App, raises Launching and
    /// navigates to the first page. Execute splits a command line, runs it through Run and then
    /// pumps the dispatcher. Commands find their target with Find, which flattens Layers (the
    /// context menu, open popups topmost first, then the page) through Visible. Guard wraps each
    /// step, printing host errors and turning any other exception into a crash that ends Running.
    /// Close raises Closing and returns the tiles that the next Launch imports.
    /// </summary>
    public class Phone
    {
        private TextWriter m_out;
        private Elvelix.App m_app;

        /// <summary>False once the app has closed itself (Back on its first page) or crashed.</summary>
        public bool Running { get; private set; }

        public PhoneApplicationFrame Frame
        {
            get { return m_app == null ? null : m_app.RootFrame; }
        }

        /// <summary>Starts the app: device profile, settings pointing at the servers on 127.0.0.1, Launching, first page.</summary>
        public void Launch(TextWriter output, Func<Uri, Uri> mapUri, int acaPort, int acaSecurePort, int waspPort, int waspSecurePort,
            string manufacturer, string startUri, IList tiles)
        {
            m_out = output;
            // The manufacturer argument may be null, and the device then reports NOKIA.
            DeviceProfile.Manufacturer = manufacturer ?? "NOKIA";
            WebBrowser.MapUri = mapUri;
            IsolatedStorageSettings settings = IsolatedStorageSettings.ApplicationSettings;
            settings["AcaHostNameSetting"] = "127.0.0.1";
            settings["AcaRequestPortSetting"] = acaPort;
            settings["AcaSecureRequestPortSetting"] = acaSecurePort;
            settings["WaspHostNameSetting"] = "127.0.0.1";
            settings["WaspRequestPortSetting"] = waspPort;
            settings["WaspSecureRequestPortSetting"] = waspSecurePort;
            settings.Save();
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                // The phone gives every app this folder at install: Start tiles may only use images kept there.
                store.CreateDirectory("Shared/ShellContent");
            }
            ImportTiles(tiles);

            Deployment.Current.Dispatcher.AttachToCurrentThread();
            PhoneApplicationFrame.AnyNavigated += (s, e) => Print("navigated: " + e.Uri);
            MessageBox.Shown += (s, e) => Print("messagebox: " + (e.Caption ?? "") + " | " + e.Text + " -> " + e.Result);
            LaunchedTasks.Shown += (s, e) => Print("launched: " + e.Task);
            Nokia.NPS.NPSLauncher.SurveyLaunched += (s, e) => Print("launched: " + e.Survey);

            Running = true;
            Guard(() =>
            {
                m_app = new Elvelix.App();
                PhoneApplicationService.Current.RaiseLaunching();
                // An empty start URI or "/" opens /Views/MainPage.xaml, and any other value is
                // navigated to as a relative URI.
                string start = string.IsNullOrEmpty(startUri) || startUri == "/" ? "/Views/MainPage.xaml" : startUri;
                m_app.RootFrame.Navigate(new Uri(start, UriKind.Relative));
            });
            // Unlike a phone, whose UI thread keeps running, the dispatcher here runs only while
            // pumped: 1500 ms after launch and 300 ms after each command.
            Pump(1500);
        }

        /// <summary>Carries out one command line of the README's list (close, launch and tile are PhoneProcess's).</summary>
        public void Execute(string line)
        {
            List<string> a = Split(line);
            if (a.Count == 0) return;
            Guard(() => Run(a));
            // A wait command pumps for its own time inside Run, so no extra 300 ms follows it:
            // "wait 2000" pumps 2000 ms and then 0.
            Pump(a[0] == "wait" ? 0 : 300);
        }

        private void Run(List<string> a)
        {
            string arg = a.Count > 1 ? a[1] : null;
            switch (a[0])
            {
                case "tap":
                    Require(Find(arg), arg).RaiseBubbling("Tap", new GestureEventArgs());
                    break;
                case "hold":
                    Require(Find(arg), arg).RaiseBubbling("Hold", new GestureEventArgs());
                    break;
                case "menu":
                    TapMenu(arg);
                    break;
                case "type":
                    TypeInto(Require(Find(arg), arg), string.Join(" ", a.Skip(2)));
                    break;
                case "key":
                    UIElement target = Require(Find(arg), arg);
                    // A key aimed at an autocomplete box is raised on its inner text box when that
                    // exists.
                    if (target is AutoCompleteBox && ((Elvelix.ElvelixAutoCompleteBox)target).InnerTextBox != null) target = ((Elvelix.ElvelixAutoCompleteBox)target).InnerTextBox;
                    Key key = (Key)Enum.Parse(typeof(Key), a[2], true);
                    target.RaiseBubbling("KeyDown", new KeyEventArgs(key));
                    target.RaiseBubbling("KeyUp", new KeyEventArgs(key));
                    break;
                case "select":
                    Select(Require(Find(arg), arg), int.Parse(a[2]));
                    break;
                case "back":
                    Frame.PressBackKey();
                    break;
                case "answer":
                    MessageBox.Answer(arg == "cancel" ? MessageBoxResult.Cancel : MessageBoxResult.OK);
                    break;
                case "web":
                    Web(a);
                    break;
                case "wait":
                    Pump(int.Parse(arg));
                    break;
                case "dump":
                    Dump();
                    break;
                case "tiles":
                    int n = 0;
                    foreach (ShellTile t in ShellTile.ActiveTiles) Print("tile " + n++ + ": " + t.Data.Title + " -> " + t.NavigationUri);
                    break;
                case "deactivate":
                    PhoneApplicationService.Current.RaiseDeactivated();
                    break;
                case "activate":
                    PhoneApplicationService.Current.RaiseActivated(true);
                    break;
                default:
                    Print("unknown command: " + a[0]);
                    break;
            }
        }

        /// <summary>The phone ends the app: the page is left, Closing, settings saved. Returns the Start tiles for the next run.</summary>
        public IList Close()
        {
            if (Running)
            {
                Guard(() =>
                {
                    PhoneApplicationService.Current.RaiseClosing();
                    // Closing handlers get 200 ms of dispatcher time before the settings are
                    // unloaded.
                    Pump(200);
                });
            }
            Running = false;
            IsolatedStorageSettings.Unload();
            return ExportTiles();
        }

        private static IList ExportTiles()
        {
            List<string[]> tiles = new List<string[]>();
            foreach (ShellTile t in ShellTile.ActiveTiles)
            {
                tiles.Add(new[] { t.NavigationUri.OriginalString, t.Data.Title, t.Data.BackgroundImage == null ? null : t.Data.BackgroundImage.OriginalString });
            }
            return tiles;
        }

        private static void ImportTiles(IList tiles)
        {
            if (tiles == null) return;
            foreach (string[] t in tiles)
            {
                StandardTileData data = new StandardTileData { Title = t[1], BackgroundImage = t[2] == null ? null : new Uri(t[2], UriKind.RelativeOrAbsolute) };
                // A "/" entry updates the first active tile, which is the app's primary tile on a
                // phone, rather than creating a secondary one.
                if (t[0] == "/") ShellTile.ActiveTiles.First().Update(data);
                else ShellTile.Create(new Uri(t[0], UriKind.Relative), data);
            }
        }

        public void Pump(int ms)
        {
            Guard(() => Deployment.Current.Dispatcher.Pump(TimeSpan.FromMilliseconds(ms)));
        }

        private void Guard(Action a)
        {
            try
            {
                a();
            }
            catch (HostException e)
            {
                Print(e.Message);
            }
            catch (Exception e)
            {
                Print("app crashed: " + e.GetType().Name + ": " + e.Message);
                m_out.WriteLine(e.StackTrace);
                Running = false;
            }
            // The app can end itself, as Back on its first page does, by marking the Application
            // terminated, and this check after each step reports that once.
            if (Application.Current != null && Application.Current.Terminated && Running)
            {
                Running = false;
                Print("app closed");
            }
        }

        private class HostException : Exception
        {
            public HostException(string message) : base(message) { }
        }

        private void Print(string s)
        {
            m_out.WriteLine(s);
            m_out.Flush();
        }

        private static List<string> Split(string line)
        {
            List<string> parts = new List<string>();
            StringBuilder cur = null;
            bool quoted = false;
            foreach (char c in line.Trim())
            {
                if (c == '"')
                {
                    quoted = !quoted;
                    if (cur == null) cur = new StringBuilder();
                    continue;
                }
                if (c == ' ' && !quoted)
                {
                    if (cur != null) parts.Add(cur.ToString());
                    cur = null;
                    continue;
                }
                (cur = cur ?? new StringBuilder()).Append(c);
            }
            if (cur != null) parts.Add(cur.ToString());
            return parts;
        }

        // ---- the screen ----

        /// <summary>What is on the screen, topmost first: open popups and menus, then the page.</summary>
        private IEnumerable<UIElement> Layers()
        {
            List<UIElement> layers = new List<UIElement>();
            if (ContextMenuService.OpenMenu != null) layers.Add(ContextMenuService.OpenMenu);
            lock (Popup.OpenPopups)
            {
                for (int i = Popup.OpenPopups.Count - 1; i >= 0; i--)
                {
                    Popup p = Popup.OpenPopups[i];
                    if (!OnScreen(p)) continue;
                    layers.Add(p);
                    // A popup the size of the screen hides what is under it.
                    if (p.Width >= 480 && p.Height >= 800) return layers;
                }
            }
            if (Frame != null && Frame.Content is UIElement) layers.Add((UIElement)Frame.Content);
            return layers;
        }

        /// <summary>A popup inside a tree shows only while that tree is on the screen (not one left open on a page left behind).</summary>
        private bool OnScreen(Popup p)
        {
            FrameworkElement root = p;
            while (root.Parent is FrameworkElement) root = (FrameworkElement)root.Parent;
            return root == p || root == Frame || (root is Popup && ((Popup)root).IsOpen);
        }

        /// <summary>The visible elements under e, depth first (a pivot shows only its selected item).</summary>
        private static IEnumerable<UIElement> Visible(UIElement e)
        {
            if (e == null || e.Visibility != Visibility.Visible || e.Opacity <= 0) yield break;
            yield return e;
            IEnumerable<UIElement> children = e is Pivot ? new[] { ((Pivot)e).SelectedItem as UIElement } : VisualChildren(e);
            foreach (UIElement c in children)
            {
                foreach (UIElement d in Visible(c)) yield return d;
            }
        }

        private static IEnumerable<UIElement> VisualChildren(UIElement e)
        {
            int n = System.Windows.Media.VisualTreeHelper.GetChildrenCount(e);
            for (int i = 0; i < n; i++) yield return System.Windows.Media.VisualTreeHelper.GetChild(e, i) as UIElement;
        }

        /// <summary>The element with that x:Name, else the first one showing that text.</summary>
        private UIElement Find(string nameOrText)
        {
            List<UIElement> all = Layers().SelectMany(Visible).ToList();
            UIElement named = all.FirstOrDefault(e => e is FrameworkElement && ((FrameworkElement)e).Name == nameOrText);
            // A name wins over a text, and among texts an exact match wins over a case-insensitive
            // one, so "OK" finds a button reading "OK" before one reading "ok".
            return named ?? all.FirstOrDefault(e => TextOf(e) == nameOrText)
                ?? all.FirstOrDefault(e => string.Equals(TextOf(e), nameOrText, StringComparison.OrdinalIgnoreCase));
        }

        private static UIElement Require(UIElement e, string what)
        {
            if (e == null) throw new HostException("not on the screen: " + what);
            return e;
        }

        private static string TextOf(UIElement e)
        {
            if (e is TextBlock)
            {
                TextBlock t = (TextBlock)e;
                return t.Text.Length > 0 ? t.Text : string.Concat(t.Inlines.OfType<System.Windows.Documents.Run>().Select(r => r.Text));
            }
            if (e is TextBox) return ((TextBox)e).Text;
            if (e is MenuItem) return Convert.ToString(((MenuItem)e).Header);
            if (e is ContentControl && ((ContentControl)e).Content is string) return (string)((ContentControl)e).Content;
            return null;
        }

        private void TapMenu(string text)
        {
            ContextMenu open = ContextMenuService.OpenMenu;
            if (open != null)
            {
                MenuItem item = open.Items.OfType<MenuItem>().FirstOrDefault(m => Convert.ToString(m.Header) == text);
                if (item != null)
                {
                    item.RaiseBubbling("Tap", new GestureEventArgs());
                    return;
                }
            }
            PhoneApplicationPage page = Frame.Content as PhoneApplicationPage;
            if (page != null && page.ApplicationBar != null)
            {
                foreach (IApplicationBarMenuItem b in page.ApplicationBar.Buttons.Cast<IApplicationBarMenuItem>().Concat(page.ApplicationBar.MenuItems.Cast<IApplicationBarMenuItem>()))
                {
                    if (b.Text == text)
                    {
                        b.PerformClick();
                        return;
                    }
                }
            }
            // The address bar's menu: a list item showing that text.
            foreach (UniversalBar.UniversalBar bar in Layers().SelectMany(AllBelow).OfType<UniversalBar.UniversalBar>())
            {
                ListBox items = bar.GetMenuItems();
                if (items == null) continue;
                foreach (UIElement c in AllBelow(items).OfType<ListBoxItem>())
                {
                    if (AllBelow(c).Any(x => TextOf(x) == text))
                    {
                        c.RaiseBubbling("Tap", new GestureEventArgs());
                        return;
                    }
                }
            }
            throw new HostException("no menu item: " + text);
        }

        private static IEnumerable<UIElement> AllBelow(UIElement e)
        {
            if (e == null) yield break;
            yield return e;
            foreach (UIElement c in VisualChildren(e))
            {
                foreach (UIElement d in AllBelow(c)) yield return d;
            }
        }

        private static void TypeInto(UIElement e, string text)
        {
            if (e is AutoCompleteBox)
            {
                AutoCompleteBox box = (AutoCompleteBox)e;
                box.Focus();
                TextBox inner = AllBelow(box).OfType<TextBox>().FirstOrDefault();
                if (inner != null)
                {
                    inner.Focus();
                    inner.Text = text;
                }
                else box.Text = text;
            }
            else if (e is TextBox)
            {
                ((TextBox)e).Focus();
                ((TextBox)e).Text = text;
            }
            else if (e is PasswordBox)
            {
                ((PasswordBox)e).Focus();
                ((PasswordBox)e).Password = text;
            }
            else throw new HostException("cannot type into " + e.GetType().Name);
        }

        private static void Select(UIElement e, int index)
        {
            if (e is ListPicker) ((ListPicker)e).Pick(index);
            else if (e is Selector) ((Selector)e).SelectedIndex = index;
            else throw new HostException("cannot select in " + e.GetType().Name);
        }

        private void Web(List<string> a)
        {
            WebBrowser browser = Layers().SelectMany(Visible).OfType<WebBrowser>().FirstOrDefault();
            if (browser == null) throw new HostException("no web page on the screen");
            switch (a[1])
            {
                case "tap":
                    if (!browser.Tap(a[2])) throw new HostException("not in the page: " + a[2]);
                    break;
                case "hold":
                    if (!browser.Hold(a[2])) throw new HostException("not in the page: " + a[2]);
                    break;
                case "type":
                    if (!browser.Type(a[2], string.Join(" ", a.Skip(3)))) throw new HostException("not in the page: " + a[2]);
                    break;
                case "dump":
                    Print(browser.DocumentText);
                    // The page's images: a picture, a colour placeholder (images off) or still empty.
                    foreach (System.Text.RegularExpressions.Match img in System.Text.RegularExpressions.Regex.Matches(browser.SaveToString(), "<img[^>]*>"))
                    {
                        string tag = img.Value;
                        System.Text.RegularExpressions.Match colour = System.Text.RegularExpressions.Regex.Match(tag, "background-color:\\s*([^;\"]+)");
                        Print("image \"" + System.Net.WebUtility.HtmlDecode(System.Text.RegularExpressions.Regex.Match(tag, "alt=\"([^\"]*)\"").Groups[1].Value) + "\": "
                            + (tag.Contains("data-dv-video") ? "video" : tag.Contains("src=\"data:") ? "picture" : colour.Success ? "colour " + colour.Groups[1].Value.Trim() : "empty"));
                    }
                    break;
            }
        }

        /// <summary>Prints the screen as an indented tree: elements with a name or a text, and the controls one acts on.</summary>
        private void Dump()
        {
            PhoneApplicationPage page = Frame == null ? null : Frame.Content as PhoneApplicationPage;
            Print("page " + (Frame == null ? "" : Convert.ToString(Frame.CurrentSource)) + (page == null ? "" : " (" + page.GetType().Name + ")"));
            List<UIElement> layers = Layers().ToList();
            layers.Reverse();
            foreach (UIElement layer in layers)
            {
                if (layer != page) Print(layer is ContextMenu ? "context menu" : "popup");
                DumpNode(layer, 1);
            }
            if (page != null && page.ApplicationBar != null && page.ApplicationBar.IsVisible)
            {
                Print("application bar");
                foreach (IApplicationBarMenuItem b in page.ApplicationBar.Buttons.Cast<IApplicationBarMenuItem>().Concat(page.ApplicationBar.MenuItems.Cast<IApplicationBarMenuItem>()))
                {
                    Print("  " + b.Text + (b.IsEnabled ? "" : " (disabled)"));
                }
            }
        }

        private static string WebTitle(WebBrowser browser)
        {
            System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(browser.SaveToString() ?? "", "<title>(.*?)</title>",
                System.Text.RegularExpressions.RegexOptions.Singleline | System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            return m.Success ? System.Net.WebUtility.HtmlDecode(m.Groups[1].Value.Trim()) : "";
        }

        private void DumpNode(UIElement e, int depth)
        {
            if (e == null || e.Visibility != Visibility.Visible || e.Opacity <= 0) return;
            FrameworkElement fe = e as FrameworkElement;
            string text = TextOf(e);
            string extra = "";
            if (e is Selector && !(e is ListPicker && ((Selector)e).SelectedIndex < 0)) extra += " [selected " + ((Selector)e).SelectedIndex + "]";
            if (e is ToggleButton) extra += ((ToggleButton)e).IsChecked == true ? " [on]" : " [off]";
            if (e is ToggleSwitch) extra += ((ToggleSwitch)e).IsChecked == true ? " [on]" : " [off]";
            if (e is Pivot) extra += " {" + string.Join(" | ", ((Pivot)e).Items.OfType<PivotItem>().Select(i => Convert.ToString(i.Header))) + "}";
            if (e is PasswordBox) extra += " \"" + new string('*', ((PasswordBox)e).Password.Length) + "\"";
            if (e is Control && !((Control)e).IsEnabled) extra += " (disabled)";
            if (e is WebBrowser) extra += " {" + WebTitle((WebBrowser)e) + "}";
            // Where a moved element now is (the address bar slides by its TranslateTransform).
            if (e.RenderTransform is System.Windows.Media.TranslateTransform && ((System.Windows.Media.TranslateTransform)e.RenderTransform).Y != 0) extra += " [y " + ((System.Windows.Media.TranslateTransform)e.RenderTransform).Y + "]";
            bool show = (fe != null && !string.IsNullOrEmpty(fe.Name)) || !string.IsNullOrEmpty(text) || e is Control;
            if (show)
            {
                Print(new string(' ', depth * 2) + e.GetType().Name + (fe != null && !string.IsNullOrEmpty(fe.Name) ? " " + fe.Name : "")
                    + (string.IsNullOrEmpty(text) ? "" : " \"" + text + "\"") + extra);
            }
            if (e is WebBrowser) return;
            IEnumerable<UIElement> children = e is Pivot ? new[] { ((Pivot)e).SelectedItem as UIElement } : VisualChildren(e);
            foreach (UIElement c in children) DumpNode(c, show ? depth + 1 : depth);
        }
    }
}
