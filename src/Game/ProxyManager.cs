using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using DRGSMultiplayer.Net;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using Assets.Scripts.Data;

namespace DRGSMultiplayer.Game;

internal static partial class ProxyManager
{
    /// <summary>
    /// Seconds the shown pose trails the sender's estimated clock, so that two buffered samples
    /// usually bracket the render time.
    /// </summary>
    public const double InterpDelay = 0.1;
    /// <summary>
    /// Upper bound in seconds for projecting a pose past its sample along the sample's velocity.
    /// </summary>
    public const double MaxExtrapolate = 0.25;
    /// <summary>
    /// Seconds without an accepted sample after which Update hides the proxy.
    /// </summary>
    public const double StaleAfter = 2.0;

    /// <summary>
    /// One entry per remote id, created on the first state and dropped only by Remove or Clear.
    /// </summary>
    static readonly Dictionary<ulong, RemotePlayer> Remotes = new();

    /// <summary>
    /// Set once any clone attempt throws; from then on every proxy stays a capsule, and Update
    /// skips both clone upgrades and look application.
    /// </summary>
    static bool _cloneBroken;
    /// <summary>
    /// Exceptions counted by DrawLabels; at three, labels are no longer drawn.
    /// </summary>
    static int _labelErrors;

    // last look received per remote player — applied when their proxy is (re)created,
    // so a proxy that appears later still gets the right skin
    static readonly Dictionary<ulong, Look> Looks = new();

    /// <summary>
    /// Key joins only Guid and Name, so two looks that differ only in Dwarf compare as equal in
    /// every Key check.
    /// </summary>
    sealed class Look
    {
        public byte Dwarf;
        public string Name = "";
        public string Guid = "";
        public string Key => Guid + "|" + Name;
    }

    // --- snapshots ---

    public static void OnState(ulong id, PState s)
    {
        // A first sample creates the bookkeeping entry only; Update builds the visible object
        // later.
        if (!Remotes.TryGetValue(id, out var rp))
        {
            rp = new RemotePlayer { Id = id };
            Remotes[id] = rp;
            Plugin.Log.LogInfo($"[proxy] first state from {id}");
        }

        double now = NetManager.Now;
        // The sample's offset is the clock difference plus transit delay, e.g. sent at sender time
        // 100.00 and received at local 250.08 gives 150.08.
        double offs = now - s.T; // this sample: arrival = send time + clock offset
        // Taking the minimum follows the least delayed path; a slower sample raises the offset by
        // only 0.2% of the gap, so 150.08 with a 150.18 sample becomes 150.0802. A NaN offset
        // takes the first sample outright.
        if (double.IsNaN(rp.ClockOffset) || offs < rp.ClockOffset)
            rp.ClockOffset = offs; // snap to the fastest (least delayed) sample; smooth after
        else
            rp.ClockOffset += (offs - rp.ClockOffset) * 0.002;

        if (rp.Buffer.Count > 0)
        {
            var last = rp.Buffer[^1];
            // The offset has already been updated at this point, but a rejected sample leaves
            // Latest and LastRecv untouched, so a stream of old samples still lets the proxy go
            // stale.
            if (s.T <= last.T) return; // duplicate / reordered
            // teleport (level change / respawn / loading-screen) or a gap to reset the interpolation buffer
            if (s.Stage != last.Stage || s.InStage != last.InStage || (s.Pos - last.Pos).sqrMagnitude > 30f * 30f)
                rp.Buffer.Clear();
        }
        // If the stage or InStage changed, or the jump exceeds 30 units (squared compare against
        // 900), the buffer was just emptied, so Apply restarts from this sample instead of sliding
        // across the teleport.
        rp.Buffer.Add(s);
        // Apply normally prunes consumed samples; this cap of 64 only bounds growth while the
        // proxy is not being applied.
        if (rp.Buffer.Count > 64) rp.Buffer.RemoveAt(0);

        // Latest drives liveness, labels and the alive flag; LastRecv is local time, used against
        // StaleAfter.
        rp.Latest = s;
        rp.LastRecv = now;
    }

    internal static IEnumerable<RemotePlayer> All => Remotes.Values;

