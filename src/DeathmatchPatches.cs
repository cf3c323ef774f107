using System;
using System.Reflection;
using FishNet;
using FishNet.Object;
using FishNet.Managing;
using HarmonyLib;
using UnityEngine;


namespace StraftatDeathmatch;

/// <summary>
/// Installs the mode's patches once. Most patches pass through to the game's code unless the mode
/// is active locally.
/// </summary>
internal static class DeathmatchPatches
{
    /// <summary>
    /// Non-null means Apply has already run.
    /// </summary>
    private static HarmonyLib.Harmony _harmony;
    private static FieldInfo _fiRoundHasStarted;

    /// <summary>
    /// A game version must expose one supported server-confirmed death path.
    /// If none is visible, modes stay disabled rather than counting participants.
    /// </summary>
    public static bool DeathHooked { get; private set; }

    public static void Apply()
    {
        // A second call does nothing, so no method is patched twice.
        if (_harmony != null) return;
        _harmony = new HarmonyLib.Harmony("com.ralrevik.straftatdeathmatch.patches");
        // Null when the field is absent. QuickStart checks for that before writing it.
        _fiRoundHasStarted = AccessTools.Field(typeof(FirstPersonController), "roundHasStarted");
        UnderdogBonus.Apply(_harmony);
        SuppressionGuard.Apply(_harmony);
        KillCredit.Apply(_harmony);
        // These signatures pick the overloads: the prefix goes on SpawnPlayer(int, int) and the
        // postfix on the four-argument one.
        var sigSuitCigPose = new[] { typeof(int), typeof(int), typeof(Vector3), typeof(Quaternion) };
        var sigSuitCig = new[] { typeof(int), typeof(int) };

        // DeathHooked turns true only if the hook installs without throwing.
        try { NativeDeathHook.Apply(_harmony, typeof(DeathmatchPatches), nameof(GameManager_PlayerDied_Prefix), nameof(GameManager_PlayerDiedGeneration_Prefix)); DeathHooked = true; }
        catch (Exception e) { DeathmatchPlugin.Log?.LogError($"[Patch] no supported death notification; Deathmatch stays off: {e.GetType().Name} - {e.Message}"); }

        // ── Mode lifecycle ───────────────────────────────────────────────
        Prefix(typeof(GameManager), "WaitForDraw", nameof(GameManager_WaitForDraw_Prefix));
        Prefix(typeof(RoundManager), "CmdEndRound", nameof(RoundManager_CmdEndRound_Prefix));
        // Methods named by string are looked up at run time. A missing one logs a warning and only
        // that patch is left out.
        Postfix(typeof(GameManager), "RpcLogic___SetStartTime_431000436", nameof(GameManager_SetStartTime_Postfix));

        // ── Spawning ─────────────────────────────────────────────────────
        Prefix(typeof(PlayerManager), nameof(PlayerManager.ReturnSpawnPoint), nameof(PlayerManager_ReturnSpawnPoint_Prefix));
        Prefix(typeof(PlayerManager), nameof(PlayerManager.SpawnPlayer), nameof(PlayerManager_SpawnPlayer2_Prefix), sigSuitCig);
        Postfix(typeof(PlayerManager), nameof(PlayerManager.SpawnPlayer), nameof(PlayerManager_SpawnPlayer4_Postfix), sigSuitCigPose);
        Postfix(typeof(PlayerManager), nameof(PlayerManager.WaitForRoundStart), nameof(PlayerManager_WaitForRoundStart_Postfix));
        Prefix(typeof(PlayerManager), nameof(PlayerManager.IncrementReadyPlayers), nameof(PlayerManager_Ready_Prefix));
        Prefix(typeof(PauseManager), nameof(PauseManager.StartRoundDelay), nameof(PauseManager_StartRoundDelay_Prefix));

        // ── Overlays ─────────────────────────────────────────────────────
        Prefix(typeof(KillCam), "Update", nameof(KillCam_Update_Prefix));

        // ── Cleanup ──────────────────────────────────────────────────────
        Prefix(typeof(Weapon), "FriendlyFireCheck", nameof(Weapon_FriendlyFireCheck_Prefix));
        Postfix(typeof(PlayerHealth), "RpcLogic___ExplodeForAll_576886416", nameof(PlayerHealth_ExplodeForAll_Postfix));
        Postfix(typeof(PlayerHealth), "RpcLogic___DespawnObject_2166136261", nameof(PlayerHealth_DespawnObject_Postfix));
        Postfix(typeof(PlayerValues), "sync___set_value_playerClient", nameof(PlayerValues_SetPlayerClient_Postfix));

        Prefix(typeof(PlayerPickup), nameof(PlayerPickup.RightHandDrop), nameof(PlayerPickup_RightHandDrop_Prefix));
        Prefix(typeof(PlayerPickup), nameof(PlayerPickup.LeftHandDrop), nameof(PlayerPickup_LeftHandDrop_Prefix));
        Prefix(typeof(PlayerPickup), "RpcLogic___DropObjectServer_2127535046", nameof(PlayerPickup_DropObjectServer_Prefix));
        Prefix(typeof(PlayerPickup), "RpcLogic___DropObjectObserver_2127535046", nameof(PlayerPickup_DropObjectObserver_Prefix));
        Postfix(typeof(PlayerPickup), "OnStartClient", nameof(PlayerPickup_OnStartClient_Postfix));

        // The game disables the whole hierarchy of the body on death. A mode
        // keeps the visible parts (its ragdoll) but not the hitboxes,
        // controller, weapons or local state.
        Prefix(typeof(PlayerSetup), "OnDisable", nameof(PlayerSetup_OnDisable_Prefix));
        Postfix(typeof(PlayerSetup), "OnStartClient", nameof(PlayerSetup_OnStartClient_Postfix));
        Prefix(typeof(PlayerHealth), "OnDisable", nameof(PlayerHealth_OnDisable_Prefix));

        // Vanilla proximity mines and claymores damage anything with health.
        // The shockwave is the one path that checks no control and no cvar.
        Prefix(typeof(ProximityMine), "KillShockWave", nameof(ProximityMine_KillShockWave_Prefix));
        Prefix(typeof(Claymore), "KillShockWave", nameof(Claymore_KillShockWave_Prefix));

        Prefix(typeof(DamageZone), "OnEnable", nameof(DamageZone_OnEnable_Prefix));
        Prefix(typeof(FirstPersonController), "OnTriggerStay", nameof(FirstPersonController_OnTriggerStay_Prefix));
    }

