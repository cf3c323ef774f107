/*
 * Covers restoring weapons on respawn, on the host and on a client. The host tests kill the own
 * player and check that the weapons held at death return as new clones while the old objects are
 * destroyed. A theory table covers the default weapon, exclusions and the off switch. LoadoutRules
 * is also called directly under changed exclusion lists. The two network tests pass
 * RequestLoadoutV2 and LoadoutSpawnedV2 through MyceliumNetwork.Receive and read
 * MyceliumNetwork.Sent, so they fix the argument order that host and client must share.
 */
using System.Linq;
using FishNet;
using FishNet.Object;
using MyceliumNetworking;
using Steamworks;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace StraftatDeathmatch.Tests
{
    public class LoadoutTests
    {
        /// <summary>
        /// The component is looked up on the player's current body, so after a respawn it sees the
        /// new body.
        /// </summary>
        private static PlayerPickup Hands(string name) => Lobby.Body(name).GetComponent<PlayerPickup>();

        /// <summary>
        /// Unity's overloaded != treats a destroyed object as null, so a destroyed hand item reads
        /// as an empty hand.
        /// </summary>
        private static string Held(GameObject item) => item != null ? item.name : null;

        /// <summary>
        /// Counts instances by clone name: Live("Glock") counts objects named "Glock(Clone)". The
        /// tests use it to show that no extra copy was left behind.
        /// </summary>
        private static int Live(string weapon) =>
            Object.FindObjectsOfType<Weapon>().Count(w => w.gameObject.name == weapon + "(Clone)");

        /// <summary>
        /// Host is the own player with Steam id 100 and Bob is remote with 200. The four-second
        /// wait lets the round start before anyone picks up a weapon.
        /// </summary>
        private static void StartMatch()
        {
            Lobby.Join("Host", 100, own: true);
            Lobby.Join("Bob", 200, own: false);
            Lobby.StartRound();
            TestWorld.Wait(4f);
        }

        [Fact]
        public void OwnPlayerRespawnsHoldingTheWeaponsHeldAtDeath()
        {
            TestWorld.Start();
            StartMatch();
            GameObject glock = Lobby.PickUp("Host", "Glock");
            GameObject revolver = Lobby.PickUp("Host", "Revolver", left: true);
            TestWorld.Wait(0.5f);
            Lobby.Hit("Bob", "Host", 100f);
            // Six seconds is long enough under default settings for the respawn and the restore
            // that follows.
            TestWorld.Wait(6f);

            PlayerPickup hands = Hands("Host");
            Assert.Equal("Glock(Clone)", Held(hands.objInHand));
            Assert.Equal("Revolver(Clone)", Held(hands.objInLeftHand));
            // NotSame, the destroyed check and a single live Glock together show that the restored
            // gun is a fresh clone and that the dropped one is gone.
            Assert.NotSame(glock, hands.objInHand);
            Assert.Contains("[Loadout] restored 2 weapon(s)", TestWorld.Log);
            Assert.True(glock == null && revolver == null);
            Assert.Equal(1, Live("Glock"));
        }

        // Empty hands get the Default Weapon (none when empty or unknown); excluded classes and names stay behind.
        [Theory]
        [InlineData(null, null, true, "Gun", "", "Gun(Clone)", null)]
        [InlineData(null, null, true, "", "", null, null)]
        [InlineData(null, null, true, "Laser", "", null, null)]
        [InlineData("Grenade", "Glock", true, "Gun", "", "Glock(Clone)", null)]
        [InlineData("Revolver", "Glock", true, "Gun", "Revolver", "Glock(Clone)", null)]
        [InlineData("AK-K", null, false, "Gun", "", null, null)]
        public void RestoreFollowsTheLoadoutRules(string right, string left, bool restore, string defaultWeapon,
            string excluded, string wantRight, string wantLeft)
        {
            // Row traces: in the fourth row the Grenade is not restorable, so the left-hand Glock
            // is the only weapon kept and returns in the right hand. The fifth row does the same
            // with the Revolver excluded by name. In the last row restore is off, so neither the
            // AK-K nor the default 'Gun' is given.
            TestWorld.Start();
            DeathmatchPlugin.RestoreLoadoutOnRespawn.Value = restore;
            DeathmatchPlugin.DefaultWeapon.Value = defaultWeapon;
            DeathmatchPlugin.LoadoutExcludedWeapons.Value = excluded;
            StartMatch();
            if (right != null)
            {
                Lobby.PickUp("Host", right);
            }
            if (left != null)
            {
                Lobby.PickUp("Host", left, left: true);
            }
            TestWorld.Wait(0.5f);
            Lobby.Hit("Bob", "Host", 100f);
            TestWorld.Wait(6f);

            PlayerPickup hands = Hands("Host");
            Assert.Equal(wantRight, Held(hands.objInHand));
            Assert.Equal(wantLeft, Held(hands.objInLeftHand));
            // The unknown-prefab warning must appear only for the 'Laser' row, and not for the
            // empty default.
            Assert.Equal(defaultWeapon == "Laser", TestWorld.Log.Contains("default weapon 'Laser' is not a known weapon prefab"));
        }

        [Fact]
        public void RulesExcludeByClassBaseClassAndNameAndRejectUnknownPrefabs()
        {
            TestWorld.Start();
            // With default settings, a Glock of class Gun is restorable. A Grenade of class
            // DualLauncher is not, and neither is the Rocket Launcher prefab or 'Laser'.
            Assert.True(LoadoutRules.IsRestorable("Glock", "Gun"));
            Assert.False(LoadoutRules.IsRestorable("Grenade", "DualLauncher"));
            Assert.False(LoadoutRules.IsRestorablePrefab("Rocket Launcher"));
            Assert.False(LoadoutRules.IsRestorable("Laser", "Gun"));
            Assert.False(LoadoutRules.IsRestorablePrefab("Laser"));

            // Excluding the base class Weapon also rejects the Glock, so a class rule matches base
            // classes as well. This list is split on ';' and the name list below on ','.
            DeathmatchPlugin.LoadoutExcludedClasses.Value = "Shotgun; Weapon";
            Assert.False(LoadoutRules.IsRestorable("Glock", "Gun"));
            Assert.False(LoadoutRules.IsRestorablePrefab("Glock"));

            // The lower-case 'shotgun' and 'ak-k' still reject Shotgun and AK-K, so both lists
            // ignore case.
            DeathmatchPlugin.LoadoutExcludedClasses.Value = "shotgun";
            DeathmatchPlugin.LoadoutExcludedWeapons.Value = "Sniper, ak-k";
            Assert.False(LoadoutRules.IsRestorable("Bayshore", "Shotgun"));
            Assert.False(LoadoutRules.IsRestorablePrefab("AK-K"));
            Assert.True(LoadoutRules.IsRestorablePrefab("Glock"));
            Assert.True(LoadoutRules.IsRestorablePrefab("Grenade"));

            // The configured name is trimmed before use.
            DeathmatchPlugin.DefaultWeapon.Value = "  Glock ";
            Assert.Equal("Glock", LoadoutRules.DefaultWeapon);
        }

        // The host honours a client's request only for that player's living body, from its Steam id, for this scene, once.
        [Fact]
        public void HostSpawnsAClientsRequestOnlyForItsCurrentBody()
        {
            TestWorld.Start();
            StartMatch();
            // The dead body's id is kept so that a request naming it can be sent after the
            // respawn.
            int oldBody = TestWorld.BodyId("Bob");
            Lobby.Hit("Host", "Bob", 100f);
            TestWorld.Wait(3f);
            int body = TestWorld.BodyId("Bob");
            string scene = SceneManager.GetActiveScene().name;
            CSteamID bob = new CSteamID(200), carl = new CSteamID(300);
            // After the sender come the player index 1, the right and left weapon names, the body
            // id, the scene name and the request id.
            void Request(CSteamID from, string right, string left, int id, string map, string request) =>
                MyceliumNetwork.Receive(DeathmatchPlugin.ModId, "RequestLoadoutV2", from, 1, right, left, id, map, request);

            // Each of the three requests is wrong in one field: sender id 300 is not Bob's, the
            // second names the dead body, and the third names another scene. Each is logged as
            // rejected, and none spawns an AK-K.
            Request(carl, "AK-K", "", body, scene, "a");
            Request(bob, "AK-K", "", oldBody, scene, "b");
            Request(bob, "AK-K", "", body, "Map_Other", "c");
            Assert.Contains("rejected player=1 request: sender does not match the lobby player", TestWorld.Log);
            Assert.Contains("rejected player=1 request: requested body is not the current living body", TestWorld.Log);
            Assert.Contains("rejected player=1 request: wrong scene or missing request ID", TestWorld.Log);
            Assert.Equal(0, Live("AK-K"));

            // Sent is cleared so that the single reply checked below can only answer the valid
            // requests.
            MyceliumNetwork.Sent.Clear();
            Request(bob, "Minigun", "Glock", body, scene, "d");
            // The repeat with a new id is ignored: there is only one Minigun and one reply.
            Request(bob, "Minigun", "Glock", body, scene, "e");
            GameObject minigun = Object.FindObjectsOfType<Weapon>().Single(w => w.gameObject.name == "Minigun(Clone)").gameObject;
            // The left-hand Glock is not spawned, and the reply carries -1 in its place.
            Assert.Equal(0, Live("Glock"));
            Assert.True(Vector3.Distance(minigun.transform.position, Lobby.Body("Bob").transform.position) < 2f);
            SentRpc reply = Assert.Single(MyceliumNetwork.Sent);
            Assert.Equal("LoadoutSpawnedV2", reply.Method);
            Assert.Equal(bob, reply.Target);
            // The reply gives the player, the right weapon's network object id, -1 for the left
            // hand, the body id, the scene and the id "d" of the honoured request.
            Assert.Equal(new object[] { 1, minigun.GetComponent<NetworkObject>().ObjectId, -1, body, scene, "d" }, reply.Args);

            // Bob is remote and never takes the Minigun, so after 6.5 seconds the host removes it
            // and logs why.
            TestWorld.Wait(6.5f);
            Assert.True(minigun == null);
            Assert.Contains("player=1 never picked up 'Minigun(Clone)'; removing it", TestWorld.Log);
        }

        // A client asks its lobby host for its loadout and equips the objects of the matching reply.
        [Fact]
        public void ClientRequestsItsLoadoutAndEquipsTheHostsReply()
        {
            // Runs as a client: Host (id 100) is remote and Me (id 200) is the own player.
            TestWorld.Start(asHost: false);
            Lobby.Join("Host", 100, own: false);
            Lobby.Join("Me", 200, own: true);
            string scene = SceneManager.GetActiveScene().name;
            // A state sync from the host's id for the active scene is delivered before the round
            // starts.
            MyceliumNetwork.Receive(DeathmatchPlugin.ModId, "SyncDeathmatchStateV6", new CSteamID(100), true, true, 20, -1,
                true, false, "", true, "Gun", "DualLauncher", "", false, true, false, "", "", scene);
            Lobby.StartRound();
            TestWorld.Wait(4f);
            Lobby.PickUp("Me", "AK-K");
            TestWorld.Wait(0.5f);
            Lobby.Hit("Host", "Me", 100f);
            TestWorld.Wait(1f);
            // Calling SpawnPlayer directly gives the dead client a new body, and that is what
            // sends the loadout request.
            Lobby.Player("Me").GetComponent<PlayerManager>().SpawnPlayer(0, 0);
            TestWorld.Wait(1f);

            SentRpc request = MyceliumNetwork.Sent.Single(s => s.Method == "RequestLoadoutV2");
            Assert.Equal(new CSteamID(100), request.Target);
            // Only the first five arguments are fixed. The sixth is the id the client generated,
            // and the reply below reuses it.
            Assert.Equal(new object[] { 1, "AK-K", "", TestWorld.BodyId("Me"), scene }, request.Args.Take(5).ToArray());

            GameObject item = Object.Instantiate(SpawnerManager.NameToWeaponDict["AK-K"]);
            InstanceFinder.ServerManager.Spawn(item);
            object[] reply = { 1, item.GetComponent<NetworkObject>().ObjectId, -1, TestWorld.BodyId("Me"), scene, request.Args[5] };
            // A reply whose request id differs must be ignored, so the hand stays empty.
            MyceliumNetwork.Receive(DeathmatchPlugin.ModId, "LoadoutSpawnedV2", new CSteamID(100),
                reply.Take(5).Append("other request").ToArray());
            TestWorld.Wait(0.5f);
            Assert.Null(Hands("Me").objInHand);

            MyceliumNetwork.Receive(DeathmatchPlugin.ModId, "LoadoutSpawnedV2", new CSteamID(100), reply);
            TestWorld.Wait(0.5f);
            // With the matching id, the client equips the very object the server spawned.
            Assert.Same(item, Hands("Me").objInHand);
            Assert.Contains("restored 1 weapon(s): right='AK-K'", TestWorld.Log);
        }
    }
}
