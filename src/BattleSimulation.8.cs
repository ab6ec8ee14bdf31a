using System;
using System.Collections.Generic;
using UnityEngine;
namespace Pritanor {
/// <summary>The defender side of a wave: squads move, attack, cast, and their shots, mines and areas resolve.</summary>
public sealed partial class BattleSimulation {
    readonly List<Projectile> sapperBombs = new List<Projectile>(), siegeRounds = new List<Projectile>(), rangerArrows = new List<Projectile>();

    void TickDefender(DefenderState d, float dt) { throw new NotImplementedException(); }
    void TickSapperBombs() { throw new NotImplementedException(); }
    void TickRangerArrows() { throw new NotImplementedException(); }
    void TickSiegeRounds() { throw new NotImplementedException(); }
    void TickMines() { throw new NotImplementedException(); }
    void TickAreas() { throw new NotImplementedException(); }
    bool Hit(EnemyState enemy, float damage, DefenderState d, MemberCombatState m, bool b4 = false, bool b5 = false, bool b6 = false, float f7 = 1) { throw new NotImplementedException(); }
    void DamageArea(DefenderState d, MemberCombatState m, Vector3 center, float radius, float damage, bool b5 = false, float f6 = 1) { throw new NotImplementedException(); }
    void QueueArea(DefenderState d, MemberCombatState m, Vector3 center, float radius, float damage, float f5, float startAt, float interval, int pulses, float f9, float f10) { throw new NotImplementedException(); }
    bool QueueHunterBolt(DefenderState d, MemberCombatState m, EnemyState target, float damage, bool b4) { throw new NotImplementedException(); }
    bool QueueRangerVolley(DefenderState d, MemberCombatState m, EnemyState target, float damage) { throw new NotImplementedException(); }
    bool QueueSiege(DefenderState d, MemberCombatState m, EnemyState target, float damage, bool b4) { throw new NotImplementedException(); }
    bool CastIronrootBastion(DefenderState d, MemberCombatState m) { throw new NotImplementedException(); }
    bool CastTempestStorm(DefenderState d, MemberCombatState m, EnemyState target, float damage) { throw new NotImplementedException(); }
    void ApplyControl(EnemyState enemy, float stun, float slow) { throw new NotImplementedException(); }
    void RestoreMember(MemberCombatState m, float health) { throw new NotImplementedException(); }
    EnemyState AutoResponseTarget(DefenderState d, Vector3 p, float range, bool b) { throw new NotImplementedException(); }
    EnemyState PreferredCombatTarget(DefenderState d, Vector3 p, float range, bool b) { throw new NotImplementedException(); }
    EnemyState GyroAttackTarget(DefenderState d, MemberCombatState m, bool b) { throw new NotImplementedException(); }
    bool GyroFacesTarget(MemberCombatState m, EnemyState target) { throw new NotImplementedException(); }
    Vector3 AutoStation(DefenderState d) { throw new NotImplementedException(); }
    Vector3 ClosestRoadPoint(Vector3 p) { throw new NotImplementedException(); }
    float SoldierLeash(DefenderState d) { throw new NotImplementedException(); }
    bool InsideMeleeLeash(DefenderState d, EnemyState e) { throw new NotImplementedException(); }
    bool CanReviveMember(MemberCombatState m) { throw new NotImplementedException(); }
    bool RecoverySafe(DefenderState d) { throw new NotImplementedException(); }
    bool ScoutNeedsHealing(DefenderState d) { throw new NotImplementedException(); }
    void InterruptScoutRecovery(DefenderState d) { throw new NotImplementedException(); }
    bool HolyHealer(UnitKind kind) { throw new NotImplementedException(); }
    bool HunterPrey(EnemyState enemy) { throw new NotImplementedException(); }
    bool IsFrenzied(EnemyState enemy) { throw new NotImplementedException(); }
    bool IsSiege(UnitKind kind) { throw new NotImplementedException(); }
    bool LargeEnemy(EnemyState enemy) { throw new NotImplementedException(); }
}
}
