/*
 * Shows one unit's stats text while in UnitStats mode and hides the panel in UnitList mode.
 */
using UnityEngine;
using UnityEngine.UI;

// GveUI_PanelCharacter - the stats panel of one unit, over the unit list
public class GveUI_PanelCharacter : MonoBehaviour
{
    public enum Mode
    {
        UnitList,
        UnitStats
    }

    private GveCharacter character;

    public Mode CurrentMode { get; private set; }

    public bool IsVisible
    {
        get { return CurrentMode == Mode.UnitStats; }
    }

    public void SetCharacterStats(GveCharacter character)
    {
        this.character = character;
    }

    /// <summary>
    /// The mode is set before activation, because activation reads IsVisible.
    /// </summary>
    public void Show(Mode mode)
    {
        CurrentMode = mode;
        gameObject.SetActive(IsVisible);
        UpdateDialogs();
    }

    /// <summary>
    /// SetCharacterStats does not refresh the text, so this runs from Show or must be called after
    /// it.
    /// </summary>
    public void UpdateDialogs()
    {
        if (IsVisible && character != null)
        {
            GveUtil.FindComponent<Text>(gameObject, "TextStats").text = character.name + ": " + character.StatSnapshot;
        }
    }
}