    /// <summary>
    /// Only proxies Update showed this frame are listed, at their interpolated position; alive
    /// means alive and not parked.
    /// </summary>
    internal static void CollectVisible(List<(ulong id, Vector3 pos, bool alive)> into)
    {
        into.Clear();
        foreach (var rp in Remotes.Values)
            if (rp.Visible && rp.Root != null)
                into.Add((rp.Id, rp.ShownPos, rp.Latest.Alive && !rp.Latest.Parked));
    }

    /// <summary>
    /// Also forgets the look, so the player must resend it before a new proxy gets a skin again.
    /// </summary>
    public static void Remove(ulong id)
    {
        if (!Remotes.TryGetValue(id, out var rp)) return;
        DestroyVisual(rp);
        Remotes.Remove(id);
        Looks.Remove(id);
        Plugin.Log.LogInfo($"[proxy] removed {id}");
    }

    public static void Clear()
    {
        // Unlike Remove, Looks is kept, so proxies rebuilt after new states arrive can still get
        // their skin.
        foreach (var rp in Remotes.Values) DestroyVisual(rp);
        Remotes.Clear();
    }

    static void DestroyVisual(RemotePlayer rp)
    {
        // Fields are nulled right away so the next Update rebuilds from scratch; a null LookShown
        // makes the look apply again.
        try { if (rp.Root != null) UnityEngine.Object.Destroy(rp.Root); } catch { }
        rp.Root = null; rp.Gfx = null; rp.Anim = null; rp.Visible = false; rp.LookShown = null;
    }

    static readonly Dictionary<string, SkinLoad> Loads = new();

    sealed class SkinLoad
    {
        public SkinData Data;
        public AsyncOperationHandle<GameObject> Handle;
        public bool Started, Failed;
    }

    public static void Update()
    {
        // Runs in its own try so a look-sync failure never stops proxy movement below.
        try { TickLook(NetManager.Now); }
        catch (Exception e) { Plugin.Log.LogError("[proxy] look: " + e); }

        // Outside a stage, or without a local player, proxy objects are destroyed rather than
        // hidden, so on return they are rebuilt from the current local visuals.
        if (!GameRefs.InStage || GameRefs.Player == null)
        {
            foreach (var rp in Remotes.Values)
                if (rp.Root != null) DestroyVisual(rp);
            return;
        }

        int stage = GameRefs.StageIndex;
        double now = NetManager.Now;

        foreach (var rp in Remotes.Values)
        {
            // stale (not ticking — they left the game or crashed) or in a different level
            bool live = rp.Buffer.Count > 0 && now - rp.LastRecv < StaleAfter
                        && rp.Latest.InStage && rp.Latest.Stage == stage;
            // Live means a buffered sample younger than 2 s and the same stage as ours; a sample
            // 2.5 s old hides the proxy but keeps its object for reuse.
            if (!live)
            {
                if (rp.Root != null && rp.Root.activeSelf) rp.Root.SetActive(false);
                rp.Visible = false;
                continue;
            }

            if (rp.Root == null) Create(rp);
            if (rp.Root == null) continue;

            // A capsule proxy retries cloning at most once a second, since UpgradeToClone pushes
            // NextCloneTry forward first.
            if (!rp.IsClone && !_cloneBroken && now >= rp.NextCloneTry) UpgradeToClone(rp, now);
            // The stored look is applied only when its Key differs from what the proxy shows,
            // paced by NextLookTry.
            if (!_cloneBroken && now >= rp.NextLookTry && Looks.TryGetValue(rp.Id, out var want)
                && rp.LookShown != want.Key) ApplyLook(rp, want, now);

            if (!rp.Root.activeSelf) rp.Root.SetActive(true);
            rp.Visible = true;
            // Positioning runs after activation, on every visible proxy.
            Apply(rp, now);
        }
    }

