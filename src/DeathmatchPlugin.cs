/*
 * Sets up the deathmatch mode: it binds the host's rules and local settings, starts the other
 * deathmatch subsystems and runs them every frame from Update and LateUpdate. Unity and FishNet
 * both report scene loads, and both lead into one full reset of every subsystem, done once per
 * scene handle. The host sends mode, rules, scores, rivalries and bounties to the lobby over
 * Mycelium RPCs. Clients accept snapshots, announcements, heal cues and loadout replies only from
 * the lobby host and only for their current scene name. Clients send loadout and kill-self
 * requests to the host, which checks them before acting.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using FishNet;
using FishNet.Object;
using HarmonyLib;
using Steamworks;
using StraftatDeathmatch.Reloading;
using MyceliumNetworking;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace StraftatDeathmatch
{
    /// <summary>
    /// Mycelium is a hard dependency because registration and every RPC in this class go through
    /// it; the other two plugins are optional and may be absent.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("RugbugRedfern.MyceliumNetworking", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("kestrel.straftat.modmenu", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.ralrevik.straftatreloadbalance", BepInDependency.DependencyFlags.SoftDependency)]
    public class DeathmatchPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.ralrevik.straftatdeathmatch";
        public const string PluginName = "Straftat Deathmatch";
        public const string PluginVersion = "1.4.2";
        /// <summary>
        /// Mycelium id used to register this object and to address every RPC sent below; sender and
        /// receiver must use the same value for a call to reach its handler.
        /// </summary>
        public const uint ModId = 20260905;

        /// <summary>
        /// Assigned in Awake, so it is null until the plugin has woken.
        /// </summary>
        public static DeathmatchPlugin Instance { get; private set; }
        internal static ManualLogSource Log;

        /// <summary>
        /// All settings are bound once in Awake. The host's gameplay values are broadcast in
        /// BroadcastState, so on clients only local-display settings such as Language and the
        /// shortcut take effect directly.
        /// </summary>
        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<int> KillsToWin;
        public static ConfigEntry<int> TimeLimitMinutes;
        public static ConfigEntry<float> RespawnDelay;
        public static ConfigEntry<float> MinEnemyDistance;
        public static ConfigEntry<bool> AvoidLineOfSight;
        public static ConfigEntry<float> SpawnJitter;
        public static ConfigEntry<bool> CleanupItemsOnDeath;
        public static ConfigEntry<bool> CleanupMinesOnDeath;
        public static ConfigEntry<bool> RemoveDamageZones;
        public static ConfigEntry<bool> RestoreLoadoutOnRespawn;
        public static ConfigEntry<string> DefaultWeapon;
        public static ConfigEntry<string> LoadoutExcludedClasses;
        public static ConfigEntry<string> LoadoutExcludedWeapons;
        public static ConfigEntry<bool> ShowScoreboard;
        public static ConfigEntry<bool> KillFeedInChat;
        public static ConfigEntry<bool> RevengeEnabled;
        public static ConfigEntry<bool> ShutdownEnabled;
        public static ConfigEntry<bool> UnderdogEnabled;
        public static ConfigEntry<bool> KillHealing;
        public static ConfigEntry<float> LastHitCredit;
        public static ConfigEntry<bool> ReloadRebalance;
        public static ConfigEntry<string> Language;
        public static ConfigEntry<bool> AllowKillSelf;
        public static ConfigEntry<KeyboardShortcut> KillSelfShortcut;

        /// <summary>
        /// The mode counts as on only when the setting is enabled and the death hook was installed.
        /// If patching failed and DeathHooked is false, the mode stays off even with Enabled set to
        /// true.
        /// </summary>
        internal static bool HostEnabled { get { return Enabled.Value && DeathmatchPatches.DeathHooked; } }

        /// <summary>
        /// The logger is stored before anything else so every later step in Awake can log. The
        /// bindings come next because the subsystem setup and patching that follow can read these
        /// entries.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            Instance = this;

            Enabled = Config.Bind("General", "Enabled", true,
                "Enable Deathmatch mode. Only the host's setting matters for gameplay.");
            // AcceptableValueRange keeps the entry within 1 to 100, so a file value of 0 or 500
            // does not reach ScoreKeeper as written.
            KillsToWin = Config.Bind("General", "Kills To Win", 20,
                new ConfigDescription(
                    "Points needed to win, including revenge bonuses and collected ace bounties.",
                    new AcceptableValueRange<int>(1, 100)));
            // A value of 0 turns the time limit off, and the range caps a round at 60 minutes.
            TimeLimitMinutes = Config.Bind("General", "Time Limit Minutes", 0,
                new ConfigDescription(
                    "Round time limit in minutes. 0 disables it. The highest score wins; a tied lead goes to overtime.",
                    new AcceptableValueRange<int>(0, 60)));
            RespawnDelay = Config.Bind("General", "Respawn Delay", 2f,
                new ConfigDescription("Seconds before a dead player respawns.",
                    new AcceptableValueRange<float>(0.25f, 10f)));
            MinEnemyDistance = Config.Bind("Spawning", "Min Enemy Spawn Distance", 12f,
                new ConfigDescription(
                    "Spawn points closer than this to a living enemy are avoided when any other point exists.",
                    new AcceptableValueRange<float>(0f, 50f)));
            AvoidLineOfSight = Config.Bind("Spawning", "Avoid Enemy Line Of Sight", true,
                "Prefer cover that blocks sight in both directions. When cover is unavailable, prefer less exposed positions and face away from visible enemies.");
            SpawnJitter = Config.Bind("Spawning", "Spawn Jitter", 0.5f,
                new ConfigDescription("Random offset in meters applied around the chosen spawn point. 0 spawns exactly on the point.",
                    new AcceptableValueRange<float>(0f, 2f)));
            CleanupItemsOnDeath = Config.Bind("Cleanup", "Cleanup Items On Death", true,
                "Remove whatever a player was holding when they die instead of dropping it on the ground.");
            CleanupMinesOnDeath = Config.Bind("Cleanup", "Cleanup Mines On Death", true,
                "Remove mines and claymores placed by a player when they die.");
            RemoveDamageZones = Config.Bind("Cleanup", "Remove Damage Zones", false,
                "Disable map damage zones for continuous play.");
            RestoreLoadoutOnRespawn = Config.Bind("Loadout", "Restore Loadout On Respawn", true,
                "Respawn holding the weapons you had when you were killed. Pick a weapon up once, then swap at map spawners when you want something else.");
            DefaultWeapon = Config.Bind("Loadout", "Default Weapon", "Gun",
                "Prefab name of the weapon given to a player who died empty-handed (Gun is the pistol; other examples: Glock, Revolver, AK-K, Shotgun). Empty gives nothing.");
            LoadoutExcludedClasses = Config.Bind("Loadout", "Excluded Weapon Classes", "DualLauncher",
                "Comma-separated Weapon component classes that are never restored. DualLauncher covers grenades and all launchers.");
            LoadoutExcludedWeapons = Config.Bind("Loadout", "Excluded Weapons", "",
                "Comma-separated weapon prefab names that are never restored.");
            ShowScoreboard = Config.Bind("HUD", "Show Scoreboard", true,
                "Show points, kills, deaths, aces and catch-up assistance on the scoreboard.");
            KillFeedInChat = Config.Bind("HUD", "Kill Feed In Chat", false,
                "Post the current score to chat after every kill. Disabling this does not hide revenge or ace announcements.");
            RevengeEnabled = Config.Bind("Balance", "Revenge Reward", true,
                "Three unanswered kills create a nemesis, shown only to the revenge seeker as a dim red pulse on body parts hidden behind cover. Revenge earns +1 point, except against an ace: that kill only drops one contested bounty. Other opponents do not break the chain.");
            ShutdownEnabled = Config.Bind("Balance", "Ace Shutdown", true,
                "Three kills in one life, or a sole lead of at least 5 points over second place, make an ace. Aces have a red outline blocked by walls and no kill healing, including the promotion kill. Being killed by another player drops one +1 golden head based on pre-kill status. Both conditions must end to lose ace status. Heads have wall reveal, a distance-scaled gold halo and safe placement; blink at 25 seconds and expire at 30.");
            KillHealing = Config.Bind("Balance", "Heal On Kill", true,
                "Non-aces restore 25 HP per kill, up to 100, with a private pale-green edge flash. Aces never heal from kills, including the promotion kill. Spent catch-up HP is not refilled. Bounty pickups do not heal.");
            LastHitCredit = Config.Bind("Balance", "Last Hit Credit Seconds", 8f,
                new ConfigDescription(
                    "Falls, damage zones and self-kills with no killer count as a kill for the last player who hit or pushed the victim within this many seconds. 0 disables.",
                    new AcceptableValueRange<float>(0f, 20f)));
            UnderdogEnabled = Config.Bind("Balance", "Underdog Bonus", true,
                "Anyone at least 5 points behind the leader receives +25 HP and +20% movement speed, shown on the scoreboard. Score changes never refill spent bonus HP. Can coexist with ace status.");
            ReloadRebalance = Config.Bind("Balance", "Reload Rebalance", false,
                "Optional host rule, off by default; changes apply on the next map. Adds infinite reserve, manual reload and no dual wielding for 32 weapon presets. Bayshore, Elephant and Blank State keep vanilla ammo, reloads and visuals. Webley/G11 aimed bursts require at least 3 magazine rounds. Standalone Reload Balance is suppressed for this session without changing its files or config. All peers need 1.4.2.");
            // AcceptableValueList limits the entry to these four strings.
            Language = Config.Bind("Localization", "Language", "en",
                new ConfigDescription(
                    "Local display language: en (English, default), zh-CN (Simplified Chinese), es (Spanish), or Auto (system language). Menu names, descriptions and HUD change immediately; new announcements use the selected language.",
                    new AcceptableValueList<string>("en", "zh-CN", "es", "Auto")));
            AllowKillSelf = Config.Bind("Debug", "Allow Kill Self", false,
                "Host rule for testing: every player may press the Kill Self Shortcut (F6 by default) to die and respawn. Off by default, so normal matches cannot use it.");
            KillSelfShortcut = Config.Bind("Debug", "Kill Self Shortcut", new KeyboardShortcut(KeyCode.F6),
                "Kills your own player for respawn testing when the host turns on Allow Kill Self.");

            ScoreKeeper.Init();
            RespawnController.Init();
            LoadoutKeeper.Init();
            // A Harmony failure is only logged, so the rest of Awake still creates settings,
            // networking and HUD objects. It is this patching that decides whether DeathHooked,
            // and with it HostEnabled, can be true.
            try { DeathmatchPatches.Apply(); }
            catch (Exception e) { Log.LogError("Patching failed: " + e); }

            ReloadBalance.Init();

            ModMenuLocalization.Apply();

            // Menu changes are pushed to everyone right away.
            Config.SettingChanged += (_, __) => ScoreKeeper.MarkDirty();

            // A registration failure is logged with exception type and message rather than
            // stopping Awake.
            try { MyceliumNetwork.RegisterNetworkObject(this, ModId, 0); }
            catch (Exception e) { Log.LogError("Mycelium registration failed: " + e.GetType().Name + " - " + e.Message); }
            // A newly entered player marks the state dirty so that the newcomer is included in the
            // next push.
            try { MyceliumNetwork.PlayerEntered += OnMyceliumPlayerEntered; } catch { }

            // Forget the remembered host whenever the lobby changes.
            try
            {
                // The same handler runs on entering, creating or leaving a lobby, so a host
                // remembered from an earlier lobby is cleared.
                MyceliumNetwork.LobbyEntered += ScoreKeeper.ForgetHost;
                MyceliumNetwork.LobbyCreated += ScoreKeeper.ForgetHost;
                MyceliumNetwork.LobbyLeft += ScoreKeeper.ForgetHost;
            }
            catch { }

            // Unity's own load event; FishNet's load event is hooked later in Update once its
            // manager exists.
            SceneManager.sceneLoaded += OnSceneLoaded;

            // The HUD and feedback objects are children of the plugin's object, so they live and
            // die with it. The false argument keeps their local transform instead of adjusting it
            // to world space.
            GameObject hudObject = new GameObject("DeathmatchHud");
            hudObject.transform.SetParent(transform, false);
            hudObject.AddComponent<DeathmatchHud>();
            GameObject healFlash = new GameObject("Deathmatch Heal Flash");
            healFlash.transform.SetParent(transform, false);
            healFlash.AddComponent<KillHealFlash>();
            GameObject rewardFeedback = new GameObject("Deathmatch Reward Feedback");
            rewardFeedback.transform.SetParent(transform, false);
            rewardFeedback.AddComponent<RewardFeedback>();
            Log.LogInfo($"{PluginName} {PluginVersion} loaded.");
        }

        /// <summary>
        /// Undoes every subscription made in Awake and Update and clears combat visuals, bounties
        /// and underdog state. The FishNet handler is removed only if it was hooked and the scene
        /// manager still exists.
        /// </summary>
        private void OnDestroy()
        {
            CombatVisuals.Reset();
            BountyManager.Reset();
            UnderdogBonus.Reset();
            try { MyceliumNetwork.DeregisterNetworkObject(this, ModId, 0); } catch { }
            try { MyceliumNetwork.PlayerEntered -= OnMyceliumPlayerEntered; } catch { }
            try
            {
                MyceliumNetwork.LobbyEntered -= ScoreKeeper.ForgetHost;
                MyceliumNetwork.LobbyCreated -= ScoreKeeper.ForgetHost;
                MyceliumNetwork.LobbyLeft -= ScoreKeeper.ForgetHost;
            }
            catch { }
            SceneManager.sceneLoaded -= OnSceneLoaded;
            if (_fishNetHooked && InstanceFinder.SceneManager != null)
                InstanceFinder.SceneManager.OnLoadEnd -= OnFishNetSceneLoaded;
        }

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            ResetForScene(scene);
        }

        /// <summary>
        /// Resets against the active scene instead of reading scenes from the event arguments, so
        /// it shares the handle check with OnSceneLoaded.
        /// </summary>
        private void OnFishNetSceneLoaded(FishNet.Managing.Scened.SceneLoadEndEventArgs args)
        {
            ResetForScene(SceneManager.GetActiveScene());
        }

        /// <summary>
        /// Holds the handles of scenes that were already reset. Each loaded scene instance gets its
        /// own handle, so loading the same map again still triggers a reset.
        /// </summary>
        private readonly HashSet<int> _resetScenes = new HashSet<int>();

        private void ResetForScene(Scene scene)
        {
            // sceneLoaded and FishNet's OnLoadEnd can both report the same map;
            // reset each scene exactly once.
            if (!scene.IsValid() || scene.name == "EmptyScene" || !_resetScenes.Add(scene.handle))
                return;
            // Example: Unity reports a map with handle 42, Add returns true and the reset runs.
            // FishNet then reports the same active scene, Add returns false and nothing happens.
            // Invalid scenes and EmptyScene are skipped without being recorded.
            FullReset();
        }

        /// <summary>
        /// Runs on every peer when Mycelium reports a new player.
        /// </summary>
        private void OnMyceliumPlayerEntered(CSteamID id)
        {
            ScoreKeeper.MarkDirty();
        }

        /// <summary>
        /// Clears feedback, kill credit, visuals, bounties, bonuses, scores, respawn, loadout,
        /// spawn, lookup and round-start state. World-effect cleanup runs last, after every state
        /// holder has been cleared.
        /// </summary>
        internal static void FullReset()
        {
            RewardFeedback.Clear();
            KillHealFlash.Clear();
            KillCredit.Reset();
            CombatVisuals.Reset();
            BountyManager.Reset();
            UnderdogBonus.Reset();
            ScoreKeeper.Reset();
            RespawnController.Reset();
            LoadoutKeeper.Reset();
            LoadoutSpawner.Reset();
            SpawnSelector.Reset();
            PlayerLookup.Reset();
            RoundStartGuard.Reset();
            RespawnController.CleanupWorldEffects();
        }

        /// <summary>
        /// True while OnFishNetSceneLoaded is subscribed to InstanceFinder.SceneManager.
        /// </summary>
        private bool _fishNetHooked;

        private void Update()
        {
            // FishNet's scene manager can be missing at Awake, so it is looked for every frame.
            // The handler is hooked when the manager appears. When the manager goes away, the flag
            // is cleared and everything is reset, so leaving a networked session does not carry
            // state into the next one.
            FishNet.Managing.Scened.SceneManager networkScenes = InstanceFinder.SceneManager;
            if (!_fishNetHooked && networkScenes != null)
            {
                networkScenes.OnLoadEnd += OnFishNetSceneLoaded;
                _fishNetHooked = true;
            }
            else if (_fishNetHooked && networkScenes == null)
            {
                _fishNetHooked = false;
                FullReset();
            }

            // The key press is checked only while the mode is active locally; whether the kill
            // actually happens is decided by the host's Allow Kill Self in KillSelf.
            if (KillSelfShortcut.Value.IsDown() && ScoreKeeper.ModeActiveLocally())
                RequestKillSelf();

            // These client-side ticks run on every peer, host included, before the server-only
            // checks below.
            LoadoutKeeper.ClientTick();
            UnderdogBonus.Tick();
            BountyManager.Tick();
            if (GameManager.Instance == null || !PlayerLookup.IsServer)
                return;

            // The score tick runs before the HostEnabled check, so it keeps running on the host
            // while the mode is off. Respawn and loadout spawning run only when the mode is on.
            ScoreKeeper.ServerTick();
            if (!HostEnabled)
                return;

            RespawnController.ServerTick();
            LoadoutSpawner.ServerTick();
            // Keep every connected client in the alive set.
            HashSet<int> alive = GameManager.Instance.alivePlayers;
            foreach (KeyValuePair<int, ClientInstance> pair in ClientInstance.playerInstances)
            {
                if (!alive.Contains(pair.Key)) alive.Add(pair.Key);
            }
        }

        private void LateUpdate()
        {
            // Visuals tick in LateUpdate, after every Update of the frame has run.
            CombatVisuals.Tick();
        }

        internal void BroadcastState()
        {
            // Does nothing outside a lobby. Null string settings are sent as empty strings. The
            // argument order must match the SyncDeathmatchStateV6 signature, and the scene name
            // lets clients drop a snapshot meant for another map. Failures are logged as warnings
            // rather than thrown.
            try
            {
                if (!MyceliumNetwork.InLobby) return;
                MyceliumNetwork.RPC(ModId, nameof(SyncDeathmatchStateV6), ReliableType.Reliable,
                    HostEnabled, ScoreKeeper.MatchLive, KillsToWin.Value, ScoreKeeper.SecondsLeft,
                    CleanupItemsOnDeath.Value, RemoveDamageZones.Value, ScoreKeeper.Serialize(),
                    RestoreLoadoutOnRespawn.Value, DefaultWeapon.Value ?? "",
                    LoadoutExcludedClasses.Value ?? "", LoadoutExcludedWeapons.Value ?? "",
                    ScoreKeeper.MatchOver, ShutdownEnabled.Value,
                    StraftatDeathmatch.Reloading.ReloadBalance.Active,
                    ScoreKeeper.SerializeRivalries(), BountyManager.Serialize(),
                    SceneManager.GetActiveScene().name);
            }
            catch (Exception e)
            {
                if (Log != null) Log.LogWarning("Mycelium broadcast failed: " + e.GetType().Name + " - " + e.Message);
            }
        }

        // Only the lobby host's snapshot is accepted.
        [CustomRPC]
        public void SyncDeathmatchStateV6(bool active, bool matchLive, int killsToWin, int secondsLeft,
            bool cleanupItems, bool removeZones, string scores, bool restoreLoadout,
            string defaultWeapon, string excludedClasses, string excludedWeapons, bool matchOver,
            bool shutdownEnabled, bool reloadRebalance, string rivalries, string bounties, string scene,
            RPCInfo info)
        {
            // The host ignores its own snapshot. Clients drop anything not sent by the current
            // lobby host.
            if (PlayerLookup.IsServer || !MyceliumNetwork.InLobby ||
                info.SenderSteamID != MyceliumNetwork.LobbyHost) return;
            // The mode flag is applied before the scene check, so clients follow the host's on/off
            // state even while their maps differ. Everything else needs matching scene names.
            ScoreKeeper.ApplyHostMode(active);
            if (scene != SceneManager.GetActiveScene().name) return;
            ReloadBalance.ApplySynced(reloadRebalance);
            ScoreKeeper.ApplySynced(active, matchLive, killsToWin, secondsLeft,
                cleanupItems, removeZones, scores, restoreLoadout, defaultWeapon,
                excludedClasses, excludedWeapons, matchOver, shutdownEnabled);
            // Rivalries are cleared when the mode is off or the match is over. Bounties also need
            // Ace Shutdown. Example: active true, matchOver false, shutdownEnabled false passes
            // the rivalries through but passes an empty bounty string.
            ScoreKeeper.ApplyRivalries((active && !matchOver) ? rivalries : "");
            BountyManager.ApplySynced(active && !matchOver && shutdownEnabled ? bounties : "");
        }

        internal void BroadcastAnnouncement(string kind, int actor, int target, int value)
        {
            // Only the host announces. It shows the event locally first and then relays it to the
            // lobby with the current scene name.
            if (!PlayerLookup.IsServer) return;
            ShowAnnouncement(kind, actor, target, value);
            try
            {
                if (MyceliumNetwork.InLobby)
                    MyceliumNetwork.RPC(ModId, nameof(ReceiveAnnouncement), ReliableType.Reliable,
                        kind, actor, target, value, SceneManager.GetActiveScene().name);
            }
            catch (Exception e) { Log?.LogWarning("[Announcement] " + e.Message); }
        }

        [CustomRPC]
        public void ReceiveAnnouncement(string kind, int actor, int target, int value, string scene,
            RPCInfo info)
        {
            // Same host-and-scene gate as the snapshot, so announcements from a different map are
            // not shown.
            if (PlayerLookup.IsServer || !MyceliumNetwork.InLobby ||
                info.SenderSteamID != MyceliumNetwork.LobbyHost) return;
            if (scene != SceneManager.GetActiveScene().name) return;
            ShowAnnouncement(kind, actor, target, value);
        }

        private static void ShowAnnouncement(string kind, int actor, int target, int value)
        {
            // The cue and the chat text are in separate try blocks, so a failing cue does not stop
            // the text and the reverse.
            try
            {
                RewardFeedback.OnEvent(kind, actor, target);
            }
            catch (Exception e) { Log?.LogWarning("[Feedback] Local cue failed: " + e.Message); }

            try
            {
                string text = Localization.Announcement(kind, actor, target, value);
                // A null text means the event has no announcement; only the feedback cue above
                // runs.
                if (text == null) return;
                // The font is prepared before writing the log line, then the text is enlarged and
                // prefixed with the mode tag.
                ChineseFont.PrepareLogFont();
                if (MatchLogs.Instance != null)
                    MatchLogs.Instance.WriteLocalLog(
                        "<size=120%>" + ScoreKeeper.Tag + " " + text + "</size>");
            }
            catch (Exception e) { Log?.LogWarning("[Announcement] Local display failed: " + e.Message); }
        }

        // Only the healed player is sent the heal cue.
        internal void NotifyKillHeal(int playerId, PlayerHealth health)
        {
            // Host only. The healed body must have a spawned NetworkObject because its ObjectId
            // identifies the body to the flash.
            if (!PlayerLookup.IsServer || health == null) return;
            NetworkObject network = health.GetComponent<NetworkObject>();
            if (network == null || !network.IsSpawned) return;
            // The host's own player is shown the flash directly, with no RPC.
            if (playerId == PlayerLookup.LocalPlayerId)
            {
                KillHealFlash.Show(playerId, network.ObjectId);
                return;
            }
            try
            {
                ClientInstance client;
                // Other players are sent a targeted RPC to their Steam id. A missing client or a
                // Steam id of 0 means no cue is sent.
                if (MyceliumNetwork.InLobby && ClientInstance.playerInstances.TryGetValue(playerId, out client) &&
                    client != null && client.PlayerSteamID != 0UL)
                    MyceliumNetwork.RPCTarget(ModId, nameof(ReceiveKillHeal),
                        new Steamworks.CSteamID(client.PlayerSteamID), ReliableType.Reliable,
                        playerId, network.ObjectId,
                        SceneManager.GetActiveScene().name);
            }
            catch (Exception e) { Log?.LogWarning("[Healing] Private feedback failed: " + e.Message); }
        }

        [CustomRPC]
        public void ReceiveKillHeal(int playerId, int bodyId, string scene, RPCInfo info)
        {
            // Accepted only from the lobby host and only for the current scene.
            if (PlayerLookup.IsServer || !MyceliumNetwork.InLobby ||
                info.SenderSteamID != MyceliumNetwork.LobbyHost ||
                scene != SceneManager.GetActiveScene().name) return;
            KillHealFlash.Show(playerId, bodyId);
        }

        [CustomRPC]
        public void RequestLoadoutV2(int playerId, string right, string left, int bodyId,
            string scene, string requestId, RPCInfo info)
        {
            // Only the host handles loadout requests. Null weapon names become empty strings, and
            // the sender's Steam id is passed on so LoadoutSpawner can check who asked.
            if (!PlayerLookup.IsServer) return;
            try { LoadoutSpawner.HandleRemoteRequest(playerId, right ?? "", left ?? "",
                    bodyId, scene, requestId, info.SenderSteamID); }
            catch (Exception e) { Log?.LogWarning("[Loadout] request from player " + playerId + " failed: " + e.GetType().Name + " - " + e.Message); }
        }

        [CustomRPC]
        public void LoadoutSpawnedV2(int playerId, int rightId, int leftId, int bodyId,
            string scene, string requestId, RPCInfo info)
        {
            // Client side of the loadout exchange; the reply must come from the lobby host, and
            // any exception in applying it is swallowed.
            if (PlayerLookup.IsServer || !MyceliumNetwork.InLobby ||
                info.SenderSteamID != MyceliumNetwork.LobbyHost) return;
            try { LoadoutKeeper.OnLoadoutSpawned(playerId, rightId, leftId, bodyId, scene, requestId); }
            catch { }
        }

        /// <summary>
        /// Runs on the pressing peer. Nothing happens while paused, chatting or without a living
        /// body. The host kills directly; a client asks the lobby host over RPC. Allow Kill Self is
        /// not read here, so the host's value decides in KillSelf.
        /// </summary>
        private static void RequestKillSelf()
        {
            try
            {
                PauseManager pause = PauseManager.Instance;
                if (pause != null && (pause.pause || pause.chatting)) return;
                int playerId = PlayerLookup.LocalPlayerId;
                GameObject body;
                if (!PlayerLookup.TryGetLivingBody(playerId, out body)) return;
                int bodyId = body.GetComponent<NetworkObject>().ObjectId;
                string scene = SceneManager.GetActiveScene().name;
                if (PlayerLookup.IsServer) KillSelf(playerId, bodyId, scene);
                else if (MyceliumNetwork.InLobby)
                    MyceliumNetwork.RPCTarget(ModId, nameof(RequestKillSelfV1), MyceliumNetwork.LobbyHost,
                        ReliableType.Reliable, playerId, bodyId, scene);
            }
            catch (Exception e) { if (Log != null) Log.LogWarning("Kill Self failed: " + e.GetType().Name + " - " + e.Message); }
        }

        [CustomRPC]
        public void RequestKillSelfV1(int playerId, int bodyId, string scene, RPCInfo info)
        {
            ClientInstance client;
            // The requesting Steam id must own the named player id, so a request naming another
            // player's id is dropped. Non-hosts and peers outside a lobby also ignore it.
            if (!PlayerLookup.IsServer || !MyceliumNetwork.InLobby ||
                !ClientInstance.playerInstances.TryGetValue(playerId, out client) || client == null ||
                client.PlayerSteamID == 0UL || new CSteamID(client.PlayerSteamID) != info.SenderSteamID) return;
            try { KillSelf(playerId, bodyId, scene); }
            catch (Exception e) { Log?.LogWarning("Kill Self for player " + playerId + " failed: " + e.GetType().Name + " - " + e.Message); }
        }

        /// <summary>
        /// Runs on the host. It refuses when Allow Kill Self is off, when the mode is not active,
        /// when the match is over or when the scene name differs.
        /// </summary>
        private static void KillSelf(int playerId, int bodyId, string scene)
        {
            if (!AllowKillSelf.Value)
            {
                Log?.LogInfo("Kill Self ignored for player " + playerId + ": Allow Kill Self is off on the host.");
                return;
            }
            if (!ScoreKeeper.ModeActiveLocally() || ScoreKeeper.MatchOver || scene != SceneManager.GetActiveScene().name) return;
            GameObject body;
            // The body id must match the player's current living body, so a request sent before a
            // respawn does not kill the new body.
            if (!PlayerLookup.TryGetLivingBody(playerId, out body) ||
                body.GetComponent<NetworkObject>().ObjectId != bodyId) return;
            // Removes 9999 health, well above the 100 plus 25 bonus HP the settings describe, so
            // the player dies and goes through the normal respawn path.
            body.GetComponent<PlayerHealth>().RpcLogic___RemoveHealth_431000436(9999f);
        }
    }
}
