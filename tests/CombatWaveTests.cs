using System;
using System.Linq;
using Pritanor;
using UnityEngine;
using Xunit;

/// <summary>One game root, its valley built once, for every wave below; each test starts a fresh campaign on it.</summary>
public class CombatWaveTests : IClassFixture<Pritanor.Tests.GameFixture> {
    const float Step = .1f;
    readonly ValeguardGame game;
    CouncilModel Council => game.Council;
    BattleSimulation Battle => game.Battle;

    public CombatWaveTests(Pritanor.Tests.GameFixture fixture) { game = fixture.Game; }

    // A fresh campaign at the wave; commanders act through the council, and the next frame begins the wave.
    void Setup(int wave, int players) { Council.Reset(7319, players); Assert.True(Council.DebugFreshSetup(wave, 50, 9)); }
    void Ready() {
        foreach (CommanderState p in Council.Players) if (p.IsActive) Assert.True(Council.ToggleReady(p.Id));
        Frame();
        Assert.True(Battle.Running); Assert.Equal(Council.Wave, Battle.WaveNumber);
    }
    static void Frame() => StandInEngine.Frame(Step);
    void RunWave(Action each = null, int maxFrames = 9000) {
        for (int i = 0; i < maxFrames && Council.Phase == Phase.Combat; i++) { Frame(); each?.Invoke(); }
        Assert.NotEqual(Phase.Combat, Council.Phase);
        Assert.False(Battle.Running);
    }
    // Squads of player 0, free-placed on the roads the given number of points before the gate.
    void Deploy(UnitKind kind, int star, int count, int back) {
        CommanderState p = Council.Players[0];
        Assert.True(Council.PlaceFlag(0, p.HomeX, p.HomeZ));
        for (int i = 0; i < count; i++) {
            Assert.True(Council.DebugGrantUnit(0, kind, star));
            Vector3[] road = game.Map.Routes[i % 4];
            Assert.True(game.Map.TryPlacement(road[road.Length - back] + new Vector3(2.5f, 0f, 0f), kind, out Vector3 spot, out _));
            Assert.True(Council.DeployAt(0, p.Squads[p.Squads.Count - 1].Id, spot.x, spot.y, spot.z));
        }
    }
    int OnField => Battle.Spawned - Battle.Killed - Battle.SelfDestructed - Battle.Leaked;

    [Fact]
    public void UnopposedFirstWaveSpawnsByPacketsMarchesLeaksAndIsPaid() {
        Setup(1, 2);
        int bank = Council.Players[0].Gold;
        Ready();
        WavePacket[] plan = Battle.PacketPlan;
        Assert.Equal(BattleSimulation.BuildPacketPlan(1, 2).Length, plan.Length);
        Assert.Equal(BattleSimulation.WaveSize(1, 2), Battle.Total);
        // Each packet spawns across its own window; between packets the plan shows the break.
        while (Battle.Elapsed < plan[0].EndAt - Step) { Frame(); Assert.True(Battle.Spawned <= plan[0].Count); }
        Frame(); Frame();
        Assert.Equal(plan[0].Count, Battle.Spawned);
        Assert.True(Battle.InPacketBreak); Assert.Equal(plan[1].StartAt, Battle.NextPacketAt);
        // Every enemy walks its road toward the gate: each is nearer its road's end than where it spawned.
        EnemyState first = Battle.Enemies[0];
        Vector3[] road = game.Map.Routes[first.Route];
        float start = BattleSimulation.FlatDistance(game.Map.SpawnPosition(first.Route, 1, first.Kind), road[road.Length - 1]);
        Assert.True(BattleSimulation.FlatDistance(first.Position, road[road.Length - 1]) < start - 20f);
        Assert.True(Battle.Enemies.All(e => e.Alive && e.MovementVelocity.magnitude > 0f));

        RunWave();
        // Nothing stood in their way: every enemy reached the gate and cost it one point.
        Assert.Equal(Battle.Total, Battle.Leaked); Assert.Equal(0, Battle.Killed);
        Assert.Equal(100f - Battle.Leaked, Council.FortressHealth);
        Assert.Equal(Phase.Council, Council.Phase); Assert.Equal(2, Council.Wave); Assert.Equal(1, Council.WonWaves);
        CommanderState p = Council.Players[0];
        Assert.Equal(0, p.LastWaveFlawless); Assert.Equal(0, p.FlawlessStreak);
        Assert.Equal(bank + p.LastWaveIncome, p.Gold);
        Assert.Equal("Wave repelled. Your army holds its posts; reinforce and reposition during the council.", Battle.EventMessage);
        // The recap sums the wave up for the commanders who took part.
        BattleRecap recap = Battle.Recap;
        Assert.True(recap.IsValid());
        Assert.True(recap.Won); Assert.Equal(1, recap.Wave); Assert.Equal(Battle.Leaked, recap.Leaks); Assert.Equal(0, recap.Kills);
        Assert.Equal(Council.FortressHealth, recap.GateHealth); Assert.Equal(Battle.Elapsed, recap.Duration);
        Assert.Equal(new[] { Council.Players[0].Name, Council.Players[1].Name, null, null }, recap.CommanderNames);
        Assert.Empty(recap.Squads);
        Assert.Equal(p.LastWaveIncome, recap.Earnings[0].Gold); Assert.Equal(CouncilModel.BaseIncome(1), recap.Earnings[0].BaseGold);
        Assert.Equal(p.LastWaveXp, recap.Earnings[0].Xp); Assert.Equal(0, recap.Earnings[2].Gold);
    }

