// Stand-in for FishNet (FishNet.Runtime.dll) FishNet.Object: NetworkObject (id, spawned, owner) and NetworkBehaviour.
using FishNet.Connection;
using FishNet.Managing;
using UnityEngine;

namespace FishNet.Object
{
    public class NetworkObject : MonoBehaviour
    {
        public int ObjectId { get; set; } = -1;
        public bool IsSpawned { get; set; }
        public NetworkConnection Owner { get; set; }

        // Leaves the spawned lists of this peer's managers.
        internal void Unregister()
        {
            IsSpawned = false;
            NetworkManager manager = InstanceFinder.NetworkManager;
            if (manager == null)
            {
                return;
            }
            if (manager.ServerManager != null)
            {
                manager.ServerManager.Objects.Remove(this);
            }
            if (manager.ClientManager != null)
            {
                manager.ClientManager.Objects.Remove(this);
            }
        }

        private void OnDestroy()
        {
            Unregister();
        }
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject
        {
            // This stub looks the NetworkObject up on each call, inactive parents included;
            // FishNet returns a reference it caches when the behaviour is initialized.
            get { return GetComponentInParent<NetworkObject>(true); }
        }

        public NetworkConnection Owner
        {
            get
            {
                NetworkObject nob = NetworkObject;
                return nob != null ? nob.Owner : null;
            }
        }

        public bool IsServer
        {
            get
            {
                NetworkManager manager = InstanceFinder.NetworkManager;
                return manager != null && manager.IsServer;
            }
        }

        public bool IsClient
        {
            get
            {
                NetworkManager manager = InstanceFinder.NetworkManager;
                return manager != null && manager.IsClient;
            }
        }

        // Owned by this peer: the owner is valid and is ClientManager.Connection.
        public bool IsOwner
        {
            get
            {
                NetworkConnection owner = Owner;
                return owner != null && owner.IsValid && owner.IsLocalClient;
            }
        }

        public bool IsSpawned
        {
            get
            {
                NetworkObject nob = NetworkObject;
                return nob != null && nob.IsSpawned;
            }
        }

        public virtual void OnStartClient()
        {
        }

        public virtual void OnStartServer()
        {
        }
    }
}
