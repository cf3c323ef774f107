/*
 * Maps integer player ids to their ClientInstance, PlayerManager, body GameObject, health and
 * pickup components, and maps bodies, owners and kill sources back to ids, using -1 for an unknown
 * id throughout. FindBody is the core lookup: it tries the manager's current player, then the
 * Bodies cache, then a scan of FishNet's client-spawned objects, and after a failed scan it
 * records a short back-off in Missing. Both dictionaries are static state shared by every caller:
 * RegisterBody fills the cache and Reset empties both. FindHealth and FindPickup build on FindBody
 * and fall back to a scene-wide search. Killer resolution chains FindHealth, FindKiller,
 * GetKillerId and GetOwnerIdFromRootObject.
 */
using System;
using System.Collections.Generic;
using FishNet;
using FishNet.Managing;
using FishNet.Managing.Object;
using FishNet.Object;
using UnityEngine;

namespace StraftatDeathmatch
{
    internal static class PlayerLookup
    {
        /// <summary>
        /// Length of the back-off after a failed scan: a miss at unscaledTime 10.0 makes FindBody
        /// return null without scanning until 10.25.
        /// </summary>
        private const float MissingSeconds = 0.25f;
        /// <summary>
        /// Last known body per player id; every read re-checks the entry with Matches, and FindBody
        /// drops entries that fail.
        /// </summary>
        private static readonly Dictionary<int, GameObject> Bodies = new Dictionary<int, GameObject>();
        /// <summary>
        /// Player id to the unscaledTime before which FindBody skips its spawned-object scan.
        /// </summary>
        private static readonly Dictionary<int, float> Missing = new Dictionary<int, float>();

        /// <summary>
        /// Empties both shared dictionaries so no cached body or pending back-off carries over.
        /// </summary>
        public static void Reset() { Bodies.Clear(); Missing.Clear(); }

        public static void RegisterBody(PlayerValues values)
        {
            int id = GetPlayerId(values);
            // A negative id means there is no PlayerValues or no synced client, so nothing is
            // cached.
            if (id < 0)
                return;
            Bodies[id] = values.gameObject;
            // Clearing the back-off lets the next FindBody for this id use the new entry at once.
            Missing.Remove(id);
        }

        /// <summary>
        /// A body counts only if its NetworkObject is spawned and its PlayerValues resolves to the
        /// same id, so despawned or reassigned objects are rejected.
        /// </summary>
        private static bool Matches(GameObject body, int id)
        {
            if (body == null)
                return false;
            NetworkObject net = body.GetComponent<NetworkObject>();
            return net != null && net.IsSpawned && GetPlayerId(body.GetComponent<PlayerValues>()) == id;
        }

        public static bool IsServer
        {
            get { return InstanceFinder.NetworkManager != null && InstanceFinder.NetworkManager.IsServer; }
        }

        public static int LocalPlayerId
        {
            // Yields -1 when no local ClientInstance exists, matching the unknown id used
            // elsewhere.
            get { return ClientInstance.Instance != null ? ClientInstance.Instance.PlayerId : -1; }
        }

        public static PlayerManager FindPlayerManager(int playerId)
        {
            if (playerId < 0)
                return null;

            ClientInstance client;
            // The instance entry must be present and non-null; otherwise the result is null.
            if (ClientInstance.playerInstances.TryGetValue(playerId, out client) && client != null)
                return client.GetComponent<PlayerManager>();

            return null;
        }

        public static GameObject FindBody(int playerId)
        {
            if (playerId < 0)
                return null;

            // First choice is the manager's current player, accepted only if Matches confirms it.
            PlayerManager manager = FindPlayerManager(playerId);
            if (manager != null && manager.player != null)
            {
                GameObject active = manager.player.gameObject;
                if (Matches(active, playerId))
                    return active;
            }

            GameObject cached;
            if (Bodies.TryGetValue(playerId, out cached) && Matches(cached, playerId))
                return cached;
            // Reached when the cache had no entry or a stale one; removing it keeps a failed
            // object from being checked again.
            Bodies.Remove(playerId);

            float retryAfter;
            // Inside the back-off window the spawned-object scan is skipped and the result is
            // null.
            if (Missing.TryGetValue(playerId, out retryAfter) && Time.unscaledTime < retryAfter)
                return null;

            NetworkManager net = InstanceFinder.NetworkManager;
            // The scan runs only on a client with a ClientManager; otherwise control falls through
            // to set a new back-off.
            if (net != null && net.IsClient && net.ClientManager != null)
            {
                foreach (KeyValuePair<int, NetworkObject> p in net.ClientManager.Objects.Spawned)
                {
                    NetworkObject obj = p.Value;
                    if (obj == null)
                        continue;
                    GameObject go = obj.gameObject;
                    if (Matches(go, playerId))
                    {
                        // A found body is cached and any back-off is cleared, so later calls hit
                        // the cache.
                        Bodies[playerId] = go;
                        Missing.Remove(playerId);
                        return go;
                    }
                }
            }

            // Every path that reaches here restarts the window, so misses inside it never trigger
            // a scan.
            Missing[playerId] = Time.unscaledTime + MissingSeconds;
            return null;
        }

