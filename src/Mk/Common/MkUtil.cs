using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Mk.Common
{
    public static class MkUtil
    {
        /// <summary>Milliseconds since the program started.</summary>
        public static long TimeElapsedMs
        {
            get { return (long)Math.Round(Time.realtimeSinceStartupAsDouble * 1000); }
        }

        public static string Join<T>(IEnumerable<T> items, string separator, bool skipNulls)
        {
            return string.Join(separator, skipNulls ? items.Where(x => x != null) : items);
        }

        /// <summary>True for null, empty or white space only.</summary>
        public static bool IsBlank(string s)
        {
            return string.IsNullOrWhiteSpace(s);
        }
    }
}
