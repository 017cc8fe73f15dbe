// Stand-in for the phone shell (Microsoft.Phone.Shell): PhoneApplicationService (State and the lifecycle events, raised
// by the host through RaiseLaunching / RaiseDeactivated / RaiseActivated / RaiseClosing), the application bar, the system
// tray and the Start tiles (ShellTile, kept in a static list the host shows).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO.IsolatedStorage;
using System.Windows;
using System.Windows.Media;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;

namespace Microsoft.Phone.Shell
{
    public enum IdleDetectionMode
    {
        Enabled,
        Disabled
    }

    public sealed class LaunchingEventArgs : EventArgs
    {
    }

    public sealed class ActivatedEventArgs : EventArgs
    {
        public ActivatedEventArgs(bool isApplicationInstancePreserved)
        {
            IsApplicationInstancePreserved = isApplicationInstancePreserved;
        }

        public bool IsApplicationInstancePreserved { get; private set; }
    }

    public sealed class DeactivatedEventArgs : EventArgs
    {
    }

    public sealed class ClosingEventArgs : EventArgs
    {
    }

    /// <summary>The app's lifetime object (made by App.xaml); the host drives the lifecycle with the Raise methods.</summary>
    public class PhoneApplicationService : IApplicationService
    {
        private static PhoneApplicationService s_current;
        // What the phone keeps of a tombstoned app: the service's State and the frame's journal.
        private static Dictionary<string, object> s_keptState;
        private static List<JournalEntry> s_keptJournal;

        public PhoneApplicationService()
        {
            s_current = this;
            State = new Dictionary<string, object>();
        }

        public static PhoneApplicationService Current
        {
            get { return s_current; }
        }

        public IDictionary<string, object> State { get; private set; }
        public IdleDetectionMode UserIdleDetectionMode { get; set; }
        public IdleDetectionMode ApplicationIdleDetectionMode { get; set; }

        public event EventHandler<LaunchingEventArgs> Launching;
        public event EventHandler<ActivatedEventArgs> Activated;
        public event EventHandler<DeactivatedEventArgs> Deactivated;
        public event EventHandler<ClosingEventArgs> Closing;

        public void StartService(ApplicationServiceContext context)
        {
        }

        public void StopService()
        {
        }

        /// <summary>The app starts fresh (from Start or a tile).</summary>
        public void RaiseLaunching()
        {
            s_keptState = null;
            s_keptJournal = null;
            EventHandler<LaunchingEventArgs> h = Launching;
            if (h != null) h(this, new LaunchingEventArgs());
        }

        /// <summary>The app goes to the background: the page is left, Deactivated, settings saved, state kept.</summary>
        public void RaiseDeactivated()
        {
            PhoneApplicationFrame frame = PhoneApplicationFrame.Current;
            if (frame != null) frame.LeaveForOutside();
            EventHandler<DeactivatedEventArgs> h = Deactivated;
            if (h != null) h(this, new DeactivatedEventArgs());
            IsolatedStorageSettings.SaveLoaded();
            s_keptState = new Dictionary<string, object>(State);
            s_keptJournal = frame != null ? frame.KeepJournal() : null;
        }

        /// <summary>
        /// The app comes back. Preserved: the same instance, the shown page gets OnNavigatedTo (Back). Not preserved
        /// (tombstoned, a new App made by the host): State and the journal come back and the last page is made again.
        /// </summary>
        public void RaiseActivated(bool isApplicationInstancePreserved)
        {
            if (!isApplicationInstancePreserved && s_keptState != null)
            {
                foreach (KeyValuePair<string, object> kv in s_keptState) State[kv.Key] = kv.Value;
            }
            EventHandler<ActivatedEventArgs> h = Activated;
            if (h != null) h(this, new ActivatedEventArgs(isApplicationInstancePreserved));
            PhoneApplicationFrame frame = PhoneApplicationFrame.Current;
            if (frame == null) return;
            if (isApplicationInstancePreserved) frame.ReturnFromOutside();
            else if (s_keptJournal != null) frame.RestoreJournal(s_keptJournal);
        }

        /// <summary>The app closes (Back out of the first page, or the host's close): Closing, then settings saved.</summary>
        public void RaiseClosing()
        {
            EventHandler<ClosingEventArgs> h = Closing;
            if (h != null) h(this, new ClosingEventArgs());
            IsolatedStorageSettings.SaveLoaded();
            s_keptState = null;
            s_keptJournal = null;
        }
    }

    public enum ApplicationBarMode
    {
        Default,
        Minimized
    }

    public class ApplicationBarStateChangedEventArgs : EventArgs
    {
        public ApplicationBarStateChangedEventArgs(bool isMenuVisible)
        {
            IsMenuVisible = isMenuVisible;
        }

        public bool IsMenuVisible { get; private set; }
    }

    public interface IApplicationBar
    {
        bool IsVisible { get; set; }
        bool IsMenuEnabled { get; set; }
        Color BackgroundColor { get; set; }
        ApplicationBarMode Mode { get; set; }
        IList Buttons { get; }
        IList MenuItems { get; }
        event EventHandler<ApplicationBarStateChangedEventArgs> StateChanged;
    }

    public interface IApplicationBarMenuItem
    {
        string Text { get; set; }
        bool IsEnabled { get; set; }
        event EventHandler Click;

        /// <summary>The user taps the item (the host calls it); nothing happens while it is disabled.</summary>
        void PerformClick();
    }

    public class ApplicationBar : IApplicationBar
    {
        private readonly List<object> m_buttons = new List<object>();
        private readonly List<object> m_menuItems = new List<object>();