        public static PlayerHealth FindHealth(int playerId)
        {
            GameObject body = FindBody(playerId);
            if (body != null)
            {
                PlayerHealth h = body.GetComponent<PlayerHealth>();
                if (h != null)
                    return h;
            }

            // The fallback includes inactive objects and matches on the PlayerValues held by each
            // health component, at the cost of a scene-wide search.
            PlayerHealth[] all = UnityEngine.Object.FindObjectsOfType<PlayerHealth>(true);
            for (int i = 0; i < all.Length; i++)
            {
                PlayerHealth h = all[i];
                if (h != null && GetPlayerId(h.sync___get_value_playerValues()) == playerId)
                    return h;
            }
            return null;
        }

        public static PlayerPickup FindPickup(int playerId)
        {
            GameObject body = FindBody(playerId);
            if (body != null)
            {
                // Searches children, including inactive ones, so a disabled pickup component under
                // the body is still returned.
                PlayerPickup p = body.GetComponentInChildren<PlayerPickup>(true);
                if (p != null)
                    return p;
            }

            PlayerPickup[] all = UnityEngine.Object.FindObjectsOfType<PlayerPickup>(true);
            for (int i = 0; i < all.Length; i++)
            {
                PlayerPickup p = all[i];
                // Components without playerValues are skipped before the id is compared.
                if (p != null && p.playerValues != null && GetPlayerId(p.playerValues) == playerId)
                    return p;
            }
            return null;
        }

        /// <summary>
        /// The id comes from the client reference returned by sync___get_value_playerClient; a null
        /// values or a missing client both give -1.
        /// </summary>
        public static int GetPlayerId(PlayerValues values)
        {
            if (values == null)
                return -1;
            ClientInstance client = values.sync___get_value_playerClient();
            return client != null ? client.PlayerId : -1;
        }

        public static string GetNameTag(int playerId)
        {
            ClientInstance client;
            if (ClientInstance.playerInstances.TryGetValue(playerId, out client) && client != null)
                return client.PlayerNameTag;
            // Falls back to "Player 3" for id 3 when no instance is registered.
            return "Player " + playerId;
        }

        public static string GetName(int playerId)
        {
            ClientInstance client;
            // Unlike GetNameTag, an empty or null PlayerName also falls back to the generic label.
            if (ClientInstance.playerInstances.TryGetValue(playerId, out client) && client != null && !string.IsNullOrEmpty(client.PlayerName))
                return client.PlayerName;
            return "Player " + playerId;
        }

        // Only a spawned, active, non-killed body counts.
        public static bool TryGetLivingBody(int playerId, out GameObject body)
        {
            body = FindBody(playerId);
            if (body == null || !body.activeInHierarchy)
                return false;
            PlayerHealth health = body.GetComponent<PlayerHealth>();
            NetworkObject net = body.GetComponent<NetworkObject>();
            // FindBody has already matched the id and spawn state; this adds the active,
            // not-killed and health above zero checks.
            return health != null && !health.sync___get_value_isKilled() && health.sync___get_value_health() > 0f && net != null && net.IsSpawned
                && GetPlayerId(body.GetComponent<PlayerValues>()) == playerId;
        }

