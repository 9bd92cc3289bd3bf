// Stand-in for the battle map scene (GveBattleZone): a blank placeholder with a flat terrain collider
// over grid 0..160 x 0..160 (world -80..80, top at y 0), the start areas of two teams (team 0 on the
// left, world x < 0), drop locations and castles. Positions are world x and z.
using Mk.Common;
using Mk.Common.Gamecore;
using UnityEngine;

public class GveBattleZone : MonoBehaviour
{
    private const float CastleX = 50f, StartX = 42f, StartSpacing = 6f;
    private const int NStartPositions = 5;

    private readonly Transform[][] teamStartPositions = new Transform[2][];

    public readonly MkDropLocation[] DropLocations = { new MkDropLocation(new MkVector2(0f, 0f)), new MkDropLocation(new MkVector2(0f, 40f)), new MkDropLocation(new MkVector2(0f, -40f)) };
    /// <summary>One per team.</summary>
    public readonly MkVector2[] CastlePositions = { new MkVector2(-CastleX, 0f), new MkVector2(CastleX, 0f) };
    /// <summary>The castles' lookouts, on the castles.</summary>
    public MkVector2[] CastleObserverPositions => CastlePositions;

    /// <summary>The map as a GameObject "BattleZone" with the terrain and the start positions below it.</summary>
    public static GveBattleZone Create()
    {
        GveBattleZone zone = new GameObject("BattleZone").AddComponent<GveBattleZone>();
        GameObject terrain = new GameObject("Terrain") { layer = GveGameController.LayerTerrain };
        BoxCollider box = terrain.AddComponent<BoxCollider>();
        box.center = new Vector3(0f, -0.5f, 0f);
        box.size = new Vector3(MkAStar.GridSize, 1f, MkAStar.GridSize);
        terrain.transform.SetParent(zone.transform, false);
        for (int team = 0; team < 2; team++)
        {
            zone.teamStartPositions[team] = new Transform[NStartPositions];
            for (int k = 0; k < NStartPositions; k++)
            {
                Transform start = new GameObject("Start" + team + "_" + k).transform;
                start.SetParent(zone.transform, false);
                start.position = new Vector3(team == 0 ? -StartX : StartX, 0f, (k - (NStartPositions - 1) / 2f) * StartSpacing);
                zone.teamStartPositions[team][k] = start;
            }
        }
        return zone;
    }

    public Transform[] GetTeamStartPositions(int team) => teamStartPositions[team];
}
