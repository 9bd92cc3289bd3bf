using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Starts the program as the example host does, on a new scene.</summary>
public abstract class Host
{
    protected readonly GveGameController Controller;

    protected Host()
    {
        GveGame.EndMultiplayerGame();
        StandIn.Reset();
        Application.persistentDataPath = System.IO.Directory.CreateTempSubdirectory("gve").FullName;
        Controller = new GameObject("GameController").AddComponent<GveGameController>();
        Frames(2);
    }

    protected static void Frames(int n)
    {
        for (int i = 0; i < n; i++) StandIn.RunFrame();
    }

    protected static GameObject Find(string name) => StandIn.Find(name);

    /// <summary>
    /// Fails the test when no active object of that name can be clicked.
    /// </summary>
    protected static void Click(string name) => Assert.True(StandIn.Click(name), "no active " + name);

    protected static void Back()
    {
        StandIn.PressEscape();
        StandIn.RunFrame();
    }
}
