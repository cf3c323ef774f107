/*
 * Removes the standalone Reload Balance plug-in's Harmony patches and turns it off, so only this
 * plug-in's reload module acts. If that plug-in has a live instance, every method Harmony has
 * patched is scanned. A prefix, postfix, transpiler or finalizer is removed when it is registered
 * under the standalone GUID or declared in that plug-in's assembly. The number removed is logged
 * once.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;

namespace StraftatDeathmatch.Reloading;

// The standalone Reload Balance plug-in loads first (soft dependency). Its Harmony patches are
// removed and it is disabled for this session; its files and config are left as they are.
[SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Harmony patch parameters use native-method names")]
[SuppressMessage("Reliability", "CA1031:Do not catch general exception types", Justification = "Patch boundary must not crash the game")]
[SuppressMessage("Maintainability", "CA1508:Avoid dead conditional code", Justification = "Reflection API may be unavailable even when its type exists")]
internal static class StandaloneReloadCompatibility
{
    public static void Apply()
    {
        // A GUID that is registered but has no live instance is left alone, as is an absent one.
        if (!Chainloader.PluginInfos.TryGetValue(ReloadBalance.StandaloneGuid, out PluginInfo info) || info?.Instance == null)
        {
            return;
        }
        BaseUnityPlugin plugin = info.Instance;
        Assembly own = plugin.GetType().Assembly;
        Harmony harmony = new Harmony(ReloadBalance.StandaloneGuid);
        int removed = 0;
        // The list is copied first, since the loop unpatches methods while it walks them.
        foreach (MethodBase method in Harmony.GetAllPatchedMethods().ToList())
        {
            Patches patches = Harmony.GetPatchInfo(method);
            foreach (Patch patch in patches.Prefixes.Concat(patches.Postfixes).Concat(patches.Transpilers).Concat(patches.Finalizers))
            {
                // A patch method without a declaring type gives a null assembly, so only the owner
                // test can match it.
                Assembly home = patch.PatchMethod.DeclaringType?.Assembly;
                // The assembly test also catches patches registered under another id. Excluding
                // this plug-in's own assembly keeps this module's patches in place if both ever
                // share one.
                if (patch.owner == ReloadBalance.StandaloneGuid || (home == own && home != typeof(ReloadBalance).Assembly))
                {
                    harmony.Unpatch(method, patch.PatchMethod);
                    removed++;
                }
            }
        }
        // Only the plug-in component is disabled; the patch count above is logged whether or not
        // any were found.
        plugin.enabled = false;
        ReloadBalance.LogOnce("standalone", "Standalone Reload Balance found: " + removed
            + " of its patches removed and the plug-in disabled for this session (its files and config are unchanged).");
    }
}
