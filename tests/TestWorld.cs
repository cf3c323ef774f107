using System.Linq;
using System.Reflection;
using Example;
using FishNet.Object;
using HarmonyLib;
using StraftatDeathmatch;
using UnityEngine;
using Xunit;

// The plug-in keeps static state: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace StraftatDeathmatch.Tests
{
    internal static class TestWorld
    {
        // DeathmatchPatches patches once per process and keeps its patches; every other module patches
        // again on each load, so its earlier patches are removed first.
        private const string KeptPatches = "com.ralrevik.straftatdeathmatch.patches";

        public static DeathmatchPlugin Start(bool asHost = true)
        {
            // The list is copied first because unpatching changes the set of patched methods
            // during the loop.
            foreach (MethodBase method in Harmony.GetAllPatchedMethods().ToList())
            {
                foreach (string owner in Harmony.GetPatchInfo(method).Owners.Where(o => o != KeptPatches))
                {
                    // Passing the owner removes only that owner's patches on this method, so other
                    // owners' patches stay.
                    new Harmony(owner).Unpatch(method, HarmonyPatchType.All, owner);
                }
            }
            // Clearing the lines makes Log show only this session's output.
            BepInEx.Logging.Logger.Lines.Clear();
            return Session.Load(asHost);
        }

        /// <summary>
        /// Each player gets this plus its join index, so the third gets 76561198000000102.
        /// </summary>
        public const ulong SteamBase = 76561198000000100UL;

        // Players join in this order; the first is this peer's own player.
        public static void Players(params string[] names)
        {
            for (int i = 0; i < names.Length; i++)
            {
                Lobby.Join(names[i], SteamBase + (ulong)i, own: i == 0);
            }
        }

        public static bool Alive(string name)
        {
            GameObject body = Lobby.Body(name);
            // A missing or inactive body counts as not alive.
            return body != null && body.activeInHierarchy && !body.GetComponent<PlayerHealth>().isKilled;
        }

        public static int BodyId(string name) => Lobby.Body(name).GetComponent<NetworkObject>().ObjectId;

        public static string Log => string.Join("\n", BepInEx.Logging.Logger.Lines);

        public static void Wait(float seconds) => Host.Run(seconds);
    }
}
