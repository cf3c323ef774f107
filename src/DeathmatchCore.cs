/*
 * Keeps per-player deathmatch combat statistics and turns them into local feedback. CombatRules
 * records each death: it credits kills and revenge bonus points, tracks kill streaks, and keeps a
 * capped count of unanswered kills for each killer–victim pair. From those tables it derives ace,
 * underdog and nemesis status. UnderdogHealthState adds and withdraws a small health bonus as
 * eligibility changes, and damage eats the bonus first. CombatVisuals.Tick outlines visible aces
 * in red and draws a pulsing, stencil-masked reveal of a nemesis's hidden body on the local
 * camera. Reset restores every touched renderer and releases the command buffer and materials.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using System;
using System.Reflection;
using System.Collections.Generic;

namespace StraftatDeathmatch
{
    /// <summary>
    /// Every table is keyed by player id, and a missing id reads as zero through Get, so callers
    /// need not seed entries before RecordDeath or AwardBounty.
    /// </summary>
    internal sealed class CombatRules
    {
        /// <summary>
        /// Scores can exceed Kills because revenge bonuses and bounties add points without adding
        /// kills.
        /// </summary>
        public readonly Dictionary<int, int> Scores = new Dictionary<int, int>(), Kills = new Dictionary<int, int>(),
            Deaths = new Dictionary<int, int>(), Streaks = new Dictionary<int, int>();
        /// <summary>
        /// Keyed by Pair(killer, victim), this counts how often killer has killed victim since
        /// victim last killed killer back, capped at 3. A value of 3 makes killer the victim's
        /// nemesis.
        /// </summary>
        private readonly Dictionary<long, int> _unanswered = new Dictionary<long, int>();
        /// <summary>
        /// Players last reported as aces by RefreshAces, used only to detect gained and lost
        /// status.
        /// </summary>
        private readonly HashSet<int> _aces = new HashSet<int>();

        public static int Get(Dictionary<int, int> data, int id)
        {
            return data.TryGetValue(id, out int value) ? value : 0;
        }
        /// <summary>
        /// Packs killer into the high 32 bits and victim into the low 32. The uint casts stop a
        /// negative victim id from sign-extending over the killer half. Rivalries and RemovePlayer
        /// unpack with the same layout.
        /// </summary>
        private static long Pair(int killer, int victim) => ((long)(uint)killer << 32) | (uint)victim;

        /// <summary>
        /// True when target has killed seeker three unanswered times, which is why the key is
        /// ordered target then seeker.
        /// </summary>
        public bool IsNemesis(int seeker, int target)
        {
            return _unanswered.TryGetValue(Pair(target, seeker), out int deaths) && deaths >= 3;
        }

        /// <summary>
        /// Yields each capped rivalry as (victim, killer): the low half of the key becomes Key and
        /// the high half becomes Value.
        /// </summary>
        public IEnumerable<KeyValuePair<int, int>> Rivalries()
        {
            foreach (KeyValuePair<long, int> entry in _unanswered)
                if (entry.Value >= 3)
                    yield return new KeyValuePair<int, int>((int)entry.Key, (int)(entry.Key >> 32));
        }

        /// <summary>
        /// A bounty adds one point without touching kills or streaks.
        /// </summary>
        public void AwardBounty(int player) => Scores[player] = Get(Scores, player) + 1;

        internal struct Result
        {
            public bool Credited, Revenge, Shutdown, NemesisCreated, BecameAce, KillerIsAce;
            /// <summary>
            /// Revenge pays one extra point unless the victim was an ace; in that case the kill
            /// counts as a shutdown and the bonus is dropped.
            /// </summary>
            public int Bonus => Revenge && !Shutdown ? 1 : 0;
        }

        /// <summary>
        /// Applies one death and reports what it triggered. Victim deaths and streak reset happen
        /// even for suicides and for deaths with no killer (negative id). Only credited kills touch
        /// the rivalry table, score and streak.
        /// </summary>
        public Result RecordDeath(int victim, int killer, bool revengeEnabled, bool shutdownEnabled,
            bool killerAlive, ICollection<int> players, bool victimWasAce)
        {
            Result result = new Result();
            // Ace status is sampled before any table changes so BecameAce can compare before and
            // after this kill.
            bool killerWasAce = IsAce(killer, players, shutdownEnabled);
            Deaths[victim] = Get(Deaths, victim) + 1;
            Streaks[victim] = 0;
            if (killer < 0 || killer == victim)
                return result;
            result.Credited = true;
            long victimToKiller = Pair(victim, killer), killerToVictim = Pair(killer, victim);
            // How often the victim had killed the killer unanswered; 3 means the killer is now
            // taking revenge on their nemesis.
            int victimMemory = _unanswered.TryGetValue(victimToKiller, out int memory) ? memory : 0;
            int rivalMemory = _unanswered.TryGetValue(killerToVictim, out int reverse) ? reverse : 0;
            result.Revenge = revengeEnabled && victimMemory >= 3;
            result.Shutdown = victimWasAce;
            // The victim has now been answered, so their unanswered count on this killer restarts
            // from zero.
            _unanswered.Remove(victimToKiller);
            // Example: rivalMemory 2 becomes 3 and NemesisCreated is set. A later kill keeps the
            // count at 3 with rivalMemory 3, so the event fires once per rivalry.
            _unanswered[killerToVictim] = Math.Min(3, rivalMemory + 1);
            result.NemesisCreated = revengeEnabled && rivalMemory == 2;
            Kills[killer] = Get(Kills, killer) + 1;
            // Example: the victim had three unanswered kills on the killer and was not an ace, so
            // the killer gains 1 + 1 = 2 points. Had the victim been an ace, the gain would be 1.
            Scores[killer] = Get(Scores, killer) + 1 + result.Bonus;
            // A kill credited while the killer is not alive (killerAlive false) still scores but
            // does not extend a streak.
            if (killerAlive)
                Streaks[killer] = Get(Streaks, killer) + 1;
            result.KillerIsAce = IsAce(killer, players, shutdownEnabled);
            result.BecameAce = !killerWasAce && result.KillerIsAce;
            return result;
        }

        /// <summary>
        /// Underdog means trailing the highest score among players, self included, by at least
        /// five. Fewer than two players, or an unlisted id, never qualifies.
        /// </summary>
        public bool IsUnderdog(int id, ICollection<int> players)
        {
            if (players.Count < 2 || !players.Contains(id))
                return false;
            int highest = int.MinValue;
            foreach (int player in players)
                highest = Math.Max(highest, Get(Scores, player));
            // Long arithmetic avoids overflow at extreme scores. Example: best 7 and own 2 gives
            // 5, an underdog; own 3 gives 4, which is not.
            return (long)highest - Get(Scores, id) >= 5L;
        }

        /// <summary>
        /// Requires a lead of at least five over every other listed player. Example: own 9 against
        /// a best rival of 4 qualifies; 8 does not.
        /// </summary>
        public bool IsScoreAce(int id, ICollection<int> players)
        {
            if (players.Count < 2 || !players.Contains(id))
                return false;
            int second = int.MinValue;
            foreach (int player in players)
                if (player != id)
                    second = Math.Max(second, Get(Scores, player));
            return (long)Get(Scores, id) - second >= 5L;
        }

        /// <summary>
        /// An ace needs the feature enabled, presence in players, and either a streak of three or a
        /// five-point score lead.
        /// </summary>
        public bool IsAce(int id, ICollection<int> players, bool enabled) => enabled && players.Contains(id)
            && (Get(Streaks, id) >= 3 || IsScoreAce(id, players));

        /// <summary>
        /// Builds the list eagerly, so _aces is updated at the call and not on enumeration. Each
        /// entry pairs an id with ace when a streak earned the status, ace_score when only the
        /// score lead did, or ace_lost.
        /// </summary>
        public IEnumerable<KeyValuePair<int, string>> RefreshAces(ICollection<int> players, bool enabled)
        {
            List<KeyValuePair<int, string>> changes = new List<KeyValuePair<int, string>>();
            // Players who left are forgotten without an ace_lost entry. With enabled false, every
            // remaining tracked ace produces ace_lost.
            _aces.RemoveWhere(id => !players.Contains(id));
            foreach (int id in players)
            {
                bool isAce = IsAce(id, players, enabled);
                // HashSet Add and Remove report whether membership changed, so only transitions
                // are listed; a player who stays an ace produces nothing.
                if (isAce && _aces.Add(id))
                    changes.Add(new KeyValuePair<int, string>(id, Get(Streaks, id) >= 3 ? "ace" : "ace_score"));
                else if (!isAce && _aces.Remove(id))
                    changes.Add(new KeyValuePair<int, string>(id, "ace_lost"));
            }
            return changes;
        }

        public void RemovePlayer(int id)
        {
            _aces.Remove(id);
            Scores.Remove(id);
            Kills.Remove(id);
            Deaths.Remove(id);
            Streaks.Remove(id);
            // Copying the keys first lets entries be removed while looping. Any rivalry where the
            // player is either killer or victim is dropped.
            foreach (long key in new List<long>(_unanswered.Keys))
                if ((int)(key >> 32) == id || (int)key == id)
                    _unanswered.Remove(key);
        }

        public void Clear()
        {
            _aces.Clear();
            Scores.Clear();
            Kills.Clear();
            Deaths.Clear();
            Streaks.Clear();
            _unanswered.Clear();
        }
    }
    /// <summary>
    /// Tracks a health bonus of BonusInternalHp per instance. While eligible, the bonus is added to
    /// health. Damage taken while it is applied drains the bonus first, and losing eligibility
    /// removes only what is left.
    /// </summary>
    internal sealed class UnderdogHealthState
    {
        public const float BonusInternalHp = 1f;
        /// <summary>
        /// Health as returned by the previous call, used to measure damage between calls.
        /// </summary>
        private float _last;
        /// <summary>
        /// Unspent bonus; once damage or death brings it to zero, this instance never grants it
        /// again.
        /// </summary>
        private float _remaining = BonusInternalHp;
        /// <summary>
        /// False until the first call, so the first Update does not treat _last as a prior health.
        /// </summary>
        private bool _observed;
        /// <summary>
        /// Whether _remaining is currently included in health.
        /// </summary>
        private bool _applied;

        public float HealOnKill(float health, bool eligible)
        {
            return HealOnKill(health, eligible, out _);
        }
        /// <summary>
        /// Runs Update first so the bonus is settled, then heals a living player by one. The heal
        /// is capped at 4 but never lowers health already above 4. Example: 2.5 becomes 3.5 with
        /// restored 1; 4.5 stays 4.5 with restored 0; 0 stays 0.
        /// </summary>
        public float HealOnKill(float health, bool eligible, out float restored)
        {
            health = Update(health, eligible);
            float before = health;
            if (health > 0f)
                health = Math.Max(health, Math.Min(4f, health + 1f));
            restored = health - before;
            // Recording the healed value means later damage is measured from it, not from the
            // pre-heal health.
            _last = health;
            return health;
        }

        public float Update(float health, bool eligible)
        {
            // Drops since the last call are charged to the bonus, and increases count as zero.
            // Example: with bonus 1 applied, health falling from 4 to 3.5 leaves 0.5.
            if (_observed && _applied)
                _remaining = Math.Max(0f, _remaining - Math.Max(0f, _last - health));
            _observed = true;
            // Death forfeits the bonus and marks it unapplied.
            if (health <= 0f)
            {
                _remaining = 0f;
                _applied = false;
                _last = health;
                return health;
            }
            if (eligible != _applied)
            {
                // Gaining eligibility adds what remains. Losing it subtracts at most the current
                // health, so this step cannot push health below zero. Example: 3.5 with 0.5
                // remaining becomes 3.0.
                health += eligible ? _remaining : -Math.Min(_remaining, health);
                _applied = eligible;
            }
            _last = health;
            return health;
        }
    }
    /// <summary>
    /// All state is static and shared across calls: the outlined renderers, the camera holding the
    /// reveal buffer, the buffer itself, and three stencil materials created lazily and destroyed
    /// by Reset.
    /// </summary>
    internal static class CombatVisuals
    {
        /// <summary>
        /// Remembers the property block a renderer had before the ace outline, so it can be
        /// restored exactly.
        /// </summary>
        private sealed class OutlineState
        {
            public Renderer Renderer;
            public MaterialPropertyBlock Original;
        }

        private static readonly Dictionary<Renderer, OutlineState> Outlined = new Dictionary<Renderer, OutlineState>();
        /// <summary>
        /// Looks up a PlayerSetup field by name through Harmony's AccessTools. If the field is not
        /// found this is null and BodyRenderers returns an empty list.
        /// </summary>
        private static readonly FieldInfo BodyMeshes = AccessTools.Field(typeof(PlayerSetup), "gameObjectsToDisableForMe");
        private static Camera _camera;
        private static CommandBuffer _buffer;
        private static Material _reveal;
        private static Material _visibleMask;
        private static Material _clearMask;

        /// <summary>
        /// Prefers the local player's FirstPersonController camera and falls back to Camera.main
        /// when the body, controller or its camera is missing.
        /// </summary>
        public static Camera LocalCamera()
        {
            GameObject player = PlayerLookup.FindBody(PlayerLookup.LocalPlayerId);
            FirstPersonController controller = player != null ? player.GetComponent<FirstPersonController>() : null;
            return controller != null && controller.playerCamera != null ? controller.playerCamera : Camera.main;
        }

        internal static List<Renderer> BodyRenderers(GameObject body)
        {
            List<Renderer> renderers = new List<Renderer>();
            PlayerSetup setup = body.GetComponent<PlayerSetup>();
            // Gathers renderers under the body's listed mesh objects, including inactive children,
            // without duplicates. A body without PlayerSetup or the field yields an empty list.
            GameObject[] meshes = setup != null ? BodyMeshes?.GetValue(setup) as GameObject[] : null;
            if (meshes == null)
                return renderers;
            foreach (GameObject mesh in meshes)
                if (mesh != null)
                    foreach (Renderer renderer in mesh.GetComponentsInChildren<Renderer>(true))
                        if (!renderers.Contains(renderer))
                            renderers.Add(renderer);
            return renderers;
        }

        /// <summary>
        /// Alpha-blended and double-sided, with no depth write and depth test Always, so anything
        /// drawn with it shows through walls.
        /// </summary>
        internal static Material CreateRevealMaterial()
        {
            Material material = new Material(Shader.Find("Hidden/Internal-Colored"));
            material.name = "Deathmatch Nemesis Reveal";
            material.hideFlags = HideFlags.HideAndDontSave;
            material.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
            material.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
            material.SetInt("_Cull", (int)CullMode.Off);
            material.SetInt("_ZWrite", 0);
            material.SetInt("_ZTest", (int)CompareFunction.Always);
            return material;
        }

        /// <summary>
        /// Alpha oscillates between 0.05 and 0.15 at 1.1 cycles per second. Example: at time 0 the
        /// sine is 0, giving 0.10.
        /// </summary>
        internal static void SetPulse(Material material, float time)
        {
            float frequency = 1.1f;
            material.SetColor("_Color", new Color(1f, 0f, 0f, 0.05f + 0.10f
                * (0.5f + 0.5f * Mathf.Sin(time * Mathf.PI * 2f * frequency))));
        }

        /// <summary>
        /// Builds a UI/Default material whose stencil work is limited to bit 128 by both masks. The
        /// caller chooses the stencil test, stencil operation and depth test, and whether color is
        /// written at all.
        /// </summary>
        private static Material CreateNemesisMask(string name, CompareFunction comparison, StencilOp operation,
            bool color, CompareFunction depth)
        {
            Material material = new Material(Shader.Find("UI/Default"));
            material.name = name;
            material.hideFlags = HideFlags.HideAndDontSave;
            material.SetInt("unity_GUIZTestMode", (int)depth);
            material.SetInt("_Stencil", 128);
            material.SetInt("_StencilReadMask", 128);
            material.SetInt("_StencilWriteMask", 128);
            material.SetInt("_StencilComp", (int)comparison);
            material.SetInt("_StencilOp", (int)operation);
            material.SetInt("_ColorMask", color ? (int)ColorWriteMask.All : 0);
            material.SetTexture("_MainTex", Texture2D.whiteTexture);
            return material;
        }

        /// <summary>
        /// Draws four passes per nemesis body. The clear pass zeroes bit 128 over the body. The
        /// visible mask sets the bit wherever the body passes the depth test against the scene. The
        /// reveal then colors only pixels without the bit, meaning occluded parts, and its Replace
        /// sets the bit so overlapping submeshes do not blend twice. A final clear leaves bit 128
        /// zeroed for later drawing.
        /// </summary>
        internal static void DrawNemesisReveal(CommandBuffer buffer, IEnumerable<Renderer> renderers, float time)
        {
            // Materials are created once and reused until Reset destroys them.
            if (_clearMask == null)
                _clearMask = CreateNemesisMask("Deathmatch Nemesis Mask Clear", CompareFunction.Always, StencilOp.Zero,
                    false, CompareFunction.Always);
            if (_visibleMask == null)
                _visibleMask = CreateNemesisMask("Deathmatch Visible Nemesis Mask", CompareFunction.Always, StencilOp.Replace,
                    false, CompareFunction.LessEqual);
            if (_reveal == null)
                _reveal = CreateNemesisMask("Deathmatch Occluded Nemesis", CompareFunction.NotEqual, StencilOp.Replace, true,
                    CompareFunction.Always);
            // The pulse color is set on the shared material on every call.
            SetPulse(_reveal, time);
            DrawReveal(buffer, renderers, _clearMask);
            DrawReveal(buffer, renderers, _visibleMask);
            DrawReveal(buffer, renderers, _reveal);
            DrawReveal(buffer, renderers, _clearMask);
        }

        /// <summary>
        /// Issues one draw per submesh with shader pass 0, skipping null, disabled or inactive
        /// renderers. A renderer with neither a skinned mesh nor a MeshFilter mesh gets zero draws.
        /// </summary>
        internal static void DrawReveal(CommandBuffer buffer, IEnumerable<Renderer> renderers, Material material)
        {
            foreach (Renderer renderer in renderers)
            {
                if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy)
                    continue;
                int submeshes = renderer is SkinnedMeshRenderer skinned && skinned.sharedMesh != null
                    ? skinned.sharedMesh.subMeshCount
                    : renderer.GetComponent<MeshFilter>()?.sharedMesh?.subMeshCount ?? 0;
                for (int submesh = 0; submesh < submeshes; submesh++)
                    buffer.DrawRenderer(renderer, material, submesh, 0);
            }
        }

        /// <summary>
        /// Only renderers whose shared materials expose _ASEOutlineWidth are touched. The first
        /// call saves the original property block, and later calls reuse that entry, so repeated
        /// ticks never overwrite the saved original with the outlined one.
        /// </summary>
        internal static void SetAceOutline(Renderer renderer)
        {
            bool supported = false;
            foreach (Material material in renderer.sharedMaterials)
                if (material != null && material.HasProperty("_ASEOutlineWidth"))
                    supported = true;
            if (!supported)
                return;
            if (!Outlined.TryGetValue(renderer, out OutlineState state))
            {
                state = new OutlineState { Renderer = renderer, Original = new MaterialPropertyBlock() };
                renderer.GetPropertyBlock(state.Original);
                Outlined.Add(renderer, state);
            }
            MaterialPropertyBlock properties = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(properties);
            // Renderers whose name contains Head get a thinner outline. A property block leaves
            // the shared materials unchanged.
            properties.SetFloat("_ASEOutlineWidth", renderer.name.Contains("Head") ? 0.025f : 0.045f);
            properties.SetColor("_ASEOutlineColor", Color.red);
            renderer.SetPropertyBlock(properties);
        }

        /// <summary>
        /// Treats the ace as visible if WorldSight.Clear reports true from the camera to any
        /// renderer's bounds center, or to the points three quarters of the half-height above or
        /// below it.
        /// </summary>
        internal static bool AceVisible(Camera camera, IEnumerable<Renderer> renderers)
        {
            if (camera == null)
                return false;
            Vector3 eye = camera.transform.position;
            foreach (Renderer renderer in renderers)
            {
                if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy)
                    continue;
                Bounds bounds = renderer.bounds;
                Vector3 upper = Vector3.up * bounds.extents.y * 0.75f;
                if (WorldSight.Clear(eye, bounds.center) || WorldSight.Clear(eye, bounds.center + upper)
                    || WorldSight.Clear(eye, bounds.center - upper))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Rebuilds the overlay on each call. If the mode is not running, the match is over, a
        /// client's sync is missing or at least 6 seconds old, the local player is not alive, or a
        /// main or victory menu is open, Reset removes everything.
        /// </summary>
        public static void Tick()
        {
            int local = PlayerLookup.LocalPlayerId;
            if (!ScoreKeeper.ModeActiveLocally() || ScoreKeeper.MatchOver
                || (!PlayerLookup.IsServer && (!ScoreKeeper.SyncedActive || Time.unscaledTime - ScoreKeeper.LastSyncTime >= 6f))
                || !PlayerLookup.TryGetLivingBody(local, out _)
                || (PauseManager.Instance != null
                    && (PauseManager.Instance.inMainMenu || PauseManager.Instance.inVictoryMenu)))
            {
                Reset();
                return;
            }
            Camera camera = LocalCamera();
            if (camera == null || !camera.isActiveAndEnabled)
            {
                Reset();
                return;
            }
            // When the camera changes, the buffer moves with it. It runs after forward opaque
            // geometry, so the visible mask's depth test sees the scene.
            if (_camera != camera)
            {
                ReleaseBuffer();
                _camera = camera;
                _buffer = new CommandBuffer { name = "Deathmatch private nemesis reveal" };
                _camera.AddCommandBuffer(CameraEvent.AfterForwardOpaque, _buffer);
            }
            // Commands are cleared each tick so only this tick's nemeses are drawn.
            _buffer.Clear();
            HashSet<Renderer> visibleAces = new HashSet<Renderer>();
            foreach (int id in ClientInstance.playerInstances.Keys)
                if (id != local && PlayerLookup.TryGetLivingBody(id, out _))
                {
                    // Nemesis is asked from the local player's side: this player has killed the
                    // local player three unanswered times, so the reveal appears only for its
                    // victim.
                    bool ace = ScoreKeeper.IsAce(id), nemesis = ScoreKeeper.IsNemesis(local, id);
                    if (!ace && !nemesis)
                        continue;
                    List<Renderer> renderers = BodyRenderers(PlayerLookup.FindBody(id));
                    // The outline applies only while the ace is in sight. The nemesis reveal needs
                    // no sight check because it targets hidden parts.
                    if (ace && AceVisible(camera, renderers))
                        foreach (Renderer renderer in renderers)
                            if (renderer != null)
                            {
                                SetAceOutline(renderer);
                                visibleAces.Add(renderer);
                            }
                    if (nemesis)
                        DrawNemesisReveal(_buffer, renderers, Time.unscaledTime);
                }
            // Visibility can disappear without leaving a death/match-end path.
                    foreach (Renderer renderer in new List<Renderer>(Outlined.Keys))
                        if (renderer == null || !visibleAces.Contains(renderer))
                        {
                            // Live renderers get their saved block back, while destroyed ones are
                            // only dropped from the map.
                            if (renderer != null)
                                renderer.SetPropertyBlock(Outlined[renderer].Original);
                            Outlined.Remove(renderer);
                        }
        }

        /// <summary>
        /// Detaches the buffer from its camera if the camera still exists, then frees it. Clearing
        /// _camera makes Tick attach a fresh buffer next time.
        /// </summary>
        private static void ReleaseBuffer()
        {
            if (_buffer != null)
            {
                if (_camera != null)
                    _camera.RemoveCommandBuffer(CameraEvent.AfterForwardOpaque, _buffer);
                _buffer.Release();
                _buffer = null;
            }
            _camera = null;
        }

        /// <summary>
        /// Undoes all visual changes and destroys the materials, so the next active Tick recreates
        /// them.
        /// </summary>
        public static void Reset()
        {
            foreach (OutlineState state in Outlined.Values)
                if (state.Renderer != null)
                    state.Renderer.SetPropertyBlock(state.Original);
            Outlined.Clear();
            ReleaseBuffer();
            if (_reveal != null)
                UnityEngine.Object.Destroy(_reveal);
            if (_visibleMask != null)
                UnityEngine.Object.Destroy(_visibleMask);
            if (_clearMask != null)
                UnityEngine.Object.Destroy(_clearMask);
            _reveal = null;
            _visibleMask = null;
            _clearMask = null;
        }
    }
}
