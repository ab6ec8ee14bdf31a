/*
 * Each test drives the fixture's shared game through its council model: it plants flags, grants
 * and deploys squads, then steps frames with GameHarness. After each step it reads the children of
 * game.Zones to check three things. Only the local, active commander's territory layer is shown,
 * and its mesh outlines that commander's influence circles. The war banners stand at the rally
 * points in their owners' colours. The layer is rebuilt only after the council changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Pritanor.Tests {
    /// <summary>
    /// Job 11: the command zones and war banners that the game root refreshes each frame for the
    /// local commander. Each test starts a fresh two-commander council on the class's game.
    /// </summary>
    public class CommandZoneTests : IClassFixture<GameFixture> {

        readonly ValeguardGame game;
        CouncilModel Council => game.Council;

        /// <summary>
        /// xUnit makes a new instance for every test, so this reset, the switch to commander 0 and
        /// one refresh frame run before each test body.
        /// </summary>
        public CommandZoneTests(GameFixture fixture) {
            game = fixture.Game;
            Council.Reset(7319, 2);
            game.LocalCommander = 0;
            GameHarness.Frames(1);
        }

        GameObject Layer(int owner) => Child("Commander " + (owner + 1) + " deployment territory", 0);
        GameObject Banner(int owner) => Child("War banner", owner);
        /// <summary>
        /// Returns the index-th direct child of the zones root with this name, counting matches
        /// down with the post-decrement: Banner(1) skips the first "War banner" and returns the
        /// second. Layers have one name per commander, so they use index 0. Banners share a name,
        /// so this relies on their child order following owner order. Throws when there are too few
        /// matches.
        /// </summary>
        GameObject Child(string name, int index) {
            Transform root = game.Zones.transform;
            for (int i = 0; i < root.childCount; i++)
                if (root.GetChild(i).name == name && index-- == 0) return root.GetChild(i).gameObject;
            throw new InvalidOperationException(name + " not found");
        }
        Mesh LayerMesh(int owner) => Layer(owner).GetComponent<MeshFilter>().sharedMesh;

        // Plants the commander's flag beside its home and deploys a squad at each offset from the flag.
        void Muster(int owner, params Vector2[] offsets) {
            CommanderState p = Council.Players[owner];
            float x = p.HomeX + 6f, z = p.HomeZ - 4f;
            Assert.True(Council.PlaceFlag(owner, x, z), Council.LastMessage);
            foreach (Vector2 offset in offsets) Deploy(owner, x + offset.x, z + offset.y);
        }
        /// <summary>
        /// Takes the last squad as the one just granted, so this assumes DebugGrantUnit appends to
        /// Squads.
        /// </summary>
        SquadState Deploy(int owner, float x, float z) {
            Assert.True(Council.DebugGrantUnit(owner, UnitKind.Ranger, 1), Council.LastMessage);
            SquadState squad = Council.Players[owner].Squads.Last();
            Move(owner, squad, x, z);
            return squad;
        }
        /// <summary>
        /// The height passed to DeployAt is the ground height under (x, z), so squads always stand
        /// on the terrain.
        /// </summary>
        void Move(int owner, SquadState squad, float x, float z) =>
            Assert.True(Council.DeployAt(owner, squad.Id, x, game.Map.GroundHeight(new Vector3(x, 0, z)), z), Council.LastMessage);

        // The outline is the outer hull of the circles: every band piece (a quad) is centred on one
        // circle's rim and inside none, and every circle that reaches beyond the others draws some.
        static void AssertCovers(Mesh mesh, List<InfluenceCircle> circles) {
            Vector3[] v = mesh.vertices;
            Assert.NotEmpty(v);
            // For example, 8 vertices give 2 centres, the averages of vertices 0–3 and 4–7.
            // Integer division drops any leftover vertices.
            var centres = Enumerable.Range(0, v.Length / 4).Select(q => (v[4 * q] + v[4 * q + 1] + v[4 * q + 2] + v[4 * q + 3]) / 4f).ToList();
            float Off(Vector3 p, InfluenceCircle c) => new Vector2(p.x - c.X, p.z - c.Z).magnitude - c.Radius;
            Assert.All(centres, p => Assert.Contains(circles, c => Mathf.Abs(Off(p, c)) < 0.1f));
            Assert.All(centres, p => Assert.DoesNotContain(circles, c => Off(p, c) < -0.5f));
            Assert.All(circles, c => Assert.Contains(centres, p => Mathf.Abs(Off(p, c)) < 0.1f));
        }

        [Fact]
        public void EachActiveCommanderSeesItsTerritoryAndEveryFlagHasItsBanner() {
            // Owner 0 gets a flag and two squads and owner 1 a flag and one squad, which is where
            // the counts of 3 and 2 circles checked below come from.
            Muster(0, new Vector2(30f, 12f), new Vector2(-28f, 20f));
            Muster(1, new Vector2(-32f, 10f));
            for (int owner = 0; owner < 2; owner++) {
                game.LocalCommander = owner;
                GameHarness.Frames(1);
                List<InfluenceCircle> circles = CommanderInfluence.GetCircles(Council, owner);
                Assert.Equal(owner == 0 ? 3 : 2, circles.Count);
                Assert.True(Layer(owner).activeSelf);
                Assert.False(Layer(1 - owner).activeSelf);
                AssertCovers(LayerMesh(owner), circles);
                // Only the red channel is compared against the owner colour.
                Assert.Equal(ValeguardGame.OwnerColors[owner].r, Layer(owner).GetComponent<MeshRenderer>().sharedMaterial.color.r);
            }
            // Runs over four owners although the council holds two commanders, so Players and the
            // "War banner" children must number at least four. Banners 2 and 3 must be hidden.
            for (int owner = 0; owner < 4; owner++) {
                CommanderState p = Council.Players[owner];
                Assert.Equal(owner < 2, Banner(owner).activeSelf);
                if (owner >= 2) continue;
                // The banner is expected on the ground at the rally point, within 0.001.
                Vector3 flag = new Vector3(p.RallyX, 0, p.RallyZ); flag.y = game.Map.GroundHeight(flag);
                Assert.True(Vector3.Distance(flag, Banner(owner).transform.position) < 0.001f);
                Assert.All(Banner(owner).GetComponentsInChildren<MeshRenderer>(), r => Assert.Equal(ValeguardGame.OwnerColors[owner], r.sharedMaterial.color));
            }
        }

        [Fact]
        public void AnInactiveCommandersLayerAndBannerAreHidden() {
            // With no offsets only the flag is planted, which is enough to show the layer and
            // banner.
            Muster(1);
            game.LocalCommander = 1;
            GameHarness.Frames(1);
            Assert.True(Layer(1).activeSelf);
            Assert.True(Banner(1).activeSelf);
            Assert.True(Council.SetPlayerActive(1, false));
            GameHarness.Frames(1);
            Assert.False(Layer(1).activeSelf);
            Assert.False(Banner(1).activeSelf);
        }

        [Fact]
        public void MovingASquadRebuildsOnTheNextRefreshAndAnUnchangedCouncilDoesNot() {
            Muster(0);
            // The extra squad stands 34 units along x from the rally point.
            SquadState squad = Deploy(0, Council.Players[0].RallyX + 34f, Council.Players[0].RallyZ);
            GameHarness.Frames(1);
            Vector3[] before = LayerMesh(0).vertices;
            // A rebuild recolours the layer: a colour changed behind its back shows whether one ran.
            Material material = Layer(0).GetComponent<MeshRenderer>().sharedMaterial;
            // Black serves as a marker: it survives only if no rebuild runs.
            material.color = Color.black;
            GameHarness.Frames(3);
            Assert.Equal(Color.black, material.color);
            // Assert.Equal on arrays compares vertex by vertex with Vector3.Equals, which is
            // exact, so even a small shift fails.
            Assert.Equal(before, LayerMesh(0).vertices);

            // Moves the squad by (-8, +6), which is 10 units, enough to change the outline.
            Move(0, squad, squad.X - 8f, squad.Z + 6f);
            GameHarness.Frames(1);
            Assert.NotEqual(Color.black, material.color);
            Assert.NotEqual(before, LayerMesh(0).vertices);
            AssertCovers(LayerMesh(0), CommanderInfluence.GetCircles(Council, 0));
        }
    }
}
