using Mk.Common;
using Mk.Common.Json;

// GveHint - a hint the hint dialog shows: its text, how it closes and how often it may show
public class GveHint
{
    // Tutorial team select: shown over the screen until the team is full.
    public static readonly GveHint TutorialTeamSelect_FinishSelect = new GveHint("TutorialTeamSelect_FinishSelect",
        "Fill every slot of your team, then lock it in.") { IsOverlay = true, MaxNShows = 3 };
    public static readonly GveHint TutorialTeamSelect_ShowTeamSlots = new GveHint("TutorialTeamSelect_ShowTeamSlots",
        "These are your team's slots. Tap an empty slot to put the chosen unit in it.") { HasHighlightTarget = true, ShowOK = true, MaxNShows = 3 };
    // Shown in every team select until a unit is on the team; the chooser and the slots stay usable.
    public static readonly GveHint TutorialTeamSelect_ChooseFirstUnit = new GveHint("TutorialTeamSelect_ChooseFirstUnit",
        "Choose a unit here, then tap a slot to add it to your team.") { HasHighlightTarget = true, IsOverlay = true, EnableHighlightInteraction = true, MaxNShows = 3 };
    // Tutorial combat: one step per enemy, shown over the screen for a while, then the end.
    public static readonly GveHint TutorialCombat_DefeatEnemy = new GveHint("TutorialCombat_DefeatEnemy",
        "Defeat the marked enemy: select your units and use their abilities on it.") { IsOverlay = true, AutoCloseSeconds = 5, MaxNShows = int.MaxValue };
    public static readonly GveHint TutorialCombat_Done = new GveHint("TutorialCombat_Done",
        "Well done, every enemy is defeated. You are ready for a real match!") { ShowOK = true, MaxNShows = int.MaxValue };
    public static readonly GveHint UnitIsLocked = new GveHint("UnitIsLocked",
        "This unit is locked. Unlock it here, or choose a free unit.") { HasHighlightTarget = true, ShowOK = true, ShowDoNotShowAgain = true, MaxNShows = 3, MinTBetweenShowMS = 30 * 1000 };

    public GveHint(string Tag, string text)
    {
        this.Tag = Tag;
        Text = new MkUIString(text);
    }

    public string Tag { get; }
    public MkUIString Text { get; }
    /// <summary>With the checkbox, MaxNShows only decides when it starts checked; without, it stops the hint.</summary>
    public bool ShowDoNotShowAgain { get; init; }
    public int MaxNShows { get; init; } = 1;
    /// <summary>Non-zero needs the server clock.</summary>
    public long MinTBetweenShowMS { get; init; }
    public bool IsDebug { get; init; }
    public bool HasHighlightTarget { get; init; }
    public bool ShowOK { get; init; }
    public bool ShowSkip { get; init; }
    public int AutoCloseSeconds { get; init; }
    public bool IsAutoClose
    {
        get { return AutoCloseSeconds > 0; }
    }
    /// <summary>Dims nothing; the text shows at the top over its own background.</summary>
    public bool IsOverlay { get; init; }
    /// <summary>Taps on the highlighted target reach it.</summary>
    public bool EnableHighlightInteraction { get; init; }

    /// <summary>The server time from which it may show again.</summary>
    public long MinTNextShow(MkDbHint dbHint)
    {
        return dbHint.TLastShownMs + MinTBetweenShowMS;
    }

    public override string ToString()
    {
        return Tag;
    }
}
