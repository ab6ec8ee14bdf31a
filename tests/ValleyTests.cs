/*
 * Checks the valley that the shared GameFixture builds at start: picks that land on ground or
 * scenery, placement refusals and their messages, combat and creature paths around cliffs, cave
 * route timing, breaking the barrier, boss approach tooltips and the planning labels. Every test
 * reads the same map and council through IClassFixture. SetWave, BreakBarrier and
 * SetBossApproachesVisible change that shared map, so tests that depend on the wave set it
 * themselves first.
 */
using System;
using System.Linq;
using Pritanor;
using Pritanor.Tests;
using UnityEngine;
using Xunit;

public class ValleyTests : IClassFixture<GameFixture> {
    readonly CanyonTerrain map;
    readonly CouncilModel council;
    public ValleyTests(GameFixture fixture) { map = fixture.Game.Map; council = fixture.Game.Council; }

    /// <summary>
    /// The ray starts at y = 115 and points straight down, so the pick meets the highest surface
    /// over (x, z); the y of p is ignored.
    /// </summary>
    static Ray Down(Vector3 p) => new Ray(new Vector3(p.x, 115f, p.z), Vector3.down);
    /// <summary>
    /// Asserts that a BombardCannon placement at the point fails, then returns the refusal text for
    /// the caller to compare against an exact message.
    /// </summary>
    static string Refusal(CanyonTerrain map, Vector3 at) {
        Assert.False(map.TryPlacement(at, UnitKind.BombardCannon, out _, out string reason));
        return reason;
    }
    // Points of the valley floor where a downward pick meets scenery standing over 10 m above the ground.
    Vector3[] Cliffs() {
        var found = new System.Collections.Generic.List<Vector3>();
        // The grid gives 24 x values (−140 to 136) and 28 z values (−190 to 134), so 672 probes. A
        // probe counts when the pick lands more than 10 m above GroundHeight.
        for (float x = -140f; x <= 140f; x += 12f)
            for (float z = -190f; z <= 140f; z += 12f) {
                var p = new Vector3(x, 0f, z);
                if (map.TryPickGround(Down(p), out Vector3 top) && top.y - map.GroundHeight(p) > 10f) found.Add(p);
            }
        return found.ToArray();
    }

    [Fact]
    public void StartBuildsTheValleyWherePicksLandAtGroundHeight() {
        // Takes the point 20 entries before the end of route 0 as a piece of open road.
        Vector3 road = map.Routes[0][map.Routes[0].Length - 20];
        Assert.True(map.TryPickGround(Down(road), out Vector3 hit));
        Assert.InRange(hit.y - map.GroundHeight(road), 0f, .15f);
        // Every post, down on the flat or up on a terrace, is picked where the height field puts it.
        Assert.Equal(144, map.Slots.Length);
        Assert.Contains(map.Slots, s => s.y > 2f);
        foreach (Vector3 slot in map.Slots) {
            Assert.True(map.TryPickGround(Down(slot), out hit));
            // The band from −0.01 to 0.15 lets a pick sit a hair below the height field or
            // slightly above it.
            Assert.InRange(hit.y - map.GroundHeight(slot), -.01f, .15f);
        }
    }

