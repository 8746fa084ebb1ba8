/*
 * String-keyed dictionary whose keys compare case-insensitively under the current culture.
 */
using System;
using System.Collections.Generic;

namespace Velvitra.Evvitra
{
    class DictionaryNoCase<TValue> : Dictionary<string, TValue>
    {
        public DictionaryNoCase() : base(StringComparer.CurrentCultureIgnoreCase) { }
    }
}
