// Stand-in for the music player (GveMusic), analytics (GveAnalytics) and the network send of a match
// (GvePhoton2): no sound and no network; each keeps what it was told so that it can be observed.
using System.Collections.Generic;
using Mk.Common.Json;

public class GveMusic
{
    public enum ThemeMode { TeamSelect, Battle }

    public class MkBattleStatus
    {
        public readonly int NDropsCarried;
        /// <summary>Dead units as a fraction of the team size.</summary>
        public readonly float DeadFractionThisTeam, DeadFractionEnemy;
        public readonly bool IsEnemyVisible, IsAnyUnderAttack;

        public MkBattleStatus(int nDropsCarried, float deadFractionThisTeam, float deadFractionEnemy, bool isEnemyVisible, bool isAnyUnderAttack)
        {
            NDropsCarried = nDropsCarried; DeadFractionThisTeam = deadFractionThisTeam; DeadFractionEnemy = deadFractionEnemy; IsEnemyVisible = isEnemyVisible; IsAnyUnderAttack = isAnyUnderAttack;
        }
    }

    public ThemeMode Mode { get; private set; }
    public MkBattleStatus BattleStatus { get; private set; }

    public void SetMode(ThemeMode mode) { Mode = mode; }

    public void SetBattleStatus(MkBattleStatus status) { BattleStatus = status; }
}

public static class GveAnalytics
{
    /// <summary>The screens and events logged, e.g. "screen /TeamSelect".</summary>
    public static readonly List<string> Logged = new List<string>();
    public static int NHeartbeats { get; private set; }

    public static void LogScreenGame(MkDbGame game, string screen) { Logged.Add("screen " + screen); }

    public static void LogEventGame(MkDbGame game, string name) { Logged.Add("event " + name); }

    public static void Heartbeat() { NHeartbeats++; }
}

/// <summary>A match's messages to the other players, handed to the network on each flush.</summary>
public class GvePhoton2
{
    public readonly List<string> Pending = new List<string>();
    public readonly List<string> Sent = new List<string>();

    public void SendMessageToOthers(string message) { Pending.Add(message); }

    public void SendFlush()
    {
        Sent.AddRange(Pending);
        Pending.Clear();
    }
}
