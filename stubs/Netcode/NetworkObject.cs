// Stand-in for Unity Netcode: a network object, spawned locally only (spawns are not sent).
namespace Unity.Netcode
{
    public class NetworkObject : UnityEngine.MonoBehaviour
    {
        public ulong OwnerClientId;

        public ulong NetworkObjectId { get; internal set; }
        public bool IsSpawned { get; internal set; }

        /// <summary>
        /// This Spawn makes no server check: it registers the object on any peer. Netcode's Spawn
        /// throws NotServerException when called on a client.
        /// </summary>
        public void Spawn(bool destroyWithScene = false)
        {
            NetworkSpawnManager spawnManager = NetworkManager.Singleton.SpawnManager;
            NetworkObjectId = spawnManager.NextObjectId++;
            spawnManager.SpawnedObjects[NetworkObjectId] = this;
            IsSpawned = true;
        }

        public void Despawn(bool destroy = true)
        {
            OnDestroy();
            if (destroy)
            {
                Destroy(gameObject);
            }
        }

        private void OnDestroy()
        {
            if (IsSpawned && NetworkManager.Singleton != null)
            {
                NetworkManager.Singleton.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
            }
            IsSpawned = false;
        }
    }

    public struct NetworkObjectReference
    {
        public ulong NetworkObjectId { get; }

        public NetworkObjectReference(NetworkObject networkObject)
        {
            NetworkObjectId = networkObject.NetworkObjectId;
        }

        public static implicit operator NetworkObjectReference(NetworkObject networkObject) => new NetworkObjectReference(networkObject);

        public bool TryGet(out NetworkObject networkObject)
        {
            return NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(NetworkObjectId, out networkObject);
        }
    }
}
