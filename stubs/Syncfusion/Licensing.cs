// Stand-in for Syncfusion.Licensing. There is no key here, so every licence is refused.
namespace Syncfusion.Licensing
{
    public enum Platform
    {
        WindowsForms,
    }

    public static class SyncfusionLicenseProvider
    {
        private static string _strKey;

        public static void RegisterLicense(string strKey)
        {
            _strKey = strKey;
        }

        /// <summary>Always refuses: the stand-in knows no valid key.</summary>
        public static bool ValidateLicense(Platform platform, out string strMessage)
        {
            strMessage = _strKey == null ? "No licence key registered." : "The registered licence key is not valid.";
            return false;
        }
    }
}
