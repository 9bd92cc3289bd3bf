// Stand-in for the renderers of fog of war (GveFOW), effects (GveEffect) and drops (GveDrop): no drawing;
// each keeps what it was told to draw so that it can be observed.
using System.Collections.Generic;
using Mk.Common.Gamecore;
using UnityEngine;

public class GveFOW
{
    public struct Observer { public Vector3 Position; public float Range; public bool TrueSight; }

    private readonly List<Observer> observers = new List<Observer>();
    public bool IsInitShaderDone { get; private set; }
    /// <summary>The observers of the last UpdateFowShaders.</summary>
    public List<Observer> Observers { get; private set; } = new List<Observer>();

    public void InitFowShader() { IsInitShaderDone = true; }
    public void ClearObservers() { observers.Clear(); }
    public void AddObserver(Vector3 position, float range, bool trueSight) { observers.Add(new Observer { Position = position, Range = range, TrueSight = trueSight }); }
    public void UpdateFowShaders() { Observers = new List<Observer>(observers); }
}

/// <summary>An ability's effect on the map from its start to its end; Play is its hit.</summary>
public class GveEffect
{
    public static readonly List<GveEffect> Live = new List<GveEffect>();
    public static long TRender { get; private set; }

    public MkId Id;
    public MkAttack Attack;
    public Vector3 Position;
    public int NPlays;

    public static void Start(MkId id, MkAttack attack, Vector3 position) { Live.Add(new GveEffect { Id = id, Attack = attack, Position = position }); }

    public static void Play(MkId id, Vector3 position)
    {
        GveEffect effect = Live.Find(e => e.Id.Equals(id));
        if (effect != null)
        {
            effect.Position = position;
            effect.NPlays++;
        }
    }

    public static void End(MkId id) { Live.RemoveAll(e => e.Id.Equals(id)); }
    public static void UpdateRefreshAll(long tRender) { TRender = tRender; }
    public static void ReleaseResources() { Live.Clear(); }

    /// <summary>An effect lights the area it strikes.</summary>
    public static void UpdateFOWAll(long tRender, GveFOW fow)
    {
        foreach (GveEffect effect in Live.FindAll(e => e.Attack.Radius > 0f)) fow.AddObserver(effect.Position, effect.Attack.Radius, false);
    }
}

public static class GveDrop
{
    /// <summary>From the last Drops action.</summary>
    public static MkGameAction2Drops Shown { get; private set; }
    public static void Show(MkGameAction2Drops drops) { Shown = drops; }
    public static void ReleaseResources() { Shown = null; }
}
