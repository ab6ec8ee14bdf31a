/*
 * Handles defender abilities, healing and several dash strikes for the battle simulation. A member
 * whose mana is full casts through CastAbility, which sets the abilityEffects and
 * abilitySourceKind fields around ResolveAbility, puts them back afterwards, and applies a
 * per-member cooldown to holy healers. ResolveAbility switches on the squad's unit kind to heal,
 * add shields, queue areas, siege shots or mines, or run a lunge. Healing runs HealFormation, then
 * HealFrom, then HealSquad; HealFrom credits the source's wave stats, and a routed squad only gets
 * rally progress through HelpRouted. ShieldHealth holds the sum of the shieldwall and overclock
 * portions, and ExpireShield removes each portion once its timer has passed.
 */
using System;
using UnityEngine;

namespace Pritanor
{
    public sealed partial class BattleSimulation
    {
        /// <summary>
        /// Returns false for scout brigades, living squads, squads still throttled by
        /// RecoverySupportAt, or squads where RecoverySafe fails. Otherwise it clears the rally
        /// block, throttles further support for one second and adds 2 rally progress, capped at 20,
        /// so 19 becomes 20, not 21.
        /// </summary>
        private bool HelpRouted(DefenderState d)
        {
            if (d.Squad.Kind == UnitKind.ScoutBrigade || d.Alive || Elapsed < d.RecoverySupportAt || !RecoverySafe(d)) return false;
            d.RallyBlocked = false; d.RecoverySupportAt = Elapsed + 1f; d.RallyProgress = Mathf.Min(20f, d.RallyProgress + 2f); return true;
        }

        /// <summary>
        /// Returns the amount actually applied. A routed squad always returns 0, even when
        /// HelpRouted succeeds. Living members are topped up first in Members order, so earlier
        /// members fill first. Any remainder with revive set restores revivable members at up to
        /// half their max health each. Example: 100 healing, first member missing 30, then a
        /// revivable member with MaxHealth 80: 30 + 40 used, 30 left for the next revivable member.
        /// </summary>
        private float HealSquad(DefenderState d, float amount, bool revive)
        {
            if (amount <= 0f) return 0f;
            if (!d.Alive)
            {
                if (revive) HelpRouted(d);
                return 0f;
            }
            var original = amount;
            foreach (var m in d.Members)
                if (m.Alive && !m.FrozenForWave) { var gain = Mathf.Min(amount, m.MaxHealth - m.Health); m.Health += gain; amount -= gain; }
            if (revive && amount > 0f && d.Squad.Kind != UnitKind.ScoutBrigade) foreach (var m in d.Members)
                if (CanReviveMember(m)) { var gain = Mathf.Min(amount, m.MaxHealth * 0.5f); RestoreMember(m, gain); amount -= gain; if (amount <= 0f) break; }
            // Runs after both passes so the squad-level state is refreshed once, after every
            // member change.
            UpdateHealth(d);
            return original - amount;
        }

        /// <summary>
        /// Distances are compared squared against radius squared. Routed squads are measured from
        /// their Anchor, because they have no live position.
        /// </summary>
        private void HealFormation(DefenderState source, float amount, float radius, bool revive)
        {
            foreach (var target in Defenders)
                if (FlatSqr(target.Alive ? target.Position : target.Anchor, source.Position) <= radius * radius)
                    HealFrom(source, target, amount, revive);
        }

        /// <summary>
        /// Living members are counted before and after the heal, so revivals are detected even when
        /// they come from the revive pass.
        /// </summary>
        private float HealFrom(DefenderState source, DefenderState target, float amount, bool revive)
        {
            var before = 0;
            foreach (var m in target.Members) if (m.Alive) before++;
            var applied = HealSquad(target, amount, revive);
            var after = 0;
            foreach (var m in target.Members) if (m.Alive) after++;
            // Stats are touched only when health was applied or soldiers came back, so a no-op
            // heal creates no wave stats entry.
            if (applied > 0f || after > before)
            {
                var stats = WaveStats(source);
                stats.Healing += applied;
                stats.RestoredSoldiers += Mathf.Max(0, after - before);
            }
            return applied;
        }

