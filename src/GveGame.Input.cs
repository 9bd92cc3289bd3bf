/*
 * Turns per-frame mouse, touch and scroll input into camera moves, unit selection and ability
 * casts for the match, and builds and refreshes the combat UI that receives that input.
 * UpdateHandleUserInput is the entry point each frame. It refreshes zoom-derived values, then
 * routes presses, holds and releases through the UIMode state machine held in currentUIMode.
 * UIHandleMultiTouch takes over while two or more touches are down or a two-finger mode is active.
 * Pan and fling first cut to a manual pinch-zoom clone of the tracked camera, while zoom changes a
 * master zoom shared by the pinch-zoom cameras. Aiming starts in UITargetingStart, which stores
 * targetingAttackButton, and a release or unit-button click hands the cast to TriggerAbility
 * before UITargetingEnd clears it.
 */
using System;
using Mk.Common;
using Mk.Common.Gamecore;
using UnityEngine;
using UnityEngine.EventSystems;
using System.Collections.Generic;
using System.Linq;
using Mk.Common.GveInterface;
using Mk.Common.Server;
using Mk.Common.Util;
using Mk.Common.ThreeD;
using UnityEngine.UI;


public partial class GveGame : IMkAIGameState
{
    /// <summary>
    /// Locks the button's ability for casting, then sends the cast to the game together with the UI
    /// state count that the lock returned, the target unit and the position or direction.
    /// targetUnit may be null for abilities aimed at a point or a direction.
    /// </summary>
    void TriggerAbility(
        GveUI_AttackButton attackButton,
        MkCharacter targetUnit,
        MkVector2 targetPositionOrDirection)
    {
        GveCharacter gveCharacter = attackButton.Character;
        MkAttack attack = attackButton.Attack;
        int uiStateCount = gveCharacter.SetAbilityLockedForCast(attack);

        log.Info("TriggerAbility ", gveCharacter, " attack ", attack, " uiStateCount ", uiStateCount);
        game.SendTriggerAbility(gveCharacter.Character, attack, uiStateCount, targetUnit, targetPositionOrDirection);
    }

    /// <summary>
    /// Auto-casts a second ability of the same character at the nearest live enemy. It picks the
    /// first ability in GetAbilities order that differs from firstAttack, shares its instant-cast
    /// flag and has a target type other than None or Self. An error is logged and nothing is cast
    /// when there is no enemy or no such ability.
    /// </summary>
    void DbgTriggerSecondAbility(GveCharacter character, MkAttack firstAttack)
    {
        GveCharacter nearestCharacter = DbgFindClosestEnemy(character);

        bool firstAttackIsInstant = firstAttack.IsInstantCast;
        if (nearestCharacter != null)
        {
            MkAttack secondAttack = null;
            // With MatchCastMode fixed to true, abilities whose IsInstantCast differs from the
            // first one are always skipped.
            const bool MatchCastMode = true;

            var abilities = new List<MkAttack>();
            character.GetAbilities(abilities);
            foreach (MkAttack attack in abilities)
            {
                if (attack == firstAttack)
                {
                    continue;
                }
                // For data with only IsInstant, CanCoInvoke will always fail.
                if (MatchCastMode && attack.IsInstantCast != firstAttackIsInstant)
                {
                    continue;
                }
                // None and Self abilities take no map target, so they cannot be aimed at the
                // enemy.
                if (attack.TargetType == MkAttackTargetType.None ||
                    attack.TargetType == MkAttackTargetType.Self)
                {
                    continue;
                }
                secondAttack = attack;
                break;
            }
            if (secondAttack == null) {
                log.Error("DbgTriggerSecondAbility: no suitable other attack found");
            }
            else {
                // FindActivityButton returns null when no button shows this character and ability.
                GveUI_AttackButton attackButton = FindActivityButton(character, secondAttack);

                log.Error("DbgTriggerSecondAbility HACK: auto-triggering secondAttack ", secondAttack);
                // Direction abilities get the unit vector (1, 0); other types get a point offset
                // by (2, 2) grid units from the caster, so a caster at (10, 4) aims at (12, 6).
                MkVector2 targetPositionOrDirection =
                    secondAttack.TargetType == MkAttackTargetType.Direction ? 
                    new MkVector2(1, 0) :
                    GetGridPosition(character) + new MkVector2(2, 2);
                TriggerAbility(attackButton, nearestCharacter.Character, targetPositionOrDirection);
            }
        }
        else{
            log.Error("DbgTriggerSecondAbility: no live enemy unit found");
        }
    }


    void UpdateCameras(long tRender)
    {
        GetTrackCamera().UpdateAllCameras();
    }


    /// <summary>
    /// Refresh anything that needs refreshing, designed to be called OnFrame().
    /// </summary>
    void UpdateRefreshUI(long tRender)
    {
        // The team-selection countdown runs from clockSync.TRenderStartGame. The budget is 90
        // seconds plus 20 more for each unit per team beyond DefaultTeamSize, so two extra units
        // give 130 s. When the time runs out, selection is completed for this client.
        if (selectTextCountdown != null) {
            long tElapsedGame = tRender - clockSync.TRenderStartGame;
            int secTotalSelection = 90 + 20 * Math.Max(0, NUnitsPerTeam - DefaultTeamSize);
            long tRemainingGame = secTotalSelection * 1000L - tElapsedGame;
            if (tRemainingGame <= 0) {
                OnThisClientTeamSelectionDone();
            }
            else {
                // Both roundings go up, so the display never shows less time than remains: 10,001
                // ms shows 11. From 9,900 ms down the tenths form is used, drawn red at twice the
                // scale: 9,850 ms gives (9850+99)/100 = 99 and the text 9.9.
                int secRemainingGame1s = (int)((tRemainingGame + 999) / 1000);
                if (tRemainingGame <= 9900) {
                    int tRemainingGame100ms = (int)((tRemainingGame + 99) / 100);
                    selectTextCountdown.text = (tRemainingGame100ms/10.0f).ToString("0.0");
                    selectTextCountdown.color = Color.red;
                    selectTextCountdown.rectTransform.localScale = new Vector3(2,2,1);
                }
                else {
                    selectTextCountdown.text = secRemainingGame1s.ToString();
                    selectTextCountdown.rectTransform.localScale = Vector3.one;
                }
            }
        }

        // The opponent panel is filled only when there are human opponents and UpdateIsDirty
        // returns true, so profiles are fetched only on those frames. With several opponents, only
        // the first one is shown.
        if (panelOpponentInfo != null) {
            if (humanOpponentUserIds.Count > 0 && usersMonitor.UpdateIsDirty()) {
                opponentProfiles = usersMonitor.Service.GetUserProfiles(humanOpponentUserIds);
                if (opponentProfiles.Count > 0) {
                    if (opponentProfiles.Count > 1) {
                        log.Error("UpdateRefreshUI TODO >1 opponentProfiles");
                    }
                    MkUserProfile opponent = opponentProfiles[0];

                    opponentTextName.text = opponent.Name;

                    // A null league icon hides the image rather than leaving the previous sprite
                    // visible.
                    Sprite leagueIcon = GveGameController.GetLeagueIcon(opponent.League);
                    if (leagueIcon != null) {
                        opponentImageLeagueIcon.overrideSprite = leagueIcon;
                        opponentImageLeagueIcon.gameObject.SetActive(true);
                    }
                    else {
                        opponentImageLeagueIcon.gameObject.SetActive(false);
                    }
                    panelOpponentInfo.SetActive(true);
                }
            }
        }
        // Buttons, markers, minimap and stash depend on spawned characters, so during team select
        // only the countdown and the opponent info refresh.
        if (!CharactersAreReady) {
            // No other UIs can run.
            return;
        }

        foreach (GveUI_AttackButton button in abilityButtons) {
            button.UpdateRefreshUI(tRender);
        }
        foreach (GveUI_UnitMarkerWorld marker in unitMarkers) {
            marker.UpdateRefreshUI(tRender);
        }
        foreach (GveUI_UnitButton unitButton in unitButtons) {
            unitButton.UpdateRefreshUI(tRender);
        }
        // The minimap is told whether the unit stat dialog is hidden.
        miniMap.UpdateRefreshUI(tRender, !unitStatDialog.IsVisible);
        stashInventory.UpdateRefreshUI(tRender);
    }




