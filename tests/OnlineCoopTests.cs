/*
 * Runs a host game and a client game side by side in one scene, joins them through the relay and
 * steps frames until the client mirrors the host. InScene starts the host, joins the client with
 * the returned code and waits until the client is seated as commander 1 before running a test
 * body. Afterwards it resets the engine and restores the synchronization context. The tests check
 * council replication, refusal of malformed messages, interpolated enemy drawing on a replica that
 * resolves nothing, and orders a client gives for its own commander.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using Xunit;

namespace Pritanor.Tests {
    /// <summary>Job 13: a host game and a client game in one scene, joined through the stand-in relay, driven frame by frame.</summary>
    public class OnlineCoopTests {
        static void InScene(Action<ValeguardGame, ValeguardGame> body) {
            // The current context is saved so the finally block can restore it, whatever the scene
            // has installed.
            var previous = SynchronizationContext.Current;
            // The relay refuses to host without a linked project id, so one is set before either
            // game is built.
            Environment.SetEnvironmentVariable("VALEGUARD_CLOUD_PROJECT_ID", "6f1e0c8a-2b7d-4e59-9a3c-0d4b8e7f1a26");
            try {
                StandInEngine.Reset();
                ValeguardGame host = new GameObject("Host").AddComponent<ValeguardGame>(), client = new GameObject("Client").AddComponent<ValeguardGame>();
                GameHarness.Frames(1);
                string code = Finish(host.Relay.StartHostAsync("Aria"));
                Finish(client.Relay.JoinAsync(code, "Bren"));
                Assert.True(host.Online.Started && host.Online.IsHost && client.Online.Started && !client.Online.IsHost);
                // Seating can take several frames after the join finishes, so this waits up to 30
                // frames.
                Assert.True(GameHarness.RunUntil(() => client.LocalCommander == 1, 30), "the client was not seated");
                body(host, client);
            } finally { StandInEngine.Reset(); SynchronizationContext.SetSynchronizationContext(previous); }
        }

        // Service steps resume through the thread pool and then the main thread, so frames are paced in real time.
        static T Finish<T>(Task<T> task) { Pump(task); return task.GetAwaiter().GetResult(); }
        static void Finish(Task task) { Pump(task); task.GetAwaiter().GetResult(); }
        static void Pump(Task task) {
            // Up to 250 frames with a 10 ms sleep between them give an attempt roughly 2.5 seconds
            // of real time.
            for (int i = 0; i < 250 && !task.IsCompleted; i++) { GameHarness.Frames(1); if (!task.IsCompleted) Thread.Sleep(10); }
            Assert.True(task.IsCompleted, "the relay attempt did not finish");
        }

        // The council but its last message, which a refused snapshot rewrites.
        static string State(CouncilModel council) { CouncilSnapshot snapshot = council.ExportSnapshot(); snapshot.LastMessage = null; return JsonUtility.ToJson(snapshot); }

        /// <summary>
        /// A message is one tag byte followed by the JSON compressed with raw Deflate. Disposing
        /// the Deflate stream flushes its last block, and leaveOpen true keeps the MemoryStream
        /// readable after that.
        /// </summary>
        static byte[] Message(byte tag, string json) {
            var message = new MemoryStream();
            message.WriteByte(tag);
            using (var deflate = new DeflateStream(message, CompressionLevel.Fastest, true)) deflate.Write(Encoding.UTF8.GetBytes(json));
            return message.ToArray();
        }

        // The battle as a replica holds it; effects alone go on ageing there.
        static string Held(BattleSimulation battle) { BattleSnapshot snapshot = battle.ExportSnapshot(); snapshot.Effects = null; return JsonUtility.ToJson(snapshot); }

        [Fact]
        public void HostsPurchaseAndFlagReachTheClientAndMalformedMessagesAreRefused() => InScene((host, client) => {
            CouncilModel council = host.Council;
            CommanderState aria = council.Players[0];
            Assert.True(council.Buy(0, 0));
            Assert.True(council.PlaceFlag(0, aria.HomeX + 10f, aria.HomeZ - 5f));
            // Replication has finished once the client's council serializes the same as the
            // host's.
            Assert.True(GameHarness.RunUntil(() => State(client.Council) == State(council), 30));
            Assert.Equal(aria.Squads[0].Kind, Assert.Single(client.Council.Players[0].Squads).Kind);
            Assert.Equal(aria.HomeZ - 5f, client.Council.Players[0].RallyZ);

            // Both replicas are recorded so that unchanged values afterwards prove the bad
            // messages had no effect.
            string councilState = State(client.Council), battleState = Held(client.Battle);
            // Console output is captured so the refusal warnings can be counted.
            var log = new StringWriter(); TextWriter console = Console.Out; Console.SetOut(log);
            try {
                host.Relay.Broadcast(new byte[] { 7, 1, 2, 3 });            // unknown tag
                host.Relay.Broadcast(new byte[] { 1, 0xFF, 0xFF, 0xFF });   // not Deflate
                host.Relay.Broadcast(Message(2, "{\"Enemies\": 3"));      // not JSON
                host.Relay.Broadcast(Message(2, "{\"Elapsed\": 5}"));     // a battle without its parts
                host.Relay.Broadcast(Message(1, "null"));                    // no council
                GameHarness.Frames(3);
            } finally { Console.SetOut(console); }
            // Each of the five messages logs exactly one refusal.
            Assert.Equal(5, log.ToString().Split("refused a malformed message").Length - 1);
            Assert.Equal(councilState, State(client.Council));
            Assert.Equal(battleState, Held(client.Battle));
            // The malformed traffic does not end the client's session.
            Assert.True(client.Online.Started);
        });

        [Fact]
        public void ClientDrawsTheHostsWaveAtInterpolatedPositionsWhileItsReplicaResolvesNothing() => InScene((host, client) => {
            CouncilModel council = host.Council;
            CommanderState aria = council.Players[0];
            Assert.True(council.PlaceFlag(0, aria.HomeX, aria.HomeZ));
            Assert.True(council.DebugGrantUnit(0, UnitKind.Ranger, 1));
            Assert.True(council.Deploy(0, aria.Squads[0].Id, 0));
            foreach (CommanderState p in council.Players) if (p.IsActive) Assert.True(council.ToggleReady(p.Id));
            // The loop waits until the host has more than five enemies alive and the client has
            // received some.
            Assert.True(GameHarness.RunUntil(() => host.Battle.AliveCount > 5 && client.Battle.Enemies.Count > 0, 500, .1f));
            Assert.True(client.Battle.Replica && !host.Battle.Replica);

            // The host's path of each enemy, frame by frame, against the clock the client shows.
            var path = new List<(float Clock, Dictionary<int, Vector3> At)>();
            int checks = 0;
            for (int frame = 0; frame < 30; frame++) {
                GameHarness.Frames(1);
                // Each frame records the host's clock and the position of every living enemy.
                path.Add((host.Battle.Elapsed, host.Battle.Enemies.Where(e => e.Alive).ToDictionary(e => e.Id, e => e.Position)));
                float shown = client.Online.Presentation.Elapsed(Time.unscaledTime);
                // The client draws behind the host, so the shown time is always earlier than the
                // host's latest time.
                Assert.True(shown < host.Battle.Elapsed);
                int next = path.FindIndex(p => p.Clock >= shown);
                // An index below 1 means no earlier recorded frame brackets the shown time yet.
                if (next < 1) continue;
                var (from, to) = (path[next - 1], path[next]);
                // For example, from.Clock 2.0, to.Clock 2.1 and a shown time of 2.04 give t = 0.4.
                float t = (shown - from.Clock) / (to.Clock - from.Clock);
                foreach (EnemyState enemy in client.Battle.Enemies) {
                    if (!from.At.ContainsKey(enemy.Id) || !to.At.ContainsKey(enemy.Id)) continue;
                    // Enemies are looked up under the key -Id - 1, so enemy 0 is -1 and enemy 5 is
                    // -6.
                    Vector3 drawn = client.Presentation.PresentationPosition(-enemy.Id - 1, Vector3.zero);
                    // The drawn position must be within 0.1 of the straight-line blend of the two
                    // recorded host positions.
                    Assert.True((drawn - Vector3.Lerp(from.At[enemy.Id], to.At[enemy.Id], t)).magnitude < .1f);
                    checks++;
                }
            }
            // More than 100 comparisons ensure the loop actually checked positions and did not
            // skip every frame.
            Assert.True(checks > 100);

            // The host stops right after a send; the client's replica then holds that state and moves, spawns and resolves nothing,
            // and its presentation comes to rest on the host's positions. An enemy it saw fall stays, fallen, for its body to be drawn.
            int fallen = client.Battle.Enemies.First(e => e.Alive).Id;
            // The enemy dies on the host only; the client learns of it through replication.
            host.Battle.Enemies.Single(e => e.Id == fallen).Health = 0f;
            GameHarness.Frames(4);
            // This waits until the client holds the host's latest clock.
            Assert.True(GameHarness.RunUntil(() => client.Battle.Elapsed == host.Battle.Elapsed, 10));
            // Disabling the host stops any further sends.
            host.enabled = false;
            string held = Held(client.Battle), heldCouncil = State(client.Council);
            GameHarness.Frames(15);
            // Fifteen frames later, the replica's battle and council have not moved.
            Assert.Equal(held, Held(client.Battle));
            Assert.Equal(heldCouncil, State(client.Council));
            Assert.Equal(host.Battle.Enemies.Where(e => e.Alive).Select(e => e.Id), client.Battle.Enemies.Where(e => e.Alive).Select(e => e.Id));
            Assert.False(client.Battle.Enemies.Single(e => e.Id == fallen).Alive);
            foreach (EnemyState enemy in host.Battle.Enemies.Where(e => e.Alive))
                Assert.Equal(enemy.Position, client.Presentation.PresentationPosition(-enemy.Id - 1, Vector3.zero));
            foreach (MemberCombatState member in host.Battle.Defenders[0].Members)
                Assert.Equal(member.Position, client.Presentation.PresentationPosition(member.Id, Vector3.zero));
            // A key with no entry returns the fallback position that was passed in.
            Assert.Equal(Vector3.one, client.Presentation.PresentationPosition(-100000, Vector3.one));
            // The client's fog hides the side-route mouths the host's defenders have not seen.
            Vector3 mouth = host.Map.Routes[8][0];
            Assert.False(host.Battle.Exploration.IsVisible(mouth));
            Assert.False(client.Battle.Exploration.IsVisible(mouth));
        });

        [Fact]
        public void AJoinedCommanderIsSeatedGivesItsOwnOrdersAndLeavingFreesItsSeat() => InScene((host, client) => {
            CouncilModel council = host.Council;
            CommanderState bren = council.Players[1];
            Assert.Equal("Bren", bren.Name);
            Assert.Equal("Bren", client.Council.Players[1].Name);

            // Orders run on the host for the sender's own commander; each is answered with its result and the council.
            int card = Enumerable.Range(0, 5).First(c => council.ShopPrice(1, c) <= bren.Gold);
            float x = bren.HomeX + 6f, z = bren.HomeZ - 4f;
            Assert.True(client.Online.Order("Buy", 1, card));
            Assert.True(client.Online.Order("PlaceFlag", 1, bren.HomeX, bren.HomeZ));
            // Orders are answered in order, so an answer named PlaceFlag means both orders have
            // been handled.
            Assert.True(GameHarness.RunUntil(() => client.Online.LastAnswer.Name == "PlaceFlag", 30));
            Assert.True(client.Online.Order("DeployAt", 1, bren.Squads[0].Id, x, host.Map.GroundHeight(new Vector3(x, 0f, z)), z));
            Assert.True(GameHarness.RunUntil(() => client.Online.LastAnswer.Name == "DeployAt", 30));
            // A Result of 1 marks an accepted order, and 0 a refusal.
            Assert.Equal(1, client.Online.LastAnswer.Result);
            Assert.True(bren.Squads[0].FreePlaced && bren.HasRally);

            // A refused order comes back with the council's message and changes nothing; an order for another commander,
            // and an unknown one, are refused with a warning.
            string before = State(council);
            var log = new StringWriter(); TextWriter console = Console.Out; Console.SetOut(log);
            try {
                // Card is already bought, so the council refuses this.
                Assert.True(client.Online.Order("Buy", 1, card));
                // Commander 0 is not the sender's own commander.
                Assert.True(client.Online.Order("Reroll", 0));
                // Reset is not a known order.
                Assert.True(client.Online.Order("Reset", 1));
                Assert.True(GameHarness.RunUntil(() => client.Online.LastAnswer.Name == "Buy", 30));
                GameHarness.Frames(3);
            } finally { Console.SetOut(console); }
            Assert.Equal(0, client.Online.LastAnswer.Result);
            Assert.Equal("That shop card has already been recruited.", client.Online.LastAnswer.Message);
            Assert.Equal(client.Online.LastAnswer.Message, client.Council.LastMessage);
            Assert.Equal(before, State(council));
            // Only the two orders that could not be run are logged as malformed, not the refused
            // Buy.
            Assert.Equal(2, log.ToString().Split("refused a malformed message from commander 1").Length - 1);

            Assert.True(council.ToggleReady(0));
            Assert.True(client.Online.Order("ToggleReady", 1));
            Assert.True(GameHarness.RunUntil(() => host.Battle.Running && client.Battle.Enemies.Count > 0, 300, .1f));
            Assert.Equal(Phase.Combat, client.Council.Phase);

            // A seat is freed at the next council.
            client.Relay.Leave();
            GameHarness.Frames(2);
            Assert.True(bren.IsActive);
            Assert.True(GameHarness.RunUntil(() => council.Phase != Phase.Combat, 3000, .1f));
            GameHarness.Frames(1);
            Assert.False(bren.IsActive);
        });
    }
}
