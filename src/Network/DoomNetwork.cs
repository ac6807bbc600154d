/*
 * Networks a shotgun blast and a "curse lifted" event between players, and keeps the host's synced
 * settings on every client, using Netcode custom named messages. Each event has a direct name that
 * the host sends to clients and a relay name that a client sends to the host. The host handles a
 * relay itself and then forwards it to every other remote client. TryAttachToNetworkManager
 * subscribes to session start, stop and connect events. On start, RegisterHandlers installs the
 * handlers for the local role. On stop, the handlers are removed and synced config and controller
 * state are reset. Settings flow only from host to client: as a full snapshot on connect, on a
 * client's request, and after every host-side change.
 */
using System.Collections.Generic;
using ShotGunDoom.Config;
using ShotGunDoom.Core;
using Unity.Netcode;
using Unity.Collections;
using UnityEngine;

namespace ShotGunDoom.Network
{
    /// <summary>
    /// Syncs shotgun fire; syncs host feature toggles/multipliers to clients on connect and on host setting change.
    /// </summary>
    internal static class DoomNetwork
    {
        private const string MsgShotgun = "ShotGunDoom_Shotgun";
        private const string MsgShotgunRelay = "ShotGunDoom_ShotgunRelay";
        private const string MsgCurseLifted = "ShotGunDoom_CurseLifted";
        private const string MsgCurseLiftedRelay = "ShotGunDoom_CurseLiftedRelay";
        private const string MsgConfigSync = "ShotGunDoom_ConfigSync";
        private const string MsgConfigSyncRequest = "ShotGunDoom_ConfigSyncRequest";

        /// <summary>
        /// Stays true once set; together with _attachedManager it stops the events from being
        /// subscribed twice on the same manager.
        /// </summary>
        private static bool _hooksAttached;
        /// <summary>
        /// Keeps the ModConfig subscription to a single one, so repeated Initialize calls do not
        /// run OnHostSettingChanged several times per change.
        /// </summary>
        private static bool _configHooked;
        private static NetworkManager _attachedManager;

        public static void Initialize()
        {
            if (!_configHooked)
            {
                _configHooked = true;
                ModConfig.OnSyncedConfigChanged += OnHostSettingChanged;
            }

            // Runs on every call, because NetworkManager.Singleton may still be null the first
            // time and a later call can then attach.
            TryAttachToNetworkManager();
        }

        /// <summary>
        /// Only a listening host or a non-networked game applies changed settings. A listening
        /// client does nothing here, because its values come from the host's snapshot through
        /// OnReceiveConfigSync.
        /// </summary>
        private static void OnHostSettingChanged()
        {
            var nm = NetworkManager.Singleton;
            if (nm != null && nm.IsListening)
            {
                if (nm.IsServer)
                {
                    // Clients are sent the new snapshot before the host applies it locally.
                    BroadcastConfigToAllClients();
                    DoomController.ApplyLiveConfig();
                }
            }
            else
            {
                DoomController.ApplyLiveConfig();
            }
        }

        public static void TryAttachToNetworkManager()
        {
            var nm = NetworkManager.Singleton;
            if (nm == null)
            {
                return;
            }

            // Returns early only when the same manager instance is already hooked; a new Singleton
            // gets its own subscriptions.
            if (_hooksAttached && _attachedManager == nm)
            {
                return;
            }

            _attachedManager = nm;
            _hooksAttached = true;

            nm.OnServerStarted += OnNetworkStarted;
            nm.OnClientStarted += OnNetworkStarted;
            nm.OnServerStopped += OnNetworkStopped;
            nm.OnClientStopped += OnNetworkStopped;
            nm.OnClientConnectedCallback += OnClientConnected;

            // When the session is already running, the started events have already fired, so
            // handlers are registered here directly.
            if (nm.IsListening)
            {
                RegisterHandlers();
            }
        }

