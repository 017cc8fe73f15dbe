/*
 * Stores the name of the screen being shown and sends named events to the analytics service,
 * tagging each event with that screen.
 */
using System;
using System.Collections.Generic;

namespace Elvelix.Utilities
{
    public static class AnalyticsUtils
    {
        public static void UpdateCurrentScreen(string currentScreen)
        {
            // A null, empty or whitespace name is ignored, so the last screen set stays current.
            if (!String.IsNullOrWhiteSpace(currentScreen))
                App.CurrentScreen = currentScreen;
        }

        public static void LogEvent(string eventName, Dictionary<string, string> customData = null)
        {
            // The event is logged only when the user has opted in, the name is not blank and an
            // analytics instance exists. Otherwise the call does nothing.
            if (App.AppSettings.OptInImprovementProgram && !String.IsNullOrWhiteSpace(eventName) && App.Analytics != null)
                App.Analytics.LogEvent(Nokia.InAppAnalytics.Analytics.EventTypes.Click, App.CurrentScreen, eventName, customData);
        }

        public static void LogErrorEvent(string eventName, Dictionary<string, string> customData = null)
        {
            if (App.AppSettings.OptInImprovementProgram && !String.IsNullOrWhiteSpace(eventName) && App.Analytics != null)
                App.Analytics.LogEvent(Nokia.InAppAnalytics.Analytics.EventTypes.Click, App.CurrentScreen, eventName, customData);
        }
    }
}
