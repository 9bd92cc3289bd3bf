/*
 * Fixed UI texts, each wrapped as an MkUIString.
 */
namespace Mk.Common
{
    /// <summary>The UI strings.</summary>
    public static class Mks
    {
        public static readonly MkUIString OK = new MkUIString("OK");
        public static readonly MkUIString Cancel = new MkUIString("Cancel");
        public static readonly MkUIString Skip = new MkUIString("Skip");
        /// <summary>
        /// None of these texts has {0}-style places for Format.
        /// </summary>
        public static readonly MkUIString ErrorTryAgainLater = new MkUIString("Something went wrong. Please try again later.");
        public static readonly MkUIString BuyGoldSuccess = new MkUIString("Thank you! The gold is yours.");
    }
}
