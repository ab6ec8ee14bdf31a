using System;
using System.Collections.Generic;
using UnityEngine;
namespace Pritanor {
/// <summary>Enemy shots and their impacts, damage to squads and forts, effects, the garrisons' weapons, exploration and the wave recap.</summary>
public sealed partial class BattleSimulation {
    /// <summary>The last finished wave's recap.</summary>
    public BattleRecap Recap;
    readonly Dictionary<int, SquadWaveStats> squadStats = new Dictionary<int, SquadWaveStats>();
    readonly float[] garrisonReadyAt = new float[GarrisonLayout.SiteCount];
    int nextEffectId = 1;
    static readonly Predicate<BattleEffect> Expired = fx => fx.Life <= 0f;

    /// <summary>Fires an enemy shot that lands after the flight time; its trail is an effect of the shooter's kind.</summary>
    Projectile Shoot(List<Projectile> list, EnemyState e, Vector3 from, Vector3 to, float damage, float radius, float flight, DefenderState d = null, MemberCombatState m = null) {
        flight = Mathf.Clamp(flight, .25f, 1.6f);
        var shot = new Projectile { Enemy = e, From = from, To = to, ImpactAt = Elapsed + flight, Damage = damage, Radius = radius, TargetSquad = d, Target = m };
        list.Add(shot);
        var trail = AddEffect(from, to, e.Kind == EnemyKind.DeathKnight ? Corrosion : Blood, flight, Mathf.Max(.2f, radius), 0, false, -1, default, e.Star,
            BattlePresentation.FriendlyCount + (int)e.Kind, e.Kind == EnemyKind.OrcWarAirship && radius > 5f);
        if (e.Kind == EnemyKind.DeathKnight) trail.SequenceIndex = 2;
        return shot;
    }
    static Vector3 Muzzle(EnemyState e) => e.Position + Vector3.up * 1.4f;

    /// <summary>Resolves the shots of one list whose flight has ended.</summary>
    void Land(List<Projectile> list, Action<Projectile> impact) {
        for (int i = 0; i < list.Count; i++) {
            Projectile shot = list[i];
            if (Elapsed < shot.ImpactAt) continue;
            list.RemoveAt(i--);
            impact(shot);
            AddEffect(shot.To, shot.To, Blood, .5f, Mathf.Max(.6f, shot.Radius), 1, shot.Radius > 0f, -1, default, shot.Enemy.Star, BattlePresentation.FriendlyCount + (int)shot.Enemy.Kind);
        }
    }
    /// <summary>A single shot hurts its mark if it is still where the shot lands; a lobbed one hurts everyone in its blast.</summary>
    void Strike(Projectile shot) {
        if (shot.Radius > 0f) { DamageMembersNear(shot.To, shot.Radius, shot.Damage, 0f, false); return; }
        if (shot.Target != null && shot.Target.Alive && FlatDistance(shot.Target.Position, shot.To) < 1.5f) DamageMember(shot.TargetSquad, shot.Target, shot.Damage, false);
    }
    void TickEnemyProjectiles() => Land(enemyProjectiles, Strike);
    void TickTimberShells() => Land(timberShells, Strike);
    void TickOrcCatapultStones() => Land(catapultStones, shot => { Strike(shot); DamageForts(shot.To, shot.Radius + 2f, shot.FortDamage); });
    void TickWarAirshipShells() => Land(warAirshipShells, shot => { Strike(shot); DamageForts(shot.To, shot.Radius + 4f, shot.FortDamage); });
    /// <summary>A brood bundle bursts into parasites where it lands (queued while the battlefield is full).</summary>
    void TickBroodProjectiles() => Land(broodProjectiles, shot => { for (int i = 0; i < shot.Brood; i++) ReleaseParasite(shot.Enemy, shot.To + Quaternion.Euler(0f, i * 67f, 0f) * Vector3.forward * .8f); });
    /// <summary>A death coil drains its mark to heal the knight and fills it with fear; holy troops resist the fear.</summary>
    void TickDeathCoils() => Land(deathCoils, shot => {
        MemberCombatState m = shot.Target;
        if (m == null || !m.Alive) return;
        float before = m.Health;
        DamageMember(shot.TargetSquad, m, shot.Damage, false);
        if (shot.Enemy.Alive) shot.Enemy.Health = Mathf.Min(shot.Enemy.MaxHealth, shot.Enemy.Health + before - m.Health);
        if (m.Alive && !HolyHealer(shot.TargetSquad.Squad.Kind) && m.FearImmuneUntil <= Elapsed) {
            m.FearUntil = Elapsed + DeathFearSeconds; m.FearFrom = shot.Enemy.Position; m.FearImmuneUntil = m.FearUntil + 4f;
        }
    });
    void DamageForts(Vector3 at, float radius, float damage) {
        if (damage <= 0f) return;
        foreach (var site in Outposts.States) if (site.Built && !site.Destroyed && FlatDistance(site.Position, at) <= radius) site.Health = Mathf.Max(0f, site.Health - damage);
    }

