// Host side of the engine stand-in (not Unity API): the frame loop the example and the tests drive, typed keys, clicks,
// and what the last OnGUI pass drew. Unity's message methods (Awake, OnEnable, Start, Update, LateUpdate, OnGUI,
// OnDisable, OnDestroy) are found by name on each MonoBehaviour, public or not, as Unity does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class EngineHost
    {
        static readonly Dictionary<(Type, string), MethodInfo> Methods = new();

        /// <summary>Set by Application.Quit: the host ends its loop.</summary>
        public static volatile bool Quitting;

        /// <summary>What the last OnGUI pass drew, in order.</summary>
        public static IReadOnlyList<GuiItem> LastGui { get; private set; } = new List<GuiItem>();

        /// <summary>Holds the key down during the next frame (GetKeyDown and GetKey true then).</summary>
        public static void Press(KeyCode key) => Input.Pending.Add(key);

        /// <summary>The next OnGUI pass's GUI.Button with this text (enabled) returns true once.</summary>
        public static void Click(string buttonText) => GUI.Clicked = buttonText;

        /// <summary>One frame: advance Time, complete Addressables loads, Start/Update/LateUpdate on active, enabled
        /// behaviours, then one OnGUI pass; typed keys are consumed by it.</summary>
        public static void RunFrame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.unscaledTime += deltaTime;
            Time.frameCount++;
            Input.Down.Clear();
            Input.Down.UnionWith(Input.Pending);
            Input.Pending.Clear();
            UnityEngine.AddressableAssets.Addressables.Complete();

            foreach (var mb in Live()) if (!mb.Started && Alive(mb)) { mb.Started = true; Call(mb, "Start"); }
            foreach (var mb in Live()) if (Alive(mb)) Call(mb, "Update");
            foreach (var mb in Live()) if (Alive(mb)) Call(mb, "LateUpdate");

            GUI.Pass = new List<GuiItem>();
            GUI.enabled = true; GUI.color = Color.white;
            Event.current = new Event { type = EventType.Repaint };
            foreach (var mb in Live()) if (Alive(mb)) Call(mb, "OnGUI");
            Event.current = null;
            LastGui = GUI.Pass;
            GUI.Clicked = null;
            Input.Down.Clear();
        }

        static MonoBehaviour[] Live() => Object.Registry.Values.OfType<MonoBehaviour>().ToArray();
        static bool Alive(MonoBehaviour mb) => !mb.Destroyed && mb.isActiveAndEnabled && mb.gameObject.scene.IsValid();

        internal static void Awake(MonoBehaviour mb)
        {
            if (mb.Awoken || !mb.gameObject.activeInHierarchy) return;
            mb.Awoken = true;
            Call(mb, "Awake");
            if (mb.enabled && !mb.Destroyed) Call(mb, "OnEnable");
        }

        internal static void ActiveChanged(GameObject go, bool nowActive)
        {
            foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (!mb.Awoken) { if (nowActive) Awake(mb); }
                else if (mb.enabled) Call(mb, nowActive ? "OnEnable" : "OnDisable");
            }
        }

        /// <summary>Runs a message method if the behaviour has one; an exception is logged as Unity logs it and the frame goes on.</summary>
        internal static void Call(MonoBehaviour mb, string message)
        {
            try { Find(mb.GetType(), message)?.Invoke(mb, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        static MethodInfo Find(Type type, string name)
        {
            lock (Methods)
            {
                if (Methods.TryGetValue((type, name), out var m)) return m;
                for (var t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                return Methods[(type, name)] = m;
            }
        }
    }
}
