/*
 * Contract for a hub instance initialised with the SignalrHubModule passed in as caller.
 */
namespace Hubs
{
    public interface ISignalRHubInstance
    {
        void Init(SignalrHubModule caller);
    }
}
