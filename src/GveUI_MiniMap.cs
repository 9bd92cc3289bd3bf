/*
 * Keeps one small Image dot per unit under the minimap and maps positions on a 160-unit square
 * map. Init builds the dots once. UpdateRefreshUI then shows or hides the whole map and places
 * each dot. ScreenToGrid turns a screen point back into map coordinates.
 */
using System.Collections.Generic;
using Mk.Common;
using UnityEngine;
using UnityEngine.UI;

// GveUI_MiniMap - the map with a dot for each unit that this team can see
public class GveUI_MiniMap : MonoBehaviour
{
    public enum BasePosition
    {
        Left,
        Right
    }

    /// <summary>
    /// World and grid side length spanned by the panel's full width and height.
    /// </summary>
    private const float MapWorldSize = 160f;

    private readonly Dictionary<GveCharacter, GameObject> dots = new Dictionary<GveCharacter, GameObject>();

    public void Init(IEnumerable<GveCharacter> units, ICollection<GveCharacter> thisTeam)
    {
        foreach (GveCharacter unit in units)
        {
            // The name only records whether the unit is in this team's collection; it does not
            // change how the dot looks.
            GameObject dot = new GameObject((thisTeam.Contains(unit) ? "DotTeam" : "DotEnemy") + unit.name);
            dot.AddComponent<Image>().raycastTarget = false;
            dot.transform.SetParent(transform, false);
            ((RectTransform)dot.transform).sizeDelta = new Vector2(8, 8);
            dots[unit] = dot;
        }
    }

    /// <summary>
    /// The grid point under a screen position.
    /// </summary>
    public MkVector2 ScreenToGrid(Vector2 screen)
    {
        Vector3[] corners = new Vector3[4];
        ((RectTransform)transform).GetWorldCorners(corners);
        // corners[0] is the bottom-left and corners[2] the top-right world corner, so a point
        // halfway across the panel gives 0.5 * 160 = 80.
        return new MkVector2((screen.x - corners[0].x) / (corners[2].x - corners[0].x) * MapWorldSize,
            (screen.y - corners[0].y) / (corners[2].y - corners[0].y) * MapWorldSize);
    }

    public void UpdateRefreshUI(long tRender, bool isShown)
    {
        gameObject.SetActive(isShown);
        Rect rect = ((RectTransform)transform).rect;
        foreach (KeyValuePair<GveCharacter, GameObject> entry in dots)
        {
            Vector3 p = entry.Key.transform.position;
            // A dead or inactive unit's dot is hidden, but it is still moved below.
            entry.Value.SetActive(entry.Key.IsAlive && entry.Key.gameObject.activeSelf);
            ((RectTransform)entry.Value.transform).anchoredPosition = new Vector2((p.x / MapWorldSize + 0.5f) * rect.width, (p.z / MapWorldSize + 0.5f) * rect.height);
        }
    }
}
