// Stand-in for the events server (README, "Stand-ins"): lead generation. Business units, business
// cards (recognition of their photos: the photos are kept as contents, and a vCard or MECARD QR
// code printed on the card, read with ZXing.Net, fills the card's fields; a card saved without
// coordinates, or with a changed address, gets those of its address), meetings and visits, the
// lead media gallery, project sheets and projects. Seeded from data/lead.json (days are offsets
// from today, times are local) and kept in memory.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using SkiaSharp;
using ZXing;

namespace EventsServer
{
    public partial class Store
    {
        public JsonObject BusinessUnits, Sheets;
        /// <summary>Cards, events and projects by id, each with its module; gallery items with their event and date.</summary>
        public readonly ConcurrentDictionary<string, (string Module, JsonObject Card)> Cards = new ConcurrentDictionary<string, (string, JsonObject)>();
        public readonly ConcurrentDictionary<string, (string Module, string Owner, JsonObject Event)> LeadEvents = new ConcurrentDictionary<string, (string, string, JsonObject)>();
        public readonly ConcurrentQueue<(string EventId, DateTime Date, JsonObject Item)> LeadGallery = new ConcurrentQueue<(string, DateTime, JsonObject)>();
        public readonly ConcurrentDictionary<string, (string Module, JsonObject Project)> Projects = new ConcurrentDictionary<string, (string, JsonObject)>();

        void SeedLead(string dataDir)
        {
            var seed = Read<JsonObject>(dataDir, "lead.json");
            BusinessUnits = seed["BusinessUnits"].AsObject();
            Sheets = seed["Sheets"].AsObject();
            foreach (var m in seed["Cards"].AsObject())
                foreach (var c in m.Value.AsArray().Select(c => c.DeepClone().AsObject()))
                {
                    c["CreatedOn"] = DateTime.UtcNow.AddDays((int)c["Day"]);
                    c.Remove("Day");
                    Cards[(string)c["CorrelationId"]] = (m.Key, c);
                }
            foreach (var m in seed["Events"].AsObject())
                foreach (var e in m.Value.AsArray().Select(e => e.DeepClone().AsObject()))
                {
                    var day = DateTime.Today.AddDays((int)e["Day"]);
                    SetDates(e, day.AddMinutes(Minutes((string)e["From"])), day.AddMinutes(Minutes((string)e["To"])));
                    var owner = (string)e["Owner"];
                    foreach (var k in new[] { "Owner", "Day", "From", "To" }) e.Remove(k);
                    LeadEvents[(string)e["CorrelationId"]] = (m.Key, owner, e);
                }
            foreach (var g in seed["Gallery"].AsArray().Select(g => g.DeepClone().AsObject()))
            {
                var date = DateTime.UtcNow.AddDays((int)g["Day"]);
                var eventId = (string)g["LeadContactEventId"];
                g.Remove("Day"); g.Remove("LeadContactEventId");
                LeadGallery.Enqueue((eventId, date, g));
            }
            foreach (var m in seed["Projects"].AsObject())
                foreach (var p in m.Value.AsArray().Select(p => p.DeepClone().AsObject()))
                {
                    p["Created"] = DateTime.UtcNow.AddDays((int)p["Day"]);
                    p["LastUpdate"] = p["Created"].DeepClone();
                    p.Remove("Day");
                    FillProject(p, Users[(string)p["User"]], (string)p["Company"]);
                    Projects[(string)p["CorrelationId"]] = (m.Key, p);
                }
        }

        static void SetDates(JsonObject e, DateTime start, DateTime end)
        {
            e["StartDate"] = start.ToString("yyyy/MM/dd HH:mm", CultureInfo.InvariantCulture);
            e["EndDate"] = end.ToString("yyyy/MM/dd HH:mm", CultureInfo.InvariantCulture);
            e["StartDateUTC"] = start.ToUniversalTime().ToString("G", CultureInfo.InvariantCulture);
            e["EndDateUTC"] = end.ToUniversalTime().ToString("G", CultureInfo.InvariantCulture);
        }

        /// <summary>What the server sets on a project from its creator, company sheet and card.</summary>
        public void FillProject(JsonObject p, User u, string co)
        {
            p["User"] = u.Id;
            p["Company"] = co;
            p["ProjectCreatorName"] = $"{u.Name} {u.Surname}".Trim();
            p["ProjectCreatorEmail"] = u.Email;
            p["ProjectSheetQuestions"] = Sheets[co]?.DeepClone();
            if (Cards.TryGetValue((string)p["Businesscard"] ?? "", out var card))
            {
                p["ProjectSubjectName"] = $"{card.Card["Name"]} {card.Card["Surname"]}".Trim();
                p["ProjectSubjectCompany"] = (string)card.Card["Company"];
            }
        }
    }

