using System;
using System.Linq;
using Pritanor;
using Pritanor.Tests;
using UnityEngine;
using Xunit;

/// <summary>Deployed squads fight: each test begins a fresh wave-1 session on the same game and plays it frame by frame.</summary>
public class DefenderCombatTests : IClassFixture<GameFixture> {
    readonly ValeguardGame game;
    int nextEnemyId = 100000;
    CouncilModel Council => game.Council;
    CanyonTerrain Map => game.Map;
    BattleSimulation Battle => game.Battle;
    public DefenderCombatTests(GameFixture fixture) { game = fixture.Game; }

    /// <summary>A fresh wave-1 session; commander 0 plants the war flag at home, where the tests' squads stand.</summary>
    Vector3 Fresh() {
        Assert.True(Council.DebugFreshSetup(1, 500, 9));
        GameHarness.Frames(1);
        CommanderState p = Council.Players[0];
        Assert.True(Council.PlaceFlag(0, p.HomeX, p.HomeZ));
        return new Vector3(p.HomeX, 0f, p.HomeZ);
    }
    /// <summary>Grants commander 0 a squad and deploys it at the first spot near the point that the valley accepts.</summary>
    SquadState Deploy(UnitKind kind, int star, Vector3 near, TargetPriority priority = TargetPriority.Auto) {
        Assert.True(Council.DebugGrantUnit(0, kind, star), Council.LastMessage);
        SquadState squad = Council.Players[0].Squads[^1];
        for (float r = 0f; r < 15f; r += 1.5f)
            for (int a = 0; a < 8; a++)
                if (Map.TryPlacement(near + Quaternion.Euler(0f, a * 45f, 0f) * Vector3.forward * r, kind, out Vector3 at, out _, star)) {
                    Assert.True(Council.DeployAt(0, squad.Id, at.x, at.y, at.z), Council.LastMessage);
                    if (priority != TargetPriority.Auto) Assert.True(Council.SetTargetPriority(0, squad.Id, priority));
                    return squad;
                }
        throw new InvalidOperationException("No valid spot near " + near);
    }
    /// <summary>Every active commander readies; the next frame begins the wave.</summary>
    void Ready() {
        foreach (CommanderState p in Council.Players) if (p.IsActive) Assert.True(Council.ToggleReady(p.Id), Council.LastMessage);
        GameHarness.Frames(1);
        Assert.True(Battle.Running);
    }
    DefenderState Of(SquadState squad) => Battle.Defenders.Single(d => d.Squad == squad);
    /// <summary>A fresh session whose wave has begun with one squad at commander 0's home.</summary>
    DefenderState Alone(UnitKind kind, int star = 1, TargetPriority priority = TargetPriority.Auto) {
        SquadState squad = Deploy(kind, star, Fresh(), priority);
        Ready();
        return Of(squad);
    }
    /// <summary>An enemy held where it stands (stunned, so it neither walks nor strikes) at a distance in front of the squad, which faces south.</summary>
    EnemyState Enemy(EnemyKind kind, DefenderState d, float ahead, float across = 0f, float health = 400f) {
        Vector3 at = d.Position + new Vector3(across, 0f, -ahead);
        at.y = Map.GroundHeight(at) + (kind == EnemyKind.Harpy ? 6f : 0f);
        var e = new EnemyState { Id = nextEnemyId++, Kind = kind, Position = at, Health = health, MaxHealth = health, StunnedUntil = 1e6f };
        Battle.Enemies.Add(e);
        return e;
    }
    static bool Hurt(EnemyState e) => e.Health < e.MaxHealth;
    static float Share(DefenderState d) => CouncilModel.Definitions[(int)d.Squad.Kind].Damage * d.DamageScale / d.Members.Length;
    static bool Frames(Func<bool> until, float seconds) => GameHarness.RunUntil(until, (int)(seconds * 30));

