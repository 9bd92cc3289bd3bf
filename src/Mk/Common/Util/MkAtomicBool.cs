/*
 * A bool field marked volatile, shared between threads, with only plain reads and writes.
 */
namespace Mk.Common.Util
{
    public class MkAtomicBool
    {
        private volatile bool value;

        public MkAtomicBool(bool value)
        {
            this.value = value;
        }

        public bool Value
        {
            get { return value; }
            set { this.value = value; }
        }
    }
}
