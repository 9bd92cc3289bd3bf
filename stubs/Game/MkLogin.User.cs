// Stand-in for the game's sign-in service (Mk.Common.Server.MkLogin): the signed-in user.
namespace Mk.Common.Server
{
    public interface IMkUser
    {
        long UserId { get; }
    }

    public static partial class MkLogin
    {
        private class User : IMkUser
        {
            public long UserId { get; set; }
        }

        /// <summary>The user of this device, signed in from the start.</summary>
        public static IMkUser CurrentUser { get; } = new User { UserId = 1 };
    }
}
