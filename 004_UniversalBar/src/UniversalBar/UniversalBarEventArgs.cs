/*
 * Event data holding three public fields, set by the constructor, that tell handlers whether to
 * navigate, where, and whether to use a new window.
 */
using System;

namespace UniversalBar
{
    public class UniversalBarEventArgs:EventArgs
    {
        public bool navigationRequired;
        public string url;
        public bool loadInNewWindow;


        //if new window required
        public UniversalBarEventArgs(bool navigationRequired, string url, bool loadInNewWindow = false)
        {
            this.navigationRequired = navigationRequired;

            this.url = url;


            // Stays false when callers pass only two arguments.
            this.loadInNewWindow = loadInNewWindow;
        }
    }
}
