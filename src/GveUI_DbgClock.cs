/*
 * Debug panel that shows clock-sync timing as horizontal bars on a graph and as text. Set takes
 * the clock sync and the time of the last executed turn, records buffer and turn-gap samples, and
 * positions the bars. Update shows ping and the average and worst turn-execution time of the game
 * last passed to Set. Both call Init first, which finds the child widgets once and fixes the
 * ms-to-pixel scale from the graph width, and bar positions are clamped to a 1000 ms range.
 */
using System;
using Mk.Common;
using Mk.Common.Server;
using Mk.Common.Gve;
using Mk.Common.GveInterface;
using Mk.Common.Gamecore;
using UnityEngine;
using UnityEngine.UI;
using Photon;
using Mk.Common.Util;

// GveUI_DbgClock - Hierarchy panel component for visualizing clock sync
public class GveUI_DbgClock : MonoBehaviour
{
    private const int GraphBufferMsMin = 0;
    private const int GraphBufferMsMax = 1000;
    /// <summary>
    /// Each sampler holds 30 samples per second of history, 300 in all.
    /// </summary>
    private const int SampleHistorySeconds = 10;

    private static readonly MkLog log = new MkLog(typeof(GveUI_DbgClock));

    private bool initDone;

    private Text TextBufferMs;
    private Text TextExcessiveBufferMs;
    private Text TextMinRestartMs;
    private Text TextExecuteTurnMs;
    private Text TextClientPingMs;
    private Text TextServerPingMs;

    private Image ImageBufferMs;
    private Image ImageBufferMsMin;
    private Image ImageBufferMsMax;
    private Image ImageExcessiveBufferMs;
    private Image ImageMinRestartMs;
    private Image ImageClientPingMs;
    private Image ImageServerPingMs;
    private Image ImageTLastExecuteTurn;
    private Image ImageTLastExecuteTurnMax;

    private float width;

    private float scaleBufferMsToWidth;

    private MkGame game;
    private readonly MkSamplerInt sampleDTLastExecuteTurn = new MkSamplerInt(30 * SampleHistorySeconds);
    private readonly MkSamplerInt sampleBufferMs = new MkSamplerInt(30 * SampleHistorySeconds);

    private void Init()
    {
        // Init runs lazily from Set or Update, whichever comes first. The lookups and clones below
        // run only once.
        if (initDone) return;
        initDone = true;

        TextBufferMs = GveUtil.FindChildComponent<Text>(gameObject, "TextBufferMs");
        TextExecuteTurnMs = GveUtil.FindChildComponent<Text>(gameObject, "TextExecuteTurnMs");
        TextClientPingMs = GveUtil.FindChildComponent<Text>(gameObject, "TextClientPingMs");
        TextServerPingMs = GveUtil.FindChildComponent<Text>(gameObject, "TextServerPingMs");
        // These texts stay hidden until a first value is written to them.
        TextBufferMs.gameObject.SetActive(false); // changed dynamically
        TextExecuteTurnMs.gameObject.SetActive(false); // changed dynamically
        TextClientPingMs.gameObject.SetActive(false); // changed dynamically
        TextServerPingMs.gameObject.SetActive(false); // changed dynamically

        GameObject panelGraph = GveUtil.FindChild(gameObject, "PanelGraph");
        ImageBufferMs = GveUtil.FindChildComponent<Image>(panelGraph, "ImageBufferMs");
        ImageExcessiveBufferMs = GveUtil.FindChildComponent<Image>(panelGraph, "ImageExcessiveBufferMs");
        ImageMinRestartMs = GveUtil.FindChildComponent<Image>(panelGraph, "ImageMinRestartMs");
        ImageTLastExecuteTurn = GveUtil.FindChildComponent<Image>(panelGraph, "ImageTLastExecuteTurn");
        ImageClientPingMs = GveUtil.FindChildComponent<Image>(panelGraph, "ImageClientPingMs");
        ImageServerPingMs = GveUtil.FindChildComponent<Image>(panelGraph, "ImageServerPingMs");
        ImageClientPingMs.gameObject.SetActive(false);

        // The min and max markers are copies of the existing bars, so they share their look. They
        // are set 7 wide against 5 for the live bars, so the two kinds can be told apart.
        ImageTLastExecuteTurnMax = GveUtil.CloneGraphic(ImageTLastExecuteTurn.gameObject).GetComponent<Image>();
        ImageBufferMsMin = GveUtil.CloneGraphic(ImageBufferMs.gameObject).GetComponent<Image>();
        ImageBufferMsMax = GveUtil.CloneGraphic(ImageBufferMs.gameObject).GetComponent<Image>();

        RectTransform panelGraphRect = (RectTransform)panelGraph.transform;
        width = panelGraphRect.rect.width;
        // The width is read once, so the scale does not follow later resizing of the graph panel.
        this.scaleBufferMsToWidth = width / GraphBufferMsMax;
    }

