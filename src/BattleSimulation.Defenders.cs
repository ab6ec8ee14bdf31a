/*
 * Runs the defending squads' part of each battle tick and resolves the delayed effects they leave
 * behind. TickDefender moves each living member through fear, movement and targeting, then calls
 * Act, which either spends a full mana bar through CastAbility or makes the kind-specific basic
 * attack in Attack. Slow attacks are queued as Shot records, and mines and pulsing areas sit in
 * Mines and Areas; the Tick loops below fire each of them once the battle clock passes its time.
 * Hit settles the damage itself (school, phalanx shields, armour, weakpoints) and calls Kill.
 * Scratch lists are shared between methods rather than made per call.
 */
using System.Collections.Generic;
using UnityEngine;
namespace Pritanor {
/// <summary>The defender side of a wave: squads move, attack, cast, and their shots, mines and areas resolve.</summary>
public sealed partial class BattleSimulation {
    /// <summary>A friendly shot in flight; it lands when the battle clock reaches ImpactAt.</summary>
    private sealed class Shot { public Vector3 From, To; public float ImpactAt, Damage, Radius; public EnemyState Target; public DefenderState Source; public MemberCombatState Member; public bool Ability, Bolt; }

    /// <summary>
    /// Pending shots by delivery. TickSapperBombs resolves sapperBombs and TickRangerArrows
    /// resolves rangerArrows. siegeRounds holds both splash shells and single-target hunter bolts;
    /// TickSiegeRounds tells them apart by the Bolt flag.
    /// </summary>
    readonly List<Shot> sapperBombs = new List<Shot>(), siegeRounds = new List<Shot>(), rangerArrows = new List<Shot>();
    /// <summary>
    /// Scratch lists reused across calls. splashTargets serves cleave, shards, volleys and rifle
    /// picks. areaTargets serves blasts, pulses, chain links, mines and rooting. chained is the
    /// lightning chain's visited set. scan serves nearest-target searches, canopy checks and
    /// recovery checks. Changing a method so that it fills one of these lists while an outer loop
    /// is still iterating it would disturb that loop.
    /// </summary>
    readonly List<EnemyState> splashTargets = new List<EnemyState>(), areaTargets = new List<EnemyState>(), chained = new List<EnemyState>(), scan = new List<EnemyState>();
    /// <summary>
    /// Id given to each BattleArea by QueueArea. It starts at 1 and rises by one per area.
    /// </summary>
    int nextAreaId = 1;
    // A mine arms this long after it is laid and goes off when a ground enemy comes this close.
    const float MineArmSeconds = 1f, MineTrigger = 1.5f, ScoutRifleRange = 9f;

    /// <summary>
    /// Advances one squad by dt seconds. A routed squad only rallies. Otherwise the squad first
    /// picks one shared target. The gyrocopter gets none here because Fly chooses per member. Melee
    /// kinds search from their station, and ranged kinds search from where the squad stands. Ranged
    /// members then shoot that target from their posts, while melee members may each engage their
    /// own foe through SoldierEngagement.
    /// </summary>
    void TickDefender(DefenderState d, float dt) {
        EnsureFriendlySpace();
        UpdateHealth(d);
        if (!d.Alive) { Rally(d, dt); return; }
        UnitKind kind = d.Squad.Kind; UnitDef def = CouncilModel.Definitions[(int)kind];
        // Scouts recover on their own once they have stopped fighting and no enemy is near.
        if (kind == UnitKind.ScoutBrigade && Elapsed >= d.NextRepair && d.Health < d.MaxHealth && RecoverySafe(d)) HealSquad(d, d.MaxHealth * 0.04f * dt, false);
        // walk is used for fleeing and for ranged members returning to their posts, and it never
        // drops below 3 m/s. Melee approach further down uses def.MoveSpeed without that floor.
        float range = Range(d), walk = Mathf.Max(3f, def.MoveSpeed);
        // Melee kinds search out to the wave's aggro radius around their combat station or anchor,
        // so they pick foes they can run to. Ranged kinds look only within their own range of the
        // squad's position.
        EnemyState squadTarget = kind == UnitKind.DwarfGyrocopter ? null : def.IsMelee
            ? SelectTarget(d, AutoStation(d), AggroRadius(kind, council.Wave), d.Squad.Priority) : SelectTarget(d, d.Position, range, d.Squad.Priority);
        // Filled once per melee squad, before any member walks this tick.
        if (def.IsMelee) Collect(AutoStation(d), SoldierLeash(d), movementTargets);
        foreach (MemberCombatState m in d.Members) {
            if (!m.Alive) continue;
            // Expired shields are cleared first, so shield state is current even for members that
            // are stunned or frozen this tick.
            ExpireShield(m);
            // The timer keeps running down through stuns and freezes. A member leaving a stun can
            // therefore strike at once if its interval has passed.
            m.AttackTimer -= dt;
            if (m.FrozenForWave || m.StunnedUntil > Elapsed) continue;
            // Gyrocopter members skip fear and every ground rule below.
            if (kind == UnitKind.DwarfGyrocopter) { Fly(d, m, def, range, dt); continue; }
            if (m.FearUntil > Elapsed) {
                Vector3 away = m.BodyPosition - m.FearFrom; away.y = 0f;
                // Each step, a feared member heads for a point 3 m further from the fear's source
                // at walk speed. If it stands on that source (squared offset under 0.01), it backs
                // along Vector3.back instead of normalising a near-zero vector.
                Walk(d, m, m.BodyPosition + (away.sqrMagnitude > 0.01f ? away.normalized : Vector3.back) * 3f, walk * dt);
                continue;
            }
            if (!def.IsMelee) {
                // A ranged member walks back only when more than 0.1 m off its post and not
                // lunging. It still shoots from wherever it stands.
                if (FlatSqr(m.BodyPosition, m.Post) > 0.01f && m.LungeUntil <= Elapsed) Walk(d, m, m.Post, walk * dt);
                // Clerics run their own logic and never use the shared target.
                if (kind == UnitKind.BattleCleric) { TickCleric(d, m); continue; }
                m.TargetEnemyId = squadTarget != null ? squadTarget.Id : -1;
                if (squadTarget != null) FaceSoldier(m, squadTarget.Position, dt);
                // MemberReach widens the range, so members spread out in formation still count as
                // in range.
                bool near = squadTarget != null && FlatDistance(m.Position, squadTarget.Position) <= range + d.MemberReach;
                // Attacking also requires facing the target; casting only needs near.
                Act(d, m, def, squadTarget, near, near && FacesTarget(m, squadTarget));
                continue;
            }
            // The rifle is tried before the sword. When a shot was fired, the member does nothing
            // else this tick.
            if (kind == UnitKind.ScoutBrigade && ScoutRifle(d, m, def, dt)) continue;
            EnemyState target = SoldierEngagement(d, m, squadTarget);
            m.TargetEnemyId = target != null ? target.Id : -1;
            // Distance is measured before walking, so the blocked check below compares against
            // where the soldier started this step.
            float distance = target != null ? FlatDistance(m.Position, target.Position) : 0f;
            // A Dawn Knight opens on a distant foe with a charge, once per eight seconds for the squad.
            if (kind == UnitKind.DawnKnight && target != null && Elapsed >= d.Cooldown && m.LungeUntil <= Elapsed && distance > range + 1.5f && distance <= 7f
                && RoyalCharge(d, m, target, MemberDamage(d, def) * 1.5f)) { d.Cooldown = Elapsed + 8f; m.AttackUntil = Elapsed + 0.4f; UpdateFriendlyCell(d, m); continue; }
            // A member still lunging is not walked this step.
            if (m.LungeUntil <= Elapsed) {
                // before lets the blocked check tell whether this step moved the soldier more than
                // 1 cm (a squared 0.0001). Example: a soldier out of range that stops moving at
                // 10.0 s is marked at 10.0. At 11.3 s, more than 1.2 s later, it avoids that enemy
                // until 13.8 s and the mark is cleared.
                Vector3 before = m.BodyPosition;
                // With no target the soldier returns to its post; otherwise it heads for its
                // contact point on the enemy.
                Walk(d, m, target != null ? ContactDestination(d, m, target) : m.Post, def.MoveSpeed * dt);
                // A soldier that cannot close on its target for over a second turns to another one for a while.
                if (target == null || distance <= range || FlatSqr(before, m.BodyPosition) > 0.0001f) m.MeleeBlockedAt = 0f;
                else if (m.MeleeBlockedAt <= 0f) m.MeleeBlockedAt = Elapsed;
                else if (Elapsed - m.MeleeBlockedAt > 1.2f) { m.AvoidMeleeEnemyId = target.Id; m.AvoidMeleeUntil = Elapsed + 2.5f; m.MeleeBlockedAt = 0f; }
            }
            if (target != null) FaceSoldier(m, target.Position, dt);
            // Melee reach allows 0.25 m beyond range and at most 1.6 m of height difference, so a
            // soldier cannot strike a foe on a ledge above it.
            bool reach = target != null && FlatDistance(m.Position, target.Position) <= range + 0.25f && Mathf.Abs(target.Position.y - m.Position.y) <= 1.6f;
            Act(d, m, def, target, reach, reach && FacesTarget(m, target));
        }
        // Run after every member has moved, so the centre reflects this tick's positions.
        UpdateFormationCenter(d);
    }

