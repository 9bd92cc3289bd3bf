/*
 * Lays out one chooser button per unit in a four-column grid, wires each click to onSelect, and
 * highlights the selected unit's button.
 */
using System;
using System.Collections.Generic;
using Mk.Common;
using Mk.Common.Gamecore;
using UnityEngine;
using UnityEngine.UI;

// GveUI_UnitChooser - the list of units to choose from in team select
public class GveUI_UnitChooser : MonoBehaviour
{
    private const int NColumns = 4;

    private readonly Dictionary<IMkUnitStats, GveUI_TextButton> buttons = new Dictionary<IMkUnitStats, GveUI_TextButton>();

    public void Init(IEnumerable<IMkUnitStats> units, Func<IMkUnitStats, bool> isAvailable, Action<IMkUnitStats> onSelect)
    {
        Rect rect = ((RectTransform)transform).rect;
        float width = rect.width / NColumns;
        foreach (IMkUnitStats unit in units)
        {
            IMkUnitStats chosen = unit;
            GameObject item = GveGameController.GetUIInstance("Panel/ButtonChooserUnit");
            item.name = "ButtonChooser" + unit.Name;
            item.transform.SetParent(transform, false);
            RectTransform rt = (RectTransform)item.transform;
            // buttons.Count is the new item's index before it is stored, so column = index % 4 and
            // row = index / 4. In a panel 400 wide, index 5 is column 1, with a left inset of 105
            // and a width of 90.
            rt.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, buttons.Count % NColumns * width + 5, width - 10);
            // Rows are 120 apart. Row 1 starts 130 from the top and is 110 high.
            rt.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, buttons.Count / NColumns * 120 + 10, 110);
            GveUI_TextButton button = GveUI_TextButton.InitInstance(item, delegate { onSelect(chosen); }, null);
            // A unit that is not available still gets a button, labelled "(locked)".
            button.SetText(new MkUIString(unit.Name + (isAvailable(unit) ? "" : " (locked)")));
            buttons[unit] = button;
        }
    }

    public void SetUnitListSelection(IMkUnitStats unit)
    {
        foreach (KeyValuePair<IMkUnitStats, GveUI_TextButton> entry in buttons)
        {
            // Passing null clears every highlight, since no dictionary key can be null.
            entry.Value.IsForceHighlight = entry.Key == unit;
        }
    }
}