    /// <summary>The nearest living member within the radius; level keeps to members a ground fighter can reach; prefer 1 favours ranged squads, 2 high ground.</summary>
    MemberCombatState NearestMember(Vector3 p, float radius, bool level, int prefer, out DefenderState squad) {
        squad = null; MemberCombatState best = null; float bestScore = float.MaxValue;
        foreach (var d in Defenders) {
            if (!d.Alive || FlatDistance(d.Position, p) > radius + d.MemberReach + 1f) continue;
            bool favoured = prefer == 1 && !IsMelee(d.Squad.Kind);
            foreach (var m in d.Members) {
                float distance = FlatSqr(m.Position, p);
                if (!m.Alive || distance > radius * radius || level && Mathf.Abs(m.Position.y - p.y) > 1.6f) continue;
                float score = distance - (favoured || prefer == 2 && map.IsHighGround(m.Position) ? 1000f : 0f);
                if (score < bestScore) { bestScore = score; best = m; squad = d; }
            }
        }
        return best;
    }
    /// <summary>
    /// Damage from an enemy to one soldier: Vanguard shields take 30% off melee hits and Dawn Knight armour 15%, shields absorb
    /// first, and a squad whose last soldier falls routs.
    /// </summary>
    void DamageMember(DefenderState d, MemberCombatState m, float damage, bool melee) {
        if (!m.Alive || damage <= 0f) return;
        if (melee) damage *= d.Squad.Kind == UnitKind.ShieldInfantry ? .7f : d.Squad.Kind == UnitKind.DawnKnight ? 1f - DawnKnightMeleeReduction : 1f;
        // An Oathblade meets a melee blow with a parry, which the presentation shows for 0.32 s.
        if (melee && d.Squad.Kind == UnitKind.Oathblade) m.ParryUntil = Elapsed + 0.32f;
        ExpireShield(m);
        SquadWaveStats stats = WaveStats(d);
        float absorbed = Mathf.Min(m.ShieldHealth, damage);
        m.ShieldHealth -= absorbed; stats.ShieldAbsorbed += absorbed;
        float taken = Mathf.Min(m.Health, damage - absorbed);
        m.Health -= taken; stats.DamageTaken += taken;
        bool standing = d.Alive;
        UpdateHealth(d);
        if (standing && !d.Alive) EventMessage = CouncilModel.Definitions[(int)d.Squad.Kind].Name + " routed!";
    }
    void DamageMembersNear(Vector3 center, float radius, float damage, float stun, bool level) {
        foreach (var d in Defenders) {
            if (!d.Alive) continue;
            foreach (var m in d.Members)
                if (m.Alive && FlatDistance(m.Position, center) <= radius && (!level || Mathf.Abs(m.Position.y - center.y) <= 1.6f)) {
                    DamageMember(d, m, damage, level);
                    if (stun > 0f && m.Alive) m.StunnedUntil = Mathf.Max(m.StunnedUntil, Elapsed + stun);
                }
        }
    }
    /// <summary>Hits the soldiers within the half-width of the ground lane from a to b.</summary>
    void DamageMembersAlong(Vector3 a, Vector3 b, float halfWidth, float damage, float stun) {
        Vector3 lane = b - a; lane.y = 0f;
        foreach (var d in Defenders) {
            if (!d.Alive) continue;
            foreach (var m in d.Members) {
                if (!m.Alive || Mathf.Abs(m.Position.y - a.y) > 1.6f) continue;
                Vector3 offset = m.Position - a; offset.y = 0f;
                float along = lane.sqrMagnitude > .001f ? Mathf.Clamp01(Vector3.Dot(offset, lane) / lane.sqrMagnitude) : 0f;
                if ((offset - lane * along).magnitude > halfWidth) continue;
                DamageMember(d, m, damage, true);
                if (stun > 0f && m.Alive) m.StunnedUntil = Mathf.Max(m.StunnedUntil, Elapsed + stun);
            }
        }
    }

