using System;
using System.Collections.Generic;
using System.Reflection;
using FishNet;
using FishNet.Object;
using UnityEngine;

namespace StraftatDeathmatch
{
    // Spawn owner: when a death is confirmed it deletes the dying player's held item, clears their
    // hand sync, and runs the custom spawn selector through PlayerManager.SpawnPlayer. If the direct
    // call throws, the native server respawn remains the fail-safe.
    internal static class RespawnController
    {
        /// <summary>
        /// ServerTick does its work at most once per this interval, and no respawn delay is shorter
        /// than it.
        /// </summary>
        private const float TickSeconds = 0.25f;
        /// <summary>
        /// Minimum gap between two respawn attempts for the same player.
        /// </summary>
        private const float RetrySeconds = 2.5f;

        // A player whose body died but who gets no respawn scheduled for this long gets one forced.
        private const float BodilessGraceSeconds = 4f;
        private const float SweepSeconds = 1f;
        /// <summary>
        /// Keyed by player id. An entry stays until a living body is seen or OnServerSpawned runs,
        /// so failed attempts keep being retried.
        /// </summary>
        private static readonly Dictionary<int, Pending> _pending = new Dictionary<int, Pending>();
        /// <summary>
        /// When each registered player was first seen with no living body and no pending respawn.
        /// </summary>
        private static readonly Dictionary<int, float> _bodilessSince = new Dictionary<int, float>();

        // Each player's own ragdoll, recorded at death, destroyed at respawn.
        private static readonly Dictionary<int, GameObject> _ragdolls = new Dictionary<int, GameObject>();
        /// <summary>
        /// Last suit and cig index per player, with Key as suit and Value as cig. These win over
        /// the body's synced values when respawning.
        /// </summary>
        private static readonly Dictionary<int, KeyValuePair<int, int>> _cosmetics =
            new Dictionary<int, KeyValuePair<int, int>>();

        private static float _nextSweep;
        private static float _nextTick;

        private static MethodInfo _miSpawnPlayer4;
        private static FieldInfo _fiSpawnedObject;
        private static MethodInfo _miCmdRespawnLogic;

        /// <summary>
        /// Looks up PlayerManager members by name. Any member that is not found stays null, and the
        /// paths that need it are skipped rather than thrown on.
        /// </summary>
        public static void Init()
        {
            BindingFlags f = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            _fiSpawnedObject = typeof(PlayerManager).GetField("SpawnedObject", f);
            _miSpawnPlayer4 = typeof(PlayerManager).GetMethod("SpawnPlayer", f, null,
                new[] { typeof(int), typeof(int), typeof(Vector3), typeof(Quaternion) }, null);
            // Exact member name. If it is not found, NativeRespawn does nothing, and a player with
            // no usable spawn point keeps retrying.
            _miCmdRespawnLogic = typeof(PlayerManager).GetMethod("RpcLogic___CmdRespawn_2166136261", f);

            if (_fiSpawnedObject == null || _miSpawnPlayer4 == null)
                DeathmatchPlugin.Log?.LogWarning("[Respawn] PlayerManager internals not found; "
                    + "falling back to the native respawn RPC.");
            if (_miCmdRespawnLogic == null)
                DeathmatchPlugin.Log?.LogWarning("[Respawn] native respawn RPC logic not found.");
        }

        /// <summary>
        /// Remembered cosmetics and the sweep timer are kept across a reset.
        /// </summary>
        public static void Reset()
        {
            _pending.Clear();
            _bodilessSince.Clear();
            _ragdolls.Clear();
            _nextTick = 0f;
        }

        // Called from the Die interception once target, cause, and actor have been valid.
        public static void OnServerDeath(int playerId)
        {
            if (DeathmatchPlugin.CleanupItemsOnDeath.Value)
            {
                DespawnHeldItems(playerId);
                // Sweep every leftover item belonging to a body that is now dead or gone
                // (this player's included), wherever the item object sits.
                SweepOrphanedItems(PlayerLookup.FindBody(playerId));
            }
            if (DeathmatchPlugin.CleanupMinesOnDeath.Value)
                ClearPlacedExplosives(playerId);
            Schedule(playerId);
        }

        public static void Schedule(int playerId)
        {
            // Floored at one tick, e.g. a configured delay of 0 becomes 0.25 s.
            float delay = Mathf.Max(TickSeconds, DeathmatchPlugin.RespawnDelay.Value);
            // Overwrites any existing entry, so a repeated death restarts the attempt count and
            // the retry spacing.
            _pending[playerId] = new Pending { RespawnAt = Time.time + delay };
            Log(playerId, 0, $"respawn queued in {delay:0.00}s");
        }

