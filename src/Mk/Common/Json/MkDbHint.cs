namespace Mk.Common.Json
{
    /// <summary>What the user has seen of one hint.</summary>
    public class MkDbHint
    {
        public int NShown { get; set; }
        public bool DoNotShownAgain { get; set; }
        /// <summary>Server time in ms when it last closed; 0 if never or before the clock was synced.</summary>
        public long TLastShownMs { get; set; }
    }
}
