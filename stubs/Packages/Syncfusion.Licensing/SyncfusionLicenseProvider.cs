// Stand-in for Syncfusion.Licensing (package Syncfusion.Licensing): records the licence key it is
// given; no key is made or checked here.
namespace Syncfusion.Licensing
{
    public static class SyncfusionLicenseProvider
    {
        /// <summary>The key last registered (empty or null when the app has none).</summary>
        public static string RegisteredLicense { get; private set; }

        public static void RegisterLicense(string licenseKey)
        {
            RegisteredLicense = licenseKey;
        }
    }
}
