// Stand-in for the path finder's debug view (GveAStar): it keeps the unit positions it is given.
using Mk.Common.Gamecore;
using UnityEngine;

public class GveAStar : MonoBehaviour
{
    /// <summary>The map grid; with showDebug a debug view (a GveAStar on "AStarDebug") is made too.</summary>
    public static MkAStar CreateAStar(bool showDebug, bool showGrid)
    {
        if (showDebug)
        {
            new GameObject("AStarDebug").AddComponent<GveAStar>();
        }
        return new MkAStar();
    }

    public MkAStarUnitPosition[] DbgUnitMovements;
}
