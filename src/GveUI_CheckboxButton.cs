/*
 * Adds checkbox behaviour to a button. The ImageCheck child's active flag is the only stored
 * state. Each click toggles it, then reports the new state to the handler.
 */
using UnityEngine;

// GveUI_CheckboxButton - an image button that a click checks or unchecks; the child ImageCheck shows the state
public class GveUI_CheckboxButton : GveUI_ImageButton
{
    public delegate void OnButtonSetHandler(GveUI_CheckboxButton button, bool isChecked);

    private OnButtonSetHandler onButtonSet;
    private GameObject imageCheck;

    public static GveUI_CheckboxButton InitInstance(GameObject gameObject, bool IsChecked, OnButtonSetHandler OnButtonSet, object Flags)
    {
        GveUI_CheckboxButton button = gameObject.AddComponent<GveUI_CheckboxButton>();
        button.imageCheck = GveUtil.FindChild(gameObject, "ImageCheck");
        button.onButtonSet = OnButtonSet;
        // Runs before Init, so setting the start state does not call the handler.
        button.IsChecked = IsChecked;
        button.Init(new SimpleButtonHandler(button.OnClick));
        return button;
    }

    public bool IsChecked
    {
        get { return imageCheck.activeSelf; }
        set { imageCheck.SetActive(value); }
    }

    private void OnClick()
    {
        IsChecked = !IsChecked;
        // The handler gets the state after the toggle.
        onButtonSet(this, IsChecked);
    }
}