        /// <summary>
        /// A full mana bar takes priority. The cast uses a null target, which ResolveAbility allows
        /// for BattleCleric. If the cast fails, the member falls through to a basic heal.
        /// </summary>
        private void TickCleric(DefenderState d, MemberCombatState m)
        {
            if (m.Mana >= m.MaxMana && m.MaxMana > 0f && CastAbility(d, m, null))
            {
                m.Mana = 0f;
                m.Casts++;
                m.CastUntil = Elapsed + 1.2f;
                m.AttackUntil = Elapsed + 0.6f;
                // Keeps the attack timer at 0.6 seconds or more after a cast, so a basic heal
                // cannot fire during the cast animation.
                m.AttackTimer = Mathf.Max(0.6f, m.AttackTimer);
                return;
            }
            if (m.AttackTimer > 0f) return;
            DefenderState target = null;
            // Starting just above 1 lets any squad below full health win. The loop keeps the squad
            // with the lowest health fraction.
            var ratio = 1.001f;
            foreach (var other in Defenders)
            {
                if (FlatSqr(m.Position, other.Alive ? other.Position : other.Anchor) > Range(d) * Range(d)) continue;
                // The 0.01 tolerance skips squads that are full except for float rounding.
                if (other.Health >= other.MaxHealth - 0.01f) continue;
                if (other.Squad.Kind == UnitKind.ScoutBrigade && !ScoutNeedsHealing(other)) continue;
                // Mirrors HelpRouted's own checks, so a routed squad is picked only when a heal
                // would actually advance its rally.
                if (!other.Alive && (other.Squad.Kind == UnitKind.ScoutBrigade || Elapsed < other.RecoverySupportAt || !RecoverySafe(other))) continue;
                // The lower bound of 1 on MaxHealth avoids division by zero.
                var fraction = other.Health / Mathf.Max(1f, other.MaxHealth);
                if (fraction < ratio) { ratio = fraction; target = other; }
            }
            if (target == null) return;
            // Captured before the heal, because healing may change the target's routed state.
            var wasRouted = target.Routed;
            // Each member heals its share of the squad's damage. Example: Damage 40, DamageScale
            // 1.5 and 4 members give 15 per heal.
            var amount = CouncilModel.Definitions[(int)UnitKind.BattleCleric].Damage * d.DamageScale / d.Members.Length;
            // Healing a routed squad always returns 0, so such heals still count as an attack when
            // the target was routed beforehand.
            if (HealFrom(d, target, amount, true) <= 0f && !wasRouted) return;
            // While overclocked, the attack interval is divided by 1.5, so the next
            // heal comes sooner.
            m.AttackTimer = CouncilModel.Definitions[(int)UnitKind.BattleCleric].AttackInterval / (m.OverclockUntil > Elapsed ? 1.5f : 1f);
            m.AttackUntil = Elapsed + 0.6f;
            m.Attacks++;
            GrantBasicMana(d, m);
            AddEffect(m.Position + Vector3.up, target.Alive ? target.Position + Vector3.up : target.Anchor, new Color(0.65f, 0.95f, 0.58f), 0.5f, 0.2f, 0, false, -1, default, 1, (int)UnitKind.BattleCleric);
        }

        /// <summary>
        /// Scout recovery is interrupted whenever both are alive, even for members with no mana
        /// pool.
        /// </summary>
        private void GrantBasicMana(DefenderState source, MemberCombatState member)
        {
            if (source.Alive && member.Alive) InterruptScoutRecovery(source);
            if (!source.Alive || !member.Alive || member.MaxMana <= 0f) return;
            // Each basic action adds 10 mana plus any positive BasicAttackMana bonus, capped at
            // MaxMana. A negative bonus adds nothing.
            member.Mana = Mathf.Min(member.MaxMana, member.Mana + 10f + Mathf.Max(0, source.Bonuses.BasicAttackMana));
        }