    /// <summary>A full mana bar is spent on the ability when the cast succeeds; otherwise a ready member makes its basic attack.</summary>
    void Act(DefenderState d, MemberCombatState m, UnitDef def, EnemyState target, bool near, bool ready) {
        // A cast needs mana to exist and be full, and either no target or one in reach.
        // CastAbility can still refuse by returning false. The member then falls through to a
        // normal attack and keeps its full bar for a later try.
        if (m.Mana >= m.MaxMana && m.MaxMana > 0f && (target == null || near) && CastAbility(d, m, target)) {
            // After a cast the member shows 1.2 s of cast pose and 0.6 s of attack pose. Its timer
            // is raised to at least 0.6 s, so a basic attack cannot follow straight away.
            m.Mana = 0f; m.Casts++; m.CastUntil = Elapsed + 1.2f; m.AttackUntil = Elapsed + 0.6f; m.AttackTimer = Mathf.Max(0.6f, m.AttackTimer);
            return;
        }
        // Callers pass ready as true only when a target is in reach and faced, so Attack is never
        // handed a null target from here.
        if (!ready || m.AttackTimer > 0f) return;
        Attack(d, m, def, target);
        // Overclocked members attack faster, as TickCleric heals faster.
        m.AttackTimer = def.AttackInterval / (m.OverclockUntil > Elapsed ? 1.5f : 1f);
        // The attack pose lasts half the interval, capped at 0.45 s: a 0.6 s interval gives 0.3 s,
        // and a 2 s interval gives 0.45 s.
        m.AttackUntil = Elapsed + Mathf.Min(0.45f, def.AttackInterval * 0.5f);
        // Marks the member as engaged for 1.5 s after each blow.
        m.EngagementHoldUntil = Elapsed + 1.5f;
        m.Attacks++;
        // Mana is earned only by completed basic attacks, not by casts.
        GrantBasicMana(d, m);
    }

    /// <summary>A member's share of its squad's damage, as ResolveAbility reckons it: melee squads add their formation's melee multiplier.</summary>
    static float MemberDamage(DefenderState d, UnitDef def) => def.Damage * d.DamageScale / d.Members.Length * (def.IsMelee ? Mathf.Max(1f, d.Bonuses.MeleeDamageMultiplier) : 1f);

