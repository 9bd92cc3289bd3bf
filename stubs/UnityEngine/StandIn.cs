// Stand-in for the Unity engine: the host's side, which is not Unity API. It runs frames (input events,
// Start, Update, LateUpdate, deferred Destroy), takes the mouse, touches, wheel and keys, finds objects by
// name and prints the screen as text.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    public static class StandIn
    {
        internal static Vector3 mouse;
        internal static bool mouseHeld, mouseHeldBefore, escape;
        internal static float scroll;
        internal static readonly List<Touch> touches = new List<Touch>();
        internal static readonly List<Object> destroyQueue = new List<Object>();
        private static readonly List<(int frame, Action action)> later = new List<(int, Action)>();

        /// <summary>Runs the action at the end of a later frame (the billing stand-in's answers).</summary>
        internal static void Later(Action action) { later.Add((Time.frameCount, action)); }

        public static void SetMouse(float x, float y) { mouse = new Vector3(x, y, 0); }
        public static void SetMouseButton(bool held) { mouseHeld = held; }
        public static void Scroll(float delta) { scroll = delta; }
        public static void PressEscape() { escape = true; }

        /// <summary>Puts fingers 0.. at the positions; fingers not given are lifted. The mouse follows finger 0.</summary>
        public static void SetTouches(params Vector2[] positions)
        {
            for (int i = 0; i < Math.Max(positions.Length, touches.Count); i++)
            {
                if (i >= positions.Length) { Touch t = touches[i]; t.phase = TouchPhase.Ended; touches[i] = t; }
                else if (i < touches.Count) touches[i] = new Touch { fingerId = i, position = positions[i], phase = (touches[i].position - positions[i]).sqrMagnitude > 0 ? TouchPhase.Moved : TouchPhase.Stationary };
                else touches.Add(new Touch { fingerId = i, position = positions[i], phase = TouchPhase.Began });
            }
            mouseHeld = positions.Length > 0;
            if (positions.Length > 0) mouse = positions[0];
        }

        /// <summary>Runs one frame.</summary>
        public static void RunFrame()
        {
            Time.frameCount++;
            if (touches.Count > 0)
            {
                foreach (Touch t in touches.ToList())
                    EventSystem.current.Process(t.fingerId, t.position, t.phase == TouchPhase.Began, t.phase == TouchPhase.Ended || t.phase == TouchPhase.Canceled);
            }
            else if (mouseHeld || mouseHeldBefore)
            {
                EventSystem.current.Process(-1, mouse, mouseHeld && !mouseHeldBefore, !mouseHeld);
            }
            List<MonoBehaviour> behaviours = GameObject.all.SelectMany(g => g.components).OfType<MonoBehaviour>().ToList();
            foreach (MonoBehaviour b in behaviours)
            {
                if (!b.isActiveAndEnabled || b.destroyed) continue;
                if (!b.started) { b.started = true; b.SendMessage("Start"); }
                if (b.isActiveAndEnabled && !b.destroyed) b.SendMessage("Update");
            }
            foreach (MonoBehaviour b in behaviours)
            {
                if (b.started && b.isActiveAndEnabled && !b.destroyed) b.SendMessage("LateUpdate");
            }
            var due = later.Where(l => l.frame < Time.frameCount).ToList();
            later.RemoveAll(l => l.frame < Time.frameCount);
            due.ForEach(l => l.action());
            foreach (Object o in destroyQueue.ToList()) DestroyNow(o);
            destroyQueue.Clear();
            mouseHeldBefore = mouseHeld;
            scroll = 0;
            escape = false;
            touches.RemoveAll(t => t.phase == TouchPhase.Ended || t.phase == TouchPhase.Canceled);
            for (int i = 0; i < touches.Count; i++) { Touch t = touches[i]; t.phase = TouchPhase.Stationary; touches[i] = t; }
        }

        private static void DestroyNow(Object o)
        {
            if (o is GameObject g)
            {
                foreach (Transform child in g.transform.children.ToList()) DestroyNow(child.gameObject);
                g.transform.SetParent(null, false);
                GameObject.all.Remove(g);
                foreach (MonoBehaviour b in g.components.OfType<MonoBehaviour>().ToList()) b.SendMessage("OnDestroy");
                foreach (Component c in g.components) c.destroyed = true;
                g.destroyed = true;
            }
            else if (o is Component c)
            {
                c.gameObject.components.Remove(c);
                c.destroyed = true;
            }
            else
            {
                o.destroyed = true;
            }
        }

        /// <summary>Clears the scene, input and time, as a new start of the program.</summary>
        public static void Reset()
        {
            foreach (GameObject g in GameObject.all) g.destroyed = true;
            GameObject.all.Clear();
            destroyQueue.Clear();
            later.Clear();
            touches.Clear();
            EventSystem.current.pointers.Clear();
            mouseHeld = mouseHeldBefore = escape = false;
            scroll = 0;
            Time.frameCount = 0;
            PhotonNetwork.Disconnect();
        }

        private static IEnumerable<GameObject> DrawOrder()
        {
            IEnumerable<GameObject> Walk(GameObject g) =>
                g.activeSelf ? new[] { g }.Concat(g.transform.children.SelectMany(c => Walk(c.gameObject))) : Enumerable.Empty<GameObject>();
            return GameObject.all.Where(g => g.transform.parent == null && g.GetComponent<Canvas>() != null)
                .OrderBy(g => g.GetComponent<Canvas>().sortingOrder).SelectMany(Walk);
        }

        /// <summary>The topmost active UI object of that name, or null.</summary>
        public static GameObject Find(string name) => DrawOrder().LastOrDefault(g => g.name == name);

        /// <summary>Presses for a frame and releases for a frame at the centre of the topmost active UI object of that name; false when there is none.</summary>
        public static bool Click(string name)
        {
            GameObject target = Find(name);
            if (target == null) return false;
            Vector2 c = Center(target);
            SetMouse(c.x, c.y);
            SetMouseButton(true);
            RunFrame();
            SetMouseButton(false);
            RunFrame();
            return true;
        }

        /// <summary>The centre of a UI object in screen pixels.</summary>
        public static Vector2 Center(GameObject g)
        {
            var c = new Vector3[4];
            ((RectTransform)g.transform).GetWorldCorners(c);
            return new Vector2((c[0].x + c[2].x) / 2, (c[0].y + c[2].y) / 2);
        }

        /// <summary>The screen as text: the active UI objects with their rects in pixels, texts and sprites, then the main camera.</summary>
        public static string Dump()
        {
            var sb = new StringBuilder();
            var c = new Vector3[4];
            foreach (GameObject g in DrawOrder())
            {
                int depth = 0;
                for (Transform t = g.transform.parent; t != null; t = t.parent) depth++;
                ((RectTransform)g.transform).GetWorldCorners(c);
                sb.Append(new string(' ', depth)).Append(g.name)
                  .Append($" {c[0].x:0} {c[0].y:0} {c[2].x - c[0].x:0} {c[2].y - c[0].y:0}");
                foreach (Component k in g.components)
                {
                    if (k is Text tx && tx.enabled) sb.Append(" \"").Append(tx.text.Replace("\n", "\\n")).Append('"');
                    if (k is Image im && im.enabled && (im.overrideSprite ?? im.sprite) != null) sb.Append(" [").Append((im.overrideSprite ?? im.sprite).name).Append(']');
                }
                sb.AppendLine();
            }
            Camera cam = Camera.main;
            if (cam != null) sb.AppendLine($"Camera {cam.transform.position} dir {cam.transform.forward}");
            return sb.ToString();
        }
    }
}
