/*
 * Decides which weapons may be restored and reports the prefab name and class of a held weapon.
 * Each setting comes from the plugin's own config when this machine is the server and from the
 * values ScoreKeeper synced otherwise, so host and clients apply the same rules. A weapon is
 * restorable when its name is in the spawner's weapon table, is not in the excluded-weapons list,
 * and neither its class nor any base class is in the excluded-classes list.
 */
using System;
using UnityEngine;

namespace StraftatDeathmatch
{
    internal static class LoadoutRules
    {
        public static bool RestoreEnabled =>
            PlayerLookup.IsServer
                ? DeathmatchPlugin.RestoreLoadoutOnRespawn.Value
                : ScoreKeeper.SyncedRestoreLoadout;

        public static string DefaultWeapon
        {
            get
            {
                string value = PlayerLookup.IsServer ? DeathmatchPlugin.DefaultWeapon.Value : ScoreKeeper.SyncedDefaultWeapon;
                // Null becomes empty and whitespace is trimmed, so a blank setting means no
                // default weapon.
                return (value ?? "").Trim();
            }
        }

        private static string ExcludedClasses
        {
            get
            {
                string value = PlayerLookup.IsServer ? DeathmatchPlugin.LoadoutExcludedClasses.Value : ScoreKeeper.SyncedExcludedClasses;
                return value ?? "";
            }
        }

        private static string ExcludedWeapons
        {
            get
            {
                string value = PlayerLookup.IsServer ? DeathmatchPlugin.LoadoutExcludedWeapons.Value : ScoreKeeper.SyncedExcludedWeapons;
                return value ?? "";
            }
        }

        /// Prefab name of a held weapon, without the "(Clone)" suffix.
        public static string PrefabName(GameObject go)
        {
            if (go == null) return "";
            // Only objects with both Weapon and ItemBehaviour yield a name. Example: 'Gun (Clone)'
            // is cut to 'Gun ' and trimmed to 'Gun'.
            if (go.GetComponent<Weapon>() == null || go.GetComponent<ItemBehaviour>() == null) return "";

            string name = go.name ?? "";
            int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
            if (clone >= 0) name = name.Substring(0, clone);
            return name.Trim();
        }

        public static string WeaponClass(GameObject go)
        {
            Weapon w = go != null ? go.GetComponent<Weapon>() : null;
            // The runtime class name without namespace, or empty when there is no Weapon.
            return w != null ? w.GetType().Name : "";
        }

        public static bool IsKnownWeapon(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName)) return false;
            try
            {
                // The name table is filled before each lookup; any exception counts as an unknown
                // weapon.
                SpawnerManager.PopulateAllWeapons();
                return SpawnerManager.NameToWeaponDict.TryGetValue(prefabName, out GameObject prefab) && prefab != null;
            }
            catch
            {
                return false;
            }
        }

        public static GameObject GetPrefab(string prefabName)
        {
            if (!IsKnownWeapon(prefabName)) return null;
            // The indexer finds the key because IsKnownWeapon has just confirmed it.
            return SpawnerManager.NameToWeaponDict[prefabName];
        }

        public static bool IsRestorable(string prefabName, string weaponClass)
        {
            // Works from a recorded name and class string, while IsRestorablePrefab reads the
            // class from the prefab itself.
            if (!IsKnownWeapon(prefabName)) return false;
            if (InList(ExcludedWeapons, prefabName)) return false;
            if (IsExcludedClass(ResolveType(weaponClass))) return false;
            return true;
        }

        public static bool IsRestorablePrefab(string prefabName)
        {
            GameObject prefab = GetPrefab(prefabName);
            if (prefab == null) return false;
            if (InList(ExcludedWeapons, prefabName)) return false;

            Weapon w = prefab.GetComponent<Weapon>();
            return w != null && !IsExcludedClass(w.GetType());
        }

        private static Type ResolveType(string weaponClass)
        {
            // Returns null for empty input or a failed lookup; a null type is never excluded, so
            // only the name checks then apply.
            if (string.IsNullOrEmpty(weaponClass)) return null;
            try
            {
                return typeof(Weapon).Assembly.GetType(weaponClass);
            }
            catch
            {
                return null;
            }
        }

        /// True when the type or any of its base types is in the excluded class list.
        private static bool IsExcludedClass(Type type)
        {
            // Walks up the base types, stopping before object, so excluding a base class also
            // excludes every subclass.
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
            {
                if (InList(ExcludedClasses, t.Name)) return true;
            }
            return false;
        }

        private static bool InList(string csv, string value)
        {
            if (string.IsNullOrEmpty(csv) || string.IsNullOrEmpty(value)) return false;
            // Entries may be separated by commas or semicolons and are trimmed and compared
            // case-insensitively. Example: ' Shotgun; Rifle' matches 'rifle'.
            foreach (string entry in csv.Split(new[] { ',', ';' }))
            {
                if (string.Equals(entry.Trim(), value, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }
    }
}
