/*
 * Checks GveUI_DialogHint: when TriggerHint accepts a hint, how its show count and
 * do-not-show-again flag are kept through MkHints and the data folder, what closes it (OK, back,
 * auto-close, a done condition, its target going inactive) and where its panel goes around a
 * target. The constructor adds a back handler that counts the backs reaching it and then creates
 * the one hint dialog each test uses.
 */
using System;
using System.IO;
using Mk.Common.Json;
using Mk.Common.Server;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class HintTests : Host
{
    private readonly GveUI_DialogHint hints;
    private int backsBelow;

    public HintTests()
    {
        // Always returns true, and counts each back that reaches it, so a test can see whether the
        // hint took the back.
        Controller.OnBackHandlerAdd(() => ++backsBelow > 0);
        hints = GveUI_DialogHint.Create(Controller.DialogContext);
    }

    private static bool Shows(string text) => Find("TextHint")?.GetComponent<Text>().text == text;
    private static bool Checked => Find("ImageCheck") != null;

    /// <summary>
    /// An image on the top canvas, x and y in from its left and bottom edges, w by h in size, to
    /// serve as a hint target.
    /// </summary>
    private static RectTransform Target(float x, float y, float w, float h)
    {
        RectTransform rt = new GameObject("Target").AddComponent<Image>().rectTransform;
        rt.SetParent(GveGameController.GetGameController().TopCanvas.transform, false);
        rt.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, x, w);
        rt.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Bottom, y, h);
        return rt;
    }

    private static Rect CanvasRect(string name)
    {
        var c = new Vector3[4];
        ((RectTransform)Find(name).transform).GetWorldCorners(c);
        // World to canvas units: 720 / 800 = 0.9, so a world x of 360 is 400 canvas units.
        float s = 720 / 800f;
        return new Rect(c[0].x / s, c[0].y / s, (c[2].x - c[0].x) / s, (c[2].y - c[0].y) / s);
    }

    [Fact]
    public void OkClosesAndCountsAndDoNotShowAgainStopsIt()
    {
        var hint = new GveHint("Ok", "Read me") { ShowOK = true, ShowDoNotShowAgain = true, MaxNShows = 2 };
        Assert.True(hints.TriggerHint(hint));
        // While a hint is pending, a second trigger of it is refused.
        Assert.False(hints.TriggerHint(hint));
        Frames(1);
        Assert.True(Shows("Read me"));
        Assert.False(Checked);
        Click("TextButton");
        Assert.Null(Find("PanelDialogHint"));
        Assert.Equal(1, MkHints.Get("Ok").NShown);

        // The last showing before MaxNShows starts checked; unchecked, the hint keeps coming.
        Assert.True(hints.TriggerHint(hint));
        Frames(1);
        Assert.True(Checked);
        Click("CheckboxButtonDoNotShowAgain");
        Click("TextButton");
        Assert.True(hints.TriggerHint(hint));
        Frames(1);
        Assert.True(Checked);
        // Back closes the hint like OK, keeps the checked box and does not reach the handler
        // below.
        Back();
        Assert.Null(Find("PanelDialogHint"));
        Assert.Equal(0, backsBelow);
        Assert.True(MkHints.Get("Ok").DoNotShownAgain);
        Assert.False(hints.TriggerHint(hint));
    }

    [Fact]
    public void AutoClosesAfterItsSecondsUpToMaxNShows()
    {
        var hint = new GveHint("Auto", "Soon gone") { AutoCloseSeconds = 1 };
        Assert.True(hints.TriggerHint(hint));
        // At 30 frames a second, 31 frames are just over one second, yet the hint still shows; two
        // frames later it is gone.
        Frames(31);
        Assert.True(Shows("Soon gone"));
        Assert.Null(Find("TextButton"));
        Frames(2);
        Assert.Null(Find("PanelDialogHint"));
        Assert.False(hints.TriggerHint(hint));
    }

    [Fact]
    public void MinTimeBetweenShowsNeedsServerTimeAndIsKept()
    {
        RectTransform panelUnlock = Target(500, 300, 200, 100);
        MkLogin.SignOut();
        // Signed out, a hint with a minimum time between shows is refused, while one without it is
        // still accepted.
        Assert.False(hints.TriggerHint(GveHint.UnitIsLocked, panelUnlock, null));
        Assert.True(hints.TriggerHint(new GveHint("NoInterval", "x") { AutoCloseSeconds = 1 }));
        MkLogin.SignIn();
        Assert.True(hints.TriggerHint(GveHint.UnitIsLocked, panelUnlock, null));
        Frames(1);
        Click("TextButton");
        Assert.True(Shows("x"));
        Assert.False(hints.TriggerHint(GveHint.UnitIsLocked, panelUnlock, null));

        // Another run reads the record back from the data folder.
        string path = Application.persistentDataPath;
        Application.persistentDataPath = path + "-other";
        Assert.Equal(0, MkHints.Get("UnitIsLocked").NShown);
        Application.persistentDataPath = path;
        MkDbHint dbHint = MkHints.Get("UnitIsLocked");
        Assert.Equal(1, dbHint.NShown);
        // Moving the last-shown time back by the minimum interval lets the hint trigger again.
        dbHint.TLastShownMs -= GveHint.UnitIsLocked.MinTBetweenShowMS;
        Assert.True(hints.TriggerHint(GveHint.UnitIsLocked, panelUnlock, null));
    }

    [Fact]
    public void ClosesWhenActionDoneOrTargetGoneAndBackClosesOnlyOkOrSkip()
    {
        // With no hint open, back reaches the handler below.
        Back();
        Assert.Equal(1, backsBelow);
        bool done = false;
        RectTransform chooser = Target(0, 0, 400, 800);
        // A hint with a done condition is not closed by back (backsBelow stays 1), and its
        // highlight lets the pointer through to the target; it closes on the first frame the
        // condition is true.
        Assert.True(hints.TriggerHint(GveHint.TutorialTeamSelect_ChooseFirstUnit, chooser, () => done));
        Frames(1);
        Back();
        Assert.Equal(1, backsBelow);
        Assert.True(Shows(GveHint.TutorialTeamSelect_ChooseFirstUnit.Text.V));
        Assert.False(Find("ImageHighlightTarget").GetComponent<Image>().raycastTarget);
        done = true;
        Frames(1);
        Assert.Null(Find("PanelDialogHint"));
        Assert.Equal(1, MkHints.Get("TutorialTeamSelect_ChooseFirstUnit").NShown);

        // This hint has an OK button, but it also closes on the frame after its target GameObject
        // becomes inactive.
        GameObject slots = Target(500, 0, 600, 150).gameObject;
        Assert.True(hints.TriggerHint(GveHint.TutorialTeamSelect_ShowTeamSlots, slots, null));
        Frames(1);
        Assert.NotNull(Find("TextButton"));
        slots.SetActive(false);
        Frames(1);
        Assert.Null(Find("PanelDialogHint"));
    }

    [Fact]
    public void LayoutPutsTheTextOnTheLargestFreeSide()
    {
        var hint = new GveHint("Layout", "Look") { HasHighlightTarget = true, ShowOK = true, MaxNShows = 2 };
        RectTransform left = Target(0, 0, 400, 800);
        hints.TriggerHint(hint, left, null);
        Frames(1);
        Rect panel = CanvasRect("PanelHint");
        // With the target filling the left 400 units, the panel takes the full height to its
        // right.
        Assert.Equal(400, panel.xMin, 1);
        Assert.Equal(800, panel.height, 1);
        // The highlight reaches 15 units past the target's edge (415 against 400), while the right
        // fill starts at the edge itself.
        Assert.Equal(415, CanvasRect("ImageHighlightTarget").xMax, 1);
        Assert.Equal(400, CanvasRect("ImageFillRight").xMin, 1);
        Assert.Equal(800, CanvasRect("ImageFillRight").height, 1);
        Back();

        RectTransform top = Target(100, 600, 1200, 200);
        hints.TriggerHint(hint, top, null);
        Frames(1);
        panel = CanvasRect("PanelHint");
        // A target from 600 to 800 high leaves the most room below it, so the panel's top is at
        // 600.
        Assert.Equal(600, panel.yMax, 1);
        Assert.Equal(1066.5f, panel.width, 1);
        Back();

        hints.TriggerHint(GveHint.TutorialTeamSelect_FinishSelect, () => false);
        Frames(1);
        Assert.Equal(600, CanvasRect("PanelHint").yMin, 1);
        Assert.Null(Find("ImageFillLeft"));
        Assert.True(Find("PanelText").GetComponent<Image>().enabled);
    }
}
