using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Preset = (int Rounds, float Seconds, bool Burst);

namespace StraftatDeathmatch.Reloading;

// Reload presets: while the module is active, a preset weapon starts with a full magazine, stays
// in hand when empty and is reloaded by its owner with R through its own Reload, from an endless
// reserve. Webley and G11 aimed bursts need three rounds. Weapons without a preset are untouched.
[SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Harmony patch parameters use native-method names")]
[SuppressMessage("Reliability", "CA1031:Do not catch general exception types", Justification = "Patch boundary must not crash the game")]
[SuppressMessage("Maintainability", "CA1508:Avoid dead conditional code", Justification = "Reflection API may be unavailable even when its type exists")]
internal static class ReloadPatches
{
    private const int BurstRounds = 3;

    // Prefab name -> magazine rounds, reload seconds, aimed burst. Bayshore, Elephant and Blank State have none.
    private static readonly Dictionary<string, Preset> Presets =
        new Dictionary<string, Preset>(StringComparer.Ordinal)
        {
            ["Gun"] = (12, 1.2f, false),
            ["Glock"] = (17, 1.3f, false),
            ["Revolver"] = (6, 1.8f, false),
            ["AK-K"] = (30, 2.0f, false),
            ["Webley"] = (6, 1.6f, true),
            ["G11"] = (45, 2.2f, true),
            ["Shotgun"] = (6, 2.4f, false),
            ["Sniper"] = (5, 2.6f, false),
            ["Minigun"] = (100, 3.0f, false),
        };

    private static readonly HashSet<int> Filled = new HashSet<int>();

    public static void Apply(Harmony harmony)
    {
        foreach (Type t in new[] { typeof(Gun), typeof(Shotgun), typeof(LargeRaycastGun) })
        {
            MethodInfo fire = AccessTools.DeclaredMethod(t, "Fire");
            MethodInfo update = AccessTools.DeclaredMethod(t, "Update");
            ReloadFields fields = ReloadFields.For(t);
            if (fields.Reload == null || fields.ReloadTime == null || fire == null || update == null)
            {
                ReloadBalance.WarnOnce("members " + t.Name, t.Name + " Fire/Update/Reload not found; its presets are inactive.");
                continue;
            }
            harmony.Patch(fire, prefix: new HarmonyMethod(typeof(ReloadPatches), nameof(Fire_Prefix)));
            harmony.Patch(update, prefix: new HarmonyMethod(typeof(ReloadPatches), nameof(Update_Prefix)));
        }
        harmony.Patch(AccessTools.Method(typeof(Weapon), "DespawnEmpty"),
            prefix: new HarmonyMethod(typeof(ReloadPatches), nameof(DespawnEmpty_Prefix)));
        ReloadBalance.LogOnce("presets", Presets.Count + " reload presets ready; they apply from the next map while Reload Rebalance is on.");
    }

    // The preset and reload members of a weapon, or false when the module leaves it alone.
    private static bool TryPreset(Weapon weapon, out Preset preset, out ReloadFields fields)
    {
        preset = default;
        fields = ReloadFields.For(weapon.GetType());
        if (fields == null || !ReloadBalance.Active)
        {
            return false;
        }
        string name = weapon.gameObject.name;
        if (name.EndsWith("(Clone)", StringComparison.Ordinal))
        {
            name = name.Substring(0, name.Length - "(Clone)".Length);
        }
        if (!Presets.TryGetValue(name.Trim(), out preset))
        {
            return false;
        }
        if (Filled.Add(weapon.GetInstanceID()))
        {
            weapon.maxAmmo = preset.Rounds;
            weapon.currentAmmo = preset.Rounds;
        }
        return true;
    }

    private static bool IsBursting(Weapon weapon, ReloadFields fields)
    {
        return fields.IsBursting != null && (bool)fields.IsBursting.GetValue(weapon);
    }

    // An empty preset weapon fires nothing; Webley/G11 aimed bursts need three rounds.
    public static bool Fire_Prefix(Weapon __instance, bool __0)
    {
        try
        {
            if (!TryPreset(__instance, out Preset preset, out _))
            {
                return true;
            }
            return __instance.currentAmmo >= (__0 && preset.Burst ? BurstRounds : 1);
        }
        catch (Exception ex)
        {
            ReloadBalance.WarnOnce("fire", "fire rule failed: " + ex.GetType().Name + " - " + ex.Message);
            return true;
        }
    }

    // The owner's R reloads a preset weapon that is neither full nor bursting.
    public static void Update_Prefix(Weapon __instance)
    {
        try
        {
            if (!TryPreset(__instance, out Preset preset, out ReloadFields fields)
                || !__instance.IsOwner || !Input.GetKeyDown(KeyCode.R)
                || __instance.currentAmmo >= preset.Rounds || IsBursting(__instance, fields))
            {
                return;
            }
            fields.ReloadTime.SetValue(__instance, preset.Seconds);
            // The game's Reload refills from the weapon's reserve: give it exactly the missing rounds.
            AccessTools.DeclaredField(fields.Type, "reserveAmmo")?.SetValue(__instance, preset.Rounds - __instance.currentAmmo);
            fields.Reload.Invoke(__instance, null);
        }
        catch (Exception ex)
        {
            ReloadBalance.WarnOnce("reload", "manual reload failed: " + ex.GetType().Name + " - " + ex.Message);
        }
    }

    // An empty preset weapon stays in hand.
    public static bool DespawnEmpty_Prefix(Weapon __instance)
    {
        try
        {
            return !TryPreset(__instance, out _, out _);
        }
        catch (Exception ex)
        {
            ReloadBalance.WarnOnce("despawn", "empty-weapon rule failed: " + ex.GetType().Name + " - " + ex.Message);
            return true;
        }
    }
}
