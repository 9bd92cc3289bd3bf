// Stand-in for the game's sound player (GveSoundManager): nothing is heard; it keeps what it was asked to play.
using System.Collections.Generic;

public class GveSoundManager
{
    /// <summary>The sounds asked for, oldest first, with their delays in seconds.</summary>
    public readonly List<(string name, float delay)> Played = new List<(string, float)>();

    public void PlayGeneral(string name, float delay)
    {
        Played.Add((name, delay));
    }
}
