// Part of the proxy stand-in: stands in for its page converter. Turns an origin page (after its scripts ran) into the
// dv2xhtml document the client shows: links and forms numbered together (data-dv-ptr), image placeholders
// (data-dv-img, data-dv-src) sent later as image chunks, video placeholders (data-dv-video); scripts, style sheets,
// frames and event attributes removed.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using AngleSharp;
using AngleSharp.Dom;
using AngleSharp.Xhtml;

namespace StubServers
{
    internal static class Dv2xhtml
    {
        internal class Target
        {
            public Uri Url;
            public bool IsForm;
            public bool IsPost;
        }

        internal class Result
        {
            public string Document;
            public List<Target> Targets = new List<Target>();
            public List<Uri> Images = new List<Uri>();
        }

        // Void elements close themselves, the others get an end tag, so the document also reads right as HTML.
        private static readonly XhtmlMarkupFormatter Formatter = new XhtmlMarkupFormatter(false);

        private const string Dropped = "script, noscript, link, meta, base, iframe, frame, frameset, object, applet, template";

        public static Result Convert(IDocument document, Uri baseUrl)
        {
            Result result = new Result();
            IElement body = document.Body;
            if (body == null)
            {
                body = document.CreateElement("body");
            }

            foreach (IElement element in body.QuerySelectorAll(Dropped).ToList())
            {
                element.Remove();
            }
            foreach (IElement element in body.QuerySelectorAll("*").Append(body))
            {
                foreach (string name in element.Attributes.Select(a => a.Name).Where(n => n.StartsWith("on")).ToList())
                {
                    element.RemoveAttribute(name);
                }
            }

            // A video becomes a placeholder the user taps to play it.
            foreach (IElement video in body.QuerySelectorAll("video, embed").ToList())
            {
                IElement source = video.QuerySelector("source[src]");
                Uri url = Absolute(baseUrl, video.GetAttribute("src") ?? (source != null ? source.GetAttribute("src") : null));
                if (url == null)
                {
                    video.Remove();
                    continue;
                }
                IElement placeholder = document.CreateElement("img");
                placeholder.SetAttribute("data-dv-video", url.AbsoluteUri);
                placeholder.SetAttribute("alt", video.GetAttribute("title") ?? "Video");
                CopyAttributes(video, placeholder, "width", "height");
                video.Replace(placeholder);
            }

            foreach (IElement element in body.QuerySelectorAll("a, form, img").ToList())
            {
                if (element.LocalName == "a")
                {
                    element.RemoveAttribute("target");
                    Uri href = Absolute(baseUrl, element.GetAttribute("href"));
                    if (href == null)
                    {
                        element.RemoveAttribute("href");
                        continue;
                    }
                    element.SetAttribute("href", href.AbsoluteUri);
                    element.SetAttribute("data-dv-ptr", result.Targets.Count.ToString());
                    result.Targets.Add(new Target { Url = href });
                }
                else if (element.LocalName == "form")
                {
                    Uri action = Absolute(baseUrl, element.GetAttribute("action")) ?? baseUrl;
                    bool post = string.Equals(element.GetAttribute("method"), "post", StringComparison.OrdinalIgnoreCase);
                    element.RemoveAttribute("target");
                    element.RemoveAttribute("enctype");
                    element.SetAttribute("data-dv-ptr", result.Targets.Count.ToString());
                    element.SetAttribute("method", post ? "post" : "get");
                    element.SetAttribute("action", action.AbsoluteUri);
                    result.Targets.Add(new Target { Url = action, IsForm = true, IsPost = post });

                    foreach (IElement button in element.QuerySelectorAll("button").ToList())
                    {
                        string type = (button.GetAttribute("type") ?? "submit").ToLowerInvariant();
                        if (type == "submit")
                        {
                            IElement input = document.CreateElement("input");
                            input.SetAttribute("type", "submit");
                            CopyAttributes(button, input, "name", "id", "class");
                            input.SetAttribute("value", button.GetAttribute("value") ?? button.TextContent.Trim());
                            button.Replace(input);
                        }
                    }
                }
                else if (!element.HasAttribute("data-dv-video"))
                {
                    Uri src = Absolute(baseUrl, element.GetAttribute("src"));
                    if (src == null)
                    {
                        element.Remove();
                        continue;
                    }
                    element.RemoveAttribute("srcset");
                    element.SetAttribute("data-dv-img", result.Images.Count.ToString());
                    element.SetAttribute("src", "");
                    element.SetAttribute("alt", element.GetAttribute("alt") ?? "");
                    element.SetAttribute("data-dv-src", src.AbsoluteUri);
                    result.Images.Add(src);
                }
            }

            result.Document = "<html><head><title>" + WebUtility.HtmlEncode((document.Title ?? "").Trim()) + "</title></head>"
                + body.ToHtml(Formatter) + "</html>";
            return result;
        }

        private static Uri Absolute(Uri baseUrl, string reference)
        {
            Uri uri;
            if (string.IsNullOrWhiteSpace(reference) || !Uri.TryCreate(baseUrl, reference.Trim(), out uri))
            {
                return null;
            }
            return uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps ? uri : null;
        }

        private static void CopyAttributes(IElement from, IElement to, params string[] names)
        {
            foreach (string name in names)
            {
                if (from.HasAttribute(name))
                {
                    to.SetAttribute(name, from.GetAttribute(name));
                }
            }
        }
    }
}