        // A player who genuinely spawned again is no longer stranded.
        public static void OnServerSpawned(int playerId)
        {
            _pending.Remove(playerId);
            _bodilessSince.Remove(playerId);
        }

        public static void RememberCosmetics(int playerId, int suit, int cig)
        {
            _cosmetics[playerId] = new KeyValuePair<int, int>(suit, cig);
        }

        /// <summary>
        /// Server-side driver. It sweeps orphaned items once a second and makes a respawn attempt
        /// for each player with no living body whose time has come.
        /// </summary>
        public static void ServerTick()
        {
            // Once the match is over the tick stays silent until play resumes.
            if (ScoreKeeper.MatchOver || Time.time < _nextTick)
                return;
            _nextTick = Time.time + TickSeconds;
            if (DeathmatchPlugin.CleanupItemsOnDeath.Value && Time.time >= _nextSweep)
            {
                _nextSweep = Time.time + SweepSeconds;
                SweepOrphanedItems(dyingBody: null);
            }

            // Iterates a copy of the keys, so changes to playerInstances during the loop cannot
            // break the enumeration.
            foreach (int id in new List<int>(ClientInstance.playerInstances.Keys))
            {
                if (PlayerLookup.IsBodyAlive(id, out string bodyReason))
                {
                    _pending.Remove(id);
                    _bodilessSince.Remove(id);
                    continue;
                }

                // A registered player with no living body and no respawn scheduled is a
                // stranded casualty. Force one after a grace period.
                if (!_pending.TryGetValue(id, out Pending pending))
                {
                    // Stranded players are detected only while the match is live. A respawn that
                    // is already queued still goes ahead below.
                    if (!ScoreKeeper.MatchLive)
                        continue;
                    // The first sighting only starts the clock. A player seen at t=10 is queued on
                    // the first tick at or after t=14.
                    if (!_bodilessSince.TryGetValue(id, out float firstSeen))
                    {
                        _bodilessSince[id] = Time.time;
                        continue;
                    }
                    if (Time.time - firstSeen < BodilessGraceSeconds)
                        continue;
                    Log(id, 0, $"no living body ({bodyReason}); scheduling spawn");
                    Schedule(id);
                    pending = _pending[id];
                }
                // LastAttempt starts at -999, so the first attempt is not held back by the retry
                // gap.
                if (Time.time < pending.RespawnAt ||
                    Time.time - pending.LastAttempt < RetrySeconds)
                    continue;
                // After six attempts the spacing widens from 2.5 s to 6 s. Attempts never stop
                // while the body stays dead.
                if (pending.Attempts >= 6 && Time.time - pending.LastAttempt < 6f)
                    continue;

                pending.LastAttempt = Time.time;
                pending.Attempts++;
                // Success is not recorded here. The entry is cleared once a later tick finds a
                // living body.
                TryRespawn(id, pending.Attempts);
            }
        }

        /// <summary>
        /// One spawn attempt: a custom spawn point through SpawnPlayer when possible, and the
        /// native respawn logic otherwise or on failure.
        /// </summary>
        private static void TryRespawn(int playerId, int attempt)
        {
            PlayerManager pm = PlayerLookup.FindPlayerManager(playerId);
            // This still counts as an attempt, and the next one follows the normal retry spacing.
            if (pm == null)
            {
                Log(playerId, attempt, "missing PlayerManager");
                return;
            }

            // Destroy this player's own ragdoll only; any other dead body remains.
            DestroyRagdoll(playerId);

            GetCosmetics(playerId, pm, out int suit, out int cig);
            if (_fiSpawnedObject != null && _miSpawnPlayer4 != null &&
                SpawnSelector.TryPick(playerId, out SpawnPoint spawn,
                    out Vector3 position, out Quaternion rotation))
            {
                try
                {
                    // The previous body is hidden, its items are swept as a dying body's, and it
                    // is despawned before SpawnPlayer runs. If SpawnPlayer then throws, the native
                    // respawn runs with that body already gone.
                    if (_fiSpawnedObject.GetValue(pm) is GameObject old && old != null)
                    {
                        if (old.activeSelf)
                            old.SetActive(false);
                        if (DeathmatchPlugin.CleanupItemsOnDeath.Value)
                            SweepOrphanedItems(old);
                        DespawnOrDestroy(old);
                    }
                    // Any exception here is logged, and the method falls through to the native
                    // respawn.
                    _miSpawnPlayer4.Invoke(pm, new object[] { suit, cig, position, rotation });
                    Log(playerId, attempt, $"spawned at '{spawn.name}'");
                    return;
                }
                catch (Exception ex)
                {
                    Log(playerId, attempt,
                        $"direct spawn failed: {ex.GetType().Name} - {ex.Message}");
                }
            }

            // Reached when reflection is missing, no spawn point was picked, or the direct spawn
            // threw.
            NativeRespawn(pm, playerId, attempt);
        }