    [Fact]
    public void SquadsDeployedAlongTheRoadsWinWaveOneAndTheRecapAndBountyCreditTheirKills() {
        Fresh();
        CommanderState p = Council.Players[0];
        var squads = new System.Collections.Generic.List<SquadState>();
        foreach (Vector3[] road in Map.Routes.Take(4)) {
            Vector3 post = road[road.Length * 3 / 4], along = road[road.Length * 3 / 4 + 1] - post;
            Vector3 side = new Vector3(along.z, 0f, -along.x).normalized * 6f;
            squads.Add(Deploy(UnitKind.Oathblade, 3, post + side));
            squads.Add(Deploy(UnitKind.Ranger, 3, post - side));
        }
        Ready();
        Assert.True(GameHarness.RunUntil(() => Council.Phase != Phase.Combat, 3000, 0.1f));

        Assert.Equal(Phase.Council, Council.Phase);
        Assert.Equal(2, Council.Wave);
        Assert.Equal(0, Battle.Leaked);
        Assert.Equal(Battle.Total, Battle.Killed);
        // With no forts in wave 1, every kill is a squad's, and the recap credits each to the squad that made it.
        BattleRecap recap = Battle.Recap;
        Assert.True(recap.Won);
        Assert.Equal(Battle.Killed, recap.Squads.Sum(s => s.Kills));
        Assert.Equal(squads.Select(s => s.Id).OrderBy(id => id), recap.Squads.Select(r => r.SquadId).OrderBy(id => id));
        Assert.True(recap.Squads.Count(r => r.Kills > 0) >= 4);
        // Each kill paid its bounty into the wave pool, which the two commanders share; the win pays it out with the wave's income.
        int pool = Battle.Enemies.Sum(e => BattleSimulation.BountyUnits(e.Kind));
        Assert.Equal(pool / 2, p.LastWaveRawBountyUnits);
        Assert.True(p.LastWaveBountyUnits > 0);
        Assert.Equal(500 + p.LastWaveIncome, p.Gold);
    }

    [Fact]
    public void TargetPriorityDecidesWhichEnemyASquadShootsFirst() {
        foreach (TargetPriority priority in new[] { TargetPriority.Auto, TargetPriority.AirFirst, TargetPriority.Strongest }) {
            DefenderState d = Alone(UnitKind.Ranger, 1, priority);
            EnemyState near = Enemy(EnemyKind.Orc, d, 4f), harpy = Enemy(EnemyKind.Harpy, d, 6f, 2f), troll = Enemy(EnemyKind.Troll, d, 7f, -2f, 900f);
            // Under Auto the squad first answers an enemy that is attacking it, even a farther one.
            EnemyState attacker = Enemy(EnemyKind.Orc, d, 8f, 3f);
            attacker.OrcTargetSquad = d;
            EnemyState[] all = { near, harpy, troll, attacker };
            Assert.True(Frames(() => all.Any(Hurt), 4f));
            EnemyState expected = priority == TargetPriority.AirFirst ? harpy : priority == TargetPriority.Strongest ? troll : attacker;
            Assert.Equal(new[] { expected }, all.Where(Hurt));
        }
        // An enemy whose weakpoint is exposed draws every squad's fire first.
        DefenderState strongest = Alone(UnitKind.Ranger, 1, TargetPriority.Strongest);
        EnemyState exposed = Enemy(EnemyKind.Orc, strongest, 7f), big = Enemy(EnemyKind.Troll, strongest, 5f, 0f, 900f);
        exposed.WeakpointUntil = 1e6f;
        Assert.True(Frames(() => Hurt(exposed) || Hurt(big), 4f));
        Assert.False(Hurt(big));
    }

    [Fact]
    public void ABattleClericRalliesARoutedSquadThenHealsAWoundedOneAndRevivesItsFallen() {
        Vector3 home = Fresh();
        SquadState vanguards = Deploy(UnitKind.ShieldInfantry, 1, home), routed = Deploy(UnitKind.Oathblade, 1, home + Vector3.right * 5f);
        Deploy(UnitKind.BattleCleric, 1, home + Vector3.forward * 5f);
        Ready();
        DefenderState wounded = Of(vanguards), fallen = Of(routed);
        MemberCombatState dead = wounded.Members[0], hurt = wounded.Members[1];
        dead.Health = 0f; hurt.Health = hurt.MaxHealth * .4f;
        foreach (MemberCombatState m in fallen.Members) m.Health = 0f;
        GameHarness.Frames(1);
        Assert.False(fallen.Alive);
        // Helped by the clerics, the routed squad rallies well before twenty seconds of regrouping alone.
        Assert.True(Frames(() => fallen.Alive, 10f));
        Assert.True(Frames(() => dead.Alive && hurt.Health >= hurt.MaxHealth - .01f, 15f));
    }

