// Stand-in for the events server (README, "Stand-ins"): ASP.NET Core minimal API on 127.0.0.1,
// data seeded from the JSON files in data/ and kept in memory. Logins are checked against the seed
// users, tokens are random and mapped to their user, contents are listed, served with
// Last-Modified, stored and deleted. Seed users (data/users.json, MD5 of the password): mario/mario123,
// anna/anna123, staff/staff123 and guest/guest123 (the legacy guest of config ExternalUser). Settings
// (data/settings.json, overridden by environment variables of the same name): EVENTSAPP_GUEST_PSK,
// EVENTSAPP_API_KEY, EVENTSAPP_JWT_SECRET, EVENTSAPP_MINDSPHERE_CLIENT_ID/_SECRET.
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace EventsServer
{
    /// <summary>The app's realtime hub; a connection joins the group "user_{id}" of its token's user,
    /// and the group "room:{roomId}" of each chat room it joins (if the user may use the room).</summary>
    public class RealtimeHub : Hub
    {
        readonly Store store;
        public RealtimeHub(Store store) { this.store = store; }

        public override async Task OnConnectedAsync()
        {
            var c = Context.GetHttpContext();
            var u = store.UserOfToken(c?.Request.Query["access_token"].ToString()) ?? (c == null ? null : ServerHost.Caller(store, c));
            if (u == null)
            {
                Context.Abort();
                return;
            }
            Context.Items["user"] = u;
            await Groups.AddToGroupAsync(Context.ConnectionId, "user_" + u.Id);
            await base.OnConnectedAsync();
        }

        public Task JoinRoom(string roomId)
        {
            if (!Jobs.CanUseRoom(store, (User)Context.Items["user"], roomId)) throw new HubException("room not allowed: " + roomId);
            return Groups.AddToGroupAsync(Context.ConnectionId, "room:" + roomId);
        }

        public Task LeaveRoom(string roomId) => Groups.RemoveFromGroupAsync(Context.ConnectionId, "room:" + roomId);
    }

    public static class ServerHost
    {
        public record AuthRequest(string username, string password, bool remember);
        public record TransformRequest(string providerName, string providerToken);

        /// <summary>Builds and starts the server on url (e.g. http://127.0.0.1:5080).</summary>
        public static WebApplication Start(string url, string dataDir = null)
        {
            var store = new Store(dataDir ?? Path.Combine(AppContext.BaseDirectory, "data"), url);
            var builder = WebApplication.CreateBuilder();
            builder.WebHost.UseUrls(url);
            builder.Services.AddSingleton(store);
            builder.Services.AddSignalR().AddJsonProtocol(o => o.PayloadSerializerOptions.PropertyNamingPolicy = null);
            builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);
            var app = builder.Build();
            app.MapGet("/", () => "EventsServer");

            // Logins and tokens
            app.MapPost("/auth/", (AuthRequest r) =>
            {
                var u = store.FindUser(r?.username);
                if (u == null || !Store.PasswordMatches(u, r.password))
                    return Results.Json(new { CorrelationId = (string)null, UserName = r?.username, UserToken = (string)null, Claims = new string[0], Success = false, Errors = new[] { "WRONGCREDENTIALS" } });
                return Identity(u, store.NewToken(u.Id, r.remember ? TimeSpan.FromDays(30) : TimeSpan.FromDays(1)));
            });
            app.MapGet("/validate/", (HttpContext c) =>
            {
                var token = BearerToken(c);
                var u = store.UserOfToken(token);
                return u == null ? Results.Unauthorized() : Identity(u, token);
            });
            app.MapPost("/token/transform", (TransformRequest r) =>
            {
                // The provider token is a sign-in code or a token issued by the sign-in stand-ins.
                var u = SignIn.UserOfProviderToken(store, r?.providerName, r?.providerToken);
                return u == null ? Results.Unauthorized() : Results.Json(new { access_token = store.NewToken(u.Id, TimeSpan.FromDays(1)) });
            });

            // Contents
            app.MapGet("/contents/list/", (string q) =>
            {
                var re = new Regex(q ?? "", RegexOptions.None, TimeSpan.FromSeconds(1));
                return Results.Json(store.Contents.Where(p => re.IsMatch(p.Key)).OrderBy(p => p.Key)
                    .Select(p => new { FileKey = p.Key, LastModified = p.Value.LastModified }));
            });
            app.MapGet("/contents/{**key}", (string key, HttpContext c) =>
            {
                var m = Regex.Match(key, "^imgsize/\\d+/(.*)$");
                if (m.Success && !store.Contents.ContainsKey("/" + key)) key = m.Groups[1].Value;
                if (!store.Contents.TryGetValue("/" + key, out var f)) return Results.NotFound();
                var since = c.Request.GetTypedHeaders().IfModifiedSince;
                if (since.HasValue && f.LastModified <= since.Value.UtcDateTime)
                    return Results.StatusCode(304);
                c.Response.GetTypedHeaders().LastModified = f.LastModified;
                if (!new FileExtensionContentTypeProvider().TryGetContentType(key, out var type)) type = "application/octet-stream";
                return Results.Bytes(f.Data, type);
            });
            app.MapPost("/contents/{**key}", async (string key, HttpContext c) =>
            {
                if (!Authorized(store, c)) return Results.Unauthorized();
                // An avatar is changed only by its own user (or with the API key).
                var avatar = Regex.Match(key, "^images/avatar/(.+)\\.png$");
                if (avatar.Success && Caller(store, c) is User owner && owner.Id != avatar.Groups[1].Value) return Results.StatusCode(403);
                var form = c.Request.HasFormContentType ? await c.Request.ReadFormAsync() : null;
                var file = form?.Files.GetFile("file");
                if (file == null) return Results.BadRequest(new { Errors = new[] { "missing part 'file'" } });
                var ms = new MemoryStream();
                await file.CopyToAsync(ms);
                var stored = new Content { Data = ms.ToArray(), LastModified = Store.Second(DateTime.UtcNow) };
                store.Contents["/" + key] = stored;
                return Results.Json(new { LastModified = stored.LastModified });
            }).DisableAntiforgery();
            app.MapDelete("/contents/{**key}", (string key, HttpContext c) =>
            {
                if (!Authorized(store, c)) return Results.Unauthorized();
                return store.Contents.TryRemove("/" + key, out _) ? Results.Ok() : Results.NotFound();
            });

            app.UseWebSockets();
            app.MapHub<RealtimeHub>("/signalr/realtime");
            SignIn.Map(app, store);
            Account.Map(app, store);
            Jobs.Map(app, store);
            Forms.Map(app, store);
            Lead.Map(app, store);
            Push.Map(app, store);
            Geocoder.Map(app, store);

            app.StartAsync().GetAwaiter().GetResult();
            return app;
        }

        static IResult Identity(User u, string token) =>
            Results.Json(new { CorrelationId = u.Id, UserName = u.UserName, UserToken = token, Claims = u.Claims, Success = true, Errors = new string[0] });

        public static string BearerToken(HttpContext c)
        {
            var h = c.Request.Headers.Authorization.ToString();
            return h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? h.Substring(7).Trim() : null;
        }

        /// <summary>The user of the Bearer or X-AUTH token, or null.</summary>
        public static User Caller(Store store, HttpContext c) =>
            store.UserOfToken(BearerToken(c)) ?? store.UserOfToken(c.Request.Headers["X-AUTH"].ToString());

        /// <summary>A user, or the API key in X-AUTH (ApiRestModule).</summary>
        public static bool Authorized(Store store, HttpContext c) =>
            Caller(store, c) != null || (store.Settings.TryGetValue("EVENTSAPP_API_KEY", out var k) && !string.IsNullOrEmpty(k) && c.Request.Headers["X-AUTH"].ToString() == k);

        public static void Main(string[] args)
        {
            var url = Environment.GetEnvironmentVariable("EVENTS_SERVER_URL") ?? "http://127.0.0.1:5080";
            for (int i = 0; i < args.Length - 1; i++)
                if (args[i] == "--urls") url = args[i + 1];
            var app = Start(url);
            app.WaitForShutdown();
        }
    }
}
