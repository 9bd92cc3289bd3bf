// Stand-in for the game core's actions (Mk.Common.Gamecore.MkGameAction2 and its kinds): what the core
// tells the client to play back. Positions are grid coordinates (MkAStar.GridToWorld gives the world).
using Mk.Common;

namespace Mk.Common.Gamecore
{
    public enum MkGameAction2Type { EndTurn, AddUnit, UnitSnapshot, AnimateIdle, AnimateBatchMotion, AnimateMovePath, EffectStart, EffectEnd, EffectPlay, TeamInfo, Drops, Victory }

    public class MkGameAction2
    {
        public readonly MkGameAction2Type ActionType;
        /// <summary>The end time of the turn that made it; it plays once the render time reaches it.</summary>
        public long TTurnEnd;
        public MkGameAction2(MkGameAction2Type type) { ActionType = type; }
    }

    /// <summary>Character is the unit in this game (Character.Team is its client number).</summary>
    public class MkGameAction2AddUnit : MkGameAction2
    {
        public MkId UnitId; public MkCharacter Character; public MkVector2 Position; public MkUnitSnapshot Snapshot;
        public MkGameAction2AddUnit() : base(MkGameAction2Type.AddUnit) { }
    }

    public class MkGameAction2UnitSnapshot : MkGameAction2
    {
        public MkId UnitId; public MkUnitSnapshot Snapshot;
        public MkGameAction2UnitSnapshot() : base(MkGameAction2Type.UnitSnapshot) { }
    }

    public class MkGameAction2AnimateIdle : MkGameAction2
    {
        public MkId UnitId; public MkVector2 Position;
        public MkGameAction2AnimateIdle() : base(MkGameAction2Type.AnimateIdle) { }
    }

    /// <summary>The unit is pushed (e.g. knocked back) through Points, reaching Points[i] at Times[i].</summary>
    public class MkGameAction2AnimateBatchMotion : MkGameAction2
    {
        public MkId UnitId; public MkVector2[] Points; public long[] Times;
        public MkGameAction2AnimateBatchMotion() : base(MkGameAction2Type.AnimateBatchMotion) { }
    }

    /// <summary>The unit walks through Points, reaching Points[i] at Times[i].</summary>
    public class MkGameAction2AnimateMovePath : MkGameAction2
    {
        public MkId UnitId; public MkVector2[] Points; public long[] Times;
        public MkGameAction2AnimateMovePath() : base(MkGameAction2Type.AnimateMovePath) { }
    }

    /// <summary>A cast from TStart that hits at THit at TargetPosition (TargetId: the target unit, if any).</summary>
    public class MkGameAction2EffectStart : MkGameAction2
    {
        public MkId EffectId, CasterId, TargetId; public MkAttack Attack; public MkVector2 TargetPosition; public long TStart, THit;
        public MkGameAction2EffectStart() : base(MkGameAction2Type.EffectStart) { }
    }

    /// <summary>The hit at Position and the units it struck.</summary>
    public class MkGameAction2EffectPlay : MkGameAction2
    {
        public MkId EffectId; public MkAttack Attack; public MkVector2 Position; public MkId[] HitUnitIds;
        public MkGameAction2EffectPlay() : base(MkGameAction2Type.EffectPlay) { }
    }

    public class MkGameAction2EffectEnd : MkGameAction2
    {
        public MkId EffectId;
        public MkGameAction2EffectEnd() : base(MkGameAction2Type.EffectEnd) { }
    }

    /// <summary>By client number: the player's user id and whether the AI plays that team.</summary>
    public class MkGameAction2TeamInfo : MkGameAction2
    {
        public long[] UserIds; public bool[] IsAI;
        public MkGameAction2TeamInfo() : base(MkGameAction2Type.TeamInfo) { }
    }

    /// <summary>NDrops[i] drops lie at Locations[i].</summary>
    public class MkGameAction2Drops : MkGameAction2
    {
        public MkDropLocation[] Locations; public int[] NDrops;
        public MkGameAction2Drops() : base(MkGameAction2Type.Drops) { }
    }

    /// <summary>TeamThatWon is one of MkGame.Battle.Teams.</summary>
    public class MkGameAction2Victory : MkGameAction2
    {
        public MkTeam TeamThatWon;
        public MkGameAction2Victory() : base(MkGameAction2Type.Victory) { }
    }
}