    [Fact]
    public void TryPlacementTakesOpenGroundAndRefusesRiverTreesAndTheOutsideEachWithItsReason() {
        // At wave 1 the river midpoint gets the campaign message and not the river message, so the
        // locked-region check comes first. At wave 25 the same point reaches the river check.
        Vector3 river = map.RiverPath[map.RiverPath.Count / 2];
        map.SetWave(1);
        Assert.Equal("This region opens as the campaign advances.", Refusal(map, river));
        map.SetWave(25);
        Vector3 road = map.Routes[1][map.Routes[1].Length / 2];
        // At wave 25 the midpoint of route 1 is accepted, and the snapped point rests within 0.2 m
        // above the ground.
        Assert.True(map.TryPlacement(road, UnitKind.BombardCannon, out Vector3 snapped, out _));
        Assert.InRange(snapped.y - map.GroundHeight(road), 0f, .2f);
        Assert.Equal("Keep soldiers out of the river; use a bridge deck.", Refusal(map, river));
        Assert.Equal("Choose ground inside the valley, ahead of the stronghold.", Refusal(map, new Vector3(0f, 0f, 160f)));
        string reason = null;
        // Scans x from −80 to 80 and z from 0 to 90 in 2 m steps, 81 by 46 points, and stops at
        // the first tree or ruin refusal. If none turns up, the last reason seen fails the assert.
        for (float z = 0f; z <= 90f && reason != "A soldier overlaps a tree or ruin."; z += 2f)
            for (float x = -80f; x <= 80f && reason != "A soldier overlaps a tree or ruin."; x += 2f)
                map.TryPlacement(new Vector3(x, 0f, z), UnitKind.BombardCannon, out _, out reason);
        Assert.Equal("A soldier overlaps a tree or ruin.", reason);
    }

    [Fact]
    public void CombatAndCreaturePathsGoRoundACliffButNeverIntoIt() {
        Vector3 side = new Vector3(16f, 0f, 0f);
        // Uses the first cliff that has clear combat ground 16 m to each side along x, at
        // clearance 0.45.
        Vector3 cliff = Cliffs().First(c => map.CombatGroundClear(c - side, .45f) && map.CombatGroundClear(c + side, .45f));
        Vector3 from = cliff - side, to = cliff + side;
        Assert.True(map.TryCombatGroundPath(from, to, cliff, 40f, .45f, out Vector3[] path));
        Assert.True(path.Length > 1);
        Assert.Equal(to.x, path[^1].x); Assert.Equal(to.z, path[^1].z);
        // Every leg of the combat path must pass CombatGroundSegment, so no straight leg cuts
        // through the cliff.
        for (int i = 1; i < path.Length; i++) Assert.True(map.CombatGroundSegment(path[i - 1], path[i], .45f));
        Assert.True(map.TryCreatureGroundPath(from, to, out path));
        Assert.All(path, p => Assert.True(map.CreatureGroundClear(p)));
        Assert.Equal(to.x, path[^1].x); Assert.Equal(to.z, path[^1].z);
        // When the cliff itself is the goal, both path searches fail.
        Assert.False(map.TryCombatGroundPath(from, cliff, cliff, 40f, .45f, out _));
        Assert.False(map.TryCreatureGroundPath(from, cliff, out _));
    }

    [Fact]
    public void CaveRouteSpawnsAtItsCaveOnlyFromTheWaveItOpens() {
        // Route 9 has exactly one cave anchor. Its connection point is the route's point at
        // Segment and also lies on route 3.
        CanyonTerrain.CaveSpawnAnchor cave = map.CaveSpawnAnchors.Single(c => c.Route == 9);
        Assert.Equal(cave.RouteConnection, map.Routes[9][cave.Segment]);
        Assert.Contains(cave.RouteConnection, map.Routes[3]);
        Vector3 gate = map.Routes[9][^1];
        // At wave 9 the route is still shut: spawning starts at its last segment and at the gate,
        // and the ingress path is the gate alone.
        Assert.False(CanyonTerrain.IsRouteActive(9, 9));
        Assert.Equal(map.Routes[9].Length - 1, map.StartSegment(9, 9));
        Assert.Equal(gate, map.SpawnPosition(9, 9, EnemyKind.Orc));
        Assert.Equal(new[] { gate }, map.IngressPath(9, 9, EnemyKind.Orc));
        // From wave 10 spawning starts at segment 0 at the cave, and the ingress path runs from
        // the cave to the gate.
        Assert.True(CanyonTerrain.IsRouteActive(9, 10));
        Assert.Equal(0, map.StartSegment(9, 10));
        Assert.Equal(cave.Position, map.SpawnPosition(9, 10, EnemyKind.Orc));
        Vector3[] path = map.IngressPath(9, 10, EnemyKind.Orc);
        Assert.Equal(cave.Position, path[0]); Assert.Equal(gate, path[^1]);
    }