        private static void NativeRespawn(PlayerManager pm, int playerId, int attempt)
        {
            if (_miCmdRespawnLogic == null) return;
            try
            {
                _miCmdRespawnLogic.Invoke(pm, null);
                Log(playerId, attempt, "native respawn invoked");
            }
            catch (Exception ex)
            {
                // Reflection wraps the real failure, so the inner exception is logged when there
                // is one.
                Exception inner = ex is TargetInvocationException ie && ie.InnerException != null
                    ? ie.InnerException : ex;
                Log(playerId, attempt,
                    $"native respawn failed: {inner.GetType().Name} - {inner.Message}");
            }
        }

        // Drives vanilla's own spawn method with the given position. Returns false if reflection
        // is unavailable so the caller can fall back to the native RPC.
        public static bool InvokeSpawnPlayer(PlayerManager pm, int suit, int cig,
            Vector3 pos, Quaternion rot)
        {
            // Unlike in TryRespawn, exceptions from the invoked method propagate to the caller.
            if (_miSpawnPlayer4 == null) return false;
            _miSpawnPlayer4.Invoke(pm, new object[] { suit, cig, pos, rot });
            return true;
        }

        /// <summary>
        /// Lookup order: remembered values, then the current body's synced values, then
        /// CosmeticsManager.Instance, then 0.
        /// </summary>
        private static void GetCosmetics(int playerId, PlayerManager pm, out int suit, out int cig)
        {
            if (_cosmetics.TryGetValue(playerId, out KeyValuePair<int, int> remembered))
            {
                suit = remembered.Key;
                cig = remembered.Value;
                return;
            }
            try
            {
                PlayerSetup ps = pm.player != null ? pm.player.GetComponent<PlayerSetup>() : null;
                if (ps != null)
                {
                    suit = ps.sync___get_value_mat();
                    cig = ps.sync___get_value_cig();
                    return;
                }
            }
            catch { }
            suit = CosmeticsManager.Instance != null ? CosmeticsManager.Instance.currentsuitIndex : 0;
            cig = CosmeticsManager.Instance != null ? CosmeticsManager.Instance.currentcigIndex : 0;
        }

        // Despawn every held item (hotbar slot clears, ownership and all synced state drop with
        // the serialized object). Covers both carry slots and any child ItemBehaviour.
        public static void DespawnHeldItems(int playerId)
        {
            PlayerPickup pickup = PlayerLookup.FindPickup(playerId);
            if (pickup == null) return;
            try
            {
                // Both references are read before the synced fields are cleared below. The left
                // one is read only when its flag is set.
                GameObject right = pickup.sync___get_value_objInHand();
                GameObject left = pickup.sync___get_value_hasObjectInLeftHand()
                    ? pickup.sync___get_value_objInLeftHand() : null;

                // Clear both hand flags for every player, including bots.
                pickup.sync___set_value_hasObjectInHand(false, asServer: true);
                pickup.sync___set_value_hasObjectInLeftHand(false, asServer: true);
                pickup.sync___set_value_objInHand(null, asServer: true);
                pickup.sync___set_value_objInLeftHand(null, asServer: true);

                // DespawnOrDestroy ignores null, so an empty hand needs no check.
                DespawnOrDestroy(right);
                DespawnOrDestroy(left);

                // Restrict child sweeping to this actor's live parent. A neighbouring
                // player or an unparent root must not be mistaken for this actor's equipment.
                PlayerHealth actor = pickup.GetComponentInParent<PlayerHealth>(true);
                // Without a PlayerHealth ancestor, the pickup's own object is the root, and only
                // children with no PlayerHealth ancestor match.
                GameObject actorRoot = actor != null ? actor.gameObject : pickup.gameObject;
                foreach (ItemBehaviour child in actorRoot.GetComponentsInChildren<ItemBehaviour>(true))
                {
                    if (child == null) continue;
                    PlayerHealth childActor = child.GetComponentInParent<PlayerHealth>(true);
                    // Skips items that sit under a different PlayerHealth nested inside this root.
                    if (childActor != actor) continue;
                    DespawnOrDestroy(child.gameObject);
                }
            }
            catch (Exception ex)
            {
                DeathmatchPlugin.Log?.LogWarning(
                    $"[Cleanup] held items for player {playerId}: {ex.GetType().Name}");
            }
        }

