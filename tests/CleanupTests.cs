/*
 * Runs the deathmatch plug-in's death cleanup, damage-zone and mine rules, kill-self requests and
 * round-flow guards inside a simulated game world. Most tests start a fresh TestWorld, add players
 * through Lobby, move time on with TestWorld.Wait or Host.Frame, and then assert on which objects
 * survive, on scores, health, flags and log lines. Client requests reach the host by calling
 * MyceliumNetwork.Receive directly with a chosen sender id, so the host handles them as if that
 * player had sent them. The theory and the small rule tests call LocalBodyCleanupRules,
 * LocalSpawnHistory, LateJoinWatch, SweepOrphanedItems and RestoreFromPrefab directly and check
 * only their return values and effects.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using FishNet.Managing.Server;
using FishNet.Object;
using HarmonyLib;
using MyceliumNetworking;
using Steamworks;
using UnityEngine;
using Xunit;

namespace StraftatDeathmatch.Tests
{
    public class CleanupTests
    {
        /// <summary>
        /// Finds a ragdoll by its name, "Ragdoll " plus the body's name, among RagdollDress
        /// objects. Gives null when there is none, for example once the ragdoll has been destroyed.
        /// </summary>
        private static GameObject Ragdoll(GameObject body)
        {
            return Object.FindObjectsOfType<RagdollDress>().Select(r => r.gameObject).FirstOrDefault(r => r.name == "Ragdoll " + body.name);
        }

        // What the host despawns through FishNet, which tells the clients; a plain Destroy does not.
        private static readonly List<NetworkObject> Despawned = new List<NetworkObject>();

        /// <summary>
        /// Harmony prefix that returns void, so the real Despawn still runs after it. Harmony fills
        /// the argument by its parameter name, so that name has to match the patched method's
        /// parameter.
        /// </summary>
        private static void RecordDespawn(NetworkObject networkObject) => Despawned.Add(networkObject);

        [Fact]
        public void DeathRemovesTheVictimsItemsAndExplosivesAndItsRagdollAtRespawn()
        {
            TestWorld.Start();
            TestWorld.Players("A", "B", "C");
            Lobby.StartRound();
            TestWorld.Wait(3.5f);
            // B holds two items, one in each hand, and places a mine and a claymore. A places a
            // mine that must survive B's death.
            GameObject gun = Lobby.PickUp("B", "Gun");
            GameObject glock = Lobby.PickUp("B", "Glock", left: true);
            GameObject mineB = Lobby.PlaceMine("B"), claymoreB = Lobby.PlaceMine("B", claymore: true);
            GameObject mineA = Lobby.PlaceMine("A");
            GameObject bodyB = Lobby.Body("B");
            // Only the two held items are expected to go through ServerManager.Despawn; the mines
            // are checked just for being gone.
            NetworkObject[] held = { gun.GetComponent<NetworkObject>(), glock.GetComponent<NetworkObject>() };
            // Despawned is static and outlives a test, so it is emptied before the patch and
            // collects only this death's despawns.
            Despawned.Clear();
            new Harmony("tests.despawns").Patch(AccessTools.Method(typeof(ServerManager), nameof(ServerManager.Despawn)),
                prefix: new HarmonyMethod(typeof(CleanupTests), nameof(RecordDespawn)));

            // A deals B 100 damage, which kills B and sets off the death cleanup.
            Lobby.Hit("A", "B", 100f);
            // The sweep's clock is static and this world's clock restarted at 0: start the sweep clock again.
            typeof(RespawnController).GetField("_nextSweep", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 0f);
            // An item still owned by B's dead body, outside its hierarchy: swept within a second.
            GameObject stray = Object.Instantiate(SpawnerManager.NameToWeaponDict["Revolver"]);
            stray.GetComponent<ItemBehaviour>().rootObject = bodyB;
            // A single host frame after the kill is enough: B's items and both of B's explosives
            // must already be gone, while A's mine remains.
            Host.Frame();
            Assert.True(gun == null && glock == null && mineB == null && claymoreB == null);
            // Intersect keeps Despawned's order and drops repeats, so this expects the gun to be
            // despawned before the glock. Each of them must appear in Despawned.
            Assert.Equal(held, Despawned.Intersect(held));
            Assert.True(mineA != null);
            // 1.1 s is more than the one-second sweep, so by now the stray revolver is gone and no
            // ItemBehaviour is left anywhere.
            TestWorld.Wait(1.1f);
            Assert.True(stray == null);
            Assert.Empty(Object.FindObjectsOfType<ItemBehaviour>());

            // Single fails the test unless exactly one HatPosition exists at this point.
            GameObject ragdollB = Ragdoll(bodyB), hatB = Object.FindObjectsOfType<HatPosition>().Single().gameObject;
            Assert.NotNull(ragdollB);
            // C dies next. Within 1.2 s B is alive again, and B's ragdoll and hat are gone, while
            // C's newer ragdoll stays.
            GameObject bodyC = Lobby.Body("C");
            Lobby.Hit("A", "C", 100f);
            TestWorld.Wait(1.2f);
            Assert.True(TestWorld.Alive("B"));
            Assert.True(ragdollB == null && hatB == null);
            Assert.NotNull(Ragdoll(bodyC));

            // Off: the game drops the weapon, and it stays in the world.
            DeathmatchPlugin.CleanupItemsOnDeath.Value = false;
            DeathmatchPlugin.CleanupMinesOnDeath.Value = false;
            // With both options off, B's AK-K is dropped rather than removed: it survives
            // unparented and untaken, and B's new mine stays too.
            GameObject dropped = Lobby.PickUp("B", "AK-K");
            GameObject kept = Lobby.PlaceMine("B");
            Lobby.Hit("A", "B", 100f);
            TestWorld.Wait(1.5f);
            Assert.True(dropped != null && kept != null);
            Assert.Null(dropped.transform.parent);
            Assert.False(dropped.GetComponent<ItemBehaviour>().isTaken);
        }

        [Fact]
        public void DamageZonesAreRemovedOnlyWhenAskedAndOnlyAPlayersMineGoesOff()
        {
            TestWorld.Start();
            TestWorld.Players("A", "B");
            Lobby.StartRound();
            TestWorld.Wait(3.5f);
            // A Gun that is not attached to anything must report FriendlyFireCheck as false.
            Assert.False(new GameObject("Gun").AddComponent<Gun>().FriendlyFireCheck());

            PlayerHealth b = Lobby.Body("B").GetComponent<PlayerHealth>();
            // At (15, 0, 15) B is inside a damage zone, so a quarter second there is enough for
            // B's health to fall below 4.
            Lobby.MoveTo("B", new Vector3(15f, 0f, 15f));
            TestWorld.Wait(0.25f);
            Assert.True(b.health < 4f);
            // Turning RemoveDamageZones on stops the damage at once, before any map reload: B's
            // health is the same a quarter second later.
            DeathmatchPlugin.RemoveDamageZones.Value = true;
            float health = b.health;
            TestWorld.Wait(0.25f);
            Assert.Equal(health, b.health);
            // After Map_Bunker loads and one frame passes, no DamageZone component and no object
            // named "Acid Pool" may remain.
            Lobby.LoadMap("Map_Bunker");
            Host.Frame();
            Assert.Null(Object.FindObjectOfType<DamageZone>());
            Assert.DoesNotContain(Object.FindObjectsOfType<Transform>(), t => t.name == "Acid Pool");

            // A mine whose root object is no player does not blast; A's own mine kills B.
            Lobby.StartRound();
            TestWorld.Wait(3.5f);
            // B stands one unit to the right of A, well within a mine's reach.
            Lobby.MoveTo("B", Lobby.Body("A").transform.position + Vector3.right);
            GameObject crateMine = Lobby.PlaceMine("A");
            // The mine's root object becomes a new GameObject with no player components.
            crateMine.GetComponent<ProximityMine>()._rootObject = new GameObject("Crate");
            TestWorld.Wait(1.2f);
            // The crate-owned mine disappears within 1.2 s, yet both players live, so it was
            // removed without a blast.
            Assert.True(crateMine == null);
            Assert.True(TestWorld.Alive("A") && TestWorld.Alive("B"));
            // A second mine, this time owned by A, must kill B next to it and leave A alive.
            Lobby.PlaceMine("A");
            TestWorld.Wait(1.2f);
            Assert.True(TestWorld.Alive("A"));
            Assert.False(TestWorld.Alive("B"));
        }

        [Fact]
        public void KillSelfNeedsTheHostsLeaveAndAClientMayOnlyKillItsOwnCurrentBody()
        {
            TestWorld.Start();
            TestWorld.Players("A", "B", "C");
            Lobby.StartRound();
            TestWorld.Wait(3.5f);
            // F6 on the host sends a kill-self request for player 0. While AllowKillSelf is off it
            // is refused and logged.
            Host.Press(KeyCode.F6);
            Host.Frame();
            Assert.Contains("Kill Self ignored for player 0: Allow Kill Self is off on the host.", TestWorld.Log);
            Assert.True(TestWorld.Alive("A"));

            // With the option on, A dies at once and is back within 2.5 s, and no one scores for a
            // kill-self.
            DeathmatchPlugin.AllowKillSelf.Value = true;
            Host.Press(KeyCode.F6);
            Host.Frame();
            Assert.False(TestWorld.Alive("A"));
            TestWorld.Wait(2.5f);
            Assert.True(TestWorld.Alive("A"));
            Assert.All(ScoreKeeper.Scores.Values, score => Assert.Equal(0, score));

            int body = Lobby.Body("B").GetComponent<NetworkObject>().ObjectId;
            // Players get ids from SteamBase in the order they were added, so +1 is B and +2 is C.
            CSteamID b = new CSteamID(TestWorld.SteamBase + 1), c = new CSteamID(TestWorld.SteamBase + 2);
            // Three requests are refused: C asks for B's body, B names an object id one past its
            // body, and B names a map other than Map_Arena. B is still alive after the frame.
            MyceliumNetwork.Receive(DeathmatchPlugin.ModId, "RequestKillSelfV1", c, 1, body, "Map_Arena");
            MyceliumNetwork.Receive(DeathmatchPlugin.ModId, "RequestKillSelfV1", b, 1, body + 1, "Map_Arena");
            MyceliumNetwork.Receive(DeathmatchPlugin.ModId, "RequestKillSelfV1", b, 1, body, "Map_Bunker");
            Host.Frame();
            Assert.True(TestWorld.Alive("B"));
            // C hit B a moment ago, so B's own death is C's point.
            Lobby.Hit("C", "B", 25f);
            MyceliumNetwork.Receive(DeathmatchPlugin.ModId, "RequestKillSelfV1", b, 1, body, "Map_Arena");
            TestWorld.Wait(0.2f);
            Assert.False(TestWorld.Alive("B"));
            // C hit B shortly before B's accepted request, so C's score, keyed 2, goes to 1.
            Assert.Equal(1, ScoreKeeper.Scores[2]);
        }

        [Fact]
        public void RoundFlowGuardsHoldOffTheRoundEndAndKeepTheLocalPlayersState()
        {
            TestWorld.Start();
            TestWorld.Players("A", "B");
            GameManager game = GameManager.Instance;
            // A's increment counts at once, but B's is not counted until the next host frame, so
            // readyPlayers reads 1 and then 2.
            Lobby.Player("A").GetComponent<PlayerManager>().IncrementReadyPlayers();
            Assert.Equal(1, game.readyPlayers);
            Lobby.Player("B").GetComponent<PlayerManager>().IncrementReadyPlayers();
            Assert.Equal(1, game.readyPlayers);
            Host.Frame();
            Assert.Equal(2, game.readyPlayers);

            Lobby.StartRound();
            FirstPersonController a = Lobby.Body("A").GetComponent<FirstPersonController>();
            Assert.False(a.canMove);
            // A remote body whose hitbox was left off gets it back once client setup settles.
            BoxCollider torso = Lobby.Body("B").transform.Find("Hitboxes/Torso").GetComponent<BoxCollider>();
            torso.enabled = false;
            KillCam cam = Object.FindObjectOfType<KillCam>();
            // The kill cam's update count must rise during the two frames of client setup. Once
            // the 4.5 s wait is over, it must stop rising.
            int updates = cam.updates;
            Host.Frame();
            Host.Frame();
            Assert.True(torso.enabled);
            Assert.Contains("[Spawn] Restored 1 remote hitbox state(s) for player 1.", TestWorld.Log);
            Assert.True(cam.updates > updates);
            TestWorld.Wait(4.5f);
            updates = cam.updates;
            Host.Frame();
            Assert.Equal(updates, cam.updates);

            // Both the round end and a draw wait are held off: the draw coroutine field is cleared
            // after one frame, no round counts as ended after 6 s, and the scene stays Map_Arena.
            RoundManager.Instance.CmdEndRound(0);
            game.waitForDrawCoroutine = game.StartCoroutine(game.WaitForDraw());
            Host.Frame();
            Assert.Null(game.waitForDrawCoroutine);
            TestWorld.Wait(6f);
            Assert.Equal(0, RoundManager.Instance.roundsEnded);
            Assert.Equal("Map_Arena", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);

            // B's body going away leaves A's view alone; A's own does clear it, and A's respawn starts at once.
            Lobby.Hit("A", "B", 100f);
            // B's death leaves Settings.localPlayer pointing at A's body, while A's own death
            // clears it.
            Assert.Same(a, Settings.Instance.localPlayer);
            Lobby.Hit("B", "A", 100f);
            // A's respawn follows within 2.5 s as a new FirstPersonController. It becomes the
            // local player, can move at once, and clears both start-of-round flags.
            Assert.Null(Settings.Instance.localPlayer);
            TestWorld.Wait(2.5f);
            FirstPersonController respawned = Lobby.Body("A").GetComponent<FirstPersonController>();
            Assert.NotSame(a, respawned);
            Assert.Same(respawned, Settings.Instance.localPlayer);
            Assert.True(respawned.canMove);
            Assert.False(respawned.startOfRound);
            Assert.False(PauseManager.Instance.startRound);

            // Suppression calls with a null target and with a non-player transform must pass
            // without error. The call on the respawned player's transform must leave its
            // suppression amount at 1.
            Shotgun shotgun = new GameObject("Shotgun").AddComponent<Shotgun>();
            LargeRaycastGun sniper = new GameObject("Sniper").AddComponent<LargeRaycastGun>();
            shotgun.RpcLogic___SuppressionTarget_3068987916(null);
            sniper.RpcLogic___SuppressionTarget_3068987916(new GameObject("Crate").transform);
            sniper.RpcLogic___SuppressionTarget_3068987916(respawned.transform);
            Assert.Equal(1f, respawned.GetComponent<Suppression>().amount);
        }

        [Fact]
        public void AClientWhoseHostReportsALiveMatchSkipsTheRoundStartWait()
        {
            // Joins as a client: H owns SteamBase and is the host, and "Me" is the local player at
            // SteamBase + 1.
            TestWorld.Start(asHost: false);
            CSteamID host = new CSteamID(TestWorld.SteamBase);
            Lobby.Join("H", TestWorld.SteamBase, own: false);
            Lobby.Join("Me", TestWorld.SteamBase + 1, own: true);
            PlayerManager me = Lobby.Player("Me").GetComponent<PlayerManager>();
            me.SpawnPlayer(0, 0);
            TestWorld.Wait(0.5f);
            // Half a second after spawning, the local player still cannot move, because it is held
            // at the round-start wait.
            Assert.False(me.player.canMove);

            // A state sync from the host that reports a live match releases the player within 0.1
            // s and logs the skip.
            MyceliumNetwork.Receive(DeathmatchPlugin.ModId, "SyncDeathmatchStateV6", host, true, true, 20, -1, true, false, "",
                true, "Gun", "", "", false, true, false, "", "", "Map_Arena");
            TestWorld.Wait(0.1f);
            Assert.True(me.player.canMove);
            Assert.Contains("[Spawn] joined a live match; skipping the round-start wait", TestWorld.Log);
        }

        /// <summary>
        /// The rows fix this rule: a source of 0 is refused, and any nonzero latest, managed or
        /// settings value that differs from source refuses. If all three are 0, the owner flag
        /// decides. So (5,5,5,5,false) is allowed, (5,0,0,0,true) is allowed, and (5,0,0,0,false)
        /// is refused.
        /// </summary>
        [Theory]
        [InlineData(0, 0, 0, 0, true, false)]
        [InlineData(5, 5, 5, 5, false, true)]
        [InlineData(5, 5, 0, 0, false, true)]
        [InlineData(5, 0, 0, 5, false, true)]
        [InlineData(5, 0, 0, 0, true, true)]
        [InlineData(5, 0, 0, 0, false, false)]
        [InlineData(5, 6, 5, 5, true, false)]
        [InlineData(5, 5, 6, 5, true, false)]
        [InlineData(5, 5, 5, 6, true, false)]
        public void LocalBodyCleanupIsAllowedOnlyForTheLatestOwnBody(int source, int latest, int managed, int settings, bool owner, bool allowed)
        {
            Assert.Equal(allowed, LocalBodyCleanupRules.Allow(source, latest, managed, settings, owner));
        }

        [Fact]
        public void QuickStartFollowsOnlyARespawnOrALiveMatchJoinedLate()
        {
            LocalSpawnHistory history = new LocalSpawnHistory();
            // The first call only sets a baseline and gives false. A new third value with the same
            // first two then gives true once, and repeating the same values gives false.
            Assert.False(history.Observe(1, 0, 10, true, false));
            Assert.True(history.Observe(1, 0, 11, true, false));
            Assert.False(history.Observe(1, 0, 11, true, false));
            Assert.False(history.Observe(1, 1, 12, true, false));
            Assert.False(history.Observe(2, 0, 13, true, true));
            Assert.True(history.Observe(3, 0, 14, false, true));
            Assert.False(history.Observe(4, 0, 15, false, false));

            // Late is true only for the number the watch was built with, and only when the flag is
            // true.
            LateJoinWatch watch = new LateJoinWatch(2);
            Assert.True(watch.Late(2, true));
            Assert.False(watch.Late(3, true));
            Assert.False(watch.Late(2, false));
        }

        [Fact]
        public void OrphanSweepRemovesOnlyItemsOfDeadGoneOrDyingOwners()
        {
            TestWorld.Start();
            GameObject Owner(string name, float health = 4f)
            {
                GameObject go = new GameObject(name);
                go.AddComponent<PlayerHealth>().health = health;
                return go;
            }
            GameObject Item(GameObject root, PlayerPickup pickup = null, Transform parent = null)
            {
                GameObject go = new GameObject("Item");
                go.transform.SetParent(parent, false);
                ItemBehaviour item = go.AddComponent<ItemBehaviour>();
                item.rootObject = root;
                item.playerPickup = pickup;
                return go;
            }
            // Default health is 4. The "Dead" owner is made with health 0, "Inactive" is
            // deactivated, and "Gone" is destroyed before the sweep.
            GameObject living = Owner("Living"), dying = Owner("Dying"), inactive = Owner("Inactive"), gone = Owner("Gone");
            inactive.SetActive(false);
            PlayerPickup lostPickup = gone.AddComponent<PlayerPickup>();
            // Kept: an item of a living owner, an ownerless item parented under a living owner,
            // and a loose ownerless item with no pickup.
            GameObject[] kept = { Item(living), Item(null, parent: living.transform), Item(null) };
            // Swept: items of a dead, an inactive and a destroyed owner, an item whose pickup's
            // object is destroyed, and an item of the object passed in as dying.
            GameObject[] swept = { Item(Owner("Dead", 0f)), Item(inactive), Item(gone), Item(null, lostPickup), Item(dying) };
            // DestroyImmediate makes "Gone" read as null before the sweep runs; a plain Destroy
            // would wait for the frame to end.
            Object.DestroyImmediate(gone);

            // The sweep returns 5, one for each swept item. The objects are only actually gone
            // after the next host frame.
            Assert.Equal(5, RespawnController.SweepOrphanedItems(dying));
            Host.Frame();
            Assert.All(kept, item => Assert.True(item != null));
            Assert.All(swept, item => Assert.True(item == null));
        }

        [Fact]
        public void RemoteHitboxesAreRestoredFromThePrefabsEnabledLayer11Colliders()
        {
            TestWorld.Start();
            // The prefab has Torso, Head and a disabled Spare on layer 11 under Hitboxes, and Feet
            // on layer 0 outside it.
            GameObject prefab = new GameObject("Character"), hitboxes = new GameObject("Hitboxes");
            hitboxes.transform.SetParent(prefab.transform, false);
            void Part(GameObject parent, string name, int layer, bool enabled)
            {
                GameObject go = new GameObject(name) { layer = layer };
                go.transform.SetParent(parent.transform, false);
                go.AddComponent<BoxCollider>().enabled = enabled;
            }
            Part(hitboxes, "Torso", 11, true);
            Part(hitboxes, "Head", 11, true);
            Part(hitboxes, "Spare", 11, false);
            Part(prefab, "Feet", 0, true);
            Host.MarkAsset(prefab);
            GameObject body = Object.Instantiate(prefab);
            Collider Col(string path) => body.transform.Find(path).GetComponent<Collider>();
            // The body is damaged four ways: Torso's collider is off, Head is on layer 0, Hitboxes
            // is inactive, and Feet's collider is off.
            Col("Hitboxes/Torso").enabled = false;
            body.transform.Find("Hitboxes/Head").gameObject.layer = 0;
            body.transform.Find("Hitboxes").gameObject.SetActive(false);
            Col("Feet").enabled = false;

            // Three restorations are expected. Spare stays off because it is off in the prefab,
            // and Feet stays off because it is not on layer 11.
            Assert.Equal(3, RemoteHitboxes.RestoreFromPrefab(prefab, body));
            Assert.True(body.transform.Find("Hitboxes").gameObject.activeSelf);
            Assert.True(Col("Hitboxes/Torso").enabled);
            Assert.Equal(11, body.transform.Find("Hitboxes/Head").gameObject.layer);
            Assert.False(Col("Hitboxes/Spare").enabled);
            Assert.False(Col("Feet").enabled);
        }
    }
}
