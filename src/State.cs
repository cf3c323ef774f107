/*
 * Keeps deathmatch scores and match state on both host and clients. On the host, kills and bounty
 * claims go through CombatRules, and ServerTick keeps the roster, ace flags and time limit
 * current. A dirty flag makes BroadcastState run on any change or at least every two seconds. A
 * score target or expired clock starts a delayed win sequence that ends the round and changes
 * scene. Clients instead rebuild their tables from the host's serialized strings in ApplySynced
 * and ApplyRivalries, and their getters ignore synced flags once the last sync is six seconds old.
 * Reset is expected once per map to clear counters, clocks and guards.
 */
using System.Collections.Generic;
using System.Text;
using System.Reflection;
using BepInEx.Logging;
using FishNet.Object;
using HarmonyLib;
using MyceliumNetworking;
using Steamworks;
using UnityEngine;
using UnityEngine.UI;

namespace StraftatDeathmatch {
    internal static class ScoreKeeper {
        public const string Tag = "<b><color=#FF4040>[DM]</color></b>";
        static readonly CombatRules Rules = new CombatRules();
        /// <summary>
        /// Client copies of host flags, filled only by ApplySynced; the host answers from
        /// CombatRules instead.
        /// </summary>
        static readonly HashSet<int> SyncedAces = new HashSet<int>();
        static readonly HashSet<int> SyncedUnderdogs = new HashSet<int>();
        /// <summary>
        /// Each key packs seeker into the high 32 bits and target into the low 32, so seeker 3 and
        /// target 5 give 0x0000000300000005.
        /// </summary>
        static readonly HashSet<long> SyncedRivalries = new HashSet<long>();
        /// <summary>
        /// Remembers the ClientInstance seen for each id so RefreshRoster can notice an id that
        /// left or now belongs to a different instance.
        /// </summary>
        static readonly Dictionary<int, ClientInstance> KnownPlayers = new Dictionary<int, ClientInstance>();
        public static Dictionary<int, int> Kills { get { return Rules.Kills; } }
        public static Dictionary<int, int> Deaths { get { return Rules.Deaths; } }
        public static Dictionary<int, int> Scores { get { return Rules.Scores; } }
        public static Dictionary<int, int> Streaks { get { return Rules.Streaks; } }
        /// <summary>
        /// Counts Reset calls, so a stored epoch that differs means the map state was cleared
        /// since.
        /// </summary>
        public static int RoundEpoch { get; private set; }