    // ── Patch helpers ─────────────────────────────────────────────────────

    private static void Prefix(Type type, string method, string patch, Type[] args = null)
    {
        // A failure is logged and swallowed, so one bad target never stops the patches after it.
        try
        {
            var m = args == null ? AccessTools.Method(type, method) : AccessTools.Method(type, method, args);
            if (m == null) { DeathmatchPlugin.Log?.LogWarning($"[Patch] {type.Name}.{method} not found"); return; }
            _harmony.Patch(m, prefix: new HarmonyMethod(typeof(DeathmatchPatches), patch));
        }
        catch (Exception e) { DeathmatchPlugin.Log?.LogWarning($"[Patch] {type.Name}.{method}: {e.GetType().Name} - {e.Message}"); }
    }

    private static void Postfix(Type type, string method, string patch, Type[] args = null)
    {
        try
        {
            var m = args == null ? AccessTools.Method(type, method) : AccessTools.Method(type, method, args);
            if (m == null) { DeathmatchPlugin.Log?.LogWarning($"[Patch] {type.Name}.{method} not found"); return; }
            _harmony.Patch(m, postfix: new HarmonyMethod(typeof(DeathmatchPatches), patch));
        }
        catch (Exception e) { DeathmatchPlugin.Log?.LogWarning($"[Patch] {type.Name}.{method}: {e.GetType().Name} - {e.Message}"); }
    }