    /// <summary>
    /// Makes one basic attack on a non-null target. Arrow, siege and bolt kinds queue a Shot and
    /// return. The sapper lobs a bomb, and the Tempest Archon chains lightning. Every other kind
    /// shows a bolt effect and strikes at once, with per-kind extras handled in the second switch.
    /// </summary>
    void Attack(DefenderState d, MemberCombatState m, UnitDef def, EnemyState target) {
        UnitKind kind = def.Kind;
        // The formation's splash multiplier scales every splash radius used below, including
        // cleave.
        float damage = MemberDamage(d, def), splash = def.SplashRadius * d.Bonuses.SplashMultiplier;
        switch (kind) {
            case UnitKind.Ranger: QueueArrow(d, m, target, damage, false); return;
            case UnitKind.BombardCannon: case UnitKind.MortarBattery: QueueSiege(d, m, target, damage, false); return;
            // The doubling for armoured or large prey is applied before queuing, so the doubled
            // value is what lands.
            case UnitKind.WyrmBane: QueueHunterBolt(d, m, target, damage * (HunterPrey(target) ? 2f : 1f), false); return;
            case UnitKind.Sapper:
                Vector3 drop = Ground(target.Position);
                // Flight time is 0.45 s plus 1 s per 12 m, so a bomb thrown 6 m lands after 0.95
                // s.
                float lob = 0.45f + FlatDistance(m.Position, drop) / 12f;
                // The bomb is aimed at a ground point and carries no Target, so it bursts there
                // even if the enemy moves away or dies.
                sapperBombs.Add(new Shot { From = m.Position + Vector3.up * 1.2f, To = drop, ImpactAt = Elapsed + lob, Damage = damage, Radius = splash, Source = d, Member = m });
                Fx(d, m.Position + Vector3.up * 1.2f, drop, Amber, lob, splash, 0);
                return;
            case UnitKind.TempestArchon:
                // Lightning chains through up to three distinct targets within 4.5 m of each other: 100%, 60%, 36%.
                chained.Clear();
                Vector3 from = m.Position + Vector3.up * 1.6f;
                // damage is multiplied by 0.6 after each link, and the loop stops after three
                // links or when no next link is found.
                for (EnemyState link = target; link != null && chained.Count < 3; damage *= 0.6f) {
                    Fx(d, from, link.Position + Vector3.up, Ice, 0.3f, 0.2f, 0);
                    chained.Add(link); Hit(link, damage, d, m, false, true);
                    from = link.Position + Vector3.up;
                    // The next link is the hittable, not-yet-chained enemy within 4.5 m of the
                    // last one that lies nearest to it. If there is none, link stays null and the
                    // chain ends early.
                    Collect(link.Position, 4.5f, areaTargets); link = null;
                    foreach (EnemyState e in areaTargets) if (CanHit(def, e) && !chained.Contains(e) && (link == null || FlatSqr(e.Position, from) < FlatSqr(link.Position, from))) link = e;
                }
                return;
        }
        // The remaining kinds hit instantly, so this effect is only visual. It uses ice for frost
        // mages and windrunners, corrosion for alchemists, and amber otherwise.
        Fx(d, m.Position + Vector3.up * 1.1f, target.Position + Vector3.up * 0.8f, kind == UnitKind.FrostMage || kind == UnitKind.WindrunnerSentinel ? Ice : kind == UnitKind.Alchemist ? Corrosion : Amber, 0.25f, 0.25f, 0);
        switch (kind) {
            // These kinds deal only area damage with falloff. The target takes it like any other
            // enemy in the blast, with no separate direct hit.
            case UnitKind.Alchemist: case UnitKind.Geomancer: case UnitKind.AetherColossus: DamageArea(d, m, target.Position, splash, damage); return;
            case UnitKind.FrostMage:
                // The shard shatters into up to three nearby targets for 45%, slowing each by 25% for 1.4 s.
                Hit(target, damage, d, m, false, true);
                // The main target takes the full shard first; the shatter then skips it and stops
                // after three others.
                Collect(target.Position, splash, splashTargets); int shards = 0;
                foreach (EnemyState e in splashTargets) if (e != target && CanHit(def, e)) { Hit(e, damage * 0.45f, d, m, true); Chill(e, 0.25f, 1.4f); if (++shards >= 3) break; }
                return;
            // Shred stacks by 0.05 per hit while active: 0.05, 0.10, 0.15, 0.20, then it holds at
            // 0.20. After it lapses, the next hit starts again at 0.05. Each hit restarts the four
            // seconds.
            case UnitKind.DwarfEngineer:
                // Rivet fire weakens armour, 5 points a hit up to 20, for four seconds.
                target.ArmorShred = Mathf.Min(0.2f, (target.ShredUntil > Elapsed ? target.ArmorShred : 0f) + 0.05f); target.ShredUntil = Elapsed + 4f;
                break;
            // Against large enemies, a pikeman's 1.5× applies to the main blow and also to the
            // cleave that follows.
            case UnitKind.Pikeman: if (LargeEnemy(target)) damage *= 1.5f; break;
        }
        // The ranged flag is set only for non-melee kinds. In Hit it decides phalanx shield blocks
        // and embedded arrows.
        Hit(target, damage, d, m, false, !def.IsMelee);
        // Cleave happens only for melee kinds with a positive splash radius.
        if (!def.IsMelee || splash <= 0f) return;
        // Melee blows cleave up to two more ground foes near the target for half damage.
        Collect(target.Position, splash, splashTargets); int cleaved = 0;
        // Flying enemies are never cleaved. At most two extra foes take half the main blow's
        // damage.
        foreach (EnemyState e in splashTargets) if (e != target && !e.Flying && CanHit(def, e)) { Hit(e, damage * 0.5f, d, m, true); if (++cleaved >= 2) break; }
    }

    /// <summary>Three rifle shots at ground or air targets, then six seconds of reloading while the scouts fight with swords.</summary>
    bool ScoutRifle(DefenderState d, MemberCombatState m, UnitDef def, float dt) {
        // The magazine refills to three only when empty and after the reload time has passed.
        if (m.RifleAmmo <= 0 && Elapsed >= m.RifleReloadUntil) m.RifleAmmo = 3;
        // Returning false hands the member back to sword fighting in TickDefender.
        if (m.RifleAmmo <= 0 || m.AttackTimer > 0f) return false;
        Collect(m.Position, ScoutRifleRange, splashTargets);
        EnemyState target = null;
        // Picks the nearest hittable enemy within 9 m of the member, skipping concealed ones.
        // CanHit decides whether flying foes qualify.
        foreach (EnemyState e in splashTargets) if (CanHit(def, e) && !e.ShadowConcealed && (target == null || FlatSqr(e.Position, m.Position) < FlatSqr(target.Position, m.Position))) target = e;
        if (target == null) return false;
        m.TargetEnemyId = target.Id;
        FaceSoldier(m, target.Position, dt);
        Fx(d, m.Position + Vector3.up * 1.6f, target.Position + Vector3.up * 0.8f, Amber, 0.2f, 0.2f, 0, sequence: 1);
        // A rifle shot deals twice the member's share and counts as ranged.
        Hit(target, MemberDamage(d, def) * 2f, d, m, false, true);
        // The third shot empties the magazine and starts the six-second reload.
        if (--m.RifleAmmo == 0) m.RifleReloadUntil = Elapsed + 6f;
        m.RifleAttackUntil = Elapsed + 0.35f; m.AttackTimer = def.AttackInterval; m.Attacks++;
        GrantBasicMana(d, m);
        return true;
    }

    /// <summary>The gyrocopter makes strafing passes: it flies through its target, fires while facing it, and turns for another pass.</summary>
    void Fly(DefenderState d, MemberCombatState m, UnitDef def, float range, float dt) {
        // The target is chosen around the squad's anchor within the aggro radius, not around the
        // flying member.
        EnemyState target = GyroAttackTarget(d, m, false);
        m.TargetEnemyId = target != null ? target.Id : -1;
        // A new pass is plotted when the three-second pass timer runs out or the member comes
        // within about 1.41 m (a squared 2) of its destination.
        if (target != null && (Elapsed >= m.FlightUntil || FlatSqr(m.BodyPosition, m.FlightDestination) < 2f)) {
            Vector3 run = target.Position - m.BodyPosition; run.y = 0f;
            // The destination lies 9 m beyond the target along the line of approach, so the
            // gyrocopter flies over the target and out the far side.
            m.FlightDestination = target.Position + (run.sqrMagnitude > 0.01f ? run.normalized : Vector3.forward) * 9f; m.FlightUntil = Elapsed + 3f;
        }
        Vector3 goal = target != null ? m.FlightDestination : m.Post, offset = goal - d.Anchor; offset.y = 0f;
        // The goal is pulled back onto the leash circle around the anchor, so a pass never carries
        // the gyrocopter beyond it.
        if (offset.magnitude > SoldierLeash(d)) goal = d.Anchor + offset.normalized * SoldierLeash(d);
        Vector3 step = goal - m.BodyPosition; step.y = 0f;
        // Facing follows the flight path, so the gyrocopter fires only while a pass is heading at
        // the target.
        if (step.sqrMagnitude > 0.0001f) { m.Facing = Heading(m.BodyPosition, goal); m.BodyPosition += Vector3.ClampMagnitude(step, def.MoveSpeed * dt); }
        Settle(d, m);
        bool near = target != null && FlatDistance(m.Position, target.Position) <= range;
        // Fly uses a 45° facing cone through GyroFacesTarget instead of FacesTarget.
        Act(d, m, def, target, near, near && GyroFacesTarget(m, target));
    }