    [Fact]
    public void BreakingTheBarrierOpensItsGroundAndCutsTheRoadsAtTheBreach() {
        map.SetWave(25);
        // A point 2.2 m along z from the barrier is refused for the barricade and blocks combat
        // ground. The pick over the barrier stands above 1.5 m.
        Vector3 beside = map.BarrierPosition + new Vector3(0f, 0f, 2.2f);
        Assert.Equal("A soldier overlaps the stone barricade.", Refusal(map, beside));
        Assert.False(map.CombatGroundClear(beside, .45f));
        Assert.True(map.TryPickGround(Down(map.BarrierPosition), out Vector3 top));
        Assert.True(top.y > 1.5f);
        int whole = map.IngressPath(0, 25, EnemyKind.Orc).Length;
        // After the break the ground is clear and the pick drops below 1 m. Route 0's ingress gets
        // shorter but still ends at the route's last point.
        map.BreakBarrier();
        Assert.True(map.BarrierBroken);
        Assert.True(map.CombatGroundClear(beside, .45f));
        Assert.True(map.TryPickGround(Down(map.BarrierPosition), out top));
        Assert.True(top.y < 1f);
        Vector3[] cut = map.IngressPath(0, 25, EnemyKind.Orc);
        Assert.True(cut.Length < whole);
        Assert.Equal(map.Routes[0][^1], cut[^1]);
    }

    [Fact]
    public void BossWaveShowsItsApproachesAndTheTooltipNamesTheBossUnderTheCursor() {
        const int wave = 20;
        map.SetWave(wave);
        BossApproach boss = BossApproachForecast.Build(map, wave, 2)[0];
        Camera camera = Camera.main;
        // The cursor is the screen point 4.5 m above the first approach's spawn for wave 20 with
        // two players.
        Vector2 cursor = camera.WorldToScreenPoint(boss.Spawn + Vector3.up * 4.5f);
        // The tooltip appears only while approaches are visible, and only near the boss: 200 px to
        // the right gives null.
        Assert.Null(map.BossApproachTooltip(camera, cursor));
        map.SetBossApproachesVisible(true);
        Assert.Contains(boss.Name, map.BossApproachTooltip(camera, cursor));
        Assert.Null(map.BossApproachTooltip(camera, new Vector2(cursor.x + 200f, cursor.y)));
        map.SetBossApproachesVisible(false);
        Assert.Null(map.BossApproachTooltip(camera, cursor));
    }

    [Fact]
    public void LateUpdateTurnsThePlanningLabelsToTheCamera() {
        // The council shows the planning labels from the start, forecasting its wave for its party.
        Assert.True(council.DebugFreshSetup(2, 50, 9));
        Assert.True(council.SetPlayerActive(2, true));
        // After one frame every "Ingress forecast" label shows its ground count on the second text
        // line, 48 on the first and 44 on the other three.
        GameHarness.Frames(1);
        Transform view = Camera.main.transform;
        TextMesh[] labels = map.GetComponentsInChildren<TextMesh>().Where(t => t.name.StartsWith("Ingress forecast")).ToArray();
        Assert.Equal(new[] { "48 ground", "44 ground", "44 ground", "44 ground" }, labels.Select(t => t.text.Split('\n')[1]));
        foreach (TextMesh label in labels) {
            // Each label's forward must match the camera's forward within 1e-4, and its scale must
            // differ from the default one.
            Assert.True((label.transform.rotation * Vector3.forward - view.rotation * Vector3.forward).magnitude < 1e-4f);
            Assert.NotEqual(Vector3.one, label.transform.localScale);
        }
    }
}