    /// <summary>
    /// Read on every call, so patches follow the mode as it turns on and off.
    /// </summary>
    private static bool Active => ScoreKeeper.ModeActiveLocally();

    // ── Death handling ────────────────────────────────────────────────────

    public static bool GameManager_PlayerDied_Prefix(int playerId)
    {
        // Returning true runs the game's own handler. From here on it is always skipped on the
        // server.
        if (!Active || !PlayerLookup.IsServer) return true;
        // Once the match is over, deaths are ignored.
        if (ScoreKeeper.MatchOver) { return false; }
        try
        {
            if (GameManager.Instance != null) GameManager.Instance.alivePlayers.Add(playerId);

            var body = PlayerLookup.FindBody(playerId);
            var health = body != null ? body.GetComponent<PlayerHealth>() : null;
            // A death that TryBeginDeath refuses is dropped, and the game's handler is skipped as
            // well.
            if (!ScoreKeeper.TryBeginDeath(playerId, health)) return false;
            // Ace status and position are taken now. Kill resolution runs later, after the scoring
            // state may have moved on.
            bool victimWasAce = ScoreKeeper.IsAce(playerId);
            Vector3 deathPos = body != null ? body.transform.position : Vector3.zero;

            RespawnController.OnServerDeath(playerId);
            // The plugin hosts the coroutine when there is no GameManager. With neither, the kill
            // is never scored.
            MonoBehaviour runner = GameManager.Instance != null ? GameManager.Instance : DeathmatchPlugin.Instance;
            if (runner != null)
            {
                // The epoch lets a kill resolved after a round change be thrown away.
                runner.StartCoroutine(ResolveKill(playerId, health, deathPos, ScoreKeeper.RoundEpoch, victimWasAce));
            }
        }
        catch (Exception e)
        {
            DeathmatchPlugin.Log?.LogError("[Death] handling player " + playerId + ": " + e);
            // Preserve at least the spawn recovery if a mod/game method throws.
            try { RespawnController.Schedule(playerId); } catch { }
        }
        return false;
    }

    private static bool GameManager_PlayerDiedGeneration_Prefix(GameManager __instance, int playerId, uint spawnGeneration)
    {
        if (!Active || !PlayerLookup.IsServer) return true;
        // A death from an older spawn generation is dropped outright, not handed to the game.
        if (!NativeDeathHook.IsCurrent(__instance, spawnGeneration)) return false;
        return GameManager_PlayerDied_Prefix(playerId);
    }

    private static System.Collections.IEnumerator ResolveKill(int victimId, PlayerHealth health, Vector3 deathPosition, int roundEpoch, bool victimWasAce)
    {
        // The ownership chain is set a tick after the call returns.
        yield return new WaitForSeconds(0.1f);
        // Dropped if the match ended, the round changed or the mode turned off during the wait.
        if (ScoreKeeper.MatchOver || ScoreKeeper.RoundEpoch != roundEpoch || !Active) yield break;
        int killerId = -1;
        // Stays -1 when no killer can be resolved, and is still scored that way.
        try { killerId = KillCredit.Resolve(health); } catch { }
        ScoreKeeper.OnServerKill(victimId, killerId, deathPosition, victimWasAce);
    }

    // ── Draw protection ───────────────────────────────────────────────────

    public static bool GameManager_WaitForDraw_Prefix(GameManager __instance, ref System.Collections.IEnumerator __result)
    {
        if (!Active || !PlayerLookup.IsServer) return true;
        // The game returns this coroutine without assigning the handle it
        // stores, so it is released on the next tick. Holding it across the
        // match would run WaitForDraw's own tail - SceneManager.UnloadScene
        // plus end-round work - mid-rematch.
        __result = ReleaseDrawHandle(__instance);
        return false;
    }

    private static readonly System.Reflection.FieldInfo DrawHandle =
        AccessTools.Field(typeof(GameManager), "waitForDrawCoroutine");

    private static System.Collections.IEnumerator ReleaseDrawHandle(GameManager manager)
    {
        // One frame, then the stored handle is cleared.
        yield return null;
        if (manager != null) DrawHandle?.SetValue(manager, null);
    }

