using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using UnityEngine;

namespace Pritanor {
    /// <summary>
    /// Joins the relay session to the council and the battle for online co-op. Ten times a second
    /// the host sends the council's snapshot if it changed and, while a wave runs (and once as it
    /// ends), the battle's snapshot. A client applies them, its battle running as a replica, and
    /// buffers the battle's actors for its presentation. A client joins with its name and is seated
    /// at the council as the commander with its peer id; it sends its own commander's orders, which
    /// the host runs and answers with the result and then the council. A message is one tag byte
    /// followed by the snapshot's or order's JSON, Deflate-compressed; any other message is refused.
    /// </summary>
    public sealed class OnlineCoordinator {
        const byte CouncilTag = 1, BattleTag = 2, OrderTag = 3, AnswerTag = 4;
        const float SendInterval = 0.1f;
        /// <summary>A client's first order, carrying the name it joined with; answered once it is seated.</summary>
        const string JoinOrder = "Join";

        readonly RelaySession relay;
        readonly CouncilModel council;
        readonly BattleSimulation battle;
        string sentCouncil;
        bool sentRunning;
        float nextSend;
        // The host's seat changes waiting for the council, by peer id: the name a client joined with, or null when it left.
        readonly Dictionary<int, string> seating = new Dictionary<int, string>();
        readonly bool[] seated = new bool[CouncilModel.MaxPlayers];

        public OnlineCoordinator(RelaySession relay, CouncilModel council, BattleSimulation battle) {
            this.relay = relay; this.council = council; this.battle = battle;
            relay.MessageReceived += Receive;
            // A commander who joins gets the whole council with the next send; a client introduces itself to the host.
            relay.PeerConnected += peer => { sentCouncil = null; if (!IsHost) relay.SendToPeer(peer, Pack(OrderTag, JsonUtility.ToJson(new CouncilOrder { Name = JoinOrder, Message = relay.DisplayName }))); };
            relay.PeerDisconnected += peer => { if (!IsHost) return; if (seated[peer]) seating[peer] = null; else seating.Remove(peer); seated[peer] = false; };
        }

        public bool Started => relay.IsConnected;
        public bool IsHost => relay.IsHost;
        public ReplicaPresentationBuffer Presentation { get; } = new ReplicaPresentationBuffer();
        /// <summary>On a client, the host's answer to its last order.</summary>
        public CouncilOrder LastAnswer { get; private set; }
        /// <summary>Raised on a client when the host has seated it, with its commander.</summary>
        public event Action<int> Seated;

        /// <summary>
        /// A client's order for its own commander: a CouncilModel order's name and arguments (UpgradeGarrison without
        /// the outposts, which are the host's). False when it could not be sent; the host's answer arrives later.
        /// </summary>
        public bool Order(string name, int player, params object[] arguments) =>
            Started && !IsHost && relay.SendToPeer(0, Pack(OrderTag, JsonUtility.ToJson(new CouncilOrder { Name = name, Player = player, Arguments = Array.ConvertAll(arguments, Convert.ToSingle) })));

        /// <summary>Each frame, after the battle's tick.</summary>
        public void Update() {
            battle.Replica = Started && !IsHost;
            if (council.Phase == Phase.Council) {
                foreach (KeyValuePair<int, string> seat in seating) {
                    bool joined = seat.Value != null;
                    seated[seat.Key] = council.SetPlayerActive(seat.Key, joined, seat.Value) && joined;
                    if (seated[seat.Key]) Answer(seat.Key, new CouncilOrder { Name = JoinOrder, Player = seat.Key, Result = 1 });
                }
                seating.Clear();
            }
            if (!Started || !IsHost || relay.ConnectedPeerCount == 0 || Time.unscaledTime < nextSend) return;
            nextSend += SendInterval;
            if (nextSend <= Time.unscaledTime) nextSend = Time.unscaledTime + SendInterval;
            string councilJson = JsonUtility.ToJson(council.ExportSnapshot());
            if (councilJson != sentCouncil) { sentCouncil = councilJson; Send(CouncilTag, councilJson); }
            if (battle.Running || sentRunning) { sentRunning = battle.Running; Send(BattleTag, JsonUtility.ToJson(battle.ExportSnapshot())); }
        }

        void Send(byte tag, string json) {
            byte[] message = Pack(tag, json);
            if (message.Length > RelaySession.MaxPayloadBytes) { Debug.LogWarning("Online: a snapshot of " + message.Length + " bytes exceeds the relay's limit and was not sent."); return; }
            relay.Broadcast(message);
        }