        public static void Init() {
            // Looked up with non-public flags included; if it is missing, WinSequence skips only
            // that call.
            _miRoundWon = typeof(GameManager).GetMethod("RoundWon", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (_miRoundWon == null) DeathmatchPlugin.Log?.LogWarning("GameManager.RoundWon not found; round wins will not award match points.");
        }

        public static void Reset() {
            RoundEpoch++;
            Rules.Clear();
            KnownPlayers.Clear();
            SyncedUnderdogs.Clear();
            SyncedAces.Clear();
            SyncedRivalries.Clear();
            LastSyncTime = -999f;
            SyncedMatchLive = false;
            SyncedActive = false;
            MatchOver = false;
            AnyDeathThisMap = false;
            LocalDiedThisMap = false;
            _clockStart = -1f;
            _clockRunning = false;
            SyncedSecondsLeft = -1;
            _countdownEndsAt = -1f;
            _winInProgress = false;
            _suddenDeathAnnounced = false;
            DeathsHandled.Clear();
            // Marked dirty so the next ServerTick broadcasts the cleared board instead of waiting
            // up to two seconds.
            _dirty = true;
            _nextBroadcast = 0f;
        }

        public static bool ModeActiveLocally() {
            if (GameManager.Instance == null) return false;
            // Clients follow the mode flag set by ApplyHostMode; only the host reads its own
            // setting.
            if (!PlayerLookup.IsServer) return _hostActive;
            return DeathmatchPlugin.HostEnabled;
        }

        public static bool IsMidMatchLocally() {
            // A death on this map, or being more than a second past the start countdown, settles
            // it on host and client alike.
            if (AnyDeathThisMap || LocalDiedThisMap) return true;
            if (_countdownEndsAt > 0f && Time.time > _countdownEndsAt + 1f) return true;
            if (PlayerLookup.IsServer) return false;
            // A client trusts a sync younger than six seconds; with no fresh sync it assumes the
            // match is live once the level has been loaded for over 20 seconds.
            if (Time.unscaledTime - LastSyncTime < 6f) return SyncedMatchLive;
            return Time.timeSinceLevelLoad > 20f;
        }

        public static bool MatchLive {
            get {
                if (!PlayerLookup.IsServer) return SyncedMatchLive;
                return IsMidMatchLocally();
            }
        }

        public static bool HostReportsLive {
            get { return SyncedActive && SyncedMatchLive && Time.unscaledTime - LastSyncTime < 6f; }
        }

        public static int StartTimesIssued { get; private set; }

        public static int EffectiveKillsToWin {
            get {
                if (PlayerLookup.IsServer) return DeathmatchPlugin.KillsToWin.Value;
                // Zero or below means no host value arrived yet, so the local setting stands in.
                return SyncedKillsToWin > 0 ? SyncedKillsToWin : DeathmatchPlugin.KillsToWin.Value;
            }
        }

        public static bool CleanupItemsEffective {
            get { return PlayerLookup.IsServer ? DeathmatchPlugin.CleanupItemsOnDeath.Value : SyncedCleanupItems; }
        }

        public static bool RemoveDamageZonesEffective {
            get { return PlayerLookup.IsServer ? DeathmatchPlugin.RemoveDamageZones.Value : SyncedRemoveDamageZones; }
        }

        public static int SecondsLeft {
            get {
                if (!PlayerLookup.IsServer) {
                    // Negative means no limit or unknown; a stopped clock or finished match shows
                    // the synced value as is. Otherwise the client counts down between syncs: 90
                    // synced 2.3 seconds ago shows CeilToInt(87.7) = 88.
                    if (SyncedSecondsLeft < 0 || !_clockRunning || MatchOver) return SyncedSecondsLeft;
                    float age = Time.unscaledTime - LastSyncTime;
                    return Mathf.Max(0, Mathf.CeilToInt(SyncedSecondsLeft - age));
                }
                int limit = DeathmatchPlugin.TimeLimitMinutes.Value;
                // A limit of zero or less disables the clock and reports -1. With 5 minutes and
                // 12.4 seconds elapsed, CeilToInt(300 - 12.4) = 288.
                if (limit <= 0) return -1;
                return Mathf.Max(0, Mathf.CeilToInt(limit * 60f - ClockSeconds));
            }
        }

        /// <summary>
        /// Zero until ServerTick sets _clockStart.
        /// </summary>
        static float ClockSeconds { get { return _clockStart < 0f ? 0f : Mathf.Max(0f, Time.time - _clockStart); } }

        public static void OnStartTimeIssued(float secondsTillStart) {
            // A negative delay clamps to now; this end time later becomes the clock start and
            // marks the match live one second after it passes.
            _countdownEndsAt = Time.time + Mathf.Max(0f, secondsTillStart);
            StartTimesIssued++;
        }
        static float _clockStart = -1f;
        static float _countdownEndsAt = -1f;
        static readonly DeathLedger DeathsHandled = new DeathLedger();
        static MethodInfo _miRoundWon;
        public static int SyncedSecondsLeft = -1;
        public static bool SyncedCleanupItems = true;

        public static void MarkDirty() { _dirty = true; }

        public static bool TryBeginDeath(int victimId, PlayerHealth health) {
            // Only a body at zero health or flagged killed qualifies; DeathLedger then rejects the
            // same body twice, or a second death of that player within 0.1 seconds.
            if (health == null || (health.sync___get_value_health() > 0f && !health.sync___get_value_isKilled())) return false;
            if (!DeathsHandled.Begin(victimId, health.gameObject.GetInstanceID(), true, Time.unscaledTime)) return false;
            AnyDeathThisMap = true;
            return true;
        }

        public static void OnServerKill(int victimId, int killerId, Vector3 deathPosition, bool victimWasAce) {
            // Nothing counts once a winner is set. The victim must be in the roster, while an
            // unknown killer becomes -1 and the death is recorded without one.
            if (MatchOver) return;
            RefreshRoster();
            if (!ClientInstance.playerInstances.ContainsKey(victimId)) return;
            if (!ClientInstance.playerInstances.ContainsKey(killerId)) killerId = -1;
            PlayerHealth killerHealth = killerId >= 0 ? PlayerLookup.FindHealth(killerId) : null;
            // The killer counts as alive only if their body is active, above zero health and not
            // flagged killed; this gates kill healing and is handed to RecordDeath.
            bool killerAlive = killerHealth != null && killerHealth.gameObject.activeInHierarchy
                && killerHealth.sync___get_value_health() > 0f && !killerHealth.sync___get_value_isKilled();
            CombatRules.Result result = Rules.RecordDeath(victimId, killerId, DeathmatchPlugin.RevengeEnabled.Value, DeathmatchPlugin.ShutdownEnabled.Value, killerAlive, ClientInstance.playerInstances.Keys, victimWasAce);
            if (result.Credited) {
                if (DeathmatchPlugin.KillHealing.Value && killerAlive && !result.KillerIsAce) UnderdogBonus.HealOnKill(killerId, killerHealth);
                if (result.Shutdown) BountyManager.Spawn(deathPosition);
                // A kill that is both revenge and shutdown sends one combined announcement rather
                // than two.
                if (result.Revenge && result.Shutdown) Announce("revenge_shutdown", killerId, victimId);
                else if (result.Revenge) Announce("revenge", killerId, victimId);
                else if (result.Shutdown) Announce("shutdown", killerId, victimId);
                if (result.NemesisCreated) Announce("nemesis", killerId, victimId);
                int killerScore = CombatRules.Get(Scores, killerId);
                int target = DeathmatchPlugin.KillsToWin.Value;
                if (DeathmatchPlugin.KillFeedInChat.Value) Announce("score", killerId, value: killerScore);
                // The host's own target is used here; StartWin ignores any call after the first
                // win.
                if (killerScore >= target) StartWin(killerId, "reached the score target");
            }
            // Runs whether or not the kill was credited, since RecordDeath may still have changed
            // the tables.
            RefreshAceStatuses();
            _dirty = true;
        }

        public static bool IsUnderdog(int id) {
            if (id < 0) return false;
            // Stale syncs older than six seconds make every client answer false.
            if (!PlayerLookup.IsServer) return SyncedActive && Time.unscaledTime - LastSyncTime < 6f && SyncedUnderdogs.Contains(id);
            return DeathmatchPlugin.UnderdogEnabled.Value && Rules.IsUnderdog(id, ClientInstance.playerInstances.Keys);
        }

        public static bool IsAce(int id) {
            // Clients also need the host's shutdown setting on before any ace flag counts.
            if (!PlayerLookup.IsServer) return SyncedActive && SyncedShutdownEnabled && Time.unscaledTime - LastSyncTime < 6f && SyncedAces.Contains(id);
            return Rules.IsAce(id, ClientInstance.playerInstances.Keys, DeathmatchPlugin.ShutdownEnabled.Value);
        }

        static void RefreshAceStatuses() {
            // Each returned pair is a player id and the announcement kind for that change; it is
            // announced only in host mode, but any change marks the state dirty.
            foreach (KeyValuePair<int, string> change in Rules.RefreshAces(ClientInstance.playerInstances.Keys, DeathmatchPlugin.HostEnabled && DeathmatchPlugin.ShutdownEnabled.Value)) {
                if (DeathmatchPlugin.HostEnabled) Announce(change.Value, change.Key);
                _dirty = true;
            }
        }

        public static bool IsNemesis(int seeker, int target) {
            if (seeker < 0 || target < 0 || seeker == target) return false;
            if (PlayerLookup.IsServer) return DeathmatchPlugin.RevengeEnabled.Value && Rules.IsNemesis(seeker, target);
            // The uint casts keep a value's sign bits out of the other half of the packed key.
            return SyncedActive && Time.unscaledTime - LastSyncTime < 6f && SyncedRivalries.Contains(((long)(uint)seeker << 32) | (uint)target);
        }

        public static string SerializeRivalries() {
            // With revenge off the string is empty, and ApplyRivalries then leaves the synced set
            // empty.
            if (!DeathmatchPlugin.RevengeEnabled.Value) return "";
            StringBuilder rivalries = new StringBuilder();
            foreach (KeyValuePair<int, int> pair in Rules.Rivalries()) {
                if (rivalries.Length > 0) rivalries.Append(';');
                // Produces "seeker:target" pairs joined by semicolons, e.g. "3:5;7:3".
                rivalries.Append(pair.Key).Append(':').Append(pair.Value);
            }
            return rivalries.ToString();
        }

        public static void ApplyRivalries(string data) {
            // Cleared first so pairs the host dropped disappear; malformed entries are skipped
            // without error.
            SyncedRivalries.Clear();
            if (string.IsNullOrEmpty(data)) return;
            foreach (string part in data.Split(';')) {
                string[] bits = part.Split(':');
                int seeker, target;
                if (bits.Length == 2 && int.TryParse(bits[0], out seeker) && int.TryParse(bits[1], out target)) SyncedRivalries.Add(((long)(uint)seeker << 32) | (uint)target);
            }
        }

        public static void AwardBounty(int player) {
            if (!PlayerLookup.IsServer || MatchOver || !ClientInstance.playerInstances.ContainsKey(player)) return;
            RefreshRoster();
            Rules.AwardBounty(player);
            Announce("bounty_claimed", player);
            RefreshAceStatuses();
            _dirty = true;
            // A bounty adds score through CombatRules, so it can reach the target just as a kill
            // does.
            if (CombatRules.Get(Scores, player) >= DeathmatchPlugin.KillsToWin.Value) StartWin(player, "claimed an ace bounty");
        }

        static void RefreshRoster() {
            // First drops ids whose ClientInstance is gone or replaced, clearing their stats and
            // death record. Then it adds unseen ids, so a replaced id returns in the same call
            // with fresh stats.
            var stale = new List<int>();
            foreach (int id in KnownPlayers.Keys) {
                ClientInstance current;
                if (!ClientInstance.playerInstances.TryGetValue(id, out current) || current != KnownPlayers[id]) stale.Add(id);
            }
            foreach (int id in stale) {
                Rules.RemovePlayer(id);
                KnownPlayers.Remove(id);
                DeathsHandled.Remove(id);
                _dirty = true;
            }
            foreach (KeyValuePair<int, ClientInstance> pair in ClientInstance.playerInstances) {
                if (!KnownPlayers.ContainsKey(pair.Key)) {
                    KnownPlayers[pair.Key] = pair.Value;
                    _dirty = true;
                }
            }
        }

        public static void ServerTick() {
            RefreshRoster();
            RefreshAceStatuses();
            // With host mode off, only roster and ace upkeep and broadcasting run, with no clock
            // or win checks.
            if (!DeathmatchPlugin.HostEnabled) {
                BroadcastIfDue();
                return;
            }
            if (MatchOver || _winInProgress) {
                BroadcastIfDue();
                return;
            }
            // Set once, when the match first counts as live: the countdown end if one was issued,
            // otherwise now.
            if (_clockStart < 0f && MatchLive) _clockStart = _countdownEndsAt > 0f ? _countdownEndsAt : Time.time;
            int limit = DeathmatchPlugin.TimeLimitMinutes.Value;
            if (limit > 0 && _clockStart >= 0f && ClockSeconds >= limit * 60f) {
                // Roster players with no score count as 0, and a higher score clears the tie flag.
                // Scores 5, 5 and 3 tie, so sudden death is announced once. A later tick with a
                // single leader ends the match with the reason "sudden death".
                int best = -1, bestScore = -1;
                bool tied = false;
                foreach (KeyValuePair<int, ClientInstance> pair in ClientInstance.playerInstances) {
                    int value;
                    int score = Scores.TryGetValue(pair.Key, out value) ? value : 0;
                    if (score > bestScore)
                    {
                        bestScore = score;
                        best = pair.Key;
                        tied = false;
                    }
                    else if (score == bestScore) tied = true;
                }
                if (best >= 0 && !tied) StartWin(best, _suddenDeathAnnounced ? "sudden death" : "time is up");
                else if (!_suddenDeathAnnounced) {
                    _suddenDeathAnnounced = true;
                    Announce("sudden_death");
                }
            }
            BroadcastIfDue();
        }

        static void BroadcastIfDue() {
            // Broadcasts on any change, and otherwise every two seconds as a refresh.
            if (!_dirty && Time.time < _nextBroadcast) return;
            _dirty = false;
            _nextBroadcast = Time.time + 2f;
            if (DeathmatchPlugin.Instance != null) DeathmatchPlugin.Instance.BroadcastState();
        }

        static void StartWin(int winnerId, string why) {
            // MatchOver is set at once so OnServerKill and AwardBounty stop counting while the
            // sequence waits.
            if (_winInProgress || MatchOver) return;
            _winInProgress = true;
            MatchOver = true;
            _dirty = true;
            DeathmatchPlugin.Log?.LogInfo("[Score] player " + winnerId + " wins (" + why + ")");
            // The coroutine runs on GameManager when present, otherwise on the plugin.
            MonoBehaviour runner = GameManager.Instance != null ? GameManager.Instance : DeathmatchPlugin.Instance;
            if (runner != null) runner.StartCoroutine(WinSequence(winnerId));
        }

        static System.Collections.IEnumerator WinSequence(int winnerId) {
            yield return new WaitForSeconds(1.5f);
            bool roundEnded = false;
            try {
                // Without a ScoreManager, the player id doubles as the team id.
                int team = ScoreManager.Instance != null ? ScoreManager.Instance.GetTeamId(winnerId) : winnerId;
                int score;
                int winnerScore = Scores.TryGetValue(winnerId, out score) ? score : 0;
                Announce("win", winnerId, value: winnerScore);
                if (ScoreManager.Instance != null) ScoreManager.Instance.AddRoundScore(team, 1);
                if (_miRoundWon != null && GameManager.Instance != null) _miRoundWon.Invoke(GameManager.Instance, new object[] { team });
                if (RoundManager.Instance != null) {
                    RoundManager.Instance.CmdEndRound(team);
                    roundEnded = true;
                }
            } catch (System.Exception e) {
                DeathmatchPlugin.Log?.LogError("[Score] win sequence failed: " + e);
            }
            yield return new WaitForSeconds(4f);
            // If no round was ended, because there was no RoundManager or an exception came first,
            // the flags are cleared so play goes on and a later win can start again.
            if (roundEnded) {
                try {
                    if (SceneMotor.Instance != null) SceneMotor.Instance.ChangeNetworkScene();
                }
                catch (System.Exception e) { DeathmatchPlugin.Log?.LogError("[Score] scene change failed: " + e); }
            }
            else { MatchOver = false; _winInProgress = false; _dirty = true; }
        }

        public static void Chat(string text) {
            try {
                // Only the host writes to the log; any exception is swallowed.
                if (!PlayerLookup.IsServer || PauseManager.Instance == null) return;
                PauseManager.Instance.WriteLog(text);
            } catch {
            }
        }

        static void Announce(string kind, int actor = -1, int target = -1, int value = 0) {
            if (DeathmatchPlugin.Instance != null) DeathmatchPlugin.Instance.BroadcastAnnouncement(kind, actor, target, value);
        }

        /// <summary>
        /// One entry per roster player, "id:kills:deaths:score:streak:underdog:ace" joined by
        /// semicolons, e.g. "2:4:1:5:3:0:1"; ApplySynced expects exactly these seven fields.
        /// </summary>
        public static string Serialize() {
            var sb = new StringBuilder();
            foreach (var kv in ClientInstance.playerInstances) {
                int id = kv.Key;
                int kills;
                int deaths;
                int killCount = Kills.TryGetValue(id, out kills) ? kills : 0;
                int deathCount = Deaths.TryGetValue(id, out deaths) ? deaths : 0;
                if (sb.Length > 0) sb.Append(';');
                sb.Append(id).Append(':').Append(killCount).Append(':').Append(deathCount)
                  .Append(':').Append(CombatRules.Get(Scores, id)).Append(':').Append(CombatRules.Get(Streaks, id))
                  .Append(':').Append(IsUnderdog(id) ? 1 : 0)
                  .Append(':').Append(IsAce(id) ? 1 : 0);
            }
            return sb.ToString();
        }
        static bool _hostActive;
        public static bool SyncedActive;
        public static bool SyncedMatchLive;
        public static int SyncedKillsToWin;
        public static bool SyncedRemoveDamageZones;
        static bool _clockRunning;
        public static bool SyncedShutdownEnabled;
        static bool _winInProgress;
        static bool _suddenDeathAnnounced;
        static bool _dirty;
        static float _nextBroadcast;
        public static void ApplyHostMode(bool active) { _hostActive = active; }
        /// <summary>
        /// Setting LastSyncTime to -999 fails every six-second freshness check at once.
        /// </summary>
        public static void ForgetHost() { _hostActive = false; SyncedActive = false; LastSyncTime = -999f; }
        public static bool MatchOver;
        public static bool AnyDeathThisMap;
        public static bool LocalDiedThisMap;
        public static float LastSyncTime = -999f;
        public static bool SyncedRestoreLoadout = true;
        public static string SyncedDefaultWeapon = "Gun";
        public static string SyncedExcludedClasses = "DualLauncher";
        public static string SyncedExcludedWeapons = "";

        public static void ApplySynced(bool active, bool matchLive, int killsToWin, int secondsLeft, bool cleanupItems, bool removeZones, string data, bool restoreLoadout,
            string defaultWeapon, string excludedClasses, string excludedWeapons, bool matchOver, bool shutdownEnabled) {
            SyncedRestoreLoadout = restoreLoadout; SyncedDefaultWeapon = defaultWeapon ?? ""; SyncedExcludedClasses = excludedClasses ?? ""; SyncedExcludedWeapons = excludedWeapons ?? "";
            SyncedActive = active; SyncedMatchLive = matchLive; SyncedKillsToWin = killsToWin;
            // Infers whether the host clock runs from successive values. 120 then 118 means
            // running, an equal value keeps the last state, and a rise or any negative value means
            // stopped.
            if (secondsLeft < 0 || SyncedSecondsLeft < 0 || secondsLeft > SyncedSecondsLeft) _clockRunning = false;
            else if (secondsLeft < SyncedSecondsLeft) _clockRunning = true;
            SyncedSecondsLeft = secondsLeft;
            SyncedCleanupItems = cleanupItems;
            SyncedRemoveDamageZones = removeZones;
            LastSyncTime = Time.unscaledTime;
            MatchOver = matchOver;
            SyncedShutdownEnabled = shutdownEnabled;
            // The tables are rebuilt from scratch on each sync; an entry without exactly seven
            // integers is skipped.
            Rules.Clear();
            SyncedUnderdogs.Clear();
            SyncedAces.Clear();
            if (string.IsNullOrEmpty(data)) return;
            foreach (var part in data.Split(';')) {
                var bits = part.Split(':');
                int id, k, d, s, streak, ub, ace;
                if (bits.Length == 7 && int.TryParse(bits[0], out id) && int.TryParse(bits[1], out k)
                    && int.TryParse(bits[2], out d) && int.TryParse(bits[3], out s) && int.TryParse(bits[4], out streak)
                    && int.TryParse(bits[5], out ub) && int.TryParse(bits[6], out ace)) {
                    Kills[id] = k;
                    Deaths[id] = d;
                    Scores[id] = s;
                    Streaks[id] = streak;
                    if (ub == 1) SyncedUnderdogs.Add(id);
                    if (ace == 1) SyncedAces.Add(id);
                }
            }
        }

        public struct Row {
            public int PlayerId;
            public int Kills;
            public int Deaths;
            public int Score;
        }

        public static List<Row> GetRows() {
            var rows = new List<Row>();
            foreach (var kv in ClientInstance.playerInstances) {
                int id = kv.Key;
                int k;
                int d;
                rows.Add(new Row {
                    PlayerId = id,
                    Kills = Kills.TryGetValue(id, out k) ? k : 0,
                    Deaths = Deaths.TryGetValue(id, out d) ? d : 0,
                    Score = CombatRules.Get(Scores, id),
                });
            }
            // Orders by score descending, then fewer deaths, then lower player id, so equal rows
            // always sort the same way.
            rows.Sort((a, b) => {
                if (a.Score != b.Score) return b.Score.CompareTo(a.Score);
                if (a.Deaths != b.Deaths) return a.Deaths.CompareTo(b.Deaths);
                return a.PlayerId.CompareTo(b.PlayerId);
            });
            return rows;
        }
    }

