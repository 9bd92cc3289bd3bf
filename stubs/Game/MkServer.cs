// Stand-in for the game's server (Mk.Common.Server): match states, recently played games and user
// profiles. It keeps what it is told so that it can be observed.
using System.Collections.Generic;
using System.Linq;
using Mk.Common.Json;

namespace Mk.Common.Server
{
    public enum MkMatchState { TeamSelect, Combat, Finished }

    public static class MkServerGames
    {
        /// <summary>By GameId, the last state this client reported.</summary>
        public static readonly Dictionary<long, MkMatchState> MatchStates = new Dictionary<long, MkMatchState>();

        public static void AdvanceSelfMatchState(MkDbGame game, MkMatchState state, object details) { MatchStates[game.GameId] = state; }

        public class GameService
        {
            public static readonly GameService Service = new GameService();
            public readonly List<MkDbGame> RecentlyPlayed = new List<MkDbGame>();
            public void AddLocalGameToRecentlyPlayed(MkDbGame game) { RecentlyPlayed.Add(game); }
        }
    }

    public class MkUserProfile
    {
        public long UserId;
        public string Name;
        public int League;
    }

    public static class MkServerUsers
    {
        public class UserService
        {
            public static readonly UserService Service = new UserService();
            private readonly Dictionary<long, MkUserProfile> profiles = new Dictionary<long, MkUserProfile>();
            private int version;

            /// <summary>The profiles the server holds of these users.</summary>
            public List<MkUserProfile> GetUserProfiles(List<long> userIds) => userIds.Where(profiles.ContainsKey).Select(id => profiles[id]).ToList();

            /// <summary>A profile the server sends, new or changed.</summary>
            public void SetUserProfile(MkUserProfile profile)
            {
                profiles[profile.UserId] = profile;
                version++;
            }

            public class Monitor
            {
                private int versionSeen;
                public UserService Service => UserService.Service;

                /// <summary>True once after each change of the profiles.</summary>
                public bool UpdateIsDirty()
                {
                    bool dirty = versionSeen != Service.version;
                    versionSeen = Service.version;
                    return dirty;
                }
            }
        }
    }
}