    /// <summary>
    /// True only when this finger's pointer is over an EventSystem object and something is
    /// currently selected; both conditions must hold.
    /// </summary>
    bool IsPointerOverGameObject(int fingerId)
    {
        var eventSystem = EventSystem.current;
        return eventSystem.IsPointerOverGameObject(fingerId) && eventSystem.currentSelectedGameObject != null;
    }

    /// <summary>
    /// Raycasts the mouse position through every raycaster registered with the current EventSystem.
    /// Any hit at all counts as over the UI, so any graphic with raycastTarget enabled blocks the
    /// map handling that depends on this test.
    /// </summary>
    bool IsPointerOverUIObject()
    {
        var eventDataCurrentPosition = new PointerEventData(EventSystem.current);
        // Set required parameters, in this case, mouse position
        var mousePos = Input.mousePosition;
        eventDataCurrentPosition.position = new Vector2(mousePos.x, mousePos.y);
        var results = new List<RaycastResult>();
        // Raycast using the Graphics Raycaster and mouse click position
        EventSystem.current.RaycastAll(eventDataCurrentPosition, results);
        return results.Count > 0;
    }

    /// <summary>
    /// Uses the same raycast, but returns true only when a hit belongs to testObject or one of its
    /// descendants; IsChildOf also matches the transform itself. This singles out the minimap and
    /// unit buttons under the pointer.
    /// </summary>
    bool IsPointerOverUIObject(GameObject testObject)
    {
        var eventDataCurrentPosition = new PointerEventData(EventSystem.current);
        // Set required parameters, in this case, mouse position
        var mousePos = Input.mousePosition;
        eventDataCurrentPosition.position = new Vector2(mousePos.x, mousePos.y);
        var results = new List<RaycastResult>();
        // Raycast using the Graphics Raycaster and mouse click position
        EventSystem.current.RaycastAll(eventDataCurrentPosition, results);
        foreach (RaycastResult r in results) {
            if (r.gameObject.transform.IsChildOf(testObject.transform)) {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Raycasts only this canvas's GraphicRaycaster at the given screen position and ignores other
    /// canvases. The canvas must carry a GraphicRaycaster, or the call fails on a null reference.
    /// </summary>
    bool IsPointerOverUIObject(Canvas canvas, Vector2 screenPosition)
    {
        var eventDataCurrentPosition = new PointerEventData(EventSystem.current);
        eventDataCurrentPosition.position = screenPosition;
        var graphicRaycaster = canvas.gameObject.GetComponent<GraphicRaycaster>();
        var results = new List<RaycastResult>();
        // Raycast using the Graphics Raycaster and the given screen position
        graphicRaycaster.Raycast(eventDataCurrentPosition, results);
        return results.Count > 0;
    }

    /// <summary>
    /// Each targeting mode mirrors a plain mode (Idle, Fling, Touch1, Pan, Zoom). Transitions use
    /// this test so that an ability aim stays active while the camera moves.
    /// </summary>
    static bool IsModeTargeting(UIMode mode)
    {
        return mode == UIMode.TargetingIdle ||
               mode == UIMode.TargetingFling ||
               mode == UIMode.TargetingTouch1 ||
               mode == UIMode.TargetingPan ||
               mode == UIMode.TargetingZoom;
    }

    /// <summary>
    /// Every mode change in this file passes through this property; the setter writes the backing
    /// field only when the value differs.
    /// </summary>
    UIMode currentUIMode {
        get { return _currentUIMode; }
        set {
            if (_currentUIMode != value) {
                _currentUIMode = value;
            }
        }
    }

    /// <summary>
    /// A press that hits the UI moves to UI mode and cancels any aim in progress. The exceptions
    /// are the minimap and a targetable unit button, which return early so the later update can
    /// hit-test them. Any other press starts either a sweep-select touch or a one-finger touch,
    /// recording the start time. A one-finger touch also records the first velocity sample used by
    /// the fling test.
    /// </summary>
    void UIStartMouseDown()
    {
        startMouseDownPosition = new Vector2(Input.mousePosition.x, Input.mousePosition.y);

        bool isTargeting = IsModeTargeting(currentUIMode);

        // Start panning the camera or targeting an ability?
        if (IsPointerOverUIObject()) {
            // Still targeting: exception is minimap which may be
            // partially obscured by a unit.
            if (isTargeting) {
                if (IsPointerOverUIObject(miniMap.gameObject)) {
                    // MiniMap must be handled in Update() for hit testing.
                    return;
                }
                // There is no break, so if several buttons overlap under the pointer, the last one
                // in the list wins.
                GveUI_UnitButton unitButton = null;
                foreach (GveUI_UnitButton b in unitButtons) {
                    if (IsPointerOverUIObject(b.gameObject)) {
                        unitButton = b;
                    }
                }
                if(unitButton!=null && unitButton.IsUnitTargetable){
                    // Targetable UnitButton may be closer to than terrain;
                    // must be handled in Update() for hit testing.
                    return;
                }

                UITargetingEnd();
            }
            currentUIMode = UIMode.UI;
            return;
        }

        if (isModeSweepSelectUnits) {
            currentUIMode = UIMode.SweepSelectTouch1;
            tStartMouseDown = MkUtil.TimeElapsedMs;
        }
        else {
            currentUIMode = isTargeting ? UIMode.TargetingTouch1 : UIMode.Touch1;
            tStartMouseDown = MkUtil.TimeElapsedMs;
            UIStartMouseVelocitySample();
        }
    }

    /// <summary>
    /// Restarting the sample buffer makes the fling velocity measure only the current gesture.
    /// </summary>
    void UIStartMouseVelocitySample()
    {
        mouseVelocitySample.Clear();
        UIAddMouseVelocitySample();
    }

    void UIAddMouseVelocitySample()
    {
        mouseVelocitySample.AddSample(new Vector2(Input.mousePosition.x, Input.mousePosition.y), MkUtil.TimeElapsedMs);
    }

    /// <summary>
    /// Called when a pinch drops to one finger. The remaining finger becomes the new pan origin, so
    /// the next pan delta is measured from where that finger is now. If the pointer is over UI, the
    /// mode drops to UI and any aim is cancelled.
    /// </summary>
    void UIResumePan()
    {
        priorMousePositionPan = new Vector2(Input.mousePosition.x, Input.mousePosition.y);
        tPriorPositionPanFling = MkUtil.TimeElapsedMs;

        bool isTargeting = IsModeTargeting(currentUIMode);
        if (IsPointerOverUIObject()) {
            if (isTargeting) {
                UITargetingEnd();
            }
            currentUIMode = UIMode.UI;
        }
        else {
            UIStartMouseVelocitySample();
            currentUIMode = isTargeting ? UIMode.TargetingPan : UIMode.Pan;
            UISwitchToPannableCamera();
        }
    }

    void UIStartPan()
    {
        // Throws if a pan is already running.
        if (currentUIMode == UIMode.Pan || currentUIMode == UIMode.TargetingPan) {
            throw new InvalidOperationException("UIStartPan in mode " + this.currentUIMode);
        }

        // Switches to the pan mode that matches whether an ability is being aimed, cuts to a
        // manual camera and clears the aim's touch point. It then runs one pan step; because the
        // origin was just set to the current mouse, that step moves nothing but does record a
        // velocity sample.
        currentUIMode = IsModeTargeting(currentUIMode) ? UIMode.TargetingPan : UIMode.Pan;
        UISwitchToPannableCamera();

        uiTargeting.ClearTargetingUITouchPosition();

        priorMousePositionPan = new Vector2(Input.mousePosition.x, Input.mousePosition.y);
        tPriorPositionPanFling = MkUtil.TimeElapsedMs;

        UIDoPan();
    }

    /// <summary>
    /// Clones the current camera as a manual pinch-zoom camera. The zoom is read before cloning and
    /// set back as the master zoom afterwards, so the master zoom matches the view that was cloned.
    /// The current camera must be a GveCameraPinchZoom, or the cast throws.
    /// </summary>
    GveCamera.GveCameraPinchZoom CloneCurrentCamera()
    {
        // Copy the point of view from the current animation.
        float fZoom = UIGetCurrentCameraZoom();
        GveCamera.GveCam curCamera = trackCamera.GetCurrentCamera();
        GveCamera.GveCameraPinchZoom retVal = ((GveCamera.GveCameraPinchZoom)curCamera).CloneManualCamera();
        GveCamera.GveCameraPinchZoom.SetMasterZoom(fZoom);
        return retVal;
    }

    void UISwitchToPannableCamera()
    {
        // Pan, fling and resume go through here so their deltas act on a manual camera copied from
        // the current view.
        GveCamera.GveCameraPinchZoom manualCamera = CloneCurrentCamera();
        // Switch to the Manual clone.
        trackCamera.CutToCamera(manualCamera);
    }

    public void UIMapPanStart(MkVector2 gridTarget)
    { 
        // In Idle, UI or TargetingIdle, a manual clone aimed at the grid point's world position is
        // blended to over CameraBlendTimeStartMiniMapPan with quad easing. With the stats panel
        // open the call is silently ignored; any other mode logs an error.
        switch (currentUIMode) {
            case UIMode.StatsPanelOpen: 
                break;
            
            case UIMode.Idle: case UIMode.UI: case UIMode.TargetingIdle:
            GveCamera.GveCameraPinchZoom manualCamera = CloneCurrentCamera();
            Vector3 toLookAt = AStar.GridToWorld(gridTarget);
            manualCamera.SetLookAtPosition(toLookAt);
            trackCamera.BlendToCamera(manualCamera, CameraBlendTimeStartMiniMapPan, MkEase.EaseStyle.QuadEaseInOut);
            break;

            default:
            log.Error("UIMapPanStart ignored in mode ", currentUIMode);
            break;
        }
    }

    public void UIMapPanUpdate(MkVector2 gridTarget, bool isEnd = false)
    { 
        // Follows the minimap drag by setting the current camera's look-at directly, with no
        // blend. This works only while the manual pinch-zoom camera left by UIMapPanStart is
        // current; otherwise an error is logged.
        switch (currentUIMode) {
            case UIMode.StatsPanelOpen: 
                break;
            
            case UIMode.Idle: case UIMode.UI: case UIMode.TargetingIdle:
            GveCamera.GveCam curCamera = trackCamera.GetCurrentCamera();
            if (curCamera is GveCamera.GveCameraPinchZoom) {
                GveCamera.GveCameraPinchZoom panCamera = (GveCamera.GveCameraPinchZoom) curCamera;
                if (panCamera.IsManual) {
                    Vector3 toLookAt = AStar.GridToWorld(gridTarget);
                    panCamera.SetLookAtPosition(toLookAt);
                }
                else {
                    log.Error("UIMapPanUpdate panCamera is not manual");
                }
            }
            else {
                log.Error("UIMapPanUpdate currentCamera is not GveCameraPinchZoom");
            }
            break;

            default:
            log.Error("UIMapPanUpdate ignored in mode ", currentUIMode);
            break;
        }
    }

    void UIStartSweepDrag()
    {
        // Runs once the press has moved past the drag threshold: shows the rectangle image and
        // draws it at once from the press point.
        if (currentUIMode == UIMode.SweepSelectDrag) {
            throw new InvalidOperationException("UIStartSweepDrag in mode " + this.currentUIMode);
        }

        currentUIMode = UIMode.SweepSelectDrag;
        sweepSelectImage.SetActive(true);

        UIDoSweepDrag();
    }

    void UIDoSweepDrag()
    {
        if (currentUIMode != UIMode.SweepSelectDrag) {
            throw new InvalidOperationException("UIDoSweepDrag in mode " + this.currentUIMode);
        }

        Vector2 sweepTouch1 = new Vector2(Input.mousePosition.x, Input.mousePosition.y);
        UIDrawSweepRect(startMouseDownPosition, sweepTouch1);
    }

    /// <summary>
    /// Orders the two corners into min and max and clamps them to the screen. It then divides by
    /// the canvas scale factor because anchoredPosition and sizeDelta are in canvas units. With
    /// factor 2, corners (300, 40) and (100, 200) give position (50, 20) and size (100, 80).
    /// </summary>
    void UIDrawSweepRect(Vector2 touch0, Vector2 touch1)
    {
        Vector2 sweepRectMin = Vector2.Min(touch0, touch1);
        Vector2 sweepRectMax = Vector2.Max(touch0, touch1);

        sweepRectMin = Vector2.Max(sweepRectMin, Vector2.zero);
        sweepRectMax = Vector2.Min(sweepRectMax, new Vector2(Screen.width, Screen.height));

        RectTransform rect = (RectTransform)sweepSelectImage.transform;
        float scaleFactor = 1.0f / CanvasScreenCombat.scaleFactor;
        rect.anchoredPosition = sweepRectMin * scaleFactor;
        rect.sizeDelta = (sweepRectMax-sweepRectMin) * scaleFactor;
    }


    float UIGetCurrentCameraZoom()
    {
        // Zoom is a master value shared by the pinch-zoom cameras. Any other current camera, or a
        // missing tracked camera, reads as 1.
        if (trackCamera != null) {
            GveCamera.GveCam curCamera = trackCamera.GetCurrentCamera();
            return (curCamera is GveCamera.GveCameraPinchZoom) ? GveCamera.GveCameraPinchZoom.GetCurrentZoom() : 1.0f;
        }
        return 1.0f;
    }

    float UIGetCurrentCameraTargetRange()
    {
        if (trackCamera == null) {
            throw new InvalidOperationException("UIGetCurrentCameraTargetRange with null targetCamera; was GetCamera() initialized?");
        }
        return trackCamera.GetCurrentCamera().CameraTargetRange;
    }

    float UIGetCurrentCameraVerticalFOVMeters()
    {
        if (trackCamera == null) {
            throw new InvalidOperationException("UIGetCurrentCameraTargetRange with null targetCamera; was GetCamera() initialized?");
        }
        return trackCamera.GetCurrentCamera().VerticalFOVMeters;
    }

    /// <summary>
    /// Unity reports a dpi of 0 when it cannot tell, so 160 is assumed in that case. Every
    /// inch-based threshold in this file is scaled by this value.
    /// </summary>
    static float GetScreenDPI()
    {
        float dpi = Screen.dpi;
        return dpi == 0 ? 160.0f : dpi;
    }

    void UIDoPan()
    {
        // Each step pans by the mouse movement since the previous step, converted by
        // ScaleMouseToPanDelta, and adds a velocity sample for the fling test. Only a pinch-zoom
        // camera is moved; any other current camera ignores the delta.
        if (currentUIMode != UIMode.Pan && currentUIMode != UIMode.TargetingPan) {
            throw new InvalidOperationException("UIDoPan in mode " + this.currentUIMode);
        }

        Vector2 touch0 = new Vector2(Input.mousePosition.x, Input.mousePosition.y);
        long tNow = MkUtil.TimeElapsedMs;

        UIAddMouseVelocitySample();

        Vector2 delta = touch0 - priorMousePositionPan;
        priorMousePositionPan = touch0;
        tPriorPositionPanFling = tNow;

        float scale = ScaleMouseToPanDelta();
        delta *= scale;

        GveCamera.GveCam curCamera = trackCamera.GetCurrentCamera();
        if (curCamera is GveCamera.GveCameraPinchZoom) {
            ((GveCamera.GveCameraPinchZoom)curCamera).AdjustPan(delta);
        }
    }

    bool UIEndTouchIsFling()
    {
        // Decides on release whether a pan becomes a fling. The gesture must have moved at least
        // MinFlingThresholdInches overall and have a nonzero velocity over the sampling window.
        // That velocity is converted to map units per second, capped at 10 and stored for
        // UIDoPanFling.
        if (currentUIMode != UIMode.Pan && currentUIMode != UIMode.Touch1 && currentUIMode != UIMode.TargetingPan && currentUIMode != UIMode.TargetingTouch1) {
            throw new InvalidOperationException("UIEndTouchIsFling in mode " + this.currentUIMode);
        }

        UIAddMouseVelocitySample();

        float minFlingDistance = MinFlingThresholdInches * GetScreenDPI();

        Vector2 totalMouseMove = mouseVelocitySample.LastSample.Value - mouseVelocitySample.FirstSample.Value;
        if (totalMouseMove.sqrMagnitude < minFlingDistance * minFlingDistance) {
            return false;
        }

        Vector2 pixelMoveVelocity = mouseVelocitySample.GetVelocity(MkUtil.TimeElapsedMs, VelocitySampleMinDurationMs, VelocitySamplePreferredDurationMs);
        if (pixelMoveVelocity.Equals(Vector2.zero)) {
            return false;
        }

        panDeltaVelocity = pixelMoveVelocity * ScaleMouseToPanDelta();
        tPriorPositionPanFling = MkUtil.TimeElapsedMs;
        
        const float maxSpeed = 10; // game map units per second
        // The cap keeps the direction: a velocity of (12, 16), with magnitude 20, is scaled by
        // 10/20 to (6, 8).
        if (panDeltaVelocity.sqrMagnitude > maxSpeed * maxSpeed) {
            panDeltaVelocity *= maxSpeed / panDeltaVelocity.magnitude;
        }

        const float MinFlingSpeed = 1.0f;
        const float YBias = 2.0f;

        // Vertical motion counts double against the minimum speed of 1: (0, 0.6) passes as 1.2,
        // while (0.6, 0) fails.
        Vector2 adjustedVelocity = new Vector2(panDeltaVelocity.x, panDeltaVelocity.y * YBias);
        return adjustedVelocity.sqrMagnitude >= MinFlingSpeed * MinFlingSpeed;
    }

    float ScaleMouseToPanDelta()
    {
        // Gives map units per pixel as the reciprocal of the smaller of three inches of screen and
        // the screen width times TeamSelectionUnitListButtonScale. At 160 dpi, with the width term
        // larger, 480 pixels move the map by one unit.
        return 1 / Math.Min(GetScreenDPI() * 3, Screen.width * TeamSelectionUnitListButtonScale);
    }

    /**
     * Moves the pan camera, applies a decelerate for mouse velocity estimation.
     */
    bool UIDoPanFling()
    {
        // Each frame moves the camera by velocity times elapsed seconds, then slows it twice: a
        // proportional drag of 1 per second, then a constant 2 units per second along the current
        // direction. From speed 10 over 0.1 s, the drag gives 9 and the constant term 8.8. Returns
        // true, ending the fling, when a step would reverse the velocity or when AdjustPan returns
        // true.
        if (currentUIMode != UIMode.Fling && currentUIMode != UIMode.TargetingFling) {
            throw new InvalidOperationException("UIDoPanFling in mode " + this.currentUIMode);
        }

        long tNow = MkUtil.TimeElapsedMs;
        // Elapsed time is measured from the last pan step or fling frame, which is why UIDoPan and
        // UIEndTouchIsFling also stamp tPriorPositionPanFling.
        float tDelta = (tNow - tPriorPositionPanFling) * 0.001f;
        tPriorPositionPanFling = tNow;

        Vector2 mapMoveDelta = panDeltaVelocity * tDelta;

        GveCamera.GveCam curCamera = trackCamera.GetCurrentCamera();
        if (curCamera is GveCamera.GveCameraPinchZoom) {
            if (((GveCamera.GveCameraPinchZoom)curCamera).AdjustPan(mapMoveDelta)) {
                panDeltaVelocity = Vector2.zero;
                return true;
            }
        }

        const float deceleratePanFlingPerSecond = 1.0f;
        Vector2 decelerateMag = -panDeltaVelocity * (tDelta * deceleratePanFlingPerSecond);
        if (decelerateMag.sqrMagnitude >= panDeltaVelocity.sqrMagnitude) {
            panDeltaVelocity = Vector2.zero;
        }
        else {
            panDeltaVelocity += decelerateMag;
        }

        const float deceleratePerpFlingPerSecond = 2.0f;
        Vector2 decelerateMagPerp = -panDeltaVelocity.normalized * (tDelta * deceleratePerpFlingPerSecond);
        if (decelerateMagPerp.sqrMagnitude >= panDeltaVelocity.sqrMagnitude) {
            panDeltaVelocity = Vector2.zero;
            return true;
        }
        panDeltaVelocity += decelerateMagPerp;
        return false;
    }

    void UIGoToIdle()
    {
        // Returns to TargetingIdle while aiming, so an aim survives the end of a pan or fling;
        // otherwise returns to Idle.
        currentUIMode = IsModeTargeting(currentUIMode) ? UIMode.TargetingIdle : UIMode.Idle;
    }

    void UIGoToMultiTouch()
    {
        // More than two touches cancel any aim before entering multi-touch.
        if (IsModeTargeting(currentUIMode)) {
            UITargetingEnd();
        }
        this.currentUIMode = UIMode.MultiTouch;
    }

    void UIGoToFling()
    {
        // Cuts to a manual camera so that the fling moves a pinch-zoom camera.
        currentUIMode = IsModeTargeting(currentUIMode) ? UIMode.TargetingFling : UIMode.Fling;
        UISwitchToPannableCamera();
    }


    /**
     * Initiates a Pinch zoom.
     */
    void UIStartPinchZoom()
    {
        // Requires exactly two touches and no zoom already in progress. It records the finger
        // separation and zoom at the start, because each later step zooms by the change from these
        // values rather than from the previous frame.
        if (Input.touchCount != 2) {
            throw new InvalidOperationException("UIStartPinchZoom touchCount " + Input.touchCount);
        }
        if (currentUIMode == UIMode.Zoom || currentUIMode == UIMode.TargetingZoom) {
            throw new InvalidOperationException("UIStartPinchZoom mode " + this.currentUIMode);
        }

        bool isTargeting = IsModeTargeting(currentUIMode);
        currentUIMode = isTargeting ? UIMode.TargetingZoom : UIMode.Zoom;

        Touch t0 = Input.GetTouch(0);
        Touch t1 = Input.GetTouch(1);
        startPinchZoomSeparation = (t0.position - t1.position).magnitude;
        startPinchZoomZoom = UIGetCurrentCameraZoom();
    }

    void UIDoPinchZoom()
    {
        // The new zoom is the start zoom minus the separation change divided by the smaller of
        // three inches and the width term, clamped to 0..1, so spreading the fingers lowers the
        // value. Starting from 0.5, spreading by 240 px against 480 gives 0. A cancelled touch
        // only logs an error and leaves the zoom unchanged.
        if (Input.touchCount != 2) {
            throw new InvalidOperationException("UIDoPinchZoom touchCount " + Input.touchCount);
        }
        if (currentUIMode != UIMode.Zoom && currentUIMode != UIMode.TargetingZoom) {
            throw new InvalidOperationException("UIDoPinchZoom mode " + this.currentUIMode);
        }

        // Store both touches.
        Touch t0 = Input.GetTouch(0);
        Touch t1 = Input.GetTouch(1);

        if (t0.phase == TouchPhase.Canceled || t1.phase == TouchPhase.Canceled) {
            log.Error("UIDoPinchZoom TouchPhase.Canceled");
        }
        else {
            GveCamera.GveCam curCamera = trackCamera.GetCurrentCamera();
            if (curCamera is GveCamera.GveCameraPinchZoom) {
                float separation = (t0.position - t1.position).magnitude;
                float separationDelta = separation - startPinchZoomSeparation;

                // Normalize the zoom to the smallest of: a fingertip's width plus width of the thumbnail 
                // and the screen is twice the width of the hand.
                float fingertipWidthAssumed = Math.Min(GetScreenDPI() * 3, Screen.width * TeamSelectionUnitListButtonScale);
                float separationDeltaZoom = separationDelta / fingertipWidthAssumed;
                float zoom = Mathf.Clamp(startPinchZoomZoom - separationDeltaZoom, 0.0f, 1.0f);

                GveCamera.GveCameraPinchZoom.SetMasterZoom(zoom);
            }
        }
    }


    void UIDoScrollWheelZoom(float scrollWheelDelta)
    {
        // Each unit of scroll delta changes the master zoom by -0.5, so scrolling up by 1 lowers
        // it by 0.5. This applies only when the current camera is a pinch-zoom camera.
        GveCamera.GveCam curCamera = trackCamera.GetCurrentCamera();
        if (curCamera is GveCamera.GveCameraPinchZoom) {
            float zoomWheelDeltaMax = -0.5f;
            GveCamera.GveCameraPinchZoom.AdjustMasterZoom(zoomWheelDeltaMax * scrollWheelDelta);
        }
    }
        

    void UIUpdateIndicatorGlobalZoom()
    {
        // The indicator zoom is interpolated by the square of the camera zoom, so it grows slowly
        // at first: zoom 0.5 moves only a quarter of the way from MinTargetingIndicatorZoom to
        // MaxTargetingIndicatorZoom.
        GlobalCameraZoom = UIGetCurrentCameraZoom();
        // Global indicator quadratic zoom from 100% to 200%.
        IndicatorGlobalZoom = Mathf.Lerp(MinTargetingIndicatorZoom, MaxTargetingIndicatorZoom, GlobalCameraZoom * GlobalCameraZoom);
        VerticalFOVMeters = UIGetCurrentCameraVerticalFOVMeters();
    }

    void UIUpdateHitTestGlobalZoom()
    {
        // Converts a touch error in inches into a world radius at the camera's target range, and
        // returns early while Camera.current is null. For example, 16 px of error on an 800
        // px-high screen is 0.02. With a 60° field of view, tan 30° ≈ 0.577, so the radius is
        // 0.577 × 2 × 0.02 ≈ 0.023 per unit of range, about 0.46 at range 20.
        Camera cam = Camera.current;
        if (cam == null) {
            return;
        }

        float fovDegrees = cam.fieldOfView;

        // Inches target
        float errorScreenTargetPixels = GetScreenDPI() * HitTestScreenTouchErrorInches;
        // Normalized to closer dimension.
        float errorScreenTarget = errorScreenTargetPixels / Screen.height;

        // The tangent of half the vertical FOV gives the view's half-height per unit distance;
        // doubled, it is the full height, then scaled by the error fraction and the camera's
        // target range.
        float radiusMs01 = (float)Math.Tan(fovDegrees * Mathf.Deg2Rad / 2f);
        float radiusMs = radiusMs01 * 2.0f * errorScreenTarget;
        float tRange = UIGetCurrentCameraTargetRange();
        GlobalHitTestTouchErrorRadius = radiusMs * tRange;
    }

    void UIStartTouchSelectRect()
    {
        // Two fingers in sweep mode draw a selection rect. Any aim is cancelled first, and the
        // rect and the selection are updated immediately.
        if (Input.touchCount != 2) {
            throw new InvalidOperationException("UIStartTouchSelectRect touchCount " + Input.touchCount);
        }
        if (currentUIMode == UIMode.SelectRect) {
            throw new InvalidOperationException("UIStartTouchSelectRect mode " + this.currentUIMode);
        }

        if (IsModeTargeting(currentUIMode)) {
            UITargetingEnd();
        }

        currentUIMode = UIMode.SelectRect;
        sweepSelectImage.SetActive(true);

        UIDoSelectRect();
    }

    void UIDoSelectRect()
    {
        // Each step takes the two touches as opposite corners, stores them for
        // UISweepSelectUpdateSelectedUnits and reselects the units inside.
        if (Input.touchCount != 2) {
            throw new InvalidOperationException("UIStartTouchSelectRect touchCount " + Input.touchCount);
        }

        Touch t0 = Input.GetTouch(0);
        Touch t1 = Input.GetTouch(1);
        sweepRectTouch0 = t0.position;
        sweepRectTouch1 = t1.position;
        UIDrawSweepRect(sweepRectTouch0, sweepRectTouch1);

        UISweepSelectUpdateSelectedUnits();
    }

    public void UITargetingStart(GveUI_AttackButton attackButton, MkAttackTargetType targetType)
    {
        // The aim is unhidden first, so a hide from an earlier aim does not carry over. Aiming
        // starts only when the character has a snapshot set for the ability; otherwise an error is
        // logged and the mode is left unchanged.
        TargetingHideUI = false;
        if (!attackButton.Character.GetAbilitySnapshot(attackButton.Attack).IsSet) {
            log.Error("UITargetingStart for ", attackButton.Attack, " is NotSet");
            return;    
        }

        currentUIMode = UIMode.TargetingIdle;
        targetingAttackButton = attackButton;

        uiTargeting.UITargetingStart(attackButton.Character, attackButton.Attack);
    }

    void UITargetingEnd()
    {
        // Always returns to Idle rather than TargetingIdle, clears the aimed button and ends both
        // button tracking and the targeting display.
        currentUIMode = UIMode.Idle;
        targetingAttackButton = null;

        activityButtonHandler.TrackingEnd();
        uiTargeting.UITargetingEnd();
    }

    void UITargetingStartMouseDown()
    {
        // Handles a press on the map while aiming. If the pointer is over UI here, an error is
        // logged but the press still proceeds.
        if (IsPointerOverUIObject()) {
            log.Error("UITargetingStartMouseDown called over UI element?");
        }
        startMouseDownPosition = new Vector2(Input.mousePosition.x, Input.mousePosition.y);
        currentUIMode = UIMode.TargetingTouch1;
        tStartMouseDown = MkUtil.TimeElapsedMs;
    }

    bool UIDoTargetingDrag()
    {
        // Casts a ray from the mouse onto a horizontal plane through the caster's indicator point,
        // stores the hit as the aim's touch position and returns true. A ray level with or above
        // the horizon is tilted down to a y of -0.01 before normalising, so it points below the
        // horizon and can still meet the plane far away. Over UI, the aim is hidden and false is
        // returned.
        MkAttackTargetType targetType = targetingAttackButton.Attack.TargetType;

        if (IsPointerOverUIObject()) {
            TargetingHideUI = true;
        }
        else {
            Ray ray = Camera.main.ScreenPointToRay(Input.mousePosition);
            float minYRayDistance = -0.01f;
            if (ray.direction.y > minYRayDistance) {
                Vector3 newDir = new Vector3(ray.direction.x, minYRayDistance, ray.direction.z).normalized;
                ray = new Ray(ray.origin, newDir);
            }
            Plane touchPlane = new Plane(Vector3.up, targetingAttackButton.Character.GetIndicatorPlanePoint());

                float rayDistance;
                bool raycastWorked = touchPlane.Raycast(ray, out rayDistance);
                if (raycastWorked) {
                    Vector3 vHit = ray.GetPoint(rayDistance);
                    uiTargeting.SetTargetingUITouchPosition(vHit);
                    return true;
                }
                else {
                    log.Error("UIDoTargetingDrag no touchPlane hit, rayDistance ", rayDistance);
                }
        }
        return false;
    }

    void UISweepSelectUpdateSelectedUnits()
    {
        // There are three ways to select: the two-touch rect, the rect from the press point to the
        // current mouse during a sweep drag, or, for a tap, the teammate unit under the pointer. A
        // tap on nothing gives an empty selection.
        List<GveCharacter> selectList;
        if (currentUIMode == UIMode.SelectRect) {
            selectList = FindUnitsInRect(thisTeamUnits, sweepRectTouch0, sweepRectTouch1);
        }
        else if (currentUIMode == UIMode.SweepSelectDrag) {
            Vector2 touch1 = new Vector2(Input.mousePosition.x, Input.mousePosition.y);
            selectList = FindUnitsInRect(thisTeamUnits, startMouseDownPosition, touch1);
        }
        else {
            selectList = new List<GveCharacter>();

            // Not a drag, select closest unit
            GveCharacter hit = RayCastUnits(GveGameController.LayerUnitsTeammateMask, null);
            if (hit != null) {
                selectList.Add(hit);
            }
        }

        SetSelectedUnits(selectList);
    }

    void UIEndSweepSelect()
    {
        // Hides the rectangle; the selection stays as it was last set.
        sweepSelectImage.SetActive(false);
    }

    private GameObject panelCombat;
    private GameObject panelMarkers;
    /// <summary>
    /// Set on a press that lands on the minimap in UI or TargetingIdle mode. While it is set, held
    /// moves pan the camera; a release clears it.
    /// </summary>
    private bool isMiniMapPan;
    private float GlobalCameraZoom;
    private float IndicatorGlobalZoom;
    private float VerticalFOVMeters;
    /// <summary>
    /// World radius around the ground point within which RayCastUnits still picks a unit;
    /// recomputed on each handled input frame by UIUpdateHitTestGlobalZoom.
    /// </summary>
    private float GlobalHitTestTouchErrorRadius;

    /// <summary>
    /// Hides the aim of the targeting UI, e.g. while the pointer is over the UI.
    /// </summary>
    private bool TargetingHideUI
    {
        // Forwards straight to uiTargeting.IsHidden.
        set { uiTargeting.IsHidden = value; }
    }

    /// <summary>
    /// Loads the match views on a canvas of their own under the dialogs: team select with the unit chooser
    /// and the slot buttons, the combat UI (hidden until the characters are ready) and the hint dialog.
    /// </summary>
    void InitCombatUI()
    {
        // Sorting order -1 puts this canvas below any canvas at the default order 0. The added
        // GraphicRaycaster makes its widgets count in the pointer-over-UI raycasts.
        GameObject canvasObject = new GameObject("CanvasScreenCombat");
        CanvasScreenCombat = canvasObject.AddComponent<Canvas>();
        CanvasScreenCombat.sortingOrder = -1;
        canvasObject.AddComponent<GraphicRaycaster>();
        GameObject panel = GveGameController.GetUIInstance("Panel/PanelMatch");
        panel.transform.SetParent(canvasObject.transform, false);

        TextMatchStatus = GveUtil.FindComponent<Text>(panel, "TextMatchStatus");
        PanelSelectCountdown = GveUtil.FindChild(panel, "PanelSelectCountdown");
        selectTextCountdown = GveUtil.FindComponent<Text>(panel, "TextCountdown");
        unitChooser = GveUtil.FindComponent<GveUI_UnitChooser>(panel, "UnitChooser");
        // The chooser receives the character catalogue together with callbacks for availability
        // and for selection.
        unitChooser.Init(MkCharacter.Catalogue, IsUnitAvailable, SetUnitListSelection);
        PanelUnlock = GveUtil.FindComponent<GveUI_PanelUnlock>(panel, "PanelUnlock");
        PanelUnlock.gameObject.SetActive(false);
        selectButtonLockIn = GveUI_TextButton.InitInstance(GveUtil.FindGameObject(panel, "TextButtonLockIn"), OnClickLockIn, null);
        selectButtonLockIn.IsEnabled = false;

        uiTargeting = GveUtil.FindComponent<GveUI_Targeting>(panel, "Targeting");
        uiTargeting.Init(CanvasScreenCombat);
        unitButtonsPanel = GveUtil.FindChild(panel, "PanelUnitButtons");
        UnitTeamSelectionHandler teamSelectionHandler = new UnitTeamSelectionHandler(this);
        // Splits the panel width evenly, then shifts each button 5 to the right and narrows it by
        // 10, leaving 10 between neighbours. A 600-wide panel with 3 units gives buttons at 5, 205
        // and 405, each 190 wide.
        float buttonWidth = ((RectTransform)unitButtonsPanel.transform).rect.width / NUnitsPerTeam;
        for (int i = 0; i < NUnitsPerTeam; i++)
        {
            GameObject button = GveGameController.GetUIInstance("Panel/ButtonUnit");
            button.name = "ButtonUnit" + i;
            button.transform.SetParent(unitButtonsPanel.transform, false);
            ((RectTransform)button.transform).SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, i * buttonWidth + 5, buttonWidth - 10);
            unitButtons.Add(GveUI_UnitButton.InitInstance(button, teamSelectionHandler, uiTargeting));
        }

        panelCombat = GveUtil.FindChild(panel, "PanelCombat");
        panelCombat.SetActive(false);
        panelMarkers = GveUtil.FindChild(panel, "PanelMarkers");
        panelCombatButtons = GveUtil.FindChild(panel, "PanelCombatButtons");
        miniMap = GveUtil.FindComponent<GveUI_MiniMap>(panel, "MiniMap");
        stashInventory = GveUtil.FindComponent<GveUI_Stash>(panel, "PanelStash");
        panelDeadEnemies = GveUtil.FindChild(panel, "PanelDeadEnemies");
        deadEnemyButtons = new List<GveUI_ButtonDeadUnit>();
        buttonSweepSelect = GveUtil.FindGameObject(panel, "ButtonSweepSelect").AddComponent<GveUI_ImageButton>();
        buttonSweepSelect.Init(new GveUI_ImageButton.SimpleButtonHandler(UIToggleSweepSelect));
        sweepSelectImage = GveUtil.FindChild(panel, "SweepSelectImage");
        sweepSelectImage.SetActive(false);
        unitStatDialog = GveUtil.FindComponent<GveUI_PanelCharacter>(panel, "PanelStats");
        // The stat dialog starts in unit-list mode, and its close button returns it to that mode.
        unitStatDialog.Show(GveUI_PanelCharacter.Mode.UnitList);
        buttonCloseStatDialog = GveUI_TextButton.InitInstance(GveUtil.FindGameObject(panel, "TextButtonCloseStats"),
            delegate { ShowStatsPanel(GveUI_PanelCharacter.Mode.UnitList); }, null);
        uiArrow = GveUtil.FindComponent<GveUI_Arrow>(panel, "Arrow");
        uiArrow.gameObject.SetActive(false);
        panelOpponentInfo = GveUtil.FindChild(panel, "PanelOpponentInfo");
        panelOpponentInfo.SetActive(false);
        opponentImageLeagueIcon = GveUtil.FindComponent<Image>(panel, "ImageLeagueIcon");
        opponentTextName = GveUtil.FindComponent<Text>(panel, "TextOpponentName");
        if (GameInfo.IsPvP)
        {
            // In PvP, every slot except the one at this client's index is treated as a human
            // opponent and added by its user id.
            humanOpponentUserIds.AddRange(GameInfo.Slots.Where((slot, i) => i != MyClientNumber).Select(slot => slot.UserId));
        }
        networkConnectionMonitor = GveUtil.FindComponent<GveUI_Network>(panel, "PanelNetwork");
        panelAnnounce = GveUtil.FindComponent<GveUI_Announce>(panel, "PanelAnnounce");
        panelVictoryDefeat = GveUtil.FindComponent<GveUI_VictoryDefeat>(panel, "PanelVictoryDefeat");
        panelVictoryDefeat.gameObject.SetActive(false);
        activityButtonHandler = new ActivityButtonHandler(this);

        if (GveGameController.DbgShowDbgStrings)
        {
            GameObject dbgClock = GveGameController.GetUIInstance("Panel/PanelDbgClock");
            dbgClock.transform.SetParent(canvasObject.transform, false);
            // Turning off raycastTarget keeps the clock overlay from counting as UI under the
            // pointer.
            foreach (Graphic graphic in dbgClock.GetComponentsInChildren<Graphic>()) graphic.raycastTarget = false;
            dbgClockSync = dbgClock.GetComponent<GveUI_DbgClock>();
        }

        dialogContext = new GveUI_Dialog.Context(CanvasScreenCombat);
        dialogHint = GveUI_DialogHint.Create(dialogContext);
        SoundManagerGame = new GveSoundManager();
    }

    private void OnClickLockIn()
    {
        OnThisClientTeamSelectionDone();
    }

    /// <summary>
    /// One frame of mouse and touch input in combat: camera pan, fling and zoom, unit selection, ability
    /// targeting and minimap pan. In team select and with the stats panel open, only the UI takes input.
    /// </summary>
    void UpdateHandleUserInput(int executeGameCommandsMaxMs)
    {
        if (!CharactersAreReady || currentUIMode == UIMode.StatsPanelOpen)
        {
            return;
        }
        // Zoom-derived values are refreshed before any handler reads them, including the hit-test
        // radius that RayCastUnits uses.
        UIUpdateIndicatorGlobalZoom();
        UIUpdateHitTestGlobalZoom();
        if (Input.mouseScrollDelta.y != 0)
        {
            UIDoScrollWheelZoom(Input.mouseScrollDelta.y);
        }
        // Two or more touches, or an ongoing zoom, rect or multi-touch mode, go to
        // UIHandleMultiTouch and skip mouse handling this frame. That is also where lifting back
        // to one or zero fingers is handled.
        if (Input.touchCount >= 2 || currentUIMode == UIMode.Zoom || currentUIMode == UIMode.TargetingZoom ||
            currentUIMode == UIMode.SelectRect || currentUIMode == UIMode.MultiTouch)
        {
            UIHandleMultiTouch(Input.touchCount);
            return;
        }
        Vector2 pointer = Input.mousePosition;
        // Down, held and up are checked in that order, so each frame handles at most one of them.
        // A fling advances only on frames with no button activity.
        if (Input.GetMouseButtonDown(0))
        {
            if (IsModeTargeting(currentUIMode) && !IsPointerOverUIObject())
            {
                UITargetingStartMouseDown();
            }
            else
            {
                UIStartMouseDown();
            }
            // The minimap pan is decided after the press handler has set the mode. Only a press
            // that ended in UI or TargetingIdle over the minimap pans.
            isMiniMapPan = (currentUIMode == UIMode.UI || currentUIMode == UIMode.TargetingIdle) && IsPointerOverUIObject(miniMap.gameObject);
            if (isMiniMapPan)
            {
                UIMapPanStart(miniMap.ScreenToGrid(pointer));
            }
        }
        else if (Input.GetMouseButton(0))
        {
            // The drag distance is measured from the press position against MinDragThresholdInches
            // of screen. Below it, Touch1 and SweepSelectTouch1 remain taps.
            bool isDrag = (pointer - startMouseDownPosition).magnitude >= MinDragThresholdInches * GetScreenDPI();
            switch (currentUIMode)
            {
                case UIMode.Touch1:
                    if (isDrag) UIStartPan();
                    break;
                case UIMode.Pan: case UIMode.TargetingPan:
                    UIDoPan();
                    break;
                // While aiming, every held frame moves the aim point under the pointer.
                case UIMode.TargetingTouch1:
                    UIDoTargetingDrag();
                    break;
                case UIMode.SweepSelectTouch1:
                    if (isDrag) UIStartSweepDrag();
                    break;
                case UIMode.SweepSelectDrag:
                    UIDoSweepDrag();
                    UISweepSelectUpdateSelectedUnits();
                    break;
                case UIMode.UI: case UIMode.TargetingIdle:
                    if (isMiniMapPan) UIMapPanUpdate(miniMap.ScreenToGrid(pointer));
                    break;
            }
        }
        else if (Input.GetMouseButtonUp(0))
        {
            isMiniMapPan = false;
            switch (currentUIMode)
            {
                // A release without a drag selects the teammate under the pointer through the tap
                // branch of UISweepSelectUpdateSelectedUnits.
                case UIMode.Touch1: case UIMode.SweepSelectTouch1:
                    UISweepSelectUpdateSelectedUnits();
                    UIGoToIdle();
                    break;
                case UIMode.Pan: case UIMode.TargetingPan:
                    // A pan ends in a fling or in idle, depending on the release velocity.
                    if (UIEndTouchIsFling()) UIGoToFling(); else UIGoToIdle();
                    break;
                case UIMode.TargetingTouch1:
                    UIEndTargetingTouch();
                    break;
                case UIMode.SweepSelectDrag:
                    UISweepSelectUpdateSelectedUnits();
                    UIEndSweepSelect();
                    UIGoToIdle();
                    break;
                case UIMode.UI:
                    UIGoToIdle();
                    break;
            }
        }
        else if ((currentUIMode == UIMode.Fling || currentUIMode == UIMode.TargetingFling) && UIDoPanFling())
        {
            UIGoToIdle();
        }
    }

    /// <summary>
    /// Two fingers pinch-zoom, or draw a selection rect in sweep mode; more go to multi-touch. Lifting them
    /// resumes a pan with one finger left, else returns to idle.
    /// </summary>
    void UIHandleMultiTouch(int nTouches)
    {
        if (nTouches > 2)
        {
            // Once in MultiTouch, the mode stays even when the count drops back to two; only fewer
            // than two touches leave it.
            if (currentUIMode != UIMode.MultiTouch) UIGoToMultiTouch();
        }
        else if (nTouches == 2)
        {
            switch (currentUIMode)
            {
                case UIMode.Zoom: case UIMode.TargetingZoom:
                    UIDoPinchZoom();
                    break;
                case UIMode.SelectRect:
                    UIDoSelectRect();
                    break;
                case UIMode.MultiTouch:
                    break;
                default:
                    // From any mode other than the two-finger ones, a rect starts only when sweep
                    // mode and MultiTouchUnitSweepSelect are both on; otherwise a pinch zoom
                    // starts.
                    if (isModeSweepSelectUnits && MultiTouchUnitSweepSelect) UIStartTouchSelectRect(); else UIStartPinchZoom();
                    break;
            }
        }
        else
        {
            // With fewer than two touches, one finger left after a zoom resumes panning with that
            // finger. Every other case, including zero touches after a zoom, a rect or
            // multi-touch, goes idle, hiding the rect first if one was shown.
            bool isResume = nTouches == 1 && (currentUIMode == UIMode.Zoom || currentUIMode == UIMode.TargetingZoom);
            if (currentUIMode == UIMode.SelectRect) UIEndSweepSelect();
            if (isResume) UIResumePan(); else UIGoToIdle();
        }
    }

    /// <summary>
    /// A release over the map casts the aimed ability at that point, in that direction or on the enemy unit
    /// there; over the UI, or with no enemy for a unit ability, it cancels.
    /// </summary>
    void UIEndTargetingTouch()
    {
        // The button is captured before UITargetingEnd clears targetingAttackButton. The final aim
        // point is converted to grid coordinates. A Direction ability gets the offset from the
        // caster, so point (8, 5) from (6, 2) gives (2, 3); other types get the point itself.
        GveUI_AttackButton attackButton = targetingAttackButton;
        if (!IsPointerOverUIObject() && UIDoTargetingDrag())
        {
            MkVector2 point = AStar.WorldToGrid(uiTargeting.TouchPosition.Value);
            MkVector2 from = GetGridPosition(attackButton.Character);
            GveCharacter target = RayCastUnits(GveGameController.LayerUnitsEnemyMask, null);
            MkAttackTargetType targetType = attackButton.Attack.TargetType;
            // Unit abilities cast only on an enemy under the pointer. Other types cast with or
            // without one, passing a null unit when there is none.
            if (targetType != MkAttackTargetType.Unit || target != null)
            {
                TriggerAbility(attackButton, target == null ? null : target.Character,
                    targetType == MkAttackTargetType.Direction ? new MkVector2(point.x - from.x, point.y - from.y) : point);
            }
        }
        UITargetingEnd();
    }

    void UIToggleSweepSelect()
    {
        // Sweep mode changes how the next press and a two-finger touch are read; the button text
        // shows the current state.
        isModeSweepSelectUnits = !isModeSweepSelectUnits;
        buttonSweepSelect.GetComponentInChildren<Text>().text = isModeSweepSelectUnits ? "Sweep on" : "Sweep";
    }

    void InitTrackCamera(int clientNumber)
    {
        // The master zoom is set before the camera exists. The camera starts at the first team
        // start position for this client.
        GveCamera.GveCameraPinchZoom.SetMasterZoom(InitialPinchZoomLevel);
        trackCamera = new GveCamera(battleZone.GetTeamStartPositions(clientNumber)[0].transform.position);
    }

    GveCamera GetTrackCamera()
    {
        return trackCamera;
    }

    /// <summary>
    /// Shows the ability buttons of the selection: one unit shows all its abilities, several show up to
    /// MaxNAbilitiesPerUnitMultiSelect each, at a smaller scale.
    /// </summary>
    void SetSelectedUnits(List<GveCharacter> units)
    {
        // The units are copied into selectedUnits, so the caller's list itself is not kept.
        selectedUnits.Clear();
        selectedUnits.AddRange(units);
        bool isMulti = selectedUnits.Count > 1;
        float scale = isMulti ? ScaleMultiSelectAbilityButtons : 1f;
        int nShown = 0;
        foreach (GveUI_AttackButton button in abilityButtons)
        {
            // Counts the earlier buttons for the same character in list order, giving this
            // button's index within its unit: a unit's third button gets 2.
            int iUnitAbility = abilityButtons.TakeWhile(b => b != button).Count(b => b.Character == button.Character);
            bool isShown = selectedUnits.Contains(button.Character) && (!isMulti || iUnitAbility < MaxNAbilitiesPerUnitMultiSelect);
            button.gameObject.SetActive(isShown);
            if (isShown)
            {
                RectTransform rt = (RectTransform)button.transform;
                rt.localScale = new Vector3(scale, scale, 1);
                // Shown buttons fill a grid of three per row, 145 apart across and 75 apart down,
                // both times the scale, so the fifth shown button (nShown 4) sits in column 1, row
                // 1. Only the offsets are scaled; the sizes stay 140 by 70.
                rt.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, nShown % 3 * 145 * scale, 140);
                rt.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, nShown / 3 * 75 * scale, 70);
                nShown++;
            }
        }
        foreach (GveUI_UnitButton button in unitButtons)
        {
            // Unit buttons highlight exactly the selected characters.
            button.IsSelected = selectedUnits.Contains(button.Character);
        }
    }