    static void Apply(RemotePlayer rp, double now)
    {
        // The prune below drops front samples while the second is at or before target, keeping at
        // least two, so afterwards buf[0] <= target < buf[1] whenever the data allows; samples
        // 99.95, 100.00 and 100.05 with target 100.02 leave a = 100.00 and b = 100.05.
        var buf = rp.Buffer;
        // Local now minus the offset gives the sender's current time, minus the delay; now 250.20
        // with offset 150.08 gives target 100.02.
        double target = now - rp.ClockOffset - InterpDelay;

        // find interpolation interval + prune consumed samples
        while (buf.Count > 2 && buf[1].T <= target) buf.RemoveAt(0);

        Vector3 pos;
        float yaw;
        PState anim;
        var a = buf[0];
        // With one sample or a target before the first sample the pose is held; it is projected
        // forward only when a lone sample is already in the past.
        if (buf.Count == 1 || target <= a.T)
        {
            if (target > a.T && buf.Count == 1)
            {
                // A target 0.4 s past the sample moves it by only 0.25 s of velocity.
                float d = (float)Math.Min(target - a.T, MaxExtrapolate);
                pos = a.Pos + a.Vel * d;
                yaw = a.Yaw;
                anim = a;
            }
            else
            {
                pos = a.Pos; yaw = a.Yaw; anim = a;
            }
        }
        else
        {
            var b = buf[1];
            // Reachable only with exactly two samples, since the prune keeps b after target
            // whenever more remain.
            if (target >= b.T)
            {
                float d = (float)Math.Min(target - b.T, MaxExtrapolate);
                pos = b.Pos + b.Vel * d;
                yaw = b.Yaw;
                anim = b;
            }
            else
            {
                // t is the fraction of the interval already passed, here (100.02 - 100.00) / 0.05
                // = 0.4; the floor of 1e-4 s guards the division. LerpAngle takes the short way,
                // so 350 to 10 passes through 0.
                float t = (float)((target - a.T) / Math.Max(1e-4, b.T - a.T));
                pos = Vector3.LerpUnclamped(a.Pos, b.Pos, t);
                yaw = Mathf.LerpAngle(a.Yaw, b.Yaw, t);
                // Animation follows the upcoming sample rather than blending.
                anim = b;
            }
        }

        // Kept for CollectVisible and DrawLabels, which read it instead of the transform.
        rp.ShownPos = pos;
        rp.Root.transform.position = pos;
        // Only the gfx child turns, and only about the vertical axis; the root carries position.
        if (rp.Gfx != null) rp.Gfx.rotation = Quaternion.Euler(0f, yaw, 0f);

        if (rp.Anim != null)
        {
            try
            {
                // drive the proxy's animator from the synced speed/idle state
                rp.Anim.SetFloat(WalkPlayerAnimator.ID_MOVESPEED, anim.MoveSpeed);
                rp.Anim.SetBool(WalkPlayerAnimator.ID_IDLE, anim.Idle);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[proxy] animator params failed, disabling anim sync: " + e.Message);
                // Disables animation sync for this proxy only, until a new clone sets Anim again.
                rp.Anim = null;
            }
        }
    }

    // --- visuals ---

