// Stand-in for the game core's small types (Mk.Common.Gamecore): ids, teams, the map grid, unit
// positions, drop locations, the messaging and AI interfaces and the unit stats interface.
using Mk.Common;
using System.Collections.Generic;
using UnityEngine;

namespace Mk.Common.Gamecore
{
    public interface IMkAIGameState { }

    public interface IMkRealTimeMessaging
    {
        void TickConnected();
        /// <summary>A message from another client.</summary>
        void ReceiveMessage(string message);
    }

    public interface IMkUnitStats
    {
        string Name { get; }
        bool IsOwned { get; }
        /// <summary>The unit is free to play from TFreeStart until before TFreeEnd (ms, server time).</summary>
        long TFreeStart { get; }
        long TFreeEnd { get; }
    }

    /// <summary>The tutorial's opponent: its units stand at Positions (grid), one each, and stay passive.</summary>
    public class MkAITutorial
    {
        public readonly IList<MkVector2> Positions;
        public MkAITutorial(IList<MkVector2> positions) { Positions = positions; }
    }

    public sealed class MkId
    {
        public readonly int Value;
        public MkId(int value) { Value = value; }
        public override bool Equals(object o) => o is MkId other && other.Value == Value;
        public override int GetHashCode() => Value;
        public override string ToString() => "#" + Value;
    }

    public class MkTeam
    {
        public readonly int ClientNumber;
        public readonly List<MkCharacter> Units = new List<MkCharacter>();
        public MkTeam(int clientNumber) { ClientNumber = clientNumber; }
        public override string ToString() => "Team " + ClientNumber;
    }

    /// <summary>The map grid: 0..160 each way; world x and z are the grid less 80, the terrain is at y 0.</summary>
    public class MkAStar
    {
        public const float GridSize = 160f;
        public Vector3 GridToWorld(MkVector2 grid) => new Vector3(grid.x - GridSize / 2, 0f, grid.y - GridSize / 2);
        public MkVector2 WorldToGrid(Vector3 world) => new MkVector2(world.x + GridSize / 2, world.z + GridSize / 2);
    }

    /// <summary>A unit's grid position.</summary>
    public struct MkAStarUnitPosition
    {
        public readonly MkId UnitId;
        public readonly MkVector2 Position;
        public MkAStarUnitPosition(MkId unitId, MkVector2 position) { UnitId = unitId; Position = position; }
    }

    /// <summary>A place where drops appear, in world x and z.</summary>
    public class MkDropLocation
    {
        public readonly MkVector2 Position;
        public MkDropLocation(MkVector2 position) { Position = position; }
    }

    public class MkGameObjectCounter { public int Count; }

    [System.Flags]
    public enum MkSpecialConditionFlags { None = 0, TrueSight = 1, Protected = 2 }
}