        /// <summary>
        /// Stricter than TryGetLivingBody: it uses only the manager's current player, with no cache
        /// or scan, and also requires an enabled CharacterController. reason names the first failed
        /// check in the order written and stays empty on success.
        /// </summary>
        public static bool IsBodyAlive(int playerId, out string reason)
        {
            reason = "";
            PlayerManager manager = FindPlayerManager(playerId);
            if (manager == null)
            {
                reason = "missing PlayerManager";
                return false;
            }
            if (manager.player == null)
            {
                reason = "no body";
                return false;
            }
            GameObject body = manager.player.gameObject;
            if (body == null || !body.activeInHierarchy)
            {
                reason = "inactive body";
                return false;
            }
            if (GetPlayerId(body.GetComponent<PlayerValues>()) != playerId)
            {
                reason = "player id mismatch";
                return false;
            }
            PlayerHealth health = body.GetComponent<PlayerHealth>();
            if (health == null)
            {
                reason = "missing PlayerHealth";
                return false;
            }
            if (health.sync___get_value_health() <= 0f || health.sync___get_value_isKilled())
            {
                reason = "dead";
                return false;
            }
            NetworkObject net = body.GetComponent<NetworkObject>();
            if (net == null || !net.IsSpawned)
            {
                reason = "body not spawned";
                return false;
            }
            CharacterController controller = body.GetComponent<CharacterController>();
            if (controller == null || !controller.enabled)
            {
                reason = "character controller not ready";
                return false;
            }
            return true;
        }

        public static int GetOwnerId(NetworkBehaviour behaviour)
        {
            // A missing or invalid owner connection yields -1 before any search.
            FishNet.Connection.NetworkConnection owner = behaviour != null ? behaviour.Owner : null;
            if (owner == null || !owner.IsValid)
                return -1;

            // The dictionary key of the first ClientInstance whose Owner is this same connection
            // is returned.
            foreach (KeyValuePair<int, ClientInstance> pair in ClientInstance.playerInstances)
            {
                ClientInstance client = pair.Value;
                if (client != null && client.Owner == owner)
                    return pair.Key;
            }
            return -1;
        }

        public static int GetOwnerIdFromRootObject(GameObject root)
        {
            if (root == null)
                return -1;

            // Any exception from the searches below is swallowed and the method returns -1.
            try
            {
                // A ClientInstance above or below the object wins first, then a PlayerValues, then
                // a check whether root is a registered body or lies inside one.
                ClientInstance client = root.GetComponentInParent<ClientInstance>(true) ??
                    root.GetComponentInChildren<ClientInstance>(true);
                if (client != null)
                    return client.PlayerId;

                PlayerValues values = root.GetComponentInParent<PlayerValues>(true) ??
                    root.GetComponentInChildren<PlayerValues>(true);
                int id = GetPlayerId(values);
                if (id >= 0)
                    return id;

                foreach (KeyValuePair<int, ClientInstance> pair in ClientInstance.playerInstances)
                {
                    PlayerManager manager = pair.Value != null ? pair.Value.GetComponent<PlayerManager>() : null;
                    if (manager == null || manager.player == null)
                        continue;
                    GameObject body = manager.player.gameObject;
                    if (body == root || root.transform.IsChildOf(body.transform))
                        return pair.Key;
                }
            }
            catch { }
            return -1;
        }

        public static int FindKillerId(int victimId)
        {
            return FindKiller(FindHealth(victimId));
        }

        public static int FindKiller(PlayerHealth health)
        {
            if (health == null)
                return -1;

            Transform killer = null;
            // If sync___get_value_killer throws, the killer is treated as absent, which gives -1.
            try { killer = health.sync___get_value_killer(); } catch { }
            return GetKillerId(killer);
        }

        public static int GetKillerId(Transform killer)
        {
            if (killer == null)
                return -1;

            // Order: a ClientInstance above the killer, then a PlayerValues above or below it,
            // then a mine or claymore resolved through its root object.
            ClientInstance client = killer.GetComponentInParent<ClientInstance>(true);
            if (client != null)
                return client.PlayerId;

            int id = GetPlayerId(killer.GetComponentInParent<PlayerValues>(true) ?? killer.GetComponentInChildren<PlayerValues>(true));
            if (id >= 0)
                return id;

            GameObject root = null;
            // A ProximityMine takes precedence; a Claymore is only looked for when no mine is
            // found.
            ProximityMine mine = killer.GetComponentInParent<ProximityMine>(true) ?? killer.GetComponentInChildren<ProximityMine>(true);
            if (mine != null)
            {
                root = mine.sync___get_value__rootObject();
            }
            else
            {
                Claymore claymore = killer.GetComponentInParent<Claymore>(true) ?? killer.GetComponentInChildren<Claymore>(true);
                if (claymore != null)
                    root = claymore.sync___get_value__rootObject();
            }
            return root != null ? GetOwnerIdFromRootObject(root) : -1;
        }
    }
}
