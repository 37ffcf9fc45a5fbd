/*
 * Launches an app by URI and reports success as a bool.
 */
using System.Threading.Tasks;

namespace EventsApp.Core
{
    public interface IAppHandler
    {
        Task<bool> LaunchApp(string uri);
    }
}
