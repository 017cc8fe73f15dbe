// Stand-in for Silverlight's System.Windows.Threading (Dispatcher, DispatcherTimer) and System.Windows.Deployment:
// one UI thread whose queue and timers run while the host or a test pumps it (Dispatcher.Pump / PumpUntil).
using System;
using System.Collections.Generic;
using System.Threading;

namespace System.Windows.Threading
{
    public class DispatcherOperation
    {
        internal Delegate Method;
        internal object[] Args;
    }

    public class Dispatcher
    {
        private readonly Queue<DispatcherOperation> m_queue = new Queue<DispatcherOperation>();
        private readonly List<DispatcherTimer> m_timers = new List<DispatcherTimer>();
        private readonly AutoResetEvent m_signal = new AutoResetEvent(false);
        private int m_uiThreadId;

        public Dispatcher()
        {
            m_uiThreadId = Thread.CurrentThread.ManagedThreadId;
        }

        /// <summary>The exception a queued call threw, handed to Application.UnhandledException; rethrown when nobody handles it.</summary>
        public static event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException;

        public bool CheckAccess()
        {
            return Thread.CurrentThread.ManagedThreadId == m_uiThreadId;
        }

        public DispatcherOperation BeginInvoke(Action a)
        {
            return BeginInvoke((Delegate)a);
        }

        /// <summary>
        /// Queued calls run only when the UI thread calls Pump, PumpUntil or RunPending.
        /// Silverlight's dispatcher runs them from its own message loop, with nobody pumping.
        /// </summary>
        public DispatcherOperation BeginInvoke(Delegate d, params object[] args)
        {
            DispatcherOperation op = new DispatcherOperation { Method = d, Args = args };
            lock (m_queue)
            {
                m_queue.Enqueue(op);
            }
            m_signal.Set();
            return op;
        }

        internal void AddTimer(DispatcherTimer t)
        {
            lock (m_timers)
            {
                if (!m_timers.Contains(t)) m_timers.Add(t);
            }
            m_signal.Set();
        }

        internal void RemoveTimer(DispatcherTimer t)
        {
            lock (m_timers)
            {
                m_timers.Remove(t);
            }
        }

        /// <summary>Makes the calling thread the UI thread (the host's or a test's thread).</summary>
        public void AttachToCurrentThread()
        {
            m_uiThreadId = Thread.CurrentThread.ManagedThreadId;
        }

        /// <summary>Runs queued calls and due timers on the calling thread, for the given time.</summary>
        public void Pump(TimeSpan time)
        {
            PumpUntil(() => false, time);
        }

        /// <summary>Runs queued calls and due timers until the condition holds or the time is up; says whether it held.</summary>
        public bool PumpUntil(Func<bool> condition, TimeSpan timeout)
        {
            AttachToCurrentThread();
            DateTime end = DateTime.UtcNow + timeout;
            while (true)
            {
                RunPending();
                if (condition()) return true;
                TimeSpan left = end - DateTime.UtcNow;
                if (left <= TimeSpan.Zero) return false;
                TimeSpan wait = NextTimerDue();
                if (wait > left) wait = left;
                if (wait > TimeSpan.FromMilliseconds(20)) wait = TimeSpan.FromMilliseconds(20);
                if (wait > TimeSpan.Zero) m_signal.WaitOne(wait);
            }
        }

        /// <summary>Runs what is queued now (and what those calls queue), and the timers that are due.</summary>
        public void RunPending()
        {
            AttachToCurrentThread();
            for (int guard = 0; guard < 10000; guard++)
            {
                DispatcherOperation op = null;
                lock (m_queue)
                {
                    if (m_queue.Count > 0) op = m_queue.Dequeue();
                }
                if (op == null)
                {
                    if (!RunDueTimer()) break;
                    continue;
                }
                Invoke(op.Method, op.Args);
            }
        }

        private bool RunDueTimer()
        {
            DispatcherTimer due = null;
            lock (m_timers)
            {
                DateTime now = DateTime.UtcNow;
                foreach (DispatcherTimer t in m_timers)
                {
                    if (t.DueAt <= now && (due == null || t.DueAt < due.DueAt)) due = t;
                }
            }
            if (due == null) return false;
            due.DueAt = DateTime.UtcNow + due.Interval;
            Invoke(new Action(due.Fire), null);
            return true;
        }

        private TimeSpan NextTimerDue()
        {
            lock (m_queue)
            {
                if (m_queue.Count > 0) return TimeSpan.Zero;
            }
            TimeSpan next = TimeSpan.FromMilliseconds(20);
            lock (m_timers)
            {
                foreach (DispatcherTimer t in m_timers)
                {
                    TimeSpan d = t.DueAt - DateTime.UtcNow;
                    if (d < next) next = d;
                }
            }
            return next;
        }

        private static void Invoke(Delegate d, object[] args)
        {
            try
            {
                if (d is Action a) a();
                else d.DynamicInvoke(args);
            }
            catch (Exception e)
            {
                Exception inner = e is System.Reflection.TargetInvocationException && e.InnerException != null ? e.InnerException : e;
                ApplicationUnhandledExceptionEventArgs ea = new ApplicationUnhandledExceptionEventArgs(inner, false);
                EventHandler<ApplicationUnhandledExceptionEventArgs> h = UnhandledException;
                if (h != null) h(null, ea);
                if (!ea.Handled) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(inner).Throw();
            }
        }
    }

    public class DispatcherTimer
    {
        private bool m_enabled;
        internal DateTime DueAt;

        public DispatcherTimer()
        {
        }

        public TimeSpan Interval { get; set; }

        public bool IsEnabled
        {
            get { return m_enabled; }
            set { if (value) Start(); else Stop(); }
        }

        public event EventHandler Tick;

        public void Start()
        {
            m_enabled = true;
            // Ticks also come only from pumping, so a started timer never fires between pumps.
            // Silverlight's timer ticks on the running UI thread.
            DueAt = DateTime.UtcNow + Interval;
            Deployment.Current.Dispatcher.AddTimer(this);
        }

        public void Stop()
        {
            m_enabled = false;
            Deployment.Current.Dispatcher.RemoveTimer(this);
        }

        internal void Fire()
        {
            EventHandler h = Tick;
            if (m_enabled && h != null) h(this, EventArgs.Empty);
        }
    }
}

namespace System.Windows
{
    using System.Windows.Threading;

    public class Deployment : DependencyObject
    {
        private static readonly Deployment s_current = new Deployment();

        public static Deployment Current
        {
            get { return s_current; }
        }

        public new Dispatcher Dispatcher
        {
            get { return DependencyObject.UIDispatcher; }
        }
    }

    public class ApplicationUnhandledExceptionEventArgs : EventArgs
    {
        public ApplicationUnhandledExceptionEventArgs(Exception ex, bool handled)
        {
            ExceptionObject = ex;
            Handled = handled;
        }

        public Exception ExceptionObject { get; set; }
        public bool Handled { get; set; }
    }
}