    [Fact]
    public void EnemiesStrikeTheSquadInTheirWayUntilItRouts() {
        Setup(1, 1);
        Deploy(UnitKind.Sapper, 1, 1, 30);
        Ready();
        DefenderState squad = Assert.Single(Battle.Defenders);
        for (int i = 0; i < 3000 && squad.Alive; i++) Frame();
        // Its soldiers fell one by one; with the last down the squad routs.
        Assert.True(squad.Routed);
        Assert.All(squad.Members, m => Assert.False(m.Alive));
        Assert.Equal("Sappers routed!", Battle.EventMessage);
        RunWave();
        SquadWaveStats stats = Assert.Single(Battle.Recap.Squads);
        Assert.Equal(squad.Squad.Id, stats.SquadId); Assert.Equal(UnitKind.Sapper, stats.Kind);
        Assert.True(stats.DamageTaken >= squad.MaxHealth - .01f);
    }

    [Fact]
    public void UndefendedGateFallsAndTheWaveIsLost() {
        Setup(2, 4);
        Ready();
        RunWave();
        Assert.Equal(Phase.Defeat, Council.Phase); Assert.Equal(0f, Council.FortressHealth); Assert.Equal(1, Council.LostWaves);
        Assert.Equal("The mountain gate has fallen.", Battle.EventMessage);
        Assert.Equal(100, Battle.Leaked);
        BattleRecap recap = Battle.Recap;
        Assert.True(recap.IsValid()); Assert.False(recap.Won); Assert.Equal(0f, recap.GateHealth);
        Assert.All(recap.Earnings, e => Assert.Equal(0, e.Gold));
    }

    [Fact]
    public void PacketsKeepWithinTheEnemyLimitAndBroodBirthsQueueForRoom() {
        Setup(8, 4);
        Deploy(UnitKind.IronrootAncient, 3, 4, 30);
        Ready();
        int schedule = Battle.Total, peak = 0, queued = 0;
        RunWave(() => {
            peak = Math.Max(peak, OnField); queued = Math.Max(queued, Battle.PendingBirths);
            Assert.True(OnField <= BattleSimulation.MaxConcurrentEnemies);
            Assert.True(Battle.AliveCount <= BattleSimulation.MaxConcurrentEnemies);
        });
        // The field filled up, held packets back, and brood that landed then waited for room.
        Assert.Equal(BattleSimulation.MaxConcurrentEnemies, peak);
        Assert.True(queued > 0);
        // Every birth, queued or not, was admitted and counted into the wave before it could end.
        Assert.Equal(0, Battle.PendingBirths);
        Assert.True(Battle.Total > schedule); Assert.Equal(Battle.Total, Battle.Spawned);
        Assert.True(Battle.SelfDestructed > 0);
        Assert.Equal(Battle.Total, Battle.Killed + Battle.Leaked + Battle.SelfDestructed);
    }

