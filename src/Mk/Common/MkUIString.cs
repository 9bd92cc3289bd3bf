namespace Mk.Common
{
    /// <summary>A string shown in the UI; V is its text, which may hold {0}-style places for Format.</summary>
    public class MkUIString
    {
        public readonly string V;

        public MkUIString(string V)
        {
            this.V = V;
        }

        public string Format(params object[] args)
        {
            return string.Format(V, args);
        }

        public override string ToString()
        {
            return V;
        }
    }
}
