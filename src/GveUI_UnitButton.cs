using Mk.Common;
using Mk.Common.Gamecore;
using UnityEngine;
using UnityEngine.UI;

// GveUI_UnitButton - a team slot in team select, then the button of that unit in combat
public class GveUI_UnitButton : GveUI_ImageButton
{
    private GveUI_Targeting targeting;
    private Text textName;
    private Text textHealth;

    public IMkUnitStats UnitPreview { get; private set; }
    public GveCharacter Character { get; private set; }

    /// <summary>
    /// True while an ability that targets units is aimed and this unit may be its target.
    /// </summary>
    public bool IsUnitTargetable
    {
        get { return Character != null && targeting.CanTarget(Character); }
    }

    public static GveUI_UnitButton InitInstance(GameObject gameObject, ButtonHandler handler, GveUI_Targeting targeting)
    {
        GveUI_UnitButton button = gameObject.AddComponent<GveUI_UnitButton>();
        button.Init(handler);
        button.targeting = targeting;
        button.textName = GveUtil.FindComponent<Text>(gameObject, "TextUnitName");
        button.textHealth = GveUtil.FindComponent<Text>(gameObject, "TextHealth");
        button.SetUnitPreview(null);
        return button;
    }

    /// <summary>
    /// A selected unit's name shows in brackets.
    /// </summary>
    public bool IsSelected
    {
        set { textName.text = value ? "[" + UnitPreview.Name + "]" : UnitPreview.Name; }
    }

    public void SetUnitPreview(IMkUnitStats unit)
    {
        UnitPreview = unit;
        textName.text = unit == null ? "+" : unit.Name;
    }

    public void SetCharacter(GveCharacter character, ButtonHandler handler)
    {
        Character = character;
        Init(handler);
    }

    public void UpdateRefreshUI(long tRender)
    {
        textHealth.text = Character.IsDead ? "dead" : Character.StatSnapshot.Health + " hp";
        IsEnabled = Character.IsAlive;
    }
}
