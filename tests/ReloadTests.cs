/*
 * Exercises the reload rebalance. While it is active, preset guns reload with R over a fixed time
 * from a reserve that never runs out, and the Bayshore keeps a finite reserve. A separate plugin
 * that patches Gun.Reload under its own Harmony id is unpatched and disabled when the deathmatch
 * plugin starts. The setting is latched when a map loads, so StartMatch sets it and then loads
 * Map_Second. The ReloadModeState checks show the latch per map number on host and client.
 */
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using Example;
using HarmonyLib;
using ModMenu;
using StraftatDeathmatch.Reloading;
using UnityEngine;
using Xunit;

namespace StraftatDeathmatch.Tests
{
    // A plain standalone Reload Balance plug-in with a Harmony patch of its own.
    [BepInPlugin("com.ralrevik.straftatreloadbalance", "Reload Balance", "1.0.0")]
    public class StandaloneReloadBalance : BaseUnityPlugin
    {
        /// <summary>
        /// A Harmony prefix that returns false skips the game's Gun.Reload while it is installed.
        /// </summary>
        private void Awake()
        {
            // The Harmony id is the plugin GUID, which is the owner name the test looks for in the
            // patch info.
            new Harmony(Info.Metadata.GUID).Patch(AccessTools.Method(typeof(Gun), nameof(Gun.Reload)),
                prefix: new HarmonyMethod(typeof(StandaloneReloadBalance), nameof(NoReload)));
        }

        private static bool NoReload() => false;
    }

    public class ReloadTests
    {
        /// <summary>
        /// Returns null when the right hand is empty.
        /// </summary>
        private static Weapon Held(string player) =>
            Lobby.Body(player).GetComponent<PlayerPickup>().objInHand?.GetComponent<Weapon>();

        // The host turns the rule on; it applies from the next map, with Host playing against Bob.
        private static void StartMatch(bool rebalance)
        {
            TestWorld.Start();
            DeathmatchPlugin.ReloadRebalance.Value = rebalance;
            Lobby.LoadMap("Map_Second");
            Lobby.Join("Host", 100, own: true);
            Lobby.Join("Bob", 200, own: false);
            Lobby.StartRound();
            TestWorld.Wait(4f);
        }

        /// <summary>
        /// Fires until Lobby.Fire refuses and counts the successful shots, stepping one frame after
        /// each. For the AK-K the count is 30.
        /// </summary>
        private static int FireAll(string player, bool aimed = false)
        {
            int shots = 0;
            while (Lobby.Fire(player, aimed))
            {
                shots++;
                Host.Frame();
            }
            return shots;
        }

        private static void PressReload()
        {
            // A frame step follows the press so the key is handled before the caller checks
            // anything.
            Host.Press(KeyCode.R);
            Host.Frame();
        }

        [Fact]
        public void PresetWeaponsReloadByHandFromAnEndlessReserveAndVanillaOnesAreKept()
        {
            StartMatch(rebalance: true);
            Assert.True(ReloadBalance.Active);
            Lobby.PickUp("Host", "AK-K");
            Gun ak = (Gun)Held("Host");
            // Two cycles show that the reserve never runs out: each one empties 30 rounds and
            // refills to 30.
            for (int round = 0; round < 2; round++)
            {
                Assert.Equal(30, FireAll("Host"));
                // The empty gun stays in hand. With the rule off, the later test finds the hand
                // empty instead.
                Assert.Same(ak, Held("Host"));
                PressReload();
                // The reload takes two seconds: at 1.9 s firing is still refused, and by 2.1 s the
                // magazine is full.
                Assert.Equal(2f, ak.reloadTime);
                Assert.Same(ak.reloadClip, SoundManager.Instance.played.Last());
                TestWorld.Wait(1.9f);
                Assert.False(Lobby.Fire("Host", false));
                TestWorld.Wait(0.2f);
                Assert.Equal(30, ak.currentAmmo);
            }

            // Although it is picked up with left: true, the Bayshore becomes the held item with no
            // left-hand object, and switching weapons leaves it held.
            Lobby.PickUp("Host", "Bayshore", left: true);
            PlayerPickup hands = Lobby.Body("Host").GetComponent<PlayerPickup>();
            Shotgun bayshore = (Shotgun)Held("Host");
            Assert.Equal("Bayshore(Clone)", bayshore.name);
            Assert.False(hands.hasObjectInLeftHand);
            hands.SwitchWeapons();
            Assert.Same(bayshore, Held("Host"));

            // Four shots empty it. Reload sets a fire timer of about two seconds, after which
            // current and reserve ammo are both 4.
            Assert.Equal(4, FireAll("Host"));
            PressReload();
            Assert.Equal(2f, bayshore.fireTimer, 0.05f);
            TestWorld.Wait(2.1f);
            Assert.Equal((4, 4), (bayshore.currentAmmo, bayshore.reserveAmmo));
        }

