/*
 * Runs a small Unity Relay session over Unity Transport in which one Host accepts up to three
 * remote Clients and both sides exchange sequenced, size-checked byte messages. StartHostAsync or
 * JoinAsync signs in, obtains a Relay allocation and builds the driver. Each then waits on a
 * completion that Update resolves once the Host's Relay link is established or the Client's
 * Connect event arrives. Every frame, Update pumps the driver, accepts peers on the Host, raises
 * MessageReceived for each peer's data and drains the per-peer send queues that SendToPeer and
 * SendBatchToPeer fill. Public methods check that they run on Unity's main thread. A generation
 * counter bumped by StopSession makes any async step from an abandoned attempt throw
 * OperationCanceledException instead of touching the newer session.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Unity.Collections;
using Unity.Networking.Transport;
using Unity.Networking.Transport.Relay;
using Unity.Networking.Transport.Utilities;
using Unity.Services.Authentication;
using Unity.Services.Core;
using Unity.Services.Relay;
using Unity.Services.Relay.Models;
using UnityEngine;

namespace Pritanor {
    /// <summary>
    /// Bounded Unity Relay session for one Host and up to three Clients. Relay provides
    /// reachability without port forwarding. Clients connect to the Host; the Host accepts
    /// them until the room is full.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class RelaySession : MonoBehaviour {
        /// <summary>Three remote clients plus one local Host.</summary>
        public const int MaxRemotePeers = 3;
        /// <summary>Largest accepted network message. Callers compress snapshots before sending.</summary>
        public const int MaxPayloadBytes = 60 * 1024;
        /// <summary>Increment only for incompatible framing.</summary>
        private const uint WireMagic = 0x31524756u; // "VGR1" as little-endian bytes.
        /// <summary>
        /// The header is two uints, the magic value and then the message sequence, so every frame
        /// is 8 bytes longer than its payload.
        /// </summary>
        private const int WireHeaderBytes = 8;
        /// <summary>
        /// Per-peer outgoing cap: SendToPeer and SendBatchToPeer return false rather than grow a
        /// queue past 16 messages.
        /// </summary>
        private const int MaxQueuedMessages = 16;
        /// <summary>
        /// Byte cap (786,432) on one peer's unsent payloads, counted without headers, so about
        /// twelve maximum-size payloads can wait at once.
        /// </summary>
        private const int MaxQueuedBytes = 768 * 1024;
        /// <summary>
        /// PumpPeer handles at most this many events per peer per frame and drops a peer that still
        /// has events left afterwards.
        /// </summary>
        private const int MaxEventsPerPeerPerFrame = 64;
        /// <summary>
        /// Checked per peer by AllowReceive over fixed one-second windows, with header bytes
        /// included in the count.
        /// </summary>
        private const int MaxReceiveBytesPerSecond = 3 * 1024 * 1024; // Generous burst cap; normal play is far lower.
        private const int MaxReceiveMessagesPerSecond = 128;
        /// <summary>
        /// Static and cached for the process lifetime, because AuthenticateAsync applies a profile
        /// only when Unity Services are not yet initialized.
        /// </summary>
        private static string s_AuthenticationProfile;

        /// <summary>
        /// Raised on the main thread from Update with the sender's peer id and a freshly allocated
        /// array the handler may keep; pumping that peer stops if the handler removed it.
        /// </summary>
        public event Action<int, byte[]> MessageReceived;
        /// <summary>
        /// On the Host, ids are 1–3 and the event is raised as soon as a connection is accepted; on
        /// a Client, the Host is id 0 and the event follows its Connect event.
        /// </summary>
        public event Action<int> PeerConnected;
        /// <summary>
        /// Raised only for peers that had reached the connected state, so a Client that fails
        /// before connecting gets no disconnect event.
        /// </summary>
        public event Action<int> PeerDisconnected;
        public bool IsHost { get; private set; }
        public bool IsConnected { get; private set; }
        /// <summary>
        /// True from BeginSession until the Host's Relay link is established, the Client's Connect
        /// event arrives, or the attempt fails or is stopped.
        /// </summary>
        public bool IsBusy { get; private set; }
        public string JoinCode { get; private set; } = "";
        public string Status { get; private set; } = "Not connected";
        public string DisplayName { get; private set; } = "Commander";
        public string PlayerId { get; private set; } = "";
        /// <summary>
        /// Counts only peers marked connected, so a Client's pending Host entry (id 0) is excluded
        /// until its Connect event arrives.
        /// </summary>
        public int ConnectedPeerCount {
            get {
                int count = 0;
                foreach (Peer peer in _peers.Values)
                    if (peer.Connected)
                        count++;
                return count;
            }
        }

        /// <summary>
        /// Keyed by peer id: 0 for the Host on a Client, 1–3 for Clients on the Host, so it holds
        /// at most MaxRemotePeers entries.
        /// </summary>
        private readonly Dictionary<int, Peer> _peers = new Dictionary<int, Peer>();
        /// <summary>
        /// Reused snapshot of _peers, so per-frame loops neither allocate nor break when handlers
        /// add or remove peers mid-loop.
        /// </summary>
        private readonly Peer[] _peerScratch = new Peer[MaxRemotePeers];
        private NetworkDriver _driver;
        private NetworkPipeline _reliablePipeline;
        private CancellationTokenSource _sessionCancellation;
        /// <summary>
        /// Resolved by Update (Host) or PumpPeer (Client) once connected, failed by FailTransport
        /// or RemovePeer, and cancelled by StopSession.
        /// </summary>
        private TaskCompletionSource<bool> _startupCompletion;
        /// <summary>
        /// Bumped by every StopSession; an async attempt captures the value at its start and aborts
        /// once the two differ.
        /// </summary>
        private int _generation;
        /// <summary>
        /// Zero until Awake runs, and EnsureMainThread skips its check while it is zero.
        /// </summary>
        private int _mainThreadId;
        private bool _destroyed;

        private void Awake() {
            _mainThreadId = Thread.CurrentThread.ManagedThreadId;
            // Keeps Update, and with it the transport pump, running while the window is unfocused.
            Application.runInBackground = true;
        }

        /// <summary>Creates a Relay room for up to three Clients and returns the join code to share.</summary>
        public async Task<string> StartHostAsync(string displayName) {
            // BeginSession throws if a session is busy or connected, so overlapping attempts are
            // refused here; the returned generation identifies this attempt to every later step.
            int generation = BeginSession(displayName);
            var token = _sessionCancellation.Token;
            try {
                await AuthenticateAsync(generation, token);
                Status = "Reserving a four-player Relay room…";
                // The allocation is sized for MaxRemotePeers remote connections, and the Host
                // itself is not counted.
                var allocation = await AwaitStep(RelayService.Instance.CreateAllocationAsync(MaxRemotePeers), generation, token);
                var code = await AwaitStep(RelayService.Instance.GetJoinCodeAsync(allocation.AllocationId), generation, token);
                EnsureCurrent(generation, token);
                // DTLS encrypts traffic to the Relay server; JoinAsync selects the same connection
                // type.
                var relayData = allocation.ToRelayServerData("dtls");
                CreateDriver(ref relayData);
                IsHost = true;
                JoinCode = code;
                // Bind and Listen return 0 on success; either nonzero result goes through the
                // catch below, which stops the session.
                if (_driver.Bind(NetworkEndpoint.AnyIpv4) != 0 || _driver.Listen() != 0) {
                    throw new InvalidOperationException("The Relay host could not open its local transport socket.");
                }
                // Update resolves this when GetRelayConnectionStatus reports Established, and
                // AwaitStep gives it the same 30-second limit as the service calls.
                _startupCompletion = NewCompletion();
                Status = "Binding to Unity Relay…";
                await AwaitStep(_startupCompletion.Task, generation, token);
                // Continuations run asynchronously, so the session can fail between completion and
                // this line; Status then holds the failure text used as the message.
                if (!IsConnected || !_driver.IsCreated) throw new InvalidOperationException(Status);
                return JoinCode;
            } catch (Exception error) {
                // A stale or cancelled attempt must not touch the session that replaced it, so it
                // only reports cancellation and skips logging and StopSession.
                if (generation != _generation || token.IsCancellationRequested)
                    throw new OperationCanceledException("The connection attempt was cancelled.");
                LogConnectionFailure(error, false);
                string reason = FriendlyError(error, false);
                // With notify set, StopSession raises PeerDisconnected for peers that had
                // connected and disposes the driver before the caller sees the error.
                StopSession(reason, true);
                throw new InvalidOperationException(reason, error);
            }
        }

        /// <summary>Joins the Host's Relay room using the host's case-insensitive join code.</summary>
        public async Task JoinAsync(string code, string displayName) {
            // Input is normalized before validation; for example " ab12cd " becomes "AB12CD",
            // which passes the 4–12 letters-and-digits check.
            code = (code ?? "").Trim().ToUpperInvariant();
            // Validation runs before BeginSession, so a malformed code throws without disturbing a
            // current session.
            if (code.Length < 4 || code.Length > 12 || !OnlyLettersAndDigits(code))
                throw new ArgumentException("Enter the Relay join code shared by the host.", nameof(code));
            int generation = BeginSession(displayName);
            var token = _sessionCancellation.Token;
            try {
                await AuthenticateAsync(generation, token);
                Status = "Finding the host’s Relay room…";
                var allocation = await AwaitStep(RelayService.Instance.JoinAllocationAsync(code), generation, token);
                EnsureCurrent(generation, token);
                var relayData = allocation.ToRelayServerData("dtls");
                CreateDriver(ref relayData);
                JoinCode = code;
                if (_driver.Bind(NetworkEndpoint.AnyIpv4) != 0) {
                    throw new InvalidOperationException("The client could not open its local transport socket.");
                }
                // Connect only starts the handshake; the Host entry is added as not connected, and
                // PumpPeer marks it connected and resolves the startup completion on the Connect
                // event.
                NetworkConnection connection = _driver.Connect();
                if (!connection.IsCreated)
                    throw new InvalidOperationException("A connection to the Relay host could not be started.");
                _peers.Add(0, new Peer { Id = 0, Connection = connection });
                _startupCompletion = NewCompletion();
                Status = "Connecting securely to the host…";
                // If the Host refuses the connection, for example because its room is full, the
                // resulting Disconnect event reaches RemovePeer, which fails this wait with its
                // reason.
                await AwaitStep(_startupCompletion.Task, generation, token);
                if (!IsConnected || !_driver.IsCreated) throw new InvalidOperationException(Status);
            } catch (Exception error) {
                if (generation != _generation || token.IsCancellationRequested)
                    throw new OperationCanceledException("The connection attempt was cancelled.");
                LogConnectionFailure(error, true);
                string reason = FriendlyError(error, true);
                StopSession(reason, true);
                throw new InvalidOperationException(reason, error);
            }
        }

        /// <summary>
        /// Shared start of both entry points: rejects calls off the main thread, after destruction,
        /// while disabled or during another session, then resets state and returns the new
        /// generation.
        /// </summary>
        private int BeginSession(string displayName) {
            EnsureMainThread();
            if (_destroyed) {
                throw new ObjectDisposedException(nameof(RelaySession));
            }
            if (!isActiveAndEnabled) {
                throw new InvalidOperationException(
                    "Enable RelaySession before opening an online connection.");
            }
            if (IsBusy || IsConnected)
                throw new InvalidOperationException("Leave the current room before starting another connection.");
            // Called with notify false to clear leftovers from a failed attempt without events;
            // its generation bump is the value the new attempt captures.
            StopSession("Preparing online connection…", false);
            _sessionCancellation = new CancellationTokenSource();
            IsBusy = true;
            DisplayName = CleanName(displayName);
            return _generation;
        }

        /// <summary>
        /// Requires a linked Cloud project id, initializes Unity Services with this process's
        /// profile if needed, signs in anonymously if needed, then records PlayerId.
        /// </summary>
        private async Task AuthenticateAsync(int generation, CancellationToken token) {
            // Guid.Empty counts as unlinked, as does any string that does not parse as a GUID.
            if (!Guid.TryParse(Application.cloudProjectId, out var projectId) || projectId == Guid.Empty) {
                throw new InvalidOperationException(
                    "Online play needs a linked Unity Cloud project. In Unity, open Project Settings > Services, link the Valeguard project, enable Relay, then rebuild the game.");
            }
            Status = "Signing in to Unity Services…";
            // Skipped when the services are already initialized, in which case the profile chosen
            // here is not applied.
            if (UnityServices.State != ServicesInitializationState.Initialized) {
                var options = new InitializationOptions();
                options.SetProfile(AuthenticationProfile());
                await AwaitStep(UnityServices.InitializeAsync(options), generation, token);
            }
            if (!AuthenticationService.Instance.IsAuthorized) {
                await AwaitStep(AuthenticationService.Instance.SignInAnonymouslyAsync(), generation, token);
            }
            // Needed when both awaits above were skipped, because AwaitStep then never checked the
            // generation before PlayerId is written.
            EnsureCurrent(generation, token);
            PlayerId = AuthenticationService.Instance.PlayerId;
        }

        /// <summary>
        /// Builds the driver and its single pipeline from the Relay data; the temporary settings
        /// are released even when driver creation throws.
        /// </summary>
        private void CreateDriver(ref RelayServerData relayData) {
            var settings = new NetworkSettings(Allocator.Temp);
            try {
                settings.WithRelayParameters(ref relayData, 3000);
                settings.WithNetworkConfigParameters(
                    1000,
                    20,
                    15000,
                    500,
                    2000,
                    0,
                    0,
                    512,
                    512,
                    1400,
                    false);
                // A capacity of 61,448 bytes fits the 8-byte header plus the largest payload, so
                // every accepted message fits one fragmented send.
                settings.WithFragmentationStageParameters(payloadCapacity: WireHeaderBytes + MaxPayloadBytes);
                settings.WithReliableStageParameters(
                    windowSize: 128,
                    minimumResendTime: 64,
                    maximumResendTime: 200);
                // Released by StopSession, by RemovePeer on a Client, or by FailTransport; Update
                // does nothing while it is not created.
                _driver = NetworkDriver.Create(settings);
                // Fragmentation lets one ordered reliable message carry a maximum-size snapshot.
                _reliablePipeline = _driver.CreatePipeline(
                    typeof(FragmentationPipelineStage),
                    typeof(ReliableSequencedPipelineStage));
            } finally {
                settings.Dispose();
            }
        }

        /// <summary>Sends one reliable, ordered, loss-retried payload to a remote peer.</summary>
        public bool SendToPeer(int peerId, byte[] payload) {
            // Argument errors throw, while a missing, unconnected or full peer returns false so
            // the caller can retry or drop the message.
            EnsureMainThread();
            if (payload == null || payload.Length == 0 || payload.Length > MaxPayloadBytes)
                throw new ArgumentException("Relay payloads must contain 1–61,440 bytes. Compress large snapshots before sending.", nameof(payload));
            // This also rejects the Client's Host entry before its Connect event, while Connected
            // is still false.
            if (!_driver.IsCreated || !IsConnected || !_peers.TryGetValue(peerId, out Peer peer) || !peer.Connected) return false;
            // For example, with 720 KiB queued, a 60 KiB payload would reach 780 KiB, which
            // exceeds 768 KiB, so it is refused.
            if (peer.Outgoing.Count >= MaxQueuedMessages || peer.QueuedBytes + payload.Length > MaxQueuedBytes)
                return false;
            // The stall clock starts only when the queue was empty, so FlushPeer measures how long
            // waiting data has gone unsent rather than the time since the last call.
            if (peer.Outgoing.Count == 0) peer.LastSendProgress = Time.realtimeSinceStartupAsDouble;
            // Cloning lets the caller reuse its buffer; the sequence is fixed here, so a send
            // retried on a later frame keeps its number.
            peer.Outgoing.Enqueue(new PendingMessage { Sequence = peer.NextSendSequence++, Payload = (byte[])payload.Clone() });
            peer.QueuedBytes += payload.Length;
            return true;
        }

        /// <summary>
        /// Atomically enqueues consecutive payloads only if the whole group fits within both the
        /// per-peer message and byte queues. Use for a command acknowledgement followed by its
        /// snapshot so one cannot drop while the other is delivered.
        /// </summary>
        public bool SendBatchToPeer(int peerId, IReadOnlyList<byte[]> payloads) {
            // Every payload is validated before the peer is looked at, so a malformed batch throws
            // even when the peer is gone.
            EnsureMainThread();
            if (payloads == null || payloads.Count == 0)
                throw new ArgumentException("A Relay batch must contain at least one payload.", nameof(payloads));
            // Summed in a long so that many large payloads cannot overflow int before the capacity
            // check.
            long totalBytes = 0;
            for (int i = 0; i < payloads.Count; i++) {
                byte[] payload = payloads[i];
                if (payload == null || payload.Length == 0 || payload.Length > MaxPayloadBytes)
                    throw new ArgumentException("Every Relay payload must contain 1–61,440 bytes.", nameof(payloads));
                totalBytes += payload.Length;
            }
            if (!_driver.IsCreated || !IsConnected || !_peers.TryGetValue(peerId, out Peer peer) || !peer.Connected)
                return false;
            // Written as remaining capacity; for example, with 14 messages queued, a batch of 3
            // exceeds the 2 free slots and nothing is enqueued.
            if (payloads.Count > MaxQueuedMessages - peer.Outgoing.Count || totalBytes > MaxQueuedBytes - peer.QueuedBytes)
                return false;

            PendingMessage[] pending = new PendingMessage[payloads.Count];
            // Sequences run consecutively from NextSendSequence, so the receiver sees the batch in
            // order with no gap from other sends.
            uint sequence = peer.NextSendSequence;
            for (int i = 0; i < pending.Length; i++)
                pending[i] = new PendingMessage { Sequence = sequence++, Payload = (byte[])payloads[i].Clone() };
            if (peer.Outgoing.Count == 0) peer.LastSendProgress = Time.realtimeSinceStartupAsDouble;
            foreach (PendingMessage message in pending) peer.Outgoing.Enqueue(message);
            peer.NextSendSequence = sequence;
            // totalBytes fits in int here because it is no larger than the remaining byte capacity
            // just checked.
            peer.QueuedBytes += (int)totalBytes;
            return true;
        }

        /// <summary>Host-only convenience: reliably sends the same payload to every connected peer.</summary>
        public void Broadcast(byte[] payload) {
            EnsureMainThread();
            // Iterates a snapshot; return values are ignored, so a peer that is full or not yet
            // connected simply misses this message.
            int count = CopyPeers();
            for (int i = 0; i < count; i++) SendToPeer(_peerScratch[i].Id, payload);
        }

        /// <summary>
        /// Per-frame pump in a fixed order: receive, check Relay, mark the Host live, accept, read
        /// each peer's events, queue its sends, then flush everything written this frame.
        /// </summary>
        private void Update() {
            if (!_driver.IsCreated) return;
            try {
                // Runs the driver's update job synchronously, so incoming packets and events are
                // ready for the reads below.
                _driver.ScheduleUpdate(default).Complete();
                var relayStatus = _driver.GetRelayConnectionStatus();
                // Checked before any other work; during startup FailTransport fails the pending
                // wait, otherwise it ends the session.
                if (relayStatus == RelayConnectionStatus.AllocationInvalid) {
                    FailTransport("The Relay allocation expired or became unavailable. Host a new room and share its new code.");
                    return;
                }
                // The Host gets no Connect event of its own, so reaching Established with the
                // Relay server marks it connected and releases StartHostAsync.
                if (IsHost && !IsConnected && relayStatus == RelayConnectionStatus.Established) {
                    IsConnected = true;
                    IsBusy = false;
                    Status = "Hosting online · " + JoinCode;
                    _startupCompletion?.TrySetResult(true);
                }
                if (IsHost) AcceptPeers();
                // PeerConnected handlers raised inside AcceptPeers can dispose the driver, for
                // example by calling Leave.
                if (!_driver.IsCreated) return;
                int count = CopyPeers();
                for (int i = 0; i < count && _driver.IsCreated; i++) {
                    Peer peer = _peerScratch[i];
                    // Skips a scratch entry whose peer an earlier step this frame removed, or
                    // replaced with a new Peer under the same id.
                    if (!_peers.TryGetValue(peer.Id, out Peer current) || !ReferenceEquals(current, peer)) continue;
                    PumpPeer(peer);
                    // PumpPeer can remove the peer or, through RemovePeer on a Client or an event
                    // handler, dispose the driver, so both are checked again before flushing.
                    if (!_driver.IsCreated || !_peers.TryGetValue(peer.Id, out current) ||
                        !ReferenceEquals(current, peer)) continue;
                    FlushPeer(peer);
                }
                // Pushes the frames FlushPeer wrote this frame out to the Relay server.
                if (_driver.IsCreated) _driver.ScheduleFlushSend(default).Complete();
            } catch (Exception error) {
                // Any exception escaping the pump is logged and ends the session through
                // FailTransport, so it is not thrown again every frame.
                Debug.LogError("Valeguard Relay transport: " + error.GetType().Name + "\n" + error.StackTrace);
                FailTransport("The online transport stopped (" + error.GetType().Name + "). Rejoin using the host’s code.");
            }
        }

        /// <summary>
        /// Drains every pending connection; each takes the lowest free id from 1 to 3, so with
        /// peers 1 and 3 present the newcomer gets 2, and a fourth is disconnected at once.
        /// </summary>
        private void AcceptPeers() {
            NetworkConnection connection;
            while (_driver.IsCreated && (connection = _driver.Accept()).IsCreated) {
                int id = 1;
                while (id <= MaxRemotePeers && _peers.ContainsKey(id)) id++;
                if (id > MaxRemotePeers) { _driver.Disconnect(connection); continue; }
                // Marked connected at once, so PumpPeer's Connect branch never raises
                // PeerConnected a second time for this peer.
                Peer peer = new Peer { Id = id, Connection = connection, Connected = true };
                _peers.Add(id, peer);
                PeerConnected?.Invoke(id);
            }
        }

        /// <summary>
        /// Reads at most MaxEventsPerPeerPerFrame events for one connection; a protocol violation,
        /// rate breach or disconnect removes the peer and stops reading.
        /// </summary>
        private void PumpPeer(Peer peer) {
            for (int attempt = 0; attempt < MaxEventsPerPeerPerFrame && _driver.IsCreated; attempt++) {
                var type = _driver.PopEventForConnection(peer.Connection, out var reader, out var pipeline);
                if (type == NetworkEvent.Type.Empty) return;
                if (type == NetworkEvent.Type.Connect) {
                    // Only the Client's Host entry from JoinAsync can be unconnected here, because
                    // accepted peers start connected.
                    if (!peer.Connected) {
                        peer.Connected = true;
                        IsConnected = true;
                        IsBusy = false;
                        Status = "Connected online · " + JoinCode;
                        _startupCompletion?.TrySetResult(true);
                        PeerConnected?.Invoke(peer.Id);
                        // PeerConnected handlers may call Leave, which clears _peers, so reading
                        // stops if this peer is gone.
                        if (!_peers.ContainsKey(peer.Id)) return;
                    }
                } else if (type == NetworkEvent.Type.Data) {
                    // Rejects data on any other pipeline, frames with no payload (8 bytes or
                    // fewer) or over 61,448 bytes, and peers over the receive rate; each frame
                    // counts toward the rate even when rejected.
                    if (!pipeline.Equals(_reliablePipeline) || reader.Length <= WireHeaderBytes ||
                        reader.Length > WireHeaderBytes + MaxPayloadBytes || !AllowReceive(peer, reader.Length)) {
                        RemovePeer(peer, "The peer sent invalid or excessive network data.");
                        return;
                    }
                    uint magic = reader.ReadUInt();
                    uint sequence = reader.ReadUInt();
                    // A wrong magic value means the sender's framing is incompatible, so the peer
                    // is disconnected.
                    if (magic != WireMagic) { RemovePeer(peer, "The peer uses an incompatible Valeguard network version."); return; }
                    // Serial-number comparison; stale or duplicate data is ignored.
                    if ((int)(sequence - peer.LastReceiveSequence) <= 0) continue;
                    // Only a positive cast difference reaches here: last 5 with sequence 5 gives 0
                    // and is skipped, while last 4294967295 with sequence 1 gives 2 and is
                    // accepted across the wraparound.
                    peer.LastReceiveSequence = sequence;
                    // The byte array must be owned by the receiving command/snapshot code; reader
                    // data is valid only for this event callback.
                    byte[] payload = new byte[reader.Length - WireHeaderBytes];
                    // Copies the bytes after the 8-byte header into an array sized exactly for
                    // them.
                    reader.ReadBytes(payload);
                    MessageReceived?.Invoke(peer.Id, payload);
                    // Stops if the handler removed or replaced this peer, because its connection
                    // must not be read further.
                    if (!_peers.TryGetValue(peer.Id, out Peer current) || !ReferenceEquals(current, peer)) return;
                } else if (type == NetworkEvent.Type.Disconnect) {
                    // On a Client, RemovePeer also disposes the driver, which ends the session.
                    RemovePeer(peer, IsHost ? "A commander disconnected." : "The host disconnected. This session has ended.");
                    return;
                }
            }
            // Never leave a busy peer undrained at the end of a frame.
            if (_driver.IsCreated && _driver.PopEventForConnection(peer.Connection, out _) != NetworkEvent.Type.Empty)
                RemovePeer(peer, "The peer sent too many network messages at once.");
        }

        /// <summary>
        /// Uses fixed, not sliding, one-second windows: the first call after a second has passed
        /// resets both counters, and the initial ReceiveWindowStart of 0 makes the first call reset
        /// too. For example, the 129th message in a window returns false.
        /// </summary>
        private bool AllowReceive(Peer peer, int bytes) {
            double now = Time.realtimeSinceStartupAsDouble;
            if (now - peer.ReceiveWindowStart >= 1) {
                peer.ReceiveWindowStart = now;
                peer.ReceivedBytes = 0;
                peer.ReceivedMessages = 0;
            }
            peer.ReceivedBytes += bytes;
            peer.ReceivedMessages++;
            return peer.ReceivedBytes <= MaxReceiveBytesPerSecond && peer.ReceivedMessages <= MaxReceiveMessagesPerSecond;
        }

        /// <summary>
        /// Sends at most four queued messages per frame, in order, and leaves the head in place
        /// when the driver cannot take it, so it is retried next frame.
        /// </summary>
        private void FlushPeer(Peer peer) {
            if (!peer.Connected) return;
            for (int attempt = 0; attempt < 4 && peer.Outgoing.Count > 0; attempt++) {
                PendingMessage message = peer.Outgoing.Peek();
                byte[] payload = message.Payload;
                // Breaking instead of skipping keeps later messages from overtaking the head.
                if (_driver.BeginSend(_reliablePipeline, peer.Connection, out var writer,
                        WireHeaderBytes + payload.Length) != 0) break;
                if (!writer.WriteUInt(WireMagic) || !writer.WriteUInt(message.Sequence) ||
                    !writer.WriteBytes(payload)) {
                    // Releases the buffer BeginSend reserved before the peer is dropped.
                    _driver.AbortSend(writer);
                    RemovePeer(peer, "The outgoing network message could not be encoded.");
                    return;
                }
                int sendResult = _driver.EndSend(writer);
                if (sendResult < 0) break; // Normally Busy/NotReady; retry on a following frame.
                // The message is dequeued only after EndSend accepted the frame, so QueuedBytes
                // and ordering match what the driver received.
                peer.Outgoing.Dequeue();
                peer.QueuedBytes -= payload.Length;
                peer.LastSendProgress = Time.realtimeSinceStartupAsDouble;
            }
            // Ten seconds with messages waiting and no accepted send counts as a stalled
            // connection.
            if (peer.Outgoing.Count > 0 && Time.realtimeSinceStartupAsDouble - peer.LastSendProgress > 10.0)
                RemovePeer(peer, "The connection stopped accepting data. Rejoin using the host’s code.");
        }

        /// <summary>
        /// A peer already gone from _peers is ignored, so repeat calls do nothing. On a Client, the
        /// Host is the only peer, so losing it fails any pending JoinAsync wait, clears the
        /// connection state and disposes the driver; a Host keeps running.
        /// </summary>
        private void RemovePeer(Peer peer, string reason) {
            if (!_peers.Remove(peer.Id)) return;
            if (_driver.IsCreated && peer.Connection.IsCreated) _driver.Disconnect(peer.Connection);
            peer.Outgoing.Clear();
            peer.QueuedBytes = 0;
            bool wasConnected = peer.Connected;
            peer.Connected = false;
            if (!IsHost) {
                _startupCompletion?.TrySetException(new InvalidOperationException(reason));
                IsConnected = false;
                IsBusy = false;
                Status = reason;
                if (_driver.IsCreated) _driver.Dispose();
            }
            // Raised last, so handlers see the peer already removed and, on a Client, the session
            // already down.
            if (wasConnected) PeerDisconnected?.Invoke(peer.Id);
        }

        /// <summary>
        /// Copies all peers into _peerScratch and returns how many are valid; entries past that
        /// count are stale and must be ignored.
        /// </summary>
        private int CopyPeers() {
            _peers.Values.CopyTo(_peerScratch, 0);
            return _peers.Count; // Array is pre-sized to MaxRemotePeers.
        }

        /// <summary>Cancels any active attempt/session and releases Unity Transport resources.</summary>
        public void Leave() {
            EnsureMainThread();
            StopSession("Not connected", true);
        }

        /// <summary>
        /// During startup this fails the pending wait and leaves logging and StopSession to the
        /// catch block of StartHostAsync or JoinAsync; otherwise it stops the session at once with
        /// PeerDisconnected events.
        /// </summary>
        private void FailTransport(string reason) {
            if (IsBusy && _startupCompletion != null) {
                _startupCompletion.TrySetException(new InvalidOperationException(reason));
                IsConnected = false;
                // Disposed now so Update stops pumping before the awaiting method's asynchronous
                // continuation runs.
                if (_driver.IsCreated) _driver.Dispose();
                Status = reason;
            } else {
                StopSession(reason, true);
            }
        }

        /// <summary>
        /// Central teardown for every exit path; it can be called repeatedly because each step
        /// checks for missing state.
        /// </summary>
        private void StopSession(string reason, bool notify) {
            _generation++; // Invalidates every pending authentication/join continuation.
            _sessionCancellation?.Cancel();
            _sessionCancellation?.Dispose();
            _sessionCancellation = null;
            // A pending StartHostAsync or JoinAsync wait ends here, and its catch block sees the
            // changed generation and reports cancellation only.
            _startupCompletion?.TrySetCanceled();
            _startupCompletion = null;
            // Ids are collected before clearing, so PeerDisconnected can be raised after all state
            // is reset and only for peers that had connected.
            List<int> removed = new List<int>();
            foreach (Peer peer in _peers.Values) {
                if (peer.Connected) removed.Add(peer.Id);
                if (_driver.IsCreated && peer.Connection.IsCreated) _driver.Disconnect(peer.Connection);
            }
            if (_driver.IsCreated) {
                // Give the disconnect event(s) one opportunity to leave before disposal.
                try { _driver.ScheduleFlushSend(default).Complete(); }
                finally { _driver.Dispose(); }
            }
            _peers.Clear();
            Array.Clear(_peerScratch, 0, _peerScratch.Length);
            IsConnected = false;
            IsHost = false;
            IsBusy = false;
            JoinCode = "";
            Status = reason;
            // Raised last, so handlers already see IsConnected false and an empty peer table;
            // notify is false on destruction and quit.
            if (notify) foreach (int id in removed) PeerDisconnected?.Invoke(id);
        }

        private void EnsureMainThread() {
            if (_mainThreadId != 0 && Thread.CurrentThread.ManagedThreadId != _mainThreadId)
                throw new InvalidOperationException("RelaySession must be accessed from Unity’s main thread.");
        }

        /// <summary>
        /// Throws OperationCanceledException for a cancelled token, a destroyed component or a
        /// newer generation, and InvalidOperationException when called off the main thread.
        /// </summary>
        private void EnsureCurrent(int generation, CancellationToken token) {
            token.ThrowIfCancellationRequested();
            EnsureMainThread();
            if (_destroyed || generation != _generation) throw new OperationCanceledException();
        }

        /// <summary>
        /// Races a service or startup task against a 30-second timer linked to the session token;
        /// cancelling the session completes the timer early, and EnsureCurrent then reports
        /// cancellation rather than a timeout.
        /// </summary>
        private async Task AwaitStep(Task task, int generation, CancellationToken token) {
            using var timerCancellation = CancellationTokenSource.CreateLinkedTokenSource(token);
            Task timer = Task.Delay(TimeSpan.FromSeconds(30), timerCancellation.Token);
            Task completed = await Task.WhenAny(task, timer);
            EnsureCurrent(generation, token);
            // Only a real 30-second expiry gets past the EnsureCurrent check above to this test.
            if (completed != task)
                throw new TimeoutException("The online connection timed out. Check your internet connection and try again.");
            timerCancellation.Cancel();
            // Awaiting the finished task rethrows its own exception, such as a
            // RelayServiceException, which FriendlyError maps later.
            await task;
            EnsureCurrent(generation, token);
        }

        /// <summary>
        /// Reuses the timeout and generation checks, then reads the result of the already finished
        /// task.
        /// </summary>
        private async Task<T> AwaitStep<T>(Task<T> task, int generation, CancellationToken token) {
            await AwaitStep((Task)task, generation, token);
            return await task;
        }

        /// <summary>
        /// Asynchronous continuations keep StartHostAsync and JoinAsync from resuming inline inside
        /// Update or PumpPeer when the completion is resolved there.
        /// </summary>
        private static TaskCompletionSource<bool> NewCompletion() =>
            new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>
        /// Returns the cached profile, else the value after the first --profile or -profile
        /// argument, else a random name: "vg" plus the first 12 hex digits of a new GUID, 14
        /// characters in all.
        /// </summary>
        private static string AuthenticationProfile() {
            if (s_AuthenticationProfile != null) return s_AuthenticationProfile;
            // A --profile override lets several local instances use separate anonymous credentials.
            string[] args = Environment.GetCommandLineArgs();
            for (int i = 0; i + 1 < args.Length; i++) {
                if (args[i] == "--profile" || args[i] == "-profile") {
                    string profile = args[i + 1];
                    // An invalid value throws ArgumentException inside AuthenticateAsync, and
                    // FriendlyError passes its message through unchanged.
                    if (profile.Length == 0 || profile.Length > 30)
                        throw new ArgumentException("The --profile value must contain 1–30 letters, digits or hyphens.");
                    foreach (char character in profile)
                        if (!IsAsciiLetterOrDigit(character) && character != '-')
                            throw new ArgumentException("The --profile value may contain only letters, digits and hyphens.");
                    s_AuthenticationProfile = profile;
                    return profile;
                }
            }
            s_AuthenticationProfile = "vg" + Guid.NewGuid().ToString("N").Substring(0, 12);
            return s_AuthenticationProfile;
        }

        /// <summary>
        /// Tests ASCII ranges only, so accented and other non-ASCII letters are rejected.
        /// </summary>
        private static bool IsAsciiLetterOrDigit(char c) =>
            c >= 'A' && c <= 'Z' || c >= 'a' && c <= 'z' || c >= '0' && c <= '9';

        private static bool OnlyLettersAndDigits(string value) {
            foreach (char c in value) if (!IsAsciiLetterOrDigit(c)) return false;
            return true;
        }

        /// <summary>
        /// Trims, drops control characters and angle brackets, and keeps at most 20 characters; for
        /// example "  &lt;b&gt;Ann&lt;/b&gt; " becomes "bAnn/b", and an empty result falls back to
        /// "Commander".
        /// </summary>
        private static string CleanName(string value) {
            value = (value ?? "").Trim();
            var clean = new StringBuilder(20);
            foreach (char c in value) {
                if (!char.IsControl(c) && c != '<' && c != '>' && clean.Length < 20) clean.Append(c);
            }
            return clean.Length == 0 ? "Commander" : clean.ToString();
        }

        /// <summary>
        /// Builds a chain of exception type names, outermost first, and appends the service error
        /// code wherever a RequestFailedException appears. Status still names the step in progress,
        /// because StopSession runs only afterwards.
        /// </summary>
        private void LogConnectionFailure(Exception error, bool joining) {
            var chain = new StringBuilder();
            for (Exception current = error; current != null; current = current.InnerException) {
                if (chain.Length > 0) chain.Append(" -> ");
                chain.Append(current.GetType().Name);
                if (current is RequestFailedException request) chain.Append(" code=").Append(request.ErrorCode);
            }
            // Preserve Unity's stack trace and the exact service exception chain in test logs.
            Debug.LogWarning("VALEGUARD_ONLINE_FAILED " + (joining ? "join" : "host") + " / " +
                Status + " / " + chain + "\n" + error.StackTrace, this);
        }

        /// <summary>
        /// Maps an exception to a player-facing message; the code's own Timeout, InvalidOperation
        /// and Argument messages are shown unchanged, and the Relay and sign-in cases are checked
        /// before the general request-failure case.
        /// </summary>
        private static string FriendlyError(Exception error, bool joining) {
            if (error is ServicesInitializationException)
                return "Unity online services could not initialize. Please try connecting again.";
            // This also catches ObjectDisposedException, which derives from
            // InvalidOperationException.
            if (error is TimeoutException or InvalidOperationException or ArgumentException)
                return error.Message;
            if (error is RelayServiceException relay) {
                return (joining
                    ? "Could not join that Relay room. Check the code; the room may be full, closed or expired."
                    : "Unity Relay could not create the room. Check that Relay is enabled for the linked Cloud project.") +
                    " Service code: " + relay.ErrorCode + ".";
            }
            if (error is AuthenticationException authentication) {
                return "Unity anonymous sign-in failed. Check the project's Authentication settings and internet connection. Service code: " + authentication.ErrorCode + ".";
            }
            if (error is RequestFailedException service) {
                return "Unity Services could not complete the request. Check the linked Cloud project, enabled services and internet connection. Service code: " + service.ErrorCode + ".";
            }
            return "Online connection failed (" + error.GetType().Name + "). Check your internet connection and Unity Cloud setup, then try again.";
        }

        /// <summary>
        /// Disabling the component ends any session and raises PeerDisconnected for connected
        /// peers.
        /// </summary>
        private void OnDisable() { if (!_destroyed) StopSession("Not connected", true); }
        /// <summary>
        /// Setting _destroyed first makes BeginSession throw and any pending async step abort
        /// through EnsureCurrent.
        /// </summary>
        private void OnDestroy() { _destroyed = true; StopSession("Not connected", false); }
        private void OnApplicationQuit() { StopSession("Not connected", false); }

        /// <summary>
        /// Per-connection state: receive-side sequence and rate counters, plus an ordered send
        /// queue whose byte total and last progress time the send methods and FlushPeer keep in
        /// step.
        /// </summary>
        private sealed class Peer {
            public int Id;
            public NetworkConnection Connection;
            public bool Connected;
            /// <summary>
            /// Starts at 0, so the sender's first sequence, 1, compares as newer.
            /// </summary>
            public uint LastReceiveSequence;
            public readonly Queue<PendingMessage> Outgoing = new Queue<PendingMessage>();
            /// <summary>
            /// Starts at 1 and wraps as a uint, which the receiver's serial comparison tolerates.
            /// </summary>
            public uint NextSendSequence = 1;
            public int QueuedBytes;
            /// <summary>
            /// Realtime of the last accepted send, or of enqueueing into an empty queue; FlushPeer
            /// drops the peer after 10 seconds without progress.
            /// </summary>
            public double LastSendProgress;
            public double ReceiveWindowStart;
            public int ReceivedBytes;
            public int ReceivedMessages;
        }

        /// <summary>
        /// One queued outgoing frame; its sequence is assigned when it is queued, so a retried send
        /// keeps its number.
        /// </summary>
        private sealed class PendingMessage {
            public uint Sequence;
            public byte[] Payload;
        }
    }
}