        /// <summary>
        /// Fails for dead squads and for dead, frozen or stunned members. Only a successful
        /// resolution returns true.
        /// </summary>
        private bool CastAbility(DefenderState d, MemberCombatState m, EnemyState target)
        {
            if (!d.Alive || !m.Alive || m.FrozenForWave || m.StunnedUntil > Elapsed) return false;
            // Holy healers have an 8-second cooldown per member.
            var onHolyCooldown = HolyHealer(d.Squad.Kind) && holyHealingReadyAt.TryGetValue(m, out var readyAt) && Elapsed < readyAt;
            if (onHolyCooldown) return false;
            // The previous flag values are saved and restored in finally, so an exception or
            // nested call cannot leave them pointing at this cast.
            var previousFlag = abilityEffects; var previousKind = abilitySourceKind; abilityEffects = true; abilitySourceKind = (int)d.Squad.Kind;
            try
            {
                var resolved = ResolveAbility(d, m, target);
                // The 8-second cooldown starts only after a successful cast, so a failed attempt
                // can be retried at once.
                if (resolved && HolyHealer(d.Squad.Kind)) holyHealingReadyAt[m] = Elapsed + 8f;
                return resolved;
            }
            finally { abilityEffects = previousFlag; abilitySourceKind = previousKind; }
        }

