// Stand-in for Unity Netcode: the network manager (TCP transport on loopback) and the spawn table.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Unity.Netcode
{
    public class NetworkSpawnManager
    {
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>();
        internal ulong NextObjectId = 1;
    }

    public class NetworkManager : UnityEngine.MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        public static NetworkManager Singleton { get; private set; }

        /// <summary>
        /// The port lives on the network manager in this stub. In Netcode the port belongs to the
        /// transport component, such as UnityTransport, not to NetworkManager.
        /// </summary>
        public ushort Port = 7777;

        public bool IsServer { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsHost { get; private set; }
        public bool IsListening { get; private set; }
        public ulong LocalClientId { get; private set; }
        public IReadOnlyList<ulong> ConnectedClientsIds => _connectedClientsIds;
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public NetworkSpawnManager SpawnManager { get; private set; }

        public event Action OnServerStarted;
        public event Action OnClientStarted;
        public event Action<bool> OnServerStopped;
        public event Action<bool> OnClientStopped;
        public event Action<ulong> OnClientConnectedCallback;

        private readonly List<ulong> _connectedClientsIds = new List<ulong>();
        // Open connections by client id; a client holds just the server, under id 0.
        private readonly Dictionary<ulong, Connection> _connections = new Dictionary<ulong, Connection>();
        // Filled by socket threads; replaced on shutdown, so old threads post into a dead queue.
        private Inbox _inbox = new Inbox();
        private TcpListener _listener;

        private void Awake()
        {
            Singleton = this;
            CustomMessagingManager = new CustomMessagingManager(this);
            SpawnManager = new NetworkSpawnManager();
        }

        public bool StartHost()
        {
            TcpListener listener = _listener = new TcpListener(IPAddress.Loopback, Port);
            listener.Start();
            Inbox inbox = _inbox;
            new Thread(() => AcceptLoop(listener, inbox)) { IsBackground = true }.Start();

            LocalClientId = ServerClientId;
            _connectedClientsIds.Add(ServerClientId);
            IsServer = IsClient = IsHost = IsListening = true;
            OnServerStarted?.Invoke();
            OnClientStarted?.Invoke();
            OnClientConnectedCallback?.Invoke(ServerClientId);
            return true;
        }

        public bool StartClient()
        {
            var tcp = new TcpClient { NoDelay = true };
            Connection server;
            try
            {
                // The connection is made and the assigned client id is read before this method
                // returns, so an unreachable server gives false. Netcode's StartClient returns
                // once the transport starts and connects later, reporting failure through its
                // disconnect callback.
                tcp.Connect(IPAddress.Loopback, Port);
                server = new Connection(tcp, ServerClientId);
                LocalClientId = server.Reader.ReadUInt64();
            }
            catch (Exception)
            {
                tcp.Close();
                return false;
            }
            _connections[ServerClientId] = server;
            StartReader(server, _inbox);

            _connectedClientsIds.Add(ServerClientId);
            _connectedClientsIds.Add(LocalClientId);
            IsClient = IsListening = true;
            OnClientStarted?.Invoke();
            OnClientConnectedCallback?.Invoke(LocalClientId);
            return true;
        }

        public void Shutdown()
        {
            if (!IsListening)
            {
                return;
            }
            bool wasServer = IsServer;
            bool wasHost = IsHost;
            _listener?.Stop();
            _listener = null;
            foreach (Connection connection in _connections.Values)
            {
                connection.Tcp.Close();
            }
            _connections.Clear();
            _inbox = new Inbox();
            _connectedClientsIds.Clear();
            SpawnManager.SpawnedObjects.Clear();
            SpawnManager.NextObjectId = 1;
            IsServer = IsClient = IsHost = IsListening = false;
            if (wasServer)
            {
                OnServerStopped?.Invoke(true);
            }
            OnClientStopped?.Invoke(wasHost);
        }

        // Called by the engine once per frame on the main thread.
        internal void ProcessMessages()
        {
            // A shutdown swaps the queue, which ends this loop.
            while (_inbox.TryDequeue(out (Connection From, string Name, byte[] Data) incoming))
            {
                ulong id = incoming.From.Id;
                if (incoming.Name != null)
                {
                    CustomMessagingManager.Receive(incoming.Name, id, incoming.Data);
                }
                else if (!IsServer)
                {
                    Shutdown();
                }
                else if (_connections.Remove(id))
                {
                    incoming.From.Tcp.Close();
                    _connectedClientsIds.Remove(id);
                }
                else
                {
                    _connections[id] = incoming.From;
                    _connectedClientsIds.Add(id);
                    OnClientConnectedCallback?.Invoke(id);
                }
            }
        }

        // Frame: payload length, name, payload. Unknown ids (and the server's own) are ignored.
        internal void Send(ulong clientId, string name, byte[] data)
        {
            if (!_connections.TryGetValue(clientId, out Connection target))
            {
                return;
            }
            try
            {
                target.Writer.Write(data.Length);
                target.Writer.Write(name);
                target.Writer.Write(data);
                target.Writer.Flush();
            }
            catch (IOException)
            {
                // The reader thread reports the drop.
            }
        }

        private static void AcceptLoop(TcpListener listener, Inbox inbox)
        {
            ulong nextClientId = 1;
            try
            {
                while (true)
                {
                    TcpClient tcp = listener.AcceptTcpClient();
                    tcp.NoDelay = true;
                    var client = new Connection(tcp, nextClientId++);
                    client.Writer.Write(client.Id);
                    client.Writer.Flush();
                    inbox.Enqueue((client, null, null));
                    StartReader(client, inbox);
                }
            }
            catch (Exception)
            {
                // The listener was stopped.
            }
        }

        private static void StartReader(Connection connection, Inbox inbox)
        {
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        int length = connection.Reader.ReadInt32();
                        string name = connection.Reader.ReadString();
                        inbox.Enqueue((connection, name, connection.Reader.ReadBytes(length)));
                    }
                }
                catch (Exception)
                {
                    inbox.Enqueue((connection, null, null));
                }
            }) { IsBackground = true }.Start();
        }

        private sealed class Connection
        {
            public readonly TcpClient Tcp;
            public readonly ulong Id;
            public readonly BinaryReader Reader;
            public readonly BinaryWriter Writer;

            public Connection(TcpClient tcp, ulong id)
            {
                Tcp = tcp;
                Id = id;
                Reader = new BinaryReader(tcp.GetStream());
                Writer = new BinaryWriter(new BufferedStream(tcp.GetStream()));
            }
        }

        // A null name marks a connection event: opened if the id is unknown, else closed.
        private sealed class Inbox : ConcurrentQueue<(Connection From, string Name, byte[] Data)>
        {
        }
    }
}
