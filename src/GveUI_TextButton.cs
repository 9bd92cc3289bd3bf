/*
 * Adds a text label to an image button. The button is made by one of two factories, and SetText
 * writes the label into the first child Text.
 */
using System;
using Mk.Common;
using UnityEngine;
using UnityEngine.UI;

// GveUI_TextButton - an image button with a text label
public class GveUI_TextButton : GveUI_ImageButton
{
    public static GveUI_TextButton InitInstance(GameObject gameObject, ButtonHandler handler, object value)
    {
        GveUI_TextButton button = gameObject.AddComponent<GveUI_TextButton>();
        button.Init(handler);
        return button;
    }

    public static GveUI_TextButton InitInstance(GameObject gameObject, Action OnClick, object Value)
    {
        // Wraps the plain click action in a SimpleButtonHandler and reuses the handler overload.
        return InitInstance(gameObject, new SimpleButtonHandler(OnClick), Value);
    }

    public void SetText(MkUIString text)
    {
        gameObject.GetComponentInChildren<Text>().text = text.V;
    }
}
