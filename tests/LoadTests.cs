/*
 * Starts the plugin once and checks a clean load: the startup line is logged without any of the
 * listed warning phrases, the death hook is installed, every config entry holds its default, the
 * three feedback children exist, and a map load advances the round epoch by one.
 */
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace StraftatDeathmatch.Tests
{
    public class LoadTests
    {
        [Fact]
        public void PluginLoadsWithEveryHookAndResetsOncePerScene()
        {
            DeathmatchPlugin plugin = TestWorld.Start();
            TestWorld.Wait(0.5f);

            string log = TestWorld.Log;
            Assert.Contains("Straftat Deathmatch 1.4.2 loaded.", log);
            foreach (string warning in new[] { "not found", "no supported death notification", "internals not found",
                "native respawn RPC logic not found", "lethal-hit tracking unavailable", "pushes will not count as hits",
                "catch-up speed bonus unavailable", "suppression guard", "Optional module could not start" })
            {
                Assert.DoesNotContain(warning, log);
            }
            Assert.True(DeathmatchPatches.DeathHooked);

            ConfigEntryBase[] entries = plugin.Config.Select(pair => pair.Value).ToArray();
            // The count is exact, so adding or removing a setting means updating this number.
            Assert.Equal(25, entries.Length);
            Assert.All(entries, entry => Assert.Equal(entry.DefaultValue, entry.BoxedValue));

            foreach (string child in new[] { "DeathmatchHud", "Deathmatch Heal Flash", "Deathmatch Reward Feedback" })
            {
                Assert.NotNull(plugin.transform.Find(child));
            }
            Assert.NotNull(plugin.GetComponentInChildren<DeathmatchHud>());
            Assert.NotNull(plugin.GetComponentInChildren<KillHealFlash>());
            Assert.NotNull(plugin.GetComponentInChildren<RewardFeedback>());

            // The epoch is read just before the map load, so a reset that ran twice would give
            // epoch + 2 and fail.
            int epoch = ScoreKeeper.RoundEpoch;
            Lobby.LoadMap("Map_Second");
            TestWorld.Wait(0.5f);
            Assert.Equal(epoch + 1, ScoreKeeper.RoundEpoch);
        }
    }
}
