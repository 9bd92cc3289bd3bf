/*
 * Routes pointer input from three kinds of image buttons into the game: slot buttons during team
 * select, unit buttons in combat (click, vertical sweep and long press to select units), and
 * ability buttons that either fire a stim ability at once or start targeting. Each handler holds
 * the owning game and calls back into it, for example SetSelectedUnits, UITargetingStart or
 * ShowStatsPanel. The same part also runs the combat tutorial once per frame from
 * UpdateHintsAndTutorial. That method advances tutorialCombatStep as enemies die, moves an
 * on-ground marker with a guiding arrow, and shows hints. The tutorial input gates read
 * priorTutorialCombatStep, which only moves forward once a step's hint was actually shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mk.AI;
using Mk.Common;
using Mk.Common.Gamecore;
using Mk.Common.GveInterface;
using Mk.FB;
using Pathfinding;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.Networking;
using UnityEngine.Assertions;
using UnityEngine.Profiling;
using Stores;

public partial class GveGame : IMkAIGameState {
    private enum UIMode {
        Idle,
        Fling,
        UI,
        Touch1,
        Pan,
        Zoom,
        SelectRect,
        MultiTouch,
        SweepSelectTouch1,
        SweepSelectDrag,
        TargetingIdle,
        TargetingFling,
        TargetingTouch1,
        TargetingPan,
        TargetingZoom,
        StatsPanelOpen,
    }

    /// <summary>
    /// Handles team-select slot buttons, and reacts only to clicks. A filled slot either becomes
    /// the list selection or, if it already is the list selection, is emptied. An empty slot
    /// receives the current list selection. Every click ends by rebuilding the team from the slots.
    /// </summary>
    private class UnitTeamSelectionHandler : GveUI_ImageButton.ButtonHandler {
        private static readonly MkLog log = new MkLog(typeof(UnitTeamSelectionHandler));

        private readonly GveGame game;

        public UnitTeamSelectionHandler(GveGame game) {
            this.game = game;
        }

        public void OnPointerDown(GveUI_ImageButton button, PointerEventData eventData) {
        }

        public void OnPointerUp(GveUI_ImageButton button, PointerEventData unusedEventData, bool isClick) {
            // Once this client's placement is done, slot clicks no longer change the team.
            if (game.IsThisClientTeamPlacementDone) {
                log.Warn("OnPointerUp ignored after isThisClientTeamPlacementDone");
                return;
            }

            if (isClick) {
                var unitButton = (GveUI_UnitButton) button;
                var unitStats = unitButton.UnitPreview;
                if (unitStats != null) {
                    // A second click on a slot whose unit is already selected in the list empties
                    // that slot, as long as team select is not done. Any other click on a filled
                    // slot makes its unit the list selection.
                    if (unitStats == game.CurrentUnitListSelection && !game.isThisClientTeamSelectDone) {
                        unitButton.SetUnitPreview(null);
                    } else {
                        game.SetUnitListSelection(unitStats);
                    }
                    game.unitChooser.SetUnitListSelection(unitStats);
                } else {
                    // An empty slot after team select is done is treated as an invalid state and
                    // throws.
                    if (game.isThisClientTeamSelectDone) {
                        throw new InvalidOperationException("OnPointerUp iTSD " + game.isThisClientTeamSelectDone + " with null button.UP");
                    }

                    var unitToAdd = game.CurrentUnitListSelection;
                    // A null list selection, or a unit already placed in another slot, is not
                    // added, so the team never holds duplicates.
                    if (unitToAdd != null && !game.CurrentSelectedTeamUnits.Contains(unitToAdd)) {
                        // A unit neither owned nor free at the game's start time cannot be placed;
                        // the locked-unit hint is shown with the unlock panel instead.
                        if (!MkUtil.IsOwned(unitToAdd) && !MkUtil.IsFree(unitToAdd, game.GameInfo.TGameStart)) {
                            log.Debug("OnPointerUp can't add locked unit");

                            game.dialogHint.TriggerHint(GveHint.UnitIsLocked, game.PanelUnlock, null, null);
                            
                        } else {
                            GveGameController.SoundPlayGeneral("AssignCharacter");
                            unitButton.SetUnitPreview(unitToAdd);
                        }
                    } else {
                        log.Warn("OnPointerUp not added? unitToAdd ", unitToAdd);
                    }
                }
                // Runs after every click, so CurrentSelectedTeamUnits and the lock-in button
                // always match the slots.
                game.RefreshTeamSelection();
            }
        }

        public void OnDrag(GveUI_ImageButton button, PointerEventData eventData) {
        }

        public void OnInteractionEnabled(GveUI_ImageButton button, bool isInteractionEnabled) {
        }

        public void OnCancel(GveUI_ImageButton button) {
        }

        public bool OnLongPress(GveUI_ImageButton button) {
            return false;
        }
    }

    /// <summary>
    /// Handles combat unit buttons. A pointer id of -1 or 0 starts a single-pointer gesture (click
    /// or vertical sweep); any other id switches to multi-touch while the panel is in UnitList
    /// mode. Targetable buttons bypass selection and go to targeting.
    /// </summary>
    private class UnitButtonCombatHandler : GveUI_ImageButton.ButtonHandler {
        private static readonly MkLog log = new MkLog(typeof(UnitButtonCombatHandler));

        private readonly GveGame game;
        private readonly List<GveUI_UnitButton> allButtons = new List<GveUI_UnitButton>();
        private readonly List<GveUI_UnitButton> dragSelectButtons = new List<GveUI_UnitButton>();
        /// <summary>
        /// Reused buffer passed to SetSelectedUnits. In multi-touch it accumulates one character
        /// per clicked finger until ResetTouch clears it.
        /// </summary>
        private readonly List<GveCharacter> tmpSelectCharacters = new List<GveCharacter>();
        /// <summary>
        /// Scratch array of four corners filled by GetScreenRect, kept to avoid allocating on every
        /// drag event.
        /// </summary>
        private readonly Vector3[] tmpCorners = new Vector3[4];

        private GveUI_UnitButton pointerFirstDownButton;
        private Vector2 pointerFirstDownPosition;
        private bool isMultiTouch;

        public UnitButtonCombatHandler(GveGame game, IEnumerable<GveUI_UnitButton> allButtons) {
            this.game = game;
            this.allButtons = new List<GveUI_UnitButton>(allButtons);
        }

        /// <summary>
        /// Selects the enabled buttons whose screen rect overlaps the vertical band between the
        /// first press and the current pointer. For example, press at y=100 and drag to y=300: a
        /// button spanning y 250..350 is taken, one spanning 320..400 is not. The x range is the
        /// union over all buttons, enabled or not.
        /// </summary>
        private void UpdateDragSelect(PointerEventData dragEvent) {
            dragSelectButtons.Clear();

            // Sweep selection only applies while the unit list is showing; otherwise the result
            // stays empty.
            if (game.unitStatDialog.CurrentMode != GveUI_PanelCharacter.Mode.UnitList) {
                return;
            }

            var yMin = Math.Min(pointerFirstDownPosition.y, dragEvent.position.y);
            var yMax = Math.Max(pointerFirstDownPosition.y, dragEvent.position.y);
            var xMin = float.PositiveInfinity;
            var xMax = float.NegativeInfinity;

            foreach (var button in this.allButtons) {
                var buttonRect = button.GetScreenRect(tmpCorners);
                if (button.IsEnabled) {
                    var intersectsRect = !(buttonRect.yMin > yMax || buttonRect.yMax < yMin);
                    if (intersectsRect) {
                        dragSelectButtons.Add(button);
                    }
                }
                if (buttonRect.xMin < xMin) {
                    xMin = buttonRect.xMin;
                }
                if (buttonRect.xMax > xMax) {
                    xMax = buttonRect.xMax;
                }
            }

            // Moving the pointer sideways past the horizontal span of all buttons cancels the
            // whole sweep.
            if (dragEvent.position.x < xMin || dragEvent.position.x > xMax) {
                dragSelectButtons.Clear();
            }
        }

        public void OnPointerDown(GveUI_ImageButton button, PointerEventData eventData) {
            if (!(button is GveUI_UnitButton)) {
                throw new ArgumentException("OnPointerDown wrong button type");
            }

            var unitButton = (GveUI_UnitButton) button;
            if (eventData.pointerId == -1 || eventData.pointerId == 0) { /* left click with mouse or single touch */
                pointerFirstDownButton = unitButton;
                pointerFirstDownPosition = eventData.position;
                tmpSelectCharacters.Clear();
            } else {
                /* PC mouse-sweep-select may generate multi-touch events because each OnPointerDown/OnPointerUp downs all buttons */
                if (game.unitStatDialog.CurrentMode != GveUI_PanelCharacter.Mode.UnitList) {
                    // Multi-touch is only honoured in UnitList mode.
                    isMultiTouch = false;
                } else {
                    isMultiTouch = true;
                }
            }
        }

        public void OnPointerUp(GveUI_ImageButton button, PointerEventData eventData, bool isClick) {
            if (!(button is GveUI_UnitButton)) {
                throw new ArgumentException("OnPointerUp wrong button type");
            }

            var unitButton = (GveUI_UnitButton) button;

            // Targetable buttons hand the click to targeting whatever the gesture state.
            if (unitButton.IsUnitTargetable) {
                game.UIDoTargetingUnitButtonClick(unitButton);
            } else if (this.isMultiTouch) {
                // Each finger's click adds its character, so several fingers build one combined
                // selection.
                if (isClick && !game.IsTutorialDisableUnitSelect) {
                    tmpSelectCharacters.Add(unitButton.Character);
                    game.SetSelectedUnits(tmpSelectCharacters);
                }
                /* Touch.touchCount seems to lag one frame after the last finger is lifted */
                if (Input.touchCount <= 1) {
                    ResetTouch();
                }
            } else {
                // In a single-pointer gesture the selection is replaced rather than extended.
                tmpSelectCharacters.Clear();

                if (!game.IsTutorialDisableUnitSelect) {
                    if (isClick) {
                        tmpSelectCharacters.Add(unitButton.Character);
                        game.SetSelectedUnits(tmpSelectCharacters);
                    } else {
                        UpdateDragSelect(eventData);
                        if (dragSelectButtons.Count > 1) { /* drag select always has at least 2 */
                            tmpSelectCharacters.AddRange(dragSelectButtons.Select(x => x.Character));
                            game.SetSelectedUnits(tmpSelectCharacters);
                        }
                    }
                }

                ResetTouch();
            }
        }

        /// <summary>
        /// Updates the sweep live and force-highlights the swept buttons. The first-pressed button
        /// is skipped so its own highlight is left alone.
        /// </summary>
        public void OnDrag(GveUI_ImageButton button, PointerEventData eventData) {
            if (this.isMultiTouch) {
                return;
            }

            UpdateDragSelect(eventData);

            foreach (var unitCandidate in this.allButtons) {
                if (unitCandidate != this.pointerFirstDownButton) {
                    unitCandidate.IsForceHighlight = this.dragSelectButtons.Contains(unitCandidate);
                }
            }
        }

        public void OnInteractionEnabled(GveUI_ImageButton button, bool isInteractionEnabled) {
        }

        public void OnCancel(GveUI_ImageButton button) {
            ResetTouch();
        }

        /// <summary>
        /// Selects only this unit and opens its stats panel. Of the handlers here, only this branch
        /// returns true from a long press.
        /// </summary>
        public bool OnLongPress(GveUI_ImageButton button) {
            if (game.IsTutorialDisableLongPress || game.IsTutorialDisableUnitSelect) {
                log.Warn("OnLongPress ignored due to IsTutorialDisable...");
                return false;
            }

            if (isMultiTouch) {
                return false;
            }

            var character = ((GveUI_UnitButton) button).Character;

            game.SetSelectedUnits(new List<GveCharacter>(1) { character });

            game.unitStatDialog.SetCharacterStats(character);
            game.ShowStatsPanel(GveUI_PanelCharacter.Mode.UnitStats);

            ResetTouch();

            return true;
        }

        /// <summary>
        /// Clears forced highlights and all gesture state; called at the end of every gesture path
        /// and on cancel.
        /// </summary>
        private void ResetTouch() {
            foreach (var unitCandidate in this.allButtons) {
                unitCandidate.IsForceHighlight = false;
            }
            this.pointerFirstDownButton = null;
            this.isMultiTouch = false;

            tmpSelectCharacters.Clear();
        }
    }

    /// <summary>
    /// Handles ability buttons. Set must be called once with the buttons before TrackingStart or
    /// TrackingEnd iterate them. Tracking marks the button whose targeting is active, and records
    /// when it ended to drop a stray re-click.
    /// </summary>
    private class ActivityButtonHandler : GveUI_ImageButton.ButtonHandler {
        private static readonly MkLog log = new MkLog(typeof(ActivityButtonHandler));

        private const bool Verbose = false;

        /// <summary>
        /// Window in UnityTimeMs during which a re-click on the just-tracked button is ignored.
        /// </summary>
        private const long IgnoreTrackingReclickMs = 200;

        private readonly GveGame game;
        private IEnumerable<GveUI_AttackButton> allButtons;
        private GveUI_AttackButton trackingButton;
        private long tTrackingEnd;


        public ActivityButtonHandler(GveGame game) {
            this.game = game;
        }

        /// <summary>
        /// Throws on a second call, so the button set is fixed once given.
        /// </summary>
        public void Set(IEnumerable<GveUI_AttackButton> allButtons) {
            if (this.allButtons != null) {
                throw new InvalidOperationException("Add all buttons already set");
            }
            this.allButtons = allButtons;
        }

        public void OnPointerDown(GveUI_ImageButton button, PointerEventData eventData) {
        }

        public void OnPointerUp(GveUI_ImageButton button, PointerEventData eventData, bool isClick) {
            // The ability detail opened by a long press is hidden on every release.
            game.uiTargeting.HideAbilityDetail();

            // Releasing after a long press only closes the detail; it does not trigger the
            // ability.
            if (button.IsLongPress) {
                return;
            }

            if (game.IsTutorialDisableAbilityTrigger) {
                log.Warn("AttackButton OnPointerUp ignored due to IsTutorialDisableAbilityTrigger");
                return;
            }

            var attackButton = (GveUI_AttackButton) button;

            if (isClick) {
                // An ability locked for casting sends the character idle instead of triggering.
                if (attackButton.Character.IsAbilityLockedForCast(attackButton.Attack)) {
                    game.game.SendIdle(attackButton.Character.Character);
                    return;
                }
                
                // After a single trigger when ending targeting a second click may arrive for the tracking button;
                // ignore a re-click on the tracking button shortly after tracking ended
                
                var elapsed = game.gameController.UnityTimeMs - tTrackingEnd;
                // Example: TrackingEnd at 5000 ms, re-click on the same button at 5150 gives
                // elapsed 150 < 200, so it is ignored; a click at 5250 proceeds. Clicks on other
                // buttons are never filtered.
                if (!(attackButton == trackingButton && elapsed < IgnoreTrackingReclickMs)) {  
                    
                    // Stim abilities fire at once with a zero target vector; all others start
                    // tracking and targeting with the ability's target type.
                    if (attackButton.Attack.IsStim) {
                        game.TriggerAbility(attackButton, attackButton.Character.Character, MkVector2.zero);
                    } else {
                        TrackingStart(attackButton);
                        game.UITargetingStart(attackButton, attackButton.Attack.TargetType);
                    }
                }
            }
        }

        public void OnDrag(GveUI_ImageButton button, PointerEventData eventData) {
        }

        public void OnInteractionEnabled(GveUI_ImageButton button, bool isInteractionEnabled) {
        }

        public void OnCancel(GveUI_ImageButton button) {
        }

        /// <summary>
        /// Shows the ability detail for the character's matching ability and returns false. An
        /// ability missing from the stat snapshot is logged and nothing is shown.
        /// </summary>
        public bool OnLongPress(GveUI_ImageButton button) {
            if (game.IsTutorialDisableLongPress) {
                return false;
            }
            
            var sourceButton = (GveUI_AttackButton) button;
            var character = sourceButton.Character;
            var iAbility = character.StatSnapshot.FindAbilityIndex(sourceButton.Attack);
            if (iAbility == -1) {
                log.Error("OnLongPress ", sourceButton.Attack, " not found in ", character);
                return false;
            }
            var ability = character.StatSnapshot.Abilities[iAbility];
            game.uiTargeting.ShowAbilityDetail(character, ability);
            return false;
        }

        /// <summary>
        /// Only highlights the active button; earlier highlights are cleared by TrackingEnd, not
        /// here.
        /// </summary>
        private void TrackingStart(GveUI_AttackButton activeButton) {
            foreach (var attackButton in allButtons) {
                if (attackButton == activeButton) {
                    attackButton.IsForceHighlight = true;
                }
            }
            trackingButton = activeButton;
        }
        
        /// <summary>
        /// Records the end time used by the re-click filter and clears every button's forced
        /// highlight.
        /// </summary>
        public void TrackingEnd() {
            tTrackingEnd = game.gameController.UnityTimeMs;

            foreach (var button in allButtons) {
                button.IsForceHighlight = false;
            }

        }
    }

    /*********************** TUTORIAL ***********************/

    private int TutorialCountDeadEnemies() => deadEnemyButtons.Count(x => x.gameObject.activeSelf);
    /// <summary>
    /// Counts dead teammates from the units' own state, whereas dead enemies are counted from
    /// active dead-enemy buttons.
    /// </summary>
    private int TutorialCountDeadTeammates() => thisTeamUnits.Count(x => x.IsDead);
    
    private int TutorialCountVisibleLiveEnemies() => enemyTeamUnits.Count(x => x.IsAlive && x.StatSnapshot.IsVisibleToEnemy);

    /// <summary>
    /// Only the per-frame update and this method move the step forward; the hint gates follow
    /// priorTutorialCombatStep instead.
    /// </summary>
    private void TutorialNextStep() {
        tutorialCombatStep++;
        log.Debug("AdvanceCombatTutorial to ", tutorialCombatStep);
    }

    /* TUTORIAL arrows to point out stuff on the screen */
    private void TutorialSetMarker(MkVector2 gridPosition, bool showCircle) {
        // A NaN grid position would produce an unusable world position, so it is logged and no
        // marker is placed.
        if (gridPosition.isNaN()) {
            log.Error("TutorialSetMarker gridPosition.isNaN");
            return;
        }

        // Removing the previous marker first keeps at most one marker and one arrow target.
        this.TutorialClearMarker();

        // Raised 0.1 above the grid's world position, matching the offset used when the marker
        // follows an enemy.
        var p = AStar.GridToWorld(gridPosition) + new Vector3(0, 0.1f, 0);
        tutorialUITargetIndicator = GveUI_Indicator.CreateUnitTargetSpinner(this.IndicatorParent, "TutorialMarker");
        tutorialUITargetIndicator.transform.position = p;
        tutorialUITargetIndicator.gameObject.SetActive(showCircle);

        this.uiArrow.gameObject.SetActive(true);
        // 15% of screen height, e.g. 162 px on a 1080 px screen, passed to the arrow along with
        // the marker.
        var fractionOfScreenHeight = Screen.height * (15.0f / 100.0f);
        this.uiArrow.SetPointToIfOffScreen(tutorialUITargetIndicator.transform, fractionOfScreenHeight);
    }

    /// <summary>
    /// True only while the arrow is active and its target is not off screen.
    /// </summary>
    private bool TutorialIsMarkerOnScreen() {
        return this.uiArrow.isActiveAndEnabled && !this.uiArrow.IsOffScreen;
    }

    private void TutorialClearMarker() {
        if (this.tutorialUITargetIndicator != null) {
            UnityEngine.Object.Destroy(this.tutorialUITargetIndicator.gameObject);
            this.tutorialUITargetIndicator = null;
        }
        this.uiArrow.gameObject.SetActive(false);
    }

    /*********************** TEAM SELECT ***********************/

    /// <summary>
    /// The unit chosen in the list; a unit this user may not use shows the unlock panel.
    /// </summary>
    private void SetUnitListSelection(IMkUnitStats unit) {
        CurrentUnitListSelection = unit;
        unitChooser.SetUnitListSelection(unit);
        // The unlock panel is visible exactly when the chosen unit is not available to this user.
        PanelUnlock.gameObject.SetActive(!IsUnitAvailable(unit));
    }

    /// <summary>
    /// The team is read back from the slots; the lock-in is enabled once every slot holds a unit.
    /// </summary>
    private void RefreshTeamSelection() {
        CurrentSelectedTeamUnits.Clear();
        foreach (var button in unitButtons) {
            if (button.UnitPreview != null) {
                CurrentSelectedTeamUnits.Add(button.UnitPreview);
            }
        }
        // Lock-in is enabled only at exactly NUnitsPerTeam filled slots; for example, with one
        // slot empty it stays disabled.
        selectButtonLockIn.IsEnabled = CurrentSelectedTeamUnits.Count == NUnitsPerTeam;
    }

    /// <summary>
    /// In the tutorial nothing is taken before the first step's hint has shown; from then on units may
    /// be selected and abilities triggered; the long press (stats panel) waits for the closing hint.
    /// </summary>
    private bool IsTutorialDisableUnitSelect => GameInfo.IsTutorial && priorTutorialCombatStep < 1;

    /// <summary>
    /// Long press stays disabled until priorTutorialCombatStep passes the enemy count, which
    /// happens when the closing step (enemies + 1) is recorded.
    /// </summary>
    private bool IsTutorialDisableLongPress => GameInfo.IsTutorial && priorTutorialCombatStep <= enemyTeamUnits.Count;

    /// <summary>
    /// Ability triggering unlocks at the same moment as unit selection.
    /// </summary>
    private bool IsTutorialDisableAbilityTrigger => IsTutorialDisableUnitSelect;

    /// <summary>
    /// TutorialFirstHintDelayMs after the combat starts, step 1 begins; step k marks the first live enemy
    /// and asks to defeat it, and the step after the k-th dead enemy follows. After the last enemy the
    /// marker clears and the closing hint shows. A step's hint that cannot show yet is tried again.
    /// </summary>
    private void UpdateHintsAndTutorial(long tRender) {
        if (!GameInfo.IsTutorial || !CharactersAreReady) {
            return;
        }
        if (!tutorialInitDone) {
            // The first frame with ready characters sets the reference time for the first hint
            // delay.
            tutorialInitDone = true;
            tutorialTStartCombatStep = tRender;
        }
        int nEnemies = enemyTeamUnits.Count;
        // Step 0 becomes step 1 once TutorialFirstHintDelayMs has elapsed.
        if (tutorialCombatStep == 0 && tRender - tutorialTStartCombatStep >= TutorialFirstHintDelayMs) {
            TutorialNextStep();
        }
        // Catches up several steps in one frame. With 3 enemies at step 1 and two dead enemies,
        // the step goes to 2, then 3, and stops because 2 < 3. It never passes nEnemies + 1.
        while (tutorialCombatStep > 0 && tutorialCombatStep <= nEnemies && TutorialCountDeadEnemies() >= tutorialCombatStep) {
            TutorialNextStep();
        }
        int step = tutorialCombatStep;
        // The marker targets the first live enemy, not one tied to the step number.
        GveCharacter enemy = enemyTeamUnits.FirstOrDefault(x => x.IsAlive);
        // The marker follows the enemy of the step.
        if (tutorialUITargetIndicator != null && enemy != null) {
            tutorialUITargetIndicator.transform.position = enemy.transform.position + new Vector3(0, 0.1f, 0);
        }
        // Hints and markers change only when the step differs from the last one shown.
        if (step == priorTutorialCombatStep || step == 0) {
            return;
        }
        // After the last enemy the marker is removed, the closing hint is triggered without
        // checking its result, and the step is recorded.
        if (step > nEnemies) {
            TutorialClearMarker();
            dialogHint.TriggerHint(GveHint.TutorialCombat_Done);
            priorTutorialCombatStep = step;
        } else if (dialogHint.TriggerHint(GveHint.TutorialCombat_DefeatEnemy)) {
            TutorialSetMarker(enemy.GridPosition, true);
            priorTutorialCombatStep = step;
        }
    }
}
