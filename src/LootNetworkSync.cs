/*
 * Keeps a multiplayer session's loot profile in step between the Photon room's loot authority and
 * other players running the same code. On the host, the profile manager's events trigger a full
 * JSON snapshot on a profile or settings change, and item changes are batched into one delta
 * packet after a short delay. A client sends a request to the master client, keeps the returned
 * snapshot in memory and patches it with later deltas. Every packet is JSON that is
 * deflate-compressed, split into chunks with a 12-byte header and sent as reliable Photon events
 * to listed actors only. Update polls room and authority state every quarter second, and that
 * drives clearing, publishing and requesting. Initialize must run before SetCatalogReady, because
 * the refresh it forces reads the plugin.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using MivaRo.WorldSpawnManager.Configuration;

namespace MivaRo.WorldSpawnManager
{
    /// <summary>
    /// Multiplayer session projection of the loot profile.
    /// The host sends its active profile snapshot and item deltas to clients that run this mod.
    /// Clients keep the received profile in memory and apply it locally only.
    /// </summary>
    internal sealed class LootNetworkSync : MonoBehaviourPunCallbacks
    {
        /// <summary>
        /// The three event codes this class raises and handles; OnEvent drops every other code
        /// before any decoding.
        /// </summary>
        private const byte SnapshotEventCode = 0xC5; // 197
        private const byte RequestSnapshotEventCode = 0xC6; // 198
        private const byte ItemDeltaEventCode = 0xC7; // 199
        /// <summary>
        /// OnEvent silently ignores any decoded packet whose marker or protocol version differs
        /// from these values.
        /// </summary>
        private const string PacketMarker = "MIVARO_WSM_LOOT_V1";
        private const int ProtocolVersion = 1;
        /// <summary>
        /// Timing values in unscaled seconds: state polling, delta batching and the client's
        /// snapshot re-request interval.
        /// </summary>
        private const float StateCheckInterval = 0.25f;
        private const float DeltaBatchDelay = 0.10f;
        private const float SnapshotRequestRetryDelay = 2.0f;
        /// <summary>
        /// Receive-side limits checked by IsValidProfile: at most 256 sources and 30000 item rows
        /// summed over all sources.
        /// </summary>
        private const int MaxSources = 256;
        private const int MaxItems = 30000;
        /// <summary>
        /// Limits the UTF-8 size before compression, the expanded size after decompression, and the
        /// length of a plain string payload.
        /// </summary>
        private const int MaxPacketBytes = 5000000;
        private const int MaxProfileJsonChars = 4000000;
        /// <summary>
        /// Both the sender and the reassembler enforce this compressed size. 384000 bytes needs
        /// (384000 + 8191) / 8192 = 47 chunks, so it stays within the 48-chunk cap.
        /// </summary>
        private const int MaxCompressedPacketBytes = 384000;
        private const int ChunkPayloadBytes = 8 * 1024;
        /// <summary>
        /// Header layout: 4 magic bytes, a 4-byte transfer id, then 2-byte chunk index and 2-byte
        /// chunk count, all little-endian.
        /// </summary>
        private const int ChunkHeaderBytes = 12;
        private const int MaxChunksPerTransfer = 48;
        private const int MaxPendingTransfers = 4;
        private const float TransferTimeoutSeconds = 20f;
        /// <summary>
        /// Every chunk must start with these four bytes, or the receiver rejects it.
        /// </summary>
        private static readonly byte[] ChunkMagic = { (byte)'W', (byte)'S', (byte)'M', (byte)'C' };

        private Plugin _plugin;
        private LootProfileManager _profiles;
        private LootDataCatalog _catalog;
        private ManualLogSource _logger;
        /// <summary>
        /// Set only on a client by a validated snapshot; the authority side always clears it.
        /// </summary>
        private LootProfileData _hostProfile;
        private bool _hostPeakUnlimitedCompatibility;
        private bool _hostShowLegacyAncientPool;
        /// <summary>
        /// Gates the nullable Host* properties, so they return null until a snapshot has been
        /// applied.
        /// </summary>
        private bool _hasHostSettingsSnapshot;
        private int _hostWeightStep = 10;
        /// <summary>
        /// Host-only buffer of item changes collected since the last flush; a profile switch, a
        /// flush or DisposeSync empties it.
        /// </summary>
        private readonly List<LootSessionItemDelta> _pendingDeltas = new List<LootSessionItemDelta>();
        private Coroutine _deltaFlushCoroutine;
        private float _nextStateCheck;
        private float _nextEventSubscriptionAttempt;
        /// <summary>
        /// A value of 0 lets the next Update tick send a request at once; RequestSnapshotFromHost
        /// pushes it two seconds ahead.
        /// </summary>
        private float _nextSnapshotRequestAt;
        private bool _catalogReady;
        private bool _eventSubscribed;
        /// <summary>
        /// The last observed room and authority state, compared by RefreshNetworkState to detect
        /// changes.
        /// </summary>
        private bool _stateInitialized;
        private bool _lastInRoom;
        private bool _lastAuthority;
        /// <summary>
        /// Keys have the form "sender:eventCode:transferId", and ordinal comparison keeps matching
        /// exact.
        /// </summary>
        private readonly Dictionary<string, IncomingPacketTransfer> _incomingTransfers = new Dictionary<string, IncomingPacketTransfer>(StringComparer.Ordinal);
        /// <summary>
        /// Actors that sent a valid request while this side was host; they are the only recipients
        /// of snapshots and deltas.
        /// </summary>
        private readonly HashSet<int> _wsmClientActors = new HashSet<int>();
        /// <summary>
        /// Kept positive, because the receiver rejects a transfer id of zero or less.
        /// </summary>
        private int _nextTransferId = 1;

        /// <summary>
        /// One JsonUtility-serialized shape serves all three packet types; fields a type does not
        /// use keep their defaults.
        /// </summary>
        [Serializable]
        private sealed class LootSessionPacket
        {
            public string marker = PacketMarker;
            public int protocolVersion = ProtocolVersion;
            public string type = string.Empty;
            public string profileId = string.Empty;
            public string profileName = string.Empty;
            public string profileJson = string.Empty;
            public bool peakUnlimitedCompatibility;
            public bool showLegacyAncientPool;
            public int weightStep = 10;
            public List<LootSessionItemDelta> deltas = new List<LootSessionItemDelta>();
        }

        /// <summary>
        /// One item change. A false hasOverride means the item's row is removed rather than set.
        /// </summary>
        [Serializable]
        internal sealed class LootSessionItemDelta
        {
            public string category = string.Empty;
            public string sourceId = string.Empty;
            public string itemId = string.Empty;
            public bool hasOverride;
            public bool enabled;
            public int weight;
        }

        /// <summary>
        /// Reassembly state for one multi-chunk transfer: one slot per chunk index, null until that
        /// chunk arrives.
        /// </summary>
        private sealed class IncomingPacketTransfer
        {
            internal readonly byte[][] Chunks;
            internal int ReceivedChunks;
            internal int TotalBytes;
            internal float LastUpdatedAt;

            internal IncomingPacketTransfer(int chunkCount, float now)
            {
                Chunks = new byte[chunkCount][];
                LastUpdatedAt = now;
            }
        }

        internal LootProfileData CurrentHostProfile => _hostProfile;
        internal bool HasHostProfile => _hostProfile != null;
        /// <summary>
        /// Each of these returns null until a host snapshot has been received, and again after
        /// ClearHostProfile.
        /// </summary>
        internal bool? HostPeakUnlimitedCompatibility => _hasHostSettingsSnapshot
            ? (bool?)_hostPeakUnlimitedCompatibility
            : null;
        internal bool? HostShowLegacyAncientPool => _hasHostSettingsSnapshot
            ? (bool?)_hostShowLegacyAncientPool
            : null;
        internal int? HostWeightStep => _hasHostSettingsSnapshot ? (int?)_hostWeightStep : null;
        /// <summary>
        /// Falls back to a fixed placeholder text until a snapshot arrives.
        /// </summary>
        internal string HostProfileName => _hostProfile != null ? _hostProfile.name : "Ожидание хоста...";

        public override void OnEnable()
        {
            base.OnEnable();
            // Subscribing can fail this early; Update retries once per second until it succeeds.
            TrySubscribePhotonEvents();
        }

        public override void OnDisable()
        {
            // Detaching the handler means a disabled component receives no Photon events.
            if (_eventSubscribed)
            {
                try
                {
                    PhotonNetwork.NetworkingClient.EventReceived -= OnEvent;
                }
                catch
                {
                    // The client may already be gone during scene teardown.
                }

                _eventSubscribed = false;
            }

            base.OnDisable();
        }

        /// <summary>
        /// The flag is set only after the handler is really attached, so a null client leaves a
        /// retry pending.
        /// </summary>
        private void TrySubscribePhotonEvents()
        {
            if (_eventSubscribed)
                return;

            try
            {
                if (PhotonNetwork.NetworkingClient != null)
                {
                    PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
                    _eventSubscribed = true;
                }
            }
            catch
            {
                // NetworkingClient may not be ready yet. Retry from Update().
            }
        }

        /// <summary>
        /// Throws on any null dependency. The two profile manager events wired here are detached
        /// again in DisposeSync.
        /// </summary>
        internal void Initialize(
            Plugin plugin,
            LootProfileManager profiles,
            LootDataCatalog catalog,
            ManualLogSource logger)
        {
            _plugin = plugin ?? throw new ArgumentNullException(nameof(plugin));
            _profiles = profiles ?? throw new ArgumentNullException(nameof(profiles));
            _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _profiles.ActiveProfileChanged += OnActiveProfileChanged;
            _profiles.ItemSettingsChanged += OnItemSettingsChanged;
        }

        /// <summary>
        /// Forcing a refresh lets a host publish to already-known clients, or a client request a
        /// snapshot, as soon as catalog data exists.
        /// </summary>
        internal void SetCatalogReady()
        {
            _catalogReady = true;
            RefreshNetworkState(force: true);
        }

        /// <summary>
        /// Three jobs run here: retrying event subscription, throttled state checks with transfer
        /// expiry, and re-requesting a snapshot while a client has none.
        /// </summary>
        private void Update()
        {
            if (!_eventSubscribed && Time.unscaledTime >= _nextEventSubscriptionAttempt)
            {
                _nextEventSubscriptionAttempt = Time.unscaledTime + 1f;
                TrySubscribePhotonEvents();
            }

            if (!_catalogReady || Time.unscaledTime < _nextStateCheck)
                return;

            // Throttles the remaining work to one pass per 0.25 s of real time.
            _nextStateCheck = Time.unscaledTime + StateCheckInterval;
            RemoveExpiredTransfers();
            RefreshNetworkState(force: false);

            // Repeats every two seconds, because RequestSnapshotFromHost moves
            // _nextSnapshotRequestAt forward, and stops once a snapshot sets _hostProfile.
            if (PhotonNetwork.InRoom && !_plugin.IsLootAuthority
                && _hostProfile == null
                && Time.unscaledTime >= _nextSnapshotRequestAt)
            {
                RequestSnapshotFromHost();
            }
        }

        /// <summary>
        /// On the first call both flags count as changed, so lists are cleared and the plugin is
        /// told the authority state. A forced call with no change skips the clearing, but the host
        /// still republishes and a client still re-requests.
        /// </summary>
        private void RefreshNetworkState(bool force)
        {
            bool inRoom = PhotonNetwork.InRoom;
            bool authority = _plugin.IsLootAuthority;
            bool firstState = !_stateInitialized;
            bool roomChanged = firstState || inRoom != _lastInRoom;
            bool authorityChanged = firstState || authority != _lastAuthority;

            if (!force && !roomChanged && !authorityChanged)
                return;

            _stateInitialized = true;
            _lastInRoom = inRoom;
            _lastAuthority = authority;

            // A room or authority change invalidates partial transfers and the known WSM client list.
            if (roomChanged || authorityChanged)
            {
                _incomingTransfers.Clear();
                _wsmClientActors.Clear();
            }

            // The plugin is notified only on a real change or the first call, not on every forced
            // refresh.
            if (authorityChanged)
                _plugin.HandleLootAuthorityChanged(authority);

            if (!inRoom)
            {
                ClearHostProfile();
                return;
            }

            // The authority never holds a received profile. Right after a room or authority change
            // the client list was just cleared, so nothing is sent until a client requests.
            if (authority)
            {
                ClearHostProfile();

                if (roomChanged || authorityChanged || force)
                    PublishFullSnapshot();
            }
            else if (roomChanged || authorityChanged || force)
            {
                ClearHostProfile();
                RequestSnapshotFromHost();
            }
        }

        public override void OnJoinedRoom()
        {
            base.OnJoinedRoom();
            // Skipped before Initialize, because RefreshNetworkState reads the plugin.
            if (_plugin != null)
                RefreshNetworkState(force: true);
        }

        public override void OnMasterClientSwitched(Player newMasterClient)
        {
            base.OnMasterClientSwitched(newMasterClient);
            // The menu is refreshed after the state update, so it sees the new authority value.
            RefreshNetworkState(force: true);
            if (_plugin != null && _plugin.Menu != null)
                _plugin.Menu.RefreshNetworkAuthorityState();
        }

        public override void OnLeftRoom()
        {
            ClearHostProfile();
            // Clearing here and then forcing a refresh leaves neither stale recipients nor a stale
            // host profile.
            _wsmClientActors.Clear();
            RefreshNetworkState(force: true);
        }

        public override void OnPlayerLeftRoom(Player otherPlayer)
        {
            base.OnPlayerLeftRoom(otherPlayer);
            // Keeps departed players out of later snapshot and delta recipient lists.
            if (otherPlayer != null)
                _wsmClientActors.Remove(otherPlayer.ActorNumber);
        }

        private void OnActiveProfileChanged()
        {
            // The spawn-selection cache is cleared on every side, before the host-only check.
            LootDataSpawnSelectionContext.ClearCache();

            if (!IsSessionHost || !_catalogReady)
                return;

            // A profile switch replaces everything: drop pending deltas and resend the full state.
            _pendingDeltas.Clear();
            if (_deltaFlushCoroutine != null)
            {
                StopCoroutine(_deltaFlushCoroutine);
                _deltaFlushCoroutine = null;
            }

            PublishFullSnapshot();
        }

        /// <summary>
        /// The changed row is looked up after the change. If it no longer exists, the delta carries
        /// hasOverride false, which tells clients to remove it. Weight is clamped to 0..10000, so
        /// 12000 is sent as 10000.
        /// </summary>
        private void OnItemSettingsChanged(LootCategory category, string sourceId, string itemId)
        {
            LootDataSpawnSelectionContext.ClearCache();

            if (!IsSessionHost || !_catalogReady)
                return;

            LootProfileData profile = _profiles.ActiveProfile;
            LootSourceProfile source = profile.sources != null
                ? profile.sources.Find(candidate => candidate != null
                    && string.Equals(candidate.category, category.ToString(), StringComparison.Ordinal)
                    && string.Equals(candidate.sourceId, sourceId, StringComparison.Ordinal))
                : null;
            LootProfileItem item = source != null && source.items != null
                ? source.items.Find(candidate => candidate != null
                    && string.Equals(candidate.itemId, itemId, StringComparison.Ordinal))
                : null;

            _pendingDeltas.Add(new LootSessionItemDelta
            {
                category = category.ToString(),
                sourceId = sourceId ?? string.Empty,
                itemId = itemId ?? string.Empty,
                hasOverride = item != null,
                enabled = item != null && item.enabled,
                weight = item != null ? Mathf.Clamp(item.weight, 0, LootProfileApplier.MaximumWeight) : 0
            });

            // Only one flush coroutine runs; changes made within the 0.1 s window join the same
            // batch.
            if (_deltaFlushCoroutine == null)
                _deltaFlushCoroutine = StartCoroutine(FlushItemDeltas());
        }

        /// <summary>
        /// Waits 0.1 s of real time, then sends every buffered change as one delta packet. The
        /// coroutine field is cleared first, so the next change starts a new batch.
        /// </summary>
        private System.Collections.IEnumerator FlushItemDeltas()
        {
            yield return new WaitForSecondsRealtime(DeltaBatchDelay);
            _deltaFlushCoroutine = null;

            // Pending changes are discarded if authority was lost or nothing is buffered.
            if (!IsSessionHost || _pendingDeltas.Count == 0)
            {
                _pendingDeltas.Clear();
                yield break;
            }

            // With no known clients the changes are dropped. A client that requests later receives
            // a full snapshot that already includes them.
            int[] recipients = GetWsmClientActors();
            if (recipients.Length == 0)
            {
                _pendingDeltas.Clear();
                yield break;
            }

            LootSessionPacket packet = new LootSessionPacket
            {
                marker = PacketMarker,
                protocolVersion = ProtocolVersion,
                type = "delta",
                profileId = _profiles.ActiveProfileId,
                deltas = new List<LootSessionItemDelta>(_pendingDeltas)
            };
            _pendingDeltas.Clear();
            RaisePacket(ItemDeltaEventCode, JsonUtility.ToJson(packet), recipients);
        }

        /// <summary>
        /// Being host requires both being in a room and holding loot authority according to the
        /// plugin.
        /// </summary>
        private bool IsSessionHost => PhotonNetwork.InRoom && _plugin != null && _plugin.IsLootAuthority;

        internal void NotifyHostGameplaySettingsChanged()
        {
            if (!IsSessionHost || !_catalogReady)
                return;

            // Settings carried by the snapshot changed; resend it to the known WSM clients.
            PublishFullSnapshot();
        }

        private void PublishFullSnapshot()
        {
            if (!IsSessionHost || !_catalogReady)
                return;

            int[] recipients = GetWsmClientActors();
            if (recipients.Length == 0)
                return;

            SendFullSnapshot(recipients);
        }

        /// <summary>
        /// Returns a copy so sending does not depend on the live set, which callbacks may change.
        /// </summary>
        private int[] GetWsmClientActors()
        {
            if (_wsmClientActors.Count == 0)
                return Array.Empty<int>();

            int[] actors = new int[_wsmClientActors.Count];
            _wsmClientActors.CopyTo(actors);
            return actors;
        }

        private void SendFullSnapshot(int targetActor)
        {
            SendFullSnapshot(new[] { targetActor });
        }

        /// <summary>
        /// The active profile is serialized on its own and embedded as a string, so the receiver
        /// parses it in a second step and checks its id against profileId. Failures are logged, not
        /// thrown.
        /// </summary>
        private void SendFullSnapshot(int[] targetActors)
        {
            if (!IsSessionHost || !_catalogReady || _profiles == null
                || targetActors == null || targetActors.Length == 0)
                return;

            try
            {
                LootSessionPacket packet = new LootSessionPacket
                {
                    marker = PacketMarker,
                    protocolVersion = ProtocolVersion,
                    type = "snapshot",
                    profileId = _profiles.ActiveProfileId,
                    profileName = _profiles.ActiveProfile.name,
                    profileJson = JsonUtility.ToJson(_profiles.ActiveProfile),
                    peakUnlimitedCompatibility = _plugin.PeakUnlimitedCompatibility != null
                        && _plugin.PeakUnlimitedCompatibility.Value,
                    showLegacyAncientPool = _plugin.ShowLegacyAncientPool != null
                        && _plugin.ShowLegacyAncientPool.Value,
                    weightStep = _plugin.WeightStep != null
                        ? Mathf.Clamp(_plugin.WeightStep.Value, 1, 100)
                        : 10
                };

                string json = JsonUtility.ToJson(packet);
                RaisePacket(SnapshotEventCode, json, targetActors);
                _logger.LogInfo("[Loot Network] Published host profile snapshot. "
                    + "Profile='" + _profiles.ActiveProfile.name + "', chars=" + json.Length
                    + ", WSM recipients=" + targetActors.Length + ".");
            }
            catch (Exception ex)
            {
                _logger.LogError("[Loot Network] Could not publish host profile snapshot: " + ex);
            }
        }

        private void RequestSnapshotFromHost()
        {
            if (!_catalogReady || !PhotonNetwork.InRoom || _plugin == null || _plugin.IsLootAuthority)
                return;

            // The retry time is set before the master-client check, so a missing master does not
            // cause a request attempt on every tick.
            _nextSnapshotRequestAt = Time.unscaledTime + SnapshotRequestRetryDelay;
            Player host = PhotonNetwork.MasterClient;
            if (host == null)
                return;

            LootSessionPacket packet = new LootSessionPacket
            {
                marker = PacketMarker,
                protocolVersion = ProtocolVersion,
                type = "request"
            };
            // Sent only to the master client, which adds this actor to its recipient list when it
            // answers.
            RaisePacket(RequestSnapshotEventCode, JsonUtility.ToJson(packet), new[] { host.ActorNumber });
        }

        /// <summary>
        /// Compresses the JSON and sends it as numbered chunks that share one transfer id. For
        /// example, 20000 compressed bytes give (20000 + 8191) / 8192 = 3 chunks of 8192, 8192 and
        /// 3616 bytes. If Photon rejects a chunk, the rest are not sent, and the receiver's partial
        /// transfer expires later.
        /// </summary>
        private void RaisePacket(byte eventCode, string json, int[] targetActors)
        {
            if (!PhotonNetwork.InRoom || string.IsNullOrEmpty(json)
                || targetActors == null || targetActors.Length == 0)
                return;

            try
            {
                byte[] compressed = CompressPacket(json);
                // Oversized or empty output is turned into an exception, so the catch below logs
                // it and nothing is sent.
                if (compressed.Length == 0 || compressed.Length > MaxCompressedPacketBytes)
                    throw new InvalidDataException("Compressed WSM packet exceeded the safe Photon transfer limit (" + MaxCompressedPacketBytes + " bytes).");

                int chunkCount = (compressed.Length + ChunkPayloadBytes - 1) / ChunkPayloadBytes;
                if (chunkCount < 1)
                    chunkCount = 1;
                if (chunkCount > MaxChunksPerTransfer)
                    throw new InvalidDataException("WSM packet requires too many Photon chunks: " + chunkCount + ".");

                // When the counter overflows to a negative value it restarts at 1, because
                // receivers reject ids of zero or less.
                int transferId = _nextTransferId++;
                if (_nextTransferId <= 0)
                    _nextTransferId = 1;

                // TargetActors limits delivery to the listed actors.
                RaiseEventOptions options = new RaiseEventOptions { TargetActors = targetActors };
                int source = 0;
                for (int i = 0; i < chunkCount; i++)
                {
                    int length = Math.Min(ChunkPayloadBytes, compressed.Length - source);
                    byte[] chunk = CreateChunk(transferId, i, chunkCount, compressed, source, length);
                    // Each chunk carries its own index, so the receiver places it by slot rather
                    // than by arrival order.
                    bool sent = PhotonNetwork.RaiseEvent(
                        eventCode,
                        chunk,
                        options,
                        SendOptions.SendReliable);

                    if (!sent)
                    {
                        _logger?.LogWarning("[Loot Network] Photon rejected WSM packet chunk. Event=" + eventCode
                            + ", chunk=" + (i + 1) + "/" + chunkCount + ", bytes=" + chunk.Length + ".");
                        return;
                    }

                    source += length;
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError("[Loot Network] Could not serialize/compress/send WSM packet: " + ex);
            }
        }

        /// <summary>
        /// Builds one chunk: the magic bytes, the transfer id, the index and the count, then the
        /// payload slice. Index and count fit in 16 bits because count never exceeds 48.
        /// </summary>
        private static byte[] CreateChunk(
            int transferId,
            int chunkIndex,
            int chunkCount,
            byte[] source,
            int offset,
            int length)
        {
            byte[] chunk = new byte[ChunkHeaderBytes + length];
            Buffer.BlockCopy(ChunkMagic, 0, chunk, 0, ChunkMagic.Length);
            WriteInt32LittleEndian(chunk, 4, transferId);
            WriteUInt16LittleEndian(chunk, 8, (ushort)chunkIndex);
            WriteUInt16LittleEndian(chunk, 10, (ushort)chunkCount);
            Buffer.BlockCopy(source, offset, chunk, ChunkHeaderBytes, length);
            return chunk;
        }

        private static void WriteInt32LittleEndian(byte[] buffer, int offset, int value)
        {
            buffer[offset] = (byte)value;
            buffer[offset + 1] = (byte)(value >> 8);
            buffer[offset + 2] = (byte)(value >> 16);
            buffer[offset + 3] = (byte)(value >> 24);
        }

        private static void WriteUInt16LittleEndian(byte[] buffer, int offset, ushort value)
        {
            buffer[offset] = (byte)value;
            buffer[offset + 1] = (byte)(value >> 8);
        }

        /// <summary>
        /// A high byte of 0x80 or more yields a negative id, which TryGetCompressedPayload rejects.
        /// </summary>
        private static int ReadInt32LittleEndian(byte[] buffer, int offset)
        {
            return buffer[offset]
                | (buffer[offset + 1] << 8)
                | (buffer[offset + 2] << 16)
                | (buffer[offset + 3] << 24);
        }

        private static ushort ReadUInt16LittleEndian(byte[] buffer, int offset)
        {
            return (ushort)(buffer[offset] | (buffer[offset + 1] << 8));
        }

        /// <summary>
        /// Returns true with a complete compressed payload or a plain JSON string. Returns false
        /// for an invalid chunk, or for a valid chunk that does not yet complete its transfer.
        /// </summary>
        private bool TryGetCompressedPayload(
            int senderActor,
            byte eventCode,
            object customData,
            out byte[] compressedPayload,
            out string legacyJson)
        {
            compressedPayload = Array.Empty<byte>();
            legacyJson = string.Empty;

            // A plain string payload is accepted as is, up to MaxPacketBytes characters, and
            // bypasses chunking and decompression.
            if (customData is string json && json.Length > 0)
            {
                if (json.Length > MaxPacketBytes)
                    return false;
                legacyJson = json;
                return true;
            }

            // A chunk needs the 12-byte header plus at least one payload byte and the matching
            // magic bytes.
            if (!(customData is byte[] chunk)
                || chunk.Length < ChunkHeaderBytes + 1
                || chunk[0] != ChunkMagic[0]
                || chunk[1] != ChunkMagic[1]
                || chunk[2] != ChunkMagic[2]
                || chunk[3] != ChunkMagic[3])
            {
                return false;
            }

            int transferId = ReadInt32LittleEndian(chunk, 4);
            int chunkIndex = ReadUInt16LittleEndian(chunk, 8);
            int chunkCount = ReadUInt16LittleEndian(chunk, 10);
            int dataLength = chunk.Length - ChunkHeaderBytes;
            // Rejects an out-of-range header before any state is touched, so a bad chunk cannot
            // create a transfer entry.
            if (transferId <= 0 || chunkCount < 1 || chunkCount > MaxChunksPerTransfer
                || chunkIndex >= chunkCount || dataLength <= 0 || dataLength > ChunkPayloadBytes)
                return false;

            // A single chunk is its own payload and needs no reassembly state.
            if (chunkCount == 1)
            {
                compressedPayload = new byte[dataLength];
                Buffer.BlockCopy(chunk, ChunkHeaderBytes, compressedPayload, 0, dataLength);
                return true;
            }

            // Sender and event code are part of the key, so equal transfer ids from different
            // senders or event codes stay separate.
            string transferKey = senderActor + ":" + eventCode + ":" + transferId;
            if (!_incomingTransfers.TryGetValue(transferKey, out IncomingPacketTransfer transfer))
            {
                // At most four transfers are tracked; the one least recently updated is evicted to
                // make room.
                if (_incomingTransfers.Count >= MaxPendingTransfers)
                    RemoveOldestTransfer();

                transfer = new IncomingPacketTransfer(chunkCount, Time.unscaledTime);
                _incomingTransfers.Add(transferKey, transfer);
            }
            else if (transfer.Chunks.Length != chunkCount)
            {
                // A chunk count that disagrees with the stored transfer discards the whole
                // transfer.
                _incomingTransfers.Remove(transferKey);
                return false;
            }

            transfer.LastUpdatedAt = Time.unscaledTime;
            // A duplicate chunk is ignored, but it still refreshes the transfer's timestamp.
            if (transfer.Chunks[chunkIndex] == null)
            {
                // Exceeding the compressed size limit during reassembly discards the whole
                // transfer.
                if (transfer.TotalBytes + dataLength > MaxCompressedPacketBytes)
                {
                    _incomingTransfers.Remove(transferKey);
                    return false;
                }

                byte[] data = new byte[dataLength];
                Buffer.BlockCopy(chunk, ChunkHeaderBytes, data, 0, dataLength);
                transfer.Chunks[chunkIndex] = data;
                transfer.ReceivedChunks++;
                transfer.TotalBytes += dataLength;
            }

            // The transfer stays pending until every slot is filled.
            if (transfer.ReceivedChunks != transfer.Chunks.Length)
                return false;

            compressedPayload = new byte[transfer.TotalBytes];
            int destination = 0;
            for (int i = 0; i < transfer.Chunks.Length; i++)
            {
                byte[] piece = transfer.Chunks[i];
                if (piece == null)
                {
                    _incomingTransfers.Remove(transferKey);
                    compressedPayload = Array.Empty<byte>();
                    return false;
                }

                Buffer.BlockCopy(piece, 0, compressedPayload, destination, piece.Length);
                destination += piece.Length;
            }
            // A completed transfer is removed, so a later transfer with the same key starts fresh.
            _incomingTransfers.Remove(transferKey);
            return true;
        }

        /// <summary>
        /// Drops transfers idle for more than 20 s. For example, one last updated at 10.0 is
        /// removed at 30.5 because 20.5 &gt; 20. Keys are collected first so the dictionary is not
        /// changed while it is enumerated.
        /// </summary>
        private void RemoveExpiredTransfers()
        {
            if (_incomingTransfers.Count == 0)
                return;

            float now = Time.unscaledTime;
            List<string> expired = null;
            foreach (KeyValuePair<string, IncomingPacketTransfer> entry in _incomingTransfers)
            {
                if (now - entry.Value.LastUpdatedAt <= TransferTimeoutSeconds)
                    continue;

                expired ??= new List<string>();
                expired.Add(entry.Key);
            }

            if (expired == null)
                return;

            for (int i = 0; i < expired.Count; i++)
                _incomingTransfers.Remove(expired[i]);
        }

        /// <summary>
        /// Finds the smallest LastUpdatedAt by linear scan; with one entry, that entry is removed.
        /// </summary>
        private void RemoveOldestTransfer()
        {
            string oldestKey = null;
            float oldest = float.MaxValue;
            foreach (KeyValuePair<string, IncomingPacketTransfer> entry in _incomingTransfers)
            {
                if (entry.Value.LastUpdatedAt >= oldest)
                    continue;

                oldest = entry.Value.LastUpdatedAt;
                oldestKey = entry.Key;
            }

            if (oldestKey != null)
                _incomingTransfers.Remove(oldestKey);
        }

        /// <summary>
        /// Produces raw deflate data. The stream is left open so disposing the DeflateStream first
        /// flushes its final block, and only then does ToArray return complete data.
        /// </summary>
        private static byte[] CompressPacket(string json)
        {
            byte[] source = System.Text.Encoding.UTF8.GetBytes(json);
            if (source.Length > MaxPacketBytes)
                throw new InvalidDataException("Uncompressed WSM packet exceeded the size limit.");

            using (System.IO.MemoryStream output = new System.IO.MemoryStream())
            {
                using (System.IO.Compression.DeflateStream deflate = new System.IO.Compression.DeflateStream(
                    output,
                    System.IO.Compression.CompressionLevel.Fastest,
                    true))
                {
                    deflate.Write(source, 0, source.Length);
                }

                return output.ToArray();
            }
        }

        /// <summary>
        /// Empty or oversized input yields an empty string, which OnEvent ignores. Output is
        /// counted in 8 KB reads and an exception stops it beyond 5,000,000 bytes, so a small
        /// payload cannot expand without bound.
        /// </summary>
        private static string DecompressPacket(byte[] compressedPayload)
        {
            if (compressedPayload == null || compressedPayload.Length == 0
                || compressedPayload.Length > MaxPacketBytes)
                return string.Empty;

            using (System.IO.MemoryStream input = new System.IO.MemoryStream(compressedPayload))
            using (System.IO.Compression.DeflateStream inflate = new System.IO.Compression.DeflateStream(
                input,
                System.IO.Compression.CompressionMode.Decompress))
            using (System.IO.MemoryStream output = new System.IO.MemoryStream())
            {
                byte[] buffer = new byte[ChunkPayloadBytes];
                int total = 0;
                int read;
                while ((read = inflate.Read(buffer, 0, buffer.Length)) > 0)
                {
                    total += read;
                    if (total > MaxPacketBytes)
                        throw new InvalidDataException("Expanded WSM packet exceeded the size limit.");
                    output.Write(buffer, 0, read);
                }

                return System.Text.Encoding.UTF8.GetString(output.ToArray());
            }
        }

        /// <summary>
        /// Filters events in order: room and event code, then the sender rule, then the chunk and
        /// size checks, then the JSON marker and version, and finally dispatch by event code and
        /// packet type.
        /// </summary>
        private void OnEvent(EventData eventData)
        {
            if (_plugin == null || _logger == null || eventData == null
                || !PhotonNetwork.InRoom || eventData.CustomData == null)
                return;

            byte eventCode = eventData.Code;
            if (eventCode != SnapshotEventCode
                && eventCode != RequestSnapshotEventCode
                && eventCode != ItemDeltaEventCode)
                return;

            // Snapshot and delta events are accepted only from the current master client and only
            // when this side lacks authority; requests may come from anyone.
            if (eventCode != RequestSnapshotEventCode)
            {
                Player master = PhotonNetwork.MasterClient;
                if (master == null || eventData.Sender != master.ActorNumber || _plugin.IsLootAuthority)
                    return; // Ignore stale/non-host traffic and do not decompress/deserialize it.
            }

            string json = string.Empty;
            try
            {
                if (!TryGetCompressedPayload(
                        eventData.Sender,
                        eventCode,
                        eventData.CustomData,
                        out byte[] compressedPayload,
                        out string legacyJson))
                {
                    return;
                }

                // A plain string is used directly; otherwise the reassembled payload is inflated.
                json = string.IsNullOrEmpty(legacyJson)
                    ? DecompressPacket(compressedPayload)
                    : legacyJson;
            }
            catch (Exception ex)
            {
                _logger.LogWarning("[Loot Network] Could not decode WSM packet: " + ex.Message);
                return;
            }
            if (string.IsNullOrEmpty(json))
                return;

            try
            {
                LootSessionPacket packet = JsonUtility.FromJson<LootSessionPacket>(json);
                if (packet == null || packet.marker != PacketMarker || packet.protocolVersion != ProtocolVersion)
                    return;

                if (eventCode == RequestSnapshotEventCode)
                {
                    // Only a host answers, and only a positive sender id is registered as a
                    // recipient before the snapshot reply.
                    if (IsSessionHost && packet.type == "request" && eventData.Sender > 0)
                    {
                        _wsmClientActors.Add(eventData.Sender);
                        SendFullSnapshot(eventData.Sender);
                    }
                    return;
                }

                // A client that gained authority since the sender check no longer applies host
                // data.
                if (_plugin.IsLootAuthority)
                    return;

                if (eventCode == SnapshotEventCode && packet.type == "snapshot")
                {
                    ReceiveFullSnapshot(packet);
                    return;
                }

                if (eventCode == ItemDeltaEventCode && packet.type == "delta")
                    ReceiveItemDeltas(packet);
            }
            catch (Exception ex)
            {
                _logger.LogWarning("[Loot Network] Ignored invalid session packet: " + ex.Message);
            }
        }

        /// <summary>
        /// Stores the host profile only if it validates and its id matches the packet's profileId.
        /// It then clamps and records the host settings and hands the profile to the plugin; no
        /// local profile is written.
        /// </summary>
        private void ReceiveFullSnapshot(LootSessionPacket packet)
        {
            if (string.IsNullOrEmpty(packet.profileJson)
                || packet.profileJson.Length > MaxProfileJsonChars)
                return;

            LootProfileData profile = JsonUtility.FromJson<LootProfileData>(packet.profileJson);
            if (!IsValidProfile(profile) || !string.Equals(profile.profileId, packet.profileId, StringComparison.Ordinal))
            {
                _logger.LogWarning("[Loot Network] Host profile snapshot failed validation and was ignored.");
                return;
            }

            _hostProfile = profile;
            LootDataSpawnSelectionContext.ClearCache();
            _hostPeakUnlimitedCompatibility = packet.peakUnlimitedCompatibility;
            _hostShowLegacyAncientPool = packet.showLegacyAncientPool;
            _hostWeightStep = Mathf.Clamp(packet.weightStep, 1, 100);
            _hasHostSettingsSnapshot = true;
            // Update requests only while _hostProfile is null, so resetting this does not trigger
            // another request.
            _nextSnapshotRequestAt = 0f;

            _plugin.ApplyHostSessionProfile(profile);
            if (_plugin.Menu != null)
                _plugin.Menu.RefreshNetworkAuthorityState();

            _logger.LogInfo("[Loot Network] Received host profile snapshot. Profile='"
                + profile.name + "', sources=" + profile.sources.Count
                + ". Local profile files were left untouched.");
        }

        private void ReceiveItemDeltas(LootSessionPacket packet)
        {
            // Deltas are ignored until a snapshot exists, when they name a different profile id,
            // or when there are none or more than 2048.
            if (_hostProfile == null || !string.Equals(packet.profileId, _hostProfile.profileId, StringComparison.Ordinal)
                || packet.deltas == null || packet.deltas.Count == 0 || packet.deltas.Count > 2048)
                return;

            bool appliedAny = false;
            for (int i = 0; i < packet.deltas.Count; i++)
            {
                LootSessionItemDelta delta = packet.deltas[i];
                if (!IsValidDelta(delta))
                    continue;

                // The cached profile is patched before the plugin applies the same delta, so both
                // hold the same state.
                ApplyDeltaToCachedProfile(delta);
                _plugin.ApplyHostSessionItemDelta(delta);
                appliedAny = true;
            }

            // The cache is cleared only if some delta was applied, but the menu is refreshed
            // either way.
            if (appliedAny)
                LootDataSpawnSelectionContext.ClearCache();

            if (_plugin.Menu != null)
                _plugin.Menu.RefreshNetworkAuthorityState();
        }

        /// <summary>
        /// Replaces or removes one item row. For example, item "12" with weight 50 and a delta of
        /// weight 80 loses its old row and gains a new row of weight 80 at the end. With
        /// hasOverride false the row is removed, and a source left with no rows is dropped.
        /// </summary>
        private void ApplyDeltaToCachedProfile(LootSessionItemDelta delta)
        {
            LootSourceProfile source = _hostProfile.sources.Find(candidate =>
                candidate != null
                && string.Equals(candidate.category, delta.category, StringComparison.Ordinal)
                && string.Equals(candidate.sourceId, delta.sourceId, StringComparison.Ordinal));

            // A missing source is created only when the delta adds a row; a removal for an unknown
            // source does nothing.
            if (source == null && delta.hasOverride)
            {
                source = new LootSourceProfile
                {
                    category = delta.category,
                    sourceId = delta.sourceId
                };
                _hostProfile.sources.Add(source);
            }

            if (source == null)
                return;

            LootProfileItem existing = source.items.Find(candidate =>
                candidate != null && string.Equals(candidate.itemId, delta.itemId, StringComparison.Ordinal));
            if (existing != null)
                source.items.Remove(existing);

            if (delta.hasOverride)
            {
                source.items.Add(new LootProfileItem
                {
                    itemId = delta.itemId,
                    enabled = delta.enabled,
                    weight = Mathf.Clamp(delta.weight, 0, LootProfileApplier.MaximumWeight)
                });
            }

            // A source with no remaining row is removed from the cached profile.
            if (source.items.Count == 0)
                _hostProfile.sources.Remove(source);
        }

        /// <summary>
        /// Requires a non-blank profile id and a source list of at most 256. Each source needs a
        /// non-blank source id and an item list, and rows are summed across sources with at most
        /// 30000 allowed. Category is not checked.
        /// </summary>
        private static bool IsValidProfile(LootProfileData profile)
        {
            if (profile == null || string.IsNullOrWhiteSpace(profile.profileId)
                || profile.sources == null || profile.sources.Count > MaxSources)
            {
                return false;
            }

            int itemCount = 0;
            for (int i = 0; i < profile.sources.Count; i++)
            {
                LootSourceProfile source = profile.sources[i];
                if (source == null || string.IsNullOrWhiteSpace(source.sourceId) || source.items == null)
                    return false;

                itemCount += source.items.Count;
                if (itemCount > MaxItems)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Item ids must parse as an unsigned 16-bit number, so "70000" and "abc" are rejected and
        /// "12" passes.
        /// </summary>
        private static bool IsValidDelta(LootSessionItemDelta delta)
        {
            if (delta == null || string.IsNullOrWhiteSpace(delta.category)
                || string.IsNullOrWhiteSpace(delta.sourceId) || string.IsNullOrWhiteSpace(delta.itemId))
                return false;

            return ushort.TryParse(delta.itemId, out _);
        }

        /// <summary>
        /// Resets every received host value and any partial transfers. The plugin and menu are
        /// notified only if host state existed, so repeated refreshes do not notify them again.
        /// </summary>
        private void ClearHostProfile()
        {
            _incomingTransfers.Clear();
            _nextSnapshotRequestAt = 0f;
            bool hadHostState = _hostProfile != null || _hasHostSettingsSnapshot;
            _hostProfile = null;
            LootDataSpawnSelectionContext.ClearCache();
            _hasHostSettingsSnapshot = false;
            _hostPeakUnlimitedCompatibility = false;
            _hostShowLegacyAncientPool = false;
            _hostWeightStep = 10;

            if (hadHostState && _plugin != null)
                _plugin.ClearHostSessionProfile();
            if (hadHostState && _plugin != null && _plugin.Menu != null)
                _plugin.Menu.RefreshNetworkAuthorityState();
        }

        /// <summary>
        /// Detaches from the profile manager, stops any pending flush and drops all buffered and
        /// received state.
        /// </summary>
        internal void DisposeSync()
        {
            if (_profiles != null)
            {
                _profiles.ActiveProfileChanged -= OnActiveProfileChanged;
                _profiles.ItemSettingsChanged -= OnItemSettingsChanged;
            }

            if (_deltaFlushCoroutine != null)
            {
                StopCoroutine(_deltaFlushCoroutine);
                _deltaFlushCoroutine = null;
            }

            _pendingDeltas.Clear();
            _incomingTransfers.Clear();
            ClearHostProfile();
        }
    }
}
