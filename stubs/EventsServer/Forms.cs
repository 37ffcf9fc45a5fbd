// Stand-in for the events server (README, "Stand-ins"): people and profiles, survey heads and
// answers (with their PDF), the presence answers, work logs and QR check-in. Seeded from
// data/people.json, survey_answers.json, worklog.json and qrcodes.json and kept in memory. A survey
// is defined by the page whose payload has its moduleId (data/pages.json, "groups").
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace EventsServer
{
    public class SurveyHead
    {
        public string Id { get; set; }
        public string SurveyId { get; set; }
        public string UserId { get; set; }
        public string Progressive { get; set; }
        /// <summary>1 open, 0 closed, -1 archived.</summary>
        public int Status { get; set; }
        public DateTime CreationDt { get; set; }
        public DateTime LastUserUpdateDt { get; set; }
        public long CreationTs { get; set; }
        public long LastUserUpdateTs { get; set; }
        public long LastUpdateTs { get; set; }
    }

    public class WorkLogItem
    {
        public string Id { get; set; }
        public string WorkLogId { get; set; }
        public string AuthorId { get; set; }
        public string AuthorDisplayName { get; set; }
        public long CreationTs { get; set; }
        public JsonObject Payload { get; set; }
    }

    public partial class Store
    {
        public readonly ConcurrentDictionary<string, JsonObject> People = new ConcurrentDictionary<string, JsonObject>();
        public readonly ConcurrentDictionary<string, SurveyHead> SurveyHeads = new ConcurrentDictionary<string, SurveyHead>();
        /// <summary>Answers by "user|module|head|leadContactEvent".</summary>
        public readonly ConcurrentDictionary<string, JsonArray> SurveyAnswers = new ConcurrentDictionary<string, JsonArray>();
        public readonly ConcurrentDictionary<string, WorkLogItem> WorkLog = new ConcurrentDictionary<string, WorkLogItem>();
        public JsonObject QrCodes;
        public readonly ConcurrentDictionary<(string User, string Code), DateTime> CheckIns = new ConcurrentDictionary<(string, string), DateTime>();

        public static long Ts(DateTime d) => new DateTimeOffset(d).ToUnixTimeMilliseconds();

        void SeedForms(string dataDir)
        {
            foreach (var p in Read<JsonObject[]>(dataDir, "people.json"))
            {
                var person = Users.TryGetValue((string)p["CorrelationId"], out var u) ? NewPerson(u) : new JsonObject();
                foreach (var kv in p) person[kv.Key] = kv.Value?.DeepClone();
                People[(string)person["CorrelationId"]] = person;
            }
            foreach (var a in Read<JsonObject[]>(dataDir, "survey_answers.json"))
                SurveyAnswers[$"{a["UserId"]}|{a["ModuleId"]}||"] = a["RawData"].DeepClone().AsArray();
            foreach (var log in Read<JsonObject>(dataDir, "worklog.json"))
                foreach (var i in log.Value.AsArray())
                {
                    var u = Users[(string)i["AuthorId"]];
                    var item = new WorkLogItem { Id = Guid.NewGuid().ToString("N"), WorkLogId = log.Key, AuthorId = u.Id, AuthorDisplayName = $"{u.Name} {u.Surname}".Trim(),
                        CreationTs = Ts(DateTime.UtcNow.AddDays((int)i["Day"])), Payload = i["Payload"].DeepClone().AsObject() };
                    WorkLog[item.Id] = item;
                }
            QrCodes = Read<JsonObject>(dataDir, "qrcodes.json");
        }

        static JsonObject NewPerson(User u) => new JsonObject { ["CorrelationId"] = u.Id, ["Name"] = u.Name, ["Surname"] = u.Surname, ["Email"] = u.Email,
            ["Groups"] = new JsonArray(u.Claims.Where(c => c.StartsWith("g_")).Select(c => (JsonNode)c.Substring(2)).ToArray()) };

        /// <summary>The person of an id: seeded, or made from a (registered) user who is no device guest.</summary>
        public JsonObject PersonOf(string id) =>
            id != null && People.TryGetValue(id, out var p) ? p
            : id != null && Users.TryGetValue(id, out var u) && !u.Guest ? People.GetOrAdd(id, _ => NewPerson(u)) : null;
    }

    public static class Forms
    {
        static readonly string[] editable = { "Name", "Surname", "Company", "Role", "Country", "Email", "Phone", "Cell", "Skype", "Facebook", "Twitter",
            "Linkedin", "Description", "OrganizationUnit", "Language", "ReferenceMarket" };

        public record QrRead(string QrCodeData);

        public static void Map(WebApplication app, Store store)
        {
            // People
            app.MapGet("/person/group/{g}", (string g, string surveyid, HttpContext c) =>
            {
                if (ServerHost.Caller(store, c) == null) return Results.Unauthorized();
                foreach (var u in store.Users.Values) store.PersonOf(u.Id);
                return Results.Json(store.People.Values.Where(p => p["Groups"]?.AsArray().Any(x => (string)x == g) == true).Select(p =>
                {
                    var copy = p.DeepClone();
                    if (!string.IsNullOrEmpty(surveyid))
                        copy["SurveyAnswers"] = new JsonArray(AnswersOf(store, (string)p["CorrelationId"], surveyid).SelectMany(q => q.Value)
                            .Select(q => (JsonNode)new JsonObject { ["Question"] = q.Question, ["Answer"] = q.Answer }).ToArray());
                    return copy;
                }).ToList());
            });
            app.MapGet("/person/{id}", (string id, HttpContext c) =>
                ServerHost.Caller(store, c) == null ? Results.Unauthorized() : store.PersonOf(id) is JsonObject p ? Results.Json(p) : Results.NotFound());
            app.MapPut("/person/save/{id}", (string id, JsonObject body, HttpContext c) =>
            {
                var u = ServerHost.Caller(store, c);
                if (u == null) return Results.Unauthorized();
                if (u.Id != id || store.PersonOf(id) is not JsonObject p) return Results.StatusCode(403);
                lock (p)
                    foreach (var k in editable.Where(k => body?.ContainsKey(k) == true))
                        p[k] = body[k]?.DeepClone();
                u.Name = (string)p["Name"]; u.Surname = (string)p["Surname"]; u.Email = (string)p["Email"] ?? u.Email;
                return Results.Json(p);
            });
            app.MapGet("/userpresence/survey/{sid}/answers/{pid}", (string sid, string pid, HttpContext c) =>
                ServerHost.Caller(store, c) == null ? Results.Unauthorized()
                : Results.Json(AnswersOf(store, pid, sid).ToDictionary(g => g.Key, g => g.Value.Select(q => new { q.Question, q.Answer }))));

            // Survey heads: one per submission of a user; "limit" of the survey's page caps them.
            app.MapGet("/survey_answer/heads/{sid}", (string sid, HttpContext c) => WithUser(store, c, u =>
                Results.Json(HeadsOf(store, u, sid).Where(h => h.Status >= 0).OrderByDescending(h => h.CreationTs))));
            app.MapGet("/survey_answer/single/{sid}", (string sid, HttpContext c) => WithUser(store, c, u =>
                HeadsOf(store, u, sid).Where(h => h.Status >= 0).OrderByDescending(h => h.CreationTs).FirstOrDefault() is SurveyHead h ? Results.Json(h) : NewHead(store, u, sid)));
            app.MapGet("/survey_answer/new/{sid}", (string sid, HttpContext c) => WithUser(store, c, u => NewHead(store, u, sid)));
            app.MapGet("/survey_answer/close/{sid}/{hid}", (string sid, string hid, HttpContext c) => WithUser(store, c, u => SetStatus(store, u, hid, 0)));
            app.MapGet("/survey_answer/archive/{sid}/{hid}", (string sid, string hid, HttpContext c) => WithUser(store, c, u => SetStatus(store, u, hid, -1)));
            app.MapGet("/survey_answer/myanswer/{mod}/{hid?}", (string mod, string hid, string leadContactEventId, HttpContext c) => WithUser(store, c, u =>
                Results.Json(store.SurveyAnswers.TryGetValue($"{u.Id}|{mod}|{hid}|{leadContactEventId}", out var a) ? a : new JsonArray())));
            app.MapPost("/survey_answer/save/{mod}/{hid?}", (string mod, string hid, string leadContactEventId, JsonObject body, HttpContext c) => WithUser(store, c, u =>
            {
                SurveyHead head = null;
                if (!string.IsNullOrEmpty(hid) && (!store.SurveyHeads.TryGetValue(hid, out head) || head.UserId != u.Id)) return Results.NotFound(new { errors = new[] { "survey not found" } });
                if (head != null && head.Status <= 0) return Results.Json(new { errors = new[] { "survey closed" } }, statusCode: 409);
                if (body?["RawData"] is not JsonArray raw) return Results.BadRequest(new { errors = new[] { "RawData is needed" } });
                var stored = store.SurveyAnswers.GetOrAdd($"{u.Id}|{mod}|{hid}|{leadContactEventId}", _ => new JsonArray());
                lock (stored)
                    foreach (var a in raw.Where(a => a?["QuestionId"] != null))
                    {
                        var same = stored.FirstOrDefault(x => (string)x["QuestionId"] == (string)a["QuestionId"]);
                        if (same != null) stored.Remove(same);
                        var copy = a.DeepClone();
                        // The app sends the live Answer; it is kept as RawAnswer, the JSON the app reads back.
                        if (copy["RawAnswer"] == null && copy["Answer"] != null) copy["RawAnswer"] = copy["Answer"].ToJsonString();
                        stored.Add(copy);
                    }
                if (head != null) { head.LastUserUpdateDt = DateTime.UtcNow; head.LastUserUpdateTs = head.LastUpdateTs = Store.Ts(head.LastUserUpdateDt); }
                return Results.Json(new { errors = new string[0], payload = stored.Count });
            }));
            app.MapGet("/export/survey/{pageId}/pdf/{hid}", (string pageId, string hid, HttpContext c) => WithUser(store, c, u =>
            {
                if (!store.SurveyHeads.TryGetValue(hid, out var head) || head.UserId != u.Id) return Results.NotFound();
                var page = (store.Pages["default"] as JsonObject)?[pageId];
                if ((string)page?["Payload"]?["templatePdf"] == null) return Results.NotFound();
                var lines = new List<string> { (string)page["Title"], $"{u.Name} {u.Surname} - #{head.Progressive} - {head.LastUserUpdateDt:yyyy-MM-dd HH:mm} UTC", "" };
                foreach (var g in Decode(page, store.SurveyAnswers.TryGetValue($"{u.Id}|{head.SurveyId}|{hid}|", out var a) ? a : new JsonArray()))
                    lines.AddRange(new[] { g.Key }.Concat(g.Value.Select(q => $"   {q.Question}: {q.Answer}")));
                return Results.File(Pdf(lines), "application/pdf", $"survey_{head.Progressive}.pdf");
            }));

            // Work log: a shared log of its staff; an item is changed only by its author.
            app.MapGet("/worklog/{id}/items", (string id, HttpContext c) => WithUser(store, c, u =>
                Results.Json(store.WorkLog.Values.Where(i => i.WorkLogId == id).OrderByDescending(i => i.CreationTs))));
            app.MapPost("/worklog/{id}/items", (string id, WorkLogItem item, HttpContext c) => WithUser(store, c, u =>
            {
                if (item?.Payload == null) return Results.BadRequest(new { errors = new[] { "Payload is needed" } });
                var stored = new WorkLogItem { Id = Guid.NewGuid().ToString("N"), WorkLogId = id, AuthorId = u.Id, AuthorDisplayName = $"{u.Name} {u.Surname}".Trim(),
                    CreationTs = Store.Ts(DateTime.UtcNow), Payload = item.Payload };
                store.WorkLog[stored.Id] = stored;
                return Results.Json(stored);
            }));
            app.MapPut("/worklog/{id}/items", (string id, WorkLogItem item, HttpContext c) => WithUser(store, c, u =>
            {
                if (item?.Id == null || !store.WorkLog.TryGetValue(item.Id, out var old) || old.WorkLogId != id) return Results.NotFound();
                if (old.AuthorId != u.Id) return Results.StatusCode(403);
                if (item.Payload == null) return Results.BadRequest(new { errors = new[] { "Payload is needed" } });
                old.Payload = item.Payload;
                return Results.Json(old);
            }));

            // QR codes of data/qrcodes.json: a check-in code is accepted once a day per user; "action" is a route.
            app.MapPost("/qrcode/read", (QrRead r, HttpContext c) => WithUser(store, c, u =>
            {
                if (store.QrCodes[r?.QrCodeData ?? ""] is not JsonObject code) return Results.Json(new { success = false, errors = new[] { "QR code not valid" } });
                if ((bool?)code["CheckIn"] == true)
                {
                    var key = (u.Id, r.QrCodeData);
                    if (store.CheckIns.TryGetValue(key, out var when) && when.Date == DateTime.UtcNow.Date)
                        return Results.Json(new { success = false, errors = new[] { "Already checked in today at " + code["Place"] } });
                    store.CheckIns[key] = DateTime.UtcNow;
                }
                // No "action" key for a plain check-in: the app then shows its confirmation.
                var payload = new JsonObject();
                if (code["Action"] != null) payload["action"] = (string)code["Action"];
                return Results.Json(new { success = true, payload, errors = new string[0] });
            }));
            app.MapGet("/qrcode/checkins/{code}", (string code, HttpContext c) => !Jobs.IsAdmin(store, c) ? Results.StatusCode(403)
                : Results.Json(store.CheckIns.Where(k => k.Key.Code == code).Select(k => new { UserId = k.Key.User, Date = k.Value })));
        }

        static IResult WithUser(Store store, HttpContext c, Func<User, IResult> f) => ServerHost.Caller(store, c) is User u ? f(u) : Results.Unauthorized();

        static IEnumerable<SurveyHead> HeadsOf(Store store, User u, string sid) =>
            store.SurveyHeads.Values.Where(h => h.UserId == u.Id && h.SurveyId == sid.Split(',').Last());

        static IResult NewHead(Store store, User u, string sid)
        {
            sid = sid.Split(',').Last();
            var page = SurveyPage(store, sid);
            if (page == null) return Results.NotFound(new { errors = new[] { "survey not found" } });
            lock (store.SurveyHeads)
            {
                var count = HeadsOf(store, u, sid).Count(h => h.Status >= 0);
                if (int.TryParse((string)page["Payload"]["limit"]?.ToString(), out var limit) && limit > 0 && count >= limit)
                    return Results.Json(new { errors = new[] { "survey limit reached" } }, statusCode: 409);
                var now = DateTime.UtcNow;
                var h = new SurveyHead { Id = Guid.NewGuid().ToString("N"), SurveyId = sid, UserId = u.Id, Progressive = (HeadsOf(store, u, sid).Count() + 1).ToString(), Status = 1,
                    CreationDt = now, LastUserUpdateDt = now, CreationTs = Store.Ts(now), LastUserUpdateTs = Store.Ts(now), LastUpdateTs = Store.Ts(now) };
                store.SurveyHeads[h.Id] = h;
                return Results.Json(h);
            }
        }

        static IResult SetStatus(Store store, User u, string hid, int status)
        {
            if (!store.SurveyHeads.TryGetValue(hid, out var h) || h.UserId != u.Id) return Results.NotFound(new { errors = new[] { "survey not found" } });
            h.Status = status;
            h.LastUpdateTs = Store.Ts(DateTime.UtcNow);
            return Results.Json(h);
        }

        /// <summary>The page (default channel first) that defines the survey moduleId.</summary>
        static JsonNode SurveyPage(Store store, string moduleId)
        {
            lock (store.Pages)
                return store.Pages.OrderBy(ch => ch.Key != "default").SelectMany(ch => ch.Value.AsObject())
                    .Select(p => p.Value).FirstOrDefault(p => (string)p["Payload"]?["moduleId"] == moduleId && p["Payload"]["groups"] != null)?.DeepClone();
        }

        /// <summary>A person's latest answers to a survey, as text, by group title.</summary>
        static Dictionary<string, List<(string Question, string Answer)>> AnswersOf(Store store, string personId, string sid)
        {
            var page = SurveyPage(store, sid);
            var latest = store.SurveyAnswers.Where(kv => kv.Key.StartsWith($"{personId}|{sid}|"))
                .OrderByDescending(kv => store.SurveyHeads.TryGetValue(kv.Key.Split('|')[2], out var h) ? h.LastUserUpdateTs : 0).Select(kv => kv.Value).FirstOrDefault();
            return page == null || latest == null ? new Dictionary<string, List<(string, string)>>() : Decode(page, latest);
        }

        /// <summary>Answer texts: "aperta"/"peso" as given, option titles for "singola"/"multipla", Yes/No for "sino".</summary>
        static Dictionary<string, List<(string Question, string Answer)>> Decode(JsonNode page, JsonArray answers)
        {
            var result = new Dictionary<string, List<(string, string)>>();
            foreach (var g in page["Payload"]["groups"].AsArray())
                foreach (var q in g["Questions"].AsArray())
                {
                    JsonNode a;
                    lock (answers) a = answers.FirstOrDefault(x => (string)x["QuestionId"] == (string)q["CorrelationId"]);
                    var raw = (string)a?["RawAnswer"];
                    if (string.IsNullOrEmpty(raw)) continue;
                    var value = JsonNode.Parse(raw);
                    string Option(JsonNode id) => (string)q["Answers"]?.AsArray().FirstOrDefault(o => (string)o["Id"] == (string)id)?["Title"] ?? (string)id;
                    var text = value is JsonArray arr ? string.Join("; ", arr.Select(Option))
                        : value?.GetValueKind() is JsonValueKind.True or JsonValueKind.False ? ((bool)value ? "Yes" : "No")
                        : (string)q["TypeQuestion"] == "singola" ? Option(value) : value?.ToString();
                    var title = (string)g["Title"] ?? "";
                    if (!result.ContainsKey(title)) result[title] = new List<(string, string)>();
                    result[title].Add(((string)q["Title"], text));
                }
            return result;
        }

        /// <summary>A one-page PDF (Helvetica, WinAnsi) of the lines; lines past the page end are left out.</summary>
        static byte[] Pdf(IEnumerable<string> lines)
        {
            var text = new StringBuilder("BT /F1 11 Tf 50 800 Td 15 TL\n");
            foreach (var l in lines.Take(50))
                text.Append('(').Append(new string((l ?? "").Select(ch => ch > 255 ? '?' : ch).ToArray()).Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)")).Append(") '\n");
            text.Append("ET");
            var latin1 = Encoding.Latin1;
            var objects = new[] { "<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
                $"<< /Length {latin1.GetByteCount(text.ToString())} >>\nstream\n{text}\nendstream",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>" };
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Length; i++)
            {
                offsets.Add(latin1.GetByteCount(pdf.ToString()));
                pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
            }
            var xref = latin1.GetByteCount(pdf.ToString());
            pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
            foreach (var o in offsets) pdf.Append($"{o:D10} 00000 n \n");
            pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            return latin1.GetBytes(pdf.ToString());
        }
    }
}
