/*
 * Runs one match on this client. StartGame and EndMultiplayerGame, both under one static lock,
 * keep at most one GveGame in currentGame. The constructor builds path finding, fog of war, the
 * clock sync, the core MkGame and its UI, then opens team select. Each frame, UpdateGame takes a
 * render time from the clock sync and dequeues the core's actions up to it. It dispatches them to
 * the Execute methods, which create characters and apply snapshots, effects, drops and the result,
 * then animates, updates fog, cameras, UI, AI and music. ExecuteAddUnit fills the shared unit
 * lists and dictionary; once the last unit arrives, CharactersAreReady opens the per-frame work
 * that needs the full roster.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;

using Mk.Common;
using Mk.Common.Json;
using Mk.Common.GveInterface;
using Mk.Common.Gamecore;
using Mk.Common.Gve;
using Mk.Common.Mp;
using Mk.Common.Server;
using Mk.Common.Util;

using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Profiling;


public partial class GveGame : IMkAIGameState {
	/// <summary>
	/// One logger shared by every instance and by the static methods.
	/// </summary>
	private static readonly MkLog log= new MkLog();

	public const float DbgGlobalSceneScale= 1.0f;
	private const bool VerboseInit= false;
	private const bool VerboseLatency= false;
	private const bool VerboseHitTest= false;
	private const bool VerbosePerformance= false;
	private const bool VerboseDrop= false;
	private const bool DbgAutoTriggerSecondAbility= false;
	private const bool DbgLongTeamSelect= false;

	private const bool ShowAStarDebug= true;

	private const bool UnitButtonsForAllTeams= false;

	private const bool DbgStartCameraSingleUnit= false;
	private const bool DbgAutoInitialAttack= false;
	private const bool DbgInitialFreeForAll= false;
	private const bool DbgAutoInitialMove= false;
	public const bool DbgUnlockAll= false;
	public const bool DbgNetworkStats= false;

	public const bool DbgForceSlowFPS= false;

	private static readonly int[] DbgMoveUnits= null;

	public const int DefaultTeamSize = 3;

	private const bool BackwardsUnitPlacement= false;

	private const float CameraBlendTimeLaunchBlend = 3.0f;
	private const float CameraBlendTimeChangeZoom= 0.4f;
	private const float CameraBlendTimeCharacterToCharacter = 0.4f;
	private const float CameraBlendTimeStartMiniMapPan= 0.4f;

	/// <summary>
	/// Subtracted from the end time of the last received turn to form the second argument of the
	/// clock sync update; a turn ending at 5000 ms gives 4900 ms.
	/// </summary>
	private const int InitialMinQueueTimeDepthMs= 100;
	private const int RenderQueueBufferShrinkHistoryMinMs= 50;
	private const int AbsoluteMinQueueDepthRestartFromPauseMs= 86;

	private const bool EnableManualPanZoom= true;

	private const float InitialPinchZoomLevel= 1.0f;

	/// <summary>
	/// The team chosen in team select; OnThisClientTeamSelectionDone tops it up at random to
	/// NUnitsPerTeam and hands it to the core.
	/// </summary>
	private List<IMkUnitStats> CurrentSelectedTeamUnits = new List<IMkUnitStats>();

	private bool modeSelectTeam= true;

	// For normal two team match, this will win or lose
	public MkTeam TeamThatWon { get; private set; }
	/// <summary>
	/// TeamThatWon stays null until ExecuteVictory sets it, so this is false for the whole match
	/// before that.
	/// </summary>
	public bool IsGameWon { get { return TeamThatWon != null; } }

	private const float TeamSelectionUnitListButtonScale = 0.7f;

	/// <summary>
	/// Guards currentGame in StartGame and EndMultiplayerGame so creating and ending a match cannot
	/// interleave.
	/// </summary>
	private static readonly object lockCreateGame= new object();
	private static GveGame currentGame= null;

	public const int TutorialNUnitsPerTeam = 3;

	private const int SoundManagerNAudioSources = 10;

	public Canvas CanvasScreenCombat { get; private set; }

	private GveUI_Dialog.Context dialogContext;
	private GveUI_DialogHint dialogHint;

	private GveUI_UnitChooser unitChooser;

	private GameObject unitButtonsPanel;

	private GveUI_TextButton selectButtonLockIn;

	private GameObject PanelSelectCountdown;
	private Text TextMatchStatus;

	private Text selectTextCountdown;

	private bool isThisClientTeamSelectDone;

	public IMkUnitStats CurrentUnitListSelection { get; private set; }

	public GveUI_PanelUnlock PanelUnlock { get; private set; }

	public bool IsThisClientTeamPlacementDone { get; private set; }

	public GveSoundManager SoundManagerGame { get; private set; }

	/// <summary>
	/// A negative player index is rejected before the lock. A second call while a match exists
	/// throws instead of replacing it, so EndMultiplayerGame must run before the next match starts.
	/// </summary>
	public static GveGame StartGame(GveGameController gameController,MkDbGame gameInfo,IMkUser clientMe,bool vsAi,int ThisPlayerIndex,GvePhoton2 photon) {
		if (ThisPlayerIndex < 0) {
			throw new ArgumentException("StartGame invalid ThisPlayerIndex " + ThisPlayerIndex);
		}
		lock (lockCreateGame) {
			if (currentGame != null) {
				throw new InvalidOperationException("StartMultiplayerGame game already created");
			}
			log.Debug("StartMultiplayerGame NPlayers ",gameInfo.NPlayers," ThisPlayerIndex ",ThisPlayerIndex);
			GveGame created= new GveGame(gameController,gameInfo,clientMe,vsAi,photon,ThisPlayerIndex);
			currentGame= created;
			return created;
		}
	}

	/// <summary>
	/// nPicked is capped by maxNPlayers, by 5 and by the unit count. With 8 units and a cap of 3,
	/// the shuffled copy loses its last 5 entries and 3 remain. The caller's collection is only
	/// copied, never reordered, and a cap of zero yields an empty list.
	/// </summary>
	public static List<MkCharacter> PickRandomTeam(ICollection<MkCharacter> units,int maxNPlayers) {
		int nPicked= Math.Min(Math.Min(maxNPlayers,5),units.Count);
		List<MkCharacter> team= new List<MkCharacter>(units);
		MkUtil.Shuffle(team);
		team.RemoveRange(nPicked,units.Count - nPicked);
		return team;
	}

	/// <summary>
	/// Does nothing when no match exists. Otherwise it removes the match's scene objects and
	/// releases shared effect and drop resources. Only at the end does it clear currentGame, so a
	/// new StartGame succeeds only after the whole teardown has run. The victory panel's button
	/// calls this.
	/// </summary>
	public static void EndMultiplayerGame() {
		lock (lockCreateGame) {
			if (currentGame != null) {
				log.Info("EndMultiplayerGame start");

				currentGame.Destroy();

				GveEffect.ReleaseResources();
				GveDrop.ReleaseResources();

				GveGameController gameController= GveGameController.GetGameController();
				// ReferenceEquals tests the reference itself and bypasses any overloaded equality
				// operator.
				if (!ReferenceEquals(gameController,null)) {
					gameController.ReturnToLaunchScene();
				} else {
					log.Error("EndMultiplayerGame null game controller");
				}

				currentGame= null;

				log.Info("EndMultiplayerGame done, currentGame = null");
			}
		}
	}

	/// <summary>
	/// Reads currentGame without the lock; it is null before StartGame and after
	/// EndMultiplayerGame.
	/// </summary>
	public static GveGame GetGame() {
		return currentGame;
	}

	/// <summary>
	/// Casts a ray from 100 units above the position straight down, hitting only the terrain layer.
	/// For a position at y = 2, the ray starts at y = 102. A miss, for example beyond the terrain's
	/// edge, gives NaN and false.
	/// </summary>
	public static bool GetTerrainY(Vector3 position,out float terrainY) {
		Ray ray= new Ray(position + new Vector3(0f,100f,0f),Vector3.down);
		RaycastHit hit;
		if (Physics.Raycast(ray,out hit,float.PositiveInfinity,GveGameController.LayerTerrainMask)) {
			terrainY= hit.point.y;
			return true;
		}
		terrainY= float.NaN;
		return false;
	}

	private readonly GveGameController gameController;
	public readonly MkDbGame GameInfo;
	/// <summary>
	/// Index of this client in GameInfo.Slots, in the team start positions and in the castle
	/// observer positions.
	/// </summary>
	public readonly int MyClientNumber;
	private readonly IMkUser clientMe;
	private readonly long myUserId;
	private readonly bool vsAi;
	private MkAITutorial tutorialAI = null;

	private GveUI_Settings Settings;
	private GveUI_DbgClock dbgClockSync;

	private readonly GvePhoton2 photon;

	private readonly GveBattleZone battleZone;
	private readonly int NPlayers;
	private readonly int NUnitsPerTeam;
	private readonly MkTeam myTeam;

	public MkAStar AStar { get; private set; }

	public bool CharactersAreReady { get; private set; }

	private readonly MkGame game;
	private GveAStar dbgAStar;

	/// <summary>
	/// Left when this client's first start position lies at negative x, otherwise Right.
	/// </summary>
	public readonly GveUI_MiniMap.BasePosition MyBasePosition;
	public readonly IMkRealTimeMessaging RealTimeMessaging;

	public GveFOW FOW { get; private set; }
	private bool IsCameraZoomedIn;

	private const bool DbgEnableResetClock= false;
	private bool resetClockSyncDone= false;

	private bool initCameraDone= false;

	private GveCamera trackCamera;
	private GveCamera.GveCameraGroupOrbit teamCam;
	private GveCamera.GveCameraGroupOrbit allUnitsCam;

	// Only full available (unlocked) units
	private ReadOnlyCollection<IMkUnitStats> availableUnits;

	/// <summary>
	/// Filled only by ExecuteAddUnit; IdToCharacter fails for an id that has not been added yet.
	/// </summary>
	private readonly Dictionary<MkId,GveCharacter> idToCharacter= new Dictionary<MkId, GveCharacter>();

	/// <summary>
	/// All three lists grow in the order units are added. The i-th entry of thisTeamUnits pairs
	/// with unitButtons[i] and with thisTeamUnitPositions[i].
	/// </summary>
	public readonly List<GveCharacter> allUnits= new List<GveCharacter>();
	public readonly List<GveCharacter> thisTeamUnits= new List<GveCharacter>();
	public readonly List<GveCharacter> enemyTeamUnits= new List<GveCharacter>();

	private readonly List<GveCharacter> selectedUnits= new List<GveCharacter>();

	/// <summary>
	/// Both arrays are sized to NUnitsPerTeam in the constructor. LateUpdateGame rewrites the
	/// positions under a lock on the array itself.
	/// </summary>
	private readonly MkId[] thisTeamUnitIds;
	private readonly MkAStarUnitPosition[] thisTeamUnitPositions;
	private readonly MkAtomicBool gameIsStarted= new MkAtomicBool(false);

	private readonly MkClockSync clockSync;

	private readonly List<GveCamera.GveCam> unitCams= new List<GveCamera.GveCam>();

	private const bool dbgQueueSpeed= false;
	/// <summary>
	/// Exists only when dbgQueueSpeed is set; otherwise null.
	/// </summary>
	private readonly List<MkGameAction2Type> dbgQueueActions= (dbgQueueSpeed ? new List<MkGameAction2Type>() : null);
	private long tCharactersReady= 0L;
	private const long DelayStartGameMs= 2000;

	private readonly Dictionary<int,MkGameObjectCounter> AIStashes= new Dictionary<int, MkGameObjectCounter>();




	private float ScaleMultiSelectAbilityButtons= TeamSelectionUnitListButtonScale;



	private const bool EnableLongPressAbilityDescription= true;


	private static readonly Dictionary<string, Sprite> UISpriteCache = new Dictionary<string, Sprite>();

	private const string IconImageNameNone = "_None";

	public const float MinTargetingIndicatorZoom= 1.0f;
	public const float MaxTargetingIndicatorZoom= 2.0f;

	private const bool AutoChooseCommandEnableFollowFriendly= false;

	private const bool UpdateCameraWhenNewUnitSelected= false;
	private const bool MultiUnitControl= true;
	public const bool DbgTextAttackLabels= false;

	private GveUI_PanelCharacter unitStatDialog;

	private readonly List<GveUI_UnitMarkerWorld> unitMarkers= new List<GveUI_UnitMarkerWorld>();

	private readonly List<GveUI_UnitButton> unitButtons= new List<GveUI_UnitButton>();

	private readonly MkServerUsers.UserService.Monitor usersMonitor= new MkServerUsers.UserService.Monitor();
	private List<long> humanOpponentUserIds= new List<long>();
	private List<MkUserProfile> opponentProfiles= new List<MkUserProfile>();

	private UnitButtonCombatHandler unitButtonCombatHandler;
	private ActivityButtonHandler activityButtonHandler;

	private GveUI_MiniMap miniMap;
	private GveUI_Stash stashInventory;

	private GveUI_TextButton buttonCloseStatDialog;

	private GveUI_VictoryDefeat panelVictoryDefeat;
	private GveUI_Announce panelAnnounce;

	private GameObject panelCombatButtons;

	private GveUI_ImageButton settingsButton;

	private GameObject panelOpponentInfo;

	private Image opponentImageLeagueIcon;

	private Text opponentTextName;

	private GveUI_Network networkConnectionMonitor;

	private Text textAbilityHint;

	private GameObject panelDeadEnemies;
	private readonly List<MkAttack> tmpAbilities= new List<MkAttack>(MaxNAbilitiesPerUnitMultiSelect);
	private List<GveUI_ButtonDeadUnit> deadEnemyButtons;

	private List<GveUI_AttackButton> abilityButtons;

	private GveUI_ImageButton buttonSweepSelect;
	private GameObject sweepSelectImage;

	private UnityEngine.UI.Button zoomButton;
	private Image zoomButtonImage;
	private Sprite zoomInButtonSprite;
	private Sprite zoomOutButtonSprite;

	private GveUI_Targeting uiTargeting;

	private UIMode _currentUIMode = UIMode.Idle;



	// These are declared here to avoid winding stack up and down repeatedly per user update
	private const int VelocitySampleMinDurationMs = 20;
	private const int VelocitySamplePreferredDurationMs = 50;
	private readonly MkVelocitySample mouseVelocitySample = new MkVelocitySample(10,0);

	public const bool VerboseTouch = false;

	public const bool EnableClickToCancelCast = true;

	public const int MaxNAbilitiesPerUnitMultiSelect = 3;
	private const bool ShowEmptyAbilitiesMultiSelect = false;
	public const bool MultiTouchUnitSweepSelect= true;

	public const long TDoubleClickMaxMs= 500;

	public const long LongTouchDurationMs = 300;

	// Screen coordinates of mouse down, beginning of drag
	private Vector2 startMouseDownPosition = new Vector2();
	private long tStartMouseDown;

	private Vector2 sweepRectTouch0;
	private Vector2 sweepRectTouch1;
	private bool isModeSweepSelectUnits;

	// This is the previous mouse position during dragging, not the start of the drag
	private Vector2 priorMousePositionPan= new Vector2();
	private long tPriorPositionPanFling;

	private float startPinchZoomSeparation;
	private float startPinchZoomZoom;

	private Vector2 panDeltaVelocity = new Vector2();

	// Minimum distance required to start dragging - changing camera, scanning
	private const float MinDragThresholdInches= 0.1f;
	// Minimum distance when fling is allowed
	private const float MinFlingThresholdInches= 0.3f;

	private const float MinDragThresholdTargetingScreenFraction= 0.25f;

	private GveUI_AttackButton targetingAttackButton;

	private const float HitTestScreenMaxFraction = 0.02f; // By picking this small, it becomes a distance from touch proportional to zoom, nice
	private const float HitTestScreenTouchErrorInches = 0.2f;



	private static readonly MkVector2 tutorialGridOutsideBase= new MkVector2(20.3252f,42.5007f);
	private static readonly MkVector2 tutorialGridSpecialDropNearBase= new MkVector2(26.5f,85.5f);

	private static readonly MkVector2 tutorialGridEnemy0= new MkVector2(34.8091f,110.332f);
	private static readonly MkVector2 tutorialGridViewEnemy1= new MkVector2(56f,101.5f);
	private static readonly MkVector2 tutorialGridEnemy1= new MkVector2(60.9616f,105.395f);
	private static readonly MkVector2 tutorialGridViewEnemy2= new MkVector2(63.5f,125.5f);
	private static readonly MkVector2 tutorialGridEnemy2= new MkVector2(68.4789f,127.892f);
	private static readonly MkVector2 tutorialGridEnemy3= new MkVector2(-79.6844f,-52.3855f);

	private static readonly MkVector2 tutorialGridBridgeCenter= new MkVector2(53f,109f);

	private static readonly MkVector2 tutorialGridEnemyOpenArea= new MkVector2(84.5f,117.85f);

	private static readonly MkVector2 tutorialGridEnemyEntranceToBase= new MkVector2(124.6f,115.1f);
	private static readonly MkVector2 tutorialGridEnemyInBase= new MkVector2(131f,111.5f);

	/// <summary>
	/// Five grid points. The constructor keeps indices 0, 2 and 4, so the tutorial AI receives
	/// tutorialGridEnemy0, tutorialGridEnemy1 and tutorialGridEnemy2.
	/// </summary>
	private static readonly ReadOnlyCollection<MkVector2> tutorialBasicEnemyPositions= new ReadOnlyCollection<MkVector2>(new MkVector2[] {
		GveGame.tutorialGridEnemy0,
		new MkVector2(57f,103.5f),
		GveGame.tutorialGridEnemy1,
		new MkVector2(65f,123f),
		GveGame.tutorialGridEnemy2
	});

	private const float minDistanceLeaveStartZone= 28.5f;

	/// <summary>
	/// AddX is given 0.8 × 28.5 = 22.8 here and 0.5 × 28.5 = 14.25 for the bottom point.
	/// </summary>
	private static readonly MkVector2 tutorialGridOutsideBaseTop= tutorialGridOutsideBase.AddX(0.8f * minDistanceLeaveStartZone);

	private static readonly MkVector2 tutorialGridOutsideBaseBottom= tutorialGridOutsideBase.AddX(0.5f * minDistanceLeaveStartZone);

	private const int TutorialFirstHintDelayMs= 3000;
	private bool tutorialInitDone= false;

	private MkDropLocation tutorialDropLocation;

	private int tutorialCombatStep= 0;

	private long tutorialTStartCombatStep= -1;
	private int priorTutorialCombatStep= -1;

	private GveUI_TargetSpinner tutorialUITargetIndicator;

	private GveUI_Arrow uiArrow;

	private GameObject IndicatorParent;

	private bool baseBoostHintShown= false;

	private const string TutorialCataclysmUnityName= "Cataclysm_Orc";
	private const string TutorialDarkProtectionUnityName= "DarkProtection_DarkKnight";
	private const string TutorialDarkSmashUnityName= "DarkSmash_DarkKnight";
	private const string TutorialWarlockDirectionalAbilityUnityName= "FireStrike_Warlock";

	private long tStashReady= -1;

	/// <summary>
	/// The order matters. Path finding, fog and the clock sync exist before MkGame receives them.
	/// The combat UI and camera are built before the team select hints refer to unitButtonsPanel
	/// and unitChooser. The own-team arrays are sized before LateUpdateGame can use them.
	/// </summary>
	private GveGame(GveGameController gameController,MkDbGame gameInfo,IMkUser clientMe,bool vsAi,GvePhoton2 photon,int myClientNumber) {
		this.gameController= gameController;
		this.vsAi= vsAi;
		this.photon= photon;
		battleZone= gameController.BattleZone;
		GameInfo= gameInfo;
		NPlayers= gameInfo.NPlayers;
		NUnitsPerTeam= gameInfo.NUnitsPerTeam;
		this.clientMe= clientMe;
		myUserId= clientMe.UserId;
		MyClientNumber= myClientNumber;
		CharactersAreReady= false;
		// The slot at this client's index must belong to this user; otherwise construction stops
		// here.
		if (gameInfo.Slots[myClientNumber].UserId != myUserId) {
			throw new ArgumentException("GveGame my slot " + gameInfo.Slots[myClientNumber] + " != myUserId " + myUserId);
		}

		// The path finding debug display is switched on only inside the editor.
		AStar= GveAStar.CreateAStar(ShowAStarDebug && Application.isEditor,false);
		dbgAStar= UnityEngine.Object.FindObjectOfType<GveAStar>();
		FOW= new GveFOW();
		// The frame rate given to the clock sync is held between 30 and 60, so Unity's default
		// targetFrameRate of -1 becomes 30.
		clockSync= new MkClockSync(5f,Mathf.Clamp(Application.targetFrameRate,30f,60f));

		// A start position at exactly x = 0 counts as Right.
		MyBasePosition= (battleZone.GetTeamStartPositions(MyClientNumber)[0].transform.position.x < 0f ? GveUI_MiniMap.BasePosition.Left : GveUI_MiniMap.BasePosition.Right);

		if (gameInfo.GameId == 0L) {
			throw new ArgumentException("GveGame InvalidGameId " + gameInfo);
		}

		// Without photon, both send callbacks are null. GetGameTime gives the core the same Unity
		// millisecond clock used for rendering.
		game= new MkGame(gameInfo,myClientNumber,AStar,battleZone.DropLocations,battleZone.CastlePositions,battleZone.CastleObserverPositions,vsAi,GetGameTime,
			photon != null ? new Action(photon.SendFlush) : null,
			photon != null ? new MkGame.SendMessageToOthers(photon.SendMessageToOthers) : null,
			this);
		RealTimeMessaging= game.RealTimeMessaging;
		// The tutorial's enemies stand at the even entries, the odd ones lie on the way between them.
		if (gameInfo.IsTutorial) {
			game.TutorialAI= tutorialAI= new MkAITutorial(tutorialBasicEnemyPositions.Where((p,i) => i % 2 == 0).ToList());
		}

		InitCombatUI();
		InitTrackCamera(game.ClientNumber);
		// A culling mask of 0 renders no layers, so the world stays hidden until OnCharactersReady
		// sets the mask back to all layers.
		GetTrackCamera().UnityCamera.cullingMask= 0;

		myTeam= game.Battle.Teams[game.ClientNumber];
		thisTeamUnitPositions= new MkAStarUnitPosition[NUnitsPerTeam];
		thisTeamUnitIds= new MkId[NUnitsPerTeam];

		// Hooks the core's unit movement debug output into the scene's GveAStar only when one was
		// found.
		if (dbgAStar != null) {
			game.debugUpdateUnitMovement= debugUnitMovement => {
				dbgAStar.DbgUnitMovements= debugUnitMovement;
			};
		}

		if (gameInfo.IsPvP) {
			MkServerGames.AdvanceSelfMatchState(gameInfo,MkMatchState.TeamSelect,null);
		}
		MkServerGames.GameService.Service.AddLocalGameToRecentlyPlayed(gameInfo);

		IndicatorParent= new GameObject("IndicatorParent");

		GveAnalytics.LogScreenGame(GameInfo,"/TeamSelect");
		GveAnalytics.LogEventGame(GameInfo,"TeamSelect");
		gameController.Music.SetMode(GveMusic.ThemeMode.TeamSelect);

		// A selection that is already full skips team select and passes the team on at once.
		// Otherwise hints are queued, and their lambdas are checked later against the growing
		// selection.
		if (CurrentSelectedTeamUnits.Count == GameInfo.NUnitsPerPlayer) {
			log.Debug("Team was preselected, skip team select");
			OnThisClientTeamSelectionDone();
			CheckAllClientsTeamSelectDone();
		} else {
			if (GameInfo.IsTutorial) {
				dialogHint.TriggerHint(GveHint.TutorialTeamSelect_FinishSelect,() => CurrentSelectedTeamUnits.Count == NUnitsPerTeam,null);
				dialogHint.TriggerHint(GveHint.TutorialTeamSelect_ShowTeamSlots,unitButtonsPanel,null,null);
			}
			dialogHint.TriggerHint(GveHint.TutorialTeamSelect_ChooseFirstUnit,unitChooser,() => CurrentSelectedTeamUnits.Count > 0,null);
		}
	}

	/// <summary>
	/// Passed to MkGame as its clock, so the core and the render loop share one time base.
	/// </summary>
	private long GetGameTime() {
		return gameController.UnityTimeMs;
	}

	/// <summary>
	/// Before all units exist there is nothing to copy. Afterwards, each own unit's position is
	/// written under the array lock, so a reader taking the same lock sees positions from one
	/// frame. This requires thisTeamUnits to hold at least NUnitsPerTeam units.
	/// </summary>
	public void LateUpdateGame() {
		if (!CharactersAreReady) {
			return;
		}
		lock (thisTeamUnitPositions) {
			for (int i= 0; i < thisTeamUnitPositions.Length; i++) {
				thisTeamUnitPositions[i]= thisTeamUnits[i].UnitPosition;
			}
		}
	}

	/// <summary>
	/// The millisecond budget goes only to user input handling. Against the AI, the messaging layer
	/// is ticked every frame, even before the action reader starts. Until the reader starts,
	/// nothing else runs.
	/// </summary>
	public void UpdateGame(int executeGameCommandsMaxMs) {
		DbgCharacterStartUpdate();

		if (vsAi) {
			RealTimeMessaging.TickConnected();
		}
		if (!game.ActionReader.IsStarted) {
			return;
		}
		// The fog shader is set up lazily, on the first frame after the action reader starts.
		if (!FOW.IsInitShaderDone) {
			FOW.InitFowShader();
		}

		UpdateHandleUserInput(executeGameCommandsMaxMs);
		networkConnectionMonitor.UpdateConnectionStatus();
		GveAnalytics.Heartbeat();

		long tNow= gameController.UnityTimeMs;
		// Always false here, so the clock sync is never told to reset from this call.
		bool resetClock= false;
		long tTurnEnd= game.ActionReader.TTurnEnd;
		// The render time lags the end of the latest turn. All actions, animations, effects and UI
		// below are driven by this time, not by tNow.
		long tRender= clockSync.Update(tNow,tTurnEnd - InitialMinQueueTimeDepthMs,tTurnEnd,resetClock);

		if (dbgClockSync != null) {
			dbgClockSync.Set(game,clockSync,game.TLastExecuteTurn);
		}

		// Converts the typical frame time to a rate; 16.7 ms gives about 59.9 FPS.
		float fps= 1000f / gameController.DbgFps.GetRecentTypicalFpsMs();
		if (GveGameController.DbgShowDbgStrings) {
			gameController.DbgPerformanceString0= "FPS " + fps.ToString("0.0");
		}

		MkGameAction2 action;
		// Drains every action the reader releases for this render time, in order, before anything
		// is animated.
		while ((action= game.ActionReader.DequeueActionForPlayback(tRender)) != null) {
			switch (action.ActionType) {
			case MkGameAction2Type.EndTurn:
				break;
			case MkGameAction2Type.AddUnit:
				ExecuteAddUnit((MkGameAction2AddUnit)action);
				break;
			case MkGameAction2Type.UnitSnapshot:
				ExecuteUnitSnapshot((MkGameAction2UnitSnapshot)action);
				break;
			case MkGameAction2Type.AnimateIdle:
				MkGameAction2AnimateIdle animateIdle= (MkGameAction2AnimateIdle)action;
				// These three cases route directly to the unit and fail through IdToCharacter if
				// it was never added.
				IdToCharacter(animateIdle.UnitId).ExecuteAction(animateIdle);
				break;
			case MkGameAction2Type.AnimateBatchMotion:
				MkGameAction2AnimateBatchMotion batchMotion= (MkGameAction2AnimateBatchMotion)action;
				IdToCharacter(batchMotion.UnitId).ExecuteAction(batchMotion);
				break;
			case MkGameAction2Type.AnimateMovePath:
				MkGameAction2AnimateMovePath movePath= (MkGameAction2AnimateMovePath)action;
				IdToCharacter(movePath.UnitId).ExecuteAction(movePath);
				break;
			case MkGameAction2Type.EffectStart:
				ExecuteEffectStart((MkGameAction2EffectStart)action);
				break;
			case MkGameAction2Type.EffectEnd:
				ExecuteEffectEnd((MkGameAction2EffectEnd)action);
				break;
			case MkGameAction2Type.EffectPlay:
				ExecuteEffectPlay((MkGameAction2EffectPlay)action);
				break;
			case MkGameAction2Type.TeamInfo:
				ExecuteTeamInfo((MkGameAction2TeamInfo)action);
				break;
			case MkGameAction2Type.Drops:
				ExecuteDrops((MkGameAction2Drops)action);
				break;
			case MkGameAction2Type.Victory:
				ExecuteVictory((MkGameAction2Victory)action);
				break;
			default:
				log.Error("TODO action type ",action.ActionType);
				break;
			}
		}

		// Animations run after the actions so they use this frame's snapshots, and fog runs after
		// animation so observers sit at the updated transforms. Targeting, AI and sound wait until
		// all characters exist.
		UpdateCharacterAnimations(tRender);
		GveEffect.UpdateRefreshAll(tRender);
		UpdateFOW(tRender);
		if (CharactersAreReady) {
			uiTargeting.Update(tRender);
		}
		UpdateCameras(tRender);
		UpdateRefreshUI(tRender);
		unitStatDialog.UpdateDialogs();
		if (CharactersAreReady) {
			game.UpdateAIs(tRender);
			SoundManagerGame.Update();
		}
		UpdateHintsAndTutorial(tRender);

		// The music status sums carried drops across both teams. Dead counts become fractions of
		// team size: 1 dead of 3 gives 0.333.
		bool isEnemyVisible= false;
		bool isAnyUnderAttack= false;
		int nDropsCarried= 0;
		int nDeadThisTeam= 0;
		int nDeadEnemy= 0;
		foreach (GveCharacter unit in thisTeamUnits) {
			if (unit.StatSnapshot.IsUnderAttack) {
				isAnyUnderAttack= true;
			}
			if (unit.IsDead) {
				nDeadThisTeam++;
			}
			nDropsCarried += unit.StatSnapshot.NDropsCarried;
		}
		foreach (GveCharacter enemy in enemyTeamUnits) {
			if (enemy.StatSnapshot.IsVisibleToEnemy) {
				isEnemyVisible= true;
			}
			if (enemy.StatSnapshot.IsUnderAttack) {
				isAnyUnderAttack= true;
			}
			if (enemy.IsDead) {
				nDeadEnemy++;
			}
			nDropsCarried += enemy.StatSnapshot.NDropsCarried;
		}
		gameController.Music.SetBattleStatus(new GveMusic.MkBattleStatus(nDropsCarried,(float)nDeadThisTeam / NUnitsPerTeam,(float)nDeadEnemy / NUnitsPerTeam,isEnemyVisible,isAnyUnderAttack));
	}

	/// <summary>
	/// Turns a missing id into an ArgumentException that reports the id and the number of known
	/// units.
	/// </summary>
	public GveCharacter IdToCharacter(MkId id) {
		try {
			return idToCharacter[id];
		} catch (KeyNotFoundException) {
			throw new ArgumentException("IdToCharacter " + id + " not found, list size " + idToCharacter.Count);
		}
	}

	private void DbgCharacterStartUpdate() {
		if (CharactersAreReady) {
			foreach (GveCharacter unit in allUnits) {
				unit.DbgStartUpdate();
			}
		}
	}

	private void UpdateCharacterAnimations(long tGameNow) {
		if (CharactersAreReady) {
			foreach (GveCharacter unit in allUnits) {
				unit.UpdateAnimate(tGameNow);
			}
		}
	}

	/// <summary>
	/// Observers are rebuilt from scratch each frame. They are the alive, on-map own units with
	/// their own range and true sight, plus this client's castle point at a fixed range of 31
	/// without true sight. Effects add theirs before the shaders update, and only then does each
	/// unit read its visibility.
	/// </summary>
	private void UpdateFOW(long tRender) {
		FOW.ClearObservers();
		foreach (GveCharacter unit in thisTeamUnits) {
			if (unit.IsAlive && unit.StatSnapshot.IsOnMap) {
				bool hasTrueSight= unit.StatSnapshot.IsConditionSet(MkSpecialConditionFlags.TrueSight);
				FOW.AddObserver(unit.transform.position,unit.StatSnapshot.ObservationRange,hasTrueSight);
			}
		}
		FOW.AddObserver(battleZone.CastleObserverPositions[MyClientNumber].toVector3,31f,false);
		GveEffect.UpdateFOWAll(tRender,FOW);
		FOW.UpdateFowShaders();
		foreach (GveCharacter unit in allUnits) {
			unit.UpdateFOW(tRender);
		}
	}

	/// <summary>
	/// Removes the match from the scene: its UI with the hint dialog and its back handler, the characters,
	/// the indicators and the camera.
	/// </summary>
	private void Destroy() {
		// SendMessage invokes any OnClose method on the components of the hint's game object.
		dialogHint.SendMessage("OnClose");
		foreach (GveCharacter unit in allUnits) {
			UnityEngine.Object.Destroy(unit.gameObject);
		}
		UnityEngine.Object.Destroy(IndicatorParent);
		UnityEngine.Object.Destroy(trackCamera.UnityCamera.gameObject);
		UnityEngine.Object.Destroy(CanvasScreenCombat.gameObject);
	}

	/// <summary>
	/// Ends this client's team select once; a team still short is filled at random from the units it may
	/// use, and the team goes to the game core.
	/// </summary>
	private void OnThisClientTeamSelectionDone() {
		// A second call returns at once, so the team is sent to the core only once even if the
		// countdown and the lock-in button both fire.
		if (isThisClientTeamSelectDone) {
			return;
		}
		isThisClientTeamSelectDone= true;
		// Candidates are catalogue units not yet chosen that are owned or free at the match start
		// time.
		List<MkCharacter> available= MkCharacter.Catalogue.Where(u => !CurrentSelectedTeamUnits.Contains(u) && IsUnitAvailable(u)).ToList();
		// With a team size of 3 and 1 unit chosen, up to 2 random candidates are added; fewer are
		// added if fewer are available.
		CurrentSelectedTeamUnits.AddRange(PickRandomTeam(available,NUnitsPerTeam - CurrentSelectedTeamUnits.Count));
		// Buttons beyond the team size show an empty preview.
		for (int i= 0; i < unitButtons.Count; i++) {
			unitButtons[i].SetUnitPreview(i < CurrentSelectedTeamUnits.Count ? CurrentSelectedTeamUnits[i] : null);
		}
		IsThisClientTeamPlacementDone= true;
		// Dropping the countdown text reference and hiding the countdown panel's parent ends the
		// countdown display.
		selectTextCountdown= null;
		PanelSelectCountdown.transform.parent.gameObject.SetActive(false);
		game.SetTeam(MyClientNumber,CurrentSelectedTeamUnits);
		CheckAllClientsTeamSelectDone();
	}

	/// <summary>
	/// Against the AI, its team is picked once this client is done; the core starts the match once every
	/// team is set.
	/// </summary>
	private void CheckAllClientsTeamSelectDone() {
		// The AI's team is drawn once, from the whole catalogue regardless of ownership. It goes
		// to index 1 - MyClientNumber, so client 0 faces team 1 and client 1 faces team 0.
		if (vsAi && isThisClientTeamSelectDone && !isAITeamSelectDone) {
			isAITeamSelectDone= true;
			game.SetTeam(1 - MyClientNumber,PickRandomTeam(MkCharacter.Catalogue,NUnitsPerTeam));
		}
	}

	private bool isAITeamSelectDone;

	/// <summary>
	/// A unit counts as available when owned or free at the match start time.
	/// </summary>
	private bool IsUnitAvailable(IMkUnitStats unit) {
		return MkUtil.IsOwned(unit) || MkUtil.IsFree(unit,GameInfo.TGameStart);
	}

	private void ExecuteAddUnit(MkGameAction2AddUnit action) {
		// The team index of the character is compared with this client's number to decide which
		// list it joins.
		bool isThisTeam= action.Character.Team == MyClientNumber;
		GveCharacter unit= GveCharacter.Create(action,isThisTeam,AStar);
		idToCharacter[action.UnitId]= unit;
		allUnits.Add(unit);
		if (isThisTeam) {
			thisTeamUnits.Add(unit);
		} else {
			enemyTeamUnits.Add(unit);
			// Each enemy gets a dead-unit button, placed by its position among the enemy buttons
			// so far.
			deadEnemyButtons.Add(GveUI_ButtonDeadUnit.Create(unit,panelDeadEnemies.transform,deadEnemyButtons.Count));
		}
		unitMarkers.Add(GveUI_UnitMarkerWorld.Create(unit,CanvasScreenCombat,panelMarkers.transform));
		// Readiness fires at the exact count, for example 2 players × 3 units = 6. It runs when
		// the sixth unit arrives.
		if (allUnits.Count == NPlayers * NUnitsPerTeam) {
			OnCharactersReady();
		}
	}

	/// <summary>
	/// Every unit is on the map: the unit buttons turn to the combat handler, the ability buttons are made
	/// and the combat UI shows.
	/// </summary>
	private void OnCharactersReady() {
		// Pairs unitButtons[i] with thisTeamUnits[i], so there must be at least as many own units
		// as buttons.
		unitButtonCombatHandler= new UnitButtonCombatHandler(this,unitButtons);
		for (int i= 0; i < unitButtons.Count; i++) {
			unitButtons[i].SetCharacter(thisTeamUnits[i],unitButtonCombatHandler);
		}
		// One ability button per ability of each own unit, in unit order. The attacks list is
		// cleared and reused for each unit.
		abilityButtons= new List<GveUI_AttackButton>();
		List<MkAttack> attacks= new List<MkAttack>();
		foreach (GveCharacter unit in thisTeamUnits) {
			attacks.Clear();
			unit.GetAbilities(attacks);
			foreach (MkAttack attack in attacks) {
				GameObject button= GveGameController.GetUIInstance("Panel/ButtonAbility");
				button.name= "ButtonAbility" + attack.Name;
				button.transform.SetParent(panelCombatButtons.transform,false);
				abilityButtons.Add(GveUI_AttackButton.InitInstance(button,unit,attack,activityButtonHandler));
			}
		}
		activityButtonHandler.Set(abilityButtons);
		miniMap.Init(allUnits,thisTeamUnits);
		stashInventory.Init(thisTeamUnits);
		panelCombat.SetActive(true);
		// -1 sets every bit, so the camera renders all layers again.
		GetTrackCamera().UnityCamera.cullingMask= -1;
		// Set only after the combat UI is built, because the per-frame code gated on this flag
		// uses that UI.
		CharactersAreReady= true;
		gameController.Music.SetMode(GveMusic.ThemeMode.Battle);
		// Starts with every own unit selected; the copy keeps later selection changes out of
		// thisTeamUnits.
		SetSelectedUnits(new List<GveCharacter>(thisTeamUnits));
	}

	/// <summary>
	/// After each snapshot, every dead-enemy button's visibility is refreshed, not only the one for
	/// this unit.
	/// </summary>
	private void ExecuteUnitSnapshot(MkGameAction2UnitSnapshot action) {
		GveCharacter unit= IdToCharacter(action.UnitId);
		unit.SetSnapshot(action.Snapshot);
		foreach (GveUI_ButtonDeadUnit button in deadEnemyButtons) {
			button.gameObject.SetActive(button.Character.IsDead);
		}
	}

	private void ExecuteEffectStart(MkGameAction2EffectStart action) {
		// Effect targets arrive as grid positions and are converted to world space before display.
		GveEffect.Start(action.EffectId,action.Attack,AStar.GridToWorld(action.TargetPosition));
	}

	private void ExecuteEffectEnd(MkGameAction2EffectEnd action) {
		GveEffect.End(action.EffectId);
	}

	private void ExecuteEffectPlay(MkGameAction2EffectPlay action) {
		GveEffect.Play(action.EffectId,AStar.GridToWorld(action.Position));
	}

	/// <summary>
	/// The other clients' players that are not the AI are the human opponents.
	/// </summary>
	private void ExecuteTeamInfo(MkGameAction2TeamInfo action) {
		// The list is rebuilt on every team info action. Index i is a client number, and this
		// client and AI players are skipped.
		humanOpponentUserIds.Clear();
		for (int i= 0; i < action.UserIds.Length; i++) {
			if (i != MyClientNumber && !action.IsAI[i]) {
				humanOpponentUserIds.Add(action.UserIds[i]);
			}
		}
	}

	private void ExecuteDrops(MkGameAction2Drops action) {
		GveDrop.Show(action);
	}

	/// <summary>
	/// The victory or defeat panel shows; its button ends the match.
	/// </summary>
	private void ExecuteVictory(MkGameAction2Victory action) {
		// Setting TeamThatWon makes IsGameWon true; the reference is compared with this client's
		// team to choose victory or defeat.
		TeamThatWon= action.TeamThatWon;
		log.Info("ExecuteVictory ",TeamThatWon," this team won ",TeamThatWon == myTeam);
		panelVictoryDefeat.Show(TeamThatWon == myTeam,EndMultiplayerGame);
	}
}
