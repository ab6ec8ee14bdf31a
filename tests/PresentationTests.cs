using System.Linq;
using Pritanor;
using Pritanor.Tests;
using UnityEngine;
using Xunit;

/// <summary>Job 10: the battle presentation renders every frame as the game root drives it.</summary>
public class PresentationTests : IClassFixture<GameFixture> {

    readonly ValeguardGame game;
    BattlePresentation View => game.Presentation;
    CouncilModel Council => game.Council;

    public PresentationTests(GameFixture fixture) {
        game = fixture.Game;
        // Each test starts from a one-commander council at wave 1 with its flag planted, and the
        // default view.
        Council.Reset(7319, 1);
        Assert.True(Council.PlaceFlag(0, Council.Players[0].HomeX, Council.Players[0].HomeZ));
        View.EnableCameraCulling = true;
        GameHarness.Frames(2);
    }

    // A squad of the kind at a numbered post.
    SquadState Deploy(UnitKind kind, int post) {
        Assert.True(Council.DebugGrantUnit(0, kind, 1));
        SquadState squad = Council.Players[0].Squads.Last();
        Assert.True(Council.Deploy(0, squad.Id, post), Council.LastMessage);
        return squad;
    }

    // One frame; true when Render's counts are exactly what reached the stand-in renderer.
    bool FrameMatchesRenderer(float step = GameHarness.Step) {
        int calls = Graphics.StandInDrawCalls; long instances = Graphics.StandInInstances;
        GameHarness.Frames(1, step);
        return View.LastDrawCalls == Graphics.StandInDrawCalls - calls && View.LastInstances == Graphics.StandInInstances - instances;
    }

    [Fact]
    public void CouncilFrameDrawsTheDeployedSquads() {
        Assert.True(FrameMatchesRenderer());
        int empty = View.LastInstances; long emptyTriangles = View.LastSubmittedTriangles;
        SquadState squad = Deploy(UnitKind.ShieldInfantry, 0);
        Assert.True(FrameMatchesRenderer());
        Assert.True(View.LastDrawCalls > 0);
        // Every soldier of the squad is one more model instance, besides its banner.
        Assert.True(View.LastInstances >= empty + CouncilModel.MemberCount(squad.Kind, squad.Star));
        Assert.True(View.LastSubmittedTriangles > emptyTriangles);
    }

    [Fact]
    public void CombatFrameDrawsTheWaveAndItsEffects() {
        Deploy(UnitKind.Ranger, 0); Deploy(UnitKind.BombardCannon, 1);
        GameHarness.Frames(1);
        int council = View.LastInstances, soldiers = Council.DeployedSquads().Sum(s => CouncilModel.MemberCount(s.Kind, s.Star));
        long perModel = View.LastUnculledModelTriangles / soldiers;
        Assert.True(Council.ToggleReady(0), Council.LastMessage);
        // Every soldier and enemy on the field is checked against the view once.
        Assert.True(GameHarness.RunUntil(() => game.Battle.AliveCount > 0, 3000));
        Assert.Equal(perModel * (soldiers + game.Battle.AliveCount), View.LastUnculledModelTriangles);
        Assert.True(GameHarness.RunUntil(() => game.Battle.Killed > 0, 6000));
        Assert.Same(game.Battle.Exploration, FogOfWarPresentation.Exploration);
        Assert.True(FrameMatchesRenderer());
        // Enemies, shots and the fallen are drawn besides the squads.
        Assert.True(View.LastInstances > council + game.Battle.AliveCount);
        Assert.True(View.LastSubmittedTriangles > 0);
    }

    [Fact]
    public void CameraCullingCountsWhatIsOutOfView() {
        Deploy(UnitKind.ShieldInfantry, 0); Deploy(UnitKind.Ranger, 1);
        GameHarness.Frames(1);
        int seen = View.LastInstances, culled = View.LastCulledModels;
        Transform eye = Camera.main.transform; Quaternion look = eye.rotation;
        try {
            // Looking up at the sky, every soldier is outside the view and is not submitted.
            eye.rotation = Quaternion.LookRotation(Vector3.up);
            GameHarness.Frames(1);
            Assert.True(View.LastCulledModels >= culled + 2 * CouncilModel.MemberCount(UnitKind.Ranger, 1));
            Assert.True(View.LastInstances < seen);
            // With culling off nothing is culled and everything is submitted again.
            View.EnableCameraCulling = false;
            GameHarness.Frames(1);
            Assert.Equal(0, View.LastCulledModels);
            Assert.True(View.LastInstances >= seen);
        } finally { eye.rotation = look; }
    }

    [Fact]
    public void EachFrameSubmitsOnlyThatFramesInstances() {
        Deploy(UnitKind.ShieldInfantry, 0);
        // Frames that change nothing submit the same batches, never the earlier frames' again.
        Assert.True(FrameMatchesRenderer(0f));
        int calls = View.LastDrawCalls, instances = View.LastInstances; long triangles = View.LastSubmittedTriangles;
        Assert.True(FrameMatchesRenderer(0f));
        Assert.Equal((calls, instances, triangles), (View.LastDrawCalls, View.LastInstances, View.LastSubmittedTriangles));
        // A squad sold is gone from the next frame.
        Assert.True(Council.Sell(0, Council.Players[0].Squads[0].Id));
        GameHarness.Frames(1);
        Assert.True(View.LastInstances < instances);
    }

    [Fact]
    public void FreshSetupAndReleasedLightingLeaveItDrawable() {
        // Wave 5 is fought at night: once dark, every squad's torch bearer lights a pool.
        Assert.True(Council.DebugFreshSetup(5, 100, 3));
        Deploy(UnitKind.ShieldInfantry, 0); Deploy(UnitKind.Ranger, 1);
        Assert.True(GameHarness.RunUntil(() => View.FriendlyNightStrength >= 1f, 200));
        Assert.Equal(2, View.LastTorchPools);
        Assert.Equal(2, View.LastTorchPointLights);
        View.ReleaseNightLighting();
        View.ResetForFreshSetup();
        Assert.True(FrameMatchesRenderer());
        Assert.True(View.LastDrawCalls > 0);
        Assert.Equal(2, View.LastTorchPools);
        // By day the torches go out again.
        Assert.True(Council.DebugFreshSetup(1, 100, 3));
        Deploy(UnitKind.ShieldInfantry, 0);
        Assert.True(GameHarness.RunUntil(() => View.FriendlyNightStrength <= 0f, 200));
        Assert.Equal(0, View.LastTorchPools);
    }
}