        private bool ResolveAbility(DefenderState d, MemberCombatState m, EnemyState target)
        {
            var kind = d.Squad.Kind;
            // A null target is allowed only for the listed self-centred kinds. Every other kind
            // needs an enemy to resolve.
            if (target == null && kind != UnitKind.ShieldInfantry && kind != UnitKind.DwarfEngineer && kind != UnitKind.Paladin && kind != UnitKind.SunTemplar && kind != UnitKind.Sapper && kind != UnitKind.DawnKnight && kind != UnitKind.BattleCleric && kind != UnitKind.IronrootAncient) return false;
            if (kind == UnitKind.ScoutBrigade && (target == null || target.Flying)) return false;
            var def = CouncilModel.Definitions[(int)kind];
            // Per-member damage. Melee kinds multiply by the melee bonus, floored at 1. Example:
            // Damage 60, DamageScale 1, 3 members and a 0.8 bonus give 20.
            var damage = def.Damage * d.DamageScale / d.Members.Length * (def.IsMelee ? Mathf.Max(1f, d.Bonuses.MeleeDamageMultiplier) : 1f);
            var aim = target == null ? m.Position : target.Position;
            var tint = Amber;
            switch (kind)
            {
                case UnitKind.ShieldInfantry:
                    // The shieldwall portion rises to at least half of max health. ShieldHealth
                    // grows only by the difference, so recasting refreshes the shield instead of
                    // stacking it. Example: MaxHealth 100, shieldwall 30: protection 50,
                    // ShieldHealth +20.
                    var protection = Mathf.Max(m.ShieldwallHealth, m.MaxHealth * 0.5f);
                    m.ShieldHealth += protection - m.ShieldwallHealth; m.ShieldwallHealth = protection; m.ShieldUntil = Elapsed + 4f;
                    break;
                case UnitKind.Oathblade:
                    SwordLunge(d, m, target, damage * 2.8f);
                    break;
                case UnitKind.DawnKnight:
                    HealFormation(d, m.MaxHealth * 0.2f, 7f, true);
                    m.HolyEmpowerUntil = Elapsed + 5f;
                    aim = m.Position;
                    AddEffect(aim, aim, Amber, 0.9f, 7f, 1, false, -1, default, 1, (int)kind);
                    break;
                case UnitKind.BattleCleric:
                    HealFormation(d, damage * 3.5f, 7f, true);
                    aim = m.Position;
                    AddEffect(aim, aim, new Color(0.65f, 0.95f, 0.58f), 0.9f, 7f, 1, false, -1, default, 1, (int)kind);
                    break;
                case UnitKind.Paladin:
                    HealFormation(d, m.MaxHealth * 0.15f, 7f, true);
                    foreach (var ally in Defenders)
                    {
                        // 49 is 7 squared, the same radius as the heal above. Routed allies get no
                        // ward.
                        if (!ally.Alive || FlatSqr(ally.Position, d.Position) >= 49f) continue;
                        foreach (var member in ally.Members) if (member.Alive && !member.FrozenForWave)
                        {
                            // Expired portions are removed first, so a stale shieldwall value is
                            // not used as the base for the new ward.
                            ExpireShield(member);
                            var ward = Mathf.Max(member.ShieldwallHealth, member.MaxHealth * 0.15f);
                            member.ShieldHealth += ward - member.ShieldwallHealth; member.ShieldwallHealth = ward; member.ShieldUntil = Mathf.Max(member.ShieldUntil, Elapsed + 4f);
                        }
                    }
                    break;
                case UnitKind.ScoutBrigade:
                    if (!ScoutFlank(d, m, target, damage * 2f)) return false;
                    break;
                case UnitKind.DwarfGyrocopter:
                    // A flying target is replaced through GyroAttackTarget, and the cast fails if
                    // no replacement is found. The facing check must also pass before the siege
                    // shot is queued.
                    if (target.Flying) { target = GyroAttackTarget(d, m, true); if (target == null) return false; }
                    if (!GyroFacesTarget(m, target) || !QueueSiege(d, m, target, damage * 2.4f, true)) return false;
                    break;
                case UnitKind.Ranger:
                    if (!QueueRangerVolley(d, m, target, damage)) return false;
                    break;
                case UnitKind.BombardCannon:
                    if (!QueueSiege(d, m, target, damage * 3f, true)) return false;
                    break;
                case UnitKind.FrostMage:
                    tint = Ice;
                    // From star 2 upward, an even Casts value produces the wider, lasting Blizzard
                    // area, and the event message below uses the same condition. Otherwise a
                    // single burst is queued.
                    if (d.Squad.Star >= 2 && m.Casts % 2 == 0)
                    {
                        aim.y = map.GroundHeight(aim) + 0.04f;
                        QueueArea(d, m, aim, d.Squad.Star == 3 ? 6.2f : 5.2f, damage * (d.Squad.Star == 3 ? 0.3f : 0.25f), 0f, Elapsed + 0.5f, 0.5f, 8, 0.8f, d.Squad.Star == 3 ? 0.7f : 0.65f);
                    }
                    else QueueArea(d, m, aim, 4.2f, damage * 1.7f, 1f, Elapsed + 0.5f, 0f, 1, 3.5f, 0.35f);
                    AddEffect(m.Position + Vector3.up * 1.2f, aim + Vector3.up * 0.5f, Ice, 0.5f, 0.3f, 0, false, -1, default, 1, (int)kind);
                    break;
                case UnitKind.DwarfEngineer:
                    foreach (var ally in Defenders)
                    {
                        // 64 is 8 squared. Siege allies in range are also healed by a share of the
                        // engineer squad's max health.
                        if (FlatSqr(ally.Alive ? ally.Position : ally.Anchor, m.Position) > 64f) continue;
                        if (IsSiege(ally.Squad.Kind)) HealFrom(d, ally, d.MaxHealth * 0.35f / d.Members.Length, true);
                        foreach (var member in ally.Members) if (member.Alive && !member.FrozenForWave)
                        {
                            ExpireShield(member);
                            // Same refresh rule as the shieldwall, but kept in the separate
                            // OverclockShield portion with a 6-second timer. TickCleric checks
                            // OverclockUntil to speed up heals.
                            var overclock = Mathf.Max(member.OverclockShield, member.MaxHealth * 0.25f);
                            member.ShieldHealth += overclock - member.OverclockShield; member.OverclockShield = overclock; member.OverclockUntil = Elapsed + 6f;
                        }
                        if (ally.Alive) AddEffect(m.Position + Vector3.up, ally.Position + Vector3.up, Amber, 0.65f, 0.3f, 0, false, -1, default, 1, (int)kind);
                    }
                    break;
                case UnitKind.Pikeman:
                    PikeThrust(d, m, target, damage * 2.4f);
                    break;
                case UnitKind.Arbalest:
                    Hit(target, damage * 4.5f, d, m, false, true, true, 1f);
                    break;
                case UnitKind.Alchemist:
                    tint = Corrosion;
                    // Removes this member's earlier pools of the same kind, walking backwards so
                    // RemoveAt does not skip entries. Each member keeps one pool at a time.
                    for (var i = Areas.Count - 1; i >= 0; i--) if (Areas[i].SourceKind == (int)kind && Areas[i].OwnerMember == m.Id) Areas.RemoveAt(i);
                    aim.y = map.GroundHeight(aim) + 0.04f;
                    QueueArea(d, m, aim, 3.3f, damage * 0.4f, 0f, Elapsed + 0.6f, 0.6f, 6, 0f, 0.35f);
                    AddEffect(aim, aim, Corrosion, 3.6f, 3.3f, 1, false, -1, default, 1, (int)kind);
                    break;
                case UnitKind.MortarBattery:
                    if (!QueueSiege(d, m, target, damage * 2.1f, true)) return false;
                    break;
                case UnitKind.WindrunnerSentinel:
                    ArrowTorrent(d, m, aim, damage * 2.6f, 3.8f, 10, true);
                    break;
                case UnitKind.Geomancer:
                    // Flattened direction, with a forward fallback when aim sits on the member. It
                    // places three zones at -2.4, 0 and +2.4 along it, each 0.25 seconds after the
                    // last.
                    var direction = aim - m.Position; direction.y = 0f; if (direction.sqrMagnitude < 0.001f) direction = Vector3.forward; direction.Normalize();
                    for (var i = 0; i < 3; i++)
                    {
                        var part = aim + direction * ((i - 1) * 2.4f); part.y = map.GroundHeight(part) + 0.04f;
                        QueueArea(d, m, part, 2.8f * d.Bonuses.SplashMultiplier, damage * 0.7f, 1.2f, Elapsed + 0.15f + i * 0.25f, 0f, 1, 0f, 0.35f);
                    }
                    break;
                case UnitKind.WyrmBane:
                    // Prey targets take 6 times damage, others 4 times.
                    if (!QueueHunterBolt(d, m, target, damage * (HunterPrey(target) ? 6 : 4), true)) return false;
                    break;
                case UnitKind.AetherColossus:
                    tint = Ice;
                    DamageArea(d, m, aim, 5.8f * d.Bonuses.SplashMultiplier, damage * 2.8f, true, 1.2f);
                    break;
                case UnitKind.IronrootAncient:
                    if (!CastIronrootBastion(d, m)) return false;
                    break;
                case UnitKind.TempestArchon:
                    if (!CastTempestStorm(d, m, target, damage)) return false;
                    break;
                case UnitKind.SunTemplar:
                    DamageArea(d, m, m.Position, 4.5f, damage * 2.4f);
                    HealFormation(d, d.MaxHealth * 0.2f / d.Members.Length, 6f, true);
                    break;
                case UnitKind.Sapper:
                    // At most 128 mines. The oldest one, at index 0, is dropped first.
                    if (Mines.Count >= 128) Mines.RemoveAt(0);
                    // With no target, the mine goes on the road point nearest the member.
                    var location = target == null ? ClosestRoadPoint(m.Position) : target.Position;
                    Mines.Add(new BlastMine { Id = nextMineId++, OwnerSquad = d.Squad.Id, Position = location, Radius = 3.8f, Damage = damage * 4f, CreatedAt = Elapsed });
                    aim = location;
                    break;
            }
            // Kinds not listed here get a generic burst at aim. The excluded kinds draw their own
            // effects or queue them elsewhere.
            if (kind != UnitKind.Geomancer && kind != UnitKind.FrostMage && kind != UnitKind.Alchemist && kind != UnitKind.MortarBattery && kind != UnitKind.BombardCannon && kind != UnitKind.WindrunnerSentinel && kind != UnitKind.DawnKnight && kind != UnitKind.BattleCleric && kind != UnitKind.DwarfGyrocopter && kind != UnitKind.WyrmBane && kind != UnitKind.Ranger && kind != UnitKind.IronrootAncient && kind != UnitKind.TempestArchon) AddEffect(aim, aim, tint, 1.2f, 1.5f, 1, false, -1, default, 1, (int)kind);
            EventMessage = def.Name + " — " + (kind == UnitKind.FrostMage && d.Squad.Star >= 2 && m.Casts % 2 == 0 ? "Blizzard" : def.AbilityName);
            return true;
        }