    /// <summary>
    /// Moves a member up to travel toward destination along the step SteerMelee chooses, then
    /// settles it on the terrain.
    /// </summary>
    void Walk(DefenderState d, MemberCombatState m, Vector3 destination, float travel) {
        Vector3 next = SteerMelee(d, m, destination, travel);
        // A member only turns toward its movement when it has no target, so an engaged soldier
        // keeps facing its foe while it steps.
        if (FlatSqr(next, m.BodyPosition) > 0.0001f && m.TargetEnemyId < 0) FaceSoldier(m, next);
        m.BodyPosition = next;
        Settle(d, m);
    }

    /// <summary>
    /// Puts the body on the ground, 7 m above it for flying kinds or 2 cm above otherwise. The
    /// drawn Position is the body plus Displacement, re-grounded at the displaced spot with
    /// Displacement.y added, so a knockback across a slope stays on the surface.
    /// </summary>
    void Settle(DefenderState d, MemberCombatState m) {
        float lift = IsFriendlyFlying(d.Squad.Kind) ? 7f : 0.02f;
        m.BodyPosition.y = map.GroundHeight(m.BodyPosition) + lift;
        Vector3 presented = m.BodyPosition + m.Displacement;
        presented.y = map.GroundHeight(presented) + lift + m.Displacement.y;
        m.Position = presented;
        UpdateFriendlyCell(d, m);
    }

    /// <summary>A routed squad regroups at its anchor: twenty seconds of safe rally (healers add to it) bring its soldiers back at half health.</summary>
    void Rally(DefenderState d, float dt) {
        // Progress builds only while no enemy is within 8 m of the anchor. It pauses while blocked
        // rather than resetting.
        d.RallyBlocked = !RecoverySafe(d);
        if (!d.RallyBlocked) d.RallyProgress += dt;
        // Example: at 0.05 s ticks, rallying takes 400 safe ticks.
        if (d.RallyProgress < 20f) return;
        d.RallyProgress = 0f;
        // Only members that are dead but not frozen for the wave return, at half health and back
        // at their posts.
        foreach (MemberCombatState m in d.Members) if (CanReviveMember(m)) RestoreMember(m, m.MaxHealth * 0.5f);
        UpdateHealth(d);
    }

    /// <summary>
    /// Bombs are walked backwards, so RemoveAt does not skip the next entry.
    /// </summary>
    void TickSapperBombs() {
        for (int i = sapperBombs.Count - 1; i >= 0; i--) {
            Shot s = sapperBombs[i]; if (Elapsed < s.ImpactAt) continue;
            sapperBombs.RemoveAt(i);
            // A bomb bursts at its aimed ground point, with no reference to its original target.
            DamageArea(s.Source, s.Member, s.To, s.Radius, s.Damage);
            Fx(s.Source, s.To, s.To, Amber, 0.8f, s.Radius, 1, true);
        }
    }

    void TickRangerArrows() {
        for (int i = rangerArrows.Count - 1; i >= 0; i--) {
            Shot s = rangerArrows[i]; if (Elapsed < s.ImpactAt) continue;
            rangerArrows.RemoveAt(i);
            // If the target died in flight, the arrow drops at the ground under its aim point and
            // deals no damage.
            bool hit = s.Target.Alive;
            Vector3 at = hit ? s.Target.Position + Vector3.up * 0.8f : Ground(s.To);
            // Volley arrows are the ability's: they strike as magic.
            bool previous = abilityEffects; abilityEffects = s.Ability;
            if (hit) Hit(s.Target, s.Damage, s.Source, s.Member, false, true);
            Fx(s.Source, s.From, at, Amber, 0.5f, 0.2f, 1, sequence: s.Ability ? 42 : 43);
            // The previous flag is restored, so it does not leak into later hits this tick.
            abilityEffects = previous;
        }
    }

    void TickSiegeRounds() {
        for (int i = siegeRounds.Count - 1; i >= 0; i--) {
            Shot s = siegeRounds[i]; if (Elapsed < s.ImpactAt) continue;
            siegeRounds.RemoveAt(i);
            bool previous = abilityEffects; abilityEffects = s.Ability;
            if (s.Bolt) {
                // A landed ability bolt exposes a weakpoint, +25% damage for 6 s, which
                // PreferredCombatTarget makes every squad focus.
                if (s.Target.Alive && Hit(s.Target, s.Damage, s.Source, s.Member, false, true) && s.Ability) { s.Target.WeakpointUntil = Elapsed + 6f; s.Target.WeakpointDamageBonus = 0.25f; }
                Fx(s.Source, s.From, s.Target.Alive ? s.Target.Position + Vector3.up : s.To, Amber, 0.45f, 0.4f, 1);
            } else {
                // Shells burst at their point whether or not anything is there. A mortar barrage
                // shell also leaves a scorch: 15% of the shell's damage feeds burns, with the
                // first pulse 0.5 s after impact and six pulses 0.5 s apart.
                DamageArea(s.Source, s.Member, s.To, s.Radius, s.Damage);
                Fx(s.Source, s.To, s.To, Amber, 0.7f, s.Radius, 1, true);
                // A barrage shell leaves scorched ground for three seconds.
                if (s.Ability && s.Source.Squad.Kind == UnitKind.MortarBattery) QueueArea(s.Source, s.Member, s.To, s.Radius, s.Damage * 0.15f, 0f, Elapsed + 0.5f, 0.5f, 6, 0f, 0f);
            }
            abilityEffects = previous;
        }
    }

