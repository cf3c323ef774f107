/*
 * Caches reflected reload members per weapon type. For returns the same instance on repeated calls
 * with one type and stores null for unsupported types, so each type is inspected at most once.
 * Members are resolved only for the three supported types, and each is looked up as declared on
 * that exact type. A missing member stays null and a warning is logged instead of an exception
 * being thrown.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace StraftatDeathmatch.Reloading;

internal sealed class ReloadFields
{
    private static readonly Dictionary<Type, ReloadFields> _cache = new Dictionary<Type, ReloadFields>();

    public readonly Type Type;
    public readonly FieldInfo ReloadTime;
    public readonly FieldInfo ReloadClip;
    public readonly FieldInfo FireTimer;
    public readonly FieldInfo IsBursting;
    public readonly MethodInfo Reload;
    public readonly bool IsGun;

    public static bool IsSupported(Type t)
    {
        return t == typeof(Gun) || t == typeof(Shotgun) || t == typeof(LargeRaycastGun);
    }

    public static ReloadFields For(Type t)
    {
        if (t == null)
        {
            return null;
        }
        if (_cache.TryGetValue(t, out ReloadFields cached))
        {
            return cached;
        }
        ReloadFields value = IsSupported(t) ? new ReloadFields(t) : null;
        // Null is cached too, so an unsupported type never runs IsSupported again.
        _cache[t] = value;
        return value;
    }

    private ReloadFields(Type t)
    {
        Type = t;
        ReloadTime = AccessTools.DeclaredField(t, "reloadTime");
        ReloadClip = AccessTools.DeclaredField(t, "reloadClip");
        FireTimer = AccessTools.DeclaredField(t, "fireTimer");
        IsBursting = AccessTools.DeclaredField(t, "isBursting");
        Reload = AccessTools.DeclaredMethod(t, "Reload");
        IsGun = t == typeof(Gun);
        // Only these three are checked; FireTimer and IsBursting can be null without a warning, so
        // callers must test them.
        if (ReloadTime == null || ReloadClip == null || Reload == null)
        {
            ReloadBalance.Log.LogWarning("[ReloadBalance] " + t.Name + " is missing expected reload members (reloadTime="
                + (ReloadTime != null) + ", reloadClip=" + (ReloadClip != null) + ", Reload=" + (Reload != null) + ").");
        }
    }
}
