using System;
using System.Collections.Generic;
using UnityEngine;
namespace Pritanor {
/// <summary>The enemy side of a wave: set-up of spawned enemies, their movement and attacks, enemy projectiles, effects and the recap.</summary>
public sealed partial class BattleSimulation {
    /// <summary>A shot in flight; it resolves when the battle clock reaches ImpactAt.</summary>
    private sealed class Projectile { public Vector3 From, To; public float LaunchedAt, ImpactAt, Damage, Radius; public int TargetId = -1; public DefenderState Source; public MemberCombatState SourceMember; }

    readonly List<Projectile> enemyProjectiles = new List<Projectile>(), broodProjectiles = new List<Projectile>(), deathCoils = new List<Projectile>(),
        timberShells = new List<Projectile>(), catapultStones = new List<Projectile>(), warAirshipShells = new List<Projectile>();
    bool BridgebreakerAtObjective;

    void ResetEncounterState() { throw new NotImplementedException(); }
    void InitializeMarchPlans() { throw new NotImplementedException(); }
    void ResetFlankPlans() { throw new NotImplementedException(); }
    void RefreshExploration() { throw new NotImplementedException(); }
    void InitializeMarchingEnemy(EnemyState enemy, EnemySpawn spawn) { throw new NotImplementedException(); }
    void InitializeTraversalEnemy(EnemyState enemy, int index) { throw new NotImplementedException(); }
    void InitializeGarrisonEnemy(EnemyState enemy, int index) { throw new NotImplementedException(); }
    void InitializeCemeteryEnemy(EnemyState enemy) { throw new NotImplementedException(); }
    void InitializeBridgebreaker(EnemyState enemy) { throw new NotImplementedException(); }
    void InitializeOrcAirship(EnemyState enemy) { throw new NotImplementedException(); }
    void InitializeWarAirship(EnemyState enemy) { throw new NotImplementedException(); }
    float EnemyPressureHealthMultiplier(EnemyKind kind, int wave, int players) { throw new NotImplementedException(); }
    void TickEnemy(EnemyState enemy, float dt) { throw new NotImplementedException(); }
    void TickEnemyProjectiles() { throw new NotImplementedException(); }
    void TickBroodProjectiles() { throw new NotImplementedException(); }
    void TickDeathCoils() { throw new NotImplementedException(); }
    void TickTimberShells() { throw new NotImplementedException(); }
    void TickOrcCatapultStones() { throw new NotImplementedException(); }
    void TickWarAirshipShells() { throw new NotImplementedException(); }
    void TickBurns() { throw new NotImplementedException(); }
    void TickEffects(float dt) { throw new NotImplementedException(); }
    void TickGarrisonWeapons(float dt) { throw new NotImplementedException(); }
    void FinishRecap(bool won) { throw new NotImplementedException(); }
    SquadWaveStats WaveStats(DefenderState d) { throw new NotImplementedException(); }
    void AddEffect(Vector3 from, Vector3 to, Color color, float life, float size, int type, bool explosion = false, int victim = -1, Vector3 launchVelocity = default, int sourceStar = 1, int sourceKind = -1, bool ability = false) { throw new NotImplementedException(); }
}
}
