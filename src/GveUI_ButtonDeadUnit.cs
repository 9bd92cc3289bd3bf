/*
 * Makes a hidden, named button for a unit in its row slot under parent. The caller activates it.
 */
using UnityEngine;
using UnityEngine.UI;

// GveUI_ButtonDeadUnit - an enemy unit, shown once it has died
public class GveUI_ButtonDeadUnit : MonoBehaviour
{
    public GveCharacter Character { get; private set; }

    public static GveUI_ButtonDeadUnit Create(GveCharacter character, Transform parent, int index)
    {
        GameObject button = GveGameController.GetUIInstance("Panel/ButtonDeadUnit");
        button.name = "ButtonDead" + character.name;
        button.transform.SetParent(parent, false);
        ((RectTransform)button.transform).SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, index * 130, 120);
        button.GetComponentInChildren<Text>().text = character.name;
        button.SetActive(false);
        GveUI_ButtonDeadUnit result = button.AddComponent<GveUI_ButtonDeadUnit>();
        result.Character = character;
        return result;
    }
}
