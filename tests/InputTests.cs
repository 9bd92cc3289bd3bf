using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class InputTests : Host
{
    private readonly GveGame game;

    public InputTests()
    {
        Click("TextButtonPlay");
        string[] team = { "Orc", "Warlock", "Ranger" };
        for (int i = 0; i < team.Length; i++)
        {
            Click("ButtonChooser" + team[i]);
            Click("ButtonUnit" + i);
        }
        Click("TextButtonLockIn");
        game = GveGame.GetGame();
        Frames(15);
        Assert.True(game.CharactersAreReady);
    }

    private static Vector3 CameraAt => Camera.main.transform.position;
    private static string Label(string name) => Find(name)?.GetComponentInChildren<Text>().text;
    /// <summary>
    /// A selected unit's button label is in brackets, as "[Orc]"; this lists those labels.
    /// </summary>
    private static string[] Selected => Enumerable.Range(0, 3).Select(i => Label("ButtonUnit" + i)).Where(t => t.StartsWith("[")).ToArray();

    private static void Drag(params Vector2[] points)
    {
        StandIn.SetMouse(points[0].x, points[0].y);
        StandIn.SetMouseButton(true);
        foreach (Vector2 p in points) { StandIn.SetMouse(p.x, p.y); StandIn.RunFrame(); }
        StandIn.SetMouseButton(false);
        StandIn.RunFrame();
    }

    private static Vector2 ScreenOf(GveCharacter unit) => Camera.main.WorldToScreenPoint(unit.transform.position);

    /// <summary>
    /// Invokes a non-public instance method of GveGame by name with no arguments.
    /// </summary>
    private object Call(string method) => typeof(GveGame).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(game, null);

    [Fact]
    public void PanFlingAndZoom()
    {
        Vector3 start = CameraAt;
        // Dragging 220 pixels to the right moves the camera left, and it keeps moving for a while
        // after release.
        Drag(new Vector2(640, 360), new Vector2(660, 360), new Vector2(760, 360), new Vector2(860, 360));
        Vector3 released = CameraAt;
        Assert.True(released.x < start.x);
        Frames(10);
        Assert.True(CameraAt.x < released.x);
        float height = CameraAt.y;
        StandIn.Scroll(1);
        Frames(2);
        Assert.True(CameraAt.y < height);
        // The two touches spread from 80 to 480 pixels apart, which lowers the camera by more than
        // 5.
        StandIn.SetTouches(new Vector2(600, 360), new Vector2(680, 360));
        Frames(1);
        StandIn.SetTouches(new Vector2(400, 360), new Vector2(880, 360));
        Frames(2);
        StandIn.SetTouches();
        Frames(2);
        Assert.True(CameraAt.y < height - 5);
    }

    [Fact]
    public void TapSweepAndRectSelect()
    {
        Assert.Equal(3, Selected.Length);
        Vector2 orc = ScreenOf(game.thisTeamUnits[0]);
        // A press and release on one point with no movement selects just that unit.
        Drag(orc);
        Assert.Equal(new[] { "[Orc]" }, Selected);
        Assert.Null(Find("ButtonAbilityFireball_Warlock"));
        // A tap on empty ground clears the selection.
        Drag(new Vector2(200, 650));
        Assert.Empty(Selected);
        Click("ButtonSweepSelect");
        Assert.Equal("Sweep on", Label("ButtonSweepSelect"));
        Drag(orc + new Vector2(-60, -60), orc, orc + new Vector2(200, 200));
        Assert.Equal(3, Selected.Length);
        Assert.Null(Find("SweepSelectImage"));
        // Touches 15 pixels to each side of the Orc show SweepSelectImage while held; on release,
        // only the Orc is selected.
        StandIn.SetTouches(orc + new Vector2(-15, -15), orc + new Vector2(15, 15));
        Frames(2);
        Assert.NotNull(Find("SweepSelectImage"));
        StandIn.SetTouches();
        Frames(2);
        Assert.Equal(new[] { "[Orc]" }, Selected);
    }

    [Fact]
    public void UnitButtonsClickDragBandAndLongPress()
    {
        Click("ButtonUnit1");
        Assert.Equal(new[] { "[Warlock]" }, Selected);
        // Dragging across the unit buttons from the first to the last selects all three.
        Drag(StandIn.Center(Find("ButtonUnit0")), StandIn.Center(Find("ButtonUnit2")) + new Vector2(0, 40));
        Assert.Equal(3, Selected.Length);
        // A press held for 12 frames, at the Ranger button's x and a y of 100, selects only the
        // Ranger and opens its stats.
        StandIn.SetMouse(StandIn.Center(Find("ButtonUnit2")).x, 100);
        StandIn.SetMouseButton(true);
        Frames(12);
        StandIn.SetMouseButton(false);
        Frames(1);
        Assert.Equal(new[] { "[Ranger]" }, Selected);
        Assert.Contains("Ranger", Label("PanelStats"));
        Click("TextButtonCloseStats");
        Assert.Null(Find("PanelStats"));
    }

    [Fact]
    public void AbilityTargetingTriggersInTheCoreAndMinimapPans()
    {
        GveCharacter orc = game.thisTeamUnits[0];
        Click("ButtonAbilityCataclysm_Orc");
        Assert.Equal("Aim Cataclysm_Orc", Label("TextTargeting"));
        // The drag places the ability, which stays locked for casting until the core has handled
        // it; ten frames later it has (UiStateCount 1), and the lock is gone.
        Drag(new Vector2(640, 500), new Vector2(660, 520));
        Assert.Null(Find("TextTargeting"));
        Assert.True(orc.IsAbilityLockedForCast(orc.Character.Abilities[0]));
        Frames(10);
        Assert.Equal(1, orc.StatSnapshot.UiStateCount);
        Assert.False(orc.IsAbilityLockedForCast(orc.Character.Abilities[0]));
        Vector3 before = CameraAt;
        Vector2 map = StandIn.Center(Find("MiniMap"));
        // A drag 80 pixels right of the minimap's centre pans the camera 80 to 120 in x within 15
        // frames.
        Drag(map + new Vector2(80, 0));
        Frames(15);
        Assert.InRange(CameraAt.x - before.x, 80f, 120f);
    }

    [Fact]
    public void ModeRules()
    {
        StandIn.SetMouse(640, 500);
        Call("UIStartPan");
        // Reflection wraps the thrown exception in TargetInvocationException, so the lambda
        // rethrows the inner one for Assert.Throws to see.
        Assert.Throws<InvalidOperationException>(() => { try { Call("UIStartPan"); } catch (TargetInvocationException e) { throw e.InnerException; } });
        StandIn.SetTouches(new Vector2(600, 360), new Vector2(680, 360));
        // With the pan started and two touches down, UIDoPinchZoom throws as well.
        Assert.Throws<InvalidOperationException>(() => { try { Call("UIDoPinchZoom"); } catch (TargetInvocationException e) { throw e.InnerException; } });
        StandIn.SetTouches();
        Frames(2);
        // Targeting is cancelled by a press on other UI; a re-click on the same ability within 200 ms is dropped.
        Click("ButtonAbilityFireball_Warlock");
        Assert.NotNull(Find("TextTargeting"));
        Click("PanelUnitButtons");
        Assert.Null(Find("TextTargeting"));
        Click("ButtonAbilityFireball_Warlock");
        Assert.Null(Find("TextTargeting"));
        // At 30 frames a second, six frames are 200 ms, so the next click on the same ability
        // counts.
        Frames(6);
        Click("ButtonAbilityFireball_Warlock");
        Assert.NotNull(Find("TextTargeting"));
    }
}
