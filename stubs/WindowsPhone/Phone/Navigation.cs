// Stand-in for the phone's page navigation: System.Windows.Navigation (NavigationService, NavigationContext, the
// navigation event args, JournalEntry) and Microsoft.Phone.Controls (PhoneApplicationPage, PhoneApplicationFrame, the
// Toolkit's TransitionFrame, page orientations). "/Views/X.xaml?a=b" loads the page class named by the x:Class of the
// embedded resource Views/X.xaml; navigations run on the dispatcher, as on the phone; the back stack keeps the pages.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Windows.Resources;
using System.Xml.Linq;
using Microsoft.Phone.Shell;

namespace System.Windows.Navigation
{
    public enum NavigationMode
    {
        New,
        Back,
        Forward,
        Refresh,
        Reset
    }

    public class NavigationEventArgs : EventArgs
    {
        public NavigationEventArgs(object content, Uri uri) : this(content, uri, NavigationMode.New, true) { }

        public NavigationEventArgs(object content, Uri uri, NavigationMode mode, bool isNavigationInitiator)
        {
            Content = content;
            Uri = uri;
            NavigationMode = mode;
            IsNavigationInitiator = isNavigationInitiator;
        }

        public object Content { get; private set; }
        public Uri Uri { get; private set; }
        public NavigationMode NavigationMode { get; private set; }
        public bool IsNavigationInitiator { get; private set; }
    }

    public class NavigatingCancelEventArgs : CancelEventArgs
    {
        public NavigatingCancelEventArgs(Uri uri, NavigationMode mode, bool isCancelable)
        {
            Uri = uri;
            NavigationMode = mode;
            IsCancelable = isCancelable;
        }

        public Uri Uri { get; private set; }
        public NavigationMode NavigationMode { get; private set; }
        public bool IsCancelable { get; private set; }
    }

    public class NavigationFailedEventArgs : EventArgs
    {
        public NavigationFailedEventArgs(Uri uri, Exception exception)
        {
            Uri = uri;
            Exception = exception;
        }

        public Uri Uri { get; private set; }
        public Exception Exception { get; private set; }
        public bool Handled { get; set; }
    }

    public delegate void NavigatedEventHandler(object sender, NavigationEventArgs e);
    public delegate void NavigatingCancelEventHandler(object sender, NavigatingCancelEventArgs e);
    public delegate void NavigationFailedEventHandler(object sender, NavigationFailedEventArgs e);

    /// <summary>The query of the page's URI, values unescaped.</summary>
    public sealed class NavigationContext
    {
        internal NavigationContext(Uri uri)
        {
            QueryString = new Dictionary<string, string>();
            string s = uri.OriginalString;
            int hash = s.IndexOf('#');
            if (hash >= 0) s = s.Substring(0, hash);
            int q = s.IndexOf('?');
            if (q < 0) return;
            foreach (string pair in s.Substring(q + 1).Split('&'))
            {
                if (pair.Length == 0) continue;
                int eq = pair.IndexOf('=');
                string key = eq < 0 ? pair : pair.Substring(0, eq);
                string value = eq < 0 ? string.Empty : pair.Substring(eq + 1);
                QueryString[Uri.UnescapeDataString(key)] = Uri.UnescapeDataString(value);
            }
        }

        public IDictionary<string, string> QueryString { get; private set; }
    }

    /// <summary>A page in the back stack; the page instance is kept (null after the app was tombstoned).</summary>
    public sealed class JournalEntry
    {
        internal JournalEntry(Uri source, Microsoft.Phone.Controls.PhoneApplicationPage page)
        {
            Source = source;
            Page = page;
        }

        public Uri Source { get; private set; }
        internal Microsoft.Phone.Controls.PhoneApplicationPage Page;
        internal IDictionary<string, object> KeptState;
    }

    /// <summary>A page's way to its frame.</summary>
    public sealed class NavigationService
    {
        private readonly Microsoft.Phone.Controls.PhoneApplicationFrame m_frame;

        internal NavigationService(Microsoft.Phone.Controls.PhoneApplicationFrame frame)
        {
            m_frame = frame;
        }

