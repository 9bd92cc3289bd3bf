/*
 * Drives the game through its UI and frame loop to check a full offline match, the refusals of
 * GveGame.StartGame, the caps on random teams, the team-select countdown and slot rules, and
 * action playback with clock sync. Play clicks the play button and runs two frames before it reads
 * the current game. FillTeamAndLockIn places three named units into slots 0 to 2 and then locks
 * in. RunUntil advances one frame at a time until a condition holds or a frame limit runs out,
 * then asserts the condition, so a stalled game fails instead of hanging.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Mk.Common.Gamecore;
using Mk.Common.Json;
using Mk.Common.Server;
using Mk.Common.Util;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class MatchTests : Host
{
    private static string TextOf(string name) => Find(name).GetComponent<Text>().text;

    private GveGame Play()
    {
        Click("TextButtonPlay");
        Frames(2);
        return GveGame.GetGame();
    }

    private static void FillTeamAndLockIn()
    {
        string[] team = { "Orc", "Warlock", "Ranger" };
        for (int i = 0; i < team.Length; i++)
        {
            // Each unit is chosen first and then placed by clicking its slot, so slot i ends up
            // labelled team[i].
            Click("ButtonChooser" + team[i]);
            Click("ButtonUnit" + i);
        }
        Assert.Equal(team, Enumerable.Range(0, 3).Select(i => Find("ButtonUnit" + i).GetComponentInChildren<Text>().text));
        Click("TextButtonLockIn");
    }

    private static void RunUntil(Func<bool> done, int maxFrames)
    {
        // The condition is checked before each frame, so no frame runs once it holds; limits are
        // written as 30 times a count, e.g. 30 * 120 allows 3600 frames.
        for (int i = 0; i < maxFrames && !done(); i++) StandIn.RunFrame();
        Assert.True(done());
    }

    [Fact]
    public void MatchFromLaunchThroughTeamSelectToDefeatAndBack()
    {
        GveGame game = Play();
        // Starting play must have removed the launch panel.
        Assert.False(Find("PanelLaunch") != null);
        Assert.Equal("90", TextOf("TextCountdown"));
        FillTeamAndLockIn();
        RunUntil(() => game.CharactersAreReady, 30);
        Assert.Equal(3, game.thisTeamUnits.Count);
        Assert.Equal(3, game.enemyTeamUnits.Count);
        // This team's units are expected on the negative-x side of the field.
        Assert.All(game.thisTeamUnits, u => Assert.True(u.transform.position.x < 0));
        Assert.NotNull(Find("ButtonAbilityCataclysm_Orc"));
        Assert.Null(Find("PanelTeamSelect"));
        // Idle, this team loses to the AI.
        RunUntil(() => Find("PanelVictoryDefeat") != null, 30 * 120);
        Assert.Equal("Defeat", TextOf("TextVictoryDefeat"));
        Assert.True(game.IsGameWon);
        Click("TextButtonContinue");
        // Continue tears the game down and returns to the launch screen, and a second Play must
        // then start a game again.
        Assert.Null(GveGame.GetGame());
        Assert.NotNull(Find("PanelLaunch"));
        Assert.Null(Find("CanvasScreenCombat"));
        Assert.NotNull(Play());
    }

    [Fact]
    public void StartGameRefusals()
    {
        MkDbGame Info(long gameId, long slot0)
        {
            MkDbGame info = new MkDbGame { GameId = gameId };
            info.Slots.Add(new MkDbGame.Slot { UserId = slot0 });
            info.Slots.Add(new MkDbGame.Slot());
            return info;
        }
        Click("TextButtonPlay");
        // The Play click starts a game, so it is ended here and the refusals below run with no
        // game current.
        GveGame.EndMultiplayerGame();
        long me = MkLogin.CurrentUser.UserId;
        // Each of the next three calls breaks one rule (a fifth argument of -1, a first slot that
        // is not the current user, a game id of 0), and none of them may leave a game behind.
        Assert.Throws<ArgumentException>(() => GveGame.StartGame(Controller, Info(5, me), MkLogin.CurrentUser, true, -1, null));
        Assert.Throws<ArgumentException>(() => GveGame.StartGame(Controller, Info(5, me + 1), MkLogin.CurrentUser, true, 0, null));
        Assert.Throws<ArgumentException>(() => GveGame.StartGame(Controller, Info(0, me), MkLogin.CurrentUser, true, 0, null));
        Assert.Null(GveGame.GetGame());
        Assert.NotNull(GveGame.StartGame(Controller, Info(5, me), MkLogin.CurrentUser, true, 0, null));
        // Once a game is running, a second start is refused with InvalidOperationException, not
        // ArgumentException.
        Assert.Throws<InvalidOperationException>(() => GveGame.StartGame(Controller, Info(6, me), MkLogin.CurrentUser, true, 0, null));
    }

    [Fact]
    public void PickRandomTeamCaps()
    {
        // The catalogue with its first two entries appended again, so the list holds duplicates.
        List<MkCharacter> all = MkCharacter.Catalogue.Concat(MkCharacter.Catalogue.Take(2)).ToList();
        Assert.Equal(3, GveGame.PickRandomTeam(all, 3).Count);
        // The result is capped: asking 7 of this list gives 5, a two-entry list gives 2 for a
        // request of 3, and an empty list gives none.
        Assert.Equal(5, GveGame.PickRandomTeam(all, 7).Count);
        Assert.Equal(2, GveGame.PickRandomTeam(all.Take(2).ToList(), 3).Count);
        Assert.Empty(GveGame.PickRandomTeam(new List<MkCharacter>(), 3));
        // The first element is unchanged, so the picks did not reorder the passed list at that
        // position.
        Assert.Equal(MkCharacter.Catalogue[0], all[0]);
    }

    [Fact]
    public void CountdownRoundsUpAndTurnsToRedTenths()
    {
        Play();
        Text countdown = Find("TextCountdown").GetComponent<Text>();
        RunUntil(() => countdown.text.Contains('.'), 30 * 85);
        // Below ten the display switches to tenths, starting at 9.9, in red at double scale.
        Assert.Equal("9.9", countdown.text);
        Assert.Equal(Color.red, countdown.color);
        Assert.Equal(2f, countdown.rectTransform.localScale.x);
        // With no picks and no lock-in, the countdown running out still yields a full team of
        // three.
        RunUntil(() => GveGame.GetGame().CharactersAreReady, 30 * 12);
        Assert.Equal(3, GveGame.GetGame().thisTeamUnits.Count);
    }

    [Fact]
    public void TeamSelectSlotRules()
    {
        GveGame game = Play();
        string Slot(int i) => Find("ButtonUnit" + i).GetComponentInChildren<Text>().text;
        Click("ButtonUnit0");
        // Clicking a slot with no unit chosen leaves it empty.
        Assert.Equal("+", Slot(0));
        Click("ButtonChooserOrc");
        Click("ButtonUnit0");
        Click("ButtonUnit1");
        // A chosen unit is placed once, and the next slot click leaves slot 1 empty.
        Assert.Equal(new[] { "Orc", "+" }, new[] { Slot(0), Slot(1) });
        Click("ButtonUnit0");
        // Clicking a filled slot empties it again.
        Assert.Equal("+", Slot(0));
        Click("ButtonChooserGolem");
        // Choosing Golem opens the unlock panel, and the slot click that follows places nothing
        // but shows a hint.
        Assert.NotNull(Find("PanelUnlock"));
        Click("ButtonUnit0");
        Assert.Equal("+", Slot(0));
        Assert.NotNull(Find("PanelDialogHint"));
        // With slots still empty, lock-in stays disabled.
        Assert.False(Find("TextButtonLockIn").GetComponent<GveUI_TextButton>().IsEnabled);
    }

    [Fact]
    public void PlaybackRulesAndClockBounds()
    {
        GveGame game = Play();
        // An unknown id is refused, and a point off the terrain reports false with y set to NaN.
        Assert.Throws<ArgumentException>(() => game.IdToCharacter(new MkId(999)));
        Assert.False(GveGame.GetTerrainY(new Vector3(500f, 0f, 0f), out float y));
        Assert.True(float.IsNaN(y));
        Assert.True(GveGame.GetTerrainY(new Vector3(10f, 5f, 10f), out y));
        Assert.Equal(0f, y);
        // An unknown action type is logged and skipped; playback goes on.
        MkGame core = (MkGame)typeof(GveGame).GetField("game", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(game);
        var queue = (Queue<MkGameAction2>)typeof(MkActionReader).GetField("queue", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(core.ActionReader);
        queue.Enqueue(new MkGameAction2((MkGameAction2Type)99));
        FillTeamAndLockIn();
        Frames(5);
        // After lock-in and five frames, the injected action is gone from the queue and setup has
        // still completed.
        Assert.DoesNotContain(queue, a => (int)a.ActionType == 99);
        Assert.True(game.CharactersAreReady);

        MkClockSync clock = new MkClockSync(5f, 30f);
        // Traced: the first update returns its second argument, 900, and records it as the start;
        // at 1050 render time moves on fifty ms to 950; at 1200 the 1100 it would reach is held at
        // the third argument, 1000; with the bounds moved to 1100 and 1200 it is raised to 1100,
        // leaving BufferMs 1200 - 1100 = 100.
        Assert.Equal(900, clock.Update(1000, 900, 1000, false));
        Assert.Equal(900, clock.TRenderStartGame);
        Assert.Equal(950, clock.Update(1050, 900, 1000, false));
        Assert.Equal(1000, clock.Update(1200, 900, 1000, false));
        Assert.Equal(1100, clock.Update(1210, 1100, 1200, false));
        Assert.Equal(100, clock.BufferMs);
        Assert.Equal(0, clock.MinBufferMs);
    }
}