    public static bool RoundManager_CmdEndRound_Prefix()
    {
        // On the server the game's round end is blocked until the match is over.
        if (Active && PlayerLookup.IsServer && !ScoreKeeper.MatchOver) return false;
        return true;
    }

    // ── Join correlation ──────────────────────────────────────────────────

    public static void GameManager_SetStartTime_Postfix(float serverTimeTillStart)
    {
        ScoreKeeper.OnStartTimeIssued(serverTimeTillStart);
    }

    // ── Spawning ──────────────────────────────────────────────────────────

    public static bool PlayerManager_ReturnSpawnPoint_Prefix(PlayerManager __instance, ref Transform __result)
    {
        if (!Active || !PlayerLookup.IsServer) return true;
        try
        {
            var client = __instance.GetComponent<ClientInstance>();
            // -1 when the manager has no ClientInstance.
            if (SpawnSelector.TryPick(client != null ? client.PlayerId : -1,
                                      out var spawn, out _, out _))
            {
                __result = spawn.transform;
                return false;
            }
        }
        catch (Exception e) { DeathmatchPlugin.Log?.LogWarning($"[Spawn] ReturnSpawnPoint: {e.GetType().Name}"); }
        return true;
    }

    /// <summary>Places the first body at a spawn point picked by the mode
    /// instead of the shared round-start point.</summary>
    public static bool PlayerManager_SpawnPlayer2_Prefix(PlayerManager __instance, int __0, int __1)
    {
        if (!Active || !PlayerLookup.IsServer) return true;
        try
        {
            var client = __instance.GetComponent<ClientInstance>();
            int id = client != null ? client.PlayerId : -1;
            if (!SpawnSelector.TryPick(id, out var spawn, out var pos, out var rot)) return true;
            // If the direct spawn call fails, the game's own spawn runs instead.
            if (RespawnController.InvokeSpawnPlayer(__instance, __0, __1, pos, rot))
            {
                DeathmatchPlugin.Log?.LogInfo($"[Spawn] player={id} take-start spawn at '{spawn.name}'");
                return false;
            }
        }
        catch (Exception e) { DeathmatchPlugin.Log?.LogWarning($"[Spawn] SpawnPlayer: {e.GetType().Name} - {e.Message}"); }
        return true;
    }

    /// <summary>(Re)spawn postfix. On the server the spawned player is
    /// remembered, counted alive again and the scores are marked dirty.</summary>
    public static void PlayerManager_SpawnPlayer4_Postfix(PlayerManager __instance, int __0, int __1)
    {
        if (!Active || __instance == null) return;
        try
        {
            var client = __instance.GetComponent<ClientInstance>();
            // Players without a valid id are ignored.
            if (client == null || client.PlayerId < 0) return;
            if (PlayerLookup.IsServer)
            {
                RespawnController.RememberCosmetics(client.PlayerId, __0, __1);
                RespawnController.OnServerSpawned(client.PlayerId);
                if (GameManager.Instance != null) GameManager.Instance.alivePlayers.Add(client.PlayerId);
                ScoreKeeper.MarkDirty();
            }
        }
        catch { }
    }

    /// <summary>Where the mode asks for it, the round-start wait is replaced by
    /// a quick start. On clients the vanilla wait is wrapped so that a player
    /// who joins an already-running match skips the rest of it.</summary>
    public static void PlayerManager_WaitForRoundStart_Postfix(PlayerManager __instance, ref System.Collections.IEnumerator __result)
    {
        // A null enumerator is left as it is.
        if (__result == null) return;
        if (Active && RoundStartGuard.UseQuickStart(__instance))
        {
            __result = QuickStart(__instance);
            return;
        }
        // The host keeps the game's wait. Only clients get the late-join check.
        if (!__instance.IsServer) __result = AwaitStartTime(__instance, __result);
    }

