// Stand-in for Unity Netcode: a behaviour that knows its network object and owner.
namespace Unity.Netcode
{
    public class NetworkBehaviour : UnityEngine.MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponent<NetworkObject>();

        public ulong OwnerClientId => NetworkObject != null ? NetworkObject.OwnerClientId : 0;

        // Owner of everything when offline.
        public bool IsOwner => NetworkManager.Singleton == null || !NetworkManager.Singleton.IsListening
            || OwnerClientId == NetworkManager.Singleton.LocalClientId;
    }
}
