// Stand-in for the Unity engine (UnityEngine with UnityEngine.UI), which no registry serves: the
// members that the plug-in, the example and the tests call, with plain behaviour and no rendering.
// Host is the engine's own part: it presses keys and steps frames.
using System;
using System.Collections.Generic;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine
{
    public class Object : Il2CppObjectBase
    {
        /// <summary>
        /// Every live object, inactive ones too, in the order they were made.
        /// </summary>
        internal static readonly List<Object> Live = new List<Object>();
        internal bool destroyed;

        public Object() { Live.Add(this); }

        public string name { get; set; }

        /// <summary>
        /// Destroys at once. A game object takes its components and children with it.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null || obj.destroyed) { return; }
            GameObject go = obj as GameObject;
            if (go != null) { go.DestroyParts(); }
            Component c = obj as Component;
            if (c != null && c.go != null) { c.go.components.Remove(c); }
            obj.destroyed = true;
            Live.Remove(obj);
        }

        /// <summary>
        /// No scene is ever unloaded here, so every object already lasts.
        /// </summary>
        public static void DontDestroyOnLoad(Object obj) { }

        /// <summary>
        /// Throws on a destroyed object, as the engine does when one is used.
        /// </summary>
        internal void Check()
        {
            if (destroyed) { throw new NullReferenceException("The " + GetType().Name + " '" + name + "' has been destroyed but is still used"); }
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        readonly Transform tf;
        bool active = true;

        /// <summary>
        /// Its transform is a RectTransform from the start, so adding one returns it.
        /// </summary>
        public GameObject(string name)
        {
            this.name = name;
            tf = new RectTransform();
            Attach(tf);
        }

        public Transform transform { get { Check(); return tf; } }
        public bool activeSelf { get { Check(); return active; } }
        public bool activeInHierarchy
        {
            get { Check(); return active && (tf.parent == null || tf.parent.gameObject.activeInHierarchy); }
        }

        public void SetActive(bool value) { Check(); active = value; }

        public T AddComponent<T>() where T : Component
        {
            Check();
            T own = tf as T;
            if (own != null) { return own; }
            T c = (T)Activator.CreateInstance(typeof(T));
            Attach(c);
            return c;
        }

        public T GetComponent<T>() where T : Component
        {
            Check();
            foreach (Component c in components) { if (c is T) { return (T)c; } }
            return null;
        }

        internal void Attach(Component c)
        {
            c.go = this;
            components.Add(c);
        }

        internal void DestroyParts()
        {
            foreach (Transform child in tf.children.ToArray()) { Destroy(child.go); }
            foreach (Component c in components.ToArray()) { Destroy(c); }
            if (tf.parent != null) { tf.parent.children.Remove(tf); }
        }
    }

    public class Component : Object
    {
        internal GameObject go;

        public GameObject gameObject { get { Check(); return go; } }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        internal Transform parent;

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Check();
            if (parent != null) { parent.children.Remove(this); }
            parent = newParent;
            if (parent != null) { parent.children.Add(this); }
        }

        /// <summary>
        /// Finds a descendant by its names from here, joined with '/', as "rows/row0/name".
        /// </summary>
        public Transform Find(string path)
        {
            Check();
            Transform t = this;
            foreach (string part in path.Split('/'))
            {
                t = t.children.Find(delegate (Transform c) { return c.go.name == part; });
                if (t == null) { return null; }
            }
            return t;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; }
        public Vector2 sizeDelta { get; set; }
        public Vector2 anchoredPosition { get; set; }
    }

    public class MonoBehaviour : Component
    {
        public MonoBehaviour(IntPtr ptr) { }
    }

    public enum RenderMode { ScreenSpaceOverlay }

    public class Canvas : Component
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }

    public class CanvasGroup : Component
    {
        public float alpha { get; set; }
    }

    public class Material : Object { }

    public class Texture2D : Object
    {
        public static Texture2D whiteTexture { get; } = new Texture2D();
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static Color white { get { return new Color(1f, 1f, 1f, 1f); } }
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) { return Math.Min(Math.Max(value, min), max); }
        public static int Clamp(int value, int min, int max) { return Math.Min(Math.Max(value, min), max); }
        public static float Clamp01(float value) { return Clamp(value, 0f, 1f); }
        public static float Max(float a, float b) { return Math.Max(a, b); }
        /// <summary>
        /// Rounds halves to the even number, as the engine does: 2.5 gives 2.
        /// </summary>
        public static int RoundToInt(float f) { return (int)Math.Round(f); }
    }

    public static class Time
    {
        /// <summary>
        /// Seconds since the start, advanced by Host.Step.
        /// </summary>
        public static float time { get; internal set; }
    }

    public enum KeyCode
    {
        None = 0,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key) { return pressed.Contains(key); }
    }

    public static class Resources
    {
        public static Object[] FindObjectsOfTypeAll(Type type)
        {
            return Object.Live.FindAll(delegate (Object o) { return type.IsInstanceOfType(o); }).ToArray();
        }
    }

    /// <summary>
    /// The engine's own part, for the example and the tests.
    /// </summary>
    public static class Host
    {
        /// <summary>
        /// Presses a key for the next frame.
        /// </summary>
        public static void PressKey(KeyCode key) { Input.pressed.Add(key); }

        /// <summary>
        /// One frame: advances Time.time, calls Update on each MonoBehaviour whose object is
        /// active in hierarchy, then forgets the keys pressed for it.
        /// </summary>
        public static void Step(float deltaTime)
        {
            Time.time += deltaTime;
            foreach (Object o in Object.Live.ToArray())
            {
                MonoBehaviour mb = o as MonoBehaviour;
                if (mb == null || mb.destroyed || !mb.go.activeInHierarchy) { continue; }
                MethodInfo update = mb.GetType().GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (update != null) { update.Invoke(mb, null); }
            }
            Input.pressed.Clear();
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Component
    {
        public Color color { get; set; }
        public bool raycastTarget { get; set; }
        public RectTransform rectTransform { get { return (RectTransform)gameObject.transform; } }
    }

    public class RawImage : Graphic
    {
        public Texture2D texture { get; set; }
    }

    public class CanvasScaler : Component
    {
        public enum ScaleMode { ScaleWithScreenSize }
        public enum ScreenMatchMode { MatchWidthOrHeight }

        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; }
        public ScreenMatchMode screenMatchMode { get; set; }
        public float matchWidthOrHeight { get; set; }
    }
}
