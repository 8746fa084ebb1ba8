using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Velvitra.Ext.Utils
{
    public static class Utils
    {
        /// <summary>
        /// Compares strings ignoring case, for dictionaries keyed by names.
        /// </summary>
        public class StringComparerNoCase : IEqualityComparer<string>
        {
            public bool Equals(string x, string y)
            {
                return string.Equals(x, y, StringComparison.OrdinalIgnoreCase);
            }

            public int GetHashCode(string obj)
            {
                return StringComparer.OrdinalIgnoreCase.GetHashCode(obj);
            }
        }

        /// <summary>
        /// Path.Combine: a rooted second part wins.
        /// </summary>
        public static string CombinePath(string strPath1, string strPath2)
        {
            return Path.Combine(strPath1, strPath2);
        }

        /// <summary>
        /// "Key=Value;Key=Value" to a dictionary whose keys ignore case. Keys and values are
        /// trimmed; a part without '=' is skipped.
        /// </summary>
        public static Dictionary<string, string> ParseConnectionString(string strConn)
        {
            var dict = new Dictionary<string, string>(new StringComparerNoCase());
            foreach (string strPart in strConn.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int nEq = strPart.IndexOf('=');
                if (nEq > 0)
                {
                    dict[strPart.Substring(0, nEq).Trim()] = strPart.Substring(nEq + 1).Trim();
                }
            }
            return dict;
        }

        /// <summary>
        /// The dictionary back to "Key=Value;Key=Value;".
        /// </summary>
        public static string MakeConnectionString(Dictionary<string, string> dict)
        {
            return string.Concat(dict.Select(kv => kv.Key + "=" + kv.Value + ";"));
        }
    }
}
