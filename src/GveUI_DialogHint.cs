/*
 * Runs a single overlay panel that shows tutorial-style hints over the top canvas, optionally
 * spotlighting one UI element and dimming the rest. Callers go through TriggerHint, which applies
 * per-hint show limits and timing from the stored hint records, or through ShowHint, which adds a
 * HintInfo to hintsToShow directly. The last entry in that list is the one displayed, so a newer
 * hint covers older ones until it closes. Update closes hints whose action is done, whose target
 * went inactive or whose auto-close time ran out. LateUpdate lays out the current hint every frame
 * and hides the panel once the list is empty. CloseHint records each close in the hint store and
 * runs the caller's callback.
 */
using Mk.Common;
using Mk.Common.Gve;
using Mk.Common.Server;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class GveUI_DialogHint : MonoBehaviour
{
    /// <summary>
    /// Polled once per frame by Update for each listed hint that has one; returning true closes
    /// that hint, and throwing also closes it.
    /// </summary>
    public delegate bool IsHintActionDone();

    public const bool DbgTestHints = false;    // SHIP

    private const bool DbgClearHintsOnLaunch = false;  // SHIP
    private static readonly MkLog log = new MkLog(typeof(GveUI_DialogHint));
    /// <summary>
    /// Applied to the OK/Skip button when it reads Skip, so Skip shows at 80% size and OK at full
    /// size.
    /// </summary>
    private static readonly Vector3 SkipButtonScale = new Vector3(0.8f, 0.8f, 0.8f);

    /// <summary>
    /// Upper bound on the hint text panel's width, in canvas units; ClipHintInfoRect narrows any
    /// wider rect around its centre.
    /// </summary>
    private const float MaxHintInfoWidth = GveUI_Dialog.Context.DefaultCanvasScalerWidth_4_3;
    private const bool Verbose = true;                  // SHIP
    private const bool VerboseTrigger = false;          // SHIP
    
    // Set in Init

    private GveUI_Dialog.Context context;

    /// <summary>
    /// Spotlight frame around the target; LateUpdate sizes it to the target's canvas rect padded by
    /// 15 units.
    /// </summary>
    private RectTransform RTHighlightTarget;
    private Image ImageHighlightTarget;

    /// <summary>
    /// The four fill images block out the canvas around the target; LateUpdate sizes them every
    /// frame from the target's rect.
    /// </summary>
    private RectTransform RTFillLeft;
    private RectTransform RTFillRight;
    private RectTransform RTFillTop;
    private RectTransform RTFillBottom;

    private RectTransform RTPanelHint;
    private GameObject PanelControls;
    private GameObject PanelDoNotShowAgain;
    private Image TextHintBackground;
    private Text TextHint;

    private GveUI_CheckboxButton CheckboxButtonDoNotShowAgain;
    private GveUI_TextButton TextButtonOK;
    
    /// <summary>
    /// Game controller that OnBack was registered with, or null if none existed; OnClose and
    /// OnDestroy unregister through it and then null it so removal happens once.
    /// </summary>
    private GveGameController onBackController;

    // Mutable state

    private HintInfo currentUIHint = null;
    /// <summary>
    /// Time at which the current hint was first laid out; Update's auto-close measures from here.
    /// </summary>
    private long tElapsedCurrentUIHintShown; // For auto-close hints

    /// <summary>
    /// Starts at zero, so before any hint has closed GetTElapsedSinceHintShown returns the full
    /// TimeElapsedMs.
    /// </summary>
    private long tElapsedLastHintClosed;   // For GetTElapsedSinceHintShown

    /// <summary>
    /// True only inside Init, so OnClickCheckbox ignores callbacks raised while the checkbox is
    /// being set up.
    /// </summary>
    private bool initInProgress;

    /// <summary>
    /// Reused as the corner output buffer for every LateUpdate layout pass.
    /// </summary>
    private readonly Vector2[] targetLocalCorners = new Vector2[4];
    /// <summary>
    /// Hints waiting or showing; the last element is displayed. Every method that reads or changes
    /// it locks it, and C# locks are re-entrant, so CloseHint can lock again when it is called from
    /// OnBack or Update.
    /// </summary>
    private readonly List<HintInfo> hintsToShow = new List<HintInfo>();

    /// <summary>
    /// Throws InvalidOperationException when the top canvas is inactive. The prefab instance is
    /// parented without keeping world position, so its layout stays relative to the canvas, and it
    /// starts hidden because Init ends with HideDialog.
    /// </summary>
    public static GveUI_DialogHint Create(GveUI_Dialog.Context context)
    {
        if (!context.TopCanvas.isActiveAndEnabled)
        {
            throw new InvalidOperationException("Create purchase dialog, Canvas is not active");
        }

        GameObject instance = GveGameController.GetUIInstance("Panel/PanelDialogHint");
        instance.transform.SetParent(context.TopCanvas.gameObject.transform, false);
        var panelDialogHint = instance.AddComponent<GveUI_DialogHint>();
        panelDialogHint.Init(context);
        return panelDialogHint;
    }

    /// <summary>
    /// Compares areas after subtracting the margins the controls need, floored at zero. Example
    /// with margins (80, 120): a prior 300x400 rect scores 220*280 = 61600, a new 500x150 rect
    /// scores 420*30 = 12600, so the prior one stays. Ties keep the prior rect, and only the new
    /// rect is clipped here.
    /// </summary>
    private static Rect ChooseBestClippedHintInfoRect(Rect priorBest, Rect newRect, Vector2 margins)
    {
        Rect newClipped = ClipHintInfoRect(newRect);
        float priorArea =
            Math.Max(priorBest.width - margins.x, 0) *
            Math.Max(priorBest.height - margins.y, 0);
        float newArea =
            Math.Max(newClipped.width - margins.x, 0) *
            Math.Max(newClipped.height - margins.y, 0);
        return priorArea >= newArea ? priorBest : newClipped;
    }

    /// <summary>
    /// Keeps the centre x and the full height. Example: a rect at x 100 that is 200 wider than the
    /// limit has centre 100 + (limit + 200)/2, so the result starts at x 200 with the maximum
    /// width.
    /// </summary>
    private static Rect ClipHintInfoRect(Rect rect)
    {
        if (rect.width > MaxHintInfoWidth)
        {
            // Create a narrower, centered rect.
            float center = rect.center.x;
            return new Rect(center - MaxHintInfoWidth / 2f, rect.yMin, MaxHintInfoWidth, rect.height);
        }
        return rect;
    }

    /// <summary>
    /// Finds the prefab's child objects by name and throws ArgumentException if the highlight
    /// object has no Image. It registers the back handler and ends hidden.
    /// </summary>
    private void Init(GveUI_Dialog.Context context)
    {
        initInProgress = true;
        this.context = context;

        // Empties the list before any callbacks are wired up, so a fresh panel starts with no
        // hints.
        hintsToShow.Clear();

        GameObject panelHighlightTarget = GveUtil.FindChild(gameObject, "PanelHighlightTarget");

        RTHighlightTarget = GveUtil.FindChildComponent<RectTransform>(panelHighlightTarget, "ImageHighlightTarget");
        RTFillLeft = GveUtil.FindChildComponent<RectTransform>(panelHighlightTarget, "ImageFillLeft");
        RTFillRight = GveUtil.FindChildComponent<RectTransform>(panelHighlightTarget, "ImageFillRight");
        RTFillTop = GveUtil.FindChildComponent<RectTransform>(panelHighlightTarget, "ImageFillTop");
        RTFillBottom = GveUtil.FindChildComponent<RectTransform>(panelHighlightTarget, "ImageFillBottom");
        ImageHighlightTarget = RTHighlightTarget.GetComponent<Image>();
        if (ImageHighlightTarget == null)
        {
            throw new ArgumentException("Init no Image on RTHighlightTarget");
        }

        RTPanelHint = GveUtil.FindChildComponent<RectTransform>(gameObject, "PanelHint");
        TextHintBackground = GveUtil.FindChildComponent<Image>(RTPanelHint.gameObject, "PanelText");
        TextHint = GveUtil.FindChildComponent<Text>(TextHintBackground.gameObject, "TextHint");
        PanelControls = GveUtil.FindChild(RTPanelHint.gameObject, "PanelControls");
        PanelDoNotShowAgain = GveUtil.FindChild(PanelControls, "PanelDoNotShowAgain");

        CheckboxButtonDoNotShowAgain =
            GveUI_CheckboxButton.InitInstance(GveUtil.FindChild(PanelDoNotShowAgain, "CheckboxButtonDoNotShowAgain"),
                                              IsChecked: false,
                                              OnButtonSet: OnClickCheckbox,
                                              Flags: null);
        TextButtonOK = GveUI_TextButton.InitInstance(
            GveUtil.FindChild(PanelControls, "TextButton"),
            OnClick: OnClickButtonOKorSkip,
            Value: null);

        // NOTE This means the panel listens for the Android back button even when not showing a hint. The handler is a no-op until
        //      something is shown.
        onBackController = GveGameController.GetGameController();
        // When no controller exists, OnBack is never registered and back presses never reach the
        // panel.
        if (onBackController != null)
        {
            onBackController.OnBackHandlerAdd(OnBack);
        }

        // Hiding the object also stops Update and LateUpdate until ShowDialog runs again.
        HideDialog();
        initInProgress = false;
    }

    // Called when user actions happen.  Must trigger before something else happens, e.g. before a network action is initiated.

    // Show a hint, unless this hint was recently shown.
    // The hint will be closed when action gets done; the highlightTarget may not be the object that is being acted upon.
    public bool TriggerHint(GveHint hint, Action OnClosed = null)
    {
        // Passes a null Component target, so this overload passes validation only for hints that
        // need no target and can be closed by OK, auto-close, or overlay mode with a check.
        return TriggerHint(hint, highlightTarget: (Component)null, checkHintActionDone: null, OnClosed: OnClosed);
    }

    public bool TriggerHint(GveHint hint, IsHintActionDone checkHintActionDone, Action OnClosed = null)
    {
        return TriggerHint(hint, (Component)null, checkHintActionDone, OnClosed);
    }

    /// <summary>
    /// Converts a GameObject target into its RectTransform first; a null object or one without a
    /// RectTransform is logged and returns false without showing anything.
    /// </summary>
    public bool TriggerHint(GveHint hint, GameObject highlightTarget, IsHintActionDone checkHintActionDone, Action OnClosed = null)
    {
        if (highlightTarget == null)
        {
            log.Error("TriggerHint ", hint, " highlightTarget is null");
            return false;
        }

        RectTransform highlightRT = highlightTarget.GetComponent<RectTransform>();
        if (highlightRT == null)
        {
            log.Error("TriggerHint ", hint, " highlightTarget ", highlightTarget.name, " has no RectTransform");
            return false;
        }
        return TriggerHint(hint, highlightRT, checkHintActionDone, OnClosed);
    }

    // Same as TriggerHint, but only if no hint is queued or shown.
    public bool TriggerHintIfNoneShown(GveHint hint, Component highlightTarget, IsHintActionDone checkHintActionDone, Action OnClosed = null)
    {
        // Cheap check
        if (hintsToShow.Count > 0)
        {
            // This count is read outside the lock; TriggerHint repeats its checks under the lock.
            return false;
        }

        return TriggerHint(hint, highlightTarget, checkHintActionDone, OnClosed);
    }

    /// <summary>
    /// Same gate as the overload above, for hints shown without a highlight target.
    /// </summary>
    public bool TriggerHintIfNoneShown(GveHint hint, IsHintActionDone checkHintActionDone, Action OnClosed = null)
    {
        // Cheap check
        if (hintsToShow.Count > 0)
        {
            return false;
        }

        return TriggerHint(hint, (Component)null, checkHintActionDone, OnClosed);
    }

    /// <summary>
    /// Returns false when the hint has used up its shows, the user opted out, server time is needed
    /// but not synced, the next allowed time is still ahead, or the same hint is already in the
    /// list. Hints without the do-not-show-again option are limited by MaxNShows. Hints with the
    /// option are limited only by the opt-out flag.
    /// </summary>
    public bool IsTriggerReady(GveHint hint)
    {
        Mk.Common.Json.MkDbHint dbHint = Mk.Common.Json.MkHints.Get(hint.Tag);
        if (!hint.ShowDoNotShowAgain &&
            dbHint.NShown >= hint.MaxNShows)
        {
            if (VerboseTrigger) log.Warn("IsTriggerReady ", hint, " !hint.ShowDoNotShowAgain && dbHint.NShown >= MaxNShows; skip trigger zero");
            return false;
        }

        if (hint.ShowDoNotShowAgain &&
            dbHint.DoNotShownAgain)
        {
            if (VerboseTrigger) log.Warn("IsTriggerReady ", hint, " hint.ShowDoNotShowAgain && dbHint.DoNotShownAgain; skip trigger zero");
            return false;
        }

        // A value of zero is treated as unsynced time. Hints with no minimum interval may still
        // show then, and the next-time check below is skipped.
        long tNow = MkLogin.GetServerTNow();
        if (tNow == 0 &&
            hint.MinTBetweenShowMS != 0)
        {
            // Time is not synced with server, so wait until it is synced.
            if (VerboseTrigger) log.Warn("IsTriggerReady ", hint, " tNow == 0 && hint.MinTBetweenShowMS != 0; skip trigger zero");
            return false;
        }

        // Compared only when server time is known; with tNow zero, this limit does not block the
        // hint.
        long tNextMS = hint.MinTNextShow(dbHint);
        if (tNow != 0 &&
            tNow < tNextMS)
        {
            if (VerboseTrigger) log.Warn("IsTriggerReady ", hint, " tNow ", tNow, " < tNextMS ", tNextMS, "; skip trigger zero");
            return false;
        }

        // This should be last check because it is O(N)
        if (hintsToShow.FirstOrDefault(x => x.Hint == hint) != null)
        {
            if (VerboseTrigger) log.Warn("IsTriggerReady ", hint, " is showing/queued; skip trigger zero");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Does the cheap static validation first, then checks readiness and queues the hint under one
    /// lock. Two triggers for the same hint cannot both pass the duplicate check, so it is queued
    /// at most once. Returns true only if the hint was queued.
    /// </summary>
    public bool TriggerHint(GveHint hint, Component highlightTarget, IsHintActionDone checkHintActionDone, Action OnClosed = null)
    {
        if (!ValidateShowHint(hint, highlightTarget, checkHintActionDone))
        {
            return false;
        }

        lock (hintsToShow)
        {
            if (!IsTriggerReady(hint))
            {
                return false;
            }

            ShowHint(hint,
                     highlightTarget: highlightTarget,
                     checkHintActionDone: checkHintActionDone,
                     OnClosed);
            return true;
        }
    }

    /// <summary>
    /// Rejects debug hints, hints that need a target but got none (a destroyed Unity object
    /// compares equal to null), and hints with no way to close. A hint without OK and without
    /// auto-close needs both a done-check and either a target or overlay mode. A target given to a
    /// hint that does not use one is only logged, and validation still succeeds.
    /// </summary>
    private bool ValidateShowHint(GveHint hint, Component highlightTarget, IsHintActionDone checkHintActionDone)
    {
        if (hint.IsDebug)
        {
            log.Warn("ValidateShowHint ", hint, " IsDebug, ignored in ProdBuild");
            return false;
        }

        if (hint.HasHighlightTarget &&
            highlightTarget == null)
        {
            log.Error("ValidateShowHint ", hint, " HasHighlightTarget && highlightTarget == null (or destroyed); skip");
            return false;
        }
        if (!hint.ShowOK && !hint.IsAutoClose)
        {
            if ((highlightTarget == null && !hint.IsOverlay) || checkHintActionDone == null)
            {
                log.Error(
                    "ValidateShowHint ",
                    hint,
                    " !hint.ShowOK && !hint.IsAutoClose && (!(highlightTarget != null || hint.IsOverlay) || checkHintActionDone == null); cannot be closed: ",
                    highlightTarget,
                    ", ",
                    checkHintActionDone);
                return false;
            }
        }

        if (!hint.HasHighlightTarget &&
            highlightTarget != null)
        {
            log.Error("ValidateShowHint ", hint, " HasHighlightTarget ", hint.HasHighlightTarget, " highlightTarget ", highlightTarget);
        }
        return true;
    }

    /// <summary>
    /// Skips IsTriggerReady, so show counts, timing and duplicates are not checked; only
    /// ValidateShowHint runs.
    /// </summary>
    public void ShowHint(GveHint hint, Action OnClosed = null)
    {
        ShowHint(hint, highlightTarget: (Component)null, checkHintActionDone: null, OnClosed);
    }

    public void ShowHint(GveHint hint, GameObject highlightTarget, IsHintActionDone checkHintActionDone, Action OnClosed = null)
    {
        if (highlightTarget == null)
        {
            log.Error("ShowHint ", hint, " highlightTarget is null");
            return;
        }

        RectTransform highlightRT = highlightTarget.GetComponent<RectTransform>();
        if (highlightRT == null)
        {
            log.Error("ShowHint ", hint, " highlightTarget ", highlightTarget.name, " has no RectTransform");
            return;
        }
        ShowHint(hint, highlightRT, checkHintActionDone, OnClosed);
    }

    /// <summary>
    /// Accepts a RectTransform directly or looks one up on the given component. It queues the hint
    /// even when more than ten are already listed, and only logs that case.
    /// </summary>
    public void ShowHint(GveHint hint, Component highlightTarget, IsHintActionDone checkHintActionDone, Action OnClosed = null)
    {
        if (!ValidateShowHint(hint, highlightTarget, checkHintActionDone))
        {
            // Could be due to destroy, skip
            return;
        }
        // Stays null for hints without a target; LateUpdate then dims the whole canvas instead of
        // drawing a spotlight.
        RectTransform targetComponent =
            (highlightTarget == null ? null :
             (highlightTarget is RectTransform ? ((RectTransform)highlightTarget) :
              highlightTarget.GetComponent<RectTransform>()));
        if (highlightTarget != null && targetComponent == null)
        {
            log.Error("ShowHint ", hint, " highlightTarget ", highlightTarget.name, " has no RectTransform");
            return;
        }

        log.Debug("ShowHint ", hint);
        lock (hintsToShow)
        {
            hintsToShow.Add(new HintInfo(hint, targetComponent, checkHintActionDone, OnClosed));
            ShowDialog();
            // Checked after the add and ShowDialog, so an oversized list is logged but still
            // grows.
            if (hintsToShow.Count > 10)
            {
                log.Error("ShowHint ", hint, " too many queued hints ", hintsToShow.Count, ": ", MkUtil.Join(hintsToShow.Select(x => x.Hint), ", ", true));
            }
        }
    }

    /// <summary>
    /// Skips both validation and readiness checks and adds no done-check, so Update never closes
    /// this hint through a callback. It stays until OK/Skip or back (if the hint shows them),
    /// auto-close, or its target becoming inactive.
    /// </summary>
    public void ShowUnClosableHint(GveHint hint, RectTransform highlightTarget)
    {
        // Not enough information to check the action done, error
        if (hint.ShowOK)
        {
            log.Error("ShowUnClosableHint ", hint, " is ShowOK, can be closed");
        }
        log.Debug("ShowUnClosableHint ", hint);
        lock (hintsToShow)
        {
            hintsToShow.Add(new HintInfo(hint, highlightTarget, null, null));
            ShowDialog();
        }
    }

    /// <summary>
    /// Removes the hint from the list, marks it closed, stamps the close time, records the show in
    /// the hint store and then runs the caller's callback. The callback runs while the lock is
    /// still held, so it can call ShowHint on this panel without blocking.
    /// </summary>
    private void CloseHint(HintInfo hintToClose)
    {
        lock (hintsToShow)
        {
            // A second close of the same hint finds nothing to remove and returns here, so the
            // store is updated only once for it.
            if (!hintsToShow.Remove(hintToClose))
            {
                log.Error("CloseHint did not find ", hintToClose);
                return;
            }
            // Marking it closed lets the Update loop skip the later checks for a hint already
            // closed in the same pass.
            hintToClose.SetIsClosed();
            tElapsedLastHintClosed = MkUtil.TimeElapsedMs;
            log.Debug("CloseHint ", hintToClose);

            // NOTE Hint is unclosable if IsCurrentUIHint because it will get closed when the UI pops.  However, it may also be
            //      the top hint but not be the current UI hint and because this is a queue, it may appear in the near future
            //      as the current UI hint.  We should not record a reset for this case.
            //      This can result in some hints showing up multiple times.
            bool IsCurrentUIHint = currentUIHint == hintToClose && hintToClose.Hint.ShowDoNotShowAgain;
            // The checkbox value is read at close time, so what the user ticked while the hint was
            // up is what gets stored.
            Mk.Common.Json.MkHints.IncrementNShown(hintToClose.Hint.Tag,
                                                   IsCurrentUIHint,
                                                   CheckboxButtonDoNotShowAgain.IsChecked);
            // Exceptions from the callback are logged and not rethrown, so one bad callback cannot
            // leave the hint half-closed or break Update.
            if (hintToClose.OnClosed != null)
            {
                try
                {
                    hintToClose.OnClosed();
                }
                catch (Exception ex)
                {
                    // Swallow exceptions, must still close the hint
                    log.Error("CloseHint OnClosed threw ", ex);
                }
            }
        }
    }

    // Returns 0 if a hint is showing, otherwise returns time since the last hint was shown.
    public long GetTElapsedSinceHintShown()
    {
        // Any listed hint counts as showing, including ones not yet laid out.
        if (hintsToShow.Count > 0)
        {
            return 0;
        }
        // Despite the name, this measures from the last close, not from when a hint was shown.
        return MkUtil.TimeElapsedMs - tElapsedLastHintClosed;
    }

    /// <summary>
    /// Back presses are consumed whenever a hint is listed: hints with OK or Skip close, and others
    /// stay up but the press still returns true. Returns false only when the list is empty.
    /// </summary>
    private bool OnBack()
    {
        lock (hintsToShow)
        {
            HintInfo hintToClose = GetCurrentHint();
            if (hintToClose != null)
            {
                if (hintToClose.Hint.ShowOK || hintToClose.Hint.ShowSkip)
                {
                    log.Debug("OnBack closing hint ", hintToClose);
                    CloseHint(hintToClose);
                }
                else
                {
                    log.Debug("OnBack ignored while showing ", hintToClose);
                }
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The last-added hint is the one on screen, so hints show newest first.
    /// </summary>
    private HintInfo GetCurrentHint()
    {
        lock (hintsToShow)
        {
            // An empty list gives null, which callers treat as nothing to show.
            return hintsToShow.Count > 0 ? hintsToShow[hintsToShow.Count - 1] : null;
        }
    }

    /// <summary>
    /// Closes only the displayed hint, and only if it offers OK or Skip; any other case is logged
    /// as an error.
    /// </summary>
    private void OnClickButtonOKorSkip()
    {
        lock (hintsToShow)
        {
            HintInfo hintToClose = GetCurrentHint();
            if (hintToClose != null)
            {
                if (hintToClose.Hint.ShowOK || hintToClose.Hint.ShowSkip)
                {
                    log.Debug("OnClickButtonOKorSkip closing hint ", hintToClose);
                    CloseHint(hintToClose);
                }
                else
                {
                    log.Error("OnClickButtonOKorSkip for hint that does not ShowOK/ShowSkip ", hintToClose);
                }
            }
            else
            {
                log.Error("OnClickButtonOKorSkip no current hint");
            }
        }
    }

    private void OnClickCheckbox(GveUI_CheckboxButton button, bool isChecked)
    {
        if (initInProgress)
        {
            return;
        }
    }

    private void Update()
    {
        // The loop runs from the end so that CloseHint removing the current entry does not shift
        // entries not yet visited.
        lock (hintsToShow)
        {
            // Close any that are done, better to find out here than latency waiting for UI shown
            for (int hintIndex = hintsToShow.Count - 1; hintIndex >= 0; hintIndex--)
            {
                HintInfo hintInfo = hintsToShow[hintIndex];
                if (hintInfo.CheckHintActionDone != null)
                {
                    // Stays false when the check throws, so the exception path below closes the
                    // hint only once through this branch.
                    bool isDone = false;
                    try
                    {
                        isDone = hintInfo.CheckHintActionDone();
                    }
                    catch (Exception ex)
                    {
                        // Swallow exception; we must be able to close the hint
                        log.Error("Update error: hint ", hintInfo, " CheckHintActionDone threw ", ex);
                        // A throwing done-check closes its hint so the user is not left stuck
                        // behind it.
                        CloseHint(hintInfo);
                    }
                    if (isDone)
                    {
                        log.Debug("Update CheckHintActionDone for hint ", hintInfo);
                        CloseHint(hintInfo);
                    }
                }

                // Validate that highlight target is not destroyed/deactivated after the hint was created
                if (!hintInfo.IsClosed &&
                    hintInfo.Hint.HasHighlightTarget)
                {
                    // Unity's overloaded null check catches destroyed targets; an inactive target
                    // closes the hint too, since the spotlight would point at nothing.
                    if (hintInfo.HighlightTarget == null ||
                        !hintInfo.HighlightTarget.gameObject.activeInHierarchy)
                    {
                        log.Error("Update error: hint ", hintInfo, " HighlightTarget ", hintInfo.HighlightTarget, " is destroyed/not active; force close");
                        CloseHint(hintInfo);
                    }
                }

                // Check auto-close
                if (hintInfo == currentUIHint &&
                    currentUIHint.Hint.IsAutoClose)
                {
                    // Measured from when LateUpdate first laid this hint out, so time spent under
                    // a newer hint does not count.
                    long tElapsed = MkUtil.TimeElapsedMs - tElapsedCurrentUIHintShown;
                    // Strictly greater: with AutoCloseSeconds 3, the hint closes on the first
                    // frame after 3000 ms have passed.
                    if (tElapsed > currentUIHint.Hint.AutoCloseSeconds * 1000)
                    {
                        log.Debug("Update auto close for hint ", hintInfo);
                        CloseHint(hintInfo);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Lays out the displayed hint each frame. It places the spotlight and fills around the target,
    /// picks the largest free area for the text panel (or a fixed band for overlays), and then sets
    /// the text, buttons and checkbox. When the list is empty it hides the panel.
    /// </summary>
    private void LateUpdate()
    {
        // Position highlight and block out any UI not overlaid by hint target
        lock (hintsToShow)
        {
            HintInfo hintToShow = GetCurrentHint();

            // Clearing currentUIHint here means the next hint shown is treated as new, so its
            // checkbox and auto-close timer are reset.
            if (hintToShow == null)
            {
                log.Debug("LateUpdate no current hint, hide dialog");
                HideDialog();
                currentUIHint = null;
                return;
            }

            // The top canvas's sizeDelta is its logical size, so every rect below uses canvas
            // units with the origin at bottom-left.
            Vector2 sizeDelta = context.TopCanvasRectTransform.sizeDelta;

            Rect rectHintInfo = new Rect(0, 0, 0, 0);

            Mk.Common.Json.MkDbHint hintDbState = Mk.Common.Json.MkHints.Get(hintToShow.Hint.Tag);

            // Account for hint info dialog controls if present
            bool showPanelControls = hintToShow.Hint.ShowDoNotShowAgain || hintToShow.Hint.ShowOK || hintToShow.Hint.ShowSkip;
            // Reserves 80 units across, and 120 units down when any control row shows, before
            // comparing candidate areas.
            Vector2 hintInfoMargins = new Vector2(80, showPanelControls ? 120 : 0);

            if (hintToShow.HighlightTarget != null)
            {
                Rect testClippedIrrelevant;
                Rect testRect;
                // Only testRect, the target's bounds in canvas-local units, is used from this
                // call.
                context.OverlayRectTransformCornersToCanvasLocal(hintToShow.HighlightTarget, targetLocalCorners, out testClippedIrrelevant, out testRect);

                // DialogHint/MenuTopCanvas is at native resolution, sizeDelta is the logical coordinate
                Vector2 pos = Vector2.Max(new Vector2(testRect.xMin - 15 , testRect.yMin - 15), new Vector2(- 5, - 5));
                // The spotlight is padded 15 units on each side but kept within 5 units beyond the
                // canvas. Example: a target at xMin 5 gives 5 - 15 = -10, which is raised to -5.
                Vector2 top = Vector2.Min(new Vector2(testRect.xMax + 15 , testRect.yMax + 15), new Vector2(sizeDelta.x + 5, sizeDelta.y + 5));

                // Built from two corners, so the width and height are top minus pos.
                Rect highlightRect = new Rect(pos, top - pos);

                RTHighlightTarget.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, highlightRect.xMin, highlightRect.width);
                RTHighlightTarget.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Bottom, highlightRect.yMin, highlightRect.height);

                // Left and right fills get only their horizontal extent here; their height comes
                // from the prefab's anchors.
                RTFillLeft.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, 0, testRect.xMin);
                RTFillRight.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Right, 0, sizeDelta.x - testRect.xMax);
                RTFillBottom.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Bottom, 0, testRect.yMin);
                // The bottom and top fills are limited to the target's column, so together the
                // four fills leave exactly the unpadded target rect uncovered.
                RTFillBottom.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, testRect.xMin, testRect.width);
                RTFillTop.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, 0, sizeDelta.y - testRect.yMax);
                RTFillTop.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, testRect.xMin, testRect.width);

                RTHighlightTarget.gameObject.SetActive(true);
                RTFillLeft.gameObject.SetActive(true);
                RTFillRight.gameObject.SetActive(true);
                RTFillBottom.gameObject.SetActive(true);
                RTFillTop.gameObject.SetActive(true);

                // Start with hint info on the right of the target
                Rect newHintInfoRect = new Rect(testRect.xMax, 0, sizeDelta.x - testRect.xMax, sizeDelta.y);
                rectHintInfo = ClipHintInfoRect(newHintInfoRect);

                // Then pick the largest free area left, below or above the target
                newHintInfoRect = new Rect(0, 0, testRect.xMin, sizeDelta.y);
                rectHintInfo = ChooseBestClippedHintInfoRect(rectHintInfo, newHintInfoRect, hintInfoMargins);
                newHintInfoRect = new Rect(0, 0, sizeDelta.x, testRect.yMin);
                rectHintInfo = ChooseBestClippedHintInfoRect(rectHintInfo, newHintInfoRect, hintInfoMargins);
                newHintInfoRect = new Rect(0, testRect.yMax, sizeDelta.x, sizeDelta.y - testRect.yMax);
                rectHintInfo = ChooseBestClippedHintInfoRect(rectHintInfo, newHintInfoRect, hintInfoMargins);

                // With interaction enabled, the spotlight image stops catching raycasts, so taps
                // reach the highlighted element underneath.
                ImageHighlightTarget.raycastTarget = !hintToShow.Hint.EnableHighlightInteraction;
            }
            else
            {
                RTHighlightTarget.gameObject.SetActive(false);
                RTFillRight.gameObject.SetActive(false);
                RTFillBottom.gameObject.SetActive(false);
                RTFillTop.gameObject.SetActive(false);
                // Without a target, the left fill alone stretches across the whole canvas width
                // and the text panel uses the full canvas.
                RTFillLeft.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, 0, sizeDelta.x);
                RTFillLeft.gameObject.SetActive(true);
                rectHintInfo = ClipHintInfoRect(new Rect(0, 0,sizeDelta.x, sizeDelta.y));
            }

            if (hintToShow.Hint.IsOverlay)
            {
                // Overlay: place hint info based on logical overlay size
                float newYMin = sizeDelta.y * 0.75f;
                float newWidth = sizeDelta.x * 0.72f;
                // The overlay band sits in the top quarter, 72% wide and centred. Example on a
                // 1000x800 canvas: xMin 140, width 720, bottom inset 600, height 200.
                rectHintInfo = new Rect((sizeDelta.x - newWidth) / 2f, newYMin, newWidth, sizeDelta.y - newYMin);

                // Enable drawing of background to hint info for better contrast
                TextHintBackground.enabled = true;
                // Overlay mode drops all four fills, so the screen behind stays undimmed and the
                // text background gives the contrast instead.
                RTFillLeft.gameObject.SetActive(false);
                RTFillRight.gameObject.SetActive(false);
                RTFillBottom.gameObject.SetActive(false);
                RTFillTop.gameObject.SetActive(false);
            }
            else
            {
                // Hide hint info background
                TextHintBackground.enabled = false;
            }

            // NOTE This positions hint dialog rect relative to target, simply does not fixup bad layouts such as being
            //      positioned far from parent boundaries
            RTPanelHint.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, rectHintInfo.xMin, rectHintInfo.width);
            // The panel gets its width from the left edge and its height from the bottom edge,
            // matching Rect's bottom-left origin.
            RTPanelHint.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Bottom, rectHintInfo.yMin, rectHintInfo.height);

            // Compared before currentUIHint is updated at the end, so it is true only on the first
            // frame a given hint is displayed.
            bool isNewHint = currentUIHint != hintToShow;

            PanelDoNotShowAgain.SetActive(hintToShow.Hint.ShowDoNotShowAgain);
            if (isNewHint)
            {
                // The checkbox starts ticked if the user already opted out or if this show will
                // reach the limit. Example: MaxNShows 3 and NShown 2 give 2 + 1 >= 3, so it is
                // ticked.
                CheckboxButtonDoNotShowAgain.IsChecked = hintDbState.DoNotShownAgain || hintDbState.NShown + 1 >= hintToShow.Hint.MaxNShows;
                tElapsedCurrentUIHintShown = MkUtil.TimeElapsedMs;
            }
            TextHint.text = hintToShow.Hint.Text.V;
            TextButtonOK.SetText(hintToShow.Hint.ShowOK ? Mks.OK : Mks.Skip);
            TextButtonOK.gameObject.SetActive(hintToShow.Hint.ShowOK || hintToShow.Hint.ShowSkip);
            // One button serves both roles: OK text at full size or Skip text at 80% size, and it
            // is hidden when the hint has neither.
            TextButtonOK.gameObject.transform.localScale = (hintToShow.Hint.ShowOK ? Vector3.one : SkipButtonScale);
            PanelControls.SetActive(showPanelControls);

            // Stored last, so Update's auto-close and the next frame's new-hint check compare
            // against the hint laid out here.
            currentUIHint = hintToShow;
        }
    }

    #region UI

    /// <summary>
    /// Activating the object restarts Update and LateUpdate, which then lay out the newest hint.
    /// </summary>
    private void ShowDialog()
    {
        gameObject.SetActive(true);
    }

    private void HideDialog()
    {
        gameObject.SetActive(false);
    }

    /// <summary>
    /// Destroys the panel and unregisters the back handler; OnDestroy checks the controller field
    /// again, so the handler is not removed twice.
    /// </summary>
    private void OnClose()
    {
        Destroy(gameObject);

        if (onBackController != null)
        {
            onBackController.OnBackHandlerRemove(OnBack);
            onBackController = null;
        }
    }

    /// <summary>
    /// A panel destroyed with its canvas, without OnClose, unregisters OnBack as well.
    /// </summary>
    private void OnDestroy()
    {
        if (onBackController != null)
        {
            onBackController.OnBackHandlerRemove(OnBack);
            onBackController = null;
        }
    }

    /// <summary>
    /// Immutable record of one queued hint and its target, done-check and close callback. Only
    /// IsClosed changes, once, in CloseHint.
    /// </summary>
    private class HintInfo
    {
        public readonly GveHint Hint;
        public readonly RectTransform HighlightTarget;
        public readonly IsHintActionDone CheckHintActionDone;
        public readonly Action OnClosed;

        public HintInfo(GveHint Hint, RectTransform HighlightTarget, IsHintActionDone CheckHintActionDone, Action OnClosed)
        {
            this.Hint = Hint;
            this.HighlightTarget = HighlightTarget;
            this.CheckHintActionDone = CheckHintActionDone;
            this.OnClosed = OnClosed;
            IsClosed = false;
        }

        /// <summary>
        /// Set only through SetIsClosed, which logs a second call as an error but still leaves it
        /// true.
        /// </summary>
        public bool IsClosed { get; private set; }
        public void SetIsClosed()
        {
            if (IsClosed)
            {
                log.Error("SetIsClosed already closed ", this);
            }
            IsClosed = true;
        }

        public override string ToString()
        {
            return Hint.ToString();
        }
    }

    #endregion
}
