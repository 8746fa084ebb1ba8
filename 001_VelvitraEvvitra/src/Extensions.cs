/*
 * Adds a dictionary lookup that inserts a new default value when the key is missing, and a
 * case-insensitive index search in a string list.
 */
using System.Collections.Generic;

namespace Velvitra.Evvitra {
  internal static class Extensions {
    internal static TValue GetValOrDefault<TKey, TValue>(
        this Dictionary<TKey, TValue> dict, TKey key) where TValue : new() {
      if (!dict.TryGetValue(key, out var outObj)) {
        outObj = new TValue();
        dict[key] = outObj;
      }
      return outObj;
    }

    /// <summary>
    /// Returns the index of the first match, or -1.
    /// </summary>
    internal static int FindString(this List<string> l, string s) {
      int n = 0;
      foreach (var s2 in l) {
        if (string.Compare(s2, s, true) == 0)
          return n;
        n++;
      }
      return -1;
    }
  }
}