    public static class Lead
    {
        public record GallerySearch(string Tag, long? From, long? To);
        public record ProjectRequest(string BusinessCardId, string ProjectId, JsonObject Answers);

        static bool Same(JsonNode a, JsonNode b) => !string.IsNullOrWhiteSpace((string)a) && string.Equals(((string)a).Trim(), ((string)b)?.Trim(), StringComparison.OrdinalIgnoreCase);

        /// <summary>The caller's event with its survey state (answered with this event's id).</summary>
        static JsonObject WithSurvey(Store store, string userId, JsonObject e)
        {
            var copy = e.DeepClone().AsObject();
            copy["SurveyCompleted"] = store.SurveyAnswers.Any(a => a.Key.StartsWith(userId + "|") && a.Key.EndsWith("|" + (string)e["CorrelationId"]) && a.Value.Count > 0);
            return copy;
        }

        static readonly Dictionary<string, string> cardFields = new Dictionary<string, string> { ["TITLE"] = "Title", ["ORG"] = "Company", ["EMAIL"] = "Email", ["URL"] = "Website" };

        /// <summary>The text of the QR code (or other code) on a photo, or null.</summary>
        static string ReadCode(byte[] photo)
        {
            using (var decoded = SKBitmap.Decode(photo))
            using (var bitmap = decoded?.Copy(SKColorType.Bgra8888))
            {
                if (bitmap == null) return null;
                var reader = new BarcodeReaderGeneric();
                reader.Options.TryHarder = true;
                return reader.Decode(new RGBLuminanceSource(bitmap.Bytes, bitmap.Width, bitmap.Height, RGBLuminanceSource.BitmapFormat.BGRA32))?.Text;
            }
        }

        /// <summary>
        /// The card fields of a vCard ("N:Viola;Marta", "TEL;TYPE=CELL:...", "ADR:;;street;city;region;code;country")
        /// or MECARD ("MECARD:N:Viola,Marta;TEL:...;;") text; of several phones, mobiles, e-mails or sites the first is kept.
        /// </summary>
        static void ReadCard(string text, JsonObject card)
        {
            var mecard = text?.StartsWith("MECARD:", StringComparison.OrdinalIgnoreCase) == true;
            if (!mecard && text?.StartsWith("BEGIN:VCARD", StringComparison.OrdinalIgnoreCase) != true) return;
            foreach (var field in mecard ? Regex.Split(text.Substring(7), @"(?<!\\);") : text.Split('\n'))
            {
                var colon = field.IndexOf(':');
                if (colon < 1) continue;
                var key = field.Substring(0, colon).ToUpperInvariant();
                string Unescape(string v) => Regex.Replace(v.Trim(), @"\\(.)", "$1");
                var value = Unescape(field.Substring(colon + 1));
                var parts = Regex.Split(field.Substring(colon + 1), mecard ? @"(?<!\\)," : @"(?<!\\);").Select(Unescape).ToArray();
                var name = key.Split(';')[0];
                if (name == "N")
                {
                    card["Surname"] = parts[0];
                    card["Name"] = parts.ElementAtOrDefault(1);
                }
                else if (name == "ADR")
                {
                    card["Address"] = string.Join(", ", (mecard || parts.Length < 3 ? parts : parts.Skip(2).Take(4)).Where(p => p != ""));
                    card["Country"] = mecard ? null : parts.ElementAtOrDefault(6);
                }
                else if ((name == "TEL" ? (key.Contains("CELL") ? "Mobile" : "Phone") : cardFields.GetValueOrDefault(name)) is string f && card[f] == null)
                    card[f] = mecard ? value : parts[0];
            }
        }