        // Placed explosives (mines and claymores) of this player are NetworkBehaviours that
        // survive the owner's later death and respawn and keep exploding. Despawn the
        // serialized objects of everything whose authoritative owner id matches.
        public static void ClearPlacedExplosives(int playerId)
        {
            int removed = 0;
            try
            {
                // Inactive objects are included.
                foreach (ProximityMine mine in UnityEngine.Object.FindObjectsOfType<ProximityMine>(true))
                {
                    if (mine == null) continue;
                    // Matched by the owner id of the explosive's synced root object.
                    if (PlayerLookup.GetOwnerIdFromRootObject(mine.sync___get_value__rootObject())
                        != playerId) continue;
                    DespawnOrDestroy(mine.gameObject);
                    removed++;
                }
                foreach (Claymore claymore in UnityEngine.Object.FindObjectsOfType<Claymore>(true))
                {
                    if (claymore == null) continue;
                    if (PlayerLookup.GetOwnerIdFromRootObject(claymore.sync___get_value__rootObject())
                        != playerId) continue;
                    DespawnOrDestroy(claymore.gameObject);
                    removed++;
                }
            }
            catch (Exception ex)
            {
                DeathmatchPlugin.Log?.LogWarning(
                    $"[Cleanup] explosives for player {playerId}: {ex.GetType().Name}");
            }
            if (removed > 0)
                DeathmatchPlugin.Log?.LogInfo(
                    $"[Cleanup] removed {removed} placed explosive(s) of player {playerId}");
        }

        // Removes every item whose owning body is gone, inactive or dead, or is the body named
        // by dyingBody. "Body" is the actor ROOT — the object owning the PlayerHealth. Items
        // owned by a living player are never touched. Returns the number despawned.
        public static int SweepOrphanedItems(GameObject dyingBody)
        {
            int removed = 0;
            try
            {
                // Scans every ItemBehaviour in the scene, inactive ones included. It runs once a
                // second from ServerTick, on each death, and on each direct respawn.
                foreach (ItemBehaviour item in UnityEngine.Object.FindObjectsOfType<ItemBehaviour>(true))
                {
                    if (item == null) continue;
                    if (!IsOrphan(item, dyingBody)) continue;
                    DespawnOrDestroy(item.gameObject);
                    removed++;
                }
            }
            catch (Exception ex)
            {
                DeathmatchPlugin.Log?.LogWarning($"[Cleanup] orphan sweep: {ex.GetType().Name} - {ex.Message}");
            }
            if (removed > 0)
                DeathmatchPlugin.Log?.LogInfo($"[Cleanup] removed {removed} orphaned item(s)");
            return removed;
        }

