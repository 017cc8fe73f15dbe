// Stand-in for Silverlight's System.Windows.Application and System.Windows.Resources: the running app, its resources,
// resource streams embedded in the assemblies (logical name = path relative to the project's src/), LoadComponent.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Resources;

namespace System.Windows.Resources
{
    public class StreamResourceInfo
    {
        public StreamResourceInfo(Stream stream, string contentType)
        {
            Stream = stream;
            ContentType = contentType;
        }

        public Stream Stream { get; private set; }
        public string ContentType { get; private set; }
    }
}

namespace System.Windows
{
    public interface IApplicationService
    {
        void StartService(ApplicationServiceContext context);
        void StopService();
    }

    public class ApplicationServiceContext
    {
    }

    public class StartupEventArgs : EventArgs
    {
    }

    public class Application
    {
        private static Application s_current;
        private ResourceDictionary m_resources = new ResourceDictionary { IsApplicationDictionary = true };
        private UIElement m_rootVisual;

        public Application()
        {
            s_current = this;
            ApplicationLifetimeObjects = new List<object>();
        }

        public static Application Current
        {
            get { return s_current; }
        }

        public ResourceDictionary Resources
        {
            get { return m_resources; }
            set
            {
                m_resources = value;
                if (value != null) value.IsApplicationDictionary = true;
            }
        }

        public List<object> ApplicationLifetimeObjects { get; private set; }

        public UIElement RootVisual
        {
            get { return m_rootVisual; }
            set
            {
                m_rootVisual = value;
                if (value != null) FrameworkElement.LoadTree(value);
            }
        }

        public SilverlightHost Host { get; } = new SilverlightHost();

        public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException
        {
            add { System.Windows.Threading.Dispatcher.UnhandledException += value; }
            remove { System.Windows.Threading.Dispatcher.UnhandledException -= value; }
        }

        public event StartupEventHandler Startup;
        public event EventHandler Exit;

        /// <summary>Ends the app (the host sees the request).</summary>
        public void Terminate()
        {
            Terminated = true;
            EventHandler h = Exit;
            if (h != null) h(this, EventArgs.Empty);
        }

        public bool Terminated { get; private set; }

        /// <summary>Reads a resource: "/Assembly;component/path" from that assembly, a plain path from the app's.</summary>
        public static StreamResourceInfo GetResourceStream(Uri uriResource)
        {
            Assembly asm;
            string path;
            if (!Split(uriResource, out asm, out path)) return null;
            Stream s = OpenResource(asm, path);
            return s == null ? null : new StreamResourceInfo(s, null);
        }

        public static void LoadComponent(object component, Uri resourceLocator)
        {
            Assembly asm;
            string path;
            if (!Split(resourceLocator, out asm, out path)) throw new ArgumentException("Bad resource " + resourceLocator);
            string text = ReadResourceText(asm, path);
            if (text == null) throw new System.Windows.Markup.XamlParseException("No such component: " + resourceLocator);
            XamlLoader.Load(text, component, asm);
        }

        private static bool Split(Uri uri, out Assembly asm, out string path)
        {
            string s = uri.IsAbsoluteUri ? uri.AbsolutePath : uri.OriginalString;
            int q = s.IndexOfAny(new[] { '?', '#' });
            if (q >= 0) s = s.Substring(0, q);
            int c = s.IndexOf(";component/", StringComparison.OrdinalIgnoreCase);
            if (c >= 0)
            {
                string name = s.Substring(0, c).TrimStart('/');
                path = s.Substring(c + ";component/".Length);
                asm = FindAssembly(name);
            }
            else
            {
                path = s.TrimStart('/');
                asm = AppAssembly;
            }
            return asm != null;
        }

        /// <summary>The app's own assembly (the Application subclass's).</summary>
        public static Assembly AppAssembly
        {
            get { return s_current != null ? s_current.GetType().Assembly : Assembly.GetEntryAssembly(); }
        }

        /// <summary>The assemblies of the load context the stand-in runs in (a host may run each app launch in its own).</summary>
        internal static IEnumerable<Assembly> LoadedAssemblies()
        {
            System.Runtime.Loader.AssemblyLoadContext own = System.Runtime.Loader.AssemblyLoadContext.GetLoadContext(typeof(Application).Assembly);
            foreach (Assembly a in own.Assemblies) yield return a;
            if (own == System.Runtime.Loader.AssemblyLoadContext.Default) yield break;
            foreach (Assembly a in System.Runtime.Loader.AssemblyLoadContext.Default.Assemblies) yield return a;
        }

        /// <summary>By name, loaded into the stand-in's own load context first (another context may hold a copy of it).</summary>
        internal static Assembly FindAssembly(string name)
        {
            System.Runtime.Loader.AssemblyLoadContext own = System.Runtime.Loader.AssemblyLoadContext.GetLoadContext(typeof(Application).Assembly);
            foreach (Assembly a in own.Assemblies)
            {
                if (string.Equals(a.GetName().Name, name, StringComparison.OrdinalIgnoreCase)) return a;
            }
            try
            {
                return own.LoadFromAssemblyName(new AssemblyName(name));
            }
            catch (Exception)
            {
                foreach (Assembly a in LoadedAssemblies())
                {
                    if (string.Equals(a.GetName().Name, name, StringComparison.OrdinalIgnoreCase)) return a;
                }
                return null;
            }
        }

        internal static Stream OpenResource(Assembly asm, string path)
        {
            path = Uri.UnescapeDataString(path.Replace('\\', '/').TrimStart('/'));
            foreach (string n in asm.GetManifestResourceNames())
            {
                if (string.Equals(n, path, StringComparison.OrdinalIgnoreCase)) return asm.GetManifestResourceStream(n);
            }
            return null;
        }

        internal static string ReadResourceText(Assembly asm, string path)
        {
            Stream s = OpenResource(asm, path);
            if (s == null) return null;
            using (StreamReader r = new StreamReader(s))
            {
                return r.ReadToEnd();
            }
        }
    }

    public delegate void StartupEventHandler(object sender, StartupEventArgs e);

    public class SilverlightHost
    {
        public Content Content { get; } = new Content();
        public Settings Settings { get; } = new Settings();
    }

    public class Content
    {
        /// <summary>
        /// Fixed numbers in this stub, whatever the screen, unlike Silverlight on a phone, which
        /// reports the device's content width, height and scale factor.
        /// </summary>
        public double ActualWidth { get { return 480; } }
        public double ActualHeight { get { return 800; } }
        public double ScaleFactor { get { return 100; } }
    }

    public class Settings
    {
        public bool EnableFrameRateCounter { get; set; }
        public bool EnableRedrawRegions { get; set; }
        public bool EnableCacheVisualization { get; set; }
    }
}
