/*
 * Drives RelaySession components directly: hosting, joining by code, delivery order, room size,
 * refusals, payload and rate limits, and cancellation. InScene gives each test a fresh scene with
 * a linked project id. Pump steps frames in real time until a task finishes, and Finish and
 * Refusal unwrap the task's result or its expected exception. Pair builds a host with one joined
 * client for tests that only need an open channel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using Xunit;

namespace Pritanor.Tests {
    /// <summary>Job 12: RelaySession components on the stand-in engine, relay and transport, driven frame by frame.</summary>
    public class RelaySessionTests {
        // Runs the body in a fresh scene whose main thread is this test's thread, with a linked cloud project.
        static void InScene(Action body) {
            var previous = SynchronizationContext.Current;
            Environment.SetEnvironmentVariable("VALEGUARD_CLOUD_PROJECT_ID", "6f1e0c8a-2b7d-4e59-9a3c-0d4b8e7f1a26");
            // The engine is reset both before and after the body, so neither this test nor the
            // next one sees leftover sessions.
            try { StandInEngine.Reset(); body(); }
            finally { StandInEngine.Reset(); SynchronizationContext.SetSynchronizationContext(previous); }
        }

        static RelaySession Session(string name) => new GameObject(name).AddComponent<RelaySession>();

        /// <summary>
        /// Each frame advances 0.02 seconds, so 50 frames make one second.
        /// </summary>
        static void Frames(int count) { for (int i = 0; i < count; i++) StandInEngine.Frame(0.02f); }

        // Service steps resume through the thread pool and then the main thread, so frames are paced in real time.
        static Task Pump(Task task) {
            for (int i = 0; i < 250 && !task.IsCompleted; i++) {
                StandInEngine.Frame(0.02f);
                if (!task.IsCompleted) Thread.Sleep(10);
            }
            Assert.True(task.IsCompleted, "the attempt did not finish within 250 frames");
            return task;
        }

        /// <summary>
        /// Pump returns the same task it was given, so casting back to Task&lt;T&gt; is valid.
        /// </summary>
        static T Finish<T>(Task<T> task) => ((Task<T>)Pump(task)).GetAwaiter().GetResult();
        static void Finish(Task task) => Pump(task).GetAwaiter().GetResult();
        /// <summary>
        /// The exception must be exactly TException. Its message is returned so callers can check
        /// the wording.
        /// </summary>
        static string Refusal<TException>(Task task) where TException : Exception =>
            Assert.IsType<TException>(Record.Exception(() => Pump(task).GetAwaiter().GetResult())).Message;

        static (RelaySession host, RelaySession client) Pair() {
            RelaySession host = Session("Host"), client = Session("Client");
            Finish(client.JoinAsync(Finish(host.StartHostAsync("Aria")), "Bren"));
            return (host, client);
        }

        [Fact]
        public void HostAndClientExchangeOrderedMessagesAndLeavingDisconnects() => InScene(() => {
            RelaySession host = Session("Host"), client = Session("Client");
            var atHost = new List<(int, byte[])>();
            var atClient = new List<(int, byte[])>();
            var connected = new List<int>();
            var disconnected = new List<int>();
            host.MessageReceived += (id, data) => atHost.Add((id, data));
            client.MessageReceived += (id, data) => atClient.Add((id, data));
            host.PeerConnected += connected.Add;
            host.PeerDisconnected += disconnected.Add;

            string code = Finish(host.StartHostAsync("Aria"));
            Assert.Matches("^[A-Z0-9]{4,12}$", code);
            Assert.True(host.IsHost && host.IsConnected && !host.IsBusy);
            Assert.False(string.IsNullOrEmpty(host.PlayerId));
            // Surrounding spaces and lower case still join, and JoinCode holds the code in upper
            // case.
            Finish(client.JoinAsync(" " + code.ToLowerInvariant() + " ", "Bren"));
            Assert.True(client.IsConnected && !client.IsHost);
            Assert.Equal(code, client.JoinCode);
            // The first client gets peer id 1; the host is 0.
            Assert.Equal(new[] { 1 }, connected);

            // The full payload repeats i × 7 modulo 256, so any reordered or truncated bytes would
            // fail the comparison.
            byte[] full = Enumerable.Range(0, RelaySession.MaxPayloadBytes).Select(i => (byte)(i * 7)).ToArray();
            byte[] one = { 1 }, two = { 2, 3 }, nine = { 9 };
            Assert.True(client.SendToPeer(0, one));
            Assert.True(client.SendBatchToPeer(0, new[] { full, two }));
            Assert.True(host.SendToPeer(1, nine));
            host.Broadcast(full);
            one[0] = 99; // Queued payloads are copies.
            Frames(4);
            // The host receives the client's three payloads in the order they were sent, each
            // under sender id 1, including the batch split into its parts.
            Assert.Equal(new[] { (1, new byte[] { 1 }), (1, full), (1, two) }, atHost);
            Assert.Equal(new[] { (0, nine), (0, full) }, atClient);

            var hostLost = new List<int>();
            client.PeerDisconnected += hostLost.Add;
            client.Leave();
            Frames(2);
            Assert.Equal(new[] { 0 }, hostLost);
            // The host keeps its room open after its only client leaves.
            Assert.Equal(new[] { 1 }, disconnected);
            Assert.Equal(0, host.ConnectedPeerCount);
            Assert.True(host.IsConnected);
        });

        [Fact]
        public void RoomHoldsThreeClientsAndClosesWithItsHost() => InScene(() => {
            RelaySession host = Session("Host");
            var connected = new List<int>();
            host.PeerConnected += connected.Add;
            string code = Finish(host.StartHostAsync("Aria"));
            var clients = Enumerable.Range(0, 3).Select(i => Session("Client" + i)).ToArray();
            foreach (RelaySession client in clients) Finish(client.JoinAsync(code, "C"));
            // Three joins take ids 1, 2 and 3.
            Assert.Equal(new[] { 1, 2, 3 }, connected);

            RelaySession late = Session("Late");
            // A fourth client is refused, so a room holds the host and three clients.
            Refusal<InvalidOperationException>(late.JoinAsync(code, "Late"));
            Frames(2);
            Assert.False(late.IsConnected);
            Assert.Equal(3, host.ConnectedPeerCount);

            // A freed place is taken again under the lowest free id.
            clients[1].Leave();
            Frames(2);
            Finish(late.JoinAsync(code, "Late"));
            Assert.Equal(new[] { 1, 2, 3, 2 }, connected);

            var hostLost = new List<int>();
            foreach (RelaySession client in new[] { clients[0], clients[2], late }) client.PeerDisconnected += hostLost.Add;
            // Closing the host's room disconnects every client from peer 0.
            host.Leave();
            Frames(2);
            Assert.Equal(new[] { 0, 0, 0 }, hostLost);
            Assert.False(late.IsConnected);
            Assert.Equal("The host disconnected. This session has ended.", late.Status);
            // The closed room's code no longer joins.
            Assert.StartsWith("Could not join that Relay room.", Refusal<InvalidOperationException>(late.JoinAsync(code, "Late")));
        });

        [Fact]
        public void BadCodesAndAnUnlinkedProjectAreRefused() => InScene(() => {
            RelaySession client = Session("Client");
            // "ab1" has three characters, "AB-CD12" contains a hyphen and "ABCDEFGHJKLMN" has
            // thirteen, so each fails the 4-12 letters-and-digits rule.
            foreach (string code in new[] { "ab1", "AB-CD12", "ABCDEFGHJKLMN" }) {
                // Refused at once, before the session starts or any service is asked.
                Task attempt = client.JoinAsync(code, "C");
                // The returned task has already faulted when JoinAsync returns.
                Assert.IsType<ArgumentException>(attempt.Exception.InnerException);
                Assert.Equal("Not connected", client.Status);
                Assert.False(client.IsBusy);
            }
            // A well-formed code that no room uses comes back with the service code in the
            // message.
            Assert.Equal("Could not join that Relay room. Check the code; the room may be full, closed or expired. Service code: 404.",
                Refusal<InvalidOperationException>(client.JoinAsync("UNKNOWN1", "C")));

            Environment.SetEnvironmentVariable("VALEGUARD_CLOUD_PROJECT_ID", null);
            Assert.StartsWith("Online play needs a linked Unity Cloud project.",
                Refusal<InvalidOperationException>(Session("Host").StartHostAsync("Aria")));
        });

        [Fact]
        public void PayloadSizeQueueAndReceiveLimitsHold() => InScene(() => {
            var (host, client) = Pair();
            var received = new List<byte[]>();
            host.MessageReceived += (id, data) => received.Add(data);
            // Empty or oversized payloads, a null entry in a batch and an empty batch throw. Peer
            // 2 does not exist, so that send returns false.
            Assert.Throws<ArgumentException>(() => client.SendToPeer(0, new byte[0]));
            Assert.Throws<ArgumentException>(() => client.SendToPeer(0, new byte[RelaySession.MaxPayloadBytes + 1]));
            Assert.Throws<ArgumentException>(() => client.SendBatchToPeer(0, new[] { new byte[1], null }));
            Assert.Throws<ArgumentException>(() => client.SendBatchToPeer(0, new byte[0][]));
            Assert.False(client.SendToPeer(2, new byte[1]));

            // Twelve full payloads fill the byte queue; a batch is queued whole or not at all.
            byte[] full = new byte[RelaySession.MaxPayloadBytes];
            // Twelve full payloads are accepted, and a thirteenth is refused.
            for (int i = 0; i < 12; i++) Assert.True(client.SendToPeer(0, full));
            Assert.False(client.SendToPeer(0, full));
            byte[][] small = Enumerable.Range(1, 5).Select(i => new[] { (byte)i }).ToArray();
            // Five one-byte payloads do not fit, so the batch is refused whole. Four fit, after
            // which a single one is refused.
            Assert.False(client.SendBatchToPeer(0, small));
            Assert.True(client.SendBatchToPeer(0, small.Take(4).ToList()));
            Assert.False(client.SendToPeer(0, small[4]));
            Frames(6);
            // All 16 accepted payloads arrive, with the four small ones last.
            Assert.Equal(16, received.Count);
            Assert.Equal(small.Take(4), received.Skip(12));

            // More than 128 messages within a second drops the sender.
            var dropped = new List<int>();
            host.PeerDisconnected += dropped.Add;
            // Four messages per frame for 40 frames makes 160 messages over 0.8 seconds of frame
            // time, more than 128 in a second.
            for (int frame = 0; frame < 40; frame++) {
                for (int i = 0; i < 4; i++) client.SendToPeer(0, small[0]);
                Frames(1);
            }
            Assert.Equal(new[] { 1 }, dropped);
            // The host drops the client, and the client reports the session as ended.
            Assert.Equal("The host disconnected. This session has ended.", client.Status);
        });

        [Fact]
        public void CancelledAndOverlappingAttemptsEndCleanly() => InScene(() => {
            RelaySession host = Session("Host");
            Task first = host.StartHostAsync("Aria");
            // A second attempt while one is pending is refused.
            Assert.Equal("Leave the current room before starting another connection.",
                Refusal<InvalidOperationException>(host.StartHostAsync("Aria")));
            host.Leave();
            // Leaving cancels the pending host attempt and puts the session back to Not connected.
            Refusal<OperationCanceledException>(first);
            Assert.False(host.IsBusy || host.IsConnected);
            Assert.Equal("Not connected", host.Status);

            string code = Finish(host.StartHostAsync("Aria"));
            RelaySession client = Session("Client");
            Task join = client.JoinAsync(code, "Bren");
            UnityEngine.Object.Destroy(client.gameObject);
            // Destroying the joining session's object cancels its join.
            Refusal<OperationCanceledException>(join);
            Frames(2);
            Assert.Equal(0, host.ConnectedPeerCount);
            // The room still accepts a new client after the cancelled join.
            Finish(Session("Other").JoinAsync(code, "Cai"));
        });
    }
}
