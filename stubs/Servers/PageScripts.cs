// Part of the proxy stand-in: runs an origin page's scripts (AngleSharp + AngleSharp.Js) the way the proxy's browser
// engine does, and catches alert/confirm/prompt. The page is run again from the start with the answers the user has
// given so far; the first dialog without an answer stops the run and is sent to the client.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AngleSharp;
using AngleSharp.Dom;
using AngleSharp.Html.Parser;
using AngleSharp.Scripting;

namespace StubServers
{
    internal static class PageScripts
    {
        internal class Outcome
        {
            public IDocument Document;
            public string DialogKind;       // "alert", "confirm", "prompt" or null
            public string DialogMessage;
        }

        // Put in front of the page's own scripts; __dvDialog is the proxy's answer to each dialog.
        private const string Prelude =
            "window.alert = function (m) { __dvDialog('alert', m === undefined ? '' : String(m)); };" +
            "window.confirm = function (m) { return __dvDialog('confirm', m === undefined ? '' : String(m)) === 'true'; };" +
            "window.prompt = function (m, d) { return __dvDialog('prompt', m === undefined ? '' : String(m)); };";

        /// <summary>
        /// Runs the page with the given answers (alert "", confirm "true"/"false", prompt the text). External scripts
        /// are loaded through loadScript (null when they cannot be had).
        /// </summary>
        public static async Task<Outcome> Run(Uri url, string html, IList<string> answers, Func<Uri, Task<string>> loadScript)
        {
            IDocument source = new HtmlParser().ParseDocument(html);
            foreach (IElement script in source.QuerySelectorAll("script[src]").ToList())
            {
                Uri src;
                string code = Uri.TryCreate(url, script.GetAttribute("src"), out src) ? await loadScript(src) : null;
                script.RemoveAttribute("src");
                script.TextContent = code ?? "";
            }
            IElement prelude = source.CreateElement("script");
            prelude.SetAttribute("data-dv-prelude", "");
            prelude.TextContent = Prelude;
            source.Head.Prepend(prelude);

            Outcome outcome = new Outcome();
            int next = 0;
            JsScriptingService scripting = new JsScriptingService();
            scripting.External["__dvDialog"] = new Func<string, string, string>((kind, message) =>
            {
                if (outcome.DialogKind == null && next < answers.Count)
                {
                    return answers[next++];
                }
                if (outcome.DialogKind == null)
                {
                    outcome.DialogKind = kind;
                    outcome.DialogMessage = message;
                }
                // Ends the running script; the page waits for the user's answer.
                throw new InvalidOperationException("Waiting for the answer to a " + kind);
            });

            IBrowsingContext context = BrowsingContext.New(Configuration.Default.With(scripting));
            outcome.Document = await context.OpenAsync(response => response.Content(source.DocumentElement.OuterHtml).Address(url.AbsoluteUri));
            return outcome;
        }
    }
}
