// Stand-in for Unity Netcode: a behaviour that knows its network object and role.
namespace Unity.Netcode
{
    public class NetworkBehaviour : UnityEngine.MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponent<NetworkObject>();

        public bool IsServer => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
        public bool IsClient => NetworkManager.Singleton != null && NetworkManager.Singleton.IsClient;
        public bool IsHost => NetworkManager.Singleton != null && NetworkManager.Singleton.IsHost;

        public ulong OwnerClientId => NetworkObject != null ? NetworkObject.OwnerClientId : 0;

        // Owner of everything when offline.
        public bool IsOwner => NetworkManager.Singleton == null || !NetworkManager.Singleton.IsListening
            || OwnerClientId == NetworkManager.Singleton.LocalClientId;

        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;
    }
}
