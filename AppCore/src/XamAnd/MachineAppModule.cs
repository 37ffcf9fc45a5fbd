using AppCore.Interfaces;
using Plugin.Connectivity;
using System.Threading.Tasks;

namespace AppCore.XamAnd.Implementations
{
    /// <summary>
    /// Connected while the device has a connection, as the connectivity plugin tells it (the
    /// device's one connectivity); otherwise None.
    /// </summary>
    public class MachineAppModule : ILocalMachineAppModule
    {
        public IAppCoreContext Context { get; set; }

        public Task<ConnectivityStatus> CheckConnectivity()
        {
            return Task.FromResult(CrossConnectivity.Current.IsConnected ? ConnectivityStatus.Connected : ConnectivityStatus.None);
        }
    }
}
