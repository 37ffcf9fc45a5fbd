/*
 * Shared UI option enums. CornerFlags values are bits to be combined, so TopLeft|BottomRight
 * equals 9. ImageRecognizer.All equals Front|Back numerically, although that enum is not marked
 * Flags.
 */
using System;

namespace EventsApp
{
    [Flags]
    public enum CornerFlags
    {
        None = 0,
        TopLeft = 1,
        TopRight = 2,
        BottomLeft = 4,
        BottomRight = 8
    }

    public enum ImageRecognizer
    {
        None = 0,
        Front = 1,
        Back = 2,
        All = 3
    }

    public enum PaddingTypeEnum
    {
        None = 0,
        LeftPadding = 1,
        HorizontalPadding = 2
    }

    public enum ReturnKeyTypes
    {
        Default = 0,
        Go = 1,
        Google = 2,
        Join = 3,
        Next = 4,
        Route = 5,
        Search = 6,
        Send = 7,
        Yahoo = 8,
        Done = 9,
        EmergencyCall = 10,
        Continue = 11
    }

    public enum SocialType
    {
        Facebook = 0,
        Twitter = 1,
        Linkedin = 2
    }
}
