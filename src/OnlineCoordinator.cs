using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using UnityEngine;

namespace Pritanor {
    /// <summary>
    /// Joins the relay session to the council and the battle for online co-op. Ten times a second
    /// the host sends the council's snapshot if it changed and, while a wave runs (and once as it
    /// ends), the battle's snapshot. A client applies them, its battle running as a replica, and
    /// buffers the battle's actors for its presentation. A message is one tag byte followed by the
    /// snapshot's JSON, Deflate-compressed; any other message is refused.
    /// </summary>
    public sealed class OnlineCoordinator {
        const byte CouncilTag = 1, BattleTag = 2;
        const float SendInterval = 0.1f;

        readonly RelaySession relay;
        readonly CouncilModel council;
        readonly BattleSimulation battle;
        string sentCouncil;
        bool sentRunning;
        float nextSend;

        public OnlineCoordinator(RelaySession relay, CouncilModel council, BattleSimulation battle) {
            this.relay = relay; this.council = council; this.battle = battle;
            relay.MessageReceived += Receive;
            // A commander who joins gets the whole council with the next send.
            relay.PeerConnected += peer => sentCouncil = null;
        }

        public bool Started => relay.IsConnected;
        public bool IsHost => relay.IsHost;
        public ReplicaPresentationBuffer Presentation { get; } = new ReplicaPresentationBuffer();

        /// <summary>Each frame, after the battle's tick.</summary>
        public void Update() {
            battle.Replica = Started && !IsHost;
            if (!Started || !IsHost || relay.ConnectedPeerCount == 0 || Time.unscaledTime < nextSend) return;
            nextSend += SendInterval;
            if (nextSend <= Time.unscaledTime) nextSend = Time.unscaledTime + SendInterval;
            string councilJson = JsonUtility.ToJson(council.ExportSnapshot());
            if (councilJson != sentCouncil) { sentCouncil = councilJson; Send(CouncilTag, councilJson); }
            if (battle.Running || sentRunning) { sentRunning = battle.Running; Send(BattleTag, JsonUtility.ToJson(battle.ExportSnapshot())); }
        }

        void Send(byte tag, string json) {
            var message = new MemoryStream();
            message.WriteByte(tag);
            using (var deflate = new DeflateStream(message, CompressionLevel.Optimal, true)) deflate.Write(Encoding.UTF8.GetBytes(json));
            if (message.Length > RelaySession.MaxPayloadBytes) { Debug.LogWarning("Online: a snapshot of " + message.Length + " bytes exceeds the relay's limit and was not sent."); return; }
            relay.Broadcast(message.ToArray());
        }

        void Receive(int peer, byte[] payload) {
            if (IsHost) return;
            string refusal = "unknown tag " + payload[0];
            try {
                if (payload[0] == CouncilTag || payload[0] == BattleTag) {
                    string json;
                    using (var text = new StreamReader(new DeflateStream(new MemoryStream(payload, 1, payload.Length - 1), CompressionMode.Decompress), Encoding.UTF8)) json = text.ReadToEnd();
                    bool applied = payload[0] == CouncilTag ? council.ApplySnapshot(JsonUtility.FromJson<CouncilSnapshot>(json)) : ApplyBattle(JsonUtility.FromJson<BattleSnapshot>(json));
                    if (applied) return;
                    refusal = "invalid snapshot";
                }
            } catch (Exception error) { refusal = error.GetType().Name; }
            Debug.LogWarning("Online: refused a malformed message from the host (" + refusal + ").");
        }

        bool ApplyBattle(BattleSnapshot snapshot) {
            if (!battle.ApplySnapshot(snapshot)) return false;
            Presentation.Add(Time.unscaledTime, snapshot);
            return true;
        }
    }
}
