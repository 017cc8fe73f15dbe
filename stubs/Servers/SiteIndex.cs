// Part of the replacement servers: stands in for a web search index over the local origin sites (data/site/<host>/).
// The search host and the WASP smart text compute their results from it. Pages with <meta name="robots"
// content="noindex"> are left out.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using AngleSharp.Dom;
using AngleSharp.Html.Dom;
using AngleSharp.Html.Parser;

namespace StubServers
{
    internal class SiteIndex
    {
        internal class Entry
        {
            public string Url;
            public string Host;
            public string Title;
            public string Text;
        }

        private readonly List<Entry> m_pages = new List<Entry>();

        public SiteIndex(string siteFolder)
        {
            if (!Directory.Exists(siteFolder))
            {
                return;
            }
            HtmlParser parser = new HtmlParser();
            foreach (string hostFolder in Directory.GetDirectories(siteFolder))
            {
                string host = Path.GetFileName(hostFolder);
                foreach (string file in Directory.GetFiles(hostFolder, "*.html", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                {
                    IHtmlDocument document = parser.ParseDocument(File.ReadAllText(file));
                    IElement robots = document.QuerySelector("meta[name=robots]");
                    if (robots != null && (robots.GetAttribute("content") ?? "").Contains("noindex"))
                    {
                        continue;
                    }
                    foreach (IElement hidden in document.QuerySelectorAll("script, style").ToList())
                    {
                        hidden.Remove();
                    }

                    string path = Path.GetRelativePath(hostFolder, file).Replace('\\', '/');
                    if (path == "index.html" || path.EndsWith("/index.html"))
                    {
                        path = path.Substring(0, path.Length - "index.html".Length);
                    }
                    Entry entry = new Entry();
                    entry.Host = host;
                    entry.Url = "http://" + host + "/" + path;
                    entry.Title = string.IsNullOrWhiteSpace(document.Title) ? entry.Url : document.Title.Trim();
                    entry.Text = document.Body == null ? "" : Regex.Replace(string.Join(" ", document.Body.Descendants<IText>().Select(t => t.Data)), @"\s+", " ").Trim();
                    m_pages.Add(entry);
                }
            }
        }

        public static string[] Words(string query)
        {
            return Regex.Split(query ?? "", @"[^\p{L}\p{N}]+").Where(w => w.Length > 0).ToArray();
        }

        /// <summary>
        /// Pages whose title or text holds every word of the query, the most mentions first; with sites, only pages whose
        /// address after http:// starts with one of them.
        /// </summary>
        public List<Entry> Search(string query, int max, string[] sites = null)
        {
            string[] words = Words(query);
            if (words.Length == 0)
            {
                return new List<Entry>();
            }
            return m_pages
                .Where(p => sites == null || sites.Any(site => p.Url.StartsWith("http://" + site, StringComparison.Ordinal)))
                .Where(p => words.All(w => (p.Title + " " + p.Text).IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0))
                .OrderByDescending(p => words.Sum(w => Regex.Matches(p.Title + " " + p.Text, Regex.Escape(w), RegexOptions.IgnoreCase).Count))
                .Take(max)
                .ToList();
        }

        /// <summary>
        /// About 120 characters of the page's text around the first word of the query.
        /// </summary>
        public static string Snippet(Entry entry, string query)
        {
            string[] words = Words(query);
            int at = words.Length > 0 ? Math.Max(0, entry.Text.IndexOf(words[0], StringComparison.OrdinalIgnoreCase)) : 0;
            int start = Math.Max(0, at - 40);
            int length = Math.Min(120, entry.Text.Length - start);
            return (start > 0 ? "…" : "") + entry.Text.Substring(start, length) + (start + length < entry.Text.Length ? "…" : "");
        }
    }
}
