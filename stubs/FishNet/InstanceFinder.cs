// Stand-in for FishNet (FishNet.Runtime.dll) FishNet.InstanceFinder: finds the world's NetworkManager and its managers.
using FishNet.Managing;
using FishNet.Managing.Client;
using FishNet.Managing.Server;

namespace FishNet
{
    public static class InstanceFinder
    {
        private static NetworkManager _networkManager;

        // The NetworkManager in the world, or null when there is none.
        public static NetworkManager NetworkManager
        {
            get
            {
                if (_networkManager == null)
                {
                    // This stub searches the scene for an active manager; FishNet takes it from
                    // its registered NetworkManager instances and warns when several exist.
                    _networkManager = UnityEngine.Object.FindObjectOfType<NetworkManager>();
                }
                return _networkManager;
            }
        }

        public static ServerManager ServerManager
        {
            get
            {
                NetworkManager manager = NetworkManager;
                return manager != null ? manager.ServerManager : null;
            }
        }

        public static ClientManager ClientManager
        {
            get
            {
                NetworkManager manager = NetworkManager;
                return manager != null ? manager.ClientManager : null;
            }
        }

        public static Managing.Scened.SceneManager SceneManager
        {
            get
            {
                NetworkManager manager = NetworkManager;
                return manager != null ? manager.SceneManager : null;
            }
        }
    }
}