        /// <summary>
        /// Only CanGoBack, Navigate and GoBack exist here; the phone's NavigationService also has
        /// BackStack, RemoveBackEntry and the Navigating, Navigated and NavigationFailed events.
        /// </summary>
        public bool CanGoBack
        {
            get { return m_frame.CanGoBack; }
        }

        public bool Navigate(Uri source)
        {
            return m_frame.Navigate(source);
        }

        public void GoBack()
        {
            m_frame.GoBack();
        }
    }
}

namespace Microsoft.Phone.Controls
{
    [Flags]
    public enum PageOrientation
    {
        None = 0,
        Portrait = 1,
        Landscape = 2,
        PortraitUp = 5,
        PortraitDown = 9,
        LandscapeLeft = 18,
        LandscapeRight = 34
    }

    public enum SupportedPageOrientation
    {
        Portrait = 1,
        Landscape = 2,
        PortraitOrLandscape = 3
    }

    public class OrientationChangedEventArgs : EventArgs
    {
        public OrientationChangedEventArgs(PageOrientation orientation)
        {
            Orientation = orientation;
        }

        public PageOrientation Orientation { get; private set; }
    }

    public class PhoneApplicationPage : UserControl
    {
        public PhoneApplicationPage()
        {
            State = new Dictionary<string, object>();
        }

        public NavigationService NavigationService { get; internal set; }
        public NavigationContext NavigationContext { get; internal set; }
        public IDictionary<string, object> State { get; internal set; }
        public PageOrientation Orientation { get; set; } = PageOrientation.PortraitUp;
        public SupportedPageOrientation SupportedOrientations { get; set; } = SupportedPageOrientation.Portrait;
        public IApplicationBar ApplicationBar { get; set; }

        public event EventHandler<OrientationChangedEventArgs> OrientationChanged { add { AddH("OrientationChanged", value); } remove { RemoveH("OrientationChanged", value); } }
        public event EventHandler<CancelEventArgs> BackKeyPress { add { AddH("BackKeyPress", value); } remove { RemoveH("BackKeyPress", value); } }

        protected virtual void OnNavigatedTo(NavigationEventArgs e) { }
        protected virtual void OnNavigatedFrom(NavigationEventArgs e) { }
        protected virtual void OnNavigatingFrom(NavigatingCancelEventArgs e) { }
        protected virtual void OnBackKeyPress(CancelEventArgs e) { }

        protected virtual void OnOrientationChanged(OrientationChangedEventArgs e)
        {
            Raise("OrientationChanged", e);
        }

        internal void DoNavigatedTo(NavigationEventArgs e) { OnNavigatedTo(e); }
        internal void DoNavigatedFrom(NavigationEventArgs e) { OnNavigatedFrom(e); }
        internal void DoNavigatingFrom(NavigatingCancelEventArgs e) { OnNavigatingFrom(e); }

        internal void DoBackKeyPress(CancelEventArgs e)
        {
            Raise("BackKeyPress", e);
            OnBackKeyPress(e);
        }

        internal void DoOrientationChanged(PageOrientation orientation)
        {
            bool portrait = (orientation & PageOrientation.Portrait) == PageOrientation.Portrait;
            SupportedPageOrientation needed = portrait ? SupportedPageOrientation.Portrait : SupportedPageOrientation.Landscape;
            if ((SupportedOrientations & needed) == 0 || Orientation == orientation) return;
            Orientation = orientation;
            OnOrientationChanged(new OrientationChangedEventArgs(orientation));
        }
    }

    /// <summary>The app's root frame: shows one page, keeps the back stack, navigates on the dispatcher.</summary>
    public class PhoneApplicationFrame : ContentControl
    {
        private static readonly Uri s_external = new Uri("app://external/");
        private readonly List<JournalEntry> m_backStack = new List<JournalEntry>();
        private readonly NavigationService m_service;
        private PageOrientation m_orientation = PageOrientation.PortraitUp;

        public PhoneApplicationFrame()
        {
            m_service = new NavigationService(this);
            Current = this;
        }

        /// <summary>The frame made last (the app's root frame), for the lifecycle and the host.</summary>
        public static PhoneApplicationFrame Current { get; private set; }

        public Uri CurrentSource { get; private set; }
        /// <summary>
        /// Source has no setter in this stub and only returns CurrentSource; on the phone,
        /// Frame.Source can also be set, and setting it starts a navigation.
        /// </summary>
        public Uri Source { get { return CurrentSource; } }

