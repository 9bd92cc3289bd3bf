using System.Collections.Generic;
using UnityEngine;

namespace Mk.Common.Util
{
    public class MkVelocitySample
    {
        private readonly int nSamples;
        private readonly int minIntervalMs;
        private readonly List<Vector2> positions = new List<Vector2>();
        private readonly List<long> times = new List<long>();

        /// <summary>
        /// Keeps nSamples; a sample less than minIntervalMs after the last one replaces it.
        /// </summary>
        public MkVelocitySample(int nSamples, int minIntervalMs)
        {
            this.nSamples = nSamples;
            this.minIntervalMs = minIntervalMs;
        }

        public Vector2? FirstSample => positions.Count > 0 ? positions[0] : (Vector2?)null;

        public Vector2? LastSample => positions.Count > 0 ? positions[positions.Count - 1] : (Vector2?)null;

        public void Clear()
        {
            positions.Clear();
            times.Clear();
        }

        public void AddSample(Vector2 position, long t)
        {
            int n = times.Count;
            if (n > 0 && (n == nSamples || t - times[n - 1] < minIntervalMs))
            {
                int drop = t - times[n - 1] < minIntervalMs ? n - 1 : 0;
                positions.RemoveAt(drop);
                times.RemoveAt(drop);
            }
            positions.Add(position);
            times.Add(t);
        }

        /// <summary>
        /// Pixels per second from the last sample at least preferredMs before tNow (or the first sample) to the
        /// last sample; zero when those span less than minDurationMs.
        /// </summary>
        public Vector2 GetVelocity(long tNow, int minDurationMs, int preferredMs)
        {
            int last = times.Count - 1;
            int first = System.Math.Max(0, times.FindLastIndex(t => t <= tNow - preferredMs));
            if (last < 0 || times[last] - times[first] < System.Math.Max(minDurationMs, 1))
            {
                return Vector2.zero;
            }
            return (positions[last] - positions[first]) * (1000f / (times[last] - times[first]));
        }
    }
}
