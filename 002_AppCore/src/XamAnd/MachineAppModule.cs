using AppCore.Interfaces;
using System;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace AppCore.XamAnd.Implementations
{
    /// <summary>
    /// Connected when the host of the context's entry point accepts a TCP connection within the
    /// timeout; otherwise (or with no entry point) None.
    /// </summary>
    public class MachineAppModule : ILocalMachineAppModule
    {
        public static TimeSpan ConnectTimeout { get; set; } = TimeSpan.FromSeconds(3);

        public IAppCoreContext Context { get; set; }

        public async Task<ConnectivityStatus> CheckConnectivity()
        {
            if (!Uri.TryCreate(Context?.EntryPoint, UriKind.Absolute, out var uri))
                return ConnectivityStatus.None;
            using (var client = new TcpClient())
            {
                try
                {
                    var connect = client.ConnectAsync(uri.Host, uri.Port);
                    if (await Task.WhenAny(connect, Task.Delay(ConnectTimeout)) != connect)
                        return ConnectivityStatus.None;
                    await connect;
                    return ConnectivityStatus.Connected;
                }
                catch (SocketException)
                {
                    return ConnectivityStatus.None;
                }
            }
        }
    }
}