        /// <summary>
        /// Hits at most cap targets among those CanHit accepts, in Collect order. Flyers take 1.35
        /// times damage.
        /// </summary>
        private void ArrowTorrent(DefenderState d, MemberCombatState m, Vector3 aim, float damage, float radius, int cap, bool ability = false)
        {
            Collect(aim, radius, shatterTargets);
            var hit = 0;
            foreach (var e in shatterTargets)
            {
                if (!CanHit(CouncilModel.Definitions[(int)d.Squad.Kind], e)) continue;
                AddEffect(m.Position + Vector3.up * 1.3f, e.Position + Vector3.up * 0.7f, Ice, 0.35f, 0.13f, 0, false, -1, default, 1, (int)d.Squad.Kind, ability);
                Hit(e, damage * (e.Flying ? 1.35f : 1f), d, m);
                if (++hit >= cap) break;
            }
            AddEffect(aim, aim, Ice, 0.65f, radius, 1, false, -1, default, 1, (int)d.Squad.Kind, ability);
        }

        /// <summary>
        /// Returns the nearest enemy that is neither flying nor burrowed, or null if none was
        /// collected.
        /// </summary>
        private EnemyState SelectGroundTarget(DefenderState d, Vector3 position, float radius)
        {
            Collect(position, radius, nearby);
            EnemyState best = null;
            var score = float.MaxValue;
            foreach (var e in nearby)
            {
                if (e.Flying || e.Burrowed) continue;
                var distance = FlatSqr(position, e.Position);
                if (distance < score) { score = distance; best = e; }
            }
            return best;
        }

