using System;
using System.Collections.Generic;
using Mk.Common;
using Mk.Common.Gamecore;
using UnityEngine;

// GveCharacter - a unit on the map: placed on the terrain, animated and shown or hidden as the game core's
// actions say
public class GveCharacter : MonoBehaviour
{
    private static readonly MkLog log = new MkLog(typeof(GveCharacter));

    private MkAStar aStar;
    private readonly Dictionary<MkAttack, int> lockedForCast = new Dictionary<MkAttack, int>();
    private int uiStateCount;
    private Vector3[] pathPoints;
    private long[] pathTimes;
    private bool isWalking;
    private bool dbgAnimated;

    public MkCharacter Character { get; private set; }

    public bool IsThisTeam { get; private set; }

    /// <summary>
    /// From AddUnit, then from each UnitSnapshot.
    /// </summary>
    public MkUnitSnapshot StatSnapshot { get; private set; }

    public bool IsDead => StatSnapshot.IsDead;

    public bool IsAlive => !StatSnapshot.IsDead;

    public MkVector2 GridPosition => aStar.WorldToGrid(transform.position);

    public MkAStarUnitPosition UnitPosition => new MkAStarUnitPosition(Character.Id, GridPosition);

    /// <summary>
    /// A GameObject on the terrain with a box collider on this team's or the enemy's unit layer.
    /// </summary>
    public static GveCharacter Create(MkGameAction2AddUnit action, bool isThisTeam, MkAStar aStar)
    {
        GameObject unit = new GameObject(action.Character.ToString());
        unit.layer = isThisTeam ? GveGameController.LayerUnitsTeammate : GveGameController.LayerUnitsEnemy;
        BoxCollider box = unit.AddComponent<BoxCollider>();
        box.center = new Vector3(0f, 1f, 0f);
        box.size = new Vector3(1.5f, 2f, 1.5f);
        GveCharacter character = unit.AddComponent<GveCharacter>();
        character.aStar = aStar;
        character.Character = action.Character;
        character.IsThisTeam = isThisTeam;
        character.StatSnapshot = action.Snapshot;
        unit.transform.position = character.ToWorld(action.Position);
        return character;
    }

    /// <summary>
    /// Ends the cast locks whose ui state count the core has taken.
    /// </summary>
    public void SetSnapshot(MkUnitSnapshot snapshot)
    {
        StatSnapshot = snapshot;
        foreach (MkAttack attack in new List<MkAttack>(lockedForCast.Keys))
        {
            if (lockedForCast[attack] <= snapshot.UiStateCount)
            {
                lockedForCast.Remove(attack);
            }
        }
    }

    public void ExecuteAction(MkGameAction2AnimateIdle action)
    {
        SetPath(new[] { action.Position }, new[] { action.TTurnEnd }, false);
    }

    public void ExecuteAction(MkGameAction2AnimateBatchMotion action)
    {
        SetPath(action.Points, action.Times, false);
    }

    public void ExecuteAction(MkGameAction2AnimateMovePath action)
    {
        SetPath(action.Points, action.Times, true);
    }

    private void SetPath(MkVector2[] points, long[] times, bool isWalk)
    {
        pathPoints = Array.ConvertAll(points, ToWorld);
        pathTimes = times;
        isWalking = isWalk;
    }

    public void DbgStartUpdate()
    {
        dbgAnimated = false;
    }

    /// <summary>
    /// Moves the unit along its last path (idle, batch motion or move path) to where it is at tRender.
    /// </summary>
    public void UpdateAnimate(long tRender)
    {
        if (dbgAnimated)
        {
            log.Error("UpdateAnimate twice in a frame ", this);
        }
        dbgAnimated = true;
        if (pathPoints == null)
        {
            return;
        }
        int i = 0;
        while (i < pathTimes.Length - 1 && pathTimes[i + 1] <= tRender)
        {
            i++;
        }
        Vector3 position = pathPoints[i];
        if (i < pathTimes.Length - 1 && tRender > pathTimes[i])
        {
            position = Vector3.Lerp(pathPoints[i], pathPoints[i + 1], (float)(tRender - pathTimes[i]) / (pathTimes[i + 1] - pathTimes[i]));
            if (isWalking)
            {
                transform.forward = (pathPoints[i + 1] - pathPoints[i]).normalized;
            }
        }
        transform.position = position;
    }

    /// <summary>
    /// Hidden off the map (dead), and an enemy unit while this team cannot see it.
    /// </summary>
    public void UpdateFOW(long tRender)
    {
        gameObject.SetActive(StatSnapshot.IsOnMap && (IsThisTeam || StatSnapshot.IsVisibleToEnemy));
    }

    /// <summary>
    /// Locks the ability until a snapshot shows that the core has taken the returned ui state count.
    /// </summary>
    public int SetAbilityLockedForCast(MkAttack attack)
    {
        lockedForCast[attack] = ++uiStateCount;
        return uiStateCount;
    }

    public bool IsAbilityLockedForCast(MkAttack attack)
    {
        return lockedForCast.ContainsKey(attack);
    }

    /// <summary>
    /// Clears the list, then adds the unit's abilities.
    /// </summary>
    public void GetAbilities(List<MkAttack> abilities)
    {
        abilities.Clear();
        abilities.AddRange(Character.Abilities);
    }

    public MkAbilitySnapshot GetAbilitySnapshot(MkAttack attack)
    {
        int i = StatSnapshot.FindAbilityIndex(attack);
        return i < 0 ? default(MkAbilitySnapshot) : StatSnapshot.Abilities[i];
    }

    public Vector3 GetIndicatorPlanePoint()
    {
        return transform.position;
    }

    private Vector3 ToWorld(MkVector2 grid)
    {
        Vector3 world = aStar.GridToWorld(grid);
        float terrainY;
        if (GveGame.GetTerrainY(world, out terrainY))
        {
            world.y = terrainY;
        }
        return world;
    }

    public override string ToString()
    {
        return "GveCharacter " + Character;
    }
}
