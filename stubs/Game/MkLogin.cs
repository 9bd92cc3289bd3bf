// Stand-in for the game's sign-in service (Mk.Common.Server.MkLogin).
namespace Mk.Common.Server
{
    public static partial class MkLogin
    {
        /// <summary>An action that the game controller runs later on the main thread.</summary>
        public delegate void MkUnityQueuedAction();
    }
}
