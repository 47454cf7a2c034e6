/*
 * Stand-in for the Unity engine (namespace UnityEngine): objects that compare equal to null once
 * destroyed, a GameObject and Transform hierarchy with components, RectTransform geometry, the
 * frame loop the host drives (Engine.RunFrame), keyboard input set by the host, a point-collider
 * physics query and fonts with a plain coverage rule. No renderer; nothing is drawn.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int s_nextId;
        /// <summary>Every live object, so that Resources can find them by type.</summary>
        internal static readonly List<Object> s_live = new List<Object>();
        private readonly int m_id = ++s_nextId;
        internal bool m_destroyed;

        public Object() => s_live.Add(this);

        public virtual string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => m_id;

        public static implicit operator bool(Object o) => !(o is null) && !o.m_destroyed;
        public static bool operator ==(Object a, Object b) => !a || !b ? !a && !b : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        /// <summary>
        /// Equals here is reference equality, so a destroyed object is not Equals(null), unlike
        /// Unity, where Equals treats it as null just as == does.
        /// </summary>
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => m_id;

        /// <summary>Takes effect at the end of the current frame, as in the engine.</summary>
        public static void Destroy(Object o)
        {
            if (o) Engine.s_pendingDestroy.Add(o);
        }

        internal virtual void DestroyNow()
        {
            m_destroyed = true;
            s_live.Remove(this);
        }
    }

    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;

        internal override void DestroyNow()
        {
            if (this is MonoBehaviour behaviour && behaviour.m_awoken) Engine.Send(this, "OnDestroy");
            gameObject.m_components.Remove(this);
            base.DestroyNow();
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Toggling enabled only gates Update in RunFrame; no OnEnable or OnDisable is sent, unlike
        /// Unity.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_awoken;
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        private bool m_active = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            var transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            transform.gameObject = this;
            m_components.Add(transform);
            this.transform = transform;
            foreach (var type in components)
                if (type != typeof(RectTransform)) AddComponent(type);
        }

        public Transform transform { get; }
        public int layer { get; set; }
        public bool activeSelf => m_active;
        public bool activeInHierarchy => m_active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>Activation wakes the components whose Awake was held back while inactive.</summary>
        public void SetActive(bool value)
        {
            // Only Awake is sent here on activation; Unity also sends OnEnable, and OnDisable when
            // deactivating.
            m_active = value;
            if (activeInHierarchy) WakeAll();
        }

        private void WakeAll()
        {
            foreach (var component in m_components.ToList()) Engine.Wake(component);
            foreach (var child in transform.m_children.ToList())
                if (child.gameObject.m_active) child.gameObject.WakeAll();
        }

        public T GetComponent<T>() => m_components.Where(c => c).OfType<T>().FirstOrDefault();

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            m_components.Add(component);
            if (activeInHierarchy) Engine.Wake(component);
            return component;
        }

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var result = new List<T>();
            Collect(this, includeInactive, result);
            return result.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> result)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            result.AddRange(go.m_components.Where(c => c).OfType<T>());
            foreach (var child in go.transform.m_children) Collect(child.gameObject, includeInactive, result);
        }

        internal override void DestroyNow()
        {
            foreach (var child in transform.m_children.ToList()) child.gameObject.DestroyNow();
            foreach (var component in m_components.ToList()) component.DestroyNow();
            transform.SetParent(null, true);
            base.DestroyNow();
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> m_children = new List<Transform>();
        private Transform m_parent;
        private Vector3 m_localPosition;

        public Vector3 position
        {
            // World position adds the parents' local positions only, ignoring their scale and
            // rotation, which Unity applies.
            get => m_parent == null ? m_localPosition : m_parent.position + m_localPosition;
            set => m_localPosition = m_parent == null ? value : value - m_parent.position;
        }
        public Vector3 localScale { get; set; } = new Vector3(1f, 1f, 1f);
        public Transform parent { get => m_parent; set => SetParent(value, true); }
        public int childCount => m_children.Count;
        public Transform GetChild(int index) => m_children[index];
        /// <summary>
        /// Only a direct child whose name matches exactly is found; Unity also takes a
        /// slash-separated path through descendants.
        /// </summary>
        public Transform Find(string name) => m_children.FirstOrDefault(c => c.gameObject.name == name);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            var world = position;
            m_parent?.m_children.Remove(this);
            m_parent = parent;
            m_parent?.m_children.Add(this);
            if (worldPositionStays) position = world;
        }

        public IEnumerator GetEnumerator() => m_children.ToList().GetEnumerator();
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(.5f, .5f);
        public Vector2 anchorMax { get; set; } = new Vector2(.5f, .5f);
        public Vector2 pivot { get; set; } = new Vector2(.5f, .5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchoredPosition { get; set; }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set { var change = value - offsetMin; sizeDelta -= change; anchoredPosition += Vector2.Scale(change, Vector2.one - pivot); }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set { var change = value - offsetMax; sizeDelta += change; anchoredPosition += Vector2.Scale(change, pivot); }
        }

        /// <summary>A root canvas covers the screen; any other rect follows its anchors within its parent.</summary>
        public Rect rect
        {
            get
            {
                // Any parentless rect takes the screen size here, not only a root canvas; in Unity
                // a parentless rect without a canvas keeps its sizeDelta.
                var size = Parent == null ? new Vector2(Screen.width, Screen.height)
                    : Vector2.Scale(Parent.rect.size, anchorMax - anchorMin) + sizeDelta;
                return new Rect(-size.x * pivot.x, -size.y * pivot.y, size.x, size.y);
            }
        }

        internal RectTransform Parent => parent as RectTransform;

        /// <summary>
        /// Only the x scale counts here, and the CanvasScaler stub never sets a canvas scale,
        /// unlike Unity, where the scaler sets the root canvas's localScale.
        /// </summary>
        internal float Scale => localScale.x * (Parent?.Scale ?? 1f);

        /// <summary>Screen position of the pivot.</summary>
        internal Vector2 ScreenPivot()
        {
            if (Parent == null) return Vector2.Scale(new Vector2(Screen.width, Screen.height), pivot);
            var area = Parent.rect;
            var anchor = new Vector2(area.x, area.y) + Vector2.Scale(area.size, anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot));
            return Parent.ScreenPivot() + (anchor + anchoredPosition) * Parent.Scale;
        }
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float x, y, width, height;
        public Vector2 size => new Vector2(width, height);
        public Vector2 center => new Vector2(x + width / 2f, y + height / 2f);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
        public static Vector2 Max(Vector2 a, Vector2 b) => new Vector2(Math.Max(a.x, b.x), Math.Max(a.y, b.y));
        public static Vector2 Scale(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0f);
        public override string ToString() => $"({x}, {y})";
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public float sqrMagnitude => x * x + y * y + z * z;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static float Distance(Vector3 a, Vector3 b) => (float)Math.Sqrt((a - b).sqrMagnitude);
    }

    public struct Quaternion
    {
        public static Quaternion identity => default;
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f);
        public static Color clear => new Color(0f, 0f, 0f, 0f);
    }

    public struct Mathf
    {
        public const float PI = (float)Math.PI;
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Sin(float f) => (float)Math.Sin(f);
    }

    public static class Screen
    {
        /// <summary>
        /// Settable by the host here; Unity's Screen.width and height are read-only and report the
        /// real window.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    /// <summary>
    /// The host's side of the engine: one call runs one frame, as the player loop does.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<Object> s_pendingDestroy = new List<Object>();

        /// <summary>Advances the clock, runs Update on every active behaviour, then the pending Destroys.</summary>
        public static void RunFrame(float seconds = 0.02f)
        {
            // Only Awake, Update and OnDestroy are ever sent; Start, OnEnable, FixedUpdate and
            // LateUpdate, which Unity's loop runs, never happen here.
            Time.frameCount++;
            Time.unscaledTime += seconds;
            foreach (var behaviour in Object.s_live.OfType<MonoBehaviour>().ToList())
                if (behaviour && behaviour.enabled && behaviour.m_awoken && behaviour.gameObject.activeInHierarchy)
                    Send(behaviour, "Update");
            while (s_pendingDestroy.Count > 0)
            {
                var o = s_pendingDestroy[0];
                s_pendingDestroy.RemoveAt(0);
                if (o) o.DestroyNow();
            }
        }

        /// <summary>Unloads the scene: every game object goes at the end of this frame.</summary>
        public static void Clear()
        {
            foreach (var go in Object.s_live.OfType<GameObject>().ToList()) Object.Destroy(go);
            RunFrame(0f);
        }

        internal static void Wake(Component component)
        {
            if (!(component is MonoBehaviour behaviour) || behaviour.m_awoken) return;
            behaviour.m_awoken = true;
            Send(behaviour, "Awake");
        }

        /// <summary>Calls a message method by name on the most derived type that declares it, private or not.</summary>
        internal static void Send(Component target, string message)
        {
            for (var type = target.GetType(); type != null; type = type.BaseType)
            {
                var method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (method == null) continue;
                try { method.Invoke(target, null); }
                catch (TargetInvocationException e) { System.Console.Error.WriteLine(message + " on " + target.name + ": " + e.InnerException); }
                return;
            }
        }
    }

    public enum KeyCode { None, Escape, F1, LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt }

    /// <summary>Keys answer for the frame the host pressed them for.</summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> s_keys = new HashSet<KeyCode>();
        private static int s_frame = -1;

        /// <summary>The host: these keys go down together in the next frame.</summary>
        public static void Press(params KeyCode[] keys)
        {
            s_keys.Clear();
            s_keys.UnionWith(keys);
            s_frame = Time.frameCount + 1;
        }

        public static bool GetKeyDown(KeyCode key) => s_frame == Time.frameCount && s_keys.Contains(key);
        /// <summary>
        /// True only in the frame the host pressed the key, unlike Unity, where GetKey stays true
        /// while the key is held.
        /// </summary>
        public static bool GetKey(KeyCode key) => GetKeyDown(key);
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        /// <summary>
        /// Hidden and locked by default here; Unity starts with a visible, unlocked cursor.
        /// </summary>
        public static bool visible { get; set; }
        public static CursorLockMode lockState { get; set; } = CursorLockMode.Locked;
    }

    public struct LayerMask
    {
        /// <summary>
        /// Layer numbers come from the position in this fixed list, so piece is layer 1, unlike
        /// Unity, where layer 1 is the built-in TransparentFX.
        /// </summary>
        internal static readonly string[] s_layers = { "Default", "piece", "item", "character" };
        public static int GetMask(params string[] layerNames) =>
            layerNames.Select(n => Array.IndexOf(s_layers, n)).Where(i => i >= 0).Aggregate(0, (mask, i) => mask | 1 << i);
        public static int NameToLayer(string layerName) => Array.IndexOf(s_layers, layerName);
    }

    public static class Physics
    {
        /// <summary>Colliders are points with a radius, at their transform's position.</summary>
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask)
        {
            var count = 0;
            foreach (var collider in Object.s_live.OfType<Collider>())
            {
                if (count == results.Length) break;
                if (!collider || !collider.gameObject.activeInHierarchy || (layerMask & 1 << collider.gameObject.layer) == 0) continue;
                if (Vector3.Distance(collider.transform.position, position) <= radius + collider.radius) results[count++] = collider;
            }
            return count;
        }
    }

    public class Collider : Component
    {
        public float radius = 0.2f;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
    }

    public class Rigidbody : Component { }

    public class Camera : Behaviour { }

    public class Sprite : Object { }

    public class TextAsset : Object
    {
        public TextAsset(string text) => this.text = text;
        public string text { get; }
    }

    public sealed class Font : Object
    {
        /// <summary>The host's installed system fonts.</summary>
        public static List<string> installedFonts = new List<string> { "DejaVu Sans", "Noto Sans CJK TC" };
        private readonly char m_last;

        /// <summary>The built-in font covers Latin, a CJK system font everything, other system fonts up to Cyrillic.</summary>
        private Font(string name, char last) { this.name = name; m_last = last; }

        public bool HasCharacter(char c) => c <= m_last;
        public static string[] GetOSInstalledFontNames() => installedFonts.ToArray();
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) =>
            installedFonts.Contains(fontname) ? new Font(fontname, fontname.Contains("CJK") ? char.MaxValue : '\u052F') : null;
        internal static Font Builtin(string name) => new Font(name, '\u024F');
    }

    public static class Resources
    {
        private static readonly Dictionary<string, Object> s_builtin = new Dictionary<string, Object>();

        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.s_live.OfType<T>().Where(o => o).ToArray();

        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            // Any type but Font gives null in this stub, while Unity loads other built-in asset
            // types too.
            if (typeof(T) != typeof(Font)) return null;
            if (!s_builtin.TryGetValue(path, out var found) || !found) s_builtin[path] = found = Font.Builtin(path.Replace(".ttf", ""));
            return (T)found;
        }
    }

    public enum FontStyle { Normal, Bold, Italic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        /// <summary>
        /// Does nothing here; Unity rebuilds the layout and geometry of every canvas.
        /// </summary>
        public static void ForceUpdateCanvases() { }
    }

    public class RectOffset
    {
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int left, right, top, bottom;
        public int vertical => top + bottom;
    }

    public static class RectTransformUtility
    {
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            // The camera is ignored and the result is always true, unlike Unity, which projects
            // through the camera and returns false when the ray misses the rect's plane.
            localPoint = (screenPoint - rect.ScreenPivot()) * (1f / rect.Scale);
            return true;
        }

        /// <summary>The host: where a rect's centre is on the screen, to point at it.</summary>
        public static Vector2 ScreenCenter(RectTransform rect) => rect.ScreenPivot() + rect.rect.center * rect.Scale;
    }
}
