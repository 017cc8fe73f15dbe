// Stand-in for the phone's WebBrowser control (Microsoft.Phone.Controls.WebBrowser, NavigatingEventArgs, NotifyEventArgs,
// System.Windows.Navigation.LoadCompletedEventHandler).
// The shown document is parsed by AngleSharp and its scripts run in AngleSharp.Js when IsScriptEnabled; the script's
// window.external.notify raises ScriptNotify. Navigate fetches through HttpClient; outside host names reach the local
// servers through the host map (MapUri). No drawing: the host taps, holds and types into elements of the shown document
// and reads it. Events are raised on the UI dispatcher, as the phone does.
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using AngleSharp;
using AngleSharp.Dom;
using AngleSharp.Dom.Events;
using AngleSharp.Html.Dom;
using AngleSharp.Js;
using AngleSharp.Scripting;
using Jint;
using Jint.Native;

namespace System.Windows.Navigation
{
    public delegate void LoadCompletedEventHandler(object sender, NavigationEventArgs e);
}

namespace Microsoft.Phone.Controls
{
    public class NavigatingEventArgs : CancelEventArgs
    {
        public NavigatingEventArgs(Uri uri)
        {
            Uri = uri;
        }

        public Uri Uri { get; private set; }
    }

    public class NotifyEventArgs : EventArgs
    {
        public NotifyEventArgs(string value)
        {
            Value = value;
        }

        public string Value { get; private set; }
    }

    public class WebBrowser : Control
    {
        /// <summary>The host map: gives the local server's URL for an outside one (null: not reachable). Set by the host or a test.</summary>
        public static Func<Uri, Uri> MapUri;

        private static readonly HttpClient s_client = NewClient();
        private IBrowsingContext m_context;
        private IDocument m_document;
        private JsScriptingService m_scripting;
        private Uri m_source;
        // A newer navigation makes the steps of an older one do nothing.
        private int m_generation;

        public bool IsScriptEnabled { get; set; }
        public string Base { get; set; }

        public Uri Source
        {
            get { return m_source; }
            set { Navigate(value); }
        }

        public event EventHandler<NavigatingEventArgs> Navigating { add { AddH("Navigating", value); } remove { RemoveH("Navigating", value); } }
        public event EventHandler<NavigationEventArgs> Navigated { add { AddH("Navigated", value); } remove { RemoveH("Navigated", value); } }
        public event LoadCompletedEventHandler LoadCompleted { add { AddH("LoadCompleted", value); } remove { RemoveH("LoadCompleted", value); } }
        public event NavigationFailedEventHandler NavigationFailed { add { AddH("NavigationFailed", value); } remove { RemoveH("NavigationFailed", value); } }
        public event EventHandler<NotifyEventArgs> ScriptNotify { add { AddH("ScriptNotify", value); } remove { RemoveH("ScriptNotify", value); } }

        public void Navigate(Uri uri)
        {
            int generation = ++m_generation;
            Deployment.Current.Dispatcher.BeginInvoke(() => Go(generation, uri, HttpMethod.Get, null));
        }

