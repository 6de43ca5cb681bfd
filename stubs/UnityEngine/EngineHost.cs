// Stand-in for the Unity player's own loop, which no script calls: the one place that starts the
// scripts' [RuntimeInitializeOnLoadMethod] methods, loads scenes and steps frames (Awake, Start,
// Update, coroutines, time). Hosts such as examples/PortExample and the tests drive it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class EngineHost
    {
        /// <summary>What each scene holds: its builder creates the scene's objects when the scene loads.</summary>
        public static readonly Dictionary<string, Action> Scenes = new Dictionary<string, Action>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        public static int Frame { get; private set; }

        /// <summary>Calls the assembly's [RuntimeInitializeOnLoadMethod] methods of one load type.</summary>
        static void RunInitializers(Assembly scripts, RuntimeInitializeLoadType when)
        {
            foreach (Type t in scripts.GetTypes())
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var a = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                    if (a != null && a.loadType == when) m.Invoke(null, null);
                }
        }

        /// <summary>Starts the player: BeforeSceneLoad methods, the first scene, then AfterSceneLoad methods.</summary>
        public static void Boot(Assembly scripts, string firstScene)
        {
            RunInitializers(scripts, RuntimeInitializeLoadType.BeforeSceneLoad);
            SceneManager.Load(firstScene);
            RunInitializers(scripts, RuntimeInitializeLoadType.AfterSceneLoad);
        }

        /// <summary>One frame of dt seconds: a pending scene load, Start, Update, coroutines, then the end of the frame.</summary>
        public static void Step(float dt)
        {
            Frame++;
            Time.deltaTime = dt * Time.timeScale;
            Time.time += Time.deltaTime;
            Time.unscaledTime += dt;
            Time.realtimeSinceStartup += dt;
            if (SceneManager.pending != null) { string s = SceneManager.pending; SceneManager.pending = null; SceneManager.Load(s); }
            MonoBehaviour[] live = Object.all.OfType<MonoBehaviour>().Where(b => b.enabled && b.gameObject.activeInHierarchy).ToArray();
            foreach (MonoBehaviour b in live.Where(b => !b.started))
            {
                b.started = true;
                if (Call(b, "Start") is IEnumerator routine) b.StartCoroutine(routine);
            }
            foreach (MonoBehaviour b in live) if (b) Call(b, "Update");
            foreach (Coroutine c in coroutines.ToArray())
                if (c.frame < Frame && !(c.wait is WaitForEndOfFrame) && Due(c)) Resume(c);
            foreach (Coroutine c in coroutines.ToArray())
                if (c.wait is WaitForEndOfFrame) Resume(c);
            coroutines.RemoveAll(c => c.done);
            Input.mouseDown = false;
        }

        static bool Due(Coroutine c)
        {
            if (c.wait is WaitForSeconds) return Time.time >= c.until;
            if (c.wait is WaitForSecondsRealtime) return Time.realtimeSinceStartup >= c.until;
            return true;
        }

        /// <summary>Runs a coroutine to its next yield; it ends with its behaviour's object.</summary>
        internal static void Resume(Coroutine c)
        {
            if (c.done || !c.owner || !c.owner.gameObject.activeInHierarchy || !c.routine.MoveNext()) { c.done = true; return; }
            c.frame = Frame;
            c.wait = c.routine.Current;
            if (c.wait is WaitForSeconds w) c.until = Time.time + w.seconds;
            if (c.wait is WaitForSecondsRealtime r) c.until = Time.realtimeSinceStartup + r.seconds;
        }

        internal static void Awake(Component c)
        {
            if (c is MonoBehaviour b && c.gameObject.activeInHierarchy) Call(b, "Awake");
        }

        /// <summary>Calls a message method (Awake, Start, Update) that the behaviour's class declares, public or not.</summary>
        static object Call(MonoBehaviour b, string message)
        {
            for (Type t = b.GetType(); t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null)
                {
                    try { return m.Invoke(b, null); }
                    catch (TargetInvocationException e) { Debug.LogException(e.InnerException); return null; }
                }
            }
            return null;
        }
    }
}