    /// <summary>Burning enemies take their burn damage once a second, credited to the squad that set them alight.</summary>
    void TickBurns() {
        foreach (var e in Enemies) {
            if (!e.Alive || e.BurnUntil <= 0f) continue;
            if (Elapsed > e.BurnUntil) { e.BurnUntil = 0f; continue; }
            if (Elapsed < e.BurnNextTick) continue;
            e.BurnNextTick = Elapsed + 1f;
            Hit(e, e.BurnDamage, e.BurnSource, e.BurnMember);
        }
    }
    void TickEffects(float dt) {
        foreach (var fx in Effects) fx.Life -= dt;
        Effects.RemoveAll(Expired);
        FrozenAreas.RemoveAll(area => Elapsed - area.CreatedAt > 8f);
    }
    /// <summary>
    /// Adds a visual event. victim is the id of the enemy it shows dying (type 2); during an ability cast effects carry the ability's
    /// flag and source kind. The effect is returned so a caller can set its SequenceIndex.
    /// </summary>
    BattleEffect AddEffect(Vector3 from, Vector3 to, Color color, float life, float size, int type, bool explosion = false, int victim = -1, Vector3 launchVelocity = default, int sourceStar = 1, int sourceKind = -1, bool ability = false) {
        var fx = new BattleEffect { Id = nextEffectId++, Type = type, From = from, To = to, Color = color, Life = life, MaxLife = life, Size = size, Explosion = explosion,
            IsAbility = ability || abilityEffects, SourceKind = sourceKind >= 0 ? sourceKind : abilityEffects ? abilitySourceKind : -1, SourceStar = sourceStar, LaunchVelocity = launchVelocity };
        for (int i = Enemies.Count - 1; i >= 0 && victim >= 0; i--)
            if (Enemies[i].Id == victim) { EnemyState e = Enemies[i]; fx.VictimKind = (int)e.Kind; fx.VictimStar = e.Star; fx.VictimScale = e.ContractScale; fx.VictimFacing = e.Facing; break; }
        Effects.Add(fx);
        return fx;
    }

    /// <summary>
    /// Each standing fort fires its equipment at the nearest enemy in range, its own attackers first: the watchtower's arrows,
    /// the stake ballista's bolts, the cannon battery's splashing shells. Kills count as the wave's.
    /// </summary>
    void TickGarrisonWeapons(float dt) {
        foreach (var site in Outposts.States) {
            if (!site.Built || site.Destroyed || Elapsed < garrisonReadyAt[site.Id]) continue;
            int level = site.UpgradeLevel;
            Collect(site.Position, 16f + 3f * level, nearby);
            EnemyState target = null; float best = float.MaxValue;
            foreach (var e in nearby) {
                float score = FlatSqr(e.Position, site.Position) - (e.GarrisonSiteId == site.Id && garrisonAttackers[site.Id] > 0 ? 1000f : 0f);
                if (!e.Burrowed && !e.ShadowConcealed && score < best) { best = score; target = e; }
            }
            if (target == null) continue;
            float damage = (level == 0 ? 6f : level == 1 ? 30f : 36f) * (1f + .08f * (WaveNumber - 1));
            garrisonReadyAt[site.Id] = Elapsed + (level == 0 ? 1.5f : level == 1 ? 2.2f : 3f);
            Vector3 from = site.Position + Vector3.up * 4f, to = target.Position + Vector3.up * .8f;
            if (level == 2) {
                Collect(target.Position, 2.5f, shatterTargets);
                foreach (var e in shatterTargets) if (!e.Flying) Hit(e, damage, null, null);
                AddEffect(from, to, Amber, .5f, 2.5f, 1, true, -1, default, 1, (int)UnitKind.BombardCannon);
            } else {
                Hit(target, damage, null, null);
                AddEffect(from, to, Amber, .35f, .15f, 0, false, -1, default, 1, (int)(level == 1 ? UnitKind.Arbalest : UnitKind.Ranger)).SequenceIndex = level == 1 ? 91 : 0;
                if (level == 1) AddEffect(to, to, Amber, .4f, .6f, 1, false, -1, default, 1, (int)UnitKind.Arbalest).SequenceIndex = 92;
            }
        }
    }

