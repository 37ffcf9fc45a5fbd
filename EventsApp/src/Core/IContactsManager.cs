/*
 * Contract that saves a BusinessCard together with an image path, returning nothing.
 */
using EventsWS;

namespace EventsApp.Core
{
    public interface IContactsManager
    {
        void SaveContact(BusinessCard card, string imagePath);
    }
}
