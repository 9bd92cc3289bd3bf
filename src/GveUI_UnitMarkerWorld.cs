/*
 * Places a name-and-health label on the canvas above one unit. It is shown only while the point is
 * in front of the camera and the unit is alive and active.
 */
using UnityEngine;
using UnityEngine.UI;

// GveUI_UnitMarkerWorld - a label over a unit on the screen: its name and health
public class GveUI_UnitMarkerWorld : MonoBehaviour
{
    private GveCharacter character;
    private Canvas canvas;

    public static GveUI_UnitMarkerWorld Create(GveCharacter character, Canvas canvas, Transform parent)
    {
        GameObject marker = GveGameController.GetUIInstance("Panel/MarkerUnit");
        marker.name = "Marker" + character.name;
        marker.transform.SetParent(parent, false);
        GveUI_UnitMarkerWorld result = marker.AddComponent<GveUI_UnitMarkerWorld>();
        result.character = character;
        result.canvas = canvas;
        return result;
    }

    public void UpdateRefreshUI(long tRender)
    {
        Camera camera = Camera.main;
        // The label is anchored 3 world units above the unit's position. Without a camera the zero
        // vector has z = 0, so the label is hidden.
        Vector3 screen = camera == null ? Vector3.zero : camera.WorldToScreenPoint(character.transform.position + Vector3.up * 3f);
        // A z of 0 or less means the point is not in front of the camera.
        bool isShown = screen.z > 0 && character.IsAlive && character.gameObject.activeSelf;
        gameObject.SetActive(isShown);
        if (isShown)
        {
            ((RectTransform)transform).anchoredPosition = new Vector2(screen.x, screen.y) / canvas.scaleFactor;
            GetComponentInChildren<Text>().text = character.name + " " + character.StatSnapshot.Health;
        }
    }
}
