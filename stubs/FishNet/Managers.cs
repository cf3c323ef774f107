// Stand-in for FishNet (FishNet.Runtime.dll) managers: NetworkManager, ServerManager, ClientManager, SceneManager and their spawned-object lists.
using System;
using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Object;
using UnityEngine;

namespace FishNet.Managing
{
    // The host or test sets IsServer/IsClient: host = both, client = IsClient only.
    public sealed class NetworkManager : MonoBehaviour
    {
        public bool IsServer { get; set; }
        public bool IsClient { get; set; }
        public Server.ServerManager ServerManager { get; private set; }
        public Client.ClientManager ClientManager { get; private set; }
        public Scened.SceneManager SceneManager { get; private set; }

        private void Awake()
        {
            ServerManager = gameObject.AddComponent<Server.ServerManager>();
            ClientManager = gameObject.AddComponent<Client.ClientManager>();
            SceneManager = gameObject.AddComponent<Scened.SceneManager>();
            // Like FishNet's default, the network manager outlives scene loads.
            if (transform.parent == null)
            {
                DontDestroyOnLoad(gameObject);
            }
        }
    }
}

namespace FishNet.Managing.Object
{
    public abstract class ManagedObjects
    {
        public Dictionary<int, NetworkObject> Spawned { get; } = new Dictionary<int, NetworkObject>();

        internal void Remove(NetworkObject nob)
        {
            if (Spawned.TryGetValue(nob.ObjectId, out NetworkObject found) && ReferenceEquals(found, nob))
            {
                Spawned.Remove(nob.ObjectId);
            }
        }
    }
}

namespace FishNet.Managing.Client
{
    public class ClientObjects : Object.ManagedObjects
    {
    }

    public sealed class ClientManager : MonoBehaviour
    {
        public ClientObjects Objects { get; } = new ClientObjects();

        // This peer's own connection; the host or test sets it.
        public NetworkConnection Connection { get; set; }
    }
}

namespace FishNet.Managing.Server
{
    public class ServerObjects : Object.ManagedObjects
    {
    }

    public sealed class ServerManager : MonoBehaviour
    {
        private int _nextObjectId = 1;

        public ServerObjects Objects { get; } = new ServerObjects();

        // Every NetworkObject in the hierarchy gets a new id and the owner; OnStartClient is left to the caller.
        public void Spawn(GameObject go, NetworkConnection ownerConnection = null)
        {
            if (go == null)
            {
                throw new ArgumentNullException(nameof(go));
            }
            NetworkManager manager = GetComponent<NetworkManager>();
            foreach (NetworkObject nob in go.GetComponentsInChildren<NetworkObject>(true))
            {
                nob.ObjectId = _nextObjectId++;
                nob.IsSpawned = true;
                nob.Owner = ownerConnection;
                Objects.Spawned[nob.ObjectId] = nob;
                if (manager != null && manager.IsClient)
                {
                    manager.ClientManager.Objects.Spawned[nob.ObjectId] = nob;
                }
            }
        }

        // Unregisters the object (and any nested ones) and destroys its GameObject.
        public void Despawn(NetworkObject networkObject)
        {
            if (networkObject == null)
            {
                return;
            }
            foreach (NetworkObject nob in networkObject.GetComponentsInChildren<NetworkObject>(true))
            {
                nob.Unregister();
            }
            Destroy(networkObject.gameObject);
        }
    }
}

namespace FishNet.Managing.Scened
{
    public struct SceneLoadEndEventArgs
    {
    }

    public sealed class SceneManager : MonoBehaviour
    {
        public event Action<SceneLoadEndEventArgs> OnLoadEnd;

        // A global scene load: the engine loads the scene, then OnLoadEnd is raised.
        public void LoadGlobalScene(string sceneName)
        {
            Host.LoadScene(sceneName);
            OnLoadEnd?.Invoke(new SceneLoadEndEventArgs());
        }
    }
}
