// Stand-in for the Unity engine: UI graphics, a layout group, the UI raycaster and the EventSystem with pointer events.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        /// <summary>
        /// Rect and pivot are ignored here; Unity's sprite keeps both and exposes them as rect and
        /// pivot.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture };
    }

    public class Graphic : Behaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }
}

namespace UnityEngine.UI
{
    /// <summary>Texts let the pointer through to what is under them, as the views' labels are set up.</summary>
    public class Text : Graphic
    {
        public string text = "";
        public Text() { raycastTarget = false; }
    }

    public class Image : Graphic
    {
        public Sprite sprite;
        public Sprite overrideSprite;
    }

    /// <summary>
    /// This Button is empty, with no onClick event and no click handling, unlike Unity's Button.
    /// </summary>
    public class Button : Behaviour
    {
    }

    /// <summary>Lays its active children out left to right from its left edge, keeping their sizes and
    /// heights (no spacing, child control and force expand off), after Update as Unity's layout pass does.</summary>
    public class HorizontalLayoutGroup : MonoBehaviour
    {
        private void LateUpdate()
        {
            float x = 0;
            foreach (RectTransform r in transform.children.OfType<RectTransform>().Where(r => r.gameObject.activeSelf))
            {
                r.anchorMin.x = r.anchorMax.x = 0;
                r.anchoredPosition.x = x + r.sizeDelta.x * r.pivot.x;
                x += r.sizeDelta.x;
            }
        }
    }

    public sealed class GraphicRaycaster : Behaviour
    {
        /// <summary>The graphics of this canvas under the position, topmost first.</summary>
        public void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            var drawn = new List<Graphic>();
            if (gameObject.activeInHierarchy) Collect(transform, drawn);
            var corners = new Vector3[4];
            for (int i = drawn.Count - 1; i >= 0; i--)
            {
                drawn[i].rectTransform.GetWorldCorners(corners);
                if (new Rect(corners[0].x, corners[0].y, corners[2].x - corners[0].x, corners[2].y - corners[0].y).Contains(eventData.position))
                    resultAppendList.Add(new RaycastResult { gameObject = drawn[i].gameObject });
            }
        }

        private static void Collect(Transform t, List<Graphic> drawn)
        {
            if (!t.gameObject.activeSelf) return;
            drawn.AddRange(t.gameObject.components.OfType<Graphic>().Where(g => g.enabled && g.raycastTarget));
            foreach (Transform child in t.children) Collect(child, drawn);
        }
    }
}

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }

    public struct RaycastResult
    {
        public GameObject gameObject;
    }

    public class PointerEventData
    {
        public PointerEventData(EventSystem eventSystem) { }
        public int pointerId = -1;
        public Vector2 position;
        public Vector2 pressPosition;
        /// <summary>True once the pointer has moved past the drag threshold since the press.</summary>
        public bool dragging;
        public GameObject pointerPress;
        public RaycastResult pointerCurrentRaycast;
    }

    /// <summary>UI raycasts over the active canvases and pointer events for the pointers the host feeds.</summary>
    public class EventSystem
    {
        /// <summary>
        /// In Unity the threshold is the settable pixelDragThreshold property, 10 pixels by
        /// default; here it is a fixed constant.
        /// </summary>
        public const float PixelDragThreshold = 10f;
        /// <summary>
        /// One instance made when the type loads; in Unity, current is the scene's active
        /// EventSystem component and can be null.
        /// </summary>
        public static EventSystem current { get; } = new EventSystem();
        internal readonly Dictionary<int, PointerEventData> pointers = new Dictionary<int, PointerEventData>();
        /// <summary>
        /// Taken here from any pointer's pressed object; Unity returns the object set through
        /// SetSelectedGameObject.
        /// </summary>
        public GameObject currentSelectedGameObject => pointers.Values.Select(p => p.pointerPress).FirstOrDefault(g => g != null);

        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            foreach (UI.GraphicRaycaster r in GameObject.all.Where(g => g.activeInHierarchy && g.transform.parent == null)
                .SelectMany(g => g.components).OfType<UI.GraphicRaycaster>().OrderByDescending(r => r.GetComponent<Canvas>()?.sortingOrder ?? 0))
                r.Raycast(eventData, raycastResults);
        }

        public bool IsPointerOverGameObject(int pointerId)
        {
            var results = new List<RaycastResult>();
            if (!pointers.TryGetValue(pointerId, out PointerEventData data)) return false;
            RaycastAll(data, results);
            return results.Count > 0;
        }

        private static T Handler<T>(GameObject hit) where T : class
        {
            for (Transform t = hit?.transform; t != null; t = t.parent)
            {
                T h = t.gameObject.components.OfType<T>().FirstOrDefault();
                if (h != null) return h;
            }
            return null;
        }

        /// <summary>One frame of one pointer: press, move or release at a screen position.</summary>
        internal void Process(int pointerId, Vector2 position, bool pressed, bool released)
        {
            // Only down, up, click and drag reach handlers here; Unity's input module also sends
            // enter, exit, begin drag and end drag events.
            if (!pointers.TryGetValue(pointerId, out PointerEventData data))
            {
                if (!pressed) return;
                pointers[pointerId] = data = new PointerEventData(this) { pointerId = pointerId };
            }
            data.position = position;
            var results = new List<RaycastResult>();
            RaycastAll(data, results);
            data.pointerCurrentRaycast = results.FirstOrDefault();
            if (pressed)
            {
                data.pressPosition = position;
                data.dragging = false;
                IPointerDownHandler down = Handler<IPointerDownHandler>(data.pointerCurrentRaycast.gameObject);
                data.pointerPress = (down as Component)?.gameObject ?? (Handler<IPointerClickHandler>(data.pointerCurrentRaycast.gameObject) as Component)?.gameObject;
                down?.OnPointerDown(data);
                return;
            }
            if (data.pointerPress == null || data.pointerPress.destroyed)
            {
                if (released) pointers.Remove(pointerId);
                return;
            }
            if (!data.dragging && (position - data.pressPosition).magnitude >= PixelDragThreshold) data.dragging = true;
            if (data.dragging) Handler<IDragHandler>(data.pointerPress)?.OnDrag(data);
            if (released)
            {
                Handler<IPointerUpHandler>(data.pointerPress)?.OnPointerUp(data);
                IPointerClickHandler click = Handler<IPointerClickHandler>(data.pointerCurrentRaycast.gameObject);
                if (click != null && (click as Component)?.gameObject == data.pointerPress) click.OnPointerClick(data);
                pointers.Remove(pointerId);
            }
        }
    }
}