    /// <summary>
    /// Remembers the scene, spawn generation and body from the previous Observe call.
    /// </summary>
    internal sealed class LocalSpawnHistory {
        int _scene = -1, _body;
        uint _generation;
        public bool Observe(int scene, uint generation, int body, bool host, bool syncedLive) {
            // True for a new nonzero body in the same scene and generation. On a client, a scene
            // change while the host reports live also counts. On the host the first call is false,
            // because the stored body starts at 0.
            bool changed = (_scene == scene && _generation == generation && _body != 0 && _body != body) || (!host && _scene != scene && syncedLive);
            _scene = scene;
            _generation = generation;
            _body = body;
            return changed;
        }
    }

    /// <summary>
    /// Captures the start count at creation; Late is true while the host is live and no new start
    /// time has been issued since.
    /// </summary>
    internal sealed class LateJoinWatch {
        private readonly int _starts;
        public LateJoinWatch(int startTimesIssued) { _starts = startTimesIssued; }
        public bool Late(int startTimesIssued, bool hostLive) { return hostLive && startTimesIssued == _starts; }
    }

    /// <summary>
    /// Tracks each player's last handled body and the time it was handled, keyed by player id.
    /// </summary>
    internal sealed class DeathLedger {
        readonly Dictionary<int, int> _bodies = new Dictionary<int, int>();
        readonly Dictionary<int, float> _times = new Dictionary<int, float>();
        public bool Begin(int player, int body, bool dead, float now) {
            int previous;
            if (!dead || body == 0 || (_bodies.TryGetValue(player, out previous) && previous == body)) return false;
            float lastTime;
            // A second death within 0.1 seconds is refused even when the body differs.
            if (_times.TryGetValue(player, out lastTime) && now - lastTime < 0.1f) return false;
            _bodies[player] = body; _times[player] = now; return true;
        }
        public void Clear() { _bodies.Clear(); _times.Clear(); }
        public void Remove(int player) { _bodies.Remove(player); _times.Remove(player); }
    }
}
