// Stand-in for Photon PUN (PhotonNetwork), the relay of a match's messages: while connected it keeps what
// this client sends to the others and hands it to the room's other player, whose answers wait for this
// client. The ping is a fixed latency per connection.
using System;
using System.Collections.Generic;

public static class PhotonNetwork
{
    private static int nConnections, pingMs;

    /// <summary>The room's other player: gets each message to the others and gives its answer, or null.</summary>
    public static Func<string, string> Others;
    public static readonly List<string> Sent = new List<string>();
    /// <summary>The answers of the others, until this client takes them.</summary>
    public static readonly Queue<string> Received = new Queue<string>();

    public static bool IsConnected { get; private set; }

    public static void Connect()
    {
        IsConnected = true;
        pingMs = new Random(++nConnections).Next(30, 150);
        Sent.Clear();
        Received.Clear();
    }

    public static void Disconnect() { IsConnected = false; }

    /// <summary>The round trip to the server in ms; 0 while not connected.</summary>
    public static int GetPing() => IsConnected ? pingMs : 0;

    public static void SendToOthers(string message)
    {
        Sent.Add(message);
        string answer = Others?.Invoke(message);
        if (answer != null) Received.Enqueue(answer);
    }
}
