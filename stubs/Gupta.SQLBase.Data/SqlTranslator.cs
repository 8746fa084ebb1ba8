// Stand-in for the Gupta SQLBase .NET provider: turns SQLBase SQL, as the code writes it, into
// SQLite SQL. Bind variables become numbered SQLite parameters, outer joins written with (+)
// become LEFT JOINs, and the @ functions and system keywords get their SQLite forms.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Gupta.SQLBase.Data
{
    internal static class SqlTranslator
    {
        private const char Mark = '\u0001';
        private static readonly Regex _reLiteral = new Regex(@"'(?:[^']|'')*'");
        private static readonly Regex _reMasked = new Regex(Mark + @"(\d+)" + Mark);
        private static readonly Regex _reInto = new Regex(@"\binto\s+:\w+(?:\s*,\s*:\w+)*", RegexOptions.IgnoreCase);
        private static readonly Regex _reBind = new Regex(@":(\w+)");
        private static readonly Regex _reAtFunc = new Regex(@"@(\w+)\s*\(");
        private static readonly Regex _reSysDateTime = new Regex(@"\bsysdatetime\b", RegexOptions.IgnoreCase);
        private static readonly Regex _reSysDate = new Regex(@"\bsysdate\b", RegexOptions.IgnoreCase);
        private static readonly Regex _reSysTime = new Regex(@"\bsystime\b", RegexOptions.IgnoreCase);
        private static readonly Regex _reOuterLeft = new Regex(@"([\w.]+)\s*\(\+\)\s*=\s*([\w.]+)");
        private static readonly Regex _reOuterRight = new Regex(@"([\w.]+)\s*=\s*([\w.]+)\s*\(\+\)");
        private static readonly Regex _reSubSelect = new Regex(@"^\(\s*select\b", RegexOptions.IgnoreCase);
        private static readonly Regex _reFrom = new Regex(@"\bfrom\b", RegexOptions.IgnoreCase);
        private static readonly Regex _reFromEnd = new Regex(@"\b(where|group|order|having|union)\b", RegexOptions.IgnoreCase);
        private static readonly Regex _reSelect = new Regex(@"^\s*select\s+(distinct\s+)?", RegexOptions.IgnoreCase);
        private static readonly Regex _reRowId = new Regex(@"^(\w+\.)?rowid$", RegexOptions.IgnoreCase);
        private static readonly Regex _reWrite = new Regex(@"^\s*(insert|update|delete|create|alter|drop)\b", RegexOptions.IgnoreCase);

        /// <summary>The format that DATE, TIME and DATETIME values are stored in.</summary>
        internal const string DateTimeFormat = "yyyy-MM-dd HH:mm:ss.fff";

        internal static bool IsWrite(string strSql) => _reWrite.IsMatch(strSql);

        /// <summary>
        /// Returns the SQLite text; binds gets the name (or number) of each bind variable in
        /// order, the k-th written as the parameter @pk.
        /// </summary>
        internal static string Translate(string strSql, List<string> binds)
        {
            var literals = new List<string>();
            string s = _reLiteral.Replace(strSql, m => { literals.Add(m.Value); return Mark + (literals.Count - 1).ToString() + Mark; });

            if (s.Contains("(+)"))
                s = OuterJoins(s);
            if (s.TrimStart().StartsWith("select", StringComparison.OrdinalIgnoreCase))
                s = _reInto.Replace(s, " ");
            s = RowIds(s);
            s = IsNa(s);
            s = _reAtFunc.Replace(s, m => {
                string strFunc = m.Groups[1].Value.ToLowerInvariant();
                return (strFunc == "nullvalue" ? "ifnull" : strFunc == "if" ? "iif" : strFunc) + "(";
            });
            s = _reBind.Replace(s, m => { binds.Add(m.Groups[1].Value); return "@p" + (binds.Count - 1).ToString(); });
            s = _reSysDateTime.Replace(s, "strftime('%Y-%m-%d %H:%M:%f','now','localtime')");
            s = _reSysDate.Replace(s, "strftime('%Y-%m-%d 00:00:00.000','now','localtime')");
            s = _reSysTime.Replace(s, "strftime('2000-01-01 %H:%M:%f','now','localtime')");

            return _reMasked.Replace(s, m => literals[int.Parse(m.Groups[1].Value)]);
        }

        /// <summary>
        /// A ROWID in the select list comes back as text named ROWID, also where SQLite shows
        /// it under the name of an INTEGER PRIMARY KEY column.
        /// </summary>
        private static string RowIds(string s)
        {
            Match mSelect = _reSelect.Match(s);
            Match mFrom = mSelect.Success ? FirstAtDepthZero(_reFrom, s, mSelect.Length) : null;
            if (mFrom == null)
                return s;
            var items = SplitAtDepthZero(s.Substring(mSelect.Length, mFrom.Index - mSelect.Length))
                .Select(i => _reRowId.IsMatch(i) ? "cast(" + i + " as text) as ROWID" : i);
            return s.Substring(0, mSelect.Length) + string.Join(", ", items) + " " + s.Substring(mFrom.Index);
        }

        /// <summary>@isna(x) is 1 when x is null, else 0.</summary>
        private static string IsNa(string s)
        {
            int nPos;
            while ((nPos = s.IndexOf("@isna", StringComparison.OrdinalIgnoreCase)) >= 0)
            {
                int nOpen = s.IndexOf('(', nPos);
                int nClose = FindClose(s, nOpen);
                s = s.Substring(0, nPos) + "((" + s.Substring(nOpen + 1, nClose - nOpen - 1) + ") is null)" + s.Substring(nClose + 1);
            }
            return s;
        }

        private static int FindClose(string s, int nOpen)
        {
            int nDepth = 0;
            for (int i = nOpen; i < s.Length; i++)
            {
                if (s[i] == '(')
                    nDepth++;
                else if (s[i] == ')' && --nDepth == 0)
                    return i;
            }
            throw new SQLBaseException("Unbalanced parentheses in SQL: " + s, SQLBaseException.GeneralError);
        }

        /// <summary>
        /// Each select level on its own: subqueries first, then every condition a.x(+) = b.y
        /// (or b.y = a.x(+)) of this level moves into the ON clause of a LEFT JOIN of a's table,
        /// and leaves 1=1 behind in the WHERE clause.
        /// </summary>
        private static string OuterJoins(string s)
        {
            var sb = new StringBuilder(s.Length + 64);
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == '(' && _reSubSelect.IsMatch(s.Substring(i)))
                {
                    int nClose = FindClose(s, i);
                    sb.Append('(').Append(OuterJoins(s.Substring(i + 1, nClose - i - 1))).Append(')');
                    i = nClose;
                }
                else
                {
                    sb.Append(s[i]);
                }
            }
            s = sb.ToString();

            var joins = new List<KeyValuePair<string, string>>();
            s = _reOuterLeft.Replace(s, m => { joins.Add(Join(m.Groups[1].Value, m)); return "1=1"; });
            s = _reOuterRight.Replace(s, m => { joins.Add(Join(m.Groups[2].Value, m)); return "1=1"; });
            if (joins.Count == 0)
                return s;

            Match mFrom = FirstAtDepthZero(_reFrom, s, 0);
            if (mFrom == null)
                return s;
            int nStart = mFrom.Index + mFrom.Length;
            Match mEnd = FirstAtDepthZero(_reFromEnd, s, nStart);
            int nEnd = mEnd?.Index ?? s.Length;

            List<string> tables = SplitAtDepthZero(s.Substring(nStart, nEnd - nStart));
            var outer = new List<string>();
            foreach (string strTable in tables.ToList())
            {
                string[] parts = strTable.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                string strKey = parts[parts.Length - 1];
                var conds = joins.Where(j => string.Equals(j.Key, strKey, StringComparison.OrdinalIgnoreCase)).Select(j => j.Value).ToList();
                if (conds.Count > 0)
                {
                    tables.Remove(strTable);
                    outer.Add(" left join " + strTable + " on " + string.Join(" and ", conds));
                }
            }
            return s.Substring(0, nStart) + " " + string.Join(", ", tables) + string.Concat(outer) + " " + s.Substring(nEnd);
        }

        private static KeyValuePair<string, string> Join(string strOuterColumn, Match m)
        {
            int nDot = strOuterColumn.LastIndexOf('.');
            string strCond = m.Value.Replace("(+)", "");
            return new KeyValuePair<string, string>(nDot < 0 ? strOuterColumn : strOuterColumn.Substring(0, nDot), strCond);
        }

        private static Match FirstAtDepthZero(Regex re, string s, int nFrom)
        {
            for (Match m = re.Match(s, nFrom); m.Success; m = m.NextMatch())
            {
                if (Depth(s, m.Index) == 0)
                    return m;
            }
            return null;
        }

        private static int Depth(string s, int nPos)
        {
            int nDepth = 0;
            for (int i = 0; i < nPos; i++)
            {
                if (s[i] == '(') nDepth++;
                else if (s[i] == ')') nDepth--;
            }
            return nDepth;
        }

        private static List<string> SplitAtDepthZero(string s)
        {
            var parts = new List<string>();
            int nDepth = 0, nLast = 0;
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == '(') nDepth++;
                else if (s[i] == ')') nDepth--;
                else if (s[i] == ',' && nDepth == 0)
                {
                    parts.Add(s.Substring(nLast, i - nLast).Trim());
                    nLast = i + 1;
                }
            }
            parts.Add(s.Substring(nLast).Trim());
            return parts;
        }
    }
}
