/*
 * Base contract for modules: a settable context through which they resolve other modules.
 */
namespace AppCore.Interfaces
{
    public interface IAppModule
    {
        IAppCoreContext Context { get; set; }
    }
}