    /// <summary>The squad's statistics for this wave, created on first use.</summary>
    SquadWaveStats WaveStats(DefenderState d) {
        if (!squadStats.TryGetValue(d.Squad.Id, out SquadWaveStats stats))
            squadStats[d.Squad.Id] = stats = new SquadWaveStats { SquadId = d.Squad.Id, Owner = d.Squad.Owner, Star = d.Squad.Star, Kind = d.Squad.Kind };
        return stats;
    }
    /// <summary>Sums the wave up: counts, forts, the gate, each squad's figures, and each commander's pay once a win is paid.</summary>
    void FinishRecap(bool won) {
        int held = 0, available = 0;
        foreach (var site in Outposts.States) if (site.UnlockWave <= WaveNumber) { available++; if (site.Built && !site.Destroyed) held++; }
        var squads = new List<SquadWaveStats>();
        foreach (var d in Defenders) if (squads.Count < 80) squads.Add(WaveStats(d).Copy());
        var earnings = new CommanderWaveEarnings[CouncilModel.MaxPlayers];
        bool boss = Contract != null && Contract.Status == BountyContractStatus.Completed;
        for (int i = 0; i < earnings.Length; i++) {
            earnings[i] = new CommanderWaveEarnings();
            if (!won || waveCommanderNames[i] == null) continue;
            CommanderState p = council.Players[i];
            earnings[i] = new CommanderWaveEarnings { Gold = p.LastWaveIncome, BaseGold = p.LastWaveBaseIncome, Interest = p.LastWaveInterest, FlawlessGold = p.LastWaveFlawless,
                OutpostGold = p.LastWaveOutpostGold, BountyGold = p.LastWaveIncome - p.LastWaveBaseIncome - p.LastWaveInterest - p.LastWaveFlawless - p.LastWaveOutpostGold,
                Xp = p.LastWaveXp, OutpostXp = p.LastWaveOutpostXp, BossXp = boss ? CouncilModel.ContractRewardXp(WaveNumber) : 0,
                BossRecruit = boss && p.PendingContractRewards.Count > 0 ? p.PendingContractRewards[p.PendingContractRewards.Count - 1] : -1 };
        }
        Recap = new BattleRecap { Wave = WaveNumber, Kills = Killed, Leaks = Leaked, SelfDestructed = SelfDestructed, ForwardBasesSecured = held, ForwardBasesAvailable = available,
            Won = won, Duration = Elapsed, GateHealth = council.FortressHealth, CommanderNames = (string[])waveCommanderNames.Clone(), Squads = squads.ToArray(), Earnings = earnings };
    }

    /// <summary>Standing squads and forts scout the cave mouths around them.</summary>
    void RefreshExploration() {
        Exploration.Locate(map);
        foreach (var d in Defenders) if (d.Alive) Exploration.RevealAround(map, d.Position, 30f);
        foreach (var site in Outposts.States) if (site.Built && !site.Destroyed) Exploration.RevealAround(map, site.Position, 30f);
    }
}
}
