using System.Linq;

namespace Mk.Common.Util
{
    /// <summary>
    /// The last N samples: the newest, smallest, largest and mean. All are 0 before the first sample.
    /// </summary>
    public class MkSamplerInt
    {
        private readonly int[] samples;
        private int count;
        private int next;

        public MkSamplerInt(int capacity)
        {
            samples = new int[capacity];
        }

        public int Last { get; private set; }

        public int Min => count > 0 ? samples.Take(count).Min() : 0;

        public int Max => count > 0 ? samples.Take(count).Max() : 0;

        public float Average => count > 0 ? (float)samples.Take(count).Average() : 0f;

        public void Add(int value)
        {
            samples[next] = value;
            next = (next + 1) % samples.Length;
            count = System.Math.Min(count + 1, samples.Length);
            Last = value;
        }
    }
}
