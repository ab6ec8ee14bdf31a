/*
 * Checks the wave plan from BattleSimulation's static methods, for every wave and party size. The
 * plan has several linked parts: the ranked army, packets that slice it in order, route and
 * garrison assignments indexed like the army, critter flankers, and the forecast text.
 * WavePlanValleyTests runs the boss approach and ingress forecasts on the valley from the shared
 * GameFixture, and uses the same Waves list filtered to boss waves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pritanor;
using Pritanor.Tests;
using UnityEngine;
using Xunit;

/// <summary>The wave plan through BattleSimulation's public statics, for every wave 1–25 and every party of 1–4.</summary>
public class WavePlanTests {
    /// <summary>
    /// Yields 100 pairs, wave by wave with party sizes 1–4 inside. It is internal so
    /// WavePlanValleyTests can filter it.
    /// </summary>
    internal static IEnumerable<(int wave, int players)> Waves() { for (int w = 1; w <= 25; w++) for (int p = 1; p <= 4; p++) yield return (w, p); }
    /// <summary>
    /// Indexed by route − 6, so route 8 must be named ASHFANG somewhere in the forecast.
    /// </summary>
    static readonly string[] Caves = { "MOSSROOT", "HIGHWATER", "ASHFANG", "BLIGHTSCAR" }; // routes 6–9
    static bool Near(Vector3 a, Vector3 b, float tolerance = 1e-3f) => Vector3.Distance(a, b) < tolerance;

    [Fact]
    public void EveryWaveFillsItsPacketsRoutesAndGarrisonsForEveryParty() {
        foreach (var (wave, players) in Waves()) {
            EnemySpawn[] army = BattleSimulation.RankedComposition(wave, players);
            Assert.Equal(BattleSimulation.WaveSize(wave, players), army.Length);
            // Composition gives only the kinds. They must match the ranked army entry by entry, so
            // one seed yields one schedule.
            Assert.Equal(army.Select(s => s.Kind), BattleSimulation.Composition(wave, players)); // one seed, one schedule for every peer

            // Packets slice the schedule in order, the larger ones first, and their windows fill the span between breathers.
            WavePacket[] packets = BattleSimulation.BuildPacketPlan(wave, players);
            // spawning adds up each packet's own window. Span minus spawning is the total breather
            // time.
            float span = BattleSimulation.PacketSpawnSpan(wave), breather = BattleSimulation.PacketBreather(wave), spawning = 0f;
            Assert.Equal(BattleSimulation.PacketCount(wave), packets.Length);
            Assert.Equal(0f, packets[0].StartAt); Assert.Equal(span, packets[^1].EndAt, 3);
            // next is the running sum of packet sizes, so packet i must start at the spawn index
            // that follows all earlier packets. Sizes 13,13,12,12 give FirstSpawn 0, 13, 26, 38.
            for (int i = 0, next = 0; i < packets.Length; next += packets[i++].Count) {
                Assert.Equal((i + 1, next), (packets[i].Number, packets[i].FirstSpawn));
                // The first packet is the largest, and every other packet holds the same count or
                // one fewer.
                Assert.InRange(packets[0].Count - packets[i].Count, 0, 1);
                if (i > 0) Assert.Equal(breather, packets[i].StartAt - packets[i - 1].EndAt, 3);
                spawning += packets[i].EndAt - packets[i].StartAt;
            }
            Assert.Equal(army.Length, packets.Sum(k => k.Count));
            // SpawnRate is the army size over the time spent spawning; breathers are left out.
            Assert.Equal(army.Length / spawning, BattleSimulation.SpawnRate(wave, players), 3);

            // Routes: open ones only, a column keeps its road, and every packet opens on the four main roads.
            int[] routes = BattleSimulation.RouteAssignments(wave, players, army);
            // The overload without the army must give the same routes, so it rebuilds the same
            // composition.
            Assert.Equal(routes, BattleSimulation.RouteAssignments(wave, players));
            for (int i = 0; i < army.Length; i++) {
                Assert.True(CanyonTerrain.IsRouteActive(routes[i], wave), $"wave {wave}: {army[i].Kind} on closed route {routes[i]}");
                // A spawn in a marching column keeps that column's route. A loose spawn has
                // MarchRoute and MarchRow both −1.
                if (army[i].MarchGroup >= 0) Assert.Equal(army[i].MarchRoute, routes[i]); else Assert.Equal((-1, -1), (army[i].MarchRoute, army[i].MarchRow));
            }
            // The first four spawns of every packet go on the main roads, routes 0–3.
            foreach (WavePacket packet in packets) Assert.All(routes.Skip(packet.FirstSpawn).Take(4), r => Assert.InRange(r, 0, 3));

            // Every open outpost draws attackers from outside the columns; wave 12 sends exactly its giants and knights.
            int[] sites = BattleSimulation.GarrisonAssignments(wave, players, army);
            // A garrison site is attacked exactly when the wave has reached its UnlockWave.
            for (int id = 0; id < GarrisonLayout.SiteCount; id++) Assert.Equal(wave >= GarrisonLayout.UnlockWave(id), sites.Contains(id));
            Assert.All(sites.Where(s => s >= 0), s => Assert.InRange(s, 0, GarrisonLayout.SiteCount - 1));
            for (int i = 0; i < army.Length; i++) {
                // Garrison attackers never belong to a column.
                if (sites[i] >= 0) Assert.True(army[i].MarchGroup < 0);
                if (wave == 12) Assert.Equal(army[i].Kind == EnemyKind.SkeletonGiant || army[i].Kind == EnemyKind.DeathKnight, sites[i] >= 0);
            }

            // Critter flankers are loose wolves and skitterers on the main roads, which the valley's flank paths start from.
            bool[] flank = BattleSimulation.CritterFlankIndices(wave, players, army, routes);
            for (int i = 0; i < army.Length; i++)
                if (flank[i]) Assert.True((army[i].Kind == EnemyKind.Wolf || army[i].Kind == EnemyKind.Skitterer) && routes[i] < 4 && sites[i] < 0 && army[i].MarchGroup < 0);
        }
    }

    [Fact]
    public void TheCommentsWorkedExamplesHold() {
        Assert.Equal(107.27f, BattleSimulation.PacketSpawnSpan(5), 2);
        Assert.Equal(50, BattleSimulation.WaveSize(4, 2));
        // Fifty spawns split as evenly as possible into four packets, with the extra spawns in the
        // first packets.
        Assert.Equal(new[] { 13, 13, 12, 12 }, BattleSimulation.BuildPacketPlan(4, 2).Select(k => k.Count));
        for (int players = 1; players <= 4; players++) {
            // The spawning time at wave 5 is the same for every party size, so the rate grows with
            // the wave size.
            Assert.Equal(80.27f, BattleSimulation.WaveSize(5, players) / BattleSimulation.SpawnRate(5, players), 2);

            // Wave 2: sixteen 2★ orc escorts per commander, four per commander opening each of the four packets.
            EnemySpawn[] escorts = BattleSimulation.RankedComposition(2, players);
            Assert.Equal(16 * players, escorts.Count(s => s.Kind == EnemyKind.Orc));
            Assert.All(escorts.Where(s => s.Kind == EnemyKind.Orc), s => Assert.Equal(2, s.Star));
            foreach (WavePacket packet in BattleSimulation.BuildPacketPlan(2, players))
                Assert.All(escorts.Skip(packet.FirstSpawn).Take(4 * players), s => Assert.Equal(EnemyKind.Orc, s.Kind));

            // Wave 6 has exactly one Warboss whatever the party size.
            Assert.Single(BattleSimulation.RankedComposition(6, players), s => s.Kind == EnemyKind.Warboss);
            Assert.Equal(players, BattleSimulation.RankedComposition(4, players).Count(s => s.Kind == EnemyKind.HuskCarrier && s.Star == 2));
            Assert.Equal(2 * players, BattleSimulation.RankedComposition(5, players).Count(s => s.Kind == EnemyKind.Phalanx && s.Star == 2));

            // Introductions wait for the final packet: wave 3's two orc elites, wave 4's blight hurlers, wave 6's wurms.
            foreach (var (wave, kind, star) in new[] { (3, EnemyKind.Orc, 2), (4, EnemyKind.BlightHurler, 1), (6, EnemyKind.Wurm, 1) }) {
                EnemySpawn[] army = BattleSimulation.RankedComposition(wave, players);
                int final = BattleSimulation.BuildPacketPlan(wave, players)[^1].FirstSpawn;
                Assert.Equal(2 * players, army.Count(s => s.Kind == kind && s.Star == star));
                // None of these introduced units appear before the final packet's FirstSpawn.
                Assert.DoesNotContain(army.Take(final), s => s.Kind == kind && s.Star == star);
            }
        }
    }

    [Fact]
    public void TheForecastNamesWhatEachWaveBrings() {
        foreach (var (wave, players) in Waves()) {
            EnemySpawn[] army = BattleSimulation.RankedComposition(wave, players);
            int[] routes = BattleSimulation.RouteAssignments(wave, players, army);
            // Labels are matched in capitals against text, and cave names and some labels against
            // the upper-cased copy.
            string text = BattleSimulation.Forecast(wave, players), upper = text.ToUpperInvariant();
            int Count(EnemyKind kind) => army.Count(s => s.Kind == kind);
            bool Column(EnemyKind core) => army.Any(s => s.MarchGroup >= 0 && s.Kind == core);

            Assert.StartsWith("Wave " + wave + ":", text);
            Assert.Equal(Count(EnemyKind.TimberSiegeTank) > 0, text.Contains("IRONWOOD DREADNOUGHT"));
            // The airship and catapult labels must carry the exact counts from the army.
            Assert.Equal(Count(EnemyKind.OrcAirship) > 0, text.Contains("ORC AIRSHIPS: " + Count(EnemyKind.OrcAirship) + " transports"));
            Assert.Equal(Count(EnemyKind.OrcCatapult) > 0, text.Contains("ORC CATAPULTS: " + Count(EnemyKind.OrcCatapult) + " "));
            for (int cave = 6; cave < 10; cave++) if (routes.Contains(cave)) Assert.Contains(Caves[cave - 6], upper);
            Assert.Equal(Count(EnemyKind.Skeleton) > 0, upper.Contains("GRAVEYARD") || upper.Contains("CRYPT"));
            Assert.Equal(Count(EnemyKind.OrcBrute) > 0, text.Contains("ORC CAMP"));
            Assert.Equal(Count(EnemyKind.DeathKnight) > 0, upper.Contains("DEATH KNIGHTS"));
            // The "SHADOW ASSASSINS:" label needs assassins, and any assassins need their name in
            // the text, with or without the colon.
            if (text.Contains("SHADOW ASSASSINS:")) Assert.True(Count(EnemyKind.ShadowAssassin) > 0);
            if (Count(EnemyKind.ShadowAssassin) > 0) Assert.Contains("SHADOW ASSASSINS", upper);
            // The column labels depend on the core kind of a marching column, not on loose units
            // of that kind.
            Assert.Equal(Column(EnemyKind.Warboss) || Column(EnemyKind.Ram), text.Contains("MARCHING ASSAULT"));
            Assert.Equal(Column(EnemyKind.BlightHurler), text.Contains("BLIGHT ASSAULT"));
            Assert.Equal(Column(EnemyKind.SkeletonArcher), text.Contains("drawn-bow archers"));
            Assert.Equal(BattleSimulation.CritterFlankIndices(wave, players, army, routes).Contains(true), text.Contains("CRITTER FLANKS"));
            // Wave 12 is the only wave made entirely of skeletons, skeleton archers, skeleton
            // giants and death knights.
            Assert.Equal(wave == 12, army.All(s => s.Kind == EnemyKind.Skeleton || s.Kind == EnemyKind.SkeletonArcher || s.Kind == EnemyKind.SkeletonGiant || s.Kind == EnemyKind.DeathKnight));
            // Ranks: veterans from wave 6 (earlier only the named escorts and elites), champions only from wave 18.
            if (wave >= 6) Assert.Contains(army, s => s.Star == 2);
            if (wave < 18) Assert.DoesNotContain(army, s => s.Star == 3);
        }
    }

    [Fact]
    public void ColumnsMarchInRowsAtTheHeadOfTheirPacket() {
        foreach (var (wave, players) in Waves()) {
            EnemySpawn[] army = BattleSimulation.RankedComposition(wave, players);
            foreach (WavePacket packet in BattleSimulation.BuildPacketPlan(wave, players)) {
                EnemySpawn[] slice = army.Skip(packet.FirstSpawn).Take(packet.Count).ToArray();
                int head = slice.Count(s => s.MarchGroup >= 0);
                Assert.All(slice.Take(head), s => Assert.True(s.MarchGroup >= 0)); // columns lead the packet
                foreach (var column in slice.Take(head).GroupBy(s => s.MarchGroup)) {
                    // The last member's index minus the first member's index equals count − 1, so
                    // nothing else breaks into the column.
                    Assert.Equal(column.Count() - 1, Array.LastIndexOf(slice, column.Last()) - Array.IndexOf(slice, column.First())); // one unbroken column
                    Assert.Single(column.Select(s => s.MarchRoute).Distinct());
                    Assert.InRange(column.First().MarchRoute, 0, 3);
                    int[] rows = column.Select(s => s.MarchRow).ToArray();
                    Assert.Equal(rows.OrderBy(r => r), rows); // front ranks spawn first
                    // Each row holds between one and four soldiers.
                    Assert.All(rows.GroupBy(r => r), row => Assert.InRange(row.Count(), 1, 4));
                }
            }
        }
        // Two ranks of orcs put the warlord in row 2, the row BossApproachForecast's example sets back 5 m.
        Assert.Equal(2, BattleSimulation.RankedComposition(9, 1).Single(s => s.Kind == EnemyKind.Warboss).MarchRow);
    }

    [Fact]
    public void ShotsLeaveTheLauncherAndLandOnTheTarget() {
        Vector3 from = new Vector3(3f, 2f, -40f), to = new Vector3(-12f, .5f, 10f), mid = Vector3.Lerp(from, to, .5f);
        var shots = new (Func<float, Vector3> at, bool lob)[] {
            (t => BattleSimulation.OrcCatapultStonePosition(from, to, t), true), (t => BattleSimulation.WarAirshipShellPosition(from, to, t), false) };
        foreach (var (at, lob) in shots) {
            // Every shot starts at the launcher at t = 0 and ends on the target at t = 1.
            Assert.True(Near(from, at(0f)) && Near(to, at(1f)));
            Assert.Equal(lob, at(.5f).y > from.y); // lobs climb above the launcher; an airship's shell only falls
            // At t = 0.5 both shots are over the flat midpoint, so any arc is only vertical.
            Assert.True(Near(new Vector3(mid.x, 0f, mid.z), new Vector3(at(.5f).x, 0f, at(.5f).z)));
        }
        // The arrow flies along the heading DrawRangerArrow gives it: (to − from) + up · 4 · launch · (1 − 2t), peaking at `launch`.
        Assert.True(Near(mid + Vector3.up * 2.5f, BattleSimulation.RangerArrowPoint(from, to, 2.5f, .5f)));
        foreach (float t in new[] { .2f, .7f }) {
            // A central difference with step 0.001 on each side. With launch 2.5 the vertical term
            // is 10(1 − 2t): +6 at t = 0.2 and −4 at t = 0.7.
            Vector3 heading = (BattleSimulation.RangerArrowPoint(from, to, 2.5f, t + 1e-3f) - BattleSimulation.RangerArrowPoint(from, to, 2.5f, t - 1e-3f)) / 2e-3f;
            Assert.True(Near(to - from + Vector3.up * (10f * (1f - 2f * t)), heading, .05f));
        }

        // A stun, its own strike and an exposed weak point each open the Phalanx canopy.
        var phalanx = new EnemyState { Kind = EnemyKind.Phalanx, Health = 50f };
        // A Phalanx with no timers set keeps its canopy active.
        Assert.True(BattleSimulation.PhalanxCanopyActive(phalanx, 5f));
        foreach (Action<EnemyState> open in new Action<EnemyState>[] { e => e.StunnedUntil = 6f, e => e.AttackUntil = 6f, e => e.WeakpointUntil = 6f }) {
            var opened = new EnemyState { Kind = EnemyKind.Phalanx, Health = 50f }; open(opened);
            // Each timer set to 6 drops the canopy at time 5, and it is back at time 6, so a timer
            // counts as over once the time reaches its Until value.
            Assert.False(BattleSimulation.PhalanxCanopyActive(opened, 5f)); Assert.True(BattleSimulation.PhalanxCanopyActive(opened, 6f));
        }
        // Only a Phalanx has a canopy; an orc with the same health reports none.
        Assert.False(BattleSimulation.PhalanxCanopyActive(new EnemyState { Kind = EnemyKind.Orc, Health = 50f }, 5f));
    }
}

/// <summary>The map-based forecasts on the valley the game builds at start, built once for the class.</summary>
public class WavePlanValleyTests : IClassFixture<GameFixture> {
    readonly CanyonTerrain map;
    public WavePlanValleyTests(GameFixture fixture) { map = fixture.Game.Map; }

    [Fact]
    public void BossWavesShowTheirApproachesAndIngressOnTheBuiltValley() {
        // Waves 5, 10, 15, 20 and 25 plus 6 and 12, for each party size: 28 cases.
        foreach (var (wave, players) in WavePlanTests.Waves().Where(w => w.wave % 5 == 0 || w.wave == 6 || w.wave == 12)) {
            EnemySpawn[] army = BattleSimulation.RankedComposition(wave, players);
            int[] routes = BattleSimulation.RouteAssignments(wave, players, army), sites = BattleSimulation.GarrisonAssignments(wave, players, army);
            BossApproach[] approaches = BossApproachForecast.Build(map, wave, players);
            // One approach entry per boss in the army, plus one more on a bounty milestone wave.
            Assert.Equal(army.Count(s => BossApproachForecast.IsBoss(s.Kind)) + (BountyContracts.IsMilestone(wave) ? 1 : 0), approaches.Sum(a => a.Count));
            foreach (BossApproach approach in approaches) {
                Assert.True(CanyonTerrain.IsRouteActive(approach.Route, wave));
                // Every approach is on an open route, has at least two points, and starts within
                // 0.01 of its spawn.
                Assert.True(approach.Path.Length >= 2 && Vector3.Distance(approach.Spawn, approach.Path[0]) < .01f, approach.Name + " on wave " + wave);
                if (approach.Kind != EnemyKind.OrcWarAirship) continue;
                // The war airship hunts every open fort at cruise height, then makes for the Stone Seal.
                Assert.True(BattleSimulation.FlatDistance(approach.Path[^1], map.BarrierPosition) < .01f);
                // After the spawn point, every point of the war airship's path stays at least
                // about 10 m above the ground.
                Assert.All(approach.Path.Skip(1), p => Assert.True(p.y >= map.GroundHeight(p) + 9.99f));
                for (int id = 0; id < GarrisonLayout.SiteCount; id++)
                    Assert.Contains(approach.Path, p => BattleSimulation.FlatDistance(p, map.GarrisonPosition(id)) < .01f);
            }
            // Ingress counts every spawn not sent at a garrison, on its own route, which is open.
            CanyonTerrain.IngressForecast[] ingress = map.ForecastIngress(wave, players);
            for (int route = 0; route < ingress.Length; route++) {
                // A route's ingress total counts the spawns assigned to it that are not sent at a
                // garrison. Any route with a nonzero total must be open.
                Assert.Equal(Enumerable.Range(0, army.Length).Count(i => sites[i] < 0 && routes[i] == route), ingress[route].Total);
                if (ingress[route].Total > 0) Assert.True(CanyonTerrain.IsRouteActive(route, wave));
            }
            // Airships sent at a garrison are left out of the airship total.
            Assert.Equal(Enumerable.Range(0, army.Length).Count(i => sites[i] < 0 && army[i].Kind == EnemyKind.OrcAirship), ingress.Sum(r => r.Airships));
        }
    }
}
