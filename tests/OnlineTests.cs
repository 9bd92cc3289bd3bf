/*
 * Compares online play with offline play through the UI. An online match names the opponent, sends
 * the locked-in team, registers a server match state and wires the core game's send callbacks, and
 * an offline match does none of these. Field reads a private instance field by name on the
 * object's runtime type, which lets the tests inspect those callbacks. The debug test sets a
 * static flag and restores it in finally, because otherwise the flag would stay on for later
 * tests.
 */
using System.Reflection;
using Mk.Common.Server;
using UnityEngine.UI;
using Xunit;

public class OnlineTests : Host
{
    private static Text TextOf(string name) => Find(name).GetComponent<Text>();

    private static object Field(object o, string name) => o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);

    private static GveGame Play(string button)
    {
        Click(button);
        Frames(2);
        return GveGame.GetGame();
    }

    [Fact]
    public void OnlineMatchNamesTheOpponentFromTeamSelectOnToTheUnits()
    {
        GveGame game = Play("TextButtonPlayOnline");
        Assert.NotNull(Find("PanelTeamSelect"));
        // The opponent's label is built from the second slot's user id.
        Assert.Equal("Player" + game.GameInfo.Slots[1].UserId, TextOf("TextOpponentName").text);
        Assert.NotNull(Find("ImageLeagueIcon"));
        Assert.True(TextOf("TextNetwork").enabled);
        string[] team = { "Orc", "Warlock", "Ranger" };
        for (int i = 0; i < team.Length; i++)
        {
            Click("ButtonChooser" + team[i]);
            Click("ButtonUnit" + i);
        }
        Click("TextButtonLockIn");
        Frames(10);
        Assert.True(game.CharactersAreReady);
        // The first message sent lists the locked-in team in slot order.
        Assert.Equal("Team 0 Orc Warlock Ranger", PhotonNetwork.Sent[0]);
        Assert.Equal(3, game.enemyTeamUnits.Count);
        Assert.NotNull(Find("PanelOpponentInfo"));
        // The finished setup also records the game among the service's recently played games.
        Assert.Contains(game.GameInfo, MkServerGames.GameService.Service.RecentlyPlayed);
    }

    [Fact]
    public void OnlyOnlineAdvancesTheServerAndSendsAndShowsTheOpponent()
    {
        GveGame game = Play("TextButtonPlayOnline");
        Assert.Equal(MkMatchState.TeamSelect, MkServerGames.MatchStates[game.GameInfo.GameId]);
        object core = Field(game, "game");
        // Only an online game has the flush and send-to-others callbacks set.
        Assert.NotNull(Field(core, "sendFlush"));
        Assert.NotNull(Field(core, "sendMessageToOthers"));
        // A changed profile without a league hides the icon.
        long opponent = game.GameInfo.Slots[1].UserId;
        MkServerUsers.UserService.Service.SetUserProfile(new MkUserProfile { UserId = opponent, Name = "Renamed", League = 0 });
        // One frame is enough for the profile change to reach the name label.
        Frames(1);
        Assert.Equal("Renamed", TextOf("TextOpponentName").text);
        Assert.Null(Find("ImageLeagueIcon"));

        // The online game is ended first so that the offline Play starts a new one, which has no
        // server state, no send callbacks, no opponent panel and a disabled network label.
        GveGame.EndMultiplayerGame();
        game = Play("TextButtonPlay");
        Assert.False(MkServerGames.MatchStates.ContainsKey(game.GameInfo.GameId));
        core = Field(game, "game");
        Assert.Null(Field(core, "sendFlush"));
        Assert.Null(Field(core, "sendMessageToOthers"));
        Assert.Null(Find("PanelOpponentInfo"));
        Assert.False(TextOf("TextNetwork").enabled);
    }

    [Fact]
    public void DebugClockPanelShowsBufferAndPingAndLetsTheSlotsUnderItTakeClicks()
    {
        GveGameController.DbgShowDbgStrings = true;
        try
        {
            Play("TextButtonPlayOnline");
            Click("ButtonChooserOrc");
            Click("ButtonUnit0");
            Click("ButtonChooserWarlock");
            Click("ButtonUnit1");
            // Slot clicks still land while the debug panel is shown, placing Orc and Warlock.
            Frames(2);
            Assert.Equal("Orc", Find("ButtonUnit0").GetComponentInChildren<Text>().text);
            Assert.Equal("Warlock", Find("ButtonUnit1").GetComponentInChildren<Text>().text);
            // The buffer label holds two whole numbers, possibly padded with spaces, and the ping
            // label matches PhotonNetwork.GetPing once trimmed.
            Assert.Matches(@"^ *\d+ +\d+$", TextOf("TextBufferMs").text);
            Assert.Equal(PhotonNetwork.GetPing().ToString(), TextOf("TextServerPingMs").text.Trim());
        }
        finally
        {
            GveGameController.DbgShowDbgStrings = false;
        }
    }
}