    /// <summary>
    /// The live units whose screen position is inside the rect of the two corners.
    /// </summary>
    List<GveCharacter> FindUnitsInRect(List<GveCharacter> units, Vector2 corner0, Vector2 corner1)
    {
        // Units behind the camera project with z <= 0 and are excluded even when their x and y
        // fall inside the rect; dead units are skipped too.
        Vector2 min = Vector2.Min(corner0, corner1);
        Vector2 max = Vector2.Max(corner0, corner1);
        Rect rect = new Rect(min, max - min);
        List<GveCharacter> result = new List<GveCharacter>();
        foreach (GveCharacter unit in units)
        {
            Vector3 screen = Camera.main.WorldToScreenPoint(unit.transform.position);
            if (unit.IsAlive && screen.z > 0 && rect.Contains(new Vector2(screen.x, screen.y)))
            {
                result.Add(unit);
            }
        }
        return result;
    }

    /// <summary>
    /// The live unit on the layers under the screen position, the mouse when null.
    /// </summary>
    GveCharacter RayCastUnits(int layerMask, Vector2? screenPosition)
    {
        // A direct physics hit on the layers wins when its collider carries a live GveCharacter.
        // Casting the mouse position to Vector2 drops its z.
        Ray ray = Camera.main.ScreenPointToRay(screenPosition ?? (Vector2)Input.mousePosition);
        RaycastHit hit;
        if (Physics.Raycast(ray, out hit, float.PositiveInfinity, layerMask))
        {
            GveCharacter unit = hit.collider.GetComponent<GveCharacter>();
            if (unit != null && unit.IsAlive)
            {
                return unit;
            }
        }
        // A miss still picks the closest unit on the layers within the touch error radius of the ground point.
        GveCharacter closest = null;
        if (Physics.Raycast(ray, out hit, float.PositiveInfinity, GveGameController.LayerTerrainMask))
        {
            // The search starts at the touch error radius, so only units within it qualify. Each
            // closer unit tightens the bound, so the nearest one is returned; the result is null
            // when the terrain is missed or no unit is near enough.
            float closestDistance = GlobalHitTestTouchErrorRadius;
            foreach (GveCharacter unit in allUnits)
            {
                float distance = (unit.transform.position - hit.point).magnitude;
                // A unit must be live, active and on a layer included in layerMask: layer 9 passes
                // only when bit 1 << 9 is set in the mask.
                if (unit.IsAlive && unit.gameObject.activeSelf && (layerMask & (1 << unit.gameObject.layer)) != 0 && distance <= closestDistance)
                {
                    closest = unit;
                    closestDistance = distance;
                }
            }
        }
        return closest;
    }