        private static void OnNetworkStarted()
        {
            // A host may trigger this from several started events; that is harmless because
            // RegisterHandlers first unregisters every name.
            RegisterHandlers();
            var nm = NetworkManager.Singleton;
            if (nm != null && !nm.IsServer)
            {
                // Only pure clients request a snapshot; the host already holds the authoritative
                // values.
                RequestConfigSync();
            }
        }

        private static void OnClientConnected(ulong clientId)
        {
            var nm = NetworkManager.Singleton;
            // The host's own client id is skipped; every other new connection receives a full
            // snapshot without having to ask.
            if (nm == null || !nm.IsServer || clientId == NetworkManager.ServerClientId)
            {
                return;
            }

            SendConfigToClient(clientId);
        }

        /// <summary>
        /// The bool argument is ignored. Stopping in any role clears the synced overrides and
        /// controller state, so the next session starts from local values.
        /// </summary>
        private static void OnNetworkStopped(bool _)
        {
            UnregisterHandlers();
            ModConfig.ClearSynced();
            DoomController.ResetAll();
        }

        public static void RegisterHandlers()
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || nm.CustomMessagingManager == null) return;

            var cmm = nm.CustomMessagingManager;
            // Clearing all six names first keeps this method repeatable and drops the handlers of
            // a previous role before the current one registers.
            cmm.UnregisterNamedMessageHandler(MsgShotgun);
            cmm.UnregisterNamedMessageHandler(MsgShotgunRelay);
            cmm.UnregisterNamedMessageHandler(MsgCurseLifted);
            cmm.UnregisterNamedMessageHandler(MsgCurseLiftedRelay);
            cmm.UnregisterNamedMessageHandler(MsgConfigSync);
            cmm.UnregisterNamedMessageHandler(MsgConfigSyncRequest);

