// Stand-in for Droid/ContactsManager.cs (the phone's insert-contact screen, filled in from a
// business card): the contact is a .vcf file in the app's data folder, shown on the text screen.
// As on Android, imagePath is not used.
using System.IO;
using System.Linq;
using EventsApp.Core;
using EventsWS;
using Xamarin.Essentials;
using Xamarin.Forms.Platform.Text;

[assembly: Xamarin.Forms.Dependency(typeof(EventsApp.Devices.ContactsManager))]
namespace EventsApp.Devices
{
    [Nostromo.Dependency]
    public class ContactsManager : IContactsManager
    {
        public void SaveContact(BusinessCard card, string imagePath)
        {
            var lines = new[]
            {
                "BEGIN:VCARD", "VERSION:3.0",
                $"N:{Text(card.Surname)};{Text(card.Name)};;;",
                $"FN:{Text(card.Name + " " + card.Surname)}",
                $"ORG:{Text(card.Company)}",
                $"ADR:;;{Text(card.Address + " " + card.Country)};;;;",
                $"TEL;TYPE=CELL:{Text(card.Mobile)}",
                $"TEL;TYPE=WORK:{Text(card.Phone)}",
                $"EMAIL:{Text(card.Email)}",
                "END:VCARD"
            };
            var folder = Directory.CreateDirectory(Path.Combine(FileSystem.AppDataDirectory, "contacts")).FullName;
            var name = string.Concat($"{card.Name} {card.Surname}".Trim().Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
            var path = Path.Combine(folder, (name.Length > 0 ? name : "contact") + ".vcf");
            File.WriteAllText(path, string.Join("\r\n", lines) + "\r\n");
            Screen.Notice($"Contact saved: {card.Name} {card.Surname} ({path})");
        }

        /// <summary>vCard text: backslash, semicolon, comma and line breaks escaped.</summary>
        static string Text(string value) => (value ?? "").Replace("\\", "\\\\").Replace(";", "\\;").Replace(",", "\\,").Replace("\r\n", "\\n").Replace("\n", "\\n");
    }
}
