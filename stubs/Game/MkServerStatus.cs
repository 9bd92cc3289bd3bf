// Stand-in for the game server's answer codes (Mk.Common.Server.MkServerStatus).
namespace Mk.Common.Server
{
    public enum MkServerStatus
    {
        Error, BuyCurrencySuccess, BuyCurrencyAlreadyOwned
    }
}
