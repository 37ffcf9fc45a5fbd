// Stand-in for Rg.Plugins.Popup (Animations.FadeAnimation, Interfaces.Animations.IPopupAnimation):
// the popup's animation, kept on the page; the text screen has nothing to animate.
using Rg.Plugins.Popup.Interfaces.Animations;

namespace Rg.Plugins.Popup.Interfaces.Animations
{
    public interface IPopupAnimation
    {
    }
}

namespace Rg.Plugins.Popup.Animations
{
    public class FadeAnimation : IPopupAnimation
    {
    }
}
