/*
 * Enforces a one-hand rule through two Harmony prefixes on PlayerPickup. Apply resolves the
 * right-hand, left-hand and switch methods by name and installs the prefixes only when all three
 * exist. While ReloadBalance reports active, the left-hand prefix calls the stored right-hand
 * method on the same instance and skips the original, and the switch prefix skips the original.
 * The cached right-hand MethodInfo is state shared with the left-hand prefix, and Apply fills it
 * before that prefix is installed.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace StraftatDeathmatch.Reloading;

// No-dual-wield rule: while the reload module is active, left-hand pickups go to the right hand
// and switching weapons between hands is blocked.
[SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Harmony patch parameters use native-method names")]
[SuppressMessage("Reliability", "CA1031:Do not catch general exception types", Justification = "Patch boundary must not crash the game")]
[SuppressMessage("Maintainability", "CA1508:Avoid dead conditional code", Justification = "Reflection API may be unavailable even when its type exists")]
internal static class HandPatches
{
#pragma warning disable S2223
    /// <summary>
    /// Filled by Apply and invoked by reflection in the left-hand prefix; the null check in Apply
    /// keeps that prefix from being installed while it is null.
    /// </summary>
    private static MethodInfo _rightHandPickup;
#pragma warning restore S2223

    public static void Apply(Harmony harmony)
    {
        _rightHandPickup = AccessTools.Method(typeof(PlayerPickup), "RightHandPickup");
        MethodInfo left = AccessTools.Method(typeof(PlayerPickup), "LeftHandPickup");
        MethodInfo switchWeapons = AccessTools.Method(typeof(PlayerPickup), "SwitchWeapons");
        // All or nothing: if any lookup fails, neither prefix is installed, so the rule simply
        // does not apply.
        if (_rightHandPickup == null || left == null || switchWeapons == null)
        {
            ReloadBalance.Log.LogError("[ReloadBalance] PlayerPickup hand methods not found; the no-dual-wield rule is inactive.");
            return;
        }
        harmony.Patch(left, prefix: new HarmonyMethod(typeof(HandPatches), nameof(LeftHandPickup_Prefix)));
        harmony.Patch(switchWeapons, prefix: new HarmonyMethod(typeof(HandPatches), nameof(SwitchWeapons_Prefix)));
    }

    private static bool Active => ReloadBalance.Active;

    // Left-hand pickups are redirected to the right hand.
    public static bool LeftHandPickup_Prefix(PlayerPickup __instance)
    {
        if (!Active)
        {
            return true;
        }
        try
        {
            // The right-hand method is invoked without arguments. A failure is logged only once
            // under its key, and false is still returned, so the left-hand pickup is skipped
            // either way.
            _rightHandPickup.Invoke(__instance, null);
        }
        catch (Exception ex)
        {
            ReloadBalance.WarnOnce("lefthand", "right-hand pickup redirect failed: " + ex.GetType().Name + " - " + ex.Message);
        }
        return false;
    }

    public static bool SwitchWeapons_Prefix()
    {
        // False skips the original switch while the rule is active; when it is inactive the
        // original runs.
        return !Active;
    }
}
