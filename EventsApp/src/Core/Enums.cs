/*
 * Holds button color styles and chat delivery states, numbered the same as MessageStatus, with
 * failures negative.
 */
namespace EventsApp.Core
{
    public enum ButtonStyle
    {
        PrimaryColor = 0,
        PrimaryInvertedColor = 1,
        SecondaryColor = 2,
        SecondaryInvertedColor = 3
    }

    public enum ChatState
    {
        Failed = -2,
        Sending = -1,
        Sent = 0,
        Received = 1,
        Read = 2
    }
}
