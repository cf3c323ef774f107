using System.Linq;
using System.Reflection;
using Example;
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
            foreach (MethodBase method in Harmony.GetAllPatchedMethods().ToList())
            {
                foreach (string owner in Harmony.GetPatchInfo(method).Owners.Where(o => o != KeptPatches))
                {
                    new Harmony(owner).Unpatch(method, HarmonyPatchType.All, owner);
                }
            }
            BepInEx.Logging.Logger.Lines.Clear();
            return Session.Load(asHost);
        }

        public static string Log => string.Join("\n", BepInEx.Logging.Logger.Lines);

        public static void Wait(float seconds) => Host.Run(seconds);
    }
}
