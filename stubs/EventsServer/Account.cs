// Stand-in for the events server (README, "Stand-ins"): what the app's start and account jobs call:
// privacy texts, config, pages (per channel, from data/), device registration of guests,
// registration, credential requests and password change. Mail the real server would send is
// written to the console and kept in Store.Outbox.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace EventsServer
{
    public static class Account
    {
        public record DeviceRegistration(string deviceId, string token, string deviceOs);
        public record Registration(string UserName, string Password, string Name, string Surname, string Email);
        public record CredentialRequest(string Email);
        public record ChangePassword(string Password, string NewPassword, string PasswordPlain);

        public static void Map(WebApplication app, Store store)
        {
            app.MapGet("/privacy/usersprivacy/", (string channel) =>
                Results.Json((ForChannel(store.Privacy, channel) as JsonArray ?? new JsonArray()).Select(p => new
                {
                    Title = (string)p["Title"],
                    Text = (string)p["Text"],
                    MD5Text = Store.Md5((string)p["Text"] ?? ""),
                    LinkReadMore = (string)p["LinkReadMore"]
                })));

            app.MapGet("/config/", (string channel) =>
            {
                var merged = new JsonObject();
                foreach (var set in new[] { store.Config["default"], store.Config[channel ?? ""] })
                    foreach (var kv in set as JsonObject ?? new JsonObject())
                        merged[kv.Key] = kv.Value?.ToString();
                return Results.Json(merged);
            });

            app.MapGet("/pages/{id}", (string id, string channel) =>
            {
                JsonNode copy;
                lock (store.Pages)
                    copy = ((ForChannel(store.Pages, channel) as JsonObject)?[id] ?? (store.Pages["default"] as JsonObject)?[id])?.DeepClone();
                if (copy == null) return Results.NotFound();
                copy["CorrelationId"] = id;
                Jobs.Stamp(store, copy);
                return Results.Json(copy);
            });

            // The token is SHA256(deviceId + yyyyMMdd UTC + guest PSK), as LoginPageViewModel makes it;
            // yesterday's date is accepted too, for a request sent across midnight.
            app.MapPost("/device_registration", (DeviceRegistration r) =>
            {
                var psk = store.Settings.GetValueOrDefault("EVENTSAPP_GUEST_PSK");
                if (string.IsNullOrEmpty(r?.deviceId) || string.IsNullOrEmpty(psk) || string.IsNullOrEmpty(r.token))
                    return Results.BadRequest(new { errors = "EINVALID" });
                var ok = new[] { 0, -1 }.Any(d => string.Equals(r.token, Store.Sha256(r.deviceId + DateTime.UtcNow.Date.AddDays(d).ToString("yyyyMMdd") + psk), StringComparison.OrdinalIgnoreCase));
                if (!ok) return Results.Json(new { errors = "EINVALIDTOKEN" }, statusCode: 403);
                if (store.FindUser(r.deviceId) != null) return Results.Json(new { errors = "EUSEREXISTS" }, statusCode: 409);
                var key = Store.Hex(RandomNumberGenerator.GetBytes(16));
                // The app logs in with SHA256(key + PSK), hashed again with MD5; the SHA hex case is the app's.
                var sha = Store.Sha256(key + psk);
                store.Users[r.deviceId] = new User { Id = r.deviceId, UserName = r.deviceId, Guest = true, Claims = new[] { "g_guests" },
                    Password = Store.Md5(sha), AltPassword = Store.Md5(sha.ToUpperInvariant()) };
                return Results.Json(new { id = r.deviceId, key });
            });

            app.MapPost("/registration", (Registration r) =>
            {
                if (string.IsNullOrWhiteSpace(r?.UserName)) return Results.Json(new { errors = "EINVALID", payload = (object)null });
                if (store.FindUser(r.UserName) != null || store.Users.Values.Any(x => string.Equals(x.Email, r.Email, StringComparison.OrdinalIgnoreCase))) return Results.Json(new { errors = "EUSEREXISTS", payload = (object)null });
                var plain = string.IsNullOrEmpty(r.Password) ? Store.Hex(RandomNumberGenerator.GetBytes(5)) : r.Password;
                var u = new User { Id = "u" + Guid.NewGuid().ToString("N").Substring(0, 8), UserName = r.UserName.Trim(), Password = Store.Md5(plain),
                    Email = r.Email ?? r.UserName, Name = r.Name, Surname = r.Surname, Claims = new[] { "g_attendees" } };
                store.Users[u.Id] = u;
                store.Mail(u.Email, $"Welcome {u.Name}: your user name is {u.UserName}, your password {plain}");
                return Results.Json(new { errors = (string)null, payload = new { name = u.Name, surname = u.Surname, passwordPlain = plain, email = u.Email } });
            });

            // A new password is made and mailed, replacing the old one.
            app.MapPost("/requestcredentials", (CredentialRequest r) =>
            {
                var u = store.Users.Values.FirstOrDefault(x => !x.Guest && string.Equals(x.Email, r?.Email?.Trim(), StringComparison.OrdinalIgnoreCase));
                if (u == null) return Results.Json(new { errors = "ENOTFOUND" });
                var plain = Store.Hex(RandomNumberGenerator.GetBytes(5));
                u.Password = Store.Md5(plain);
                store.Mail(u.Email, $"Your user name is {u.UserName}, your new password {plain}");
                return Results.Json(new { errors = (string)null });
            });

            app.MapPost("/changepassword", (ChangePassword r, HttpContext c) =>
            {
                var u = ServerHost.Caller(store, c);
                if (u == null) return Results.Unauthorized();
                if (string.IsNullOrEmpty(r?.NewPassword) || !Store.PasswordMatches(u, r.Password)) return Results.Json(new { errors = "WRONGPASSWORD" });
                u.Password = r.NewPassword.ToLowerInvariant();
                u.AltPassword = null;
                return Results.Json(new { errors = (string)null });
            });
        }

        /// <summary>The channel's entry of a seed object, else its "default" entry.</summary>
        internal static JsonNode ForChannel(JsonObject seed, string channel) =>
            (channel != null ? seed[channel.ToLowerInvariant()] : null) ?? seed["default"];
    }
}
