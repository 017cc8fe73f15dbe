// Stand-in for the phone's launchers (Microsoft.Phone.Tasks) the app uses: Show() records the task in LaunchedTasks
// and raises LaunchedTasks.Shown, so the host prints what the phone would open.
using System;
using System.Collections.Generic;

namespace Microsoft.Phone.Tasks
{
    /// <summary>Every launcher shown, in order (host-facing).</summary>
    public static class LaunchedTasks
    {
        private static readonly List<object> s_all = new List<object>();

        public static event EventHandler<LaunchedTaskEventArgs> Shown;

        public static IList<object> All
        {
            get
            {
                lock (s_all)
                {
                    return new List<object>(s_all);
                }
            }
        }

        public static void Clear()
        {
            lock (s_all)
            {
                s_all.Clear();
            }
        }

        internal static void Record(object task)
        {
            lock (s_all)
            {
                s_all.Add(task);
            }
            EventHandler<LaunchedTaskEventArgs> h = Shown;
            if (h != null) h(null, new LaunchedTaskEventArgs(task));
        }
    }

    public class LaunchedTaskEventArgs : EventArgs
    {
        public LaunchedTaskEventArgs(object task)
        {
            Task = task;
        }

        public object Task { get; private set; }
    }

    public sealed class EmailComposeTask
    {
        public string To { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }

        public void Show()
        {
            // The phone opens its email composer here; this stub only adds the task to
            // LaunchedTasks and raises Shown.
            LaunchedTasks.Record(this);
        }

        public override string ToString()
        {
            return "EmailComposeTask To=" + To + " Subject=" + Subject + " Body=" + Body;
        }
    }

    public sealed class ShareLinkTask
    {
        public string Title { get; set; }
        public Uri LinkUri { get; set; }
        public string Message { get; set; }

        public void Show()
        {
            // Like the email task, this records the task instead of opening the phone's share
            // screen.
            LaunchedTasks.Record(this);
        }

        public override string ToString()
        {
            return "ShareLinkTask Title=" + Title + " LinkUri=" + LinkUri + " Message=" + Message;
        }
    }
}