    private static System.Collections.IEnumerator AwaitStartTime(PlayerManager pm, System.Collections.IEnumerator vanilla)
    {
        // The baseline is the count of start times issued when the wait began. Late compares later
        // counts against it.
        var watch = new LateJoinWatch(ScoreKeeper.StartTimesIssued);
        while (true)
        {
            // Checked before every step of the game's wait, so a late join can cut in partway
            // through.
            if (watch.Late(ScoreKeeper.StartTimesIssued, ScoreKeeper.HostReportsLive))
            {
                DeathmatchPlugin.Log?.LogInfo("[Spawn] joined a live match; skipping the round-start wait");
                var quick = QuickStart(pm);
                while (quick.MoveNext()) yield return quick.Current;
                yield break;
            }
            if (!vanilla.MoveNext()) yield break;
            yield return vanilla.Current;
        }
    }

    /// <summary>For the host's own player, the ready count is raised directly
    /// on the server instead of through the game's RPC.</summary>
    private static bool PlayerManager_Ready_Prefix(PlayerManager __instance)
    {
        // Only the host's own player on the server takes this path.
        if (!Active || !__instance.IsServer || !__instance.IsOwner || GameManager.Instance == null) return true;
        // Calls the RPC's logic directly with the owner, as the server would on receipt.
        __instance.RpcLogic___IncrementReadyPlayers_328543758(__instance.Owner);
        return false;
    }

    private static void PauseManager_StartRoundDelay_Prefix(PauseManager __instance)
    {
        if (!Active || __instance.inMainMenu || __instance.inVictoryMenu) return;
        // Both members are looked up by name. A missing one is skipped without error.
        AccessTools.Method(typeof(PauseManager), "StoppingMapCoroutine")?.Invoke(__instance, null);
        AccessTools.Field(typeof(PauseManager), "canShow")?.SetValue(__instance, true);
        __instance.startRound = true;
    }

    /// <summary>The vanilla window's quick path: a short settle for the map,
    /// then the body it is bound to is released - provided it is still this
    /// match's body (a respawn or a new round would otherwise be released
    /// early) - and held only while the round-start flag and leftover overlay
    /// are cleared. Movement stays with SetPlayerMove, which the game re-arms
    /// through every spawn.</summary>
    private static System.Collections.IEnumerator QuickStart(PlayerManager pm)
    {
        // The body and epoch are captured first. A new body or round ends this coroutine early.
        var body = pm != null ? pm.player : null;
        int epoch = ScoreKeeper.RoundEpoch;
        // One frame for the map to settle.
        yield return null;
        if (pm == null || body == null || pm.player != body || epoch != ScoreKeeper.RoundEpoch) yield break;
        // Each step has its own try, so one failure does not skip the rest.
        try { pm.SetPlayerMove(true); } catch { }
        try { if (PauseManager.Instance != null) PauseManager.Instance.startRound = false; } catch { }
        try
        {
            if (pm.player != null)
            {
                pm.player.startOfRound = false;
                if (_fiRoundHasStarted != null) _fiRoundHasStarted.SetValue(pm.player, true);
            }
        }
        catch { }
        try
        {
            if (pm.player != null && pm.player.setupScript != null)
                pm.player.setupScript.EnableTaserEffectServer();
        }
        catch { }
        // For 3 s, movement and the round-start flag are re-checked every 0.25 s, about 12 times.
        float end = Time.time + 3f;
        while (Time.time < end)
        {
            if (pm == null || body == null || pm.player != body || epoch != ScoreKeeper.RoundEpoch) yield break;
            try
            {
                if (pm.player != null && !pm.player.sync___get_value_canMove())
                    pm.SetPlayerMove(true);
                if (PauseManager.Instance != null && PauseManager.Instance.startRound)
                    PauseManager.Instance.startRound = false;
            }
            catch { }
            yield return new WaitForSeconds(0.25f);
        }
        // Cleared only when the window runs out. An early exit leaves the handle as it was.
        if (pm != null) pm.waitForRoundStartCoroutine = null;
    }

    // ── Killcam ───────────────────────────────────────────────────────────

