/*
 * Each frame, while connected and in a stage, mirrors remote players on the game's minimap. It
 * looks up the minimap (throttled), collects remote players into a reused list and drops markers
 * for ids no longer listed. It then creates markers on demand and places them by converting each
 * player's x/z offset from the local player into the minimap frame. Players outside the frame get
 * a blinking V-arrow on an inset border instead of a dot. Any exception disables the feature for
 * good and destroys every marker.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using DRGSMultiplayer.Net;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.UI;

namespace DRGSMultiplayer.Game
{
    /// <summary>
    /// Mirrors the game's own minimap player marker (UIMinimap.playerDot) for each remote
    /// player, and shows a blinking arrow at the minimap edge for those outside the frame.
    /// </summary>
    internal static class MinimapMarkers
    {
        // Colors for remote dots, assigned in order of creation.
        static readonly Color[] Palette =
        {
            new Color(0.25f, 0.85f, 1f),  // cyan
            new Color(1f, 0.35f, 0.85f),  // magenta
            new Color(1f, 0.85f, 0.2f),   // amber
            new Color(0.45f, 1f, 0.4f),   // green
        };

        const float EdgeInset = 7f;       // px, how close to the minimap edge an arrow sits
        const float ArrowLen = 7f;
        const float ArrowThick = 2.5f;

        /// <summary>
        /// Keyed by remote player id; a marker whose Dot was destroyed elsewhere is rebuilt in
        /// Tick.
        /// </summary>
        static readonly Dictionary<ulong, Marker> Markers = new Dictionary<ulong, Marker>();
        static UIMinimap _ui;             // cached once found
        static double _nextFind;
        /// <summary>
        /// Only set to true in this class, so after one error Update returns immediately from then
        /// on.
        /// </summary>
        static bool _broken;              // stop trying
        static bool _scaleLogged;
        static readonly List<(ulong id, Vector3 pos, bool alive)> VisibleRemotes = new List<(ulong, Vector3, bool)>();
        static readonly List<ulong> Gone = new List<ulong>();

        private sealed class Marker
        {
            public GameObject Dot;     // clone of UIMinimap.playerDot, positioned in the same frame
            public GameObject Arrow;   // edge arrow shown when the player is outside the frame
            public RectTransform DotRT, ArrowRT;
            public Color Color;
        }

        public static void Update()
        {
            if (_broken) return;
            try { Tick(); }
            catch (Exception ex)
            {
                _broken = true;
                Plugin.Log.LogError($"[minimap] disabled after error: {ex}");
                ClearAll();
            }
        }

        static void Tick()
        {
            // ClearAll also forgets the cached minimap, so the next stage's minimap is looked up
            // afresh.
            if (!NetManager.Instance.IsConnected || !GameRefs.InStage)
            {
                if (Markers.Count > 0) ClearAll();
                return;
            }

            if (!FindMinimap()) return;

            ProxyManager.CollectVisible(VisibleRemotes);

            // drop markers for players who left/vanished
            Gone.Clear();
            // Ids are gathered first and removed afterwards because removing from Markers while
            // enumerating its keys would throw.
            foreach (var id in Markers.Keys)
                if (!VisibleRemotes.Exists(t => t.id == id)) Gone.Add(id);
            foreach (var id in Gone) Remove(id);

            var src = _ui.playerDot;
            var imgRT = _ui.imgRT != null ? _ui.imgRT : _ui.image.rectTransform;
            // Remote dots are parented to this same frame as the local dot, so their positions
            // share one coordinate space.
            var frame = src != null ? src.transform.parent.TryCast<RectTransform>() : null;
            if (src == null || imgRT == null || frame == null) return;

            var player = GameRefs.Player;
            if (player == null) return;
            var local = player.transform.position;
            var srcRT = src.GetComponent<RectTransform>();

            // Log the size of one world unit in the minimap frame once.
            if (!_scaleLogged)
            {
                _scaleLogged = true;
                // Maps a one-unit x step from image-local space into frame-local space.
                Vector3 sample = frame.InverseTransformVector(imgRT.TransformVector(new Vector3(1f, 0f, 0f)));
                Plugin.Log.LogInfo($"[minimap] 1 world unit = {sample.magnitude:0.###} px on the minimap frame ({frame.rect.width:0}x{frame.rect.height:0})");
            }

            Vector2 framePos = frame.InverseTransformPoint(src.transform.position);
            var frameRect = frame.rect;
            // Blink period is 0.8 s, with the arrow shown for 0.5 s and hidden for 0.3 s; unscaled
            // time keeps it blinking while paused.
            bool blink = (Time.unscaledTime % 0.8f) < 0.5f;

            foreach (var (id, pos, alive) in VisibleRemotes)
            {
                if (!Markers.TryGetValue(id, out var m) || m.Dot == null)
                {
                    m = Create(id, src, frame);
                    Markers[id] = m;
                }

                // World x maps to image x and world z to image y; a remote 10 east and 5 north
                // gives (10,5,0), which becomes (30,15) if one unit is 3 px.
                Vector2 delta = frame.InverseTransformVector(imgRT.TransformVector(new Vector3(pos.x - local.x, pos.z - local.z, 0f)));
                // Offsets from the local dot's own anchoredPosition, since the clone starts with
                // the same anchors.
                m.DotRT.anchoredPosition = srcRT.anchoredPosition + delta;

                Vector2 target = framePos + delta;
                // A 2 px margin counts players right at the border as outside.
                bool inside = target.x > frameRect.xMin + 2f && target.x < frameRect.xMax - 2f &&
                              target.y > frameRect.yMin + 2f && target.y < frameRect.yMax - 2f;

                if (m.Dot.activeSelf != inside) m.Dot.SetActive(inside);

                if (inside)
                {
                    if (m.Arrow.activeSelf) m.Arrow.SetActive(false);
                    continue;
                }

                // Off-frame: point the edge arrow at them, hide the plain dot.
                Vector2 dir = target - framePos;
                // A near-zero direction would give no angle, so the arrow points up instead.
                if (dir.sqrMagnitude < 0.0001f) dir = Vector2.up;
                float tx = frameRect.width * 0.5f - EdgeInset;
                float ty = frameRect.height * 0.5f - EdgeInset;
                // smallest scale that drops the direction ray onto the inset rectangle border
                Vector2 c = frameRect.center;
                // Each scale is how far along dir the border of the inset rectangle lies on that
                // axis, allowing for the local dot being off-center. An axis with no movement gets
                // MaxValue so it never limits. Example: frame 200x200 centered at 0, framePos
                // (0,0), dir (300,100), tx=ty=93 gives sx=0.31 and sy=0.93, so the arrow sits at
                // (93,31).
                float sx = Mathf.Abs(dir.x) > 0.0001f ? (tx - Mathf.Sign(dir.x) * (framePos.x - c.x)) / Mathf.Abs(dir.x) : float.MaxValue;
                float sy = Mathf.Abs(dir.y) > 0.0001f ? (ty - Mathf.Sign(dir.y) * (framePos.y - c.y)) / Mathf.Abs(dir.y) : float.MaxValue;
                // Clamped at 0 so a local dot already past the inset border leaves the arrow on
                // the dot rather than behind it.
                Vector2 anchored = framePos + dir * Mathf.Max(0f, Mathf.Min(sx, sy));

                m.ArrowRT.anchoredPosition = anchored;
                // The V points along +y, so 90° is taken off the Atan2 angle (measured from +x) to
                // turn it toward dir.
                m.ArrowRT.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg - 90f);
                if (m.Arrow.activeSelf != blink) m.Arrow.SetActive(blink); // blink
            }
        }

        static bool FindMinimap()
        {
            // The cached minimap is reused until ClearAll resets it.
            if (_ui != null) return true;
            double now = NetManager.Now;
            if (now < _nextFind) return false;
            _nextFind = now + 2.0;
            var found = UnityEngine.Object.FindFirstObjectByType(Il2CppType.Of<UIMinimap>());
            _ui = found != null ? found.TryCast<UIMinimap>() : null;
            return _ui != null;
        }

        static Marker Create(ulong id, GameObject dotSrc, RectTransform frame)
        {
            var m = new Marker();
            // The color follows the current marker count, so after removals two live markers can
            // share a color; with four entries, a fifth marker gets cyan again.
            m.Color = Palette[Markers.Count % Palette.Length];

            var dot = UnityEngine.Object.Instantiate(dotSrc, frame);
            dot.name = "DRGSMP_RemoteDot_" + id;
            m.Dot = dot;
            m.DotRT = dot.GetComponent<RectTransform>();
            // Includes inactive children so every part of the cloned dot is tinted.
            foreach (var g in dot.GetComponentsInChildren<Graphic>(true)) g.color = m.Color;

            // A V-shaped arrow: two bars meeting at a common hinge.
            m.Arrow = new GameObject("DRGSMP_RemoteArrow_" + id, new Il2CppSystem.Type[] { Il2CppType.Of<RectTransform>() });
            m.ArrowRT = m.Arrow.GetComponent<RectTransform>();
            m.ArrowRT.SetParent(frame, false);
            m.ArrowRT.anchorMin = m.ArrowRT.anchorMax = new Vector2(0.5f, 0.5f);
            // Gives a 14x14 box around the hinge.
            m.ArrowRT.sizeDelta = new Vector2(ArrowLen * 2f, ArrowLen * 2f);
            Bar(m.ArrowRT, m.Color, +40f);
            Bar(m.ArrowRT, m.Color, -40f);
            // Stays hidden until the player is first off-frame.
            m.Arrow.SetActive(false);

            Plugin.Log.LogInfo($"[minimap] marker for {id} created");
            return m;
        }

        static void Bar(RectTransform parent, Color c, float angle)
        {
            var go = new GameObject("bar", new Il2CppSystem.Type[] { Il2CppType.Of<RectTransform>() });
            var rt = go.GetComponent<RectTransform>();
            rt.SetParent(parent, false);
            rt.sizeDelta = new Vector2(ArrowThick, ArrowLen);
            // Pivot on the top edge makes each bar rotate about its upper end, the hinge the two
            // bars share.
            rt.pivot = new Vector2(0.5f, 1f);
            // Places the hinge 3.5 px above the arrow's center, so both bars hang from it and form
            // a V pointing along +y.
            rt.anchoredPosition = new Vector2(0f, ArrowLen * 0.5f);
            rt.localRotation = Quaternion.Euler(0f, 0f, angle);
            var img = go.AddComponent<Image>();
            img.color = c;
            // Keeps the arrow from catching UI raycasts.
            img.raycastTarget = false;
        }

        static void Remove(ulong id)
        {
            if (!Markers.TryGetValue(id, out var m)) return;
            // Each Destroy is guarded separately, so one failure neither skips the other nor
            // leaves the dictionary entry.
            try { if (m.Dot != null) UnityEngine.Object.Destroy(m.Dot); } catch { }
            try { if (m.Arrow != null) UnityEngine.Object.Destroy(m.Arrow); } catch { }
            Markers.Remove(id);
        }

        static void ClearAll()
        {
            // Copies the keys because Remove modifies Markers.
            foreach (var id in new List<ulong>(Markers.Keys)) Remove(id);
            _ui = null;
        }
    }
}