    /// <summary>
    /// Mines are inert for MineArmSeconds after laying. A non-flying, non-burrowed enemy within
    /// MineTrigger then sets one off.
    /// </summary>
    void TickMines() {
        for (int i = 0; i < Mines.Count; i++) {
            BlastMine mine = Mines[i];
            if (Elapsed < mine.CreatedAt + MineArmSeconds) continue;
            Collect(mine.Position, MineTrigger, areaTargets);
            if (!areaTargets.Exists(e => !e.Flying && !e.Burrowed)) continue;
            // The squad's mines overlapping this one go off with it, with the strongest blast among them.
            float damage = 0f;
            // The triggering mine is removed here too, since its own distance is zero. Example:
            // overlapping mines of 10 and 30 give one blast of 30.
            for (int j = Mines.Count - 1; j >= 0; j--)
                if (Mines[j].OwnerSquad == mine.OwnerSquad && FlatSqr(Mines[j].Position, mine.Position) <= mine.Radius * mine.Radius) { damage = Mathf.Max(damage, Mines[j].Damage); Mines.RemoveAt(j); }
            // Removals shift indices, so the scan restarts from the first mine.
            i = -1;
            DefenderState owner = Defenders.Find(d => d.Squad.Id == mine.OwnerSquad);
            // If the owning squad is gone, the mines are still removed but no blast happens.
            if (owner == null) continue;
            // The blast is credited to the owner's first member.
            DamageArea(owner, owner.Members[0], mine.Position, mine.Radius, damage);
            Fx(owner, mine.Position, mine.Position, Amber, 0.9f, mine.Radius, 1, true, true);
        }
    }

    /// <summary>
    /// Each area fires at most one pulse per tick. NextPulseAt advances from its schedule, not from
    /// now, so a late tick does not push later pulses back.
    /// </summary>
    void TickAreas() {
        for (int i = Areas.Count - 1; i >= 0; i--) {
            BattleArea a = Areas[i];
            if (a.PulsesLeft > 0 && Elapsed >= a.NextPulseAt) { Pulse(a); a.PulsesLeft--; a.NextPulseAt += a.Interval; }
            // An area is dropped once its pulses are spent or its expiry has passed, whichever
            // comes first.
            if (a.PulsesLeft <= 0 || a.ExpiresAt <= Elapsed) Areas.RemoveAt(i);
        }
    }

    void Pulse(BattleArea a) {
        // CanHit rules follow the kind that created the area.
        UnitDef def = CouncilModel.Definitions[a.SourceKind];
        bool storm = a.SourceKind == (int)UnitKind.TempestArchon, scorch = a.SourceKind == (int)UnitKind.MortarBattery;
        int bolts = 0;
        Collect(a.Position, a.Radius, areaTargets);
        foreach (EnemyState e in areaTargets) {
            if (!CanHit(def, e)) continue;
            // Scorched ground sets what crosses it alight (TickBurns deals the burn); overlapping scorches light an enemy once per interval.
            if (scorch) {
                // Flying enemies never catch fire. An enemy lit by one scorch is not relit by any
                // scorch until one Interval has passed.
                if (e.Flying || e.MortarScorchNextAt > Elapsed) continue;
                e.MortarScorchNextAt = Elapsed + a.Interval;
                bool burning = e.BurnUntil > Elapsed;
                // A fresh burn starts ticking after 1 s. An ongoing burn keeps its tick schedule
                // and takes the larger of the two damages.
                if (!burning) e.BurnNextTick = Elapsed + 1f;
                e.BurnUntil = Elapsed + 3f; e.BurnDamage = burning ? Mathf.Max(e.BurnDamage, a.Damage) : a.Damage; e.BurnSource = a.Source; e.BurnMember = a.Member; e.BurnOwnerSquad = a.OwnerSquad; e.BurnOwnerMember = a.OwnerMember;
                continue;
            }
            // Slowing is applied before damage.
            if (a.SlowSeconds > 0f) Chill(e, a.SlowFraction, a.SlowSeconds);
            // Only the first three hittable enemies get a drawn bolt, but all of them take the
            // pulse.
            if (storm && bolts++ < 3) Fx(a.Source, e.Position + Vector3.up * 9f, e.Position + Vector3.up, Ice, 0.3f, 0.2f, 0, false, true);
            // Pulses count as splash and not ranged, so phalanx fronts never block them.
            Hit(e, a.Damage, a.Source, a.Member, true, false, a.Stun > 0f, a.Stun);
        }
        // Areas with a zero interval draw a ring on each pulse.
        if (a.Interval <= 0f) Fx(a.Source, a.Position, a.Position, Ice, 0.6f, a.Radius, 1, false, true);
    }

    /// <summary>
    /// Applies one friendly hit under the CombatMatchups rules and returns whether it landed. Phalanx
    /// shield walls stop physical shots from the front, and shield canopies (and the cover they give
    /// their neighbours) blunt blasts and light bombs; cannon and mortar fire ignores both. Armour,
    /// less shred, is pierced by the unit's armour pierce; an exposed weakpoint adds its bonus. An
    /// empowered Dawn Knight's blade strikes as magic and heals its squad.
    /// </summary>
    bool Hit(EnemyState enemy, float damage, DefenderState d, MemberCombatState m, bool splash = false, bool ranged = false, bool stun = false, float stunSeconds = 1) {
        // Dead, burrowed or zero-damage hits change nothing and report false.
        if (!enemy.Alive || enemy.Burrowed || damage <= 0f) return false;
        // A hit with no squad behind it (a fort's weapon) is plain steel.
        UnitKind kind = d != null ? d.Squad.Kind : UnitKind.ShieldInfantry; UnitDef def = CouncilModel.Definitions[(int)kind];
        // An empowered member's blows count as ability effects when the school is chosen.
        bool holy = m != null && m.HolyEmpowerUntil > Elapsed, heavy = CombatMatchups.BypassesPhalanxShields(kind);
        DamageSchool school = d == null ? DamageSchool.Steel : CombatMatchups.FriendlySchool(kind, abilityEffects || holy, ranged);
        if (!heavy && school != DamageSchool.Magic) {
            // A single-target ranged physical shot from a member, arriving within 60° of a
            // phalanx's facing, embeds an arrow (at most 12 shown) and deals nothing.
            if (ranged && !splash && m != null && enemy.Kind == EnemyKind.Phalanx && Mathf.Abs(Mathf.DeltaAngle(enemy.Facing, Heading(enemy.Position, m.Position))) <= 60f) {
                enemy.EmbeddedArrowCount = Mathf.Min(12, enemy.EmbeddedArrowCount + 1); enemy.LastArrowEmbedAt = Elapsed;
                return false;
            }
            // A canopy cuts splash and siege-school damage to 35%.
            if ((splash || school == DamageSchool.Siege) && UnderCanopy(enemy)) damage *= 0.35f;
        }
        // Shred lowers armour only while active.
        float armor = CombatMatchups.BaseArmor(enemy.Kind) - (enemy.ShredUntil > Elapsed ? enemy.ArmorShred : 0f);
        damage *= CombatMatchups.DamageMultiplier(school, CombatMatchups.EnemyDefense(enemy.Kind), armor, d != null ? def.ArmorPierce : 0f);
        // Example: a 0.25 bonus multiplies damage by 1.25.
        if (enemy.WeakpointUntil > Elapsed) damage *= 1f + enemy.WeakpointDamageBonus;
        // dealt is capped at remaining health, so stats count only health actually removed: 100
        // damage on 40 health records 40.
        float dealt = Mathf.Min(enemy.Health, damage);
        enemy.Health -= dealt;
        enemy.LastAttackerMemberId = m != null ? m.Id : -1; enemy.LastAttackedAt = Elapsed;
        // While suppression is active the stronger value is kept; every hit restarts its four
        // seconds.
        if (d != null && def.HealSuppression > 0f) { enemy.AntiHealAmount = enemy.AntiHealUntil > Elapsed ? Mathf.Max(enemy.AntiHealAmount, def.HealSuppression) : def.HealSuppression; enemy.AntiHealUntil = Elapsed + 4f; }
        // For display, body arrows are capped at three and the yaws of the last two are kept.
        // Scouts and dwarf engineers leave none.
        if (ranged && !splash && m != null && school == DamageSchool.Piercing && kind != UnitKind.ScoutBrigade && kind != UnitKind.DwarfEngineer) {
            enemy.EmbeddedBodyArrowCount = Mathf.Min(3, enemy.EmbeddedBodyArrowCount + 1); enemy.LastBodyArrowEmbedAt = Elapsed;
            enemy.BodyArrowYaw1 = enemy.BodyArrowYaw0; enemy.BodyArrowYaw0 = Mathf.DeltaAngle(enemy.Facing, Heading(enemy.Position, m.Position));
        }
        if (d != null) WaveStats(d).Damage += dealt;
        // Example: an empowered blow dealing 80 heals its own squad by 28.
        if (holy && !splash && dealt > 0f) HealFrom(d, d, dealt * 0.35f, false);
        // A stun is applied only if the enemy survived the hit.
        if (stun && enemy.Alive) ApplyControl(enemy, stunSeconds, 0f);
        // A hit that leaves the enemy not alive is recorded through Kill.
        if (!enemy.Alive) Kill(enemy, d);
        return true;
    }

