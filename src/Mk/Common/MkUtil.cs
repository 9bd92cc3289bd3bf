using System;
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

        /// <summary>True for null, empty or white space only.</summary>
        public static bool IsBlank(string s)
        {
            return string.IsNullOrWhiteSpace(s);
        }
    }
}
