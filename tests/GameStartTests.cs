using Pritanor;
using Pritanor.Tests;
using UnityEngine;
using Xunit;

/// <summary>Job 1: the game root creates its parts, joins them and drives them frame by frame.</summary>
public class GameStartTests {
    [Fact]
    public void TheRootBuildsTheValleyRendersEachFrameAndBeginsTheWaveWhenTheCouncilEntersCombat() {
        ValeguardGame game = GameHarness.Start();
        Assert.NotEmpty(game.Map.Routes);
        Assert.Same(game.Relay, game.GetComponent<RelaySession>());
        Assert.Same(game.Zones, game.GetComponent<CommandZonePresentation>());
        Assert.Same(game.Battle.Exploration, FogOfWarPresentation.Exploration);
        Assert.False(game.Online.Started);
        foreach (CommanderState p in game.Council.Players) if (p.IsActive) Assert.True(game.Council.ToggleReady(p.Id));
        Assert.False(game.Battle.Running);
        GameHarness.Frames(2);
        Assert.True(game.Battle.Running);
        Assert.Equal(game.Council.Wave, game.Battle.WaveNumber);
        Assert.True(game.Battle.Elapsed > 0f);
        // Each frame renders the battle: the first enemies on the field are drawn.
        Assert.True(GameHarness.RunUntil(() => game.Battle.AliveCount > 0, 600));
        GameHarness.Frames(1);
        Assert.True(game.Presentation.LastDrawCalls > 0);
    }
}
