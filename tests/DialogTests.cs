/*
 * Checks GveUI_Dialog's OK and OK-cancel dialogs: each appears two frames after it is created,
 * formats its message with the given arguments, passes false for cancel or back and true for OK to
 * its close callback, and throws on a frame when the top canvas is inactive.
 */
using System.Collections.Generic;
using Mk.Common;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class DialogTests : Host
{
    /// <summary>
    /// Each close answer in the order received.
    /// </summary>
    private readonly List<bool> closed = new List<bool>();

    private string Message => Find("TextLabelMessage").GetComponent<Text>().text;

    [Fact]
    public void OkAndCancelCloseWithTheirAnswer()
    {
        GveUI_Dialog.CreateOkCancel(Controller.DialogContext, closed.Add, new MkUIString("Sell {0} for {1}?"), "sword", 5);
        Assert.Null(Find("PanelDialog"));
        Frames(2);
        Assert.Equal("Sell sword for 5?", Message);
        Click("TextButtonCancel");
        Assert.Null(Find("PanelDialog"));

        // With no arguments the text is not formatted, so "{0}" stays as written.
        GveUI_Dialog.CreateOk(Controller.DialogContext, closed.Add, new MkUIString("Plain {0}"));
        Frames(2);
        Assert.Equal("Plain {0}", Message);
        Assert.Null(Find("TextButtonCancel"));
        Click("TextButtonOK");
        Assert.Equal(new[] { false, true }, closed);
        Assert.Null(Find("PanelDialog"));
    }

    [Fact]
    public void BackCancelsWhileCancelShowsElseOks()
    {
        GveUI_Dialog.CreateOkCancel(Controller.DialogContext, closed.Add, new MkUIString("Quit?"));
        Frames(2);
        Back();
        GveUI_Dialog.CreateOk(Controller.DialogContext, closed.Add, new MkUIString("Done"));
        Frames(2);
        // The first back answers the OK dialog with true; the second adds no answer.
        Back();
        Back();
        Assert.Equal(new[] { false, true }, closed);
        Assert.Null(Find("PanelDialog"));
    }

    [Fact]
    public void InactiveCanvasThrowsInTheQueuedAction()
    {
        Controller.TopCanvas.gameObject.SetActive(false);
        GveUI_Dialog.CreateOk(Controller.DialogContext, new MkUIString("x"));
        // The error comes from the frame that runs the queued creation, not from CreateOk.
        Assert.Throws<System.InvalidOperationException>(() => StandIn.RunFrame());
    }
}
