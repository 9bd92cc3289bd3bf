// Stand-in for the Unity engine: objects, the hierarchy, behaviours, views, input, time, physics and cameras.
// Unity's names and semantics for the members that the game calls; StandIn.cs holds the host's side.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Imitates the Unity engine in memory for a host program. Every GameObject built outside a
    /// prefab joins one shared list, which object lookups, Camera.main and Physics.Raycast scan.
    /// Prefabs and UI trees come from indented text views that Resources.Load and Instantiate
    /// build. Destroy only queues an object for the host to remove, and input, time and screen size
    /// come from fixed values or from the host's side.
    /// </summary>
    public class Object
    {
        internal bool destroyed;
        public virtual string name { get; set; }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.destroyed, bNull = ReferenceEquals(b, null) || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name;

        /// <summary>Destruction happens at the end of the frame, as in Unity.</summary>
        public static void Destroy(Object obj)
        {
            if (!ReferenceEquals(obj, null)) StandIn.destroyQueue.Add(obj);
        }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            GameObject source = original as GameObject ?? ((Component)(Object)original).gameObject;
            GameObject copy = source.view != null ? View.Build(source.view, false) : GameObject.Clone(source);
            if (parent != null) copy.transform.SetParent(parent, false);
            return original is GameObject ? (T)(Object)copy : (T)(Object)copy.GetComponent(original.GetType());
        }

        public static T FindObjectOfType<T>() where T : Object =>
            GameObject.all.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<T>().FirstOrDefault();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal string view;
        private bool active = true;
        public int layer;
        public Transform transform { get; private set; }

        public GameObject(string name) : this(name, false, false) { }

        internal GameObject(string name, bool ui, bool prefab)
        {
            this.name = name;
            transform = ui ? new RectTransform() : new Transform();
            transform.gameObject = this;
            components.Add(transform);
            if (!prefab) all.Add(this);
        }

        internal static GameObject Clone(GameObject source)
        {
            GameObject copy = new GameObject(source.name, source.transform is RectTransform, false) { layer = source.layer, active = source.active };
            copy.transform.CopyFrom(source.transform);
            foreach (Component c in source.components.Skip(1))
            {
                Component k = c.CloneFor(copy);
                copy.components.Add(k);
            }
            foreach (Transform child in source.transform.children.ToList())
                Clone(child.gameObject).transform.SetParent(copy.transform, false);
            return copy;
        }

        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes in this stub, unlike Unity, which also calls OnEnable or OnDisable
        /// on the components when activation changes.
        /// </summary>
        public void SetActive(bool value) { active = value; }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(c => type.IsInstanceOfType(c) && !c.destroyed);
        /// <summary>
        /// Inactive children are searched too in this stub, unlike Unity, whose
        /// GetComponentInChildren() returns a component only from an active GameObject.
        /// </summary>
        public T GetComponentInChildren<T>() where T : Component =>
            GetComponent<T>() ?? transform.children.Select(c => c.gameObject.GetComponentInChildren<T>()).FirstOrDefault(c => c != null);
        public T[] GetComponentsInChildren<T>() where T : Component =>
            components.OfType<T>().Concat(transform.children.Where(c => c.gameObject.activeSelf).SelectMany(c => c.gameObject.GetComponentsInChildren<T>())).ToArray();

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (type == typeof(RectTransform))
            {
                if (!(transform is RectTransform)) ReplaceTransform(new RectTransform());
                return transform;
            }
            // No Awake or OnEnable is called on adding in this stub, unlike Unity, which calls
            // them at once for a MonoBehaviour added to an active object.
            Component c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            if (c is Graphic || c is Canvas) AddComponent(typeof(RectTransform));
            return c;
        }

        private void ReplaceTransform(Transform t)
        {
            t.gameObject = this;
            t.CopyFrom(transform);
            components[0] = t;
            transform = t;
            foreach (Transform child in t.children) child.parent = t;
            if (t.parent != null) t.parent.children[t.parent.children.IndexOf(t.parent.children.First(c => c.gameObject == this))] = t;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() where T : Component => gameObject.GetComponentInChildren<T>();
        internal virtual Component CloneFor(GameObject owner)
        {
            Component k = (Component)MemberwiseClone();
            k.gameObject = owner;
            return k;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>
        /// Only this component's own method is invoked, and a missing one is passed over silently,
        /// unlike Unity, which sends the message to every MonoBehaviour on the GameObject and logs
        /// an error when none has the method.
        /// </summary>
        public void SendMessage(string method)
        {
            if (!messages.TryGetValue((GetType(), method), out MethodInfo m))
            {
                for (Type t = GetType(); m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(GetType(), method)] = m;
            }
            try
            {
                m?.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }

        internal override Component CloneFor(GameObject owner)
        {
            MonoBehaviour k = (MonoBehaviour)base.CloneFor(owner);
            k.started = false;
            return k;
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Vector3 localPos;
        public Vector3 localScale = Vector3.one;
        public Vector3 forward = Vector3.forward;
        public Transform parent { get; internal set; }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public virtual Vector3 position
        {
            // The parent's scale and rotation are ignored: world position is the parent's position
            // plus the local offset, where Unity applies the parent's full transform.
            get => parent == null ? localPos : parent.position + localPos;
            set => localPos = parent == null ? value : value - parent.position;
        }

        public void LookAt(Vector3 target) { forward = (target - position).normalized; }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 world = position;
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
            // A RectTransform keeps its anchored values even when worldPositionStays is true,
            // unlike Unity, which keeps its world position.
            if (worldPositionStays && !(this is RectTransform)) position = world;
        }

        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t != null; t = t.parent) if (t == other) return true;
            return false;
        }

        internal virtual void CopyFrom(Transform other)
        {
            localPos = other.localPos;
            localScale = other.localScale;
            forward = other.forward;
        }
    }

    public class RectTransform : Transform
    {
        public enum Edge { Left, Right, Top, Bottom }

        public Vector2 anchorMin, anchorMax, anchoredPosition;
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        private Vector2 delta;

        /// <summary>A root canvas's is the canvas size, as Unity's canvas sets it.</summary>
        public Vector2 sizeDelta { get => RootCanvas != null ? new Vector2(rect.width, rect.height) : delta; set => delta = value; }

        private Canvas RootCanvas => parent is RectTransform ? null : gameObject.GetComponent<Canvas>();

        private Vector2 ParentSize => parent is RectTransform p ? new Vector2(p.rect.width, p.rect.height) : Vector2.zero;

        /// <summary>The rect in local units, relative to the pivot.</summary>
        public Rect rect
        {
            get
            {
                Canvas c = RootCanvas;
                Vector2 size = c != null ? new Vector2(Screen.width, Screen.height) / c.scaleFactor
                    : new Vector2((anchorMax.x - anchorMin.x) * ParentSize.x + sizeDelta.x, (anchorMax.y - anchorMin.y) * ParentSize.y + sizeDelta.y);
                return new Rect(-size.x * pivot.x, -size.y * pivot.y, size.x, size.y);
            }
        }

        /// <summary>Screen pixels per local unit.</summary>
        internal Vector2 LossyScale
        {
            get
            {
                Canvas c = RootCanvas;
                Vector2 p = parent is RectTransform pr ? pr.LossyScale : new Vector2(1, 1);
                float f = c != null ? c.scaleFactor : 1f;
                return new Vector2(p.x * localScale.x * f, p.y * localScale.y * f);
            }
        }

        public override Vector3 position
        {
            get
            {
                if (!(parent is RectTransform p)) return RootCanvas != null ? (Vector3)(-rect.position() * LossyScale.x) : base.position;
                Rect pr = p.rect;
                Vector2 ps = ParentSize;
                Vector2 local = new Vector2(pr.x + ps.x * (anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x) + anchoredPosition.x,
                    pr.y + ps.y * (anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y) + anchoredPosition.y);
                Vector2 s = p.LossyScale;
                Vector3 pp = p.position;
                return new Vector3(pp.x + local.x * s.x, pp.y + local.y * s.y, 0);
            }
            set
            {
                Vector3 delta = value - position;
                Vector2 s = parent is RectTransform p ? p.LossyScale : new Vector2(1, 1);
                anchoredPosition = anchoredPosition + new Vector2(delta.x / s.x, delta.y / s.y);
            }
        }

        /// <summary>Corners in screen pixels: bottom-left, top-left, top-right, bottom-right.</summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            Rect r = rect;
            Vector2 s = LossyScale;
            Vector3 p = position;
            corners[0] = new Vector3(p.x + r.xMin * s.x, p.y + r.yMin * s.y, 0);
            corners[1] = new Vector3(p.x + r.xMin * s.x, p.y + r.yMax * s.y, 0);
            corners[2] = new Vector3(p.x + r.xMax * s.x, p.y + r.yMax * s.y, 0);
            corners[3] = new Vector3(p.x + r.xMax * s.x, p.y + r.yMin * s.y, 0);
        }

        public void SetInsetAndSizeFromParentEdge(Edge edge, float inset, float size)
        {
            bool horizontal = edge == Edge.Left || edge == Edge.Right;
            bool fromEnd = edge == Edge.Right || edge == Edge.Top;
            float anchor = fromEnd ? 1 : 0;
            float pv = horizontal ? pivot.x : pivot.y;
            float pos = fromEnd ? -inset - size * (1 - pv) : inset + size * pv;
            if (horizontal)
            {
                anchorMin.x = anchorMax.x = anchor; delta.x = size; anchoredPosition.x = pos;
            }
            else
            {
                anchorMin.y = anchorMax.y = anchor; delta.y = size; anchoredPosition.y = pos;
            }
        }

        internal override void CopyFrom(Transform other)
        {
            base.CopyFrom(other);
            if (other is RectTransform r)
            {
                anchorMin = r.anchorMin; anchorMax = r.anchorMax; anchoredPosition = r.anchoredPosition; delta = r.delta; pivot = r.pivot;
            }
        }
    }

    internal static class RectExtensions
    {
        internal static Vector2 position(this Rect r) => new Vector2(r.x, r.y);
    }

    /// <summary>A screen-space overlay canvas: scaleFactor makes the screen 800 units high.</summary>
    public sealed class Canvas : Behaviour
    {
        public int sortingOrder;
        /// <summary>
        /// Fixed at screen height over 800 and read-only in this stub, unlike Unity, where it is
        /// settable and stays 1 unless a scaler changes it.
        /// </summary>
        public float scaleFactor => Screen.height / 800f;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine(message);
        public static void LogError(object message) => Console.WriteLine(message);
    }

    public enum RuntimePlatform { LinuxPlayer, IPhonePlayer, OSXPlayer, Android }

    public static class Application
    {
        public static bool isEditor => false;
        public static int targetFrameRate = -1;
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        /// <summary>The stand-in's data folder; the host may set it.</summary>
        public static string persistentDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GveGame");
    }

    /// <summary>Time advances a fixed 1/30 s each frame, so runs are exact to the frame.</summary>
    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float time => frameCount / 30f;
        public static double timeAsDouble => frameCount / 30.0;
        /// <summary>
        /// Follows the frame clock in this stub, unlike Unity, where it is real time since startup.
        /// </summary>
        public static double realtimeSinceStartupAsDouble => timeAsDouble;
    }

    public static class Screen
    {
        public static int width => 1280;
        public static int height => 720;
        public static float dpi => 0;
    }

    public static class Resources
    {
        /// <summary>Loads a view (Resources/&lt;path&gt;.txt beside the program) as a prefab; null when there is none.</summary>
        public static T Load<T>(string path) where T : Object
        {
            string file = Path.Combine(AppContext.BaseDirectory, "Resources", path + ".txt");
            return File.Exists(file) ? (T)(Object)View.Build(File.ReadAllText(file), true) : null;
        }
    }

    /// <summary>
    /// Builds a GameObject tree from a view: one line per object, indented one space per level,
    /// "Name x y w h Component..." or "Name * Component...", with an optional "| text".
    /// </summary>
    internal static class View
    {
        internal static GameObject Build(string text, bool prefab)
        {
            var stack = new List<GameObject>();
            GameObject root = null;
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.TrimEnd('\r');
                if (line.Trim().Length == 0) continue;
                int depth = line.Length - line.TrimStart(' ').Length;
                string label = null;
                int bar = line.IndexOf('|');
                if (bar >= 0) { label = line.Substring(bar + 1).Trim(); line = line.Substring(0, bar); }
                string[] t = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                GameObject go = new GameObject(t[0], true, prefab);
                RectTransform rt = (RectTransform)go.transform;
                int i = 1;
                if (t.Length > 1 && t[1] == "*")
                {
                    rt.anchorMax = new Vector2(1, 1); i = 2;
                }
                else if (t.Length > 4 && float.TryParse(t[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _))
                {
                    float[] r = t.Skip(1).Take(4).Select(s => float.Parse(s, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
                    rt.sizeDelta = new Vector2(r[2], r[3]);
                    rt.anchoredPosition = new Vector2(r[0] + r[2] / 2, r[1] + r[3] / 2);
                    i = 5;
                }
                for (; i < t.Length; i++)
                {
                    Component c = go.AddComponent(FindType(t[i]));
                    if (c is UI.Text tx && label != null) tx.text = label;
                }
                if (depth == 0) { root = go; go.view = prefab ? text : null; }
                else go.transform.SetParent(stack[depth - 1].transform, false);
                if (stack.Count > depth) stack.RemoveRange(depth, stack.Count - depth);
                stack.Add(go);
            }
            return root;
        }

        private static readonly Dictionary<string, Type> types = new Dictionary<string, Type>();

        internal static Type FindType(string name)
        {
            if (!types.TryGetValue(name, out Type type))
            {
                type = AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(x => x != null).ToArray(); } })
                    .FirstOrDefault(x => x.Name == name && typeof(Component).IsAssignableFrom(x));
                types[name] = type ?? throw new ArgumentException("View: unknown component " + name);
            }
            return type;
        }
    }

    public enum KeyCode { Escape }
    public enum TouchPhase { Began, Moved, Stationary, Ended, Canceled }

    public struct Touch
    {
        public int fingerId;
        public Vector2 position;
        public TouchPhase phase;
    }

    public static class Input
    {
        public static Vector3 mousePosition => StandIn.mouse;
        public static Vector2 mouseScrollDelta => new Vector2(0, StandIn.scroll);
        public static bool GetMouseButton(int button) => button == 0 && StandIn.mouseHeld;
        public static bool GetMouseButtonDown(int button) => button == 0 && StandIn.mouseHeld && !StandIn.mouseHeldBefore;
        public static bool GetMouseButtonUp(int button) => button == 0 && !StandIn.mouseHeld && StandIn.mouseHeldBefore;
        /// <summary>
        /// The key argument is ignored, so any key asked for reports the host's escape flag, unlike
        /// Unity, which checks that key.
        /// </summary>
        public static bool GetKeyDown(KeyCode key) => StandIn.escape;
        public static int touchCount => StandIn.touches.Count;
        public static Touch GetTouch(int index) => StandIn.touches[index];
    }

    public sealed class BoxCollider : Behaviour
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
        public BoxCollider collider;
        public Transform transform => collider.transform;
    }

    public static class Physics
    {
        /// <summary>The closest hit on the active box colliders (axis aligned) of the layers in layerMask.</summary>
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default;
            bool found = false;
            foreach (BoxCollider box in GameObject.all.Where(g => g.activeInHierarchy && (layerMask & (1 << g.layer)) != 0).SelectMany(g => g.components).OfType<BoxCollider>())
            {
                if (!box.enabled) continue;
                Vector3 s = box.transform.localScale;
                Vector3 c = box.transform.position + box.center;
                Vector3 half = new Vector3(box.size.x * s.x, box.size.y * s.y, box.size.z * s.z) / 2;
                // With tMin starting at 0, a ray that starts inside a box hits it at distance 0,
                // unlike Unity, which does not detect colliders the ray starts inside.
                float tMin = 0, tMax = maxDistance;
                bool miss = false;
                for (int a = 0; a < 3 && !miss; a++)
                {
                    float o = a == 0 ? ray.origin.x : a == 1 ? ray.origin.y : ray.origin.z;
                    float d = a == 0 ? ray.direction.x : a == 1 ? ray.direction.y : ray.direction.z;
                    float lo = (a == 0 ? c.x - half.x : a == 1 ? c.y - half.y : c.z - half.z);
                    float hi = (a == 0 ? c.x + half.x : a == 1 ? c.y + half.y : c.z + half.z);
                    if (Math.Abs(d) < 1e-9f) { miss = o < lo || o > hi; continue; }
                    float t1 = (lo - o) / d, t2 = (hi - o) / d;
                    tMin = Math.Max(tMin, Math.Min(t1, t2));
                    tMax = Math.Min(tMax, Math.Max(t1, t2));
                    miss = tMin > tMax;
                }
                if (!miss && (!found || tMin < hitInfo.distance))
                {
                    found = true;
                    hitInfo = new RaycastHit { point = ray.GetPoint(tMin), distance = tMin, collider = box };
                }
            }
            return found;
        }
    }

    /// <summary>A perspective camera looking along transform.forward with the world's up.</summary>
    public sealed class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        public int cullingMask = -1;
        public float aspect => (float)Screen.width / Screen.height;
        /// <summary>
        /// Takes the first enabled camera on an active object and ignores tags, unlike Unity, which
        /// looks for the enabled camera tagged MainCamera.
        /// </summary>
        public static Camera main => GameObject.all.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<Camera>().FirstOrDefault(c => c.enabled);
        /// <summary>
        /// Same as main in this stub, unlike Unity, where current is the camera now rendering and
        /// is null outside rendering.
        /// </summary>
        public static Camera current => main;

        private void Basis(out Vector3 f, out Vector3 r, out Vector3 u, out float tanHalf)
        {
            f = transform.forward.normalized;
            r = Vector3.Cross(Vector3.up, f).normalized;
            if (r.sqrMagnitude < 0.5f) r = new Vector3(1, 0, 0);
            u = Vector3.Cross(f, r);
            tanHalf = (float)Math.Tan(fieldOfView * Mathf.Deg2Rad / 2);
        }

        public Ray ScreenPointToRay(Vector3 p)
        {
            Basis(out Vector3 f, out Vector3 r, out Vector3 u, out float th);
            float x = (p.x / Screen.width * 2 - 1) * th * aspect, y = (p.y / Screen.height * 2 - 1) * th;
            return new Ray(transform.position, f + r * x + u * y);
        }

        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            Basis(out Vector3 f, out Vector3 r, out Vector3 u, out float th);
            Vector3 d = p - transform.position;
            float z = Vector3.Dot(d, f);
            float x = Vector3.Dot(d, r) / (z * th * aspect), y = Vector3.Dot(d, u) / (z * th);
            return new Vector3((x + 1) / 2 * Screen.width, (y + 1) / 2 * Screen.height, z);
        }
    }
}
