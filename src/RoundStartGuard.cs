/*
 * Decides whether the owned player's spawn takes the quick start path. It reads the body's spawn
 * generation, instance id and active scene handle and feeds them to one shared LocalSpawnHistory,
 * which Reset replaces.
 */
using FishNet.Object;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace StraftatDeathmatch {
    internal static class RoundStartGuard {
        static LocalSpawnHistory History = new LocalSpawnHistory();
        public static void Reset() { History = new LocalSpawnHistory(); }
        public static bool UseQuickStart(PlayerManager manager) {
            if (manager == null || !manager.IsOwner || manager.player == null || GameManager.Instance == null) return false;
            GameObject body = manager.player.gameObject;
            PlayerHealth health = body.GetComponent<PlayerHealth>();
            if (health == null) return false;
            uint generation = health.sync___get_value_spawnGeneration();
            int scene = SceneManager.GetActiveScene().handle;
            // Observe records every call's values, so each answer compares against the previous
            // call.
            return History.Observe(scene, generation, body.GetInstanceID(), manager.IsServer, ScoreKeeper.HostReportsLive);
        }
    }
}