            // The server listens only for relays and sync requests, while clients listen only for
            // host broadcasts and snapshots, so each message name has exactly one receiving side.
            if (nm.IsServer)
            {
                cmm.RegisterNamedMessageHandler(MsgShotgunRelay, OnReceiveShotgunRelay);
                cmm.RegisterNamedMessageHandler(MsgCurseLiftedRelay, OnReceiveCurseLiftedRelay);
                cmm.RegisterNamedMessageHandler(MsgConfigSyncRequest, OnReceiveConfigSyncRequest);
            }
            else
            {
                cmm.RegisterNamedMessageHandler(MsgShotgun, OnReceiveShotgun);
                cmm.RegisterNamedMessageHandler(MsgCurseLifted, OnReceiveCurseLifted);
                cmm.RegisterNamedMessageHandler(MsgConfigSync, OnReceiveConfigSync);
            }
        }

        private static void UnregisterHandlers()
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || nm.CustomMessagingManager == null) return;

            var cmm = nm.CustomMessagingManager;
            cmm.UnregisterNamedMessageHandler(MsgShotgun);
            cmm.UnregisterNamedMessageHandler(MsgShotgunRelay);
            cmm.UnregisterNamedMessageHandler(MsgCurseLifted);
            cmm.UnregisterNamedMessageHandler(MsgCurseLiftedRelay);
            cmm.UnregisterNamedMessageHandler(MsgConfigSync);
            cmm.UnregisterNamedMessageHandler(MsgConfigSyncRequest);
        }

        /// <summary>Client asks host for synced toggles/multipliers.</summary>
        public static void RequestConfigSync()
        {
            var nm = NetworkManager.Singleton;
            // Only a listening pure client sends a request; the host and offline games return
            // without sending.
            if (nm == null || !nm.IsListening || nm.IsServer || nm.CustomMessagingManager == null) return;

            try
            {
                using var writer = new FastBufferWriter(8, Allocator.Temp);
                // The single byte is only a placeholder payload; OnReceiveConfigSyncRequest reads
                // nothing and replies based on the sender id alone.
                byte marker = 1;
                writer.WriteValueSafe(marker);
                nm.CustomMessagingManager.SendNamedMessage(MsgConfigSyncRequest, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
            }
            catch (System.Exception ex)
            {
                // Failure is logged as a warning and not thrown, so a client can keep running on
                // its current values.
                Plugin.Log.LogWarning($"Failed to request config sync from host: {ex.Message}");
            }
        }

        /// <summary>Host only: push current settings to every remote client.</summary>
        public static void BroadcastConfigToAllClients()
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsServer || !nm.IsListening || nm.CustomMessagingManager == null) return;

            // Passing ServerClientId as the excluded id yields every connected client except the
            // host.
            var clients = GetRemoteClients(nm, NetworkManager.ServerClientId);
            if (clients.Count == 0) return;

            try
            {
                var snapshot = ModConfig.CreateLocalSnapshot();
                // The buffer starts at 1 KB and may grow to 64 KB; the fragmented delivery mode
                // allows snapshots larger than a single packet.
                using var writer = new FastBufferWriter(1024, Allocator.Temp, 64 * 1024);
                snapshot.Write(writer);
                nm.CustomMessagingManager.SendNamedMessage(MsgConfigSync, clients, writer, NetworkDelivery.ReliableFragmentedSequenced);
                Plugin.Log.LogInfo($"Broadcast live config sync to {clients.Count} client(s).");
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError($"Failed to broadcast live config sync: {ex}");
            }
        }

        private static void SendConfigToClient(ulong clientId)
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsServer || nm.CustomMessagingManager == null) return;

            try
            {
                var snapshot = ModConfig.CreateLocalSnapshot();
                using var writer = new FastBufferWriter(1024, Allocator.Temp, 64 * 1024);
                snapshot.Write(writer);
                nm.CustomMessagingManager.SendNamedMessage(MsgConfigSync, clientId, writer, NetworkDelivery.ReliableFragmentedSequenced);
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError($"Failed to send config sync to client {clientId}: {ex}");
            }
        }

        /// <summary>
        /// Replies only to the sender, with the host's current snapshot.
        /// </summary>
        private static void OnReceiveConfigSyncRequest(ulong senderClientId, FastBufferReader reader)
        {
            SendConfigToClient(senderClientId);
        }

        private static void OnReceiveConfigSync(ulong senderClientId, FastBufferReader reader)
        {
            try
            {
                // A malformed or short payload makes the read throw; the catch below logs it and
                // leaves the previous synced values in place.
                var data = SyncedConfigData.Read(reader);
                ModConfig.ApplySynced(data);
                DoomController.ApplyLiveConfig();
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError($"Failed to read synced config from host: {ex}");
            }
        }

        /// <summary>
        /// The originator resolves the blast locally first, so the sender is always excluded from
        /// the network copies. On the host this local call also kills enemies; on a client it only
        /// checks the local player, and enemy kills happen when the host handles the relay.
        /// </summary>
        public static void SendDoomShotgun(int playerNum, Vector3 position, Vector3 forward)
        {
            // Originator gets immediate feedback (remote clients only get network copy).
            HandleDoomShotgun(playerNum, position, forward);

            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsListening || nm.CustomMessagingManager == null) return;

            // Payload layout is an int and two Vector3s, in that order, and OnReceiveShotgun and
            // OnReceiveShotgunRelay read it back in the same order.
            using var writer = new FastBufferWriter(64, Allocator.Temp);
            writer.WriteValueSafe(playerNum);
            writer.WriteValueSafe(position);
            writer.WriteValueSafe(forward);

            if (nm.IsServer)
            {
                var clients = GetRemoteClients(nm, NetworkManager.ServerClientId);
                if (clients.Count > 0)
                {
                    nm.CustomMessagingManager.SendNamedMessage(MsgShotgun, clients, writer, NetworkDelivery.ReliableSequenced);
                }
            }
            else
            {
                nm.CustomMessagingManager.SendNamedMessage(MsgShotgunRelay, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
            }
        }

        /// <summary>
        /// Unlike SendDoomShotgun, this does not apply the event locally; it only tells the other
        /// peers, identified by the shotgun's NetworkObjectId.
        /// </summary>
        public static void SendCurseLifted(ShotgunItem shotgun)
        {
            if (shotgun == null) return;
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsListening || nm.CustomMessagingManager == null) return;

            var netObj = shotgun.GetComponent<NetworkObject>();
            // An unspawned object has no network id the other peers share, so nothing is sent for
            // it.
            if (netObj == null || !netObj.IsSpawned) return;

            using var writer = new FastBufferWriter(16, Allocator.Temp);
            writer.WriteValueSafe(netObj.NetworkObjectId);

            if (nm.IsServer)
            {
                var clients = GetRemoteClients(nm, NetworkManager.ServerClientId);
                if (clients.Count > 0)
                {
                    nm.CustomMessagingManager.SendNamedMessage(MsgCurseLifted, clients, writer, NetworkDelivery.ReliableSequenced);
                }
            }
            else
            {
                nm.CustomMessagingManager.SendNamedMessage(MsgCurseLiftedRelay, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
            }
        }

        private static void OnReceiveShotgun(ulong senderClientId, FastBufferReader reader)
        {
            reader.ReadValueSafe(out int playerNum);
            reader.ReadValueSafe(out Vector3 position);
            reader.ReadValueSafe(out Vector3 forward);
            HandleDoomShotgun(playerNum, position, forward);
        }

        /// <summary>
        /// The host applies the relayed blast and then forwards it to all remote clients except the
        /// sender, which already handled it in SendDoomShotgun.
        /// </summary>
        private static void OnReceiveShotgunRelay(ulong senderClientId, FastBufferReader reader)
        {
            reader.ReadValueSafe(out int playerNum);
            reader.ReadValueSafe(out Vector3 position);
            reader.ReadValueSafe(out Vector3 forward);

            HandleDoomShotgun(playerNum, position, forward);

            var nm = NetworkManager.Singleton;
            if (nm != null && nm.IsServer && nm.CustomMessagingManager != null)
            {
                // Excluding senderClientId here, and not the host, is what stops the shooter from
                // processing its own blast twice.
                var clients = GetRemoteClients(nm, senderClientId);
                if (clients.Count > 0)
                {
                    using var writer = new FastBufferWriter(64, Allocator.Temp);
                    writer.WriteValueSafe(playerNum);
                    writer.WriteValueSafe(position);
                    writer.WriteValueSafe(forward);
                    nm.CustomMessagingManager.SendNamedMessage(MsgShotgun, clients, writer, NetworkDelivery.ReliableSequenced);
                }
            }
        }

        private static void OnReceiveCurseLifted(ulong senderClientId, FastBufferReader reader)
        {
            reader.ReadValueSafe(out ulong netObjId);
            ApplyCurseLifted(netObjId);
        }

        /// <summary>
        /// Follows the same relay pattern as OnReceiveShotgunRelay: apply on the host, then forward
        /// to every remote client but the sender.
        /// </summary>
        private static void OnReceiveCurseLiftedRelay(ulong senderClientId, FastBufferReader reader)
        {
            reader.ReadValueSafe(out ulong netObjId);
            ApplyCurseLifted(netObjId);

            var nm = NetworkManager.Singleton;
            if (nm != null && nm.IsServer && nm.CustomMessagingManager != null)
            {
                var clients = GetRemoteClients(nm, senderClientId);
                if (clients.Count > 0)
                {
                    using var writer = new FastBufferWriter(16, Allocator.Temp);
                    writer.WriteValueSafe(netObjId);
                    nm.CustomMessagingManager.SendNamedMessage(MsgCurseLifted, clients, writer, NetworkDelivery.ReliableSequenced);
                }
            }
        }

        private static void ApplyCurseLifted(ulong netObjId)
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || nm.SpawnManager == null) return;

            // An id that is not, or no longer, spawned on this peer is ignored without error.
            if (nm.SpawnManager.SpawnedObjects.TryGetValue(netObjId, out var netObj) && netObj != null)
            {
                var shotgun = netObj.GetComponent<ShotgunItem>();
                if (shotgun != null)
                {
                    DoomShotgunState.GetOrAdd(shotgun)?.ApplyCurseLiftedFromNetwork();
                }
            }
        }

        /// <summary>
        /// Every peer checks only its own local player, while the enemy sweep runs only on the
        /// server. This way each player death is decided once, by its owner, and each enemy kill
        /// once, by the host.
        /// </summary>
        private static void HandleDoomShotgun(int playerNum, Vector3 shotgunPosition, Vector3 shotgunForward)
        {
            if (StartOfRound.Instance == null) return;

            var localPlayer = StartOfRound.Instance.localPlayerController;
            // The shooter is never hit by its own blast; the player number is compared with
            // playerClientId cast to int.
            if (localPlayer != null && !localPlayer.isPlayerDead && (int)localPlayer.playerClientId != playerNum)
            {
                Vector3 closestPoint = localPlayer.playerCollider.ClosestPoint(shotgunPosition);
                bool validHit = false;
                // A player is hit only if nothing on the room collider mask lies between the gun
                // and the nearest point on the player's collider, that point is within 30 degrees
                // of the gun's forward direction, and it is closer than 10 units. For example,
                // with the gun at the origin facing +Z, a point at (2,0,5) is about 21.8 degrees
                // off-axis and 5.39 units away, so it is hit. A point at (3,0,5) is about 31
                // degrees off-axis, so it is missed.
                if (!Physics.Linecast(shotgunPosition, closestPoint, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
                {
                    if (Vector3.Angle(shotgunForward, closestPoint - shotgunPosition) < 30f)
                    {
                        validHit = Vector3.Distance(closestPoint, shotgunPosition) < 10f;
                    }
                }

                if (validHit)
                {
                    // The death velocity points from the gun toward the player, scaled to length
                    // 5.
                    localPlayer.KillPlayer((localPlayer.transform.position - shotgunPosition).normalized * 5, true, CauseOfDeath.Gunshots, 0, default(Vector3), false);
                }
            }

            if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer)
            {
                // The box is centered 10 units ahead with half-extents 1.5, 4 and 10, so it covers
                // from the muzzle to 20 units forward, 3 units wide and 8 tall. It tests all
                // layers, including triggers.
                Collider[] hitsBox = Physics.OverlapBox(shotgunPosition + shotgunForward * 10.0f, new Vector3(1.5f, 4.0f, 10.0f), Quaternion.LookRotation(shotgunForward), -1, QueryTriggerInteraction.Collide);
                // An enemy with several colliders shows up more than once in the results; this set
                // makes sure KillEnemy runs for it only once per blast.
                HashSet<EnemyAI> killedEnemies = new HashSet<EnemyAI>();
                foreach (Collider col in hitsBox)
                {
                    if (col == null) continue;
                    EnemyAI enemy = col.GetComponent<EnemyAI>() ?? col.GetComponentInParent<EnemyAI>();
                    if (enemy == null || enemy.isEnemyDead || killedEnemies.Contains(enemy)) continue;

                    Vector3 closestPoint = col.ClosestPoint(shotgunPosition);
                    // The line-of-sight check uses the same mask as the player hit, so walls stop
                    // the blast from reaching enemies too.
                    if (!Physics.Linecast(shotgunPosition, closestPoint, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
                    {
                        killedEnemies.Add(enemy);
                        DoomEnemySpawner.KillEnemy(enemy);
                    }
                }
            }
        }

        /// <summary>
        /// Never includes the host; when excludeClientId is also ServerClientId, the result is
        /// every remote client. The result may be empty, and callers check for that before sending.
        /// </summary>
        private static List<ulong> GetRemoteClients(NetworkManager nm, ulong excludeClientId)
        {
            var clients = new List<ulong>();
            foreach (var id in nm.ConnectedClientsIds)
            {
                if (id != NetworkManager.ServerClientId && id != excludeClientId)
                    clients.Add(id);
            }

            return clients;
        }
    }
}
