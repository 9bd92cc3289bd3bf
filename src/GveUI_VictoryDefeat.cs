using System;
using Mk.Common;
using UnityEngine;
using UnityEngine.UI;

// GveUI_VictoryDefeat - the end of a match: victory or defeat, and a button to leave
public class GveUI_VictoryDefeat : MonoBehaviour
{
    public void Show(bool isVictory, Action onContinue)
    {
        GveUtil.FindComponent<Text>(gameObject, "TextVictoryDefeat").text = isVictory ? "Victory" : "Defeat";
        GveUI_TextButton.InitInstance(GveUtil.FindGameObject(gameObject, "TextButtonContinue"), onContinue, null);
        gameObject.SetActive(true);
    }
}