    [Fact]
    public void AFrostMagesBlizzardPulsesDamageAndDeepSlowOverItsArea() {
        DefenderState d = Alone(UnitKind.FrostMage, 2);
        EnemyState orc = Enemy(EnemyKind.Orc, d, 6f);
        foreach (MemberCombatState m in d.Members) m.Mana = m.MaxMana;
        Assert.True(Frames(() => Battle.Areas.Count > 0, 1f));
        BattleArea blizzard = Battle.Areas[0];
        Assert.Equal((int)UnitKind.FrostMage, blizzard.SourceKind);
        Assert.Equal(8, blizzard.PulsesLeft);
        // The mages stop shooting, so the pool alone hurts the orc: eight pulses of a quarter share each, as magic against no ward.
        foreach (MemberCombatState m in d.Members) { m.AttackTimer = 1e6f; m.Mana = 0f; }
        float before = orc.Health;
        Assert.True(Frames(() => !Battle.Areas.Contains(blizzard), 6f));
        Assert.Equal(8 * Share(d) * .25f * d.Members.Count(m => m.Casts > 0), before - orc.Health, 2);
        Assert.True(orc.SlowFraction >= .6f && orc.SlowUntil > Battle.Elapsed);
    }

    [Fact]
    public void SappersLayMinesOnTheRoadThatBlowOnceUnderAnEnemy() {
        Fresh();
        Vector3[] road = Map.Routes[1];
        Vector3 post = road[road.Length * 3 / 4] + Vector3.right * 7f;
        SquadState squad = Deploy(UnitKind.Sapper, 1, post);
        Ready();
        DefenderState d = Of(squad);
        // With no enemy in reach a full mana bar lays a mine on the nearest stretch of road.
        foreach (MemberCombatState m in d.Members) m.Mana = m.MaxMana;
        GameHarness.Frames(2);
        Assert.Equal(d.Members.Length, Battle.Mines.Count);
        Assert.All(Battle.Mines, mine => Assert.InRange(Map.Routes.Min(r => FlatDistanceToRoad(r, mine.Position)), 0f, .01f));
        foreach (MemberCombatState m in d.Members) m.AttackTimer = 1e6f;
        // The squad's overlapping mines go off together, dealing the strongest blast once.
        BlastMine first = Battle.Mines[0];
        EnemyState orc = Enemy(EnemyKind.Orc, d, 0f, 0f, 900f);
        orc.Position = first.Position;
        Assert.True(Frames(() => Battle.Mines.Count == 0, 2f));
        Assert.Equal(first.Damage, orc.MaxHealth - orc.Health, 2);
    }
    static float FlatDistanceToRoad(Vector3[] road, Vector3 p) {
        float best = float.MaxValue;
        for (int i = 0; i + 1 < road.Length; i++) {
            Vector3 a = road[i], ab = road[i + 1] - a; ab.y = 0f;
            float t = Mathf.Clamp01(Vector3.Dot(new Vector3(p.x - a.x, 0f, p.z - a.z), ab) / Mathf.Max(1e-6f, ab.sqrMagnitude));
            best = Mathf.Min(best, BattleSimulation.FlatDistance(a + ab * t, p));
        }
        return best;
    }

