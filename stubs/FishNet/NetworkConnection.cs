// Stand-in for FishNet (FishNet.Runtime.dll) FishNet.Connection.NetworkConnection: a client connection known by its id.
namespace FishNet.Connection
{
    public class NetworkConnection
    {
        public int ClientId { get; }

        public NetworkConnection(int clientId)
        {
            ClientId = clientId;
        }

        public bool IsValid
        {
            get { return ClientId >= 0; }
        }

        // This peer's own connection (ClientManager.Connection).
        public bool IsLocalClient
        {
            get
            {
                Managing.Client.ClientManager client = InstanceFinder.ClientManager;
                return client != null && Equals(client.Connection);
            }
        }

        // Two connection objects with the same id are the same client.
        public override bool Equals(object obj)
        {
            return obj is NetworkConnection other && other.ClientId == ClientId;
        }

        public override int GetHashCode()
        {
            return ClientId;
        }

        public override string ToString()
        {
            return "Connection " + ClientId;
        }
    }
}