    /// <summary>A kill, by a squad or a fort (d null): it counts for the wave and the squad's recap, pays its bounty into the wave pool, and a milestone boss's death fulfils the contract.</summary>
    void Kill(EnemyState enemy, DefenderState d) {
        // Every kill counts toward the wave, including kills by forts.
        Killed++;
        council.RecordBounty(BountyUnits(enemy.Kind));
        if (d != null) WaveStats(d).Kills++;
        AddEffect(enemy.Position, enemy.Position, Color.white, 1.5f, EnemyVisualScale(enemy.Star), 2, false, enemy.Id);
        // The contract ends only if it is still active and this enemy is its target.
        if (Contract != null && Contract.Status == BountyContractStatus.Active && enemy.Id == Contract.EnemyId) FinishContract(true, Contract.Name + " was slain in the valley.");
    }

    /// <summary>
    /// True when any phalanx within 2.5 m has its canopy up, so neighbours share the cover.
    /// </summary>
    bool UnderCanopy(EnemyState enemy) {
        Collect(enemy.Position, 2.5f, scan);
        foreach (EnemyState e in scan) if (e.Kind == EnemyKind.Phalanx && PhalanxCanopyActive(e, Elapsed)) return true;
        return false;
    }

    /// <summary>Blast damage falls from full at the centre to half at the edge.</summary>
    void DamageArea(DefenderState d, MemberCombatState m, Vector3 center, float radius, float damage, bool stun = false, float stunSeconds = 1) {
        // The owning squad's kind decides which enemies the blast can hit; d must not be null
        // here.
        UnitDef def = CouncilModel.Definitions[(int)d.Squad.Kind];
        // Example of the falloff below: with radius 4, an enemy 2 m from the centre takes 75% and
        // one on the edge takes 50%.
        Collect(center, radius, areaTargets);
        foreach (EnemyState e in areaTargets)
            if (CanHit(def, e)) Hit(e, damage * (1f - 0.5f * FlatDistance(center, e.Position) / Mathf.Max(0.01f, radius)), d, m, true, false, stun, stunSeconds);
    }

    /// <summary>
    /// Expiry comes 0.1 s after the last scheduled pulse. Example: a tempest storm queued at time
    /// T, starting 0.3 s later with six pulses 0.6 s apart, expires at T + 3.4 s.
    /// </summary>
    void QueueArea(DefenderState d, MemberCombatState m, Vector3 center, float radius, float damage, float stun, float startAt, float interval, int pulses, float slowSeconds, float slowFraction) {
        Areas.Add(new BattleArea {
            Id = nextAreaId++, Position = center, Radius = radius, Damage = damage, Stun = stun, NextPulseAt = startAt, Interval = interval, PulsesLeft = pulses,
            SlowSeconds = slowSeconds, SlowFraction = slowFraction, ExpiresAt = startAt + interval * (pulses - 1) + 0.1f,
            OwnerSquad = d.Squad.Id, OwnerMember = m.Id, SourceKind = (int)d.Squad.Kind, Source = d, Member = m
        });
    }

    /// <summary>
    /// Example: an arrow flying 14 m lands after 0.25 + 0.5 = 0.75 s.
    /// </summary>
    void QueueArrow(DefenderState d, MemberCombatState m, EnemyState target, float damage, bool ability) {
        Vector3 from = m.Position + Vector3.up * 1.3f, to = target.Position + Vector3.up * 0.8f;
        float distance = Vector3.Distance(from, to), flight = 0.25f + distance / 28f;
        rangerArrows.Add(new Shot { From = from, To = to, ImpactAt = Elapsed + flight, Damage = damage, Target = target, Source = d, Member = m, Ability = ability });
        // The launch arc scales with distance, at 0.06 per metre.
        Fx(d, from, to, Amber, flight, 0.2f, 0, false, ability, distance * 0.06f, 41);
    }

    /// <summary>
    /// Returns false without queuing when this squad cannot hit the target.
    /// </summary>
    bool QueueHunterBolt(DefenderState d, MemberCombatState m, EnemyState target, float damage, bool ability) {
        if (!CanHit(CouncilModel.Definitions[(int)d.Squad.Kind], target)) return false;
        Vector3 from = m.Position + Vector3.up * 1.4f, to = target.Position + Vector3.up;
        // Bolts fly faster than arrows: 0.15 s plus 1 s per 34 m.
        float flight = 0.15f + Vector3.Distance(from, to) / 34f;
        siegeRounds.Add(new Shot { From = from, To = to, ImpactAt = Elapsed + flight, Damage = damage, Target = target, Source = d, Member = m, Ability = ability, Bolt = true });
        Fx(d, from, to, Amber, flight, 0.3f, 0, false, ability);
        return true;
    }