    [Fact]
    public void CannonballsFlyToTheTargetAndBurstOverTheEnemiesAroundIt() {
        DefenderState d = Alone(UnitKind.BombardCannon);
        EnemyState target = Enemy(EnemyKind.Orc, d, 9f), beside = Enemy(EnemyKind.Orc, d, 9f, 1.5f);
        // Fired, the ball is in the air: a flight effect and no damage yet.
        Assert.True(Frames(() => Battle.Effects.Any(e => e.SourceKind == (int)UnitKind.BombardCannon && e.Type == 0), 4f));
        Assert.False(Hurt(target) || Hurt(beside));
        Assert.True(Frames(() => Hurt(target), 3f));
        // The blast falls off from its centre: the neighbour takes less.
        Assert.True(Hurt(beside) && beside.Health > target.Health);
        Assert.Contains(Battle.Effects, e => e.SourceKind == (int)UnitKind.BombardCannon && e.Type == 1 && e.Explosion);
    }

    [Fact]
    public void HitsFollowTheMatchupOfDamageSchoolArmourPierceAndWards() {
        // Bolts (piercing, 80% pierce) lose 4% to a troll's 20% armour; frost shards (magic) lose 30% to a skeleton's ward; arrows gain 15% on it.
        foreach (var (kind, enemy, multiplier) in new[] { (UnitKind.Arbalest, EnemyKind.Troll, .96f), (UnitKind.FrostMage, EnemyKind.Skeleton, .7f), (UnitKind.WindrunnerSentinel, EnemyKind.Skeleton, 1.15f) }) {
            DefenderState d = Alone(kind);
            EnemyState e = Enemy(enemy, d, 6f, 0f, 5000f);
            Assert.True(Frames(() => Hurt(e), 4f));
            Assert.Equal(Share(d) * multiplier, e.MaxHealth - e.Health, 2);
        }
    }

    [Fact]
    public void PhalanxShieldsStopShotsFromTheFrontAndTheirCanopyBluntsLightBombsButNotCannonFire() {
        // Facing 0 turns the phalanx north, towards the squad; 180 turns its back. A phalanx that is not stunned holds its canopy up.
        foreach (var (kind, facing, stunned, multiplier) in new[] { (UnitKind.Arbalest, 0f, true, 0f), (UnitKind.Arbalest, 180f, true, .96f),
                     (UnitKind.Sapper, 0f, false, .85f * .35f), (UnitKind.BombardCannon, 0f, false, 1f) }) {
            DefenderState d = Alone(kind);
            EnemyState phalanx = Enemy(EnemyKind.Phalanx, d, 5f, 0f, 5000f);
            phalanx.Facing = facing;
            if (!stunned) { phalanx.StunnedUntil = 0f; phalanx.Segment = 1; }
            bool hurt = Frames(() => Hurt(phalanx), 5f);
            Assert.Equal(multiplier > 0f, hurt);
            if (hurt) Assert.Equal(Share(d) * multiplier, phalanx.MaxHealth - phalanx.Health, 2);
            else Assert.True(phalanx.EmbeddedArrowCount > 0);
        }
    }

    [Fact]
    public void NeighbouringVanguardsCastersAndArtilleryGiveTheirFormationBonuses() {
        Vector3 home = Fresh();
        SquadState blades = Deploy(UnitKind.Oathblade, 1, home), alone = Deploy(UnitKind.Oathblade, 1, home + new Vector3(30f, 0f, -30f));
        Deploy(UnitKind.ShieldInfantry, 1, home + Vector3.right * 4f); Deploy(UnitKind.ShieldInfantry, 1, home + Vector3.left * 4f);
        Deploy(UnitKind.FrostMage, 1, home + Vector3.forward * 4f); Deploy(UnitKind.BombardCannon, 1, home + Vector3.back * 4f);
        Ready();
        FormationBonuses bonuses = Of(blades).Bonuses, lone = Of(alone).Bonuses;
        Assert.Equal(1.2f, bonuses.MeleeDamageMultiplier, 4);
        Assert.Equal(2f, bonuses.BasicAttackMana);
        Assert.Equal(Map.IsHighGround(Of(blades).Anchor) ? 1.25f : 1.1f, bonuses.SplashMultiplier, 4);
        Assert.Equal((1f, 0f), (lone.MeleeDamageMultiplier, lone.BasicAttackMana));
    }
}
