/*
 * Attributes kills on the server and drives a local heal flash. Harmony prefixes on the
 * PlayerHealth health and killer SyncVar setters, and on three bump RPC handlers, feed per-body
 * KillAttribution records keyed by Unity instance ID. Resolve later consumes the record for a
 * death and returns the credited player ID, or -1. KillAttribution pairs a lethal health write
 * with a killer write from the same frame, and otherwise falls back to the latest attacker within
 * a time window. KillHealFlash is a single overlay that waits until a local heal matches a live,
 * spawned body, then pulses the screen edges.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using FishNet.Object;
using HarmonyLib;
using UnityEngine;

namespace StraftatDeathmatch
{
    internal static class KillCredit
    {
        /// <summary>
        /// One record per victim body, keyed by GetInstanceID. Only Resolve or Reset removes an
        /// entry.
        /// </summary>
        private static readonly Dictionary<int, KillAttribution> Bodies =
            new Dictionary<int, KillAttribution>();
        /// <summary>
        /// Set only when both setter patches succeed. Resolve uses it to choose between these
        /// records and PlayerLookup.FindKiller.
        /// </summary>
        private static bool _available;
        /// <summary>
        /// Limits Warn to logging the first hook failure. It is never cleared.
        /// </summary>
        private static bool _warned;

        public static void Apply(Harmony harmony)
        {
            try
            {
                MethodInfo health = AccessTools.Method(typeof(PlayerHealth), "sync___set_value_health",
                    new Type[] { typeof(float), typeof(bool) }, null);
                MethodInfo killer = AccessTools.Method(typeof(PlayerHealth), "sync___set_value_killer",
                    new Type[] { typeof(Transform), typeof(bool) }, null);
                // Both setters are required. Throwing here reaches the catch, which leaves
                // _available false and returns before any bump patch is tried.
                if (health == null || killer == null)
                    throw new MissingMethodException("PlayerHealth health/killer SyncVar setters");
                harmony.Patch(health,
                    prefix: new HarmonyMethod(typeof(KillCredit), nameof(BeforeHealth)));
                harmony.Patch(killer,
                    prefix: new HarmonyMethod(typeof(KillCredit), nameof(BeforeKiller)));
                _available = true;
            }
            catch (Exception ex)
            {
                DeathmatchPlugin.Log?.LogWarning("[Kill] lethal-hit tracking unavailable, kills use the " +
                    "victim's last recorded hit: " + ex.GetType().Name + " - " + ex.Message);
                return;
            }
            // Gun, grabbed-prop and melee pushes use separate ServerRpcs and can be lethal without
            // changing the body's health/killer SyncVars.
            foreach (Type type in new[] { typeof(RepulsiveGun), typeof(PlayerPickup), typeof(PhysicsProp) })
            {
                // Each type is patched independently, so a missing handler on one type only drops
                // that type's pushes as hits.
                try
                {
                    MethodInfo rpc = AccessTools.DeclaredMethod(type,
                        "RpcLogic___BumpPlayerServer_1076951378",
                        new Type[] { typeof(Vector3), typeof(float), typeof(PlayerHealth) }, null);
                    if (rpc == null) throw new MissingMethodException(type.Name, "BumpPlayerServer RPC logic");
                    harmony.Patch(rpc, prefix: new HarmonyMethod(typeof(KillCredit), nameof(BeforeBump)));
                }
                catch (Exception ex)
                {
                    DeathmatchPlugin.Log?.LogWarning("[Kill] " + type.Name +
                        " pushes will not count as hits: " + ex.GetType().Name + " - " + ex.Message);
                }
            }
        }

        public static void Reset() { Bodies.Clear(); }
        /// <summary>
        /// Hooks record nothing unless patching succeeded, this instance is the server and the mode
        /// is active locally.
        /// </summary>
        private static bool Tracking { get { return _available && PlayerLookup.IsServer && ScoreKeeper.ModeActiveLocally(); } }
        private static KillAttribution For(PlayerHealth health)
        {
            // The first touch of a body creates its record, with the victim ID read from the
            // body's player values. That ID lets self-hits and self-kills be ignored later.
            int key = health.GetInstanceID(); KillAttribution a;
            if (!Bodies.TryGetValue(key, out a))
                Bodies[key] = a = new KillAttribution(PlayerLookup.GetPlayerId(health.sync___get_value_playerValues()));
            return a;
        }
        private static void BeforeHealth(PlayerHealth __instance, float __0, bool __1)
        {
            // Writes whose bool argument is false are ignored.
            if (!__1 || !Tracking) return;
            try
            {
                // As a prefix, this runs before the setter, so the field still holds the pre-write
                // health for comparison with the incoming value.
                float old = __instance.sync___get_value_health();
                bool known = Bodies.ContainsKey(__instance.GetInstanceID());
                // Without an existing record, only a lethal health write starts a new one.
                if (!known && (old <= 0f || __0 > 0f)) return;
                For(__instance).HealthWritten(old, __0, Time.frameCount, Time.time);
            }
            catch (Exception ex) { Warn(ex); }
        }
        private static void BeforeKiller(PlayerHealth __instance, Transform __0, bool __1)
        {
            if (!__1 || !Tracking) return;
            // Killer writes and bumps always create a record, even without damage.
            try { For(__instance).KillerWritten(PlayerLookup.GetKillerId(__0), Time.frameCount, Time.time); }
            catch (Exception ex) { Warn(ex); }
        }
        private static void BeforeBump(NetworkBehaviour __instance, PlayerHealth __2)
        {
            if (__2 == null || !Tracking) return;
            try { For(__2).Attacked(PlayerLookup.GetOwnerId(__instance), Time.frameCount, Time.time); }
            catch (Exception ex) { Warn(ex); }
        }
        private static void Warn(Exception ex)
        {
            // Prevents a per-frame exception from flooding the log.
            if (_warned) return; _warned = true;
            DeathmatchPlugin.Log?.LogWarning("[Kill] lethal-hit tracking failed: " + ex.GetType().Name + " - " + ex.Message);
        }

        public static int Resolve(PlayerHealth health)
        {
            // Without the setter hooks no records exist, so the existing lookup decides.
            if (!_available) return PlayerLookup.FindKiller(health); // safe fallback if hook failed
            if ((object)health == null) return -1;
            int key = health.GetInstanceID();
            KillAttribution a;
            // A death with no record, or with no recorded transition from positive to non-positive
            // health, earns no credit.
            if (!Bodies.TryGetValue(key, out a) || !a.Dead)
            {
                DeathmatchPlugin.Log?.LogWarning("[Kill] no lethal damage was recorded for this death; no credit given");
                return -1;
            }
            // Removing the record before crediting means each death is credited at most once. A
            // later death of the same body starts a new record.
            Bodies.Remove(key);
            return a.Credit(DeathmatchPlugin.LastHitCredit.Value);
        }
    }

    internal sealed class KillAttribution
    {
        /// <summary>
        /// Player ID of the victim. It is never credited as killer or attacker.
        /// </summary>
        private readonly int _victim;
        public int Killer { get; private set; } = -1;
        public KillAttribution(int victim) { _victim = victim; }
        public bool Dead { get; private set; }
        private float _lethalTime;
        private float _attackTime;
        /// <summary>
        /// True when the most recent write to this body was a killer write, with _frame holding
        /// that write's frame.
        /// </summary>
        private bool _killerLast;
        /// <summary>
        /// Set when death was detected but no killer write had yet arrived in the lethal frame.
        /// </summary>
        private bool _pending;
        private int _frame = -1;
        private int _killer = -1;
        private int _lethalFrame = -1;
        private int _attacker = -1;

        public void KillerWritten(int killer, int frame, float time)
        {
            // Completes a pending death: only a killer write in the same frame as the lethal
            // health write is taken as the killer.
            if (_pending && frame == _lethalFrame)
            { Killer = killer; _pending = false; }
            _killerLast = true;
            _killer = killer;
            _frame = frame;
            // A killer write also counts as a hit, so it can serve as the fallback attacker.
            Attacked(killer, frame, time); // the killer writer is the hit path
        }
        public void Attacked(int attacker, int frame, float time)
        {
            // Negative IDs and self-hits are dropped. After death, only hits in the lethal frame
            // still update the attacker, so post-mortem hits cannot steal credit.
            if (attacker < 0 || attacker == _victim || Dead && frame != _lethalFrame) return;
            _attacker = attacker;
            _attackTime = time;
        }
        public void HealthWritten(float before, float after, int frame, float time)
        {
            // Only the first drop from positive to non-positive health marks death. Later writes,
            // including revival, leave Dead and the lethal frame unchanged.
            if (!Dead && before > 0f && after <= 0f)
            {
                Dead = true;
                _lethalFrame = frame; _lethalTime = time;
                // A killer write in the lethal frame is authoritative. If it has not arrived yet,
                // take the next one written in that same frame.
                if (_killerLast && _frame == frame) Killer = _killer;
                else _pending = true;
            }
            // Any health write ends the killer-first ordering, so a killer write from an earlier
            // write in the same frame is not reused.
            _killerLast = false;
            _frame = frame;
        }
        public int Credit(float window)
        {
            if (!Dead) return -1;
            // A valid paired killer wins even if several shotgun pellets hit. Direct bumps have no
            // paired killer setter, so blank/invalid killers can fall back to recent attack records.
            if (Killer >= 0 && Killer != _victim) return Killer;
            // Fallback example: window 3, last attack at 10.0 and lethal at 12.5 gives 2.5, which
            // is within 3, so the attacker is credited. A NaN or non-positive window, or no
            // recorded attacker, yields -1.
            if (!(window > 0f) || _attacker < 0 || !(_lethalTime - _attackTime <= window)) return -1;
            return _attacker;
        }
    }

    // Universal feedback that is deliberately not a damage-direction vignette: a soft green,
    // edge-only screen pulse whenever the server confirms this client's own heal.
    internal sealed class KillHealFlash : MonoBehaviour
    {
        /// <summary>
        /// Total pulse length and fade-in length, in unscaled seconds. The fade-out takes the
        /// remaining 0.4 s.
        /// </summary>
        private const float Duration = 0.45f, Attack = 0.05f;
        /// <summary>
        /// The single live instance that the static Show and Clear act on.
        /// </summary>
        private static KillHealFlash _instance;
        private Canvas _canvas;
        private UnityEngine.UI.RawImage _image;
        private Texture2D _texture;
        private GameObject _body;
        private float _started;
        private int _pendingPlayer = -1;
        private int _pendingBody = -1;
        private float _pendingUntil;

        private void Awake()
        {
            _instance = this;
            _canvas = gameObject.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order keeps the overlay above most other canvases.
            _canvas.sortingOrder = 900;
            var root = new GameObject("Soft green screen edges", typeof(RectTransform));
            root.transform.SetParent(transform, false);
            var rect = root.GetComponent<RectTransform>();
            rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one; rect.offsetMin = rect.offsetMax = Vector2.zero;
            _image = root.AddComponent<UnityEngine.UI.RawImage>();
            _image.raycastTarget = false;
            _texture = CreateGradient();
            _image.texture = _texture;
            // Starts hidden. Only TryShowPending enables the canvas, and Update or Clear disable
            // it.
            _canvas.enabled = false;
        }

        private static Texture2D CreateGradient()
        {
            const int Size = 128;
            var t = new Texture2D(Size, Size, TextureFormat.RGBA32, false)
                { name = "Deathmatch heal edge gradient", hideFlags = HideFlags.HideAndDontSave,
                  wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            var pixels = new Color[Size * Size];
            for (int x = 0; x < Size; x++) for (int y = 0; y < Size; y++)
            {
                float nx = x / (float)(Size - 1), ny = y / (float)(Size - 1);
                float edge = Mathf.Min(Mathf.Min(nx, 1f - nx), Mathf.Min(ny, 1f - ny));
                // Alpha depends on the distance to the nearest edge in normalized units. At the
                // edge, alpha is 1. At 0.06 it is (1 - 0.5) squared, which is 0.25. From 0.12
                // inward it is 0.
                float a = Mathf.Clamp01(1f - edge / 0.12f); a *= a; // transparent middle
                pixels[x * Size + y] = new Color(1f, 1f, 1f, a);
            }
            t.SetPixels(pixels); t.Apply(false, true); return t;
        }

        internal static void Show(int playerId, int bodyId)
        {
            // Heals for other players are ignored. Only the latest request is kept, and it
            // overwrites any earlier pending one.
            if (_instance == null || playerId < 0 || playerId != PlayerLookup.LocalPlayerId) return;
            // Server SyncVar order is not guaranteed: health can briefly be healthy before owner
            // is applied. Remember the exact pair and reveal it once both become true.
            _instance._pendingPlayer = playerId; _instance._pendingBody = bodyId;
            // The pending pair expires after 0.75 s of unscaled time if it never resolves.
            _instance._pendingUntil = Time.unscaledTime + 0.75f;
            _instance.TryShowPending();
        }

        private void TryShowPending()
        {
            if (_pendingPlayer < 0) return;
            if (Time.unscaledTime >= _pendingUntil || _pendingPlayer != PlayerLookup.LocalPlayerId)
            { _pendingPlayer = -1; return; }
            GameObject go = PlayerLookup.FindBody(_pendingPlayer);
            var net = go != null ? go.GetComponent<FishNet.Object.NetworkObject>() : null;
            // A missing, mismatched or unspawned body leaves the request pending so that a later
            // Update can retry.
            if (net == null || net.ObjectId != _pendingBody || !net.IsSpawned) return; // old body, not our heal
            var health = go.GetComponent<PlayerHealth>();
            if (health == null) return;
            // A body that is inactive, killed or at zero health drops the request instead of
            // waiting.
            if (!go.activeInHierarchy || health.sync___get_value_isKilled() ||
                health.sync___get_value_health() <= 0f) { _pendingPlayer = -1; return; } // hidden/transient state
            _pendingPlayer = -1;
            // When already visible, starting Attack seconds back skips the fade-in, so a retrigger
            // jumps straight to peak brightness.
            _body = go; _started = Time.unscaledTime - (_canvas.enabled ? Attack : 0f);
            // A fresh flash may quietly take over during its shortened fade-out. Reset the colour
            // only when beginning from an invisible canvas, avoiding an opaque one-frame pulse.
            if (!_canvas.enabled) _image.color = new Color(.58f, 1f, .72f, 0f);
            _canvas.enabled = true;
        }

        private void Update()
        {
            // Never allow a stale overlay, or its RawImage center, to remain above pause / victory screens.
            if (PauseManager.Instance != null && (PauseManager.Instance.inMainMenu || PauseManager.Instance.inVictoryMenu))
            { Clear(); return; }
            // Called every frame to resolve requests that arrived before their body was ready.
            TryShowPending();
            if (!_canvas.enabled) return;
            float t = Time.unscaledTime - _started;
            // Stop early once the body has died, been hidden or is no longer the local player's.
            var h = _body != null ? _body.GetComponent<PlayerHealth>() : null;
            // Any of these conditions hides the overlay at once, without finishing the fade.
            if (t >= Duration || h == null || !_body.activeInHierarchy || h.sync___get_value_isKilled() ||
                h.sync___get_value_health() <= 0f || PlayerLookup.FindBody(PlayerLookup.LocalPlayerId) != _body)
            {
                _body = null;
                _canvas.enabled = false;
                return;
            }
            // A linear rise over 0.05 s, then a quadratic fall. At t = 0.25 the fall factor is (1
            // - 0.5) squared, 0.25, so alpha is 0.28 × 0.25 = 0.07.
            float a = t < Attack ? t / Attack : Mathf.Pow(1f - (t - Attack) / (Duration - Attack), 2f);
            _image.color = new Color(.58f, 1f, .72f, .28f * Mathf.Clamp01(a));
        }

        /// <summary>Removes an armed pulse when its owning round/session is discarded.</summary>
        internal static void Clear()
        {
            if (_instance == null) return;
            _instance._pendingPlayer = -1;
            _instance._body = null;
            _instance._canvas.enabled = false;
        }

        private void OnDestroy()
        {
            if (_instance == this) _instance = null;
            // The texture is created with HideAndDontSave and is not tied to this object, so it is
            // destroyed explicitly here.
            if (_texture != null) UnityEngine.Object.Destroy(_texture);
        }
    }
}