        private static bool IsOrphan(ItemBehaviour item, GameObject dyingBody)
        {
            // The owner is resolved in order: rootObject, then playerPickup, then the nearest
            // PlayerHealth ancestor.
            GameObject owner = null;

            // Non-null reference pointing at a destroyed object = orphan as well.
            if ((object)item.rootObject != null)
            {
                // Unity's overloaded == reports a destroyed object as null, even though the plain
                // reference check above found one.
                if (item.rootObject == null) return true;
                owner = item.rootObject;
            }
            if (owner == null && (object)item.playerPickup != null)
            {
                if (item.playerPickup == null) return true;
                owner = item.playerPickup.gameObject;
            }
            if (owner == null)
            {
                // No root or pickup reference: fall back to the enclosing actor.
                PlayerHealth actor = item.GetComponentInParent<PlayerHealth>(true);
                if (actor != null) owner = actor.gameObject;
            }
            // An item with no owner reference and no PlayerHealth ancestor is kept.
            if (owner == null)
                return false;

            // Dead actor handed in by the Die interception — that IS this player's body.
            if (dyingBody != null && owner == dyingBody)
                return true;

            // Despawning or destroyed actors no longer own their equipment.
            if (!owner.activeInHierarchy)
                return true;

            PlayerHealth health = owner.GetComponent<PlayerHealth>();
            if (health != null)
            {
                // Either zero health or the killed flag marks the owner as dead.
                if (health.sync___get_value_health() <= 0f ||
                    health.sync___get_value_isKilled())
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Clears one hand's flag and object reference on the server. The held object itself is not
        /// despawned, and any exception is swallowed.
        /// </summary>
        public static void ClearHand(PlayerPickup pickup, bool rightHand)
        {
            if (pickup == null) return;
            try
            {
                if (rightHand)
                {
                    pickup.sync___set_value_hasObjectInHand(false, asServer: true);
                    pickup.sync___set_value_objInHand(null, asServer: true);
                }
                else
                {
                    pickup.sync___set_value_hasObjectInLeftHand(false, asServer: true);
                    pickup.sync___set_value_objInLeftHand(null, asServer: true);
                }
            }
            catch { }
        }

        public static void DespawnOrDestroy(GameObject obj)
        {
            if (obj == null) return;
            try
            {
                // Searches the object and its ancestors, so the nearest NetworkObject found is the
                // one despawned.
                NetworkObject networkObject = obj.GetComponentInParent<NetworkObject>(true);
                // A spawned networked object is despawned when a server is present. Anything else,
                // or a failed despawn, falls back to a local Destroy.
                if (networkObject != null && networkObject.IsSpawned &&
                    InstanceFinder.ServerManager != null)
                {
                    InstanceFinder.ServerManager.Despawn(networkObject);
                    return;
                }
            }
            catch { }

            try
            {
                // Unity's Destroy takes effect at the end of the frame.
                UnityEngine.Object.Destroy(obj);
            }
            catch { }
        }

        // Record which ragdoll belongs to the player who just died: the one nearest the body.
        public static void TrackRagdoll(PlayerHealth health)
        {
            try
            {
                int playerId = PlayerLookup.GetPlayerId(health.sync___get_value_playerValues());
                // A negative id means no player was resolved, so nothing is recorded.
                if (playerId < 0) return;

                RagdollDress nearest = null;
                float nearestDistance = float.MaxValue;
                // Chooses purely by distance among all ragdolls in the scene. On a tie, the first
                // one found is kept.
                foreach (RagdollDress d in UnityEngine.Object.FindObjectsOfType<RagdollDress>(true))
                {
                    float distance = Vector3.Distance(d.transform.position, health.transform.position);
                    if (distance >= nearestDistance) continue;
                    nearestDistance = distance;
                    nearest = d;
                }
                if (nearest != null)
                    _ragdolls[playerId] = nearest.gameObject;
            }
            catch { }
        }

        public static void DestroyRagdoll(int playerId)
        {
            try
            {
                if (_ragdolls.TryGetValue(playerId, out GameObject recorded) && recorded != null)
                    UnityEngine.Object.Destroy(recorded);
                _ragdolls.Remove(playerId);

                // Every unparented HatPosition in the scene is destroyed, not only this player's.
                foreach (HatPosition hat in UnityEngine.Object.FindObjectsOfType<HatPosition>(true))
                {
                    if (hat != null && hat.transform.parent == null)
                        UnityEngine.Object.Destroy(hat.gameObject);
                }
            }
            catch { }
        }

        /// <summary>
        /// Destroys the tracked ragdolls, then every RagdollDress still in the scene.
        /// </summary>
        public static void CleanupWorldEffects()
        {
            try
            {
                foreach (KeyValuePair<int, GameObject> pair in _ragdolls)
                    if (pair.Value != null) UnityEngine.Object.Destroy(pair.Value);
                _ragdolls.Clear();

                foreach (RagdollDress ragdoll in UnityEngine.Object.FindObjectsOfType<RagdollDress>(true))
                    UnityEngine.Object.Destroy(ragdoll.gameObject);
            }
            catch { }
        }

        private static void Log(int playerId, int attempt, string message) =>
            DeathmatchPlugin.Log?.LogInfo(
                $"[Respawn] player={playerId} attempt={attempt}: {message}");

        /// <summary>
        /// A class rather than a struct, so the changes ServerTick makes reach the dictionary
        /// entry.
        /// </summary>
        private class Pending
        {
            public float RespawnAt;
            public int Attempts;
            public float LastAttempt = -999f;
        }
    }
}
