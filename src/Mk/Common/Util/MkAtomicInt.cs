using System.Threading;

namespace Mk.Common.Util
{
    /// <summary>An int that threads change atomically.</summary>
    public class MkAtomicInt
    {
        private int value;

        public MkAtomicInt(int value)
        {
            this.value = value;
        }

        /// <summary>Adds one and returns the new value.</summary>
        public int Increment()
        {
            return Interlocked.Increment(ref value);
        }
    }
}