    /// <summary>The kill camera is kept from updating while a match is
    /// running locally.</summary>
    public static bool KillCam_Update_Prefix()
    {
        // The kill camera updates only when the mode is off or no match is running locally.
        return !Active || !ScoreKeeper.IsMidMatchLocally();
    }

    // ── Cleanup ───────────────────────────────────────────────────────────

    private static bool Weapon_FriendlyFireCheck_Prefix(ref bool __result)
    {
        if (!Active) return true;
        // While the mode is active, this check always reports false and the game's check never
        // runs.
        __result = false;
        return false;
    }

    /// <summary>Tracks the ragdoll a body leaves when it explodes.</summary>
    public static void PlayerHealth_ExplodeForAll_Postfix(PlayerHealth __instance)
    {
        if (!Active || __instance == null) return;
        RespawnController.TrackRagdoll(__instance);
    }

    public static void PlayerHealth_DespawnObject_Postfix(PlayerHealth __instance)
    {
        // Not gated on Active. Any owned body despawning marks the local player as died on this
        // map.
        try { if (__instance != null && __instance.IsOwner) ScoreKeeper.LocalDiedThisMap = true; } catch { }
    }

    /// <summary>Registers the body once its client is assigned and removes
    /// that player's old ragdoll.</summary>
    public static void PlayerValues_SetPlayerClient_Postfix(PlayerValues __instance, ClientInstance __0)
    {
        if (!Active || __0 == null) return;
        PlayerLookup.RegisterBody(__instance);
        // A body's client being assigned removes that player's previous ragdoll.
        try { if (__0.PlayerId >= 0) RespawnController.DestroyRagdoll(__0.PlayerId); } catch { }
    }

    /// <summary>Holding an item is exactly what gets one destroyed on death, and
    /// an emptying hand is what asks its weapon to commit a partial magazine -
    /// a shell already in the chamber reaching the server at that moment. The
    /// dead return before either; everyone else keeps the game's sequence.</summary>
    private static bool IsDead(PlayerPickup pickup)
    {
        var body = pickup != null ? pickup.GetComponentInParent<PlayerHealth>() : null;
        // Either zero or negative health or the killed flag counts as dead.
        return body != null && (body.sync___get_value_health() <= 0f || body.sync___get_value_isKilled());
    }

    public static bool PlayerPickup_RightHandDrop_Prefix(PlayerPickup __instance)
    {
        // The loadout is told about every hand drop while active, even when item cleanup is off.
        try { if (Active) LoadoutKeeper.OnHandDropping(__instance); } catch { }
        if (!Active || !ScoreKeeper.CleanupItemsEffective) return true;
        try
        {
            if (__instance.sync___get_value_hasObjectInHand())
            {
                var obj = __instance.sync___get_value_objInHand();
                // A null object or one without ItemBehaviour is cleared from the hand, and the
                // game's drop is skipped.
                if (obj == null || obj.GetComponent<ItemBehaviour>() == null)
                { RespawnController.ClearHand(__instance, true); return false; }
            }
            if (IsDead(__instance)) return false;
        }
        catch { }
        return true;
    }

    public static bool PlayerPickup_LeftHandDrop_Prefix(PlayerPickup __instance)
    {
        try { if (Active) LoadoutKeeper.OnHandDropping(__instance); } catch { }
        if (!Active || !ScoreKeeper.CleanupItemsEffective) return true;
        try
        {
            if (__instance.sync___get_value_hasObjectInLeftHand())
            {
                var obj = __instance.sync___get_value_objInLeftHand();
                if (obj == null || obj.GetComponent<ItemBehaviour>() == null)
                { RespawnController.ClearHand(__instance, false); return false; }
            }
            if (IsDead(__instance)) return false;
        }
        catch { }
        return true;
    }