        /// <summary>
        /// Hits a strip along the lane from 0.3 behind to 4.2 ahead, with a half-width of 0.85
        /// (0.7225 is 0.85 squared) and at most 1.6 height difference.
        /// </summary>
        private void PikeThrust(DefenderState d, MemberCombatState m, EnemyState target, float damage)
        {
            var lane = target.Position - m.Position;
            lane.y = 0f;
            lane = lane.normalized;
            Collect(m.Position, 4.2f, attackTargets);
            foreach (var enemy in attackTargets)
            {
                if (enemy.Flying || enemy.Burrowed || Mathf.Abs(enemy.Position.y - m.Position.y) > 1.6f) continue;
                var offset = enemy.Position - m.Position;
                offset.y = 0f;
                var along = Vector3.Dot(offset, lane);
                if (along < -0.3f || along > 4.2f) continue;
                var side = offset - lane * along;
                if (side.sqrMagnitude > 0.7225f) continue;
                Hit(enemy, damage * (LargeEnemy(enemy) ? 1.5f : 1f), d, m);
                // Large enemies take 1.5 times damage and, if they survive, are controlled for
                // 0.65 seconds.
                if (enemy.Alive && LargeEnemy(enemy)) ApplyControl(enemy, 0.65f, 0f);
            }
            AddEffect(m.Position + Vector3.up, m.Position + lane * 4.2f + Vector3.up, Amber, 0.6f, 1.2f, 0, false, -1, default, 1, (int)d.Squad.Kind);
        }

