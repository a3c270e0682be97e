// Stand-in for the rest of the UnityEngine surface the plug-in touches: Time, Input/KeyCode, Application (Quit, log callback),
// Debug, Screen, Camera, rendering components (plain fields), Animator (parameter store), UI.Image, AI.NavMeshAgent,
// VFX.VisualEffect, Addressables (assets registered by key, handles completing on a later frame) and the one scene.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static int frameCount { get; internal set; }
        static readonly System.Diagnostics.Stopwatch Clock = System.Diagnostics.Stopwatch.StartNew();
        public static double realtimeSinceStartupAsDouble => Clock.Elapsed.TotalSeconds;
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Backslash = 92, A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
    }

    /// <summary>Keys pressed by the host (EngineHost.Press) are down during the next frame.</summary>
    public static class Input
    {
        internal static readonly HashSet<KeyCode> Down = new();
        internal static readonly HashSet<KeyCode> Pending = new();
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
        public static bool anyKeyDown => Down.Count > 0;
    }

    public enum LogType { Error, Warning, Log, Exception }
    public enum StackTraceLogType { None, ScriptOnly }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        static readonly Dictionary<LogType, StackTraceLogType> StackTypes = new();
        /// <summary>The game's save folder: persistent/ in the working directory.</summary>
        public static string persistentDataPath => System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), "persistent");

        /// <summary>Ends the host's frame loop (EngineHost.Quitting).</summary>
        public static void Quit() => EngineHost.Quitting = true;
        public static void SetStackTraceLogType(LogType logType, StackTraceLogType stackTraceType) => StackTypes[logType] = stackTraceType;
        public static StackTraceLogType GetStackTraceLogType(LogType logType) => StackTypes.TryGetValue(logType, out var t) ? t : StackTraceLogType.ScriptOnly;

        internal static void Raise(string condition, string stack, LogType type)
        {
            logMessageReceived?.Invoke(condition, stack, type);
        }
    }

    /// <summary>Unity's log: prints as BepInEx shows Unity's lines ("[Error  : Unity Log] ...") and raises Application.logMessageReceived.</summary>
    public static class Debug
    {
        public static void Log(object message) => Write(message, LogType.Log, null);
        public static void LogWarning(object message) => Write(message, LogType.Warning, null);
        public static void LogError(object message) => Write(message, LogType.Error, null);
        public static void LogException(Exception e) => Write(e.GetType().Name + ": " + e.Message, LogType.Exception, e.StackTrace);

        static void Write(object message, LogType type, string stack)
        {
            string text = message?.ToString() ?? "Null";
            if (stack == null && Application.GetStackTraceLogType(type) != StackTraceLogType.None)
                stack = new System.Diagnostics.StackTrace(2, false).ToString();
            string level = type switch { LogType.Log => "Info", LogType.Warning => "Warning", _ => "Error" };
            Console.Out.WriteLine($"[{level,-7}: Unity Log] {text}");
            Application.Raise(text, stack ?? "", type);
        }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1600x900 and settable here, unlike Unity, where Screen.width and height are
        /// read-only and give the window's current size.
        /// </summary>
        public static int width { get; set; } = 1600;
        public static int height { get; set; } = 900;
    }

    public class Camera : Behaviour
    {
        /// <summary>The first enabled camera tagged MainCamera.</summary>
        public static Camera main
        {
            get { foreach (var c in Object.FindObjectsByType<Camera>(FindObjectsSortMode.None)) if (c.enabled && c.CompareTag("MainCamera")) return c; return null; }
        }
        /// <summary>An orthographic camera: half the screen's height shows orthographicSize world units.</summary>
        public float orthographicSize { get; set; } = 10f;
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            var l = transform.InverseTransformPoint(p);
            float ppu = Screen.height / (2f * orthographicSize);
            return new Vector3(Screen.width / 2f + l.x * ppu, Screen.height / 2f + l.y * ppu, l.z);
        }
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> Known = new();
        /// <summary>Shaders exist by name once looked up (the plug-in only asks for built-in ones).</summary>
        public static Shader Find(string name)
        {
            // Any name gives a shader here, unlike Unity, where Shader.Find returns null for a
            // shader it cannot find.
            if (!Known.TryGetValue(name, out var s) || s == null) Known[name] = s = new Shader { name = name };
            return s;
        }
    }

    public class Material : Object
    {
        Dictionary<string, Color> _colors = new();
        internal override void OwnCopies() => _colors = new(_colors);
        public Shader shader { get; set; }
        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        public Material(Material source) { shader = source.shader; name = source.name; _colors = new(source._colors); }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        /// <summary>Every shader here has the two colour properties the plug-in tints, and any property set on the material.</summary>
        public bool HasProperty(string name) => name == "_Color" || name == "_BaseColor" || _colors.ContainsKey(name);
        public void SetColor(string name, Color value) => _colors[name] = value;
        public Color GetColor(string name) => _colors.TryGetValue(name, out var c) ? c : Color.white;
    }

    public class Texture : Object { }
    public class Texture2D : Texture
    {
        static Texture2D _white;
        public static Texture2D whiteTexture => _white ??= new Texture2D { name = "UnityWhite" };
    }

    public class Renderer : Component
    {
        Material _shared;
        Material _own;
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get => _shared; set { _shared = value; _own = null; } }
        /// <summary>The renderer's own copy of its material (made on first use, as Unity does).</summary>
        public Material material
        {
            get => _own ??= _shared == null ? null : new Material(_shared);
            set { _own = value; _shared = value; }
        }
        public uint renderingLayerMask { get; set; } = 1;
    }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { public Transform rootBone { get; set; } }
    public class MeshFilter : Component { }
    public class LineRenderer : Renderer
    {
        Vector3[] _points = new Vector3[2];
        internal override void OwnCopies() => _points = (Vector3[])_points.Clone();
        public int positionCount { get => _points.Length; set => Array.Resize(ref _points, value); }
        public bool useWorldSpace { get; set; } = true;
        public int numCapVertices { get; set; }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public void SetPosition(int index, Vector3 p) => _points[index] = p;
    }
    public class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        /// <summary>
        /// Does nothing here, unlike Unity, where Clear removes every point of the trail.
        /// </summary>
        public void Clear() { }
    }
    public class Light : Behaviour { }

    /// <summary>Nothing is drawn here: playing and clearing particles change nothing the plug-in reads.</summary>
    public class ParticleSystem : Component
    {
        public void Play(bool withChildren) { }
        public void Clear(bool withChildren) { }
    }

    public class Collider : Component { }
    public class CapsuleCollider : Collider { }

    public enum AnimatorCullingMode { AlwaysAnimate }

    /// <summary>Animator parameters stored by hash (no state machine).</summary>
    public class Animator : Behaviour
    {
        Dictionary<int, float> _floats = new();
        Dictionary<int, bool> _bools = new();
        internal override void OwnCopies() { _floats = new(_floats); _bools = new(_bools); }
        public AnimatorCullingMode cullingMode { get; set; }
        public bool fireEvents { get; set; } = true;
        public bool applyRootMotion { get; set; }
        /// <summary>
        /// Uses .NET's string hash, which can differ between processes, unlike Unity's
        /// StringToHash, which gives the same value for a name in every run.
        /// </summary>
        public static int StringToHash(string name) => name.GetHashCode();
        public void SetFloat(int id, float value) => _floats[id] = value;
        public float GetFloat(int id) => _floats.TryGetValue(id, out var v) ? v : 0f;
        public void SetBool(int id, bool value) => _bools[id] = value;
        public bool GetBool(int id) => _bools.TryGetValue(id, out var v) && v;
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }
    public class Image : Graphic { }
}