    public static bool PlayerPickup_DropObjectServer_Prefix(PlayerPickup __instance, GameObject obj, bool rightHand)
    {
        if (!Active || !PlayerLookup.IsServer || !ScoreKeeper.CleanupItemsEffective) return true;
        try
        {
            // A missing or unspawned object only empties the hand. Nothing is spawned.
            if (obj == null) { RespawnController.ClearHand(__instance, rightHand); return false; }
            var networkObject = obj.GetComponent<NetworkObject>();
            if (networkObject != null && !networkObject.IsSpawned) { RespawnController.ClearHand(__instance, rightHand); return false; }
            // A fatal hit offers no hand-drop chance; never spawn a dead body's
            // weapon into the world.
            if (IsDead(__instance))
            {
                RespawnController.ClearHand(__instance, rightHand);
                RespawnController.DespawnOrDestroy(obj);
                return false;
            }
        }
        catch { }
        return true;
    }

    public static bool PlayerPickup_DropObjectObserver_Prefix(GameObject obj)
    {
        if (!Active) return true;
        // The vanilla code destroys null too, and the game can deliver the
        // observer half without the object; the empty hand is the goal.
        return obj != null;
    }

    /// <summary>Restore the server-committed hands once the client has the
    /// optional systems and replicated objects this late path needs.</summary>
    public static void PlayerPickup_OnStartClient_Postfix(PlayerPickup __instance)
    {
        if (!Active || __instance == null) return;
        try { LoadoutKeeper.OnPickupStarted(__instance); }
        catch (Exception e) { DeathmatchPlugin.Log?.LogWarning($"[Loadout] OnStartClient: {e.GetType().Name} - {e.Message}"); }
    }

    // ── Body lifecycle ────────────────────────────────────────────────────

    public static bool PlayerSetup_OnDisable_Prefix(PlayerSetup __instance) { return !Active || LocalBodyCleanupGuard.Allow(__instance); }
    private static bool PlayerHealth_OnDisable_Prefix(PlayerHealth __instance) { return !Active || LocalBodyCleanupGuard.Allow(__instance); }

    private static void PlayerSetup_OnStartClient_Postfix(PlayerSetup __instance)
    {
        if (!Active) return;
        PlayerLookup.RegisterBody(__instance.GetComponent<PlayerValues>());
        LocalBodyCleanupGuard.Record(__instance);
        // Remote bodies get the mode's hitboxes once client setup is done.
        if (!__instance.IsOwner && DeathmatchPlugin.Instance != null)
            DeathmatchPlugin.Instance.StartCoroutine(RemoteHitboxes.AfterClientSetup(__instance));
    }

    // ── Mine / DamageZone suppression ─────────────────────────────────────

    public static bool ProximityMine_KillShockWave_Prefix(ProximityMine __instance)
    {
        // Not gated on Active. The shockwave runs only when the root object has a
        // FirstPersonController.
        var root = __instance != null ? __instance.sync___get_value__rootObject() : null;
        return root != null && root.GetComponent<FirstPersonController>() != null;
    }

    public static bool Claymore_KillShockWave_Prefix(Claymore __instance)
    {
        var root = __instance != null ? __instance.sync___get_value__rootObject() : null;
        return root != null && root.GetComponent<FirstPersonController>() != null;
    }

    public static bool DamageZone_OnEnable_Prefix(DamageZone __instance)
    {
        if (!Active || !ScoreKeeper.RemoveDamageZonesEffective) return true;
        try
        {
            // Colliders go off at once, because Destroy only takes effect at the end of the frame.
            foreach (var col in __instance.GetComponentsInChildren<Collider>(true)) col.enabled = false;
            if (__instance.toDestroy != null) UnityEngine.Object.Destroy(__instance.toDestroy);
            UnityEngine.Object.Destroy(__instance.gameObject);
        }
        catch { }
        // The game's OnEnable is skipped even if the removal threw.
        return false;
    }

    public static bool FirstPersonController_OnTriggerStay_Prefix(Collider col)
    {
        // Trigger contact with a "DamageZone" tag is ignored while zone removal is in effect.
        if (Active && ScoreKeeper.RemoveDamageZonesEffective && col != null && col.CompareTag("DamageZone")) return false;
        return true;
    }
}