        static byte[] Pack(byte tag, string json) {
            var message = new MemoryStream();
            message.WriteByte(tag);
            using (var deflate = new DeflateStream(message, CompressionLevel.Optimal, true)) deflate.Write(Encoding.UTF8.GetBytes(json));
            return message.ToArray();
        }

        void Receive(int peer, byte[] payload) {
            byte tag = payload[0];
            string refusal = "unknown tag " + tag;
            try {
                if (IsHost ? tag == OrderTag : tag == CouncilTag || tag == BattleTag || tag == AnswerTag) {
                    string json;
                    using (var text = new StreamReader(new DeflateStream(new MemoryStream(payload, 1, payload.Length - 1), CompressionMode.Decompress), Encoding.UTF8)) json = text.ReadToEnd();
                    if (tag == OrderTag) refusal = Obey(peer, JsonUtility.FromJson<CouncilOrder>(json));
                    else if (tag == AnswerTag) refusal = Answered(JsonUtility.FromJson<CouncilOrder>(json));
                    else refusal = (tag == CouncilTag ? council.ApplySnapshot(JsonUtility.FromJson<CouncilSnapshot>(json)) : ApplyBattle(JsonUtility.FromJson<BattleSnapshot>(json))) ? null : "invalid snapshot";
                    if (refusal == null) return;
                }
            } catch (Exception error) { refusal = error.GetType().Name; }
            Debug.LogWarning("Online: refused a malformed message from " + (IsHost ? "commander " + peer : "the host") + " (" + refusal + ").");
        }

        // The host runs a client's order for that client's own seat, then answers it and sends the council.
        string Obey(int peer, CouncilOrder order) {
            if (order.Name == JoinOrder) { seating[peer] = order.Message ?? ""; return null; }
            if (!seated[peer]) return "an order from a peer that has no seat";
            if (order.Player != peer) return "an order for commander " + order.Player;
            order.Result = Run(peer, order.Name, order.Arguments);
            Answer(peer, order);
            return null;
        }

        void Answer(int peer, CouncilOrder order) {
            order.Message = council.LastMessage;
            relay.SendBatchToPeer(peer, new[] { Pack(AnswerTag, JsonUtility.ToJson(order)), Pack(CouncilTag, JsonUtility.ToJson(council.ExportSnapshot())) });
        }

        int Run(int player, string name, float[] a) => name == "PurchaseFusionStar" ? council.PurchaseFusionStar(player, (UnitKind)a[0], a.Length > 1 ? (int)a[1] : 1) : name switch {
            "Buy" => council.Buy(player, (int)a[0]),
            "Reroll" => council.Reroll(player),
            "ToggleLock" => council.ToggleLock(player),
            "BuyXp" => council.BuyXp(player),
            "Sell" => council.Sell(player, (int)a[0]),
            "PlaceFlag" => council.PlaceFlag(player, a[0], a[1]),
            "Deploy" => council.Deploy(player, (int)a[0], (int)a[1]),
            "DeployAt" => council.DeployAt(player, (int)a[0], a[1], a[2], a[3]),
            "BenchSquad" => council.BenchSquad(player, (int)a[0]),
            "ReserveSquad" => council.ReserveSquad(player, (int)a[0]),
            "SwapReserve" => council.SwapReserve(player, (int)a[0], (int)a[1]),
            "SetTargetPriority" => council.SetTargetPriority(player, (int)a[0], (TargetPriority)a[1]),
            "ToggleReady" => council.ToggleReady(player),
            "ToggleContractConsent" => council.ToggleContractConsent(player),
            "ClaimContractReward" => council.ClaimContractReward(player),
            "UpgradeGarrison" => council.UpgradeGarrison(player, battle.Outposts, (int)a[0], (int)a[1]),
            _ => throw new InvalidOperationException("unknown order " + name)
        } ? 1 : 0;

        string Answered(CouncilOrder answer) {
            if (answer.Name == null) return "an answer without its order";
            LastAnswer = answer;
            if (answer.Name == JoinOrder) Seated?.Invoke(answer.Player);
            return null;
        }

        bool ApplyBattle(BattleSnapshot snapshot) {
            if (!battle.ApplySnapshot(snapshot)) return false;
            Presentation.Add(Time.unscaledTime, snapshot);
            return true;
        }
    }
}