namespace UnityEngine.AI
{
    public class NavMeshAgent : Behaviour { }
}

namespace UnityEngine.VFX
{
    /// <summary>Nothing is drawn here: playing and restarting an effect change nothing the plug-in reads.</summary>
    public class VisualEffect : Behaviour
    {
        public void Play() { }
        public void Reinit() { }
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None, Succeeded, Failed }

    public struct AsyncOperationHandle<TObject>
    {
        internal UnityEngine.AddressableAssets.Addressables.Op Op;
        public bool IsDone => Op != null && Op.Done;
        public AsyncOperationStatus Status => Op == null || !Op.Done ? AsyncOperationStatus.None : Op.Result != null ? AsyncOperationStatus.Succeeded : AsyncOperationStatus.Failed;
        public TObject Result => Op != null && Op.Done && Op.Result is TObject t ? t : default;
    }
}

namespace UnityEngine.AddressableAssets
{
    using UnityEngine.ResourceManagement.AsyncOperations;

    /// <summary>Assets the game side registers by key (Register); a load completes on the next frame.</summary>
    public static class Addressables
    {
        internal sealed class Op { public object Key; public object Result; public bool Done; }
        static readonly Dictionary<string, object> Assets = new();
        internal static readonly List<Op> Pending = new();

        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(AssetReference reference) => LoadAssetAsync<TObject>(reference?.RuntimeKey);
        /// <summary>What a key loads (the game's content). A GameObject registered here is an asset: in no scene.</summary>
        public static void Register(object key, object asset)
        {
            if (asset is GameObject go) go.IsAsset = true;
            Assets[key?.ToString() ?? ""] = asset;
        }

        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key)
        {
            var op = new Op { Key = key };
            Pending.Add(op);
            return new AsyncOperationHandle<TObject> { Op = op };
        }

        /// <summary>Gives up a load: a pending one never completes, a done one no longer holds its result.</summary>
        public static void Release<TObject>(AsyncOperationHandle<TObject> handle)
        {
            if (handle.Op == null) return;
            Pending.Remove(handle.Op);
            handle.Op.Result = null;
        }

        internal static void Complete()
        {
            foreach (var op in Pending) { Assets.TryGetValue(op.Key?.ToString() ?? "", out op.Result); op.Done = true; }
            Pending.Clear();
        }
    }

    /// <summary>A reference to an addressable asset by its GUID (the key Addressables loads it by).</summary>
    public class AssetReference : Il2CppSystem.Object
    {
        public AssetReference(string guid) { AssetGUID = guid; }
        public string AssetGUID { get; set; } = "";
        public object RuntimeKey => AssetGUID;
    }
    public class AssetReferenceT<TObject> : AssetReference where TObject : Object
    {
        public AssetReferenceT(string guid) : base(guid) { }
    }
    public class AssetReferenceGameObject : AssetReferenceT<GameObject>
    {
        public AssetReferenceGameObject(string guid) : base(guid) { }
    }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>The one loaded scene (handle 1); default(Scene) is "no scene", as for assets.</summary>
    public struct Scene
    {
        public int handle;
        internal static Scene Game => new() { handle = 1 };
        public bool IsValid() => handle != 0;
    }
}
