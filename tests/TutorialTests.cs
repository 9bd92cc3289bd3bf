/*
 * Checks the tutorial's input holds, its marker and arrow, and its combat steps, reading private
 * GveGame state through reflection. The constructor runs afresh for each test: it starts the
 * tutorial, walks the first hints while filling three slots, locks in and waits until characters
 * are ready, so both tests begin in combat. Call invokes a private instance method by name and Get
 * reads a private field. Held builds on Call to read a private tutorial-disable property through
 * its getter.
 */
using System;
using System.Linq;
using System.Reflection;
using Mk.Common.Gamecore;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class TutorialTests : Host
{
    private readonly GveGame game;

    public TutorialTests()
    {
        Click("TextButtonTutorial");
        game = GveGame.GetGame();
        Assert.StartsWith("Choose a unit", Hint);
        string[] team = { "Orc", "Warlock", "Ranger" };
        for (int i = 0; i < team.Length; i++)
        {
            Click("ButtonChooser" + team[i]);
            Click("ButtonUnit" + i);
            if (i == 0)
            {
                Assert.StartsWith("These are your", Hint);
                // Dismissing the first hint moves on to the fill hint.
                Click("TextButton");
                Assert.StartsWith("Fill every slot", Hint);
            }
        }
        Frames(2);
        // Once all slots are filled, no hint is shown.
        Assert.Null(Hint);
        Click("TextButtonLockIn");
        RunUntil(() => game.CharactersAreReady, 30);
    }

    /// <summary>
    /// The arrow counts as shown when its first child is active.
    /// </summary>
    private static bool ArrowShown => Find("Arrow").transform.GetChild(0).gameObject.activeSelf;
    /// <summary>
    /// Null when no hint panel exists.
    /// </summary>
    private static string Hint => Find("TextHint")?.GetComponent<Text>().text;

    private T Call<T>(string name, params object[] args) => (T)typeof(GveGame).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(game, args);
    private T Get<T>(string name) => (T)typeof(GveGame).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(game);
    /// <summary>
    /// The argument is the property's suffix, e.g. Held("LongPress") calls
    /// get_IsTutorialDisableLongPress.
    /// </summary>
    private bool Held(string what) => Call<bool>("get_IsTutorialDisable" + what);

    private static void RunUntil(Func<bool> done, int maxFrames)
    {
        for (int i = 0; i < maxFrames && !done(); i++) StandIn.RunFrame();
        Assert.True(done());
    }

    [Fact]
    public void StepRules()
    {
        string[] inputs = { "UnitSelect", "LongPress", "AbilityTrigger" };
        // All three inputs are held at first and released once IsTutorial is cleared, so the holds
        // depend on that flag; after 95 frames only long press stays held.
        Assert.All(inputs, i => Assert.True(Held(i)));
        game.GameInfo.IsTutorial = false;
        Assert.All(inputs, i => Assert.False(Held(i)));
        game.GameInfo.IsTutorial = true;
        Frames(95);
        Assert.Equal(new[] { false, true, false }, inputs.Select(Held));
        Assert.True(Call<bool>("TutorialIsMarkerOnScreen"));
        Assert.False(ArrowShown);
        // A pan leaves the marker off screen.
        StandIn.SetMouse(640, 360);
        StandIn.SetMouseButton(true);
        // The drag moves in three one-frame steps before release, and ten frames later the marker
        // is off screen with the arrow shown.
        foreach (int x in new[] { 620, 300, 0 }) { StandIn.SetMouse(x, 360); Frames(1); }
        StandIn.SetMouseButton(false);
        Frames(10);
        Assert.False(Call<bool>("TutorialIsMarkerOnScreen"));
        Assert.True(ArrowShown);
        // Only the first enemy stands in sight of this team's castle.
        Assert.Equal(new[] { 1, 0, 0 }, new[] { "VisibleLiveEnemies", "DeadEnemies", "DeadTeammates" }.Select(c => Call<int>("TutorialCount" + c)));
    }

    [Fact]
    public void TutorialLeadsThroughTheFirstEnemysDeathToTheNextStep()
    {
        Assert.Equal(3, game.enemyTeamUnits.Count);
        Frames(85);
        // At 85 frames the combat step is still 0; ten frames later the prior step reads 1, with
        // the target indicator and its hint in place.
        Assert.Equal(0, Get<int>("tutorialCombatStep"));
        Frames(10);
        Assert.Equal(1, Get<int>("priorTutorialCombatStep"));
        Assert.NotNull(Get<GveUI_TargetSpinner>("tutorialUITargetIndicator"));
        Assert.StartsWith("Defeat the marked enemy", Hint);
        GveCharacter first = game.enemyTeamUnits[0];
        MkGame core = Get<MkGame>("game");
        int frame = 0;
        RunUntil(() =>
        {
            // On every 30th frame, starting with the first, each teammate casts its first
            // unit-targeted ability at the first enemy until that enemy dies.
            if (frame++ % 30 == 0)
                foreach (MkCharacter unit in game.thisTeamUnits.Select(u => u.Character))
                    core.SendTriggerAbility(unit, unit.Abilities.First(a => a.TargetType == MkAttackTargetType.Unit), 0, first.Character, default);
            return first.IsDead;
        }, 30 * 90);
        Frames(2);
        // The death advances both step fields to 2 and moves the indicator onto the second enemy's
        // grid cell.
        Assert.Equal(2, Get<int>("tutorialCombatStep"));
        Assert.Equal(2, Get<int>("priorTutorialCombatStep"));
        Assert.Equal(1, Call<int>("TutorialCountDeadEnemies"));
        Assert.Equal(game.enemyTeamUnits[1].GridPosition, game.AStar.WorldToGrid(Get<GveUI_TargetSpinner>("tutorialUITargetIndicator").transform.position));
    }
}
