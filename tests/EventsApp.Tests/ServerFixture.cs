/*
 * Runs the events server in-process on a loopback URL with a free port. xUnit builds one instance
 * for the "server" collection, shares it across that collection's test classes and disposes it
 * afterwards.
 */
using System;
using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace EventsApp.Tests
{
    /// <summary>The stand-in events server, started in-process on a free loopback port.</summary>
    public sealed class ServerFixture : IDisposable
    {
        readonly WebApplication app;
        public string Url { get; }

        public ServerFixture()
        {
            Url = $"http://127.0.0.1:{FreePort()}";
            app = EventsServer.ServerHost.Start(Url);
        }

        /// <summary>A loopback port no one listens on now.</summary>
        public static int FreePort()
        {
            // Port 0 lets the OS choose an unused port. Stop releases it, so the port is only
            // known to be free at that moment.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// IDisposable.Dispose is synchronous, so it blocks until the async disposal finishes.
        /// </summary>
        public void Dispose() => app.DisposeAsync().AsTask().GetAwaiter().GetResult();
    }

    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<ServerFixture> { }
}
