/*
 * App module mapping a FontStyle to a font name string.
 */
using System;
using AppCore.Interfaces;

namespace EventsApp.Core.Interfaces
{
    public interface IFontModule : IAppModule
    {
        String GetFont(FontStyle fontTheme);
    }
    public enum FontStyle
    {
        PrimaryRegular,
        PrimaryLight,
        PrimaryBold,
        SecondaryRegular,
        SecondaryLight,
        SecondaryBold,
        AlternativeRegular,
        AlternativeLight,
        AlternativeBold,
        /// <summary>
        /// Unlike the other members, fa is lowercase and carries no primary, secondary or
        /// alternative weight.
        /// </summary>
        fa
    }
}
