/*
 * Contract with two calls, one allowing landscape orientation and one forcing portrait.
 */
namespace EventsApp.Core
{
    public interface IOrientationHandler
    {
        void AllowLandscape();
        void ForcePortrait();
    }
}
