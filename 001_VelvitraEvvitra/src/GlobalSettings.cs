/*
 * Reads the program's ini file, named after the executing assembly, into process-wide values and
 * one ScanServiceSettings per service section. The "global" section (matched in any case) feeds
 * the getters. Each other section that does not start with "~ignore" is parsed, and kept under its
 * section name only when its own ReadSettings accepts it. Each call clears and rebuilds the
 * service list.
 */
using System.Collections.Generic;
using Velvitra.Ext;
using System.Reflection;
using System.IO;

namespace Velvitra.Evvitra
{
    internal class GlobalSettings
    {
        internal int SleepTime => _nSleepTime;

        private readonly Dictionary<string, ScanServiceSettings> _dictSettings;

        internal ICollection<ScanServiceSettings> Services => _dictSettings.Values;

        private bool _bExitOnSourceDirError;
        private int _nSleepTime;
        internal bool ExitOnSourceDirError => _bExitOnSourceDirError;
        internal string GsPath => _strGsPath;

        internal string SqlIni => _strSqlIni;
        internal string DebugLog => _strDebugLog;

        private const int _nDefaultSleepTime = 9000;
        private string _strGsPath;
        private string _strSqlIni;
        private string _strDebugLog;

        public GlobalSettings()
        {
            _nSleepTime = _nDefaultSleepTime;
            _dictSettings = new Dictionary<string, ScanServiceSettings>();
        }

        public void ReadSettings()
        {
            _dictSettings.Clear();
            // ini-File laden.
            var strIniFile = Path.ChangeExtension(Assembly.GetExecutingAssembly().Location, ".ini");
            var iniFile = new IniFile();
            iniFile.Load(strIniFile);

            // globale Einstellungen
            var sGlobal = iniFile.GetSection("global");
            // Without a global section the previous values stay, so on a first read SleepTime
            // keeps the constructor default of 9000.
            if (sGlobal != null)
            {
                // Inverted key: a missing or zero DontExitOnSourceDirError makes
                // ExitOnSourceDirError true, and any other number makes it false.
                _bExitOnSourceDirError = sGlobal.GetIntVal("DontExitOnSourceDirError").GetValueOrDefault(0) == 0;
                _nSleepTime = sGlobal.GetIntVal("FileSizeCheckTime").GetValueOrDefault(_nDefaultSleepTime);
                _strGsPath = sGlobal.GetVal("GSWin32");
                _strSqlIni = sGlobal.GetVal("SqlIni");
                _strDebugLog = sGlobal.GetVal("DebugLog");
            }

            // Service-Einstellungen
            foreach (IniFile.IniSection s in iniFile.Sections)
            {
                if (string.Compare(s.Name, "global", true) != 0 && !s.Name.StartsWith("~ignore"))
                {
                    ScanServiceSettings newSettings = new ScanServiceSettings();
                    // Sections that ReadSettings rejects, because SourceDir, DestDir or FileTypes
                    // is missing, are dropped.
                    if (newSettings.ReadSettings(s))
                    {
                        _dictSettings[s.Name] = newSettings;
                    }
                }
            }
        }
    }
}
