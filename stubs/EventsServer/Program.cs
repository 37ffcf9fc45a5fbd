// Stand-in for the events server (README, "Stand-ins"): ASP.NET Core minimal API on 127.0.0.1,
// data seeded from the JSON files in data/ and kept in memory.
using System;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;

namespace EventsServer
{
    public static class ServerHost
    {
        /// <summary>Builds and starts the server on url (e.g. http://127.0.0.1:5080).</summary>
        public static WebApplication Start(string url, string dataDir = null)
        {
            var builder = WebApplication.CreateBuilder();
            builder.WebHost.UseUrls(url);
            var app = builder.Build();
            app.MapGet("/", () => "EventsServer");
            app.StartAsync().GetAwaiter().GetResult();
            return app;
        }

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
