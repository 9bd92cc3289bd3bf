using System;
using System.Collections.Generic;
using System.IO;
using Mk.Common;
using Mk.Common.Json;
using Mk.Common.Server;
using Mk.Common.Util;
using UnityEngine;
using UnityEngine.UI;

// GveGameController - the first object of the program: the overlay canvas, the launch screen, main-thread
// actions and the Back key
public class GveGameController : MonoBehaviour
{
    private const long CloudImageMs = 3000;
    private const int ExecuteGameCommandsMaxMs = 20;

    public const int LayerTerrain = 8, LayerUnitsTeammate = 9, LayerUnitsEnemy = 10;
    public const int LayerTerrainMask = 1 << LayerTerrain, LayerUnitsTeammateMask = 1 << LayerUnitsTeammate, LayerUnitsEnemyMask = 1 << LayerUnitsEnemy;

    private static GveGameController gameController;
    private static readonly List<MkLogin.MkUnityQueuedAction> queuedActions = new List<MkLogin.MkUnityQueuedAction>();

    private readonly List<Func<bool>> backHandlers = new List<Func<bool>>();
    private GameObject panelLaunch;
    private Image imageCloud;
    private GveUI_CloudSync cloudSync;
    private long nextCloudImageMs;
    private long lastGameId;
    private Text textDbg;

    /// <summary>
    /// Shows the debug strings and the clock-sync panel in a match; off unless the host turns it on.
    /// </summary>
    public static bool DbgShowDbgStrings;

    public string DbgPerformanceString0 { get; set; }

    public readonly FrameTimer DbgFps = new FrameTimer();

    public readonly GveMusic Music = new GveMusic();

    /// <summary>
    /// The battle map, from the first match on.
    /// </summary>
    public GveBattleZone BattleZone { get; private set; }

    /// <summary>The folder of the cloud content's images.</summary>
    public string CloudFolder = Path.Combine(Application.persistentDataPath, "Cloud");

    public readonly GveSoundManager SoundManagerGeneral = new GveSoundManager();

    public Canvas TopCanvas { get; private set; }
    public GveUI_Dialog.Context DialogContext { get; private set; }

    public long UnityTimeMs
    {
        get { return (long)Math.Round(Time.timeAsDouble * 1000); }
    }

    /// <summary>
    /// Null until the controller has started.
    /// </summary>
    public static GveGameController GetGameController()
    {
        return gameController;
    }

    /// <summary>
    /// A new instance of the view UI/path.
    /// </summary>
    public static GameObject GetUIInstance(string path)
    {
        GameObject prefab = Resources.Load<GameObject>("UI/" + path);
        if (prefab == null)
        {
            throw new ArgumentException("GetUIInstance no view " + path);
        }
        return Instantiate(prefab);
    }

    /// <summary>
    /// Runs the action on the main thread at the next frame, after those queued before it.
    /// </summary>
    public static void QueueUnityMainThreadActionStatic(MkLogin.MkUnityQueuedAction action)
    {
        lock (queuedActions)
        {
            queuedActions.Add(action);
        }
    }

    /// <summary>
    /// Plays a UI sound after delay seconds; none before the controller has started.
    /// </summary>
    public static void SoundPlayGeneral(string name, float delay = 0f)
    {
        if (gameController != null)
        {
            gameController.SoundManagerGeneral.PlayGeneral(name, delay);
        }
    }

    /// <summary>
    /// Back goes to the newest handler first, then to older ones until one returns true.
    /// </summary>
    public void OnBackHandlerAdd(Func<bool> onBack)
    {
        backHandlers.Add(onBack);
    }

    public void OnBackHandlerRemove(Func<bool> onBack)
    {
        backHandlers.Remove(onBack);
    }

    void Start()
    {
        gameController = this;
        MkLogin.SignIn();

        GameObject canvasObject = new GameObject("Canvas");
        TopCanvas = canvasObject.AddComponent<Canvas>();
        canvasObject.AddComponent<GraphicRaycaster>();
        DialogContext = new GveUI_Dialog.Context(TopCanvas);
        cloudSync = new GveUI_CloudSync(new MkCloudContent(CloudFolder));

        GveIAP.Singleton.InitializePurchasing();
        ShowLaunchScreen();
        if (DbgShowDbgStrings)
        {
            textDbg = new GameObject("TextDbg").AddComponent<Text>();
            textDbg.transform.SetParent(TopCanvas.transform, false);
            textDbg.rectTransform.sizeDelta = new Vector2(400, 30);
            textDbg.rectTransform.anchoredPosition = new Vector2(200, 785);
        }
    }

