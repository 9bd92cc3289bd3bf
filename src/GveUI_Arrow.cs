/*
 * Each LateUpdate moves this object to the target's screen point, clamped inside the margin. It
 * shows the first child only while the target is off screen or behind the camera.
 */
using UnityEngine;

// GveUI_Arrow - an arrow at the screen's edge that points to a target off screen
public class GveUI_Arrow : MonoBehaviour
{
    private Transform target;
    private float margin;

    public bool IsOffScreen { get; private set; }

    public void SetPointToIfOffScreen(Transform target, float margin)
    {
        this.target = target;
        this.margin = margin;
        // Computes at once so IsOffScreen and the position are right before the next frame.
        LateUpdate();
    }

    private void LateUpdate()
    {
        Camera camera = Camera.main;
        if (target == null || camera == null)
        {
            return;
        }
        Vector3 screen = camera.WorldToScreenPoint(target.position);
        IsOffScreen = screen.z <= 0 || screen.x < 0 || screen.x > Screen.width || screen.y < 0 || screen.y > Screen.height;
        if (screen.z <= 0)
        {
            // A point behind the camera projects mirrored, so it is flipped: with width 1280, x
            // 300 becomes 980 and y is negated.
            screen = new Vector3(Screen.width - screen.x, -screen.y, 0);
        }
        Vector3 clamped = new Vector3(Mathf.Clamp(screen.x, margin, Screen.width - margin), Mathf.Clamp(screen.y, margin, Screen.height - margin), 0);
        transform.GetChild(0).gameObject.SetActive(IsOffScreen);
        transform.position = clamped;
    }
}