    GveUI_AttackButton FindActivityButton(GveCharacter character, MkAttack attack)
    {
        // Returns the first button for this character and ability, or null when none matches.
        return abilityButtons.Find(button => button.Character == character && button.Attack == attack);
    }

    MkVector2 GetGridPosition(GveCharacter character)
    {
        return character.GridPosition;
    }

    GveCharacter DbgFindClosestEnemy(GveCharacter character)
    {
        // Finds the nearest live enemy by squared distance, which ranks enemies the same way as
        // distance does; returns null when no enemy is alive.
        GveCharacter closest = null;
        foreach (GveCharacter enemy in enemyTeamUnits)
        {
            if (enemy.IsAlive && (closest == null || (enemy.transform.position - character.transform.position).sqrMagnitude < (closest.transform.position - character.transform.position).sqrMagnitude))
            {
                closest = enemy;
            }
        }
        return closest;
    }

    /// <summary>
    /// A click on a targetable unit's button casts the aimed ability at that unit.
    /// </summary>
    void UIDoTargetingUnitButtonClick(GveUI_UnitButton unitButton)
    {
        // The unit's own grid position is sent as the target position.
        TriggerAbility(targetingAttackButton, unitButton.Character.Character, GetGridPosition(unitButton.Character));
        UITargetingEnd();
    }

    void ShowStatsPanel(GveUI_PanelCharacter.Mode mode)
    {
        // Only UnitStats mode blocks map input, through StatsPanelOpen. Any other mode returns to
        // Idle, which also leaves any targeting mode.
        unitStatDialog.Show(mode);
        currentUIMode = mode == GveUI_PanelCharacter.Mode.UnitStats ? UIMode.StatsPanelOpen : UIMode.Idle;
    }
}
