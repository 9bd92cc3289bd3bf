// Stand-in for the music player (GveMusic), analytics (GveAnalytics) and the network layer of a match
// (GvePhoton2): no sound; the first two keep what they were told so that they can be observed, the network
// layer goes through the PhotonNetwork stand-in.
using System.Collections.Generic;
using Mk.Common.Json;
using UnityEngine;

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

/// <summary>
/// The network layer of an online match: connects to PhotonNetwork, hands it the game core's messages on each flush,
/// gives the core the others' messages and, while connected, ticks the core's messaging each frame. It disconnects
/// once the match is over.
/// </summary>
public class GvePhoton2 : MonoBehaviour
{
    private readonly List<string> pending = new List<string>();

    public void SendMessageToOthers(string message) { pending.Add(message); }

    public void SendFlush()
    {
        pending.ForEach(PhotonNetwork.SendToOthers);
        pending.Clear();
    }

    void Start() { PhotonNetwork.Connect(); }

    void Update()
    {
        GveGame game = GveGame.GetGame();
        if (game == null)
        {
            PhotonNetwork.Disconnect();
            Destroy(gameObject);
            return;
        }
        while (PhotonNetwork.Received.Count > 0) game.RealTimeMessaging.ReceiveMessage(PhotonNetwork.Received.Dequeue());
        game.RealTimeMessaging.TickConnected();
    }
}
