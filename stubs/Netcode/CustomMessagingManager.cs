// Stand-in for Unity Netcode: named messages between the host and its clients, and NetworkDelivery.
using System.Collections.Generic;

namespace Unity.Netcode
{
    // TCP is always reliable and ordered, so the delivery mode is ignored.
    public enum NetworkDelivery { ReliableSequenced, ReliableFragmentedSequenced }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly Dictionary<string, HandleNamedMessageDelegate> _handlers = new Dictionary<string, HandleNamedMessageDelegate>();
        private readonly NetworkManager _manager;

        internal CustomMessagingManager(NetworkManager manager)
        {
            _manager = manager;
        }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => _handlers[name] = callback;

        public void UnregisterNamedMessageHandler(string name) => _handlers.Remove(name);

        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            // This stub hands the message name itself to the network manager, whereas Unity
            // Netcode identifies named messages on the wire by a hash of the name.
            _manager.Send(clientId, messageName, messageStream.ToArray());
        }

        public void SendNamedMessage(string messageName, IReadOnlyList<ulong> clientIds, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            byte[] data = messageStream.ToArray();
            foreach (ulong clientId in clientIds)
            {
                _manager.Send(clientId, messageName, data);
            }
        }

        // Called on the main thread; messages with no handler are dropped.
        internal void Receive(string name, ulong senderClientId, byte[] data)
        {
            if (_handlers.TryGetValue(name, out HandleNamedMessageDelegate handler))
            {
                using var reader = new FastBufferReader(data);
                handler(senderClientId, reader);
            }
        }
    }
}