        public bool IsVisible { get; set; } = true;
        public bool IsMenuEnabled { get; set; } = true;
        public Color BackgroundColor { get; set; }
        public ApplicationBarMode Mode { get; set; }

        public IList Buttons
        {
            get { return m_buttons; }
        }

        public IList MenuItems
        {
            get { return m_menuItems; }
        }

        public event EventHandler<ApplicationBarStateChangedEventArgs> StateChanged;
    }

    public class ApplicationBarIconButton : IApplicationBarMenuItem
    {
        public ApplicationBarIconButton()
        {
        }

        public ApplicationBarIconButton(Uri iconUri)
        {
            IconUri = iconUri;
        }

        public Uri IconUri { get; set; }
        public string Text { get; set; }
        public bool IsEnabled { get; set; } = true;

        public event EventHandler Click;

        public void PerformClick()
        {
            EventHandler h = Click;
            if (IsEnabled && h != null) h(this, EventArgs.Empty);
        }
    }

    public class ApplicationBarMenuItem : IApplicationBarMenuItem
    {
        public ApplicationBarMenuItem()
        {
        }

        public ApplicationBarMenuItem(string text)
        {
            Text = text;
        }

        public string Text { get; set; }
        public bool IsEnabled { get; set; } = true;

        public event EventHandler Click;

        public void PerformClick()
        {
            EventHandler h = Click;
            if (IsEnabled && h != null) h(this, EventArgs.Empty);
        }
    }

    /// <summary>The status bar: shown or hidden per page (attached IsVisible); the static IsVisible is the shown page's.</summary>
    public static class SystemTray
    {
        public static readonly DependencyProperty IsVisibleProperty =
            DependencyProperty.RegisterAttached("IsVisible", typeof(bool), typeof(SystemTray), new PropertyMetadata(true));

        private static bool s_noPageValue = true;

        public static bool GetIsVisible(DependencyObject element)
        {
            return (bool)element.GetValue(IsVisibleProperty);
        }

        public static void SetIsVisible(DependencyObject element, bool isVisible)
        {
            element.SetValue(IsVisibleProperty, isVisible);
        }

        public static bool IsVisible
        {
            get
            {
                DependencyObject page = ShownPage();
                return page != null ? GetIsVisible(page) : s_noPageValue;
            }
            set
            {
                DependencyObject page = ShownPage();
                if (page != null) SetIsVisible(page, value);
                else s_noPageValue = value;
            }
        }

        private static DependencyObject ShownPage()
        {
            PhoneApplicationFrame frame = PhoneApplicationFrame.Current;
            return frame != null ? frame.Content as DependencyObject : null;
        }
    }

    public abstract class ShellTileData
    {
        public string Title { get; set; }
    }

    public class StandardTileData : ShellTileData
    {
        public Uri BackgroundImage { get; set; }
        public string BackTitle { get; set; }
        public string BackContent { get; set; }
        public Uri BackBackgroundImage { get; set; }
    }

    /// <summary>A Start tile of the app: the primary one is always first; secondary ones open a page URI.</summary>
    public sealed class ShellTile
    {
        private static readonly List<ShellTile> s_tiles = new List<ShellTile> { new ShellTile(new Uri("/", UriKind.Relative), new StandardTileData()) };

        private ShellTile(Uri navigationUri, StandardTileData data)
        {
            NavigationUri = navigationUri;
            Data = data;
        }

        /// <summary>The app's tiles on Start, the primary tile first.</summary>
        public static IEnumerable<ShellTile> ActiveTiles
        {
            get
            {
                lock (s_tiles)
                {
                    return new List<ShellTile>(s_tiles);
                }
            }
        }

        public Uri NavigationUri { get; private set; }

        /// <summary>What the tile shows now (front and back), for the host.</summary>
        public StandardTileData Data { get; private set; }

        public static void Create(Uri navigationUri, ShellTileData initialData)
        {
            if (navigationUri == null) throw new ArgumentNullException("navigationUri");
            lock (s_tiles)
            {
                foreach (ShellTile t in s_tiles)
                {
                    if (t.NavigationUri.OriginalString == navigationUri.OriginalString)
                    {
                        throw new InvalidOperationException("Tiles can only be created when the application is in the foreground, with a unique URI.");
                    }
                }
                ShellTile tile = new ShellTile(navigationUri, new StandardTileData());
                tile.Update(initialData);
                s_tiles.Add(tile);
            }
        }

        /// <summary>Sets what the data sets; an empty text or URI clears that part, an unset one keeps it.</summary>
        public void Update(ShellTileData data)
        {
            if (data == null) return;
            if (data.Title != null) Data.Title = data.Title;
            StandardTileData s = data as StandardTileData;
            if (s == null) return;
            if (s.BackgroundImage != null) Data.BackgroundImage = Clear(s.BackgroundImage);
            if (s.BackTitle != null) Data.BackTitle = s.BackTitle;
            if (s.BackContent != null) Data.BackContent = s.BackContent;
            if (s.BackBackgroundImage != null) Data.BackBackgroundImage = Clear(s.BackBackgroundImage);
        }

        private static Uri Clear(Uri u)
        {
            return u.OriginalString.Length == 0 ? null : u;
        }

        public void Delete()
        {
            lock (s_tiles)
            {
                if (s_tiles.IndexOf(this) == 0) throw new InvalidOperationException("The application tile cannot be deleted.");
                s_tiles.Remove(this);
            }
        }
    }
}
