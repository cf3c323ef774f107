using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace StraftatDeathmatch;

// Chooses an unoccupied, unpredictable, fair spawn point for a player.
internal static class SpawnSelector
{
    private const float RecentSeconds = 4f;
    /// <summary>
    /// Squared, so a spawn within 2 m of a recent one counts as recent.
    /// </summary>
    private const float RecentRadiusSqr = 4f;
    private const float EyeHeight = 1.6f;

    private static SpawnPoint[] _points = [];
    private static readonly List<KeyValuePair<Vector3, float>> _recent = [];
    private static string _scene;

    private struct Candidate
    {
        public SpawnPoint Point;
        public Vector3 Position;
        public float EnemyDistance;
        public int Exposure;
        public bool Recent;
    }

    private struct Enemy
    {
        public Vector3 Position;
        public Transform Root;
    }

    public static void Reset()
    {
        _points = [];
        _scene = null;
        _recent.Clear();
    }

    // The spawn point list is cached per scene and rescanned when the scene changes or a
    // cached point has been destroyed.
    private static SpawnPoint[] GetPoints()
    {
        string sceneName = SceneManager.GetActiveScene().name;
        // An empty cache also forces a rescan, so a scene that had no points is queried again on
        // every call.
        bool stale = _scene != sceneName || _points.Length == 0;
        if (!stale)
        {
            for (int i = 0; i < _points.Length; i++)
            {
                // Unity's == null is true for destroyed objects, which invalidates the cache.
                if (_points[i] == null)
                {
                    stale = true;
                    break;
                }
            }
        }

        if (stale)
        {
            // true includes inactive objects, which the disabled-point fallback below relies on.
            _points = UnityEngine.Object.FindObjectsOfType<SpawnPoint>(true) ?? [];
            _scene = sceneName;
            DeathmatchPlugin.Log?.LogInfo("[Spawn] cached " + _points.Length + " spawn points in " + sceneName);
        }
        return _points;
    }

