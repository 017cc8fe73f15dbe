// Stand-in for the outside web sites the app and its pages reach (example domains, the search host, the privacy and
// support pages). Serves data/site/<host>/ by host name over http and https. Besides plain files: /form-result shows
// what a form sent (GET or POST), /search on the search host lists matching pages, /slow answers late with the time it
// was served (and the status ?status= asks for), a folder with a _users file ("user:password" lines) needs basic auth,
// _redirects ("from => to" lines) moves pages, _images ("name width height" lines) draws pictures that have no file,
// and everything under /files/ is sent as an attachment.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace StubServers
{
    internal class OriginSite
    {
        private const string SearchHost = "www.bing.com";
        // How long /slow takes to answer (a page that is still loading when the user acts).
        private const int SlowDelay = 2000;

        private readonly Servers m_servers;
        private readonly string m_root;

        public OriginSite(Servers servers)
        {
            m_servers = servers;
            m_root = Path.Combine(servers.ContentFolder, "site");
        }

        public async Task Handle(HttpContext context)
        {
            string host = context.Request.Host.Host.ToLowerInvariant();
            string folder = Path.Combine(m_root, host);
            string path = context.Request.Path.HasValue ? context.Request.Path.Value : "/";
            if (!Directory.Exists(folder) || path.Contains("..") || path.Contains("/_"))
            {
                await NotFound(context);
                return;
            }

            string moved = FindLine(Path.Combine(folder, "_redirects"), path + " => ");
            if (moved != null)
            {
                context.Response.Headers.Location = moved;
                await Servers.Reply(context, 301, "text/html; charset=utf-8", Page("Moved", "<p>Moved to <a href=\"" + Escape(moved) + "\">" + Escape(moved) + "</a></p>"));
                return;
            }

            if (path == "/form-result")
            {
                await FormResult(context);
                return;
            }
            // The search host's /search lists at most ten pages from the servers' own site index,
            // and every other address on that host is served from its folder like any other site;
            // the real search service searches the web instead.
            if (path == "/search" && host == SearchHost)
            {
                await Search(context);
                return;
            }
            if (path == "/slow")
            {
                await Task.Delay(SlowDelay);
                int status;
                await Servers.Reply(context, int.TryParse(context.Request.Query["status"].ToString(), out status) ? status : 200, "text/html; charset=utf-8",
                    Page("Slow page", "<p>Served at " + DateTime.UtcNow.ToString("HH:mm:ss.fff") + ".</p>"));
                return;
            }

            string file = Path.Combine(folder, path.TrimStart('/'));
            if (Directory.Exists(file))
            {
                file = Path.Combine(file, "index.html");
            }

            string users = FindUsers(folder, Path.GetDirectoryName(file));
            if (users != null && !Authorized(context, users))
            {
                context.Response.Headers.WWWAuthenticate = "Basic realm=\"" + host + "\"";
                await Servers.Reply(context, 401, "text/html; charset=utf-8", Page("Sign in needed", "<p>This area needs a user name and password.</p>"));
                return;
            }

            byte[] body = null;
            if (File.Exists(file))
            {
                body = await File.ReadAllBytesAsync(file);
            }
            else
            {
                string picture = FindLine(Path.Combine(Path.GetDirectoryName(file), "_images"), Path.GetFileName(file) + " ");
                if (picture != null)
                {
                    string[] size = picture.Split(' ');
                    body = Pictures.Render(host + path, int.Parse(size[0]), int.Parse(size[1]), file.EndsWith(".jpg"));
                }
            }
            if (body == null)
            {
                await NotFound(context);
                return;
            }

            if (path.StartsWith("/files/"))
            {
                context.Response.Headers.ContentDisposition = "attachment; filename=\"" + Path.GetFileName(file) + "\"";
            }
            await Servers.Reply(context, 200, ContentType(file), body);
        }

        private static string ContentType(string file)
        {
            switch (Path.GetExtension(file).ToLowerInvariant())
            {
                case ".html": return "text/html; charset=utf-8";
                case ".xml": return "application/rss+xml; charset=utf-8";
                case ".txt": return "text/plain; charset=utf-8";
                case ".css": return "text/css";
                case ".js": return "application/javascript";
                case ".png": return "image/png";
                case ".jpg": return "image/jpeg";
                case ".mp4": return "video/mp4";
                default: return "application/octet-stream";
            }
        }

        /// <summary>
        /// The rest of the first line of a small table file that starts with the key, or null.
        /// </summary>
        private static string FindLine(string tableFile, string key)
        {
            if (!File.Exists(tableFile))
            {
                return null;
            }
            string line = File.ReadAllLines(tableFile).FirstOrDefault(l => l.StartsWith(key, StringComparison.Ordinal));
            return line == null ? null : line.Substring(key.Length).Trim();
        }

        /// <summary>
        /// The _users file that guards a folder (looked for from the folder up to the site's root), or null.
        /// </summary>
        private static string FindUsers(string root, string folder)
        {
            string full = Path.GetFullPath(root);
            for (string dir = Path.GetFullPath(folder); dir != null && dir.StartsWith(full); dir = Path.GetDirectoryName(dir))
            {
                string users = Path.Combine(dir, "_users");
                if (File.Exists(users))
                {
                    return users;
                }
            }
            return null;
        }

        private static bool Authorized(HttpContext context, string usersFile)
        {
            string header = context.Request.Headers.Authorization.ToString();
            if (!header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            try
            {
                string pair = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim()));
                return File.ReadAllLines(usersFile).Any(line => line.Trim() == pair);
            }
            catch (FormatException)
            {
                return false;
            }
        }

        private static async Task FormResult(HttpContext context)
        {
            StringBuilder rows = new StringBuilder();
            IFormCollection form = context.Request.HasFormContentType ? await context.Request.ReadFormAsync() : null;
            if (form != null)
            {
                foreach (string key in form.Keys)
                {
                    rows.Append("<li><b>" + Escape(key) + "</b> = " + Escape(form[key].ToString()) + "</li>");
                }
            }
            foreach (string key in context.Request.Query.Keys)
            {
                rows.Append("<li><b>" + Escape(key) + "</b> = " + Escape(context.Request.Query[key].ToString()) + "</li>");
            }
            string body = "<p>Method: <span id=\"method\">" + context.Request.Method + "</span></p><ul id=\"fields\">" + rows + "</ul>"
                + "<p><a href=\"/\">Home</a></p>";
            await Servers.Reply(context, 200, "text/html; charset=utf-8", Page("Form received", body));
        }

        private async Task Search(HttpContext context)
        {
            string query = context.Request.Query["q"].ToString();
            StringBuilder list = new StringBuilder();
            foreach (SiteIndex.Entry entry in m_servers.Index.Search(query, 10))
            {
                list.Append("<li><a href=\"" + Escape(entry.Url) + "\">" + Escape(entry.Title) + "</a><br/>" + Escape(SiteIndex.Snippet(entry, query)) + "</li>");
            }
            string body = "<form action=\"/search\" method=\"get\"><input type=\"text\" name=\"q\" value=\"" + Escape(query) + "\"/>"
                + "<input type=\"submit\" value=\"Search\"/></form>"
                + (list.Length > 0 ? "<ol id=\"results\">" + list + "</ol>" : "<p id=\"results\">No results for " + Escape(query) + ".</p>");
            await Servers.Reply(context, 200, "text/html; charset=utf-8", Page(query + " - Search", body));
        }

        private static Task NotFound(HttpContext context)
        {
            return Servers.Reply(context, 404, "text/html; charset=utf-8", Page("Not Found", "<p>The page " + Escape(context.Request.Path.Value) + " does not exist.</p>"));
        }

        private static string Page(string title, string body)
        {
            return "<!DOCTYPE html><html><head><meta name=\"robots\" content=\"noindex\"/><title>" + Escape(title) + "</title></head><body><h1>"
                + Escape(title) + "</h1>" + body + "</body></html>";
        }

        private static string Escape(string text)
        {
            return WebUtility.HtmlEncode(text ?? "");
        }
    }
}