        [Fact]
        public void StandaloneReloadBalanceIsUnpatchedAndDisabled()
        {
            TestWorld.Start();
            Lobby.Open();
            // The load order is fixed: the mod menu, then the standalone plugin, whose patch is
            // confirmed present, and only then the deathmatch plugin.
            Chainloader.PluginInfos.Clear();
            GameObject manager = new GameObject("BepInEx_Manager");
            Object.DontDestroyOnLoad(manager);
            manager.AddComponent<ModMenuPlugin>();
            StandaloneReloadBalance standalone = manager.AddComponent<StandaloneReloadBalance>();
            Assert.Contains("com.ralrevik.straftatreloadbalance", Harmony.GetPatchInfo(AccessTools.Method(typeof(Gun), "Reload")).Owners);
            manager.AddComponent<DeathmatchPlugin>();
            Lobby.LoadMap(Session.FirstMap);

            Patches patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(Gun), "Reload"));
            // The patch info may be null once nothing is left patched on Gun.Reload.
            Assert.True(patches == null || !patches.Owners.Contains("com.ralrevik.straftatreloadbalance"));
            Assert.False(standalone.enabled);
            // The removal must be logged exactly once.
            Assert.Single(BepInEx.Logging.Logger.Lines, l => l.Contains("Standalone Reload Balance found: 1 of its patches removed"));
        }

        // The host latches the setting when a map starts: a change mid-map waits for the next map.
        [Fact]
        public void TheSettingAppliesFromTheNextMap()
        {
            StartMatch(rebalance: false);
            // Turned on mid-map, the rule stays off: the AK-K fires 30 rounds and the empty gun
            // leaves the hand.
            DeathmatchPlugin.ReloadRebalance.Value = true;
            Assert.False(ReloadBalance.Active);
            Lobby.PickUp("Host", "AK-K");
            Assert.Equal(30, FireAll("Host"));
            Assert.Null(Held("Host"));

            Lobby.LoadMap("Map_Third");
            // After the next map it is on, and turning it off mid-map does not switch it off.
            Assert.True(ReloadBalance.Active);
            DeathmatchPlugin.ReloadRebalance.Value = false;
            Assert.True(ReloadBalance.Active);

            // HostEnabled keeps the first value it is given for each map, so map 7 stays true when
            // later asked with false, while map 8 keeps false. A client reads false until
            // ApplySynced supplies a value, and that value holds only for its own map.
            ReloadModeState mode = new ReloadModeState();
            Assert.True(mode.HostEnabled(7, true));
            Assert.True(mode.HostEnabled(7, false));
            Assert.False(mode.HostEnabled(8, false));
            Assert.False(mode.ClientEnabled(8));
            mode.ApplySynced(8, true);
            Assert.True(mode.ClientEnabled(8));
            Assert.False(mode.ClientEnabled(9));
        }

        // Webley/G11: an aimed burst needs three rounds; hip fire and reloading are allowed with fewer.
        [Fact]
        public void AimedBurstNeedsThreeRounds()
        {
            StartMatch(rebalance: true);
            Lobby.PickUp("Host", "Webley");
            Gun webley = (Gun)Held("Host");
            // Trace: the aimed burst leaves three rounds and a hip shot leaves two. An aimed burst
            // is then refused, but a hip shot is still allowed, and the reload refills to six
            // within 1.7 s.
            Assert.True(Lobby.Fire("Host", aimed: true));
            TestWorld.Wait(0.2f);
            Assert.Equal(3, webley.currentAmmo);
            Assert.True(Lobby.Fire("Host", aimed: false));
            Host.Frame();

            Assert.False(Lobby.Fire("Host", aimed: true));
            Assert.Equal(2, webley.currentAmmo);
            Assert.True(Lobby.Fire("Host", aimed: false));
            Host.Frame();
            PressReload();
            TestWorld.Wait(1.7f);
            Assert.Equal(6, webley.currentAmmo);
        }

        // R does nothing on a full magazine or during a burst.
        [Fact]
        public void ReloadIsRefusedWhenFullOrBursting()
        {
            StartMatch(rebalance: true);
            Lobby.PickUp("Host", "G11");
            Gun g11 = (Gun)Held("Host");
            Host.Frame();
            // On a full magazine, R starts no reload timer.
            PressReload();
            Assert.Equal(0f, g11.fireTimer);

            Assert.True(Lobby.Fire("Host", aimed: true));
            // During the burst R is refused as well, so the burst finishes with 42 rounds and no
            // timer.
            PressReload();
            Assert.True(g11.isBursting);
            TestWorld.Wait(0.2f);
            Assert.Equal((42, 0f), (g11.currentAmmo, g11.fireTimer));
        }
    }
}
