/*
 * Four action kinds: Tel, Mail, Web and Map.
 */
namespace EventsApp.Core
{
    public enum TypeAction
    {
        Tel,
        Mail,
        Web,
        Map
    }
}
