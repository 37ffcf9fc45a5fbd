// Stand-in for the notification hub that Droid/NotificationService.cs registers with, and for
// Firebase's delivery to the device (README, "Stand-ins"): a device registers its token with its
// tags (PUT /push/devices/{token} with a JSON array of tags; DELETE removes it); an admin
// notification is queued, with the data the Android receiver reads, for each registered device
// whose tags match its user, channel and groups; a device takes its queue with
// GET /push/devices/{token}/messages.
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace EventsServer
{
    public partial class Store
    {
        /// <summary>The hub's registrations: device token → tags.</summary>
        public readonly ConcurrentDictionary<string, string[]> PushDevices = new ConcurrentDictionary<string, string[]>();
        /// <summary>Pushes not yet taken, by device token.</summary>
        public readonly ConcurrentDictionary<string, ConcurrentQueue<Dictionary<string, string>>> Pushes = new ConcurrentDictionary<string, ConcurrentQueue<Dictionary<string, string>>>();
    }

    public static class Push
    {
        public static void Map(WebApplication app, Store store)
        {
            app.MapPut("/push/devices/{token}", (string token, [FromBody] string[] tags) =>
            {
                store.PushDevices[token] = tags ?? new string[0];
                return Results.Ok();
            });
            app.MapDelete("/push/devices/{token}", (string token) =>
            {
                store.PushDevices.TryRemove(token, out _);
                return Results.Ok();
            });
            app.MapGet("/push/devices/{token}/messages", (string token) =>
            {
                var taken = new List<Dictionary<string, string>>();
                if (store.Pushes.TryGetValue(token, out var queue))
                    while (queue.TryDequeue(out var data)) taken.Add(data);
                return Results.Json(taken);
            });
        }

        /// <summary>Queues the notification for each registered device whose tags hold its user and channel and one of its groups (those it names).</summary>
        public static void Send(Store store, Notification n)
        {
            var user = n.UserId == null ? "" : "user_" + n.UserId;
            var channel = n.Channel == null ? "" : "channel_" + n.Channel;
            var data = new Dictionary<string, string> { ["message"] = n.Title, ["title"] = n.ShortTitle ?? "", ["userId"] = user, ["userChannel"] = channel,
                ["group"] = n.Groups?.Any() == true ? JsonSerializer.Serialize(n.Groups) : "" };
            if (n.RouteTo != null) data["routeTo"] = n.RouteTo;
            foreach (var device in store.PushDevices)
                if ((user == "" || device.Value.Contains(user)) && (channel == "" || device.Value.Contains(channel)) && n.ForGroups(device.Value))
                    store.Pushes.GetOrAdd(device.Key, _ => new ConcurrentQueue<Dictionary<string, string>>()).Enqueue(data);
        }
    }
}
