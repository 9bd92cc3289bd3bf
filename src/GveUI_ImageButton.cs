/*
 * Turns Unity pointer events into ButtonHandler calls. A press held for LongPressMs is first
 * offered to OnLongPress. If the handler takes it, that press gets no more drag or up calls.
 * Otherwise the release reports whether it was a click. Disabling the button mid-press ends the
 * press with OnCancel. The Image tint shows three looks: disabled, highlighted (forced or pressed)
 * or plain white.
 */
using System;
using Mk.Common;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

// GveUI_ImageButton - a button that passes its pointer events to a ButtonHandler
public class GveUI_ImageButton : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IDragHandler
{
    private const long LongPressMs = 300;
    private static readonly Color HighlightColor = new Color(1f, 0.9f, 0.5f);
    private static readonly Color DisabledColor = new Color(0.5f, 0.5f, 0.5f);

    public interface ButtonHandler
    {
        void OnPointerDown(GveUI_ImageButton button, PointerEventData eventData);
        void OnPointerUp(GveUI_ImageButton button, PointerEventData eventData, bool isClick);
        void OnDrag(GveUI_ImageButton button, PointerEventData eventData);
        void OnInteractionEnabled(GveUI_ImageButton button, bool isInteractionEnabled);
        void OnCancel(GveUI_ImageButton button);
        /// <summary>
        /// Returns true when it took the press, which then ends without OnPointerUp.
        /// </summary>
        bool OnLongPress(GveUI_ImageButton button);
    }

    /// <summary>
    /// Calls its action on each click.
    /// </summary>
    public class SimpleButtonHandler : ButtonHandler
    {
        private readonly Action onClick;

        public SimpleButtonHandler(Action onClick)
        {
            this.onClick = onClick;
        }

        public void OnPointerDown(GveUI_ImageButton button, PointerEventData eventData)
        {
        }

        public void OnPointerUp(GveUI_ImageButton button, PointerEventData eventData, bool isClick)
        {
            if (isClick)
            {
                onClick();
            }
        }

        public void OnDrag(GveUI_ImageButton button, PointerEventData eventData)
        {
        }

        public void OnInteractionEnabled(GveUI_ImageButton button, bool isInteractionEnabled)
        {
        }

        public void OnCancel(GveUI_ImageButton button)
        {
        }

        public bool OnLongPress(GveUI_ImageButton button)
        {
            return false;
        }
    }

    /// <summary>
    /// Set by Init, and OnPointerDown ignores presses while it is null.
    /// </summary>
    private ButtonHandler handler;
    private bool isPressed;
    /// <summary>
    /// True once OnLongPress has taken the current press.
    /// </summary>
    private bool isPressTaken;
    private long tPressed;
    private bool isEnabled = true;
    private bool isForceHighlight;

    public bool IsLongPress { get; private set; }

    public bool IsEnabled
    {
        get { return isEnabled; }
        set
        {
            // An unchanged value returns early, so the handler is not told twice.
            if (isEnabled == value)
            {
                return;
            }
            isEnabled = value;
            // Clearing isPressed makes the later OnPointerUp return at once, so a cancelled press
            // never reports a click.
            if (!value && isPressed)
            {
                isPressed = false;
                handler.OnCancel(this);
            }
            handler.OnInteractionEnabled(this, value);
            UpdateColor();
        }
    }

    public bool IsForceHighlight
    {
        get { return isForceHighlight; }
        set
        {
            isForceHighlight = value;
            UpdateColor();
        }
    }

    public void Init(ButtonHandler handler)
    {
        this.handler = handler;
    }

    public Rect GetScreenRect(Vector3[] corners)
    {
        ((RectTransform)transform).GetWorldCorners(corners);
        // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so corners 0 and 2
        // span the rect.
        return new Rect(corners[0].x, corners[0].y, corners[2].x - corners[0].x, corners[2].y - corners[0].y);
    }

    private void UpdateColor()
    {
        Image image = GetComponent<Image>();
        if (image != null)
        {
            // Disabled wins over highlight, and highlight shows while forced or pressed.
            image.color = !isEnabled ? DisabledColor : isForceHighlight || isPressed ? HighlightColor : Color.white;
        }
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        if (!isEnabled || handler == null)
        {
            return;
        }
        isPressed = true;
        isPressTaken = false;
        IsLongPress = false;
        // Start time for the long-press check in Update.
        tPressed = MkUtil.TimeElapsedMs;
        UpdateColor();
        handler.OnPointerDown(this, eventData);
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        if (!isPressed)
        {
            return;
        }
        isPressed = false;
        UpdateColor();
        // A press taken by OnLongPress ends here without OnPointerUp.
        if (isPressTaken)
        {
            return;
        }
        // A click is a release over this button without a drag.
        GameObject over = eventData.pointerCurrentRaycast.gameObject;
        // Releasing after a drag, or off this button and its children, passes isClick false.
        bool isClick = !eventData.dragging && over != null && over.transform.IsChildOf(transform);
        handler.OnPointerUp(this, eventData, isClick);
    }

    public void OnDrag(PointerEventData eventData)
    {
        if (isPressed && !isPressTaken)
        {
            handler.OnDrag(this, eventData);
        }
    }

    protected virtual void Update()
    {
        // Checked each frame, and IsLongPress limits it to one OnLongPress per press: pressed at
        // 1000 ms, it fires in the first frame at or after 1300 ms.
        if (isPressed && !IsLongPress && !isPressTaken && MkUtil.TimeElapsedMs - tPressed >= LongPressMs)
        {
            IsLongPress = true;
            isPressTaken = handler.OnLongPress(this);
        }
    }
}
