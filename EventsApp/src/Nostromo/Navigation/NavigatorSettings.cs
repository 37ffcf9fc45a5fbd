/*
 * Settings of a navigation move: whether it is modal and whether it is animated.
 */
namespace Nostromo.Navigation
{
    public class NavigatorSettings
    {
        public bool IsModal { get; set; }

        public bool UsePlatformAnimation { get; set; }
    }
}
