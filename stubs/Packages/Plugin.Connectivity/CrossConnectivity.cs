// Stand-in for Plugin.Connectivity (package Xam.Plugin.Connectivity): connected while the app's
// server (EVENTSAPP_SERVER_URL, the network the app has here) takes a TCP connection, or without
// that setting while a network interface other than loopback is up, and EVENTSAPP_OFFLINE is not
// "1"/"true" (a setting to try the app offline); the state is checked every 2 seconds and a change
// raises ConnectivityChanged.
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using Plugin.Connectivity.Abstractions;

namespace Plugin.Connectivity
{
    public static class CrossConnectivity
    {
        public static ConnectivityImplementation Current { get; } = new ConnectivityImplementation();
    }

    public class ConnectivityImplementation
    {
        readonly Timer timer;
        bool lastState;

        internal ConnectivityImplementation()
        {
            lastState = IsConnected;
            timer = new Timer(_ => Check(), null, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(2));
        }

        public event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged;

        public bool IsConnected
        {
            get
            {
                var offline = Environment.GetEnvironmentVariable("EVENTSAPP_OFFLINE");
                if (offline == "1" || string.Equals(offline, "true", StringComparison.OrdinalIgnoreCase))
                    return false;
                if (Uri.TryCreate(Environment.GetEnvironmentVariable("EVENTSAPP_SERVER_URL"), UriKind.Absolute, out var server))
                    return Answers(server);
                return NetworkInterface.GetAllNetworkInterfaces().Any(n =>
                    n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback);
            }
        }

        static bool Answers(Uri server)
        {
            using (var client = new TcpClient())
            {
                try
                {
                    return client.ConnectAsync(server.Host, server.Port).Wait(TimeSpan.FromSeconds(1));
                }
                catch (AggregateException)
                {
                    return false;
                }
            }
        }

        void Check()
        {
            var now = IsConnected;
            if (now == lastState)
                return;
            lastState = now;
            ConnectivityChanged?.Invoke(this, new ConnectivityChangedEventArgs { IsConnected = now });
        }
    }
}

namespace Plugin.Connectivity.Abstractions
{
    public class ConnectivityChangedEventArgs : EventArgs
    {
        public bool IsConnected { get; set; }
    }
}
