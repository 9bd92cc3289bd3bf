/*
 * A game record: its id, the player and unit counts, whether it is PvP or a tutorial, the start
 * time, and one slot per client holding a user id.
 */
using System.Collections.Generic;

namespace Mk.Common.Json
{
    public class MkDbGame
    {
        public class Slot
        {
            public long UserId;

            public override string ToString()
            {
                return "Slot user " + UserId;
            }
        }

        public long GameId;
        /// <summary>
        /// Defaults to two players and three units per team and per player.
        /// </summary>
        public int NPlayers = 2;
        public int NUnitsPerTeam = 3;
        public int NUnitsPerPlayer = 3;
        public bool IsPvP;
        public bool IsTutorial;
        /// <summary>Server time in ms.</summary>
        public long TGameStart;
        /// <summary>By client number.</summary>
        public readonly List<Slot> Slots = new List<Slot>();

        public override string ToString()
        {
            return "MkDbGame " + GameId + " players " + NPlayers + " units " + NUnitsPerTeam;
        }
    }
}