        public bool CanGoBack
        {
            get { return m_backStack.Count > 0; }
        }

        /// <summary>The back stack, the most recent page first.</summary>
        public IEnumerable<JournalEntry> BackStack
        {
            get
            {
                List<JournalEntry> list = new List<JournalEntry>(m_backStack);
                list.Reverse();
                return list;
            }
        }

        public event NavigatingCancelEventHandler Navigating { add { AddH("Navigating", value); } remove { RemoveH("Navigating", value); } }
        public event NavigatedEventHandler Navigated { add { AddH("Navigated", value); } remove { RemoveH("Navigated", value); } }
        public event NavigationFailedEventHandler NavigationFailed { add { AddH("NavigationFailed", value); } remove { RemoveH("NavigationFailed", value); } }

        /// <summary>Raised after each finished navigation (the host prints it).</summary>
        public static event EventHandler<NavigationEventArgs> AnyNavigated;

        public bool Navigate(Uri source)
        {
            if (source == null) throw new ArgumentNullException("source");
            Dispatcher.BeginInvoke(() => Run(source, NavigationMode.New, null));
            return true;
        }

        public void GoBack()
        {
            if (!CanGoBack) throw new InvalidOperationException("There is no page to go back to.");
            Dispatcher.BeginInvoke(() =>
            {
                if (CanGoBack) Run(m_backStack[m_backStack.Count - 1].Source, NavigationMode.Back, m_backStack[m_backStack.Count - 1]);
            });
        }

        public JournalEntry RemoveBackEntry()
        {
            if (!CanGoBack) return null;
            JournalEntry last = m_backStack[m_backStack.Count - 1];
            m_backStack.RemoveAt(m_backStack.Count - 1);
            return last;
        }

        /// <summary>The hardware Back key (the host calls it): the page may cancel; else back, or out of the app.</summary>
        public void PressBackKey()
        {
            PhoneApplicationPage page = Content as PhoneApplicationPage;
            CancelEventArgs e = new CancelEventArgs();
            if (page != null) page.DoBackKeyPress(e);
            if (e.Cancel) return;
            if (CanGoBack)
            {
                GoBack();
                return;
            }
            Dispatcher.BeginInvoke(() => CloseApp());
        }

        /// <summary>The device turned (the host calls it): the shown page follows when it supports the orientation.</summary>
        public void SetOrientation(PageOrientation orientation)
        {
            m_orientation = orientation;
            PhoneApplicationPage page = Content as PhoneApplicationPage;
            if (page != null) page.DoOrientationChanged(orientation);
        }

        private void Run(Uri uri, NavigationMode mode, JournalEntry target)
        {
            PhoneApplicationPage old = Content as PhoneApplicationPage;
            NavigatingCancelEventArgs navigating = new NavigatingCancelEventArgs(uri, mode, true);
            if (old != null) old.DoNavigatingFrom(navigating);
            if (!navigating.Cancel) Raise("Navigating", navigating);
            if (navigating.Cancel) return;

            PhoneApplicationPage page = target != null ? target.Page : null;
            if (page == null)
            {
                try
                {
                    page = CreatePage(uri);
                }
                catch (Exception ex)
                {
                    NavigationFailedEventArgs failed = new NavigationFailedEventArgs(uri, ex);
                    Raise("NavigationFailed", failed);
                    if (!failed.Handled) throw;
                    return;
                }
                if (target != null && target.KeptState != null) page.State = target.KeptState;
            }

            if (mode == NavigationMode.Back) m_backStack.Remove(target);
            else if (old != null) m_backStack.Add(new JournalEntry(CurrentSource, old));

            NavigationEventArgs args = new NavigationEventArgs(page, uri, mode, true);
            if (old != null) old.DoNavigatedFrom(args);
            page.NavigationService = m_service;
            page.NavigationContext = new NavigationContext(uri);
            if ((m_orientation & PageOrientation.Landscape) != 0) page.DoOrientationChanged(m_orientation);
            else page.Orientation = m_orientation;
            CurrentSource = uri;
            Content = page;
            page.DoNavigatedTo(args);
            Raise("Navigated", args);
            EventHandler<NavigationEventArgs> h = AnyNavigated;
            if (h != null) h(this, args);
            FrameworkElement.LoadTree(page);
        }

