using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace StraftatDeathmatch;

// Shotgun and LargeRaycastGun look up a Suppression component on the target transform in their
// SuppressionTarget RPC logic. When the target is gone or carries no such component, the RPC
// logic is skipped instead of throwing a null-reference error.
[SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Harmony patch parameters use native-method names")]
internal static class SuppressionGuard
{
    public static void Apply(Harmony harmony)
    {
        Type[] gunTypes = [typeof(LargeRaycastGun), typeof(Shotgun)];
        for (int i = 0; i < gunTypes.Length; i++)
        {
            Type type = gunTypes[i];
            try
            {
                MethodInfo target = AccessTools.DeclaredMethod(
                    type,
                    "RpcLogic___SuppressionTarget_3068987916",
                    [typeof(Transform)]);
                if (target == null)
                {
                    // The throw sends a missing method to the per-type warning. The other gun type
                    // is still attempted.
                    throw new MissingMethodException(type.Name, "SuppressionTarget RPC logic");
                }

                harmony.Patch(target, prefix: new HarmonyMethod(typeof(SuppressionGuard), nameof(TargetExists)));
            }
            catch (Exception ex)
            {
                DeathmatchPlugin.Log?.LogWarning("[Patch] " + type.Name + " suppression guard: " + ex.GetType().Name + " - " + ex.Message);
            }
        }
    }

    /// <summary>
    /// __0 binds the first argument by position. Returning false skips the original RPC logic.
    /// </summary>
    private static bool TargetExists(Transform __0)
    {
        return __0 != null && __0.GetComponent<Suppression>() != null;
    }
}