        public static void Map(WebApplication app, Store store)
        {
            IResult As(HttpContext c, Func<User, IResult> f) => ServerHost.Caller(store, c) is User u ? f(u) : Results.Unauthorized();

            app.MapGet("/lead/businessunits", (HttpContext c) => As(c, u => Results.Json(store.BusinessUnits[u.Id] ?? new JsonArray())));

            // Business cards
            app.MapGet("/lead/{moduleId}/cards", (string moduleId, HttpContext c) => As(c, u =>
                Results.Json(store.Cards.Values.Where(x => x.Module == moduleId).Select(x => x.Card).OrderBy(x => (string)x["Surname"]).ToList())));
            app.MapGet("/lead/{moduleId}/cards/{id}", (string moduleId, string id, HttpContext c) => As(c, u =>
                store.Cards.TryGetValue(id, out var x) && x.Module == moduleId ? Results.Json(x.Card) : Results.NotFound()));
            app.MapPost("/lead/{moduleId}/cards/exists", (string moduleId, JsonObject card, HttpContext c) => As(c, u =>
            {
                var found = store.Cards.Values.Where(x => x.Module == moduleId).Select(x => x.Card).FirstOrDefault(x => Same(x["Email"], card["Email"])
                    || (Same(x["Name"], card["Name"]) && Same(x["Surname"], card["Surname"]) && Same(x["Company"] ?? "", card["Company"] ?? "")));
                return Results.Json(new { CorrelationId = (string)found?["CorrelationId"] });
            }));
            app.MapPost("/lead/{moduleId}/cards", (string moduleId, JsonObject card, HttpContext c) => As(c, u =>
            {
                var id = (string)card["CorrelationId"];
                if (string.IsNullOrEmpty(id) || store.Cards.ContainsKey(id)) return Results.BadRequest(new { Errors = new[] { "a new card needs a new CorrelationId" } });
                card["CreatedBy"] = u.Id;
                card["CreatedOn"] = DateTime.UtcNow;
                store.Locate(card);
                store.Cards[id] = (moduleId, card);
                return Results.Json(card);
            }));
            app.MapPut("/lead/{moduleId}/cards/{id}", (string moduleId, string id, JsonObject card, HttpContext c) => As(c, u =>
            {
                if (!store.Cards.TryGetValue(id, out var old) || old.Module != moduleId) return Results.NotFound();
                card["CorrelationId"] = id;
                card["CreatedBy"] = old.Card["CreatedBy"]?.DeepClone();
                card["CreatedOn"] = old.Card["CreatedOn"]?.DeepClone();
                if ((string)card["Address"] != (string)old.Card["Address"]) (card["Latitude"], card["Longitude"]) = (0d, 0d);
                store.Locate(card);
                store.Cards[id] = (moduleId, card);
                return Results.Json(card);
            }));
            app.MapPost("/lead/cards/recognize", async (int recognizer, string id, HttpContext c) =>
            {
                if (ServerHost.Caller(store, c) == null) return Results.Unauthorized();
                if (!c.Request.HasFormContentType) return Results.BadRequest(new { Errors = new[] { "multipart/form-data is needed" } });
                id = string.IsNullOrEmpty(id) ? Guid.NewGuid().ToString("N") : id;
                var card = new JsonObject { ["CorrelationId"] = id, ["DictionaryLeadInterest"] = new JsonObject() };
                foreach (var f in (await c.Request.ReadFormAsync()).Files.GetFiles("file"))
                {
                    var side = Path.GetFileNameWithoutExtension(f.FileName).ToLowerInvariant();
                    if (side != "front" && side != "back") continue;
                    var ms = new MemoryStream();
                    await f.CopyToAsync(ms);
                    var key = $"temp/cards/{id}_{side}.jpg";
                    var photo = ms.ToArray();
                    store.Contents["/" + key] = new Content { Data = photo, LastModified = Store.Second(DateTime.UtcNow) };
                    card[side == "front" ? "ImageFront" : "ImageBack"] = key;
                    ReadCard(ReadCode(photo), card);
                }
                return Results.Json(card);
            }).DisableAntiforgery();

            // Meetings and visits
            app.MapGet("/lead/{moduleId}/events", (string moduleId, string card, HttpContext c) => As(c, u =>
                Results.Json(store.LeadEvents.Values.Where(x => x.Module == moduleId && x.Owner == u.Id && (string.IsNullOrEmpty(card) || (string)x.Event["BusinessCardId"] == card))
                    .Select(x => WithSurvey(store, u.Id, x.Event)).OrderBy(e => (string)e["StartDate"]).ToList())));
            app.MapPost("/lead/{moduleId}/events", (string moduleId, JsonObject e, HttpContext c) => As(c, u =>
            {
                var id = Guid.NewGuid().ToString("N");
                e["CorrelationId"] = id;
                store.LeadEvents[id] = (moduleId, u.Id, e);
                return Results.Json(WithSurvey(store, u.Id, e));
            }));
            app.MapPut("/lead/{moduleId}/events/{id}", (string moduleId, string id, JsonObject e, HttpContext c) => As(c, u =>
            {
                if (!store.LeadEvents.TryGetValue(id, out var old) || old.Module != moduleId) return Results.NotFound();
                if (old.Owner != u.Id) return Results.StatusCode(403);
                e["CorrelationId"] = id;
                store.LeadEvents[id] = (moduleId, u.Id, e);
                return Results.Json(WithSurvey(store, u.Id, e));
            }));
            app.MapDelete("/lead/events/{id}", (string id, HttpContext c) => As(c, u =>
            {
                if (!store.LeadEvents.TryGetValue(id, out var old)) return Results.NotFound();
                if (old.Owner != u.Id) return Results.StatusCode(403);
                store.LeadEvents.TryRemove(id, out _);
                return Results.Ok();
            }));

            // The lead media gallery
            app.MapGet("/lead/gallery/events/{eventId}", (string eventId, HttpContext c) => As(c, u =>
                Results.Json(store.LeadGallery.Where(g => g.EventId == eventId).Select(g => g.Item).ToList())));
            app.MapPost("/lead/gallery/cards/{cardId}/search", (string cardId, GallerySearch s, HttpContext c) => As(c, u =>
            {
                var events = store.LeadEvents.Where(x => (string)x.Value.Event["BusinessCardId"] == cardId).Select(x => x.Key).ToHashSet();
                var from = s?.From is long f ? DateTimeOffset.FromUnixTimeMilliseconds(f).UtcDateTime : DateTime.MinValue;
                var to = s?.To is long t ? DateTimeOffset.FromUnixTimeMilliseconds(t).UtcDateTime : DateTime.MaxValue;
                return Results.Json(store.LeadGallery.Where(g => events.Contains(g.EventId) && g.Date >= from && g.Date <= to
                    && (string.IsNullOrEmpty(s?.Tag) || ((string)g.Item["Tags"] ?? "").Contains(s.Tag.TrimStart('#'), StringComparison.OrdinalIgnoreCase))).Select(g => g.Item).ToList());
            }));
            app.MapPost("/lead/gallery", (JsonObject r, HttpContext c) => As(c, u =>
            {
                var eventId = (string)r["LeadContactEventId"];
                var key = (string)r["FileKey"];
                if (string.IsNullOrEmpty(key) || !store.LeadEvents.ContainsKey(eventId ?? "")) return Results.BadRequest(new { Errors = new[] { "FileKey and a known LeadContactEventId are needed" } });
                store.LeadGallery.Enqueue((eventId, DateTime.UtcNow, new JsonObject { ["Name"] = Path.GetFileNameWithoutExtension(key), ["FileKey"] = key, ["ThumbKey"] = key, ["Tags"] = (string)r["Tags"] }));
                return Results.Ok();
            }));

            // Project sheets and projects
            app.MapGet("/projects/{moduleId}", (string moduleId, HttpContext c) => As(c, u =>
                Results.Json(store.Projects.Values.Where(x => x.Module == moduleId).Select(x => x.Project).OrderByDescending(p => (DateTime)p["LastUpdate"]).ToList())));
            app.MapGet("/projectsheet/{co}/{moduleId}", (string co, string moduleId, HttpContext c) => As(c, u =>
                store.Sheets[co.Trim()] is JsonNode sheet ? Results.Json(sheet) : Results.NotFound()));
            IResult SaveProject(User u, string co, string moduleId, string id, ProjectRequest r)
            {
                if (store.Sheets[co] == null) return Results.NotFound();
                var p = id == null ? new JsonObject { ["CorrelationId"] = Guid.NewGuid().ToString("N"), ["Created"] = DateTime.UtcNow }
                    : store.Projects.TryGetValue(id, out var old) ? old.Project.DeepClone().AsObject() : null;
                if (p == null) return Results.NotFound();
                p["Businesscard"] = r.BusinessCardId;
                p["Answers"] = r.Answers?.DeepClone();
                p["LastUpdate"] = DateTime.UtcNow;
                store.FillProject(p, u, co);
                store.Projects[(string)p["CorrelationId"]] = (moduleId, p);
                return Results.Json(p);
            }
            app.MapPost("/project/{co}/{moduleId}", (string co, string moduleId, ProjectRequest r, HttpContext c) => As(c, u => SaveProject(u, co, moduleId, null, r)));
            app.MapPut("/project/{co}/{moduleId}/{id}", (string co, string moduleId, string id, ProjectRequest r, HttpContext c) => As(c, u => SaveProject(u, co, moduleId, id, r)));
            app.MapDelete("/project/{id}", (string id, int? wrap, HttpContext c) => As(c, u =>
            {
                var ok = store.Projects.TryRemove(id, out _);
                var status = ok ? 200 : 404;
                return wrap == 1 ? Results.Json(new { Success = ok, Content = (string)null, StatusCode = status }, statusCode: status) : Results.StatusCode(status);
            }));
        }
    }
}
