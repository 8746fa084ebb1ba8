using System;
using Serilog;

namespace Velvitra.Evvitra
{
    /// <summary>
    /// Verwaltet ein Loggerobjekt in einem Scope, das automatisch die Scope anzeigt.
    /// </summary>
    internal class SettingsWithScopedLogger
    {
        /// <summary>
        /// Der Konstruktor verwendet eine neue scope guid.
        /// </summary>
        public SettingsWithScopedLogger (ScanServiceSettings s)
        {
            Settings = s;
            // "B" gives a braced GUID such as {…-…}, which fills the {Scope} placeholder in the
            // log file template.
            Scope = Guid.NewGuid().ToString("B");
            Logger = s.Logger.ForContext("Scope", Scope);
        }

        /// <summary>
        /// Wird eine Scope angegeben, dann wird diese für den neuen Logger verwendet.
        /// </summary>
        public SettingsWithScopedLogger (ScanServiceSettings s, string scope)
        {
            // Reusing an existing scope groups these log lines under the same id.
            Settings = s;
            Scope = scope;
            Logger = s.Logger.ForContext("Scope", Scope);
        }
        public ScanServiceSettings Settings { get; }
        public Serilog.ILogger Logger { get; }

        public string Scope { get; }
    }
}
