/*
 * Restores hitbox collider state on a remote player's body from the character prefab.
 * AfterClientSetup is a coroutine that waits two frames and then proceeds only when the mode is
 * active locally, the body is not owned locally and is spawned, active and alive, and FindBody
 * confirms it is the current body for its id. It reads the prefab through reflection, and
 * RestoreFromPrefab enables, re-layers and reactivates each matching collider on the body. The
 * count of changes is logged when nonzero.
 */
using System.Collections;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace StraftatDeathmatch
{
    internal static class RemoteHitboxes
    {
        /// <summary>
        /// Handle to the private characterPrefab field; if it is null, the coroutine stops without
        /// changes.
        /// </summary>
        private static readonly FieldInfo CharacterPrefab = AccessTools.Field(typeof(PlayerManager), "characterPrefab");

        public static IEnumerator AfterClientSetup(PlayerSetup setup)
        {
            // Two yields delay every check below by two frames.
            yield return null;
            yield return null;
            if (!ScoreKeeper.ModeActiveLocally() || setup == null || setup.IsOwner || !setup.IsSpawned || !setup.gameObject.activeInHierarchy)
                yield break;
            PlayerHealth health = setup.GetComponent<PlayerHealth>();
            if (health == null || health.sync___get_value_health() <= 0f || health.sync___get_value_isKilled())
                yield break;
            int id = PlayerLookup.GetPlayerId(setup.GetComponent<PlayerValues>());
            // Stops if this object is not the body FindBody resolves for the id, for example a
            // stale or duplicate object.
            if (PlayerLookup.FindBody(id) != setup.gameObject)
                yield break;
            PlayerManager manager = PlayerLookup.FindPlayerManager(id);
            GameObject prefab = CharacterPrefab != null && manager != null ? CharacterPrefab.GetValue(manager) as GameObject : null;
            if (prefab == null)
                yield break;
            int restored = RestoreFromPrefab(prefab, setup.gameObject);
            if (restored > 0)
                DeathmatchPlugin.Log?.LogWarning("[Spawn] Restored " + restored + " remote hitbox state(s) for player " + id + ".");
        }

        /// <summary>
        /// Returns the number of individual changes: a collider that was disabled, on another layer
        /// and under two inactive ancestors adds 1 + 1 + 2 = 4.
        /// </summary>
        internal static int RestoreFromPrefab(GameObject prefab, GameObject body)
        {
            int result = 0;
            Collider[] colliders = prefab.GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < colliders.Length; i++)
            {
                Collider source = colliders[i];
                // Only layer 11 colliders that are enabled in the prefab and whose chain up to the
                // prefab root is all active serve as sources.
                if (source.gameObject.layer != 11 || !source.enabled || !EnabledPath(source.transform, prefab.transform))
                    continue;
                string path = Path(source.transform, prefab.transform);
                // The relative path from the prefab root is reused under the body, so the
                // hierarchy names must line up.
                Transform destinationTransform = body.transform.Find(path);
                if (destinationTransform == null)
                    continue;
                // The destination must carry the same concrete collider type as the source.
                Collider destination = destinationTransform.GetComponent(source.GetType()) as Collider;
                if (destination == null)
                    continue;
                if (!destination.enabled)
                {
                    destination.enabled = true;
                    result++;
                }
                if (destinationTransform.gameObject.layer != 11)
                {
                    destinationTransform.gameObject.layer = 11;
                    result++;
                }
                // Walks up to, but not including, the body root, activating each inactive node on
                // the way.
                for (Transform node = destinationTransform; node != null && node != body.transform; node = node.parent)
                    if (!node.gameObject.activeSelf)
                    {
                        node.gameObject.SetActive(true);
                        result++;
                    }
            }
            return result;
        }

        /// <summary>
        /// True when every node from node up to, but excluding, root is activeSelf.
        /// </summary>
        private static bool EnabledPath(Transform node, Transform root)
        {
            while (node != null && node != root)
            {
                if (!node.gameObject.activeSelf)
                    return false;
                node = node.parent;
            }
            return true;
        }
        /// <summary>
        /// Builds a slash-separated path of names below root, such as "Spine/Head" for Head under
        /// Spine.
        /// </summary>
        private static string Path(Transform node, Transform root)
        {
            string path = node.name;
            while (node.parent != null && node.parent != root)
            {
                node = node.parent;
                path = node.name + "/" + path;
            }
            return path;
        }
    }
}
