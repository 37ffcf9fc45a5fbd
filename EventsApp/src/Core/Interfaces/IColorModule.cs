/*
 * App module that resolves a ColorTheme entry to a Xamarin.Forms Color or to a hex color string.
 */
using AppCore.Interfaces;
using Xamarin.Forms;

namespace EventsApp.Core.Interfaces
{
    public interface IColorModule : IAppModule
    {
        Color GetColor(ColorTheme colorTheme);

        string GetHexColorString(ColorTheme colorTheme);

    }
    public enum ColorTheme
    {
        /// <summary>
        /// DefaultValue is the first member, so default(ColorTheme) yields it.
        /// </summary>
        DefaultValue,
        PrimaryColor,
        SecondaryColor,
        AlternativeColor,
        BackgroundColor,
        AlternativeBackgroundColor,
        TextColor,
        AlternativeTextColor
    }
}