        private bool ScoutFlank(DefenderState d, MemberCombatState m, EnemyState target, float damage)
        {
            var start = m.Position;
            var lane = target.Position - start;
            lane.y = 0f;
            if (lane.sqrMagnitude < 0.01f) return false;
            lane.Normalize();
            // A perpendicular to the lane. Even-indexed members flank to one side and odd ones to
            // the other, spreading the squad around the target.
            var side = new Vector3(lane.z, 0f, -lane.x) * (m.Index % 2 == 0 ? 1f : -1f);
            var desired = target.Position + side * 1.8f - start;
            desired.y = 0f;
            // The flank point lies 1.8 beside the target, with the dash capped at 4 units.
            desired = Vector3.ClampMagnitude(desired, 4f);
            var finish = start;
            // Eight equal steps. The dash stops at the first step that climbs over 0.55 from the
            // last accepted point or leaves the leash radius.
            for (var step = 1; step <= 8; step++)
            {
                var candidate = start + desired * (step / 8f);
                var height = map.GroundHeight(candidate);
                if (Mathf.Abs(height - finish.y) > 0.55f || FlatSqr(candidate, d.Anchor) > LeashRadius(d.Squad.Kind) * LeashRadius(d.Squad.Kind)) break;
                candidate.y = height + 0.02f;
                finish = candidate;
            }
            m.LungeFrom = start;
            m.LungeTo = finish;
            m.LungeUntil = Elapsed + 0.45f;
            m.BodyPosition = m.Position = finish;
            m.Displacement = Vector3.zero;
            m.Facing = Mathf.Atan2(target.Position.x - finish.x, target.Position.z - finish.z) * Mathf.Rad2Deg;
            // Hits only when the end point is within 4 units of the target (16 is 4 squared) and
            // within 1.6 in height.
            if (FlatSqr(finish, target.Position) <= 16f && Mathf.Abs(finish.y - target.Position.y) <= 1.6f) Hit(target, damage, d, m);
            AddEffect(start + Vector3.up, finish + Vector3.up, Ice, 0.45f, 0.8f, 0, false, -1, default, 1, (int)d.Squad.Kind);
            return true;
        }

        /// <summary>
        /// Dashes up to 4 units in half-unit steps, then hits ground enemies in a corridor measured
        /// from the start point.
        /// </summary>
        private void SwordLunge(DefenderState d, MemberCombatState m, EnemyState target, float damage)
        {
            var start = m.Position;
            var lane = target.Position - start;
            lane.y = 0f;
            if (lane.sqrMagnitude < 0.001f) lane = Quaternion.Euler(0f, m.Facing, 0f) * Vector3.forward;
            lane.Normalize();
            var finish = start;
            for (var distance = 0.5f; distance <= 4f; distance += 0.5f)
            {
                var candidate = start + lane * distance;
                // The dash stops at the leash edge, an invalid placement, or a height change over
                // 0.65 from the last accepted point.
                if (FlatDistance(candidate, d.Anchor) > LeashRadius(d.Squad.Kind) || !map.TryPlacement(candidate, d.Squad.Kind, out var placement, out _) || Mathf.Abs(placement.y - finish.y) > 0.65f) break;
                finish = placement;
            }
            m.LungeFrom = start;
            m.LungeTo = finish;
            m.LungeUntil = Elapsed + 0.35f;
            m.BodyPosition = m.Position = finish;
            m.Displacement = Vector3.zero;
            m.Facing = Mathf.Atan2(lane.x, lane.z) * Mathf.Rad2Deg;
            // The collection circle, centred 3 ahead with radius 4.15, covers the 6-long corridor
            // checked below.
            Collect(start + lane * 3f, 4.15f, attackTargets);
            foreach (var enemy in attackTargets)
            {
                if (enemy.Flying || enemy.Burrowed || !enemy.Alive) continue;
                var offset = enemy.Position - start;
                var along = Vector3.Dot(new Vector3(offset.x, 0f, offset.z), lane);
                var side = offset - lane * along;
                side.y = 0f;
                // The corridor runs 0 to 6 along the lane with a half-width of 1.15 (1.3225 is
                // 1.15 squared).
                if (along < 0f || along > 6f || side.sqrMagnitude > 1.3225f || Mathf.Abs(offset.y) > 1.6f) continue;
                Hit(enemy, damage, d, m);
            }
            AddEffect(start + Vector3.up * 0.7f, start + lane * 6f + Vector3.up * 0.7f, Amber, 0.35f, 1.15f, 0, false, -1, default, 1, (int)d.Squad.Kind);
        }

