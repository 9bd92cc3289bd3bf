// Stand-in for the game's server (Mk.Common.Server): matching with a stand-in opponent, match states,
// recently played games and user profiles. It keeps what it is told so that it can be observed.
using System.Collections.Generic;
using System.Linq;
using Mk.Common.Gamecore;
using Mk.Common.Json;

namespace Mk.Common.Server
{
    public enum MkMatchState { TeamSelect, Combat, Finished }

    public static class MkServerGames
    {
        /// <summary>By GameId, the last state this client reported.</summary>
        public static readonly Dictionary<long, MkMatchState> MatchStates = new Dictionary<long, MkMatchState>();

        private static int nMatches;

        /// <summary>
        /// A match of the user (slot 0) with a new opponent (slot 1), whose profile the server sends. The opponent joins
        /// the match's Photon room and answers the first message with its team, picked at random.
        /// </summary>
        public static MkDbGame FindOnlineMatch(IMkUser user)
        {
            MkUserProfile opponent = new MkUserProfile { UserId = 1000 + ++nMatches, League = 1 + nMatches % 3 };
            opponent.Name = "Player" + opponent.UserId;
            MkServerUsers.UserService.Service.SetUserProfile(opponent);
            MkDbGame game = new MkDbGame { GameId = 1000 + nMatches, IsPvP = true, TGameStart = MkLogin.GetServerTNow() };
            game.Slots.Add(new MkDbGame.Slot { UserId = user.UserId });
            game.Slots.Add(new MkDbGame.Slot { UserId = opponent.UserId });
            string team = null;
            PhotonNetwork.Others = message => team == null ? team = MkGame.TeamMessage(1, GveGame.PickRandomTeam(MkCharacter.Catalogue, game.NUnitsPerTeam)) : null;
            return game;
        }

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
