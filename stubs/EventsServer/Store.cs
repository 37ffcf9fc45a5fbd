// Stand-in for the events server (README, "Stand-ins"): the in-memory data, seeded from the JSON
// files in data/ (users, settings, pages, config, privacy) and the files under data/contents/.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace EventsServer
{
    public class User
    {
        public string Id { get; set; }
        public string UserName { get; set; }
        /// <summary>MD5 hex of the password, as the app sends it.</summary>
        public string Password { get; set; }
        /// <summary>A second accepted hash (device guests: the SHA hex the app hashed may be upper case).</summary>
        public string AltPassword { get; set; }
        public string Email { get; set; }
        public string Name { get; set; }
        public string Surname { get; set; }
        public string[] Claims { get; set; } = new string[0];
        public bool Guest { get; set; }
    }

    public class Content
    {
        public byte[] Data;
        public DateTime LastModified;
    }

    public partial class Store
    {
        static readonly JsonSerializerOptions json = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

        public readonly ConcurrentDictionary<string, User> Users = new ConcurrentDictionary<string, User>();
        /// <summary>Our tokens (opaque and JWT) mapped to the user id, with their expiry.</summary>
        public readonly ConcurrentDictionary<string, (string UserId, DateTime Expires)> Tokens = new ConcurrentDictionary<string, (string, DateTime)>();
        /// <summary>Sign-in codes, refresh tokens and Mindsphere tokens: value to (user id, kind, expiry).</summary>
        public readonly ConcurrentDictionary<string, (string UserId, string Kind, DateTime Expires)> Grants = new ConcurrentDictionary<string, (string, string, DateTime)>();
        public readonly ConcurrentDictionary<string, Content> Contents = new ConcurrentDictionary<string, Content>();
        public readonly Dictionary<string, string> Settings;
        public readonly JsonObject Pages, Config, Privacy;

        /// <summary>Mail the real server would send: (to, text).</summary>
        public readonly ConcurrentQueue<(string To, string Text)> Outbox = new ConcurrentQueue<(string, string)>();

        public void Mail(string to, string text)
        {
            Outbox.Enqueue((to, text));
            Console.WriteLine($"[mail to {to}] {text}");
        }

        /// <summary>The server's default address, which the seed's links name; they follow the address it is started on.</summary>
        const string SeedUrl = "http://127.0.0.1:5080";

        public Store(string dataDir, string url = SeedUrl)
        {
            foreach (var u in Read<User[]>(dataDir, "users.json"))
                Users[u.Id] = u;
            Settings = Read<Dictionary<string, string>>(dataDir, "settings.json");
            foreach (var k in Settings.Keys.ToList())
                Settings[k] = Environment.GetEnvironmentVariable(k) ?? Settings[k];
            Pages = Read<JsonObject>(dataDir, "pages.json", url);
            Config = Read<JsonObject>(dataDir, "config.json", url);
            Privacy = Read<JsonObject>(dataDir, "privacy.json");
            Gazetteer = new Dictionary<string, double[]>(Read<Dictionary<string, double[]>>(dataDir, "gazetteer.json"), StringComparer.OrdinalIgnoreCase);
            var root = Path.Combine(dataDir, "contents");
            if (Directory.Exists(root))
                foreach (var f in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
                    Contents["/" + Path.GetRelativePath(root, f).Replace('\\', '/')] = new Content { Data = File.ReadAllBytes(f), LastModified = Second(File.GetLastWriteTimeUtc(f)) };
            SeedJobs(dataDir);
            SeedForms(dataDir);
            SeedLead(dataDir);
        }

        internal static T Read<T>(string dir, string name, string url = SeedUrl) => JsonSerializer.Deserialize<T>(File.ReadAllText(Path.Combine(dir, name)).Replace(SeedUrl, url.TrimEnd('/')), json);

        public static DateTime Second(DateTime d) => new DateTime(d.Ticks - d.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Utc);

        public static string Hex(byte[] hash) => Convert.ToHexString(hash).ToLowerInvariant();
        public static string Md5(string s) => Hex(MD5.HashData(Encoding.UTF8.GetBytes(s)));
        public static string Sha256(string s) => Hex(SHA256.HashData(Encoding.UTF8.GetBytes(s)));

        /// <summary>The app sends MD5(password) (plain when UseMd5Password is off); hex case is not fixed.</summary>
        public static bool PasswordMatches(User u, string sent)
        {
            if (string.IsNullOrEmpty(sent)) return false;
            return new[] { u.Password, u.AltPassword }.Any(p => !string.IsNullOrEmpty(p)
                && (string.Equals(p, sent, StringComparison.OrdinalIgnoreCase) || string.Equals(p, Md5(sent), StringComparison.OrdinalIgnoreCase)));
        }

        public User FindUser(string userName) =>
            Users.Values.FirstOrDefault(u => string.Equals(u.UserName, userName?.Trim(), StringComparison.OrdinalIgnoreCase));

        public string NewToken(string userId, TimeSpan life)
        {
            var token = Hex(RandomNumberGenerator.GetBytes(24));
            Tokens[token] = (userId, DateTime.UtcNow + life);
            return token;
        }

        public string NewGrant(string userId, string kind, TimeSpan life)
        {
            var g = Hex(RandomNumberGenerator.GetBytes(24));
            Grants[g] = (userId, kind, DateTime.UtcNow + life);
            return g;
        }

        /// <summary>The user of a live grant of that kind; a single-use grant is removed.</summary>
        public User TakeGrant(string value, string kind, bool singleUse)
        {
            if (string.IsNullOrEmpty(value) || !Grants.TryGetValue(value, out var g) || g.Kind != kind) return null;
            if (singleUse || g.Expires < DateTime.UtcNow) Grants.TryRemove(value, out _);
            return g.Expires < DateTime.UtcNow ? null : Users.TryGetValue(g.UserId, out var u) ? u : null;
        }

        public User UserOfToken(string token)
        {
            if (string.IsNullOrEmpty(token) || !Tokens.TryGetValue(token, out var t)) return null;
            if (t.Expires < DateTime.UtcNow)
            {
                Tokens.TryRemove(token, out _);
                return null;
            }
            return Users.TryGetValue(t.UserId, out var u) ? u : null;
        }
    }
}
