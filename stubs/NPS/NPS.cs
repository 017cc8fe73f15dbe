// Stand-in for the Nokia NPS survey library (Nokia.NPS.NPSConfig, NPSLauncher; namespace NPSSurvey): launching the
// survey raises NPSLauncher.SurveyLaunched for the host to show; no survey page or network here.
using System;
using Microsoft.Phone.Controls;
using NPSSurvey;

namespace Nokia.NPS
{
    public class NPSConfig
    {
        public enum NPSEnvironment
        {
            Production
        }

        public NPSConfig(string applicationIdentity)
        {
            ApplicationIdentity = applicationIdentity;
        }

        public string ApplicationIdentity { get; private set; }
        public string SourceId { get; set; }
        public NPSEnvironment Environment { get; set; }
        public string Release { get; set; }
        public string ApplicationName { get; set; }
        public SupportedPageOrientation SupportedOrientations { get; set; }
    }

    public static class NPSLauncher
    {
        public static event EventHandler<SurveyLaunchedEventArgs> SurveyLaunched;

        public static void LaunchNPS(NPSConfig config)
        {
            if (config == null) throw new ArgumentNullException("config");
            Survey s = new Survey(config);
            EventHandler<SurveyLaunchedEventArgs> h = SurveyLaunched;
            if (h != null) h(null, new SurveyLaunchedEventArgs(s));
        }
    }
}

namespace NPSSurvey
{
    using Nokia.NPS;

    /// <summary>A survey the app launched (on the phone its page would be shown now).</summary>
    public class Survey
    {
        internal Survey(NPSConfig config)
        {
            Config = config;
            LaunchedAt = DateTime.Now;
        }

        public NPSConfig Config { get; private set; }
        public DateTime LaunchedAt { get; private set; }

        public override string ToString()
        {
            return "survey launched: " + Config.ApplicationName + " " + Config.Release + " (" + Config.ApplicationIdentity + ", "
                + Config.SourceId + ", " + Config.Environment + ")";
        }
    }

    public class SurveyLaunchedEventArgs : EventArgs
    {
        public SurveyLaunchedEventArgs(Survey survey)
        {
            Survey = survey;
        }

        public Survey Survey { get; private set; }
    }
}
