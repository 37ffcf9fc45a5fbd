using System.Threading.Tasks;

namespace AppCore.Interfaces
{
    /// <summary>
    /// Callers name "no connection" in four ways; they are one value, the enum default.
    /// </summary>
    public enum ConnectivityStatus
    {
        None = 0,
        NotConnected = None,
        NoAvailable = None,
        Offline = None,
        Connected = 1
    }

    public interface ILocalMachineAppModule : IAppModule
    {
        Task<ConnectivityStatus> CheckConnectivity();
    }
}