    public static bool TryPick(int forPlayerId, out SpawnPoint point, out Vector3 position, out Quaternion rotation)
    {
        point = null;
        position = Vector3.zero;
        rotation = Quaternion.identity;
        SpawnPoint[] all = GetPoints();

        List<SpawnPoint> points = [];
        for (int i = 0; i < all.Length; i++)
        {
            if (all[i] != null && all[i].gameObject.activeInHierarchy)
            {
                points.Add(all[i]);
            }
        }
        if (points.Count == 0)
        {
            // Every point is disabled. A disabled spawn point still carries a transform to
            // spawn at.
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i] != null)
                {
                    points.Add(all[i]);
                }
            }
        }

        if (points.Count == 0)
        {
            return false;
        }

        List<Enemy> enemies = CollectEnemies(forPlayerId);
        // A negative setting is treated as 0.
        float minDistance = Mathf.Max(0f, DeathmatchPlugin.MinEnemyDistance.Value);
        bool avoidSight = DeathmatchPlugin.AvoidLineOfSight.Value;

        float now = Time.time;
        // Entries older than 4 s are dropped before the recent check.
        _recent.RemoveAll(kv => (now - kv.Value) > RecentSeconds);

        List<Candidate> candidates = new(points.Count);
        foreach (SpawnPoint p in points)
        {
            Vector3 at = p.transform.position;

            // This stays float.MaxValue when there are no enemies. WeightedPick uses that to fall
            // back to a uniform pick.
            float nearest = float.MaxValue;
            for (int e = 0; e < enemies.Count; e++)
            {
                float d = Vector3.Distance(at, enemies[e].Position);
                if (d < nearest)
                {
                    nearest = d;
                }
            }

            bool recent = false;
            foreach (KeyValuePair<Vector3, float> r in _recent)
            {
                if ((r.Key - at).sqrMagnitude < RecentRadiusSqr)
                {
                    recent = true;
                    break;
                }
            }

            int exposure = avoidSight ? Exposure(at, enemies) : 0;

            // A few metres of jitter, kept only if it stays on the same floor, its exposure does
            // not get worse, the enemy distance stays acceptable and the new spot is in clear
            // line from the point itself.
            float shake = Mathf.Clamp(DeathmatchPlugin.SpawnJitter.Value, 0f, Mathf.Max(0f, p.Radius - 0.5f));
            if (shake > 0f)
            {
                Vector2 ring = UnityEngine.Random.insideUnitCircle * shake;
                Vector3 shaken = at + new Vector3(ring.x, 0f, ring.y);
                if (Ground(at, out float floorHere) && Ground(shaken, out float floorThere)
                    && Mathf.Abs(floorThere - floorHere) <= 0.3f)
                {
                    // Keeps the same height above the floor at the new spot. The floors may differ
                    // by at most 0.3 m.
                    shaken.y += floorThere - floorHere;
                    int shakenExposure = avoidSight ? Exposure(shaken, enemies) : exposure;
                    float shakenNearest = float.MaxValue;
                    for (int e = 0; e < enemies.Count; e++)
                    {
                        shakenNearest = Mathf.Min(shakenNearest, Vector3.Distance(shaken, enemies[e].Position));
                    }

                    // The shaken spot must be at least minDistance from enemies, or no closer than
                    // the original if that was already short. With minDistance 10: nearest 25
                    // needs 10 or more, nearest 6 needs 6 or more.
                    if (shakenExposure <= exposure
                        && shakenNearest >= Mathf.Min(nearest, minDistance)
                        && WorldSight.Clear(at + Vector3.up * 0.8f, shaken + Vector3.up * 0.8f)
                        && WorldSight.Clear(at + Vector3.up * EyeHeight, shaken + Vector3.up * EyeHeight))
                    {
                        at = shaken;
                        exposure = shakenExposure;
                        nearest = shakenNearest;
                    }
                }
            }

            candidates.Add(new Candidate { Point = p, Position = at, EnemyDistance = nearest, Exposure = exposure, Recent = recent });
        }

        // Preference tiers, strictest first. Within the chosen tier only the least exposed
        // points remain.
        List<Candidate> pool = candidates.FindAll(
            c => !c.Recent && c.EnemyDistance >= minDistance && c.Exposure == 0);
        if (pool.Count == 0)
        {
            // This tier relaxes the enemy distance to a fixed 3 m.
            pool = candidates.FindAll(c => !c.Recent && c.EnemyDistance >= 3f && c.Exposure == 0);
        }
        if (pool.Count == 0)
        {
            pool = candidates.FindAll(c => c.EnemyDistance >= minDistance && c.Exposure == 0);
        }
        if (pool.Count == 0)
        {
            pool = candidates.FindAll(c => !c.Recent && c.EnemyDistance >= minDistance);
        }
        if (pool.Count == 0)
        {
            pool = candidates.FindAll(c => !c.Recent);
        }
        if (pool.Count == 0)
        {
            // Last resort, so a pick is always made while any point exists.
            pool = candidates;
        }

        // Weighted random: every spawn is a gamble, but points further from every enemy are
        // weighted harder. 6 m -> 2.8x, 14 m -> 10.8x, 22 m -> 25.2x.
        int leastExposure = int.MaxValue;
        foreach (Candidate c in pool)
        {
            leastExposure = Math.Min(leastExposure, c.Exposure);
        }
        // The least exposed candidates survive even when that exposure is above 0.
        pool = pool.FindAll(c => c.Exposure == leastExposure);
        Candidate best = WeightedPick(pool);

        point = best.Point;
        position = best.Position;
        // Only the point's yaw is kept, so the spawned body stands upright.
        rotation = Quaternion.Euler(0f, point.transform.eulerAngles.y, 0f);

        // Exposure > 0 means some enemy can see this point, so turn the body away from the
        // enemies that can.
        if (avoidSight && best.Exposure > 0)
        {
            rotation = SaferFacing(position, rotation, enemies);
        }

        // Records the point's own position rather than the jittered one, so the 2 m recent check
        // compares spawn points.
        _recent.Add(new KeyValuePair<Vector3, float>(point.transform.position, now));
        return true;
    }

    // Returns the floor height under a point, or false when there is none.
    private static bool Ground(Vector3 point, out float height)
    {
        height = 0f;
        float nearest = float.MaxValue;
        // The nearest hit is taken as the floor. Players and props are excluded, so a player's
        // capsule collider never answers as "the floor" and a spawn never lands inside a body.
        foreach (RaycastHit hit in Physics.RaycastAll(point + Vector3.up * 0.5f, Vector3.down, 2.5f, ~(1 << 2), QueryTriggerInteraction.Ignore))
        {
            if (hit.distance >= nearest
                || hit.collider.GetComponentInParent<PlayerHealth>() != null
                || hit.collider.GetComponentInParent<ItemBehaviour>() != null)
            {
                continue;
            }
            nearest = hit.distance;
            height = hit.point.y;
        }
        return nearest < float.MaxValue;
    }

    private static Candidate WeightedPick(List<Candidate> tier)
    {
        if (tier.Count == 1)
        {
            return tier[0];
        }

        // Weights only reward genuine distance. When no candidate has a distance reading (no
        // other players alive), the pick is uniform.
        bool informed = false;
        foreach (Candidate c in tier)
        {
            if (c.EnemyDistance < float.MaxValue)
            {
                informed = true;
                break;
            }
        }
        if (!informed)
        {
            return tier[UnityEngine.Random.Range(0, tier.Count)];
        }

        float total = 0f;
        float[] weights = new float[tier.Count];
        for (int i = 0; i < tier.Count; i++)
        {
            float capped = Mathf.Min(tier[i].EnemyDistance, 60f);
            // Weight is 1 + d²·0.05, with distance capped at 60 m. Anything at 60 m or beyond
            // weighs 181.
            weights[i] = 1f + (capped * capped * 0.05f);
            total += weights[i];
        }

        float roll = UnityEngine.Random.Range(0f, total);
        for (int i = 0; i < tier.Count; i++)
        {
            roll -= weights[i];
            if (roll <= 0f)
            {
                return tier[i];
            }
        }
        // Covers a roll left just above zero by float rounding.
        return tier[tier.Count - 1];
    }

    private static List<Enemy> CollectEnemies(int forPlayerId)
    {
        List<Enemy> list = [];
        foreach (KeyValuePair<int, ClientInstance> kv in ClientInstance.playerInstances)
        {
            if (kv.Key == forPlayerId || kv.Value == null)
            {
                continue;
            }
            try
            {
                GameObject body = PlayerLookup.FindBody(kv.Key);
                if (body == null || !body.activeInHierarchy)
                {
                    continue;
                }
                PlayerHealth h = body.GetComponent<PlayerHealth>();
                // Dead bodies are skipped. A body without PlayerHealth still counts as an enemy.
                if (h != null && (h.sync___get_value_health() <= 0f || h.sync___get_value_isKilled()))
                {
                    continue;
                }
                list.Add(new Enemy { Position = body.transform.position, Root = body.transform });
            }
            catch
            {
                // A body mid-teardown should not block spawning.
            }
        }
        return list;
    }

    // Sum of the line-of-sight exposure between the spawn point and every enemy, counting both
    // directions.
    private static int Exposure(Vector3 spawnPos, List<Enemy> enemies)
    {
        int exposure = 0;
        for (int e = 0; e < enemies.Count; e++)
        {
            exposure += PairExposure(spawnPos, enemies[e].Position);
        }
        return exposure;
    }

    // How many of the two directions between these two bodies are unobstructed (0-2).
    internal static int PairExposure(Vector3 spawn, Vector3 enemy)
    {
        Vector3 eye = spawn + Vector3.up * EyeHeight;
        Vector3 enemyEye = enemy + Vector3.up * EyeHeight;

        // Tries eye height first, then torso height at 0.85 m.
        bool spawnSeesEnemy = WorldSight.Clear(eye, enemyEye)
            || WorldSight.Clear(eye, enemy + Vector3.up * 0.85f);
        bool enemySeesSpawn = WorldSight.Clear(enemyEye, eye)
            || WorldSight.Clear(enemyEye, spawn + Vector3.up * 0.85f);

        return (spawnSeesEnemy ? 1 : 0) + (enemySeesSpawn ? 1 : 0);
    }

    // Points the spawned body at the heading facing least towards any enemy that has line of
    // sight, so the player does not land staring straight at an enemy.
    private static Quaternion SaferFacing(Vector3 position, Quaternion original, List<Enemy> enemies)
    {
        float bestScore = float.MaxValue;
        Quaternion best = original;
        const int steps = 8;
        for (int i = 0; i < steps; i++)
        {
            // Eight headings 45° apart, starting from the original. With the strict < below, ties
            // keep the original facing.
            Quaternion candidate = original * Quaternion.Euler(0f, i * (360f / steps), 0f);
            Vector3 fwd = candidate * Vector3.forward;

            float score = 0f;
            foreach (Enemy e in enemies)
            {
                // This does not depend on the heading, so it returns the same result on each of
                // the 8 passes.
                if (PairExposure(position, e.Position) == 0)
                {
                    continue;
                }
                Vector3 toEnemy = e.Position - position;
                toEnemy.y = 0f;
                // Only enemies more than about 75° off dead-ahead (dot product at or below 0.25)
                // add nothing. Nearer enemies weigh more, and distances under 1 m count as 1.
                score += Mathf.Max(0f, Vector3.Dot(fwd, toEnemy.normalized) - 0.25f)
                    / Mathf.Max(1f, toEnemy.magnitude);
            }

            if (score < bestScore)
            {
                bestScore = score;
                best = candidate;
            }
        }
        return best;
    }
}