    [Fact]
    public void WaveFiveBossSpawnsFromItsContractAndItsBreachFailsIt() {
        Setup(5, 1);
        Ready();
        BountyContractState contract = Battle.Contract;
        Assert.Equal(BountyContractStatus.Active, contract.Status);
        Assert.Equal(BattleSimulation.WaveSize(5, 1) + 1, Battle.Total);
        while (contract.EnemyId < 0) { Assert.True(Battle.Elapsed < contract.SpawnAt + 1f); Frame(); }
        EnemyState boss = Battle.Enemies.Single(e => e.Id == contract.EnemyId);
        Assert.Equal(EnemyKind.Ram, boss.Kind); Assert.Equal(2, boss.Star); Assert.Equal(5, boss.ContractWave);
        Assert.True(Battle.Elapsed >= contract.SpawnAt);
        Assert.StartsWith("MILESTONE BOSS — The Bridgebreaker has entered the valley.", Battle.EventMessage);

        float gate = 0f, fell = 0f;
        for (int i = 0; i < 9000 && contract.Status == BountyContractStatus.Active; i++) { gate = Council.FortressHealth; Frame(); fell = gate - Council.FortressHealth; }
        // It marched its road to the Stone Seal, broke through, and the breach cost the gate its 15.
        Assert.Equal(BountyContractStatus.Failed, contract.Status);
        Assert.Equal("The Bridgebreaker crossed the Stone Seal.", contract.Outcome);
        Assert.False(boss.Alive); Assert.True(game.Map.BarrierBroken);
        Assert.True(fell >= BountyContracts.FailureGateDamage);
        Assert.True(Council.ContractResolved); Assert.False(Council.ContractSucceeded);
        RunWave();
        Assert.Equal(Phase.Council, Council.Phase);
        Assert.Equal(0, Battle.Recap.Earnings[0].BossXp); Assert.Equal(-1, Battle.Recap.Earnings[0].BossRecruit);
        Assert.Empty(Council.Players[0].PendingContractRewards);
    }

    [Fact]
    public void WaveFiveBossFallingToTheSquadsCompletesTheContractAndQueuesItsReward() {
        Setup(5, 1);
        Deploy(UnitKind.Arbalest, 3, 1, 12);
        Ready();
        BountyContractState contract = Battle.Contract;
        while (contract.EnemyId < 0) Frame();
        // The boss is brought, nearly spent, before the squad on the west road.
        EnemyState boss = Battle.Enemies.Single(e => e.Id == contract.EnemyId);
        Vector3[] road = game.Map.Routes[0];
        boss.Position = road[road.Length - 12]; boss.Health = 1f;
        int xp = Council.Players[0].Xp, level = Council.Players[0].Level;
        for (int i = 0; i < 600 && contract.Status == BountyContractStatus.Active; i++) Frame();
        Assert.Equal(BountyContractStatus.Completed, contract.Status);
        Assert.False(boss.Alive);
        Assert.True(Council.ContractResolved); Assert.True(Council.ContractSucceeded);
        Assert.Single(Council.Players[0].PendingContractRewards);
        Assert.True(Council.Players[0].Xp > xp || Council.Players[0].Level > level);
        RunWave();
    }

    [Fact]
    public void GarrisonsOpenForTheWaveAreAttackedCanFallAndPayWhileHeld() {
        Setup(4, 1);
        Ready();
        ForwardOutpostState[] sites = Battle.Outposts.States;
        Assert.True(sites[0].Built && sites[1].Built); Assert.All(sites.Skip(2), s => Assert.False(s.Built));
        Assert.Equal(ForwardOutposts.HealthForSite(0, 1, 0), sites[0].MaxHealth);
        float lowest = sites[0].MaxHealth; string fallen = null;
        RunWave(() => { lowest = Math.Min(lowest, sites[0].Health); if (Battle.EventMessage.EndsWith("has fallen!")) fallen = Battle.EventMessage; });
        // Westwatch held under attack, Eastwatch fell; only the held one pays.
        Assert.True(lowest < sites[0].MaxHealth);
        Assert.False(sites[0].Destroyed); Assert.True(sites[1].Destroyed);
        Assert.Equal("Eastwatch has fallen!", fallen);
        CommanderState p = Council.Players[0];
        Assert.Equal(3, p.LastWaveOutpostGold); Assert.Equal(1, p.LastWaveOutpostXp);
        Assert.Equal(1, Battle.Recap.ForwardBasesSecured); Assert.Equal(2, Battle.Recap.ForwardBasesAvailable);
        // In the council the held watch is repaired and can be upgraded; the fallen one cannot.
        Assert.Equal(sites[0].MaxHealth, sites[0].Health);
        int gold = p.Gold;
        Assert.True(Council.UpgradeGarrison(0, Battle.Outposts, 0, 0));
        Assert.Equal(gold - ForwardOutposts.UpgradeCost(0), p.Gold);
        Assert.Equal(1, sites[0].UpgradeLevel); Assert.Equal(ForwardOutposts.HealthForSite(0, 1, 1), sites[0].Health);
        Assert.False(Council.UpgradeGarrison(0, Battle.Outposts, 1, 0));
        Assert.Equal("Complete and defend the watchtower before upgrading it.", Council.LastMessage);
        // A second commander joins: at the next wave the held watch stands at full health for the party.
        Assert.True(Council.SetPlayerActive(1, true));
        Ready();
        Assert.Equal(ForwardOutposts.HealthForSite(0, 2, 1), sites[0].MaxHealth); Assert.Equal(sites[0].MaxHealth, sites[0].Health);
        RunWave();
    }
}