    private float MsToPosition(long ms)
    {
        // The value is clamped to 1000 ms before scaling. With a 500-wide graph the scale is 0.5,
        // so 200 ms sits at 100 and 1500 ms pins at the right edge, 500.
        return Math.Min(ms, GraphBufferMsMax) * scaleBufferMsToWidth;
    }

    public void Set(MkGame game, MkClockSync clockSync, long TLastExecuteTurn)
    {
        Init();
        this.game = game;
        sampleBufferMs.Add(clockSync.BufferMs);
        ImageBufferMs.rectTransform.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, MsToPosition(sampleBufferMs.Last), 5);
        ImageBufferMsMin.rectTransform.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, MsToPosition(sampleBufferMs.Min), 7);
        ImageBufferMsMax.rectTransform.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, MsToPosition(sampleBufferMs.Max), 7);

        ImageExcessiveBufferMs.rectTransform.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, MsToPosition(clockSync.MinBufferMs), 5);
        // This bar is hidden again on every call.
        ImageMinRestartMs.gameObject.SetActive(false);

        // Gap in ms between now and the last executed turn, on the MkUtil.TimeElapsedMs clock. Its
        // max over the sample history places the max marker.
        int dTLastExecuteTurn = (int) (MkUtil.TimeElapsedMs - TLastExecuteTurn);
        sampleDTLastExecuteTurn.Add(dTLastExecuteTurn);
        ImageTLastExecuteTurn.rectTransform.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, MsToPosition(dTLastExecuteTurn), 5);
        ImageTLastExecuteTurnMax.rectTransform.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, MsToPosition(sampleDTLastExecuteTurn.Max), 7); 
        // Shows the rounded average buffer, then the max buffer, over the sample history.
        TextBufferMs.text = Pad4Digits((int) Math.Round(sampleBufferMs.Average)) + " " + Pad4Digits(sampleBufferMs.Max);
        TextBufferMs.gameObject.SetActive(true);
    }

    void Update()
    {
        Init();

        if (game != null)
        {
            int clientPing = PhotonNetwork.GetPing();
            // A ping of zero is taken as no reading, and the previously shown value stays.
            if (clientPing != 0)
            {
                ImageServerPingMs.rectTransform.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, clientPing * scaleBufferMsToWidth, 5);
                TextServerPingMs.text = Pad4Digits(clientPing);
                TextServerPingMs.gameObject.SetActive(true);
            }

            float executeTurnTimeAverage = game.ExecuteTurnTime.Average;
            // While the average is exactly zero, the execute-turn text is left as it was.
            if (executeTurnTimeAverage != 0.0f)
            {
                TextExecuteTurnMs.text = Pad4Digits((int) Math.Round(executeTurnTimeAverage)) + 
                    " " +Pad4Digits(game.ExecuteTurnTime.Max);
                TextExecuteTurnMs.gameObject.SetActive(true);
            }
        }
    }

    private string Pad4Digits(int v)
    {
        string result = v.ToString();
        // Adds two spaces for each digit short of four. For example 42 becomes four spaces then
        // "42", and 12345 stays unchanged.
        for (int i = result.Length; i < 4; i++)
        {
            result= "  " + result;
        }
        return result;
    }
}