        private void CloseApp()
        {
            PhoneApplicationPage page = Content as PhoneApplicationPage;
            if (page != null)
            {
                page.DoNavigatingFrom(new NavigatingCancelEventArgs(s_external, NavigationMode.Back, false));
                page.DoNavigatedFrom(new NavigationEventArgs(null, s_external, NavigationMode.Back, false));
            }
            if (PhoneApplicationService.Current != null) PhoneApplicationService.Current.RaiseClosing();
            if (Application.Current != null) Application.Current.Terminate();
        }

        /// <summary>Makes the page of a URI: the x:Class of its XAML resource, constructed (it loads its XAML).</summary>
        private static PhoneApplicationPage CreatePage(Uri uri)
        {
            string path = uri.OriginalString;
            int q = path.IndexOfAny(new[] { '?', '#' });
            if (q >= 0) path = path.Substring(0, q);
            StreamResourceInfo res = Application.GetResourceStream(new Uri(path, UriKind.Relative));
            if (res == null) throw new InvalidOperationException("No XAML was found at the location '" + path + "'.");
            string className;
            using (Stream s = res.Stream)
            {
                XAttribute a = XDocument.Load(s).Root.Attribute(XName.Get("Class", "http://schemas.microsoft.com/winfx/2006/xaml"));
                className = a == null ? null : a.Value;
            }
            if (className == null) throw new InvalidOperationException("The XAML at '" + path + "' names no class.");
            Type type = Application.AppAssembly.GetType(className);
            foreach (Assembly asm in Application.LoadedAssemblies())
            {
                if (type != null) break;
                if (!asm.IsDynamic) type = asm.GetType(className);
            }
            if (type == null || !typeof(PhoneApplicationPage).IsAssignableFrom(type))
            {
                throw new InvalidOperationException("The XAML at '" + path + "' names no page class: " + className);
            }
            try
            {
                return (PhoneApplicationPage)Activator.CreateInstance(type);
            }
            catch (TargetInvocationException e)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        /// <summary>Deactivation: the shown page is left for the outside (OnNavigatedFrom, NavigationMode.New).</summary>
        internal void LeaveForOutside()
        {
            PhoneApplicationPage page = Content as PhoneApplicationPage;
            if (page != null) page.DoNavigatedFrom(new NavigationEventArgs(null, s_external, NavigationMode.New, false));
        }

        /// <summary>Activation of a kept instance: the shown page comes back (OnNavigatedTo, NavigationMode.Back).</summary>
        internal void ReturnFromOutside()
        {
            PhoneApplicationPage page = Content as PhoneApplicationPage;
            if (page != null) page.DoNavigatedTo(new NavigationEventArgs(page, CurrentSource, NavigationMode.Back, false));
        }

        /// <summary>The journal to keep over tombstoning: the back stack, oldest first, then the shown page.</summary>
        internal List<JournalEntry> KeepJournal()
        {
            List<JournalEntry> kept = new List<JournalEntry>();
            foreach (JournalEntry e in m_backStack)
            {
                kept.Add(new JournalEntry(e.Source, null) { KeptState = e.Page != null ? new Dictionary<string, object>(e.Page.State) : e.KeptState });
            }
            PhoneApplicationPage page = Content as PhoneApplicationPage;
            if (page != null) kept.Add(new JournalEntry(CurrentSource, null) { KeptState = new Dictionary<string, object>(page.State) });
            return kept;
        }

        /// <summary>Reactivation after tombstoning: the journal comes back and the last page is made again (NavigationMode.Back).</summary>
        internal void RestoreJournal(List<JournalEntry> kept)
        {
            if (kept.Count == 0 || Content != null) return;
            m_backStack.Clear();
            m_backStack.AddRange(kept);
            JournalEntry last = kept[kept.Count - 1];
            Dispatcher.BeginInvoke(() => Run(last.Source, NavigationMode.Back, last));
        }
    }

    /// <summary>The Toolkit's frame with page transitions (no animation here).</summary>
    public class TransitionFrame : PhoneApplicationFrame
    {
    }
}