        public void NavigateToString(string html)
        {
            int generation = ++m_generation;
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                if (generation == m_generation)
                {
                    Show(generation, html, null);
                }
            });
        }

        /// <summary>Calls a global function of the shown page's script; fails like the phone when there is none.</summary>
        public object InvokeScript(string scriptName, params string[] args)
        {
            if (m_document == null || m_scripting == null)
            {
                throw new SystemException("An unknown error has occurred. Error: 80020006.");
            }
            Engine engine = m_scripting.GetOrCreateJint(m_document);
            if (!(engine.GetValue(scriptName) is Jint.Native.Function.Function))
            {
                throw new SystemException("An unknown error has occurred. Error: 80020006.");
            }
            try
            {
                JsValue result = engine.Invoke(scriptName, args);
                return result.IsNull() || result.IsUndefined() ? null : result.ToString();
            }
            catch (Jint.Runtime.JavaScriptException)
            {
                throw new SystemException("An unknown error has occurred. Error: 80020101.");
            }
        }

        public string SaveToString()
        {
            return m_document == null ? "" : m_document.DocumentElement.OuterHtml;
        }

        #region For the host: what the user does on the shown page

        /// <summary>The text of the shown document, without its scripts (null when none is shown).</summary>
        public string DocumentText
        {
            get
            {
                return m_document == null || m_document.Body == null ? null : string.Concat(m_document.Body.Descendants<IText>()
                    .Where(text => !(text.ParentElement is IHtmlScriptElement || text.ParentElement is IHtmlStyleElement)).Select(text => text.Data));
            }
        }

        /// <summary>Taps the first element matching the CSS selector: a click event; a link, submit button, checkbox or radio button without a handler that cancels it acts as in a browser.</summary>
        public bool Tap(string selector)
        {
            IElement element = Find(selector);
            // A checkbox toggles and a radio button is checked before the click event, and goes back when a handler cancels it.
            IHtmlInputElement box = element as IHtmlInputElement;
            bool ticks = box != null && (box.Type == "checkbox" || box.Type == "radio");
            bool was = ticks && box.IsChecked;
            if (ticks)
            {
                box.IsChecked = box.Type == "radio" || !was;
            }
            if (element == null || !Dispatch(element, "mouseevent", "click"))
            {
                if (ticks)
                {
                    box.IsChecked = was;
                }
                return element != null;
            }
            if (ticks)
            {
                Dispatch(element, "event", "input");
                Dispatch(element, "event", "change");
            }
            IHtmlAnchorElement link = Closest<IHtmlAnchorElement>(element);
            IHtmlFormElement form = Closest<IHtmlFormElement>(element);
            Uri target;
            if (link != null && Uri.TryCreate(link.Href, UriKind.Absolute, out target) && (target.Scheme == "http" || target.Scheme == "https"))
            {
                Navigate(target);
            }
            else if (form != null && string.Equals(element.GetAttribute("type") ?? (element is IHtmlButtonElement ? "submit" : ""), "submit", StringComparison.OrdinalIgnoreCase))
            {
                AngleSharp.Io.DocumentRequest request = form.GetSubmission((IHtmlElement)element);
                byte[] body = null;
                if (request.Body != null && request.Method == AngleSharp.Io.HttpMethod.Post)
                {
                    MemoryStream ms = new MemoryStream();
                    request.Body.CopyTo(ms);
                    body = ms.ToArray();
                }
                int generation = ++m_generation;
                Uri url = new Uri(request.Target.Href);
                Deployment.Current.Dispatcher.BeginInvoke(() => Go(generation, url, body != null ? HttpMethod.Post : HttpMethod.Get, body));
            }
            return true;
        }

        /// <summary>Holds the first element matching the CSS selector (the browser's contextmenu event).</summary>
        public bool Hold(string selector)
        {
            IElement element = Find(selector);
            if (element != null)
            {
                Dispatch(element, "mouseevent", "contextmenu");
            }
            return element != null;
        }

        /// <summary>Types into the input or text area matching the CSS selector.</summary>
        public bool Type(string selector, string text)
        {
            IElement element = Find(selector);
            if (element is IHtmlInputElement)
            {
                ((IHtmlInputElement)element).Value = text;
            }
            else if (element is IHtmlTextAreaElement)
            {
                ((IHtmlTextAreaElement)element).Value = text;
            }
            else
            {
                return false;
            }
            Dispatch(element, "event", "input");
            Dispatch(element, "event", "change");
            return true;
        }

        #endregion

        private IElement Find(string selector)
        {
            try
            {
                return m_document == null ? null : m_document.QuerySelector(selector);
            }
            catch (DomException)
            {
                // Not a CSS selector: nothing on the page matches it.
                return null;
            }
        }

        /// <summary>Dispatches a bubbling, cancelable event; says whether no handler cancelled it.</summary>
        private bool Dispatch(IElement element, string kind, string type)
        {
            Event e = m_document.CreateEvent(kind);
            e.Init(type, true, true);
            element.Dispatch(e);
            return !e.IsDefaultPrevented;
        }

        private static T Closest<T>(INode node) where T : class
        {
            for (; node != null; node = node.Parent)
            {
                if (node is T) return (T)(object)node;
            }
            return null;
        }

        /// <summary>One step of a navigation (on the UI thread): Navigating, then the fetch; a redirect is a new step.</summary>
        private void Go(int generation, Uri uri, HttpMethod method, byte[] form)
        {
            if (generation != m_generation)
            {
                return;
            }
            NavigatingEventArgs e = new NavigatingEventArgs(uri);
            Raise("Navigating", e);
            if (e.Cancel)
            {
                return;
            }
            Task.Run(() => Fetch(uri, method, form)).ContinueWith(t => Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                if (generation != m_generation)
                {
                    return;
                }
                if (t.IsFaulted)
                {
                    Raise("NavigationFailed", new NavigationFailedEventArgs(uri, t.Exception.GetBaseException()));
                }
                else if (t.Result.Location != null)
                {
                    Go(generation, t.Result.Location, HttpMethod.Get, null);
                }
                else
                {
                    m_source = uri;
                    Show(generation, t.Result.Html, uri);
                }
            }));
        }

        private class Fetched
        {
            public Uri Location;
            public string Html;
        }

        private static async Task<Fetched> Fetch(Uri uri, HttpMethod method, byte[] form)
        {
            Uri local = MapUri != null ? MapUri(uri) : (uri.IsLoopback ? uri : null);
            if (local == null)
            {
                throw new WebException("The remote name could not be resolved: '" + uri.Host + "'", WebExceptionStatus.NameResolutionFailure);
            }
            using (HttpRequestMessage request = new HttpRequestMessage(method, local))
            {
                // The local server answers for the outside host by its name.
                request.Headers.Host = uri.IsDefaultPort ? uri.Host : uri.Authority;
                if (form != null)
                {
                    request.Content = new ByteArrayContent(form);
                    request.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/x-www-form-urlencoded");
                }
                using (HttpResponseMessage response = await s_client.SendAsync(request))
                {
                    Fetched fetched = new Fetched();
                    int status = (int)response.StatusCode;
                    if (status >= 300 && status < 400 && response.Headers.Location != null)
                    {
                        fetched.Location = new Uri(uri, response.Headers.Location);
                    }
                    fetched.Html = await response.Content.ReadAsStringAsync();
                    return fetched;
                }
            }
        }

        private static HttpClient NewClient()
        {
            HttpClientHandler handler = new HttpClientHandler();
            handler.AllowAutoRedirect = false;
            handler.UseCookies = false;
            handler.UseProxy = false;
            // Certificates are checked as the host's ServicePointManager callback says (the local servers' own one).
            handler.ServerCertificateCustomValidationCallback = (message, certificate, chain, errors) =>
                errors == SslPolicyErrors.None || (ServicePointManager.ServerCertificateValidationCallback != null
                    && ServicePointManager.ServerCertificateValidationCallback(message, certificate, chain, errors));
            return new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };
        }

        /// <summary>Parses the document and runs its scripts (on the UI thread), then raises Navigated and LoadCompleted.</summary>
        private void Show(int generation, string html, Uri uri)
        {
            m_scripting = null;
            IConfiguration configuration = Configuration.Default;
            if (IsScriptEnabled)
            {
                m_scripting = new JsScriptingService();
                m_scripting.External["external"] = new External(this, generation);
                configuration = configuration.With(m_scripting);
            }
            if (m_context != null)
            {
                m_context.Dispose();
            }
            m_context = BrowsingContext.New(configuration);
            string address = uri != null ? uri.AbsoluteUri : "about:blank";
            m_document = m_context.OpenAsync(response => response.Content(html ?? "").Address(address)).GetAwaiter().GetResult();
            Raise("Navigated", new NavigationEventArgs(null, uri));
            Raise("LoadCompleted", new NavigationEventArgs(null, uri));
            foreach (IElement frame in m_document.QuerySelectorAll("iframe[src]"))
            {
                LoadFrame(generation, frame);
            }
        }

        /// <summary>Fetches a frame's address (its content is not shown), then raises the frame's load event, as a browser does even for an error page.</summary>
        private void LoadFrame(int generation, IElement frame)
        {
            Uri src;
            Uri.TryCreate(new Uri(m_document.BaseUri), frame.GetAttribute("src"), out src);
            Task fetch = src != null && (src.Scheme == "http" || src.Scheme == "https") ? Task.Run(() => Fetch(src, HttpMethod.Get, null)) : Task.CompletedTask;
            fetch.ContinueWith(t => Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                if (generation == m_generation)
                {
                    Dispatch(frame, "event", "load");
                    // AngleSharp.Js does not wire event attributes: the frame's onload runs here.
                    if (m_scripting != null && frame.HasAttribute("onload"))
                    {
                        try
                        {
                            m_scripting.GetOrCreateJint(m_document).Execute(frame.GetAttribute("onload"));
                        }
                        catch (Jint.Runtime.JavaScriptException)
                        {
                        }
                    }
                }
            }));
        }

        /// <summary>The page script's window.external.</summary>
        private sealed class External
        {
            private readonly WebBrowser m_owner;
            private readonly int m_generation;

            internal External(WebBrowser owner, int generation)
            {
                m_owner = owner;
                m_generation = generation;
            }

            // The phone's script engine finds external members whatever their case.
            public void Notify(object value)
            {
                notify(value);
            }

            public void notify(object value)
            {
                string text = value == null ? "" : value.ToString();
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    if (m_generation == m_owner.m_generation)
                    {
                        m_owner.Raise("ScriptNotify", new NotifyEventArgs(text));
                    }
                });
            }
        }
    }
}