    static void Create(RemotePlayer rp)
    {
        // The name is only used in the log lines.
        string name = NetManager.Instance.Peers.TryGetValue(rp.Id, out var peer) ? peer.Name : rp.Id.ToString();

        // Root holds position and gfx holds yaw and the visuals; SetParent with false keeps gfx at
        // the root's origin.
        var root = new GameObject("DRGSMP_Proxy_" + rp.Id);
        rp.Root = root;
        var gfx = new GameObject("gfx");
        gfx.transform.SetParent(root.transform, false);
        rp.Gfx = gfx.transform;

        // An exception disables cloning for all proxies, while a false result (e.g. local visuals
        // not ready yet) only falls back to a capsule that UpgradeToClone retries.
        if (!_cloneBroken)
        {
            try
            {
                if (TryBuildClone(rp))
                {
                    rp.IsClone = true;
                    Plugin.Log.LogInfo($"[proxy] created clone proxy for {name}");
                    return;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("[proxy] clone failed, falling back to capsules: " + e);
                _cloneBroken = true;
            }
        }
        try
        {
            BuildCapsule(rp);
            Plugin.Log.LogInfo($"[proxy] created capsule proxy for {name}");
        }
        catch (Exception e) { Plugin.Log.LogError("[proxy] capsule failed: " + e); }
    }

    static void UpgradeToClone(RemotePlayer rp, double now)
    {
        // Set before any attempt so every early return still waits a second.
        rp.NextCloneTry = now + 1.0;
        // The capsule stays until the clone succeeds, so the proxy never shows nothing in between.
        var oldCapsule = rp.Gfx != null ? rp.Gfx.Find("capsule") : null;
        try
        {
            if (!TryBuildClone(rp)) return;
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("[proxy] clone retry failed, keeping capsules: " + e);
            _cloneBroken = true;
            return;
        }
        rp.IsClone = true;
        if (oldCapsule != null) UnityEngine.Object.Destroy(oldCapsule.gameObject);
        Plugin.Log.LogInfo($"[proxy] capsule proxy for {rp.Id} replaced by a dwarf clone");
    }

    // Instantiates the local player's visuals as a display-only clone under rp.Gfx,
    // stripped of all game scripts.
    static bool TryBuildClone(RemotePlayer rp)
    {
        var player = GameRefs.Player;
        if (player == null) return false;
        var playerTr = player.transform;
        var gfx = player.gfxContainer;
        var ctl = player.SkinController;
        var skin = ctl != null ? ctl.ActiveSkin : null;
        // not available yet — retried, capsule meanwhile
        if (gfx == null)
        {
            if (!rp.CloneWarned)
            {
                rp.CloneWarned = true;
                Plugin.Log.LogWarning("[proxy] local gfxContainer not available yet; capsule until it is");
            }
            return false;
        }

        // First try the active skin; if its meshes use bones outside the skin object,
        // TryCloneInto declines and the whole gfxContainer is cloned instead.
        if (skin != null)
        {
            // The skin copy is posed relative to the gfxContainer using the skin's own transform.
            if (TryCloneInto(rp, skin.gameObject, gfx, playerTr, skin.transform, out _))
                return true;
            Plugin.Log.LogWarning("[proxy] skin clone references bones outside the skin; trying gfxContainer clone");
        }
        else if (!rp.CloneWarned)
        {
            rp.CloneWarned = true;
            Plugin.Log.LogWarning($"[proxy] local skin not available (controller={ctl != null}); trying gfxContainer clone");
        }
        // Passing gfx as the pose reference marks the copy as already in gfx space.
        return TryCloneInto(rp, gfx.gameObject, gfx, playerTr, gfx, out _);
    }

    // Instantiates src (the skin or gfxContainer), strips scripts, parents it under rp.Gfx
    // and copies the pose of poseRef. Declines when the renderers' root bones are not
    // under src (parented outside the mesh).
    static bool TryCloneInto(RemotePlayer rp, GameObject src, Transform gfx, Transform playerTr, Transform poseRef, out GameObject made)
    {
        made = null;
        var holder = new GameObject("DRGSMP_CloneHolder");
        // Under an inactive parent the instantiated scripts are neither awakened nor enabled
        // before Strip removes them.
        holder.SetActive(false); // inactive while instantiating and stripping
        GameObject clone = null;
        try
        {
            clone = UnityEngine.Object.Instantiate(src, holder.transform);
            clone.name = "skin";
            Strip(clone);

            var cloneTr = clone.transform;
            // skinned meshes whose root bone lies outside the clone can't be shown on their own;
            // declines this attempt only — the caller falls back to the gfxContainer
            var skinned = clone.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            var allRend = clone.GetComponentsInChildren<Renderer>(true);
            foreach (var smr in skinned)
            {
                var rb = smr.rootBone;
                // Destroying the holder also destroys the clone still parented under it.
                if (rb != null && !rb.IsChildOf(cloneTr)) { UnityEngine.Object.Destroy(holder); return false; }
            }
            if (allRend.Length == 0)
            {
                Plugin.Log.LogWarning("[proxy] clone has no renderers");
                UnityEngine.Object.Destroy(holder);
                return false;
            }

            // final pose: pose-transform space -> gfx-local space (gfx is the proxy's
            // yaw-only container, so this maps in gfx-space the clone is parented into)
            rp.Gfx.localPosition = gfx.position - playerTr.position;
            // The proxy's Gfx copies the local gfxContainer's offset from the player root; the
            // clone's own pose is then expressed relative to the gfxContainer.
            Vector3 cPos = Vector3.zero;
            var cRot = Quaternion.identity;
            var cScale = Vector3.one;
            // cloning the gfxContainer: already in gfx-space
            if (poseRef == gfx)
                cScale = gfx.lossyScale;
            else if (poseRef != null)
            {
                // Position goes through InverseTransformPoint and rotation is made relative; scale
                // is a per-axis ratio, so a skin at lossy scale 2 under a gfxContainer at 2 gets
                // local scale 1.
                cPos = gfx.InverseTransformPoint(poseRef.position);
                cRot = Quaternion.Inverse(gfx.rotation) * poseRef.rotation;
                var ps = poseRef.lossyScale;
                var gs = gfx.lossyScale;
                cScale = new Vector3(Div(ps.x, gs.x), Div(ps.y, gs.y), Div(ps.z, gs.z));
            }
            // With false the local values set next are used as given; the clone now leaves the
            // inactive holder for the active proxy.
            cloneTr.SetParent(rp.Gfx, false);
            cloneTr.localPosition = cPos;
            cloneTr.localRotation = cRot;
            cloneTr.localScale = cScale;
            clone.SetActive(true);

            var anim = clone.GetComponentInChildren<Animator>(true);
            if (anim != null)
            {
                // Each setting has its own try so one failure does not skip the rest; root motion
                // off keeps the animator from moving the proxy against Apply, and AlwaysAnimate
                // keeps it animating off screen.
                try { anim.applyRootMotion = false; } catch { }
                try { anim.fireEvents = false; } catch { }
                try { anim.cullingMode = AnimatorCullingMode.AlwaysAnimate; } catch { }
                rp.Anim = anim;
            }
            UnityEngine.Object.Destroy(holder); // the clone has been moved out, only the empty holder goes
            made = clone;
            return true;
        }
        catch
        {
            // Cleans up both objects, then rethrows so the caller sees the failure.
            try { if (clone != null) UnityEngine.Object.Destroy(clone); } catch { }
            try { UnityEngine.Object.Destroy(holder); } catch { }
            throw; // TryBuildClone's caller logs it + switches to capsules
        }
    }

    /// <summary>
    /// Returns a unchanged when b is within 1e-5 of zero, so Div(3, 0) is 3.
    /// </summary>
    static float Div(float a, float b) => Mathf.Abs(b) < 1e-5f ? a : a / b;

    static void Strip(GameObject clone)
    {
        // remove every MonoBehaviour
        foreach (var mb in clone.GetComponentsInChildren<MonoBehaviour>(true))
        {
            // DestroyImmediate removes the script within this call, before the component passes
            // below run.
            try { UnityEngine.Object.DestroyImmediate(mb); } catch { }
        }
        // then every other component except transforms, renderers, mesh filters and
        // animators; the second pass catches what the first one left behind
        for (int pass = 0; pass < 2; pass++)
        {
            foreach (var c in clone.GetComponentsInChildren<Component>(true))
            {
                // A component destroyed earlier in the same pass shows up as null here.
                if (c == null) continue;
                // TryCast returns null when the component is not of that type, so only the kept
                // kinds skip destruction.
                if (c.TryCast<Transform>() != null) continue;
                if (c.TryCast<SkinnedMeshRenderer>() != null) continue;
                if (c.TryCast<MeshRenderer>() != null) continue;
                if (c.TryCast<MeshFilter>() != null) continue;
                if (c.TryCast<Animator>() != null) continue;
                try { UnityEngine.Object.DestroyImmediate(c); } catch { }
            }
        }
    }

    static void BuildCapsule(RemotePlayer rp)
    {
        var cap = GameObject.CreatePrimitive(PrimitiveType.Capsule);
        cap.name = "capsule";
        // Removing the collider keeps the proxy from physically blocking anything.
        try { var col = cap.GetComponent<Collider>(); if (col != null) UnityEngine.Object.DestroyImmediate(col); } catch { }
        cap.transform.SetParent(rp.Gfx, false);
        // The primitive capsule is 2 units tall and centred on its origin, so raising it 1 unit
        // puts its base at the proxy's feet.
        cap.transform.localPosition = new Vector3(0f, 1f, 0f);
        cap.transform.localScale = new Vector3(0.8f, 1f, 0.8f);

        // unlit URP material (fallback: lit, then sprite shader; hidden if none is found)
        try
        {
            var r = cap.GetComponent<Renderer>();
            var shader = Shader.Find("Universal Render Pipeline/Unlit")
                      ?? Shader.Find("Universal Render Pipeline/Lit")
                      ?? Shader.Find("Sprites/Default");
            if (r != null && shader != null)
            {
                var col = new Color(1f, 0.6f, 0.1f);
                var mat = new Material(shader);
                // _BaseColor covers the URP shaders, while mat.color covers shaders that use the
                // main color property.
                if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", col);
                mat.color = col;
                r.material = mat;
            }
            else if (r != null) r.enabled = false;
        }
        catch { }
        // Marks the proxy as a capsule, which makes Update keep retrying the clone.
        rp.IsClone = false;
    }

    // --- skins ---

    // Sends our look (skin dwarf + name + addressables guid) when it changes, after a peer
    // joins, and otherwise every ten seconds.
    static void TickLook(double now)
    {
        // Handlers are attached once and never removed; a disconnect wipes stored looks and forces
        // a resend.
        var nm = NetManager.Instance;
        if (!_lookHooked)
        {
            _lookHooked = true;
            nm.OnMessage += OnLookMessage;
            // force a send when a peer joins so they get our look
            nm.OnPeerJoined += (_) => _lookDirty = true;
            nm.OnDisconnected += (_) => { Looks.Clear(); _sentLook = null; };
        }
        if (!Session.Active) return;
        var player = GameRefs.Player;
        var ctl = player != null ? player.SkinController : null;
        var sd = ctl != null ? ctl.ActiveSkinData : null;
        if (sd == null) return;
        var look = new Look { Dwarf = (byte)sd.Dwarf, Name = sd.name ?? "", Guid = GuidOf(sd) };
        // Sends when the Key changed, a peer joined, or 10 s passed; a change only in Dwarf does
        // not count as changed.
        if (look.Key == _sentLook && !_lookDirty && now < _nextLookSend) return;
        _sentLook = look.Key;
        _lookDirty = false;
        _nextLookSend = now + 10.0; // periodic re-send: lets peers that joined after catch up
        ulong me = nm.LocalId;
        var pkt = Packet.Build(MsgType.PlayerLook, (w) => WriteLook(w, me, look));
        // The host sends to everyone, while a guest sends to the host, which relays it in
        // OnLookMessage; being unreliable, losses are covered by the periodic resend.
        if (nm.IsHost) nm.Broadcast(pkt, reliable: false);
        else nm.SendToHost(pkt, reliable: false);
    }

    static bool _lookHooked;
    static bool _lookDirty;
    static string _sentLook;
    static double _nextLookSend;

    /// <summary>
    /// Field order must match OnLookMessage's reads: id, dwarf byte, then two length-prefixed
    /// strings.
    /// </summary>
    static void WriteLook(BinaryWriter w, ulong owner, Look l)
    {
        w.Write(owner);
        w.Write(l.Dwarf);
        w.Write(l.Name);
        w.Write(l.Guid);
    }

    static string GuidOf(SkinData sd)
    {
        // An empty guid, either missing or after a failure, makes FindSkin match by dwarf and name
        // only.
        try { return sd.PrefabRef?.AssetGUID ?? ""; } catch { return ""; }
    }

    static void OnLookMessage(ulong from, byte type, BinaryReader r)
    {
        // The handler sees every message type, so all others are ignored here.
        if (type != (byte)MsgType.PlayerLook) return;
        try
        {
            var nm = NetManager.Instance;
            ulong owner = r.ReadUInt64();
            var look = new Look
            {
                Dwarf = r.ReadByte(),
                Name = r.ReadString(),
                Guid = r.ReadString(),
            };
            // host fans any guest's look out to the rest
            if (nm.IsHost)
            {
                // The host replaces the owner with the sender's id, then relays to everyone except
                // the sender.
                owner = from; // trust the connection, not the payload
                nm.Broadcast(Packet.Build(MsgType.PlayerLook, (w) => WriteLook(w, owner, look)), reliable: false, except: from);
            }
            // Looks without an owner, or our own relayed back, are not stored.
            if (owner == 0 || owner == nm.LocalId) return;
            // An unchanged Key stores nothing, so repeated periodic resends are no-ops.
            if (Looks.TryGetValue(owner, out var prev) && prev.Key == look.Key) return;
            Looks[owner] = look;
            Plugin.Log.LogInfo($"[proxy] look of {owner}: {(EDwarf)look.Dwarf} skin '{look.Name}' ({look.Guid})");
            // the proxy is built/retried from Update with this look
        }
        catch (Exception e) { Plugin.Log.LogError($"[proxy] look message from {from}: {e}"); }
    }

    // matches by prefab guid first, otherwise by (dwarf, name)
    static SkinData FindSkin(PlayerSkinController ctl, Look look)
    {
        // A guid match returns at once; otherwise the first skin with the same dwarf and name is
        // used.
        var list = ctl.skinLibrary != null ? ctl.skinLibrary.Skins : null;
        if (list == null) return null;
        SkinData byName = null;
        for (int i = 0; i < list.Count; i++)
        {
            var sd = list[i];
            if (sd == null) continue;
            if (look.Guid.Length > 0 && GuidOf(sd) == look.Guid) return sd;
            if (byName == null && (byte)sd.Dwarf == look.Dwarf && sd.name == look.Name) byName = sd;
        }
        return byName;
    }

    // copies the local skin's rendering layer mask onto every renderer of the clone
    static void CopyLighting(PlayerSkinController ctl, GameObject clone)
    {
        try
        {
            uint mask;
            var mr = ctl.MeshRenderers;
            // The mask comes from the first mesh renderer of the local controller; without one
            // nothing changes.
            if (mr != null && mr.Length > 0 && mr[0] != null) mask = mr[0].renderingLayerMask;
            else return;
            foreach (var r in clone.GetComponentsInChildren<Renderer>(true))
                r.renderingLayerMask = mask;
        }
        catch (Exception e) { Plugin.Log.LogWarning("[proxy] copying the rendering layer mask failed: " + e.Message); }
    }

    // --- name labels ---

    public static void DrawLabels()
    {
        // Labels stop after three failures; Update's visibility decides which proxies get one.
        if (_labelErrors >= 3 || Remotes.Count == 0) return;
        try
        {
            var cam = Camera.main;
            if (cam == null) return;
            foreach (var rp in Remotes.Values)
            {
                if (!rp.Visible || rp.Root == null) continue;
                // Drawn 2.2 units above the proxy; a non-positive z means the point is behind the
                // camera.
                Vector3 sp = cam.WorldToScreenPoint(rp.ShownPos + Vector3.up * 2.2f);
                if (sp.z <= 0f) continue;
                string name = NetManager.Instance.Peers.TryGetValue(rp.Id, out var p) ? p.Name : rp.Id.ToString();
                // Hp is a fraction, so 0.734 shows as 73%; "(down)" appears only when Alive is
                // false and Revive.IsDowned also returns false.
                string info = $"{name}  {Mathf.RoundToInt(rp.Latest.Hp * 100f)}%"
                              + (rp.Latest.Alive || Revive.IsDowned(rp.Id) ? "" : " (down)")
                              + Revive.ProxyLabel(rp.Id);
                // GUI y runs top-down, so a screen point (500, 300) on a 1080-pixel screen gives
                // Rect(420, 768, 160, 24), centred on the point.
                GUI.Label(new Rect(sp.x - 80f, Screen.height - sp.y - 12f, 160f, 24f), info);
            }
        }
        catch (Exception e)
        {
            // Only the third failure logs, and labels stay off from then on.
            if (++_labelErrors >= 3) Plugin.Log.LogWarning("[proxy] disabling name labels: " + e.Message);
        }
    }
}
