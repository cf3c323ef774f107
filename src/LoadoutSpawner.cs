/*
 * Validates a player's request to restore saved weapons on respawn, spawns up to two networked
 * weapon items beside that player's current living body, and answers the requester with the new
 * object IDs. The host's own requests enter through HandleLocalRequest and are answered by calling
 * LoadoutKeeper directly. Remote requests enter through HandleRemoteRequest, which first ties the
 * Steam sender to the lobby player, and are answered by a targeted reliable RPC. Spawned items go
 * into a pending list that repeated ServerTick calls drain, releasing items once held or removing
 * them after a timeout.
 */
using System;
using System.Collections.Generic;
using FishNet;
using FishNet.Object;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace StraftatDeathmatch
{
  /// <summary>
  /// The server side of the loadout-on-respawn mode. It spawns a player's saved weapons
  /// next to that player's current living body.
  /// </summary>
  internal static class LoadoutSpawner
  {
    /// <summary>
    /// Items spawned but not yet seen held; ServerTick walks it backwards so removals do not skip
    /// entries.
    /// </summary>
    static readonly List<Pending> _pending = new List<Pending>();
    /// <summary>
    /// Per player, the body whose loadout was already restored; Handle compares it by reference so
    /// each living body gets at most one restore.
    /// </summary>
    static readonly Dictionary<int, GameObject> _restoredBodies = new Dictionary<int, GameObject>();
    /// <summary>
    /// Seconds a spawned item may stay unheld before ServerTick removes it.
    /// </summary>
    const float UnclaimedSeconds = 6f;

    /// <summary>
    /// Clearing _restoredBodies lets a body recorded before the reset be restored again.
    /// </summary>
    public static void Reset() { _pending.Clear(); _restoredBodies.Clear(); }

    /// <summary>The host's own loadout restore can run locally (it is the server).</summary>
    public static void HandleLocalRequest(
        int playerId, string right, string left, int bodyId, string scene, string requestId)
    {
      // Only the host's own player ID is accepted here; any other ID is dropped without Reject's
      // log line.
      if (playerId != PlayerLookup.LocalPlayerId) return;
      // A Nil sender with local=true makes Reply call LoadoutKeeper directly instead of sending an
      // RPC.
      Handle(playerId, right, left, bodyId, scene, requestId, Steamworks.CSteamID.Nil, true);
    }

    public static void HandleRemoteRequest(
        int playerId, string right, string left, int bodyId, string scene,
        string requestId, Steamworks.CSteamID sender)
    {
      // Requires a lobby and a ClientInstance for the claimed playerId whose nonzero Steam ID
      // equals the actual RPC sender, so a request naming another player's ID is rejected.
      if (!MyceliumNetworking.MyceliumNetwork.InLobby ||
          !ClientInstance.playerInstances.TryGetValue(playerId, out ClientInstance sender_instance) ||
          sender_instance == null || sender_instance.PlayerSteamID == 0 ||
          new Steamworks.CSteamID(sender_instance.PlayerSteamID) != sender)
      {
        Reject(playerId, "sender does not match the lobby player");
        return;
      }

      Handle(playerId, right, left, bodyId, scene, requestId, sender, false);
    }

    static void Handle(
        int playerId, string right, string left, int bodyId, string scene,
        string requestId, Steamworks.CSteamID sender, bool local)
    {
      // Every gate is checked on this machine: it must be the server, the mode must be active, the
      // match not over and the restore option on.
      if (!PlayerLookup.IsServer ||
          !ScoreKeeper.ModeActiveLocally() ||
          ScoreKeeper.MatchOver ||
          !DeathmatchPlugin.RestoreLoadoutOnRespawn.Value)
      {
        Reject(playerId, "restore is not active on the host");
        return;
      }

      // The scene name must match the active scene; a null or empty requestId is refused because
      // it is echoed back in the reply.
      if (scene != SceneManager.GetActiveScene().name || string.IsNullOrEmpty(requestId))
      {
        Reject(playerId, "wrong scene or missing request ID");
        return;
      }

      // bodyId must equal the NetworkObject ID of the player's current living body, so a request
      // made for a dead or replaced body spawns nothing.
      if (!PlayerLookup.TryGetLivingBody(playerId, out GameObject expectedBody) ||
          expectedBody.GetComponent<NetworkObject>().ObjectId != bodyId)
      {
        Reject(playerId, "requested body is not the current living body");
        return;
      }

      if (_restoredBodies.TryGetValue(playerId, out GameObject restoredBody) &&
          ReferenceEquals(restoredBody, expectedBody))
      {
        // A duplicate RPC/client re-send cannot create more item objects.
        return;
      }

      // Recorded before spawning, so the body counts as restored even if SpawnOne later returns
      // -1.
      _restoredBodies[playerId] = expectedBody;
      var pick = new List<string>(2);
      // Null names are checked as empty; only names LoadoutRules accepts as restorable are kept,
      // right hand first.
      if (LoadoutRules.IsRestorablePrefab(right ?? "")) pick.Add(right);
      if (LoadoutRules.IsRestorablePrefab(left ?? "")) pick.Add(left);
      // With neither hand restorable, the configured default weapon is used if non-empty and
      // known; otherwise pick stays empty and both IDs come back as -1.
      if (pick.Count == 0)
      {
        string fallback = LoadoutRules.DefaultWeapon;
        if (fallback.Length > 0 && LoadoutRules.IsKnownWeapon(fallback)) pick.Add(fallback);
      }
      // The left item is dropped when reload balance is active or the first prefab's Weapon
      // requires both hands; e.g. pick [A, B] with A two-handed spawns only A and leftId stays -1.
      if (pick.Count > 1)
      {
        var first = LoadoutRules.GetPrefab(pick[0]);
        var firstWeapon = first != null ? first.GetComponent<Weapon>() : null;
        if (Reloading.ReloadBalance.Active || (firstWeapon != null && firstWeapon.requireBothHands))
          pick.RemoveAt(1);
      }

      // -1 marks a hand with nothing spawned, either because pick was short or SpawnOne failed.
      int rightId = pick.Count > 0 ? SpawnOne(pick[0], expectedBody, playerId) : -1;
      int leftId = pick.Count > 1 ? SpawnOne(pick[1], expectedBody, playerId) : -1;

      DeathmatchPlugin.Log?.LogInfo(
          $"[Loadout] player={playerId} spawned right='{(pick.Count > 0 ? pick[0] : "")}' " +
          $"left='{(pick.Count > 1 ? pick[1] : "")}' (ids {rightId}, {leftId})");
      Reply(playerId, rightId, leftId, bodyId, scene, requestId, sender, local);
    }

    static void Reject(int playerId, string reason) =>
        DeathmatchPlugin.Log?.LogWarning($"[Loadout] rejected player={playerId} request: {reason}");

    static void Reply(
        int playerId, int rightId, int leftId, int bodyId, string scene,
        string requestId, Steamworks.CSteamID sender, bool local)
    {
      object[] args = { playerId, rightId, leftId, bodyId, scene, requestId };
      if (local)
      {
        LoadoutKeeper.OnLoadoutSpawned(playerId, rightId, leftId, bodyId, scene, requestId);
        return;
      }

      // A send failure is logged and swallowed; the spawned items remain pending and time out if
      // never picked up.
      try
      {
        MyceliumNetworking.MyceliumNetwork.RPCTarget(
            DeathmatchPlugin.ModId,
            nameof(DeathmatchPlugin.LoadoutSpawnedV2),
            sender,
            MyceliumNetworking.ReliableType.Reliable,
            args);
      }
      catch (Exception ex)
      {
        DeathmatchPlugin.Log?.LogWarning($"[Loadout] reply to player {playerId} failed: {ex.GetType().Name} - {ex.Message}");
      }
    }

    /// <summary>
    /// Returns the new NetworkObject ID, or -1 when the prefab is unknown, has no NetworkObject, or
    /// any step throws.
    /// </summary>
    static int SpawnOne(string prefabName, GameObject body, int playerId)
    {
      try
      {
        GameObject prefab = LoadoutRules.GetPrefab(prefabName);
        if (prefab == null) return -1;
        // Half a unit ahead of the body and 1.2 units up, using the body's rotation.
        Vector3 pos = body.transform.position + body.transform.forward * 0.5f + Vector3.up * 1.2f;
        GameObject go = UnityEngine.Object.Instantiate(prefab, pos, body.transform.rotation);
        ItemBehaviour item = go.GetComponent<ItemBehaviour>();
        // Set here and cleared by ServerTick once the item is held.
        if (item != null) item.dispenserStart = true;
        Rigidbody rb = go.GetComponent<Rigidbody>();
        // Kinematic with gravity off, so the item stays at its spawn point instead of falling.
        if (rb != null) { rb.isKinematic = true; rb.useGravity = false; }
        // Spawned on the network before the NetworkObject check; an item without one is destroyed
        // locally.
        InstanceFinder.ServerManager.Spawn(go);
        var nob = go.GetComponent<NetworkObject>();
        if (nob == null)
        {
          UnityEngine.Object.Destroy(go);
          return -1;
        }

        _pending.Add(new Pending
        {
          Nob = nob,
          PlayerId = playerId,
          Deadline = Time.time + UnclaimedSeconds
        });
        return nob.ObjectId;
      }
      catch (Exception ex)
      {
        DeathmatchPlugin.Log?.LogWarning($"[Loadout] spawning '{prefabName}' failed: {ex.GetType().Name} - {ex.Message}");
        return -1;
      }
    }

    public static void ServerTick()
    {
      if (_pending.Count == 0) return;
      // Scans backwards so RemoveAt(i) leaves unvisited indices intact; entries whose
      // NetworkObject is gone are dropped, held items have dispenserStart cleared and are dropped,
      // and unheld items past Deadline are despawned or destroyed.
      for (int i = _pending.Count - 1; i >= 0; i--)
      {
        Pending pending = _pending[i];
        if (pending.Nob == null)
        {
          _pending.RemoveAt(i);
          continue;
        }

        GameObject item = pending.Nob.gameObject;
        ItemBehaviour behaviour = item.GetComponent<ItemBehaviour>();
        if (IsHeld(item, behaviour))
        {
          if (behaviour != null) behaviour.dispenserStart = false;
          _pending.RemoveAt(i);
        }
        else if (Time.time >= pending.Deadline)
        {
          DeathmatchPlugin.Log?.LogInfo(
              $"[Loadout] player={pending.PlayerId} never picked up '{item.name}'; removing it");
          RespawnController.DespawnOrDestroy(item);
          _pending.RemoveAt(i);
        }
      }
    }

    /// <summary>True once the item is held, parented or taken by a player.</summary>
    static bool IsHeld(GameObject go, ItemBehaviour item)
    {
      if (go == null) return false;
      // Being on layer 8 or having any parent counts as held before the ItemBehaviour flags are
      // consulted.
      if (go.layer == 8 || go.transform.parent != null) return true;
      return item != null && (item.isTaken || item.rootObject != null);
    }

    sealed class Pending
    {
      public NetworkObject Nob;
      public int PlayerId;
      public float Deadline;
    }
  }
}