    /// <summary>Five arrows at the target and the enemies around it.</summary>
    bool QueueRangerVolley(DefenderState d, MemberCombatState m, EnemyState target, float damage) {
        // Returns false when the squad cannot hit the main target.
        UnitDef def = CouncilModel.Definitions[(int)d.Squad.Kind];
        if (!CanHit(def, target)) return false;
        Collect(target.Position, 3.5f, splashTargets);
        // The main target is removed and then reinserted at the front, so it appears once and
        // takes the first arrow.
        splashTargets.RemoveAll(e => e == target || !CanHit(def, e));
        splashTargets.Insert(0, target);
        // Arrows cycle through the list. Example: a target and two neighbours A and B get target,
        // A, B, target, A. A lone target takes all five arrows.
        for (int i = 0; i < 5; i++) QueueArrow(d, m, splashTargets[i % splashTargets.Count], damage, true);
        return true;
    }

    /// <summary>A cannonball, or three shells in a staggered line (mortar volley, gyrocopter bombing run) sharing the damage.</summary>
    bool QueueSiege(DefenderState d, MemberCombatState m, EnemyState target, float damage, bool ability) {
        UnitKind kind = d.Squad.Kind; UnitDef def = CouncilModel.Definitions[(int)kind];
        if (!CanHit(def, target)) return false;
        // Cannons fire one shell; every other kind fires three.
        int shells = kind == UnitKind.BombardCannon ? 1 : 3;
        Vector3 from = m.Position + Vector3.up * 1.4f, lane = target.Position - m.Position; lane.y = 0f;
        lane = lane.sqrMagnitude > 0.01f ? lane.normalized : Vector3.forward;
        // The shell radius is at least 2 m before the formation multiplier is applied.
        float radius = Mathf.Max(2f, def.SplashRadius) * d.Bonuses.SplashMultiplier;
        for (int i = 0; i < shells; i++) {
            // Shells fall along the firing line: a lone shell at the target, three shells at −1.6,
            // 0 and +1.6 m.
            Vector3 to = target.Position + lane * ((i - (shells - 1) * 0.5f) * 1.6f);
            if (!target.Flying) to = Ground(to);
            // Each later shell lands 0.2 s after the one before. Gyrocopter shells skip most of
            // the 0.9 s base delay.
            float flight = (kind == UnitKind.DwarfGyrocopter ? 0.35f : 0.9f) + Vector3.Distance(from, to) / 22f + i * 0.2f;
            siegeRounds.Add(new Shot { From = from, To = to, ImpactAt = Elapsed + flight, Damage = damage / shells, Radius = radius, Source = d, Member = m, Ability = ability });
            Fx(d, from, to, Amber, flight, radius, 0, false, ability);
        }
        return true;
    }

    /// <summary>Roots the ground foes around the Ancient for three seconds and raises barriers on the allies beside it.</summary>
    bool CastIronrootBastion(DefenderState d, MemberCombatState m) {
        // Searches 6 m around the casting member.
        Collect(m.Position, 6f, areaTargets);
        areaTargets.RemoveAll(e => e.Flying || e.Burrowed);
        // With no ground foe near, the cast fails and Act keeps the full mana bar.
        if (areaTargets.Count == 0) return false;
        // A 0.8 slow for 3 s serves as the root.
        foreach (EnemyState e in areaTargets) Chill(e, 0.8f, 3f);
        foreach (DefenderState ally in Defenders) {
            // Allies whose squad position is more than 7 m away are skipped.
            if (!ally.Alive || FlatSqr(ally.Position, d.Position) > 49f) continue;
            foreach (MemberCombatState member in ally.Members) if (member.Alive && !member.FrozenForWave) {
                ExpireShield(member);
                // The barrier is raised to 25% of max health without stacking. Example: with max
                // health 400 and a 60 wall, the ward becomes 100 and ShieldHealth grows by 40. A
                // larger existing wall is left as it is.
                float ward = Mathf.Max(member.ShieldwallHealth, member.MaxHealth * 0.25f);
                member.ShieldHealth += ward - member.ShieldwallHealth; member.ShieldwallHealth = ward; member.ShieldUntil = Mathf.Max(member.ShieldUntil, Elapsed + 5f);
            }
        }
        Fx(d, m.Position, m.Position, Amber, 1.2f, 6f, 1, false, true);
        return true;
    }

    /// <summary>A storm over the target: six lightning pulses at 80% damage through 4.5 m.</summary>
    bool CastTempestStorm(DefenderState d, MemberCombatState m, EnemyState target, float damage) {
        // The storm is placed just above the ground under the target.
        Vector3 at = target.Position; at.y = map.GroundHeight(at) + 0.04f;
        // Worked out: six pulses 0.6 s apart starting 0.3 s after the cast, each dealing 80% of
        // the damage through 4.5 m.
        QueueArea(d, m, at, 4.5f, damage * 0.8f, 0f, Elapsed + 0.3f, 0.6f, 6, 0f, 0f);
        Fx(d, at, at, Ice, 0.8f, 4.5f, 1, false, true);
        return true;
    }

    /// <summary>Stuns for stun seconds and keeps a slow for slow seconds (its fraction is set by Chill).</summary>
    void ApplyControl(EnemyState enemy, float stun, float slow) {
        // Control only ever lengthens; a shorter stun or slow leaves the existing end time.
        if (stun > 0f) enemy.StunnedUntil = Mathf.Max(enemy.StunnedUntil, Elapsed + stun);
        if (slow > 0f) enemy.SlowUntil = Mathf.Max(enemy.SlowUntil, Elapsed + slow);
    }

    void Chill(EnemyState enemy, float fraction, float seconds) {
        // While a slow is active the stronger fraction wins. Once it has lapsed, the new fraction
        // replaces the old one even if it is weaker.
        enemy.SlowFraction = enemy.SlowUntil > Elapsed ? Mathf.Max(enemy.SlowFraction, fraction) : fraction;
        ApplyControl(enemy, 0f, seconds);
    }

    void RestoreMember(MemberCombatState m, float health) {
        // Health is capped at MaxHealth. The member is put back at its post with displacement,
        // control timers and targets cleared.
        m.Health = Mathf.Min(m.MaxHealth, health);
        m.BodyPosition = m.Position = m.Post; m.Displacement = Vector3.zero;
        m.StunnedUntil = m.FearUntil = m.LungeUntil = 0f;
        m.TargetEnemyId = m.ContactEnemyId = m.ContactSlot = -1;
    }

    /// <summary>
    /// Tags each effect with the squad's star, kind and the ability flag. d must not be null.
    /// </summary>
    void Fx(DefenderState d, Vector3 from, Vector3 to, Color color, float life, float size, int type, bool explosion = false, bool ability = false, float launch = 0f, int sequence = 0) {
        AddEffect(from, to, color, life, size, type, explosion, -1, new Vector3(launch, 0f, 0f), d.Squad.Star, (int)d.Squad.Kind, ability).SequenceIndex = sequence;
    }

