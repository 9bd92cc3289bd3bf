using System;
using System.Collections.Generic;
using System.Linq;
using Mk.Common.Gamecore;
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

        private static readonly System.Random random = new System.Random();

        /// <summary>Puts the list in a random order, in place.</summary>
        public static void Shuffle<T>(IList<T> list)
        {
            for (int i = list.Count - 1; i > 0; i--)
            {
                int j = random.Next(i + 1);
                T swap = list[i];
                list[i] = list[j];
                list[j] = swap;
            }
        }

        public static bool IsOwned(IMkUnitStats unit)
        {
            return unit.IsOwned;
        }

        /// <summary>Whether the unit is free to play at the time, e.g. a game's TGameStart.</summary>
        public static bool IsFree(IMkUnitStats unit, long t)
        {
            return unit.TFreeStart <= t && t < unit.TFreeEnd;
        }
    }
}
