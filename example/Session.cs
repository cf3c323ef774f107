// The host's part: loads the plug-ins into the stand-in game the way BepInEx loads them.
using BepInEx.Bootstrap;
using ModMenu;
using StraftatDeathmatch;
using UnityEngine;

namespace Example
{
    public static class Session
    {
        public const string FirstMap = "Map_Arena";

        // A fresh stand-in world where this peer is the lobby host (or a client), Mod Menu and this
        // plug-in loaded on BepInEx's manager object, then the first map.
        public static DeathmatchPlugin Load(bool asHost = true)
        {
            Lobby.Open(asHost);
            Chainloader.PluginInfos.Clear();
            GameObject manager = new GameObject("BepInEx_Manager");
            Object.DontDestroyOnLoad(manager);
            manager.AddComponent<ModMenuPlugin>();
            DeathmatchPlugin plugin = manager.AddComponent<DeathmatchPlugin>();
            Lobby.LoadMap(FirstMap);
            return plugin;
        }
    }
}