        /// <summary>
        /// Fails for missing, unhittable or flying targets, and for targets more than 1.6 above or
        /// below the member.
        /// </summary>
        private bool RoyalCharge(DefenderState d, MemberCombatState m, EnemyState target, float damage)
        {
            if (target == null || !CanHit(CouncilModel.Definitions[(int)d.Squad.Kind], target) || target.Flying || Mathf.Abs(target.Position.y - m.Position.y) > 1.6f) return false;
            var start = m.Position;
            var lane = target.Position - start;
            lane.y = 0f;
            if (lane.sqrMagnitude < 0.001f) lane = Quaternion.Euler(0f, m.Facing, 0f) * Vector3.forward;
            lane.Normalize();
            var finish = start;
            var reachable = start;
            var traveled = 0f;
            // traveled follows the open path up to 7 units, while the body stops at the last point
            // within 5 units and the leash. The hit corridor can reach past where the member ends
            // up.
            for (var distance = 0.5f; distance <= 7f; distance += 0.5f)
            {
                var candidate = start + lane * distance;
                if (!map.TryPlacement(candidate, d.Squad.Kind, out var placement, out _) || Mathf.Abs(placement.y - reachable.y) > 0.65f) break;
                traveled = distance;
                reachable = placement;
                if (distance <= 5f && FlatDistance(candidate, d.Anchor) <= LeashRadius(d.Squad.Kind)) finish = placement;
            }
            // A blocked first step means no charge, and the member is not moved.
            if (traveled <= 0f) return false;
            m.LungeFrom = start;
            m.LungeTo = finish;
            m.LungeUntil = Elapsed + 0.4f;
            m.BodyPosition = m.Position = finish;
            m.Displacement = Vector3.zero;
            FaceSoldier(m, start + lane * 7f, 0.05f);
            // Circle centred halfway along the path, with a radius of half the path plus the 1.15
            // corridor width.
            Collect(start + lane * (traveled * 0.5f), traveled * 0.5f + 1.15f, attackTargets);
            foreach (var enemy in attackTargets)
            {
                if (!enemy.Alive || enemy.Flying || enemy.Burrowed) continue;
                var offset = enemy.Position - start;
                var along = Vector3.Dot(new Vector3(offset.x, 0f, offset.z), lane);
                var side = offset - lane * along;
                side.y = 0f;
                if (along < 0f || along > traveled || side.sqrMagnitude > 1.3225f || Mathf.Abs(offset.y) > 1.6f) continue;
                // Control is applied only when Hit reports true and the enemy survives.
                if (Hit(enemy, damage, d, m) && enemy.Alive) ApplyControl(enemy, 0.7f, 0f);
            }
            AddEffect(start + Vector3.up * 0.7f, start + lane * traveled + Vector3.up * 0.7f, Amber, 0.4f, 1.15f, 0, false, -1, default, 1, (int)d.Squad.Kind);
            return true;
        }

        /// <summary>
        /// A timer of 0 means that portion is inactive. Each expired portion is subtracted from
        /// ShieldHealth, which is clamped at 0.
        /// </summary>
        private void ExpireShield(MemberCombatState m)
        {
            if (m.OverclockUntil > 0f && m.OverclockUntil <= Elapsed) { m.ShieldHealth = Mathf.Max(0f, m.ShieldHealth - m.OverclockShield); m.OverclockShield = 0f; m.OverclockUntil = 0f; }
            if (m.ShieldUntil > 0f && m.ShieldUntil <= Elapsed) { m.ShieldHealth = Mathf.Max(0f, m.ShieldHealth - m.ShieldwallHealth); m.ShieldwallHealth = 0f; m.ShieldUntil = 0f; }
        }

        /// <summary>
        /// Targets must be alive and not burrowed, and flyers only when the unit can target air.
        /// </summary>
        private bool CanHit(UnitDef def, EnemyState e) { return e.Alive && !e.Burrowed && (!e.Flying || def.CanTargetAir); }
    }
}
