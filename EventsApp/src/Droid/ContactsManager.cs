/*
 * Passes a business card to the system contacts app as an insert-contact intent, with the card's
 * name, postal address, company, email and two phone numbers filled in. The user then completes or
 * discards the save inside that app.
 */
using System;
using Xamarin.Forms;
using EventsApp.Core;
using EventsWS;
using Android.Content;
using Plugin.CurrentActivity;

[assembly: Dependency(typeof(EventsApp.Droid.ContactsManager))]
namespace EventsApp.Droid
{
  [Nostromo.Dependency]
  public class ContactsManager : IContactsManager
  {
    public void SaveContact(BusinessCard card, string imagePath)
    {
      Intent intent = new Intent(Android.Provider.ContactsContract.Intents.Insert.Action);
      intent.SetType(Android.Provider.ContactsContract.Contacts.ContentType);

      intent.PutExtra(Android.Provider.ContactsContract.Intents.Insert.Name, card.Name + " \n\n " + card.Surname);
      intent.PutExtra(Android.Provider.ContactsContract.Intents.Insert.Postal, card.Address + " " + card.Country);
      intent.PutExtra(Android.Provider.ContactsContract.Intents.Insert.Company, card.Company);
      // The mobile number goes in the primary phone slot and the landline in the secondary one.
      intent.PutExtra(Android.Provider.ContactsContract.Intents.Insert.Phone, card.Mobile);
      intent.PutExtra(Android.Provider.ContactsContract.Intents.Insert.SecondaryPhone, card.Phone);
      intent.PutExtra(Android.Provider.ContactsContract.Intents.Insert.Email, card.Email);

      CrossCurrentActivity.Current.Activity.StartActivity(intent);
    }
  }

}