    /// <summary>Targetable by a squad of this kind from p: living, in sight, not in the air for melee or ground-only squads.</summary>
    static bool Targetable(UnitDef def, EnemyState e, Vector3 p, bool groundOnly) =>
        e.Alive && !e.Burrowed && !e.ShadowConcealed && (!e.Flying || def.CanTargetAir && !def.IsMelee && !groundOnly) && (!def.IsMelee || Mathf.Abs(e.Position.y - p.y) <= 1.6f);

    /// <summary>Under Auto, a squad answers the closest enemy that is attacking it.</summary>
    EnemyState AutoResponseTarget(DefenderState d, Vector3 p, float range, bool groundOnly) {
        // Under any other priority, this response never applies.
        if (d.Squad.Priority != TargetPriority.Auto) return null;
        return Closest(d, p, range, groundOnly, e => e.OrcTargetSquad == d);
    }

    /// <summary>Every squad focuses an enemy whose weakpoint a Wyrm Bane has exposed.</summary>
    EnemyState PreferredCombatTarget(DefenderState d, Vector3 p, float range, bool groundOnly) => Closest(d, p, range, groundOnly, e => e.WeakpointUntil > Elapsed);

    /// <summary>
    /// Returns the nearest wanted and targetable enemy within range of p, or null.
    /// </summary>
    EnemyState Closest(DefenderState d, Vector3 p, float range, bool groundOnly, System.Predicate<EnemyState> wanted) {
        UnitDef def = CouncilModel.Definitions[(int)d.Squad.Kind];
        Collect(p, range, scan);
        EnemyState best = null;
        foreach (EnemyState e in scan) if (wanted(e) && Targetable(def, e, p, groundOnly) && (best == null || FlatSqr(e.Position, p) < FlatSqr(best.Position, p))) best = e;
        return best;
    }

    /// <summary>
    /// groundOnly limits the search to the member's own range; otherwise the search runs from the
    /// anchor out to the aggro radius.
    /// </summary>
    EnemyState GyroAttackTarget(DefenderState d, MemberCombatState m, bool groundOnly) =>
        groundOnly ? SelectGroundTarget(d, m.Position, Range(d)) : SelectTarget(d, d.Anchor, AggroRadius(d.Squad.Kind, council.Wave), d.Squad.Priority);

    /// <summary>
    /// Facing counts within 45° either side.
    /// </summary>
    static bool GyroFacesTarget(MemberCombatState m, EnemyState target) =>
        Mathf.Abs(Mathf.DeltaAngle(m.Facing, Heading(m.Position, target.Position))) <= 45f;

    /// <summary>
    /// Melee squads fall back to their anchor when no combat station is set.
    /// </summary>
    static Vector3 AutoStation(DefenderState d) => d.HasCombatStation ? d.CombatStation : d.Anchor;

    /// <summary>
    /// Projects p onto each road segment, flattened to the ground plane, and returns the nearest
    /// projection placed on the ground.
    /// </summary>
    Vector3 ClosestRoadPoint(Vector3 p) {
        Vector3 best = p; float bestSqr = float.MaxValue;
        foreach (Vector3[] road in map.Routes)
            for (int i = 0; i + 1 < road.Length; i++) {
                Vector3 a = road[i], ab = road[i + 1] - a; ab.y = 0f;
                // Zero-length segments project to their start point rather than dividing by zero.
                Vector3 point = a + ab * Mathf.Clamp01(ab.sqrMagnitude > 0f ? Vector3.Dot(new Vector3(p.x - a.x, 0f, p.z - a.z), ab) / ab.sqrMagnitude : 0f);
                if (FlatSqr(point, p) < bestSqr) { bestSqr = FlatSqr(point, p); best = point; }
            }
        return Ground(best);
    }

    static float SoldierLeash(DefenderState d) => LeashRadius(d.Squad.Kind);
    /// <summary>
    /// Counts living ground enemies, visible and not burrowed, within the leash circle around the
    /// anchor.
    /// </summary>
    static bool InsideMeleeLeash(DefenderState d, EnemyState e) => e.Alive && !e.Flying && !e.Burrowed && !e.ShadowConcealed && FlatSqr(e.Position, d.Anchor) <= SoldierLeash(d) * SoldierLeash(d);
    /// <summary>
    /// Members frozen for the wave can never be revived.
    /// </summary>
    static bool CanReviveMember(MemberCombatState m) => !m.Alive && !m.FrozenForWave;
    /// <summary>No enemy within 8 m of where the squad stands, or of its anchor once routed.</summary>
    bool RecoverySafe(DefenderState d) { Collect(d.Alive ? d.Position : d.Anchor, 8f, scan); return scan.Count == 0; }
    /// <summary>A scout brigade that is fighting, or has enemies near, cannot recover by itself.</summary>
    bool ScoutNeedsHealing(DefenderState d) => Elapsed < d.NextRepair || !RecoverySafe(d);
    /// <summary>
    /// Any interruption pushes a scout brigade's self-repair four seconds out.
    /// </summary>
    void InterruptScoutRecovery(DefenderState d) { if (d.Squad.Kind == UnitKind.ScoutBrigade) d.NextRepair = Elapsed + 4f; }
    /// <summary>
    /// These kinds count as holy healers.
    /// </summary>
    static bool HolyHealer(UnitKind kind) => kind == UnitKind.BattleCleric || kind == UnitKind.Paladin || kind == UnitKind.DawnKnight || kind == UnitKind.SunTemplar;
    /// <summary>The Wyrm Bane's quarry: armoured or colossal.</summary>
    static bool HunterPrey(EnemyState enemy) => CombatMatchups.EnemyDefense(enemy.Kind) == DefenseClass.Armored || LargeEnemy(enemy);
    /// <summary>Enemies within 8 m of a living Warboss are frenzied.</summary>
    bool IsFrenzied(EnemyState enemy) { foreach (EnemyState boss in warbosses) if (boss != enemy && FlatSqr(boss.Position, enemy.Position) <= 64f) return true; return false; }
    /// <summary>
    /// Reads the Siege flag from the kind's definition.
    /// </summary>
    static bool IsSiege(UnitKind kind) => CouncilModel.Definitions[(int)kind].Siege;
    /// <summary>
    /// Large enemies take extra damage from pikemen and count as Wyrm Bane prey.
    /// </summary>
    static bool LargeEnemy(EnemyState enemy) {
        switch (enemy.Kind) {
            case EnemyKind.Troll: case EnemyKind.Ram: case EnemyKind.Charger: case EnemyKind.Wurm: case EnemyKind.Warboss: case EnemyKind.FrostDrake: case EnemyKind.TimberSiegeTank:
            case EnemyKind.DeathKnight: case EnemyKind.SkeletonGiant: case EnemyKind.OrcCatapult: case EnemyKind.OrcWarAirship: return true;
            // Any other kind counts as large only when it belongs to a contract wave.
            default: return enemy.ContractWave > 0;
        }
    }
}
}
