using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Velvitra.Ext
{
    /// <summary>
    /// A Windows INI file: [section] lines, then key=value lines. Lines starting with ';' or '#'
    /// are comments. Section and key names ignore case.
    /// </summary>
    public class IniFile
    {
        private readonly List<IniSection> _sections = new List<IniSection>();

        public IEnumerable<IniSection> Sections => _sections;

        public void Load(string strPath)
        {
            _sections.Clear();
            IniSection current = null;
            foreach (string strRaw in File.ReadAllLines(strPath))
            {
                string strLine = strRaw.Trim();
                if (strLine.Length == 0 || strLine[0] == ';' || strLine[0] == '#')
                    continue;
                if (strLine[0] == '[' && strLine.EndsWith("]"))
                {
                    current = new IniSection(strLine.Substring(1, strLine.Length - 2).Trim());
                    _sections.Add(current);
                }
                else if (current != null)
                {
                    int nEq = strLine.IndexOf('=');
                    if (nEq > 0)
                        current.Add(strLine.Substring(0, nEq).Trim(), strLine.Substring(nEq + 1).Trim());
                }
            }
        }

        /// <summary>
        /// The section of that name, or null.
        /// </summary>
        public IniSection GetSection(string strName)
        {
            return _sections.FirstOrDefault(s => string.Equals(s.Name, strName, StringComparison.OrdinalIgnoreCase));
        }

        public class IniSection
        {
            private readonly List<IniKey> _keys = new List<IniKey>();

            public string Name { get; }

            /// <summary>
            /// The keys in file order.
            /// </summary>
            public IEnumerable<IniKey> Keys => _keys;

            public IniSection(string strName)
            {
                Name = strName;
            }

            internal void Add(string strName, string strValue)
            {
                _keys.Add(new IniKey(strName, strValue));
            }

            /// <summary>
            /// The value of the first key of that name, or an empty string.
            /// </summary>
            public string GetVal(string strKey)
            {
                return _keys.FirstOrDefault(k => string.Equals(k.Name, strKey, StringComparison.OrdinalIgnoreCase))?.Value ?? string.Empty;
            }

            /// <summary>
            /// Null for a missing key or one that is not a whole number.
            /// </summary>
            public int? GetIntVal(string strKey)
            {
                return int.TryParse(GetVal(strKey), NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) ? n : (int?)null;
            }

            /// <summary>
            /// Null for a missing key or one that is not a number; the decimal point is '.'.
            /// </summary>
            public double? GetDoubleVal(string strKey)
            {
                return double.TryParse(GetVal(strKey), NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : (double?)null;
            }

            public class IniKey
            {
                public string Name { get; }
                public string Value { get; }

                public IniKey(string strName, string strValue)
                {
                    Name = strName;
                    Value = strValue;
                }
            }
        }
    }
}
