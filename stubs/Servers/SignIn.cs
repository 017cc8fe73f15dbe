// Stand-in for the Windows Live sign-in service (login.live.com). The authorize URL that the app's sign-in browser
// opens sends the browser on to redirect_uri?code=…; the token endpoint tells the WASP whether a code is good (each
// code is good once).
using System;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace StubServers
{
    internal class SignIn
    {
        // code -> client id it was issued to
        private readonly ConcurrentDictionary<string, string> m_codes = new ConcurrentDictionary<string, string>();

        public async Task Handle(HttpContext context)
        {
            switch (context.Request.Path.Value)
            {
                case "/oauth20_authorize.srf":
                {
                    string clientId = context.Request.Query["client_id"].ToString();
                    string redirect = context.Request.Query["redirect_uri"].ToString();
                    Uri redirectUri;
                    if (clientId.Length == 0 || context.Request.Query["response_type"] != "code"
                        || !Uri.TryCreate(redirect, UriKind.Absolute, out redirectUri))
                    {
                        await Servers.Reply(context, 400, "text/html; charset=utf-8", "<html><body><p>Invalid sign-in request.</p></body></html>");
                        return;
                    }
                    // Issues a code at once, with no sign-in or consent page of the kind the real
                    // service shows, and accepts any absolute redirect_uri.
                    string code = "M" + Convert.ToHexString(RandomNumberGenerator.GetBytes(12));
                    m_codes[code] = clientId;
                    context.Response.Headers.Location = redirect + (redirect.Contains('?') ? "&" : "?") + "code=" + code;
                    await Servers.Reply(context, 302, "text/html; charset=utf-8", "<html><body><p>Signed in.</p></body></html>");
                    return;
                }
                case "/oauth20_token.srf":
                {
                    IFormCollection form = context.Request.HasFormContentType ? await context.Request.ReadFormAsync() : null;
                    string clientId;
                    // Unlike the real endpoint, this one checks no client_id, client_secret or
                    // redirect_uri, and never compares the client id that was stored with the
                    // code.
                    if (form != null && form["grant_type"] == "authorization_code" && m_codes.TryRemove(form["code"].ToString(), out clientId))
                    {
                        string token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(18));
                        await Servers.Reply(context, 200, "application/json", "{\"access_token\":\"" + token + "\",\"token_type\":\"bearer\"}");
                        return;
                    }
                    await Servers.Reply(context, 400, "application/json", "{\"error\":\"invalid_grant\"}");
                    return;
                }
                default:
                    await Servers.Reply(context, 404, "text/plain", "Not Found");
                    return;
            }
        }
    }
}
