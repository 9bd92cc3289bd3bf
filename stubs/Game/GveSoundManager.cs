// Stand-in for the game's sound player (GveSoundManager): nothing is heard; a sound counts as played once
// its delay has passed, at the player's Update.
using System.Collections.Generic;
using Mk.Common;

public class GveSoundManager
{
    private readonly List<(string name, long tPlay)> pending = new List<(string, long)>();

    /// <summary>The sounds played, oldest first.</summary>
    public readonly List<string> Played = new List<string>();

    public void PlayGeneral(string name, float delay)
    {
        pending.Add((name, MkUtil.TimeElapsedMs + (long)(delay * 1000)));
    }

    public void Update()
    {
        foreach ((string name, long tPlay) sound in pending.FindAll(p => p.tPlay <= MkUtil.TimeElapsedMs))
        {
            Played.Add(sound.name);
            pending.Remove(sound);
        }
    }
}
