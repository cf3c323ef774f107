/*
 * Applies catch-up effects driven by the scoreboard. HealOnKill and Tick run on the server. They
 * feed each body's current health into its own UnderdogHealthState and write the result back
 * through the synced setter only when it differs. A body's state is recreated whenever its
 * PlayerHealth component changes, so a new body starts fresh. Reset gives each tracked body a
 * final update with the bonus disallowed, then clears the map. A prefix and postfix pair raises
 * the owner's movement factor during its movement input handling and restores it afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace StraftatDeathmatch;

// Bonuses for the player who is behind (catch-up mechanics).
//
// 1. 20% faster movement while the local player is the scoreboard's underdog.
//
// 2. Server-side healing on kills, computed by UnderdogHealthState; the bonus health is updated
//    on a throttled tick and cleared on reset. Aces get no kill heal.
[SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Harmony patch parameters use native-method names")]
internal static class UnderdogBonus
{
    private sealed class BodyState
    {
        public PlayerHealth Health;
        public readonly UnderdogHealthState Bonus = new UnderdogHealthState();
    }

    /// <summary>
    /// Keyed by player id; Tick removes entries whose id has left playerInstances.
    /// </summary>
    private static readonly Dictionary<int, BodyState> Bodies = new Dictionary<int, BodyState>();
    private static float _nextTick;

    public static void HealOnKill(int playerId, PlayerHealth health)
    {
        // Returns early when not the server, when the killer is an ace, or when the body is
        // missing, inactive or dead, so no health is written to a dead body.
        if (!PlayerLookup.IsServer || ScoreKeeper.IsAce(playerId) || health == null
            || !health.gameObject.activeInHierarchy || health.sync___get_value_isKilled()
            || health.sync___get_value_health() <= 0f)
        {
            return;
        }

        BodyState state;
        // Comparing the stored PlayerHealth detects a respawned body, so bonus state from an
        // earlier body does not carry over.
        if (!Bodies.TryGetValue(playerId, out state) || state.Health != health)
        {
            state = new BodyState { Health = health };
            Bodies[playerId] = state;
        }

        float currentHealth = health.sync___get_value_health();
        float next = state.Bonus.HealOnKill(
            currentHealth,
            ScoreKeeper.IsUnderdog(playerId),
            out float healed);
        // Approximately skips the write when the state leaves health effectively unchanged.
        if (!Mathf.Approximately(currentHealth, next))
        {
            health.sync___set_value_health(next, true);
        }
        // The notification follows the amount healed, not whether the written value changed.
        if (healed > 0f)
        {
            DeathmatchPlugin.Instance?.NotifyKillHeal(playerId, health);
        }
    }

    // Throttled update of the bonus health, and removal of players who left.
    public static void Tick()
    {
        if (!PlayerLookup.IsServer || Time.unscaledTime < _nextTick)
        {
            return;
        }
        // A 0.05 s step in unscaled time gives at most about 20 updates per second, whatever the
        // time scale.
        _nextTick = Time.unscaledTime + 0.05f;

        // The keys are copied first, because removing entries while enumerating the dictionary
        // itself would throw.
        foreach (int id in new List<int>(Bodies.Keys))
        {
            if (!ClientInstance.playerInstances.ContainsKey(id))
            {
                Bodies.Remove(id);
            }
        }

        foreach (KeyValuePair<int, ClientInstance> kv in ClientInstance.playerInstances)
        {
            GameObject body = PlayerLookup.FindBody(kv.Key);
            PlayerHealth health = body != null ? body.GetComponent<PlayerHealth>() : null;
            if (health == null || !body.activeInHierarchy)
            {
                continue;
            }

            BodyState state;
            if (!Bodies.TryGetValue(kv.Key, out state) || state.Health != health)
            {
                state = new BodyState { Health = health };
                Bodies[kv.Key] = state;
            }

            // The residual bonus is allowed only while the mode runs, the match is not over and
            // this player is the underdog; otherwise Update is told to drop it.
            bool residueAllowed = ScoreKeeper.ModeActiveLocally()
                && !ScoreKeeper.MatchOver
                && ScoreKeeper.IsUnderdog(kv.Key);
            float currentHealth = health.sync___get_value_health();
            float next = state.Bonus.Update(currentHealth, residueAllowed);
            if (!Mathf.Approximately(currentHealth, next))
            {
                health.sync___set_value_health(next, true);
            }
        }
    }

    public static void Reset()
    {
        if (PlayerLookup.IsServer)
        {
            foreach (BodyState state in Bodies.Values)
            {
                // Unity reports destroyed components as null, so bodies that are already gone are
                // skipped.
                if (state.Health == null)
                {
                    continue;
                }
                float currentHealth = state.Health.sync___get_value_health();
                // Same disallowed update that Tick performs for a non-underdog, applied once more
                // before the state is discarded.
                float next = state.Bonus.Update(currentHealth, false);
                if (!Mathf.Approximately(currentHealth, next))
                {
                    state.Health.sync___set_value_health(next, true);
                }
            }
        }
        Bodies.Clear();
        // Zero lets the next Tick run immediately.
        _nextTick = 0f;
    }

    public static void Apply(Harmony harmony)
    {
        try
        {
            MethodInfo move = AccessTools.Method(typeof(FirstPersonController), "HandleMovementInput");
            // Throwing sends a missing method down the same warning path as a failed patch.
            if (move == null) throw new MissingMethodException("FirstPersonController", "HandleMovementInput");
            harmony.Patch(move,
                prefix: new HarmonyMethod(typeof(UnderdogBonus), nameof(BeforeMove)),
                postfix: new HarmonyMethod(typeof(UnderdogBonus), nameof(AfterMove)));
        }
        catch (Exception ex)
        {
            DeathmatchPlugin.Log?.LogWarning("[Patch] catch-up speed bonus unavailable: " + ex.GetType().Name + " - " + ex.Message);
        }
    }

    // Movement factor, boosted only for the owning underdog while its input is handled.
    private static void BeforeMove(FirstPersonController __instance, out float? __state)
    {
        __state = null;
        // Only the owner's controller is boosted, and only in an active match that is not over;
        // otherwise __state stays null and AfterMove restores nothing.
        if (!__instance.IsOwner || !ScoreKeeper.ModeActiveLocally() || ScoreKeeper.MatchOver)
        {
            return;
        }
        int id = PlayerLookup.GetPlayerId(__instance.GetComponent<PlayerValues>());
        if (!ScoreKeeper.IsUnderdog(id))
        {
            return;
        }
        // The saved original lets AfterMove restore it exactly. For example, 1.0 becomes 1.2
        // during input handling and returns to 1.0 afterwards instead of compounding each frame.
        __state = __instance.movementFactor;
        __instance.movementFactor *= 1.20f;
    }

    private static void AfterMove(FirstPersonController __instance, float? __state)
    {
        if (__state.HasValue && __instance != null)
        {
            __instance.movementFactor = __state.Value;
        }
    }
}
