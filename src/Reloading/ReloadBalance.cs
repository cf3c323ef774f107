/*
 * Gates the reload module. Init installs three patch sets under one Harmony id; if any step
 * throws, it removes every patch under that id and marks the module unavailable. The patches read
 * Active on each call. It is false when the module is unavailable or no GameManager exists.
 * Otherwise the server asks ReloadModeState for the host latch with the current setting, and
 * clients ask for the synced value, both keyed by the active scene's handle. LogOnce and WarnOnce
 * share one key set, so each key prints at most once across both levels.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace StraftatDeathmatch.Reloading;

// Optional reload balance module of DeathmatchPlugin. On the host it follows the
// ReloadRebalance setting (only while HostEnabled), latched per loaded scene; clients use the
// value synced from the host. If starting the module fails, its patches are removed and it
// stays off.
[SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Harmony patch parameters use native-method names")]
[SuppressMessage("Reliability", "CA1031:Do not catch general exception types", Justification = "Patch boundary must not crash the game")]
[SuppressMessage("Maintainability", "CA1508:Avoid dead conditional code", Justification = "Reflection API may be unavailable even when its type exists")]
internal static class ReloadBalance
{
    internal const string StandaloneGuid = "com.ralrevik.straftatreloadbalance";

    private static readonly ReloadModeState Mode = new ReloadModeState();
    private static readonly HashSet<string> Logged = new HashSet<string>(StringComparer.Ordinal);
    /// <summary>
    /// Set only by a failed Init and never cleared, so Active stays false from then on.
    /// </summary>
    private static bool _unavailable;

    internal static ManualLogSource Log => DeathmatchPlugin.Log;

    public static bool Active
    {
        get
        {
            if (_unavailable || GameManager.Instance == null)
            {
                return false;
            }

            // The handle identifies the loaded scene that both the host latch and the synced
            // client value are tied to.
            int scene = SceneManager.GetActiveScene().handle;
            if (!PlayerLookup.IsServer)
            {
                return Mode.ClientEnabled(scene);
            }
            // The request is true only when both the host flag and ReloadRebalance are on. It is
            // latched at the first query in a scene, so changing the config mid-scene takes effect
            // only in the next scene.
            return Mode.HostEnabled(scene, DeathmatchPlugin.HostEnabled && DeathmatchPlugin.ReloadRebalance.Value);
        }
    }

    public static void ApplySynced(bool enabled)
    {
        // A value synced before a scene change is tied to the old handle, so ClientEnabled returns
        // false in the new scene until a new value is synced.
        Mode.ApplySynced(SceneManager.GetActiveScene().handle, enabled);
    }

    public static void Init()
    {
        Harmony harmony = new Harmony("com.ralrevik.straftatdeathmatch.reload");
        try
        {
            StandaloneReloadCompatibility.Apply();
            ReloadPatches.Apply(harmony);
            HandPatches.Apply(harmony);
        }
        catch (Exception ex)
        {
            // Unpatching by this instance's id also removes prefixes that earlier steps had
            // already installed, so a partial start leaves no patch behind.
            harmony.UnpatchAll(harmony.Id);
            _unavailable = true;
            Log.LogError("[ReloadBalance] Optional module could not start: " + ex);
        }
    }

    internal static void LogOnce(string key, string message)
    {
        // Add returns false for a key already present, which gives the once-only behaviour.
        if (Logged.Add(key))
        {
            Log?.LogInfo("[ReloadBalance] " + message);
        }
    }

    internal static void WarnOnce(string key, string message)
    {
        if (Logged.Add(key))
        {
            Log?.LogWarning("[ReloadBalance] " + message);
        }
    }
}
