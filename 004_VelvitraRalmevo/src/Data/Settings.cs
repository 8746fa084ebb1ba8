using Velvitra.Ext.Data;

namespace Velvitra.Ralmevo.Data
{
    /// <summary>
    /// Systemsettings
    /// </summary>
    public class Settings
    {
        private static readonly Settings _instance = new Settings();

        /// <summary>
        /// Einstellung in der Tabelle SYSTEM.ART für OnlineAkte.
        /// </summary>
        public const string OnlineAkteArt = "OnlineAkte";

        /// <summary>
        /// Statische Instanz
        /// </summary>
        public static Settings Instance { get { return _instance; } }

        /// <summary>
        /// Private c'tor
        /// </summary>
        private Settings()
        {

        }

        /// <summary>
        /// Holt die Systeminfo nachArt.
        /// </summary>
        /// <param name="v"></param>
        /// <param name="strArt"></param>
        /// <param name="nCol">Spalte Text1..Text18</param>
        /// <returns>Info oder null</returns>
        public string Get(SqlBaseEnv v, string strArt, int nCol)
        {
            // Only ART is bound; the column number is formatted into the column name, e.g. nCol 3
            // selects TEXT3.
            string strSelect = string.Format("select TEXT{0} from SYSTEM where ART=:1", nCol);
            // Yields null when no row matches or the value is not a string.
            return v.InitCmd(strSelect, v.CCmdArg(strArt)).ExecScalar() as string;
        }


    }
}
