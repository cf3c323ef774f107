/*
 * Tests the host's respawn. A kill no longer ends the round, and the victim gets a new body after
 * RespawnDelay at a point picked by SpawnSelector. A player who joins mid-match is spawned after a
 * grace period. Failed spawns are retried, and a native respawn is used when the map has no spawn
 * points. The selector tests place players and points by hand and check the order of preference:
 * far from enemies, out of sight, not the last point, and jitter that stays on the same floor.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace StraftatDeathmatch.Tests
{
    public class RespawnTests
    {
        /// <summary>
        /// Inactive points are included, so a point disabled by a test still counts as the one a
        /// body stands near.
        /// </summary>
        private static SpawnPoint NearestPoint(Vector3 at)
        {
            return Object.FindObjectsOfType<SpawnPoint>(true)
                .OrderBy(p => Flat(p.transform.position - at).magnitude).First();
        }

        /// <summary>
        /// Drops the height so that distances are measured on the ground plane, the same plane as
        /// spawn radius and jitter.
        /// </summary>
        private static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);

        [Fact]
        public void DeathDoesNotEndTheRoundAndTheVictimAndAStrandedPlayerRespawn()
        {
            TestWorld.Start();
            TestWorld.Players("A", "B");
            Lobby.StartRound();
            TestWorld.Wait(3.5f);
            DeathmatchPlugin.RespawnDelay.Value = 5f;

            Lobby.Hit("A", "B", 100f);
            GameObject deadBody = Lobby.Body("B");
            // B died 4.5 s into a 5 s delay and is still dead. A second later B is alive, which
            // brackets the delay.
            TestWorld.Wait(4.5f);
            Assert.False(TestWorld.Alive("B"));
            // No round ended and no draw coroutine is waiting, so the death did not finish the
            // round.
            Assert.Equal(0, RoundManager.Instance.roundsEnded);
            Assert.Null(GameManager.Instance.waitForDrawCoroutine);

            TestWorld.Wait(1f);
            Assert.True(TestWorld.Alive("B"));
            Assert.NotEqual(deadBody, Lobby.Body("B"));
            Assert.Equal(4f, Lobby.Body("B").GetComponent<PlayerHealth>().health);
            SpawnPoint point = NearestPoint(Lobby.Body("B").transform.position);
            // The log names the point used, and the new body lies within that point's radius.
            Assert.Contains("[Respawn] player=1 attempt=1: spawned at '" + point.name + "'", TestWorld.Log);
            Assert.True(Flat(Lobby.Body("B").transform.position - point.transform.position).magnitude <= point.Radius);

            // A player who joins mid-match gets no body from the game: it is spawned after the grace period.
            Lobby.Join("C", TestWorld.SteamBase + 2, own: false);
            // Three seconds after joining, C still has no body. By 10.5 s C is spawned, with the
            // spawn logged as attempt 0.
            TestWorld.Wait(3f);
            Assert.Null(Lobby.Body("C"));
            TestWorld.Wait(7.5f);
            Assert.Contains("[Respawn] player=2 attempt=0: no living body (no body); scheduling spawn", TestWorld.Log);
            Assert.True(TestWorld.Alive("C"));
            Assert.Equal(0, RoundManager.Instance.roundsEnded);
        }

        [Fact]
        public void RespawnIsFarFromEnemiesOutOfSightOffRecentPointsAndFacesAwayWhenSeen()
        {
            TestWorld.Start();
            TestWorld.Players("A", "B", "C");
            Lobby.StartRound();
            TestWorld.Wait(4.5f);
            DeathmatchPlugin.RespawnDelay.Value = 0.25f;
            DeathmatchPlugin.SpawnJitter.Value = 1.5f;
            // A and C stand by spawn points 1 (NE room) and 5 (SW room); they see each other through the centre.
            Lobby.MoveTo("A", new Vector3(8f, 0f, 13f));
            Lobby.MoveTo("C", new Vector3(-8f, 0f, -13f));

            SpawnPoint previous = null;
            // Over three lives, each respawn lands on one of the four listed points. Each is at
            // least 12 m from A and C with zero exposure to either, within 1.5 m of its point at
            // ground height, and never on the previous life's point.
            for (int life = 0; life < 3; life++)
            {
                Lobby.Hit("A", "B", 100f);
                TestWorld.Wait(0.6f);
                Assert.True(TestWorld.Alive("B"));
                Vector3 at = Lobby.Body("B").transform.position;
                SpawnPoint point = NearestPoint(at);
                Assert.Contains(point.name, new[] { "SpawnPoint 3", "SpawnPoint 4", "SpawnPoint 7", "SpawnPoint 8" });
                Assert.NotEqual(previous, point);
                foreach (string enemy in new[] { "A", "C" })
                {
                    Vector3 enemyAt = Lobby.Body(enemy).transform.position;
                    Assert.True(Vector3.Distance(at, enemyAt) >= 12f);
                    Assert.Equal(0, SpawnSelector.PairExposure(at, enemyAt));
                }
                Assert.True(Flat(at - point.transform.position).magnitude <= 1.5f + 1e-4f);
                Assert.Equal(0f, at.y, 3);
                previous = point;
            }

            // Without the inner walls every point is in sight of A at the centre: B turns away from A.
            foreach (string wall in new[] { "Wall East", "Wall West", "Wall North", "Wall South" })
            {
                Object.DestroyImmediate(Object.FindObjectsOfType<BoxCollider>().First(c => c.name == wall).gameObject);
            }
            Lobby.MoveTo("A", Vector3.zero);
            Lobby.Hit("C", "B", 100f);
            TestWorld.Wait(0.6f);
            Transform b = Lobby.Body("B").transform;
            // A dot product of at most 0.25 means B faces at least about 75 degrees away from the
            // direction to A at the origin.
            Assert.True(Vector3.Dot(b.forward, Flat(-b.position).normalized) <= 0.25f + 1e-4f);
        }

        // B stands at (1.5, 12) by the north inner wall, C at (14, -4) in the south-east room. Of the points,
        // Far, Near and Close lie behind the north wall (13.5, 5.5 and 2.5 m from B); SeenFar and SeenNear
        // are in C's room (14 and 5.7 m from C).
        [Theory]
        [InlineData("Far Near SeenFar", "", "Far")]
        [InlineData("Far Near Close", "Far", "Near")]
        [InlineData("Far Close SeenFar", "Far", "Far")]
        [InlineData("Close SeenFar SeenNear", "", "SeenFar")]
        [InlineData("Close SeenNear", "Close", "SeenNear")]
        public void SpawnSelectorTakesTheStrictestTierThatHasAPoint(string active, string recent, string expected)
        {
            // Row traces: in the second row Far is recent, so the hidden Near wins. In the third,
            // the recent Far still beats Close, which is hidden but 2.5 m from B, and SeenFar,
            // which C can see. In the fourth, SeenFar, seen but 14 m away, beats Close. In the
            // fifth, the seen SeenNear beats Close, which is both near and recent.
            TestWorld.Start();
            TestWorld.Players("A", "B", "C");
            Lobby.StartRound();
            Lobby.MoveTo("B", new Vector3(1.5f, 0f, 12f));
            Lobby.MoveTo("C", new Vector3(14f, 0f, -4f));
            DeathmatchPlugin.SpawnJitter.Value = 0f;
            foreach (SpawnPoint mapPoint in Object.FindObjectsOfType<SpawnPoint>())
            {
                mapPoint.gameObject.SetActive(false);
            }
            var points = new[] { ("Far", -12f, 12f), ("Near", -4f, 12f), ("Close", -1f, 12f), ("SeenFar", 14f, -18f), ("SeenNear", 10f, -8f) }
                .ToDictionary(p => p.Item1, p =>
                {
                    GameObject go = new GameObject(p.Item1);
                    go.transform.position = new Vector3(p.Item2, 0f, p.Item3);
                    go.AddComponent<SpawnPoint>();
                    return go;
                });
            // Resetting the selector keeps earlier picks from counting as recent, so only the
            // Only(recent) pick below does.
            SpawnSelector.Reset();

            // Activates exactly the named points and deactivates every other point.
            void Only(string names)
            {
                foreach (var pair in points)
                {
                    pair.Value.SetActive(names.Split(' ').Contains(pair.Key));
                }
            }
            if (recent != "")
            {
                Only(recent);
                // Picking while only the recent point is active makes it the last spawn used.
                Assert.True(SpawnSelector.TryPick(0, out SpawnPoint first, out _, out _));
                Assert.Equal(recent, first.name);
            }
            Only(active);
            Assert.True(SpawnSelector.TryPick(0, out SpawnPoint picked, out Vector3 position, out _));
            Assert.Equal(expected, picked.name);
            // With jitter at 0, the spawn position is exactly the point's position.
            Assert.Equal(picked.transform.position, position);
        }

        [Fact]
        public void JitterNeverLiftsASpawnOntoAHigherFloor()
        {
            TestWorld.Start();
            DeathmatchPlugin.SpawnJitter.Value = 1.5f;
            foreach (SpawnPoint mapPoint in Object.FindObjectsOfType<SpawnPoint>())
            {
                mapPoint.gameObject.SetActive(mapPoint.name == "SpawnPoint 3");
            }
            // A 0.4 m platform covers the east part of the jitter disc around (-8, 14), from x = -7.5.
            GameObject platform = new GameObject("Platform");
            platform.transform.position = new Vector3(-6.5f, 0.2f, 14f);
            platform.AddComponent<BoxCollider>().size = new Vector3(2f, 0.4f, 4f);

            float widest = 0f;
            // All forty picks stay at ground height and west of the platform edge. The widest
            // offset must reach 0.3 m, which proves the jitter was applied, and must not pass 1.5
            // m.
            for (int i = 0; i < 40; i++)
            {
                Assert.True(SpawnSelector.TryPick(-1, out SpawnPoint point, out Vector3 at, out _));
                Assert.Equal(0f, at.y, 3);
                Assert.True(at.x <= -7.5f);
                widest = Mathf.Max(widest, Flat(at - point.transform.position).magnitude);
            }
            Assert.InRange(widest, 0.3f, 1.5f + 1e-4f);
        }

        [Fact]
        public void FailedRespawnsAreRetriedAndANativeRespawnCoversMissingSpawnPoints()
        {
            TestWorld.Start();
            TestWorld.Players("A", "B");
            Lobby.StartRound();
            TestWorld.Wait(3.5f);
            PlayerManager manager = Lobby.Player("B").GetComponent<PlayerManager>();
            GameObject prefab = manager.characterPrefab;
            // Without the prefab, both the direct spawn and the native respawn fail on attempt 1.
            // Once the prefab is restored, attempt 2 does not come within 1.5 s but succeeds
            // within 3 s.
            manager.characterPrefab = null;

            Lobby.Hit("A", "B", 100f);
            TestWorld.Wait(2.5f);
            Assert.Contains("player=1 attempt=1: direct spawn failed", TestWorld.Log);
            Assert.Contains("player=1 attempt=1: native respawn failed", TestWorld.Log);
            Assert.False(TestWorld.Alive("B"));
            manager.characterPrefab = prefab;
            TestWorld.Wait(1.5f);
            Assert.DoesNotContain("attempt=2", TestWorld.Log);
            TestWorld.Wait(1.5f);
            Assert.Contains("player=1 attempt=2: spawned at 'SpawnPoint", TestWorld.Log);
            Assert.True(TestWorld.Alive("B"));

            // With every spawn point destroyed, attempt 1 falls back to the native respawn, which
            // brings B back.
            foreach (SpawnPoint point in Object.FindObjectsOfType<SpawnPoint>(true))
            {
                Object.DestroyImmediate(point.gameObject);
            }
            Lobby.Hit("A", "B", 100f);
            TestWorld.Wait(2.5f);
            Assert.Contains("player=1 attempt=1: native respawn invoked", TestWorld.Log);
            Assert.True(TestWorld.Alive("B"));
        }
    }
}
