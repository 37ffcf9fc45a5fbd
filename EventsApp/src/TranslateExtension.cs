using System;
using System.Collections.Generic;
using System.Reflection;
using System.Globalization;
using System.Resources;
using EventsApp.Core;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Threading.Tasks;
using AppCore.Interfaces;

/*
 * To use this class just add the following declaration:
 * xmlns:tr="clr-namespace:[App.Namespace];assembly:[App.Assembly]"
 * For example:
 * xmlns:tr="clr-namespace:MyApp;assembly:MyApp"
 * Add this code to XAML:
 * Text="{tr:Translate Hello}"
 * The Text value must have a corresponding value in your Resources.resx file
 */

namespace EventsApp
{
    /// <summary>
    /// Translate xaml markup extension
    /// </summary>
    [ContentProperty ("Text")]
    public class TranslateExtension : IMarkupExtension, IAppCatalog, IAppModule
    {
        private const string ResourceId = "EventsApp.Strings";
        /// <summary>
        /// Key that will be used to retrieve the rigth text from the resx
        /// </summary>
        public string Text { get; set; }

        /// <summary>
        /// Default constructor
        /// </summary>
        public TranslateExtension()
        {
        }

        private DownloadLanguagesModule DLM { get; set; }

        public IAppCoreContext Context { get; set; }

        /// <summary>
        /// Used to get the string translated. This Method can be used directly from C# for example as MarkupExtensions.
        /// </summary>
        /// <returns>Translated string (if finds it in the language files or in the Resource file, if not returns the key itself)</returns>
        /// <param name="value">String to be translated</param>
        public string GetValue (string value)
        {
            // Overwrites Text, so one instance used from C# keeps the last requested key.
            Text = value;
            return ReadResource ();
        }

        private static string language;

        public static string Language
        {
            get
            {
                return language;
            }
            set
            {
                language = value;
                try
                {
                    // An unknown culture name makes the constructor throw; the resx culture then
                    // falls back to Italian while Language keeps the requested name, which is
                    // still used to read the language file.
                    cui = new CultureInfo(language);
                }
                catch (Exception)
                {
                    cui = new CultureInfo("it");
                }
            }
        }

        private static Dictionary<string, string> aliases = new Dictionary<string, string>()
        {
            { "survey limit reached", "SurveyAlreadyCompiled" }
        };

        private static Dictionary<string, string> translations = new Dictionary<string, string>();

        private static Dictionary<string, string> it_Translations = new Dictionary<string, string>();

        private static CultureInfo cui = CultureInfo.CurrentCulture;

        private string ReadResource()
        {
            string translatedString = string.Empty;

            string translationId = Text;
            string keyLabel = "";
            // Aliases map raw server messages to resource keys, e.g. "survey limit reached" is
            // looked up as "SurveyAlreadyCompiled".
            if (!string.IsNullOrEmpty(Text) && aliases.ContainsKey(Text))
            {
                translationId = aliases[Text];
            }

            if (Globals.DeveloperMode)
            {
                // In developer mode every result is prefixed with the key, e.g. "[[#Hello]]Ciao",
                // so screens show which key produced a text.
                keyLabel = "[[#" + translationId + "]]";
            }


            // Lookup order: downloaded language file, then the Italian file when the entry exists
            // but is empty, then the resx. A key absent from the downloaded file skips the Italian
            // step and goes straight to the resx.
            if (translations?.TryGetValue(translationId, out translatedString) ?? false)
            {
                if (string.IsNullOrEmpty(translatedString))
                {
                    // Blocks the calling thread until the Italian file is read, and replaces the
                    // shared Italian dictionary on every empty entry. DLM is only assigned by
                    // DownloadLanguage; without it the Italian dictionary already loaded is used.
                    if (DLM != null)
                    {
                        it_Translations = Task.Run(async () =>
                        {
                            return await DLM.ReadLanguage("it");
                        }).Result;
                    }

                    // If the Italian file lacks the key too, translatedString ends up null and the
                    // result is only the developer label.
                    it_Translations.TryGetValue(translationId, out translatedString);
                }
                return keyLabel + translatedString;
            }

            // case where nothing is found in the language files... then use the traslation from resx.
            return keyLabel + ReadFromResx(translationId);
        }

        /// <summary>
        /// Used to read the string from the .resx file
        /// </summary>
        /// <returns>Translated string (if finds it in the Resource file if not returns the Text value)</returns>
        /// <param name="key">Key that corresponds to the ResourceId in the .resx file</param>
        private string ReadFromResx(string key)
        {
            ResourceManager resmgr = new ResourceManager(ResourceId, typeof(TranslateExtension).GetTypeInfo().Assembly);
            CultureInfo ci = null;
            var langOverrideRequest = Context?.GetItem("override-lang") as string;
            if (langOverrideRequest != null)
            {
                // A context override wins over the static culture for this lookup only; an invalid
                // name here throws.
                ci = new CultureInfo(langOverrideRequest);
            }
            string ret = resmgr.GetString(key, ci ?? cui); // using CurrentCulture... and overriding the culture info if other code has overridden the culture...
            if (ret == null)
            {
                // A key missing from the resx returns Text, the key as passed in, not the alias it
                // was mapped to.
                ret = Text;
            }
            return ret;
        }

        /// <summary>
        /// Method used to pick up the value based on the properties of the instnace (like Text and Key)
        /// </summary>
        /// <param name="serviceProvider">Service provider passed by the framework</param>
        /// <returns>The translated string.</returns>
        public object ProvideValue(IServiceProvider serviceProvider)
        {
            // A markup use with no key yields an empty string instead of a lookup on null.
            if (Text == null)
            {
                return "";
            }

            return ReadResource();
        }

        public async Task SetLanguage(string language = null)
        {
            // if language is null, then we pick it up from globals...
            if (language == null)
            {
                Language = Globals.AppLanguage;
            }
            else
            {
                Language = language;
            }

            // load the associations now...
            await Task.Run(async () => await DownloadLanguage());

            // update labels
            CameraPermissionDeniedText = GetValue("CameraPermissionDenied");
            // Refreshed after the download so these static texts follow the new language.
            GalleryPermissionDeniedText = GetValue("GalleryPermissionDenied");
        }

        public async Task DownloadLanguage()
        {
            if (DLM == null)
            {
                // Resolved once and reused; requires Context to be set before the first call.
                DLM = Context.ResolveModule(typeof(DownloadLanguagesModule)) as DownloadLanguagesModule;
            }
            await DLM.DownloadLanguageIfNeeded();
            var newTranslations = await DLM.ReadLanguage(Language);
            // Assigned only after the read completes, so lookups running meanwhile keep the
            // previous dictionary.
            translations = newTranslations; // only overwrite the property AFTER we end up finding the values...
        }

        public string GetLanguage()
        {
            return Language;
        }

        // read labels with specific translations
        public static string CameraPermissionDeniedText = "";
        public static string GalleryPermissionDeniedText = "";
    }
}
