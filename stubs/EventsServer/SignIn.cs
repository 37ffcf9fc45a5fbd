// Stand-in for the sign-in services the login providers open in a web view (README, "Stand-ins"):
// the identity provider (/connect/authorize, /connect/token), the Mindsphere login (/oauth/authorize,
// /oauth/token) and the exchange of a Mindsphere token for ours (/connect/transform?provider=sa4ms).
// The authorize pages check a seed user's password and redirect to redirect_uri with a code; the
// token endpoints hand out HMAC-signed JWTs with iss and exp, which /validate/ accepts.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace EventsServer
{
    public static class SignIn
    {
        static readonly TimeSpan AccessLife = TimeSpan.FromHours(1), RefreshLife = TimeSpan.FromDays(30), CodeLife = TimeSpan.FromMinutes(5);

        public static void Map(WebApplication app, Store store)
        {
            app.MapMethods("/connect/authorize", new[] { "GET", "POST" }, c => Authorize(c, store, "code:identity", "SolveRio Identity"));
            app.MapMethods("/oauth/authorize", new[] { "GET", "POST" }, c => Authorize(c, store, "code:mindsphere", "MINDSPHERE"));

            app.MapPost("/connect/token", async c =>
            {
                var f = await c.Request.ReadFormAsync();
                var grant = f["grant_type"].ToString();
                // The code is redeemed without client_id, client authentication or a redirect_uri
                // check, whereas OAuth 2.0 requires the token request to repeat the authorize
                // request's redirect_uri and the server to check that it matches.
                var u = grant == "authorization_code" ? store.TakeGrant(f["code"], "code:identity", true)
                    : grant == "refresh_token" ? store.TakeGrant(f["refresh_token"], "refresh", true) : null;
                await Reply(c, u == null ? null : Tokens(c, store, u, Issuer(c)));
            }).DisableAntiforgery();

            app.MapPost("/oauth/token", async c =>
            {
                var f = await c.Request.ReadFormAsync();
                var u = ClientOk(c, store) && f["grant_type"] == "authorization_code" ? store.TakeGrant(f["code"], "code:mindsphere", true) : null;
                if (u == null) { await Reply(c, null); return; }
                var at = Jwt(store, u, Issuer(c) + "mindsphere", AccessLife);
                store.Grants[at] = (u.Id, "mindsphere", DateTime.UtcNow + AccessLife);
                await Reply(c, new Dictionary<string, object> { ["access_token"] = at, ["token_type"] = "Bearer", ["expires_in"] = (int)AccessLife.TotalSeconds,
                    ["refresh_token"] = store.NewGrant(u.Id, "refresh:mindsphere", RefreshLife) });
            }).DisableAntiforgery();

            app.MapPost("/connect/transform", async c =>
            {
                var f = await c.Request.ReadFormAsync();
                var u = c.Request.Query["provider"] == "sa4ms" ? store.TakeGrant(f["access_token"], "mindsphere", false) : null;
                await Reply(c, u == null ? null : Tokens(c, store, u, Issuer(c)));
            }).DisableAntiforgery();
        }

        /// <summary>Used by /token/transform: a sign-in code of ours, or a Mindsphere token.</summary>
        public static User UserOfProviderToken(Store store, string providerName, string providerToken) =>
            store.TakeGrant(providerToken, "code:identity", true) ?? store.TakeGrant(providerToken, "code:mindsphere", true)
            ?? store.TakeGrant(providerToken, "mindsphere", false);

        /// <summary>Issuer of our JWTs: this server's base URL (the identity URL the app is given).</summary>
        static string Issuer(HttpContext c) => $"{c.Request.Scheme}://{c.Request.Host}/";

        static async Task Authorize(HttpContext c, Store store, string kind, string title)
        {
            var p = c.Request.Query.ToDictionary(q => q.Key, q => q.Value.ToString());
            if (c.Request.HasFormContentType)
                foreach (var f in await c.Request.ReadFormAsync()) p[f.Key] = f.Value.ToString();
            p.TryGetValue("redirect_uri", out var redirect);
            // Any absolute redirect_uri is taken and client_id is never checked, while an OAuth
            // 2.0 server only redirects to a URI registered for the requesting client.
            if (string.IsNullOrEmpty(redirect) || !Uri.IsWellFormedUriString(redirect, UriKind.Absolute))
            {
                c.Response.StatusCode = 400;
                await c.Response.WriteAsync("redirect_uri missing");
                return;
            }
            p.TryGetValue("username", out var name);
            p.TryGetValue("password", out var pwd);
            var u = store.FindUser(name);
            if (u != null && !u.Guest && Store.PasswordMatches(u, Store.Md5(pwd ?? "")))
            {
                var query = "code=" + WebUtility.UrlEncode(store.NewGrant(u.Id, kind, CodeLife))
                    + (p.TryGetValue("state", out var state) ? "&state=" + WebUtility.UrlEncode(state) : "");
                c.Response.Redirect(redirect + (redirect.Contains('?') ? "&" : "?") + query);
                return;
            }
            // The login form posts back here with the original parameters.
            var hidden = string.Concat(p.Where(x => x.Key != "username" && x.Key != "password")
                .Select(x => $"<input type=\"hidden\" name=\"{WebUtility.HtmlEncode(x.Key)}\" value=\"{WebUtility.HtmlEncode(x.Value)}\"/>"));
            c.Response.ContentType = "text/html; charset=utf-8";
            await c.Response.WriteAsync($"<html><head><title>{title}</title></head><body><h1>{title}</h1>"
                + (name != null ? "<p>Wrong user name or password</p>" : "")
                + $"<form method=\"post\">{hidden}<input name=\"username\" value=\"{WebUtility.HtmlEncode(name ?? (p.TryGetValue("login_hint", out var h) ? h : ""))}\"/>"
                + "<input name=\"password\" type=\"password\"/><button type=\"submit\">Sign in</button></form></body></html>");
        }

        /// <summary>Basic client credentials of the Mindsphere token call, checked when the settings name them.</summary>
        static bool ClientOk(HttpContext c, Store store)
        {
            var h = c.Request.Headers.Authorization.ToString();
            if (!h.StartsWith("Basic ")) return false;
            string pair;
            try { pair = Encoding.ASCII.GetString(Convert.FromBase64String(h.Substring(6).Trim())); }
            catch (FormatException) { return false; }
            store.Settings.TryGetValue("EVENTSAPP_MINDSPHERE_CLIENT_ID", out var id);
            store.Settings.TryGetValue("EVENTSAPP_MINDSPHERE_CLIENT_SECRET", out var secret);
            return string.IsNullOrEmpty(id) || pair == id + ":" + secret;
        }

        static Dictionary<string, object> Tokens(HttpContext c, Store store, User u, string issuer)
        {
            var at = Jwt(store, u, issuer, AccessLife);
            store.Tokens[at] = (u.Id, DateTime.UtcNow + AccessLife);
            return new Dictionary<string, object> { ["access_token"] = at, ["token_type"] = "Bearer", ["expires_in"] = (int)AccessLife.TotalSeconds,
                ["refresh_token"] = store.NewGrant(u.Id, "refresh", RefreshLife) };
        }

        static async Task Reply(HttpContext c, Dictionary<string, object> body)
        {
            // Every failure, including an unknown grant_type or rejected client credentials, is
            // answered with 400 invalid_grant here; OAuth 2.0 defines unsupported_grant_type and
            // invalid_client for those cases.
            if (body == null) c.Response.StatusCode = 400;
            await c.Response.WriteAsJsonAsync(body ?? new Dictionary<string, object> { ["error"] = "invalid_grant" });
        }

        static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        static string Jwt(Store store, User u, string issuer, TimeSpan life)
        {
            var now = DateTimeOffset.UtcNow;
            var head = B64(JsonSerializer.SerializeToUtf8Bytes(new { alg = "HS256", typ = "JWT" }));
            var body = B64(JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object> { ["iss"] = issuer, ["sub"] = u.Id, ["name"] = u.UserName,
                ["iat"] = now.ToUnixTimeSeconds(), ["exp"] = now.Add(life).ToUnixTimeSeconds(), ["jti"] = Guid.NewGuid().ToString("N") }));
            var sig = HMACSHA256.HashData(Encoding.UTF8.GetBytes(store.Settings["EVENTSAPP_JWT_SECRET"]), Encoding.ASCII.GetBytes(head + "." + body));
            return head + "." + body + "." + B64(sig);
        }
    }
}
