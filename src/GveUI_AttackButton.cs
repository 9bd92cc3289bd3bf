/*
 * Shows one ability's name, with its state as a suffix, and enables the button from the unit's
 * latest snapshot and cast lock.
 */
using Mk.Common;
using Mk.Common.Gamecore;
using UnityEngine;
using UnityEngine.UI;

// GveUI_AttackButton - the button of one ability of one unit
public class GveUI_AttackButton : GveUI_ImageButton
{
    private Text text;

    public GveCharacter Character { get; private set; }
    public MkAttack Attack { get; private set; }

    public static GveUI_AttackButton InitInstance(GameObject gameObject, GveCharacter character, MkAttack attack, ButtonHandler handler)
    {
        GveUI_AttackButton button = gameObject.AddComponent<GveUI_AttackButton>();
        button.Init(handler);
        button.Character = character;
        button.Attack = attack;
        button.text = gameObject.GetComponentInChildren<Text>();
        return button;
    }

    public void UpdateRefreshUI(long tRender)
    {
        // A cast lock lasts until a snapshot's UiStateCount reaches it.
        bool isLocked = Character.IsAbilityLockedForCast(Attack);
        bool isReady = Character.GetAbilitySnapshot(Attack).IsReady;
        text.text = Attack.Name + (isLocked ? " ..." : isReady ? "" : " (wait)");
        // A locked ability stays enabled even when not ready, and a dead unit's button is always
        // disabled.
        IsEnabled = Character.IsAlive && (isReady || isLocked);
    }
}
