using System.Globalization;
using System.Resources;

namespace Velvitra.Evvitra.Properties
{
    /// <summary>
    /// The strings of Resources.resx: log message templates.
    /// </summary>
    internal static class Resources
    {
        private static ResourceManager _resourceManager;

        internal static ResourceManager ResourceManager =>
            _resourceManager ?? (_resourceManager = new ResourceManager("Velvitra.Evvitra.Properties.Resources", typeof(Resources).Assembly));

        internal static CultureInfo Culture { get; set; }

        /// <summary>Several references were found; {AZs} is the joined list.</summary>
        internal static string SucheAZMultiple => ResourceManager.GetString("SucheAZMultiple", Culture);

        /// <summary>Exactly one case was found; {Nr} is its number, {AZ} its reference.</summary>
        internal static string SucheAZOne => ResourceManager.GetString("SucheAZOne", Culture);

        /// <summary>No case was found; {Fehler} says why.</summary>
        internal static string SucheAZNone => ResourceManager.GetString("SucheAZNone", Culture);
    }
}
