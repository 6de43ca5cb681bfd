// Stand-in for the Unity engine's object model: objects, game objects with components and a transform
// tree, behaviours with coroutines, and scenes. The frame loop that drives them is EngineHost.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        /// <summary>Every live object, scene objects and assets alike.</summary>
        internal static readonly List<Object> all = new List<Object>();
        internal bool destroyed;
        string objectName = "";

        public Object() { all.Add(this); }

        public virtual string name { get { return objectName; } set { objectName = value; } }

        public static bool operator ==(Object a, Object b)
        {
            bool an = (object)a == null || a.destroyed, bn = (object)b == null || b.destroyed;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name + " (" + GetType().Name + ")";

        /// <summary>
        /// Unlike Unity, which only marks the object and destroys it after the current frame's
        /// updates, this destroys at once: the object compares equal to null and leaves Object.all
        /// straight away, and a game object's children and components go with it.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (o == null) return;
            if (o is GameObject go)
            {
                foreach (Transform c in go.transform.children.ToArray()) Destroy(c.gameObject);
                foreach (Component c in go.components.ToArray()) c.Gone();
                go.transform.SetParent(null);
            }
            else if (o is Component c) c.gameObject.components.Remove(c);
            o.Gone();
        }

        internal void Gone() { destroyed = true; all.Remove(this); }

        /// <summary>
        /// Unity accepts only a root object or a component on one, and warns otherwise; this stub
        /// instead climbs to the root and keeps that whole hierarchy.
        /// </summary>
        public static void DontDestroyOnLoad(Object o)
        {
            GameObject go = o as GameObject ?? (o as Component)?.gameObject;
            if (go == null) return;
            while (go.transform.parent != null) go = go.transform.parent.gameObject;
            go.MoveToScene(SceneManager.dontDestroy);
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        /// <summary>Components of type T on active game objects.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return all.OfType<T>().Where(o => !(o is Component c) || c.gameObject.activeInHierarchy).ToArray();
        }

        /// <summary>A deep copy of the object's hierarchy under parent; references inside the copy point into it, and events are not copied.</summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            GameObject src = original as GameObject ?? (original as Component).gameObject;
            var map = new Dictionary<Object, Object>();
            GameObject copy = Copy(src, parent, map);
            copy.name = src.name + "(Clone)";
            foreach (Object o in map.Values)
                for (Type t = o.GetType(); t != typeof(Object); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (typeof(Delegate).IsAssignableFrom(f.FieldType)) f.SetValue(o, null);
                        else if (f.GetValue(o) is Object r && map.TryGetValue(r, out Object to) && typeof(Object).IsAssignableFrom(f.FieldType)) f.SetValue(o, to);
                    }
            foreach (Component c in copy.GetComponentsInChildren<Component>(false)) EngineHost.Awake(c);
            return (T)map[original];
        }

        static GameObject Copy(GameObject src, Transform parent, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name) { layer = src.layer };
            go.selfActive = src.selfActive;
            go.transform.SetParent(parent);
            go.transform.localPosition = src.transform.localPosition;
            go.transform.localScale = src.transform.localScale;
            map[src] = go; map[src.transform] = go.transform;
            foreach (Component c in src.components.Where(c => !(c is Transform)))
            {
                // MemberwiseClone copies every field, private and non-serialized ones included,
                // where Unity's Instantiate copies only serialized data.
                var k = (Component)c.MemberwiseClone();
                k.destroyed = false; k.gameObject = go;
                if (k is MonoBehaviour m) m.started = false;
                all.Add(k); go.components.Add(k);
                map[c] = k;
            }
            foreach (Transform child in src.transform.children.ToArray()) Copy(child.gameObject, go.transform, map);
            return go;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool selfActive = true;
        internal Scene ownScene = SceneManager.active;
        public int layer;
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
        }

        public bool activeSelf => selfActive;
        public bool activeInHierarchy => selfActive && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only sets the flag: unlike Unity, no OnEnable, OnDisable or first-time Awake runs for
        /// the object's behaviours.
        /// </summary>
        public void SetActive(bool value) { selfActive = value; }
        public Scene scene => ownScene;

        internal void MoveToScene(Scene s)
        {
            ownScene = s;
            foreach (Transform c in transform.children) c.gameObject.MoveToScene(s);
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            components.Add(c);
            EngineHost.Awake(c);
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive) => transform.GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => transform.GetComponentsInChildren<T>(includeInactive);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }

        static void Collect<T>(Transform t, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            found.AddRange(t.gameObject.components.OfType<T>());
            foreach (Transform c in t.children) Collect(c, includeInactive, found);
        }
    }

    /// <summary>Position and scale in a parent tree (no rotation).</summary>
    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localPosition;
        public Vector3 localScale = Vector3.one;

        /// <summary>
        /// Unity's SetParent keeps the world position by default; this keeps localPosition and
        /// localScale, so the world position changes with the new parent.
        /// </summary>
        public void SetParent(Transform p)
        {
            parent?.children.Remove(this);
            parent = p;
            if (p != null) { p.children.Add(this); gameObject.MoveToScene(p.gameObject.scene); }
        }

        public Vector3 position => parent == null ? localPosition : parent.position + Vector3.Scale(parent.lossyScale, localPosition);
        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);
        public Vector3 forward => new Vector3(0, 0, 1);

        /// <summary>A child by name, or a path of names joined by '/'.</summary>
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
                if ((t = t.children.FirstOrDefault(c => c.name == part)) == null) return null;
            return t;
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain field: setting it calls no OnEnable or OnDisable, as Unity's property does.
        /// </summary>
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine { owner = this, routine = routine };
            EngineHost.coroutines.Add(c);
            EngineHost.Resume(c);
            return c;
        }

        public void StopCoroutine(Coroutine c) { if (c != null) c.done = true; }
    }

    public class ScriptableObject : Object { }

    public class YieldInstruction { }
    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal object wait;
        internal float until;
        internal int frame;
        internal bool done;
    }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }
    public sealed class WaitForSecondsRealtime : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSecondsRealtime(float seconds) { this.seconds = seconds; }
    }

    public enum RuntimeInitializeLoadType { AfterSceneLoad, BeforeSceneLoad }

    [AttributeUsage(AttributeTargets.Method)]
    public class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeLoadType loadType { get; }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single }

    public struct Scene
    {
        internal int handle;
        public string name { get; internal set; }
        public bool IsValid() => handle != 0;
        public GameObject[] GetRootGameObjects()
        {
            int h = handle;
            return Object.all.OfType<GameObject>().Where(g => g.transform.parent == null && g.scene.handle == h).ToArray();
        }
    }

    public static class SceneManager
    {
        internal static Scene active = new Scene { handle = 1, name = "" };
        internal static readonly Scene dontDestroy = new Scene { handle = -1, name = "DontDestroyOnLoad" };
        internal static string pending;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static Scene GetActiveScene() => active;

        /// <summary>Loads the scene at the start of the next frame, as the engine does.</summary>
        public static void LoadScene(string sceneName) { pending = sceneName; }

        /// <summary>Replaces the active scene's objects with the scene's own, built by its registered builder.</summary>
        internal static void Load(string sceneName)
        {
            foreach (GameObject g in active.GetRootGameObjects()) Object.Destroy(g);
            active = new Scene { handle = active.handle + 1, name = sceneName };
            if (EngineHost.Scenes.TryGetValue(sceneName, out Action build)) build();
            sceneLoaded?.Invoke(active, LoadSceneMode.Single);
        }
    }
}