    /// <summary>
    /// A match against the AI: slot 0 is this user, slot 1 the AI. The tutorial has TutorialNUnitsPerTeam
    /// units a team.
    /// </summary>
    private void OnPlay(bool isTutorial)
    {
        MkDbGame gameInfo = new MkDbGame { GameId = ++lastGameId, TGameStart = MkLogin.GetServerTNow() };
        if (isTutorial)
        {
            gameInfo.IsTutorial = true;
            gameInfo.NUnitsPerTeam = gameInfo.NUnitsPerPlayer = GveGame.TutorialNUnitsPerTeam;
        }
        gameInfo.Slots.Add(new MkDbGame.Slot { UserId = MkLogin.CurrentUser.UserId });
        gameInfo.Slots.Add(new MkDbGame.Slot());
        StartMatch(gameInfo, null);
    }

    /// <summary>
    /// A match against another player, whom the game server finds; its messages go through photon.
    /// </summary>
    private void OnPlayOnline()
    {
        StartMatch(MkServerGames.FindOnlineMatch(MkLogin.CurrentUser), new GameObject("Photon").AddComponent<GvePhoton2>());
    }

    private void StartMatch(MkDbGame gameInfo, GvePhoton2 photon)
    {
        panelLaunch.SetActive(false);
        if (BattleZone == null)
        {
            BattleZone = GveBattleZone.Create();
        }
        GveGame.StartGame(this, gameInfo, MkLogin.CurrentUser, photon == null, 0, photon);
    }

    public void ReturnToLaunchScene()
    {
        panelLaunch.SetActive(true);
    }

    /// <summary>
    /// A placeholder icon per league; none for league 0.
    /// </summary>
    public static Sprite GetLeagueIcon(int league)
    {
        if (league <= 0)
        {
            return null;
        }
        Sprite icon = Sprite.Create(new Texture2D(2, 2), new Rect(0, 0, 2, 2), new Vector2(0.5f, 0.5f));
        icon.name = "League" + league;
        return icon;
    }

    private void ShowLaunchScreen()
    {
        panelLaunch = GetUIInstance("Panel/PanelLaunch");
        panelLaunch.transform.SetParent(TopCanvas.transform, false);
        imageCloud = GveUtil.FindChildComponent<Image>(panelLaunch, "ImageCloud");
        GveUI_TextButton.InitInstance(GveUtil.FindGameObject(panelLaunch, "TextButtonPlay"), () => OnPlay(false), null);
        GveUI_TextButton.InitInstance(GveUtil.FindGameObject(panelLaunch, "TextButtonTutorial"), () => OnPlay(true), null);
        GveUI_TextButton.InitInstance(GveUtil.FindGameObject(panelLaunch, "TextButtonPlayOnline"), OnPlayOnline, null);
        GveUI_TextButton.InitInstance(GveUtil.FindGameObject(panelLaunch, "TextButtonBuyGold"),
            () => GveUI_DialogBuyGold.Create(DialogContext, null), null);
    }

    void Update()
    {
        List<MkLogin.MkUnityQueuedAction> actions;
        lock (queuedActions)
        {
            actions = new List<MkLogin.MkUnityQueuedAction>(queuedActions);
            queuedActions.Clear();
        }
        foreach (MkLogin.MkUnityQueuedAction action in actions)
        {
            action();
        }

        if (panelLaunch != null && panelLaunch.activeInHierarchy && MkUtil.TimeElapsedMs >= nextCloudImageMs)
        {
            nextCloudImageMs = MkUtil.TimeElapsedMs + CloudImageMs;
            imageCloud.sprite = cloudSync.GetNextSprite();
            imageCloud.enabled = imageCloud.sprite != null;
        }

        if (Input.GetKeyDown(KeyCode.Escape))
        {
            for (int i = backHandlers.Count - 1; i >= 0; i--)
            {
                if (backHandlers[i]())
                {
                    break;
                }
            }
        }

        SoundManagerGeneral.Update();
        DbgFps.Update(UnityTimeMs);
        GveGame game = GveGame.GetGame();
        if (game != null)
        {
            game.UpdateGame(ExecuteGameCommandsMaxMs);
        }
        if (textDbg != null)
        {
            textDbg.text = DbgPerformanceString0;
        }
    }

    void LateUpdate()
    {
        GveGame game = GveGame.GetGame();
        if (game != null)
        {
            game.LateUpdateGame();
        }
    }

    /// <summary>
    /// The frame times of the last second.
    /// </summary>
    public class FrameTimer
    {
        private readonly MkSamplerInt frameMs = new MkSamplerInt(30);
        private long tLast = -1;

        public void Update(long tNow)
        {
            if (tLast >= 0)
            {
                frameMs.Add((int)(tNow - tLast));
            }
            tLast = tNow;
        }

        public float GetRecentTypicalFpsMs()
        {
            return frameMs.Average;
        }
    }
}
