/*
 * Drives the game controller from a script read on standard input. The switches are applied first,
 * then the controller object is created and one frame runs before the first command is read. Each
 * later line names one command. Commands that change the mouse, touches, scroll or the Back key
 * also run one frame so the change is acted on. A failing line prints its error, and reading goes
 * on.
 */
using System;
using System.Globalization;
using UnityEngine;

// The host: does the engine's part. It creates the game controller as the first scene would, then reads
// commands from standard input, one a line, runs frames and prints the log and the screen as text.
public static class Program
{
    /// <summary>
    /// Parses with the invariant culture so "0.5" reads the same whatever the machine's locale.
    /// </summary>
    private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    public static int Main(string[] args)
    {
        for (int i = 0; i < args.Length; i++)
        {
            // Must come before the controller is created, because its CloudFolder field
            // initializer reads persistentDataPath. A repeated switch keeps the last value.
            if (args[i] == "--data" && i + 1 < args.Length) Application.persistentDataPath = args[i + 1];
            // Set before the controller exists, since its Start reads this flag when it builds the
            // debug text.
            if (args[i] == "--dbg") GveGameController.DbgShowDbgStrings = true;
        }
        new GameObject("GameController").AddComponent<GveGameController>();
        StandIn.RunFrame();
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            string[] a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Blank lines and lines starting with # are skipped.
            if (a.Length == 0 || a[0].StartsWith("#")) continue;
            try
            {
                switch (a[0])
                {
                    case "frames":
                        // A count of zero or less runs no frame.
                        for (int i = int.Parse(a[1]); i > 0; i--) StandIn.RunFrame();
                        break;
                    case "click":
                        if (!StandIn.Click(a[1])) Console.WriteLine("no active object " + a[1]);
                        break;
                    case "down":
                    case "move":
                        StandIn.SetMouse(F(a[1]), F(a[2]));
                        // "move" only places the pointer, while "down" also presses the button.
                        if (a[0] == "down") StandIn.SetMouseButton(true);
                        StandIn.RunFrame();
                        break;
                    case "up":
                        StandIn.SetMouseButton(false);
                        StandIn.RunFrame();
                        break;
                    case "touch":
                        // An odd trailing number is dropped: "touch 1 2 3" has 4 parts, so (4 - 1)
                        // / 2 = 1 point at (1, 2).
                        Vector2[] p = new Vector2[(a.Length - 1) / 2];
                        for (int i = 0; i < p.Length; i++) p[i] = new Vector2(F(a[1 + 2 * i]), F(a[2 + 2 * i]));
                        StandIn.SetTouches(p);
                        StandIn.RunFrame();
                        break;
                    case "release":
                        // With no points, the touches end.
                        StandIn.SetTouches();
                        StandIn.RunFrame();
                        break;
                    case "scroll":
                        StandIn.Scroll(F(a[1]));
                        StandIn.RunFrame();
                        break;
                    case "back":
                        StandIn.PressEscape();
                        StandIn.RunFrame();
                        break;
                    case "dump":
                        Console.Write(StandIn.Dump());
                        break;
                    default:
                        Console.WriteLine("commands: frames N, click NAME, down X Y, move X Y, up, touch X0 Y0 [X1 Y1], release, scroll D, back, dump");
                        break;
                }
            }
            catch (Exception e)
            {
                // A missing argument or a bad number lands here, and the loop reads the next line.
                Console.WriteLine("error: " + e);
            }
        }
        return 0;
    }
}
