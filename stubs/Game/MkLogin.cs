// Stand-in for the game's sign-in service (Mk.Common.Server.MkLogin).
namespace Mk.Common.Server
{
    public static partial class MkLogin
    {
        /// <summary>An action that the game controller runs later on the main thread.</summary>
        public delegate void MkUnityQueuedAction();

        private static bool isSignedIn;

        /// <summary>Signs in, as the launch would; the server clock is synced from then on.</summary>
        public static void SignIn()
        {
            isSignedIn = true;
        }

        public static void SignOut()
        {
            isSignedIn = false;
        }

        /// <summary>The server's time in Unix ms (the host's clock here); 0 until signed in.</summary>
        public static long GetServerTNow()
        {
            return isSignedIn ? System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() : 0;
        }
    }
}
