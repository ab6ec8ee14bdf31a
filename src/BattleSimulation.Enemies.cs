/*
 * Runs the enemy side of a battle. At spawn, the Initialize methods place each enemy and may give
 * it a Trek, which is a path that replaces its route, or a place in a march group. Every step,
 * TickEnemy hands control down a fixed order: expiry, rope descent, grave rise, transport, stun,
 * boss skill, war airship, actions and specials, target search and fighting, garrison assault,
 * march hold, and finally walking. Timed states are stored as absolute battle-clock times and
 * compared with Elapsed, and a zero means nothing is pending. Treks and march data are keyed by
 * enemy id or march group, and the reset methods clear them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace Pritanor {
/// <summary>The enemy side of a wave: set-up of spawned enemies, their movement, attacks on squads and forts, and each kind's specials.</summary>
public sealed partial class BattleSimulation {
    /// <summary>
    /// An enemy shot in flight; it resolves when the battle clock reaches ImpactAt. Target is the soldier a single shot aims at,
    /// Radius the blast of a lobbed one, FortDamage what it does to a fort, Brood the parasites a bundle carries.
    /// </summary>
    private sealed class Projectile {
        /// <summary>
        /// FortDamage is set after Shoot returns, and only for catapult stones and war airship
        /// shells. Brood is set only on husk bundles, as a share of the carrier's remaining brood.
        /// </summary>
        public Vector3 From, To; public float ImpactAt, Damage, Radius, FortDamage; public int Brood;
        /// <summary>
        /// Only single-target shots carry TargetSquad and Target: the basic ranged attack in Fight
        /// and the death coil. Siege lobs, airship shells and brood bundles are shot without them.
        /// </summary>
        public EnemyState Enemy; public DefenderState TargetSquad; public MemberCombatState Target;
    }
    /// <summary>A path an enemy follows instead of its route: flank trails, garrison spurs, air corridors, the bridgebreaker's march.</summary>
    private sealed class Trek { public Vector3[] Points; public int Rejoin = -1; public bool Air; }

    /// <summary>
    /// Each kind of shot has its own list, so each kind can resolve and be drawn in its own way.
    /// ResetEncounterState clears all six lists in one loop, so any new list must be added there as
    /// well.
    /// </summary>
    readonly List<Projectile> enemyProjectiles = new List<Projectile>(), broodProjectiles = new List<Projectile>(), deathCoils = new List<Projectile>(),
        timberShells = new List<Projectile>(), catapultStones = new List<Projectile>(), warAirshipShells = new List<Projectile>();
    /// <summary>
    /// Set the first time the wave-5 contract giant reaches the end of its path. It makes sure
    /// map.BreakBarrier runs only once, even though ReachEnd keeps being called every step
    /// afterwards.
    /// </summary>
    bool BridgebreakerAtObjective;
    /// <summary>
    /// Keyed by enemy id. Waypoint removes an enemy's entry once a trek with a Rejoin index runs
    /// out, and from then on the enemy follows its route.
    /// </summary>
    readonly Dictionary<int, Trek> treks = new Dictionary<int, Trek>();
    /// <summary>
    /// Flank trails keyed by route index. A trail is built the first time a flanker on that route
    /// spawns, and every later flanker on the route shares the same array. ResetFlankPlans clears
    /// them for each wave.
    /// </summary>
    readonly Dictionary<int, Vector3[]> flankTreks = new Dictionary<int, Vector3[]>();
    /// <summary>
    /// Both are keyed by march group. The release time is the latest spawn arrival in the group.
    /// The speed is the slowest member's Speed, which TickEnemy uses as a cap.
    /// </summary>
    readonly Dictionary<int, float> marchReleaseAt = new Dictionary<int, float>(), marchSpeeds = new Dictionary<int, float>();
    /// <summary>
    /// Indexed by spawn index. It is null when the wave has no critter flanks, and
    /// InitializeTraversalEnemy checks for that before indexing.
    /// </summary>
    bool[] flankPlan;
    /// <summary>
    /// A round-robin index over the cemetery plots: each skeleton takes the next plot, and the
    /// index wraps with a modulo.
    /// </summary>
    int cemeteryCursor;

    // Basic attack damage and interval by EnemyKind; siege engines and airships fire on their own cycles.
    static readonly float[] EnemyHitDamage = { 7, 5, 24, 40, 3, 5, 9, 3, 8, 14, 18, 11, 30, 22, 5, 18, 7, 16, 30, 22, 6, 30, 0, 0, 0 };
    /// <summary>
    /// Both tables are indexed by (int)EnemyKind, so they must follow the enum's order and need one
    /// entry per kind. HitDamage scales the damage by star level, and Fight cuts the interval by a
    /// quarter when the enemy is enraged.
    /// </summary>
    static readonly float[] EnemyHitInterval = { 1.1f, .9f, 1.8f, 2.2f, .7f, 1f, 1.4f, .8f, 1.3f, 1.4f, 1.5f, 2.2f, 1.6f, 1.8f, 1.1f, 1.6f, 1.6f, .9f, 2.5f, 1.5f, 1.6f, 2f, 1f, 1f, 1f };
    static readonly Color Blood = new Color(1f, .3f, .15f);
    /// <summary>
    /// How far from its current waypoint a chasing enemy may stray before it gives up. It engages
    /// again only once it is back within 4 of the waypoint, so it does not flip between chasing and
    /// returning at the edge.
    /// </summary>
    const float ChaseLeash = 14f;

    /// <summary>
    /// Clears what one encounter leaves behind: entities, all shot lists, treks, counters and
    /// clocks. Flank trails and march plans are not cleared here; ResetFlankPlans and
    /// InitializeMarchPlans clear them.
    /// </summary>
    void ResetEncounterState() {
        Enemies.Clear(); Defenders.Clear(); Effects.Clear(); FrozenAreas.Clear(); Mines.Clear(); Areas.Clear(); pendingBirths.Clear(); holyHealingReadyAt.Clear();
        foreach (var list in new[] { enemyProjectiles, broodProjectiles, deathCoils, timberShells, catapultStones, warAirshipShells }) list.Clear();
        sapperBombs.Clear(); siegeRounds.Clear(); rangerArrows.Clear();
        treks.Clear(); squadStats.Clear(); Array.Clear(garrisonReadyAt, 0, garrisonReadyAt.Length);
        Elapsed = 0f; Spawned = Total = Killed = SelfDestructed = Leaked = AliveCount = PeakAlive = PendingBirths = 0;
        scheduledSpawned = phalanxesSpawned = skitterersSpawned = cemeteryCursor = 0;
        spawnClock = nextExplorationRefresh = nextFormationRefresh = 0f; friendlyGridAt = -1f;
        BridgebreakerAtObjective = false; Contract = null; Recap = null;
    }

    /// <summary>A marching column forms at its spawn and advances once its last row has arrived, at its slowest member's pace.</summary>
    void InitializeMarchPlans() {
        // marchSpeeds is cleared here too. This must therefore run before any
        // InitializeMarchingEnemy call for the new wave, or the paces recorded for that wave would
        // be wiped.
        marchReleaseAt.Clear(); marchSpeeds.Clear();
        foreach (WavePacket packet in PacketPlan)
            for (int i = packet.FirstSpawn; i < packet.FirstSpawn + packet.Count; i++) {
                // Spawns outside a march group, and spawns sent to a garrison spur, do not delay
                // the group's release.
                int group = schedule[i].MarchGroup;
                if (group < 0 || i < garrisonSchedule.Length && garrisonSchedule[i] >= 0) continue;
                // Spawns in a packet arrive evenly between StartAt and EndAt, and the k-th one
                // (counting from 1) arrives at StartAt + k·(EndAt−StartAt)/Count. With StartAt 10,
                // EndAt 20 and Count 5, the third arrives at 16. The group's release time is the
                // latest arrival.
                float arrival = packet.StartAt + (i - packet.FirstSpawn + 1) * (packet.EndAt - packet.StartAt) / packet.Count;
                marchReleaseAt[group] = marchReleaseAt.TryGetValue(group, out float at) ? Mathf.Max(at, arrival) : arrival;
            }
    }
    void ResetFlankPlans() {
        flankTreks.Clear();
        flankPlan = HasCritterFlanks(WaveNumber) ? CritterFlankIndices(WaveNumber, WavePlayers, schedule, waveRoutes) : null;
    }

    void InitializeMarchingEnemy(EnemyState enemy, EnemySpawn spawn) {
        if (spawn.MarchGroup < 0) return;
        // A negative MarchRow is clamped to 0, so no member is pushed ahead of the spawn.
        enemy.MarchGroup = spawn.MarchGroup; enemy.MarchRow = Mathf.Max(0, spawn.MarchRow);
        Vector3[] route = map.Routes[enemy.Route];
        // The flat direction from the spawn to the current route point. If the spawn is already
        // within 0.1 of that point, no row offset is applied. Row 3 starts 3·MarchRowSpacing back
        // from the spawn.
        Vector3 ahead = route[Mathf.Min(enemy.Segment, route.Length - 1)] - enemy.Position; ahead.y = 0f;
        // Each row starts MarchRowSpacing further back along the road's first heading, as the boss forecast draws it.
        if (ahead.sqrMagnitude > .01f) enemy.Position = Ground(enemy.Position - ahead.normalized * (enemy.MarchRow * MarchRowSpacing));
        // The group's pace is the lowest Speed among the members placed so far. TickEnemy caps
        // every member's speed at this pace, so the column moves as one.
        marchSpeeds[enemy.MarchGroup] = marchSpeeds.TryGetValue(enemy.MarchGroup, out float pace) ? Mathf.Min(pace, enemy.Speed) : enemy.Speed;
    }
    /// <summary>Harpies and drakes fly their corridors; critters picked for a flank take the valley trail and rejoin their road.</summary>
    void InitializeTraversalEnemy(EnemyState enemy, int index) {
        // Harpies are spread across the corridor by spawn index: index % 3 − 1 gives −1, 0 or 1
        // times the corridor's half width.
        if (enemy.Kind == EnemyKind.Harpy) SetTrek(enemy, map.HarpyCorridorPath(enemy.Route, WaveNumber, (index % 3 - 1) * CanyonTerrain.HarpyCorridorHalfWidth), true);
        else if (enemy.Kind == EnemyKind.FrostDrake) SetTrek(enemy, map.IngressPath(enemy.Route, WaveNumber, enemy.Kind), true);
        else if (flankPlan != null && index < flankPlan.Length && flankPlan[index] && enemy.Route < 4) {
            // Only routes 0 to 3 can flank.
            if (!flankTreks.TryGetValue(enemy.Route, out Vector3[] trail)) flankTreks[enemy.Route] = trail = FlankTrail(enemy.Route);
            // A trail with fewer than two points is ignored, and the enemy stays on its route. The
            // Rejoin segment is where the enemy returns to the road once the trail runs out.
            if (trail.Length >= 2) SetTrek(enemy, trail, false).Rejoin = map.CritterFlankRejoinSegment(enemy.Route, WaveNumber);
        }
    }
    /// <summary>The road from the spawn up to where the flank trail leaves it, then the trail itself.</summary>
    Vector3[] FlankTrail(int route) {
        // If the flank path has fewer than two points it is returned unchanged, and the caller
        // then rejects it.
        Vector3[] flank = map.CritterFlankPath(route, WaveNumber), road = map.Routes[route];
        if (flank.Length < 2) return flank;
        var points = new List<Vector3>();
        int start = map.StartSegment(route, WaveNumber), join = start;
        // join ends up as the road point, from the start segment onwards, that lies flat-nearest
        // to the trail's first point. On a tie, the earlier point is kept.
        for (int i = start; i < road.Length; i++) if (FlatSqr(road[i], flank[0]) < FlatSqr(road[join], flank[0])) join = i;
        // Only road points strictly between the start segment and join are kept, so the walk cuts
        // from the point before join straight onto the trail. If join equals start, the trail
        // begins right away.
        for (int i = start + 1; i < join; i++) points.Add(road[i]);
        points.AddRange(flank);
        return points.ToArray();
    }
    /// <summary>Enemies the wave plan sends at a garrison walk its spur past the fort, attack it while it stands, then go on to the gate.</summary>
    void InitializeGarrisonEnemy(EnemyState enemy, int index) {
        // garrisonSchedule may be shorter than the spawn schedule; a missing entry counts as no
        // garrison.
        int site = index < garrisonSchedule.Length ? garrisonSchedule[index] : -1;
        if (site < 0) return;
        Vector3[] approach = map.GarrisonApproach(site, WaveNumber);
        if (approach.Length < 2) return;
        enemy.GarrisonSiteId = site;
        enemy.Position = Ground(approach[0]);
        // A ground trek, so the enemy starts at the approach's first point, which is where it has
        // just been placed.
        SetTrek(enemy, approach, false);
    }
    /// <summary>Skeletons of the crypt road rise from a grave, walk out to the road and join it.</summary>
    void InitializeCemeteryEnemy(EnemyState enemy) {
        // Only plain skeletons on route 4 that are not already bound to a garrison rise from
        // graves.
        if (enemy.Kind != EnemyKind.Skeleton || enemy.Route != 4 || enemy.GarrisonSiteId >= 0) return;
        var plots = map.CemeteryPlots;
        if (plots.Count == 0) return;
        var plot = plots[cemeteryCursor++ % plots.Count];
        enemy.Position = enemy.GraveRisePosition = plot.Origin;
        // The rise lasts 1.6 s, and TickEnemy returns early during that time. Segment is set to
        // the plot's join point so that, after the walk-out, the skeleton carries on along the
        // road from there.
        enemy.GraveRiseStartedAt = Elapsed; enemy.GraveRiseUntil = Elapsed + 1.6f;
        enemy.GraveWalkout = plot.Walkout; enemy.GraveWalkoutIndex = 0; enemy.Segment = plot.JoinSegment;
    }
    /// <summary>The contract giant: wave 5's Bridgebreaker marches its own road to the Stone Seal; a drake flies its corridor.</summary>
    void InitializeBridgebreaker(EnemyState enemy) {
        // The wave-5 giant starts at the first point of its own path. When that path ends,
        // ReachEnd breaks the barrier instead of damaging the fortress.
        if (enemy.ContractWave == 5) { SetTrek(enemy, map.BridgebreakerPath(), false); enemy.Position = Ground(map.BridgebreakerPath()[0]); }
        else if (enemy.Kind == EnemyKind.FrostDrake) SetTrek(enemy, map.IngressPath(enemy.Route, WaveNumber, enemy.Kind), true);
    }
    /// <summary>A transport flies its route's air corridor and drops raiders just behind the deepest defended stretch of it.</summary>
    void InitializeOrcAirship(EnemyState enemy) {
        // An air trek, so the transport starts heading for the corridor's second point.
        Trek trek = SetTrek(enemy, map.HarpyCorridorPath(enemy.Route, WaveNumber, 0f), true);
        float drop = .6f;
        // Samples the corridor from fraction 0.1 to 0.85 in steps of 0.05. Each sample with a
        // defender anchor within 25 sets the drop to that fraction plus 0.1, clamped to [0.35,
        // 0.85]. Later samples overwrite earlier ones, so the deepest defended sample wins:
        // defenders near 0.5 and 0.6 give a drop at 0.7. With no defenders nearby, the drop stays
        // at 0.6.
        for (float p = .1f; p <= .85f; p += .05f) {
            Vector3 point = map.AirCorridorPoint(enemy.Route, WaveNumber, p, 0f);
            foreach (var d in Defenders) if (FlatDistance(d.Anchor, point) < 25f) drop = Mathf.Clamp(p + .1f, .35f, .85f);
        }
        enemy.TelegraphPosition = Ground(map.AirCorridorPoint(enemy.Route, WaveNumber, drop, 0f));
        Vector3[] road = map.Routes[enemy.Route];
        // Rejoin becomes the road index flat-nearest to the drop mark. TickTransport passes it to
        // AddEnemy for the raiders it lowers.
        trek.Rejoin = 0;
        for (int i = 1; i < road.Length; i++) if (FlatSqr(road[i], enemy.TelegraphPosition) < FlatSqr(road[trek.Rejoin], enemy.TelegraphPosition)) trek.Rejoin = i;
    }
    void InitializeWarAirship(EnemyState enemy) {
        enemy.Position.y = WarAirshipAltitude(map, enemy.Position);
        SetTrek(enemy, WarAirshipApproach(map, WaveNumber, enemy.Position), true);
    }
    /// <summary>Enemy health grows 5% a wave; the party's pressure scales the lone heavies a bigger party faces.</summary>
    float EnemyPressureHealthMultiplier(EnemyKind kind, int wave, int players) {
        // The wave is clamped to 1..25, so health grows from ×1.0 at wave 1 to ×2.2 at wave 25 and
        // stops there. Only boss kinds also get the party-pressure factor.
        float growth = 1f + .05f * (Mathf.Clamp(wave, 1, 25) - 1);
        return BossApproachForecast.IsBoss(kind) ? growth * PartyPressure(wave, players) : growth;
    }

    /// <summary>
    /// Replaces any trek the enemy already had. Air treks start at segment 1, so the enemy heads
    /// straight for the second point; ground treks start at point 0.
    /// </summary>
    Trek SetTrek(EnemyState enemy, Vector3[] points, bool air) { var trek = new Trek { Points = points, Air = air }; treks[enemy.Id] = trek; enemy.Segment = air ? 1 : 0; return trek; }
    Vector3 Ground(Vector3 p) { p.y = map.GroundHeight(p); return p; }
    /// <summary>
    /// A yaw in degrees measured from +Z towards +X, the same convention as Quaternion.Euler(0,
    /// Facing, 0). For example, a step of (1, 0, 1) gives 45.
    /// </summary>
    static float Heading(Vector3 from, Vector3 to) => Mathf.Atan2(to.x - from.x, to.z - from.z) * Mathf.Rad2Deg;
    float HitDamage(EnemyState e) => EnemyHitDamage[(int)e.Kind] * CouncilModel.StarScale(e.Star);
    /// <summary>
    /// A range of 0 marks a melee enemy. Fight, the target search and the ranged shot all branch on
    /// this.
    /// </summary>
    static float ShotRange(EnemyState e) => e.Kind == EnemyKind.SkeletonArcher ? 13f : e.Kind == EnemyKind.BlightHurler ? 11f : e.Kind == EnemyKind.OrcShaman ? 9f : e.Kind == EnemyKind.Orc && e.ThrowsAxes ? 7f : 0f;
    /// <summary>
    /// Flyers always reach 3.5. Other enemies reach OrcMeleeRange scaled by their contract scale
    /// (never below 1), plus 0.6 if armored or 0.2 otherwise.
    /// </summary>
    static float Reach(EnemyState e) => e.Flying ? 3.5f : OrcMeleeRange * Mathf.Max(1f, e.ContractScale) + (CombatMatchups.EnemyDefense(e.Kind) == DefenseClass.Armored ? .6f : .2f);
    /// <summary>Siege engines, airships, lurkers and flying contract giants never stop to fight troops.</summary>
    bool Engages(EnemyState e) => e.Kind != EnemyKind.OrcAirship && e.Kind != EnemyKind.OrcWarAirship && e.Kind != EnemyKind.OrcCatapult && e.Kind != EnemyKind.TimberSiegeTank
        && e.Kind != EnemyKind.Parasite && !e.Burrowed && !e.ShadowConcealed && (e.ContractWave == 0 || e.ContractStandAndFight);

    void TickEnemy(EnemyState enemy, float dt) {
        if (enemy.Cooldown > 0f) enemy.Cooldown -= dt;
        // A parasite whose time has run out dies on its own and counts as self-destructed, not
        // killed.
        if (enemy.Kind == EnemyKind.Parasite && Elapsed >= enemy.ParasiteExpiresAt) { enemy.Health = 0f; SelfDestructed++; return; }
        if (enemy.CreaturePhase == 9) {
            // A raider slides down its rope from the transport.
            enemy.Position = Vector3.Lerp(enemy.CreatureFrom, enemy.CreatureTo, 1f - (enemy.CreaturePhaseUntil - Elapsed) / 1.2f);
            // The lerp fraction reaches 1 exactly when the phase ends, because TickTransport sets
            // CreaturePhaseUntil to Elapsed + 1.2, the same divisor used here. After that the
            // raider returns to phase 0 and walks normally.
            if (Elapsed >= enemy.CreaturePhaseUntil) enemy.CreaturePhase = 0;
            return;
        }
        // A skeleton still rising from its grave does nothing at all.
        if (enemy.GraveRiseUntil > Elapsed) return;
        if (enemy.Kind == EnemyKind.OrcAirship) { TickTransport(enemy, dt); return; }
        // A stun cancels wind-ups again on every step while it lasts. War airships ignore stuns,
        // and transports are handled before this check.
        if (enemy.StunnedUntil > Elapsed && enemy.Kind != EnemyKind.OrcWarAirship) { Interrupt(enemy); return; }
        // A contract giant stands through its cast; a war airship sails on while it hunts forts.
        bool casting = Contract != null && Contract.EnemyId == enemy.Id && TickBossSkill(enemy);
        // && binds tighter than ||, so TickWarAirship runs only for war airships. Either a spent
        // airship turn or a boss cast ends the step. The boss skill is evaluated first.
        if (enemy.Kind == EnemyKind.OrcWarAirship && TickWarAirship(enemy, dt) || casting) return;
        // A true result means an action in progress, or a special that just started, has used up
        // this step.
        if (TickAction(enemy, dt)) return;

        // The modifiers multiply together. Speed 4 with a 0.5 slow and haste gives 4 · 0.5 · 1.3 =
        // 2.6.
        float speed = enemy.Speed * (enemy.SlowUntil > Elapsed ? 1f - enemy.SlowFraction : 1f) * (enemy.HasteUntil > Elapsed ? 1.3f : 1f) * (enemy.Enraged ? 1.15f : 1f);
        if (enemy.MarchGroup >= 0 && marchSpeeds.TryGetValue(enemy.MarchGroup, out float pace)) speed = Mathf.Min(speed, pace);
        Vector3 waypoint = Waypoint(enemy, out bool end);
        // A chase that strays too far from the march is abandoned until the enemy is back on its way.
        float fromWay = FlatDistance(enemy.Position, waypoint);
        // Beyond ChaseLeash the enemy is forced back towards its waypoint, and the flag clears
        // only within 4. The gap between the two distances keeps it from flickering.
        if (fromWay > ChaseLeash) enemy.OrcForceReturn = true; else if (fromWay < 4f) enemy.OrcForceReturn = false;
        if (Engages(enemy) && !enemy.OrcForceReturn) {
            if (Elapsed >= enemy.OrcSearchAt || enemy.OrcTarget != null && !enemy.OrcTarget.Alive) {
                // Retargets every 0.25 s, plus a stagger of up to 0.08 s based on Id % 5 so that
                // searches are spread across steps. It also retargets at once when the current
                // target dies.
                enemy.OrcSearchAt = Elapsed + .25f + enemy.Id % 5 * .02f;
                float range = ShotRange(enemy);
                // The search radius is the shot range for ranged kinds, 5 for flyers, and reach +
                // 4 for melee.
                enemy.OrcTarget = NearestMember(enemy.Position, range > 0f ? range : enemy.Flying ? 5f : Reach(enemy) + 4f, range <= 0f && !enemy.Flying, 0, out enemy.OrcTargetSquad);
                enemy.MeleeTargetMemberId = enemy.OrcTarget != null ? enemy.OrcTarget.Id : -1;
            }
            // Flyers strike what they pass over and keep flying.
            if (enemy.OrcTarget != null && enemy.OrcTarget.Alive) { Fight(enemy, speed * dt); if (!enemy.Flying) return; }
        }
        // Runs after fighting, so nearby troops take priority over the fort.
        if (TickGarrisonAssault(enemy, speed * dt)) return;
        // A march column holds at its spawn until the group is released. The fight check above
        // still runs, so waiting enemies strike troops that come close.
        if (enemy.MarchGroup >= 0 && marchReleaseAt.TryGetValue(enemy.MarchGroup, out float release) && Elapsed < release) return;
        if (end) { ReachEnd(enemy); return; }
        // Air treks move in full 3D, while everything else moves flat and is snapped to the
        // ground.
        Step(enemy, waypoint, speed * dt, treks.TryGetValue(enemy.Id, out Trek trek) && trek.Air);
        // The arrival tolerance is at least 0.6, or one step's distance if that is larger, so a
        // fast enemy does not overshoot and swing back and forth around a point.
        if (FlatDistance(enemy.Position, waypoint) <= Mathf.Max(.6f, speed * dt)) NextWaypoint(enemy, trek);
    }

    /// <summary>The point the enemy walks to: its grave walk-out, its trek, or its route, spread across the road by its lane.</summary>
    Vector3 Waypoint(EnemyState e, out bool end) {
        end = false;
        // A grave walk-out comes before any trek or route.
        if (e.GraveWalkout != null && e.GraveWalkoutIndex < e.GraveWalkout.Length) return e.GraveWalkout[e.GraveWalkoutIndex];
        treks.TryGetValue(e.Id, out Trek trek);
        // When a trek with a Rejoin runs out, it is dropped and Segment jumps to Rejoin, so this
        // same call already returns a route point. A trek without a Rejoin stays, and its last
        // point becomes the end.
        if (trek != null && e.Segment >= trek.Points.Length && trek.Rejoin >= 0) { treks.Remove(e.Id); e.Segment = trek.Rejoin; trek = null; }
        Vector3[] path = trek != null ? trek.Points : map.Routes[e.Route];
        if (e.Segment >= path.Length) { end = true; return path[path.Length - 1]; }
        Vector3 point = path[Mathf.Max(0, e.Segment)];
        if (trek == null) {
            // The lane offset is perpendicular to the current segment: (z, 0, −x) turns the
            // direction clockwise as seen from above. Heading along +Z with Lane 1 shifts the
            // point by (1, 0, 0). At segment 0 the vector is zero, so no offset is applied.
            Vector3 along = point - path[Mathf.Max(0, e.Segment - 1)]; along.y = 0f;
            if (along.sqrMagnitude > .01f) point += new Vector3(along.z, 0f, -along.x).normalized * e.Lane;
        }
        return point;
    }
    void NextWaypoint(EnemyState e, Trek trek) {
        // Advances the walk-out. Once it is finished, GraveWalkout becomes null and Waypoint falls
        // back to the route at the join segment.
        if (e.GraveWalkout != null && e.GraveWalkoutIndex < e.GraveWalkout.Length) { if (++e.GraveWalkoutIndex >= e.GraveWalkout.Length) e.GraveWalkout = null; return; }
        // The shortcut applies only to route walking. The barrier must be broken, the enemy must
        // be within 12 of it, and at least two points must remain; then Segment jumps to the last
        // point.
        Vector3[] path = trek != null ? trek.Points : map.Routes[e.Route];
        // Past a broken Stone Seal the road leads straight on to the gate, as CanyonTerrain.IngressPath cuts it.
        e.Segment = trek == null && map.BarrierBroken && e.Segment < path.Length - 2 && FlatDistance(path[e.Segment], map.BarrierPosition) < 12f ? path.Length - 1 : e.Segment + 1;
    }
    /// <summary>
    /// Ground moves ignore height differences. The enemy moves at most distance and never past the
    /// target. Facing changes only when it actually moves, and grounded enemies are snapped to the
    /// terrain.
    /// </summary>
    void Step(EnemyState e, Vector3 target, float distance, bool air) {
        Vector3 offset = target - e.Position;
        if (!air) offset.y = 0f;
        float length = offset.magnitude;
        if (length > .001f) { e.Facing = Heading(e.Position, target); e.Position += offset * Mathf.Min(1f, distance / length); }
        if (!air && !e.Flying) e.Position.y = map.GroundHeight(e.Position);
    }
    /// <summary>At the end of its way an enemy breaches the gate, unless it carries a contract, which TickContract resolves.</summary>
    void ReachEnd(EnemyState e) {
        // Contract enemies never leak and stay alive here. Only the wave-5 giant has an effect,
        // breaking the barrier once.
        if (e.ContractWave > 0) { if (e.ContractWave == 5 && !BridgebreakerAtObjective) { BridgebreakerAtObjective = true; map.BreakBarrier(); } return; }
        e.Health = 0f; Leaked++;
        // Fortress damage is the kind's bounty units divided by GoldUnitsPerCoin, with integer
        // division and at least 1.
        council.DamageFortress(Mathf.Max(1, BountyUnits(e.Kind) / CouncilModel.GoldUnitsPerCoin));
        AddEffect(e.Position, e.Position, Blood, .8f, 2f, 1, false, -1, default, e.Star, BattlePresentation.FriendlyCount + (int)e.Kind);
    }

    /// <summary>Closes on the target and strikes it in reach; ranged kinds shoot from their range.</summary>
    void Fight(EnemyState e, float step) {
        // Assumes OrcTarget is set; TickEnemy calls this only when the target is alive.
        MemberCombatState m = e.OrcTarget; DefenderState d = e.OrcTargetSquad;
        float range = ShotRange(e), distance = FlatDistance(e.Position, m.Position);
        // Out of range, a ground enemy steps towards the target. A flyer does not chase; it keeps
        // following its own path in TickEnemy.
        if (distance > (range > 0f ? range : Reach(e) + .3f)) { if (!e.Flying) Step(e, m.Position, step, false); return; }
        e.Facing = Heading(e.Position, m.Position);
        if (e.Cooldown > 0f) return;
        e.Cooldown = EnemyHitInterval[(int)e.Kind] * (e.Enraged ? .75f : 1f);
        e.AttackUntil = Elapsed + .45f; e.AttackFacing = e.Facing;
        // Ranged shots fly for distance/18 s. The BlightHurler aims at the target's feet with a
        // 2-unit blast; other kinds aim 1 unit up and use no blast radius.
        if (range > 0f) { Shoot(enemyProjectiles, e, Muzzle(e), m.Position + (e.Kind == EnemyKind.BlightHurler ? Vector3.zero : Vector3.up), HitDamage(e), e.Kind == EnemyKind.BlightHurler ? 2f : 0f, distance / 18f, d, m); return; }
        DamageMember(d, m, HitDamage(e), true);
        // Each melee hit by an orc that has mana adds 10, capped at MaxMana. This fills the meter
        // that StartSpecial spends on a whirlwind.
        if (e.Kind == EnemyKind.Orc && e.MaxMana > 0f) e.Mana = Mathf.Min(e.MaxMana, e.Mana + 10f);
    }
    /// <summary>A garrison-bound enemy that nears its standing fort turns off the spur to batter it.</summary>
    bool TickGarrisonAssault(EnemyState e, float step) {
        if (e.GarrisonSiteId < 0) return false;
        ForwardOutpostState site = Outposts.States[e.GarrisonSiteId];
        float distance = FlatDistance(e.Position, site.Position);
        // The fort must still be standing and within 25. Otherwise the method returns false and
        // the enemy carries on as usual.
        if (!site.Built || site.Destroyed || site.Health <= 0f || distance > 25f) return false;
        garrisonAttackers[site.Id]++;
        // Walks towards the fort until it is within 5, then strikes it on its cooldown.
        if (distance > 5f) { Step(e, site.Position, step, false); return true; }
        e.Facing = Heading(e.Position, site.Position);
        if (e.Cooldown > 0f) return true;
        e.Cooldown = EnemyHitInterval[(int)e.Kind]; e.AttackUntil = Elapsed + .45f; e.AttackFacing = e.Facing;
        // Each hit on a fort does at least 5 damage, whatever the kind's hit damage.
        site.Health = Mathf.Max(0f, site.Health - Mathf.Max(5f, HitDamage(e)));
        AddEffect(e.Position + Vector3.up, site.Position + Vector3.up * 2f, Blood, .3f, .6f, 1, false, -1, default, e.Star, BattlePresentation.FriendlyCount + (int)e.Kind);
        return true;
    }

    /// <summary>A stun breaks every wind-up: slams, coils, leaps about to start, whirlwinds and the contract giant's cast.</summary>
    void Interrupt(EnemyState e) {
        // Clears every timed wind-up. Phase 1 drops back to 0, which cancels leap and cleave
        // wind-ups and a catapult's loading. Phase 2 travel is left to finish.
        e.ChannelUntil = e.DeathCoilUntil = e.WhirlwindWindupUntil = e.WhirlwindUntil = 0f;
        if (e.CreaturePhase == 1) e.CreaturePhase = 0;
        // Only the pending cast is dropped. BossNextAbilityAt is kept, so the cooldown still has
        // to run out.
        if (Contract != null && Contract.EnemyId == e.Id && Contract.BossCastAt > 0f) { Contract.BossCastAt = 0f; EventMessage = Contract.Name + "'s cast was interrupted."; }
    }

    /// <summary>Wind-ups, leaps, charges and channels in progress, then the start of a kind's special attack. True when the turn is spent.</summary>
    bool TickAction(EnemyState e, float dt) {
        // Siege engines never use channels, leaps or specials other than their own.
        if (e.Kind == EnemyKind.TimberSiegeTank || e.Kind == EnemyKind.OrcCatapult) return TickSiegeEngine(e);
        if (e.ChannelUntil > 0f) { if (Elapsed >= e.ChannelUntil) { e.ChannelUntil = 0f; ResolveChannel(e); } return true; }
        if (e.DeathCoilUntil > 0f) {
            if (Elapsed < e.DeathCoilUntil) return true;
            e.DeathCoilUntil = 0f;
            // The coil is shot only if the target is still alive when the wind-up ends. It does
            // 1.5× hit damage and flies for 0.6 s.
            if (e.OrcTarget != null && e.OrcTarget.Alive) Shoot(deathCoils, e, Muzzle(e), e.OrcTarget.Position + Vector3.up, HitDamage(e) * 1.5f, 0f, .6f, e.OrcTargetSquad, e.OrcTarget);
            return true;
        }
        if (e.CreaturePhase > 0) return TickCreaturePhase(e, dt);
        if (e.WhirlwindWindupUntil > 0f) {
            if (Elapsed < e.WhirlwindWindupUntil) return true;
            // Pulses every 0.5 s, starting when the wind-up ends. The end check comes first, so
            // the 1.5 s spin gives up to three pulses.
            if (Elapsed >= e.WhirlwindUntil) { e.WhirlwindWindupUntil = e.WhirlwindUntil = 0f; return false; }
            if (Elapsed >= e.WhirlwindNextTick) { e.WhirlwindNextTick = Elapsed + .5f; DamageMembersNear(e.Position, 2.35f, HitDamage(e), 0f, true); }
            return true;
        }
        if (e.ShadowStabAt > 0f) {
            if (Elapsed < e.ShadowStabAt) return true;
            e.ShadowStabAt = 0f;
            // The stab does triple damage, and only if the target is still within 2.5.
            if (e.OrcTarget != null && e.OrcTarget.Alive && FlatDistance(e.Position, e.OrcTarget.Position) < 2.5f) DamageMember(e.OrcTargetSquad, e.OrcTarget, HitDamage(e) * 3f, true);
            return true;
        }
        // An assassin with no living target regains 12 mana a second. At full mana it becomes
        // concealed and its ambush is readied, which also takes it out of Engages.
        if (e.Kind == EnemyKind.ShadowAssassin && !e.ShadowAmbushReady && (e.OrcTarget == null || !e.OrcTarget.Alive) && (e.Mana += 12f * dt) >= e.MaxMana) { e.Mana = e.MaxMana; e.ShadowConcealed = e.ShadowAmbushReady = true; }
        // AbilityClock is the special's cooldown. Contract giants that do not stand and fight
        // never start one.
        if (Elapsed < e.AbilityClock || e.ContractWave > 0 && !e.ContractStandAndFight) return false;
        return StartSpecial(e);
    }

    bool StartSpecial(EnemyState e) {
        MemberCombatState m; DefenderState d;
        switch (e.Kind) {
            case EnemyKind.Troll: case EnemyKind.SkeletonGiant: case EnemyKind.OrcBrute:
                if ((m = NearestMember(e.Position, e.Kind == EnemyKind.SkeletonGiant ? 4.5f : 3.5f, true, 0, out d)) == null) return false;
                // The slam channels onto the ground under the target, so it lands there even if
                // the target moves away.
                e.ChannelUntil = Elapsed + (e.Kind == EnemyKind.OrcBrute ? 1f : 1.2f); e.TelegraphPosition = Ground(m.Position);
                e.AbilityClock = Elapsed + (e.Kind == EnemyKind.OrcBrute ? 6f : e.Kind == EnemyKind.Troll ? 7f : 8f);
                break;
            case EnemyKind.OrcShaman:
                Collect(e.Position, 7f, scan);
                // The shaman channels only when some ally within 7 is below 80% health.
                if (!scan.Exists(ally => ally.Health < ally.MaxHealth * .8f)) return false;
                e.ChannelUntil = Elapsed + 1.5f; e.TelegraphPosition = e.Position; e.AbilityClock = Elapsed + 6f;
                break;
            case EnemyKind.FrostDrake:
                if ((m = NearestMember(e.Position, 14f, false, 0, out d)) == null) return false;
                e.ChannelUntil = Elapsed + 1.2f; e.TelegraphPosition = Ground(m.Position); e.AbilityClock = Elapsed + 9f;
                break;
            case EnemyKind.DeathKnight:
                if ((m = NearestMember(e.Position, 10f, false, 0, out d)) == null) return false;
                e.OrcTarget = m; e.OrcTargetSquad = d; e.DeathCoilUntil = Elapsed + .8f; e.AbilityClock = Elapsed + 7f;
                break;
            case EnemyKind.Wolf: case EnemyKind.Skitterer: case EnemyKind.Parasite: case EnemyKind.Charger: case EnemyKind.HuskCarrier: case EnemyKind.Warboss:
                bool thrower = e.Kind == EnemyKind.HuskCarrier;
                if (thrower && e.HuskPayloads <= 0) return false;
                // Reaches: charger 12, husk carrier 9, Warboss 4.5, parasite 4, wolf and skitterer
                // 6.
                float reach = e.Kind == EnemyKind.Charger ? 12f : thrower ? 9f : e.Kind == EnemyKind.Warboss ? 4.5f : e.Kind == EnemyKind.Parasite ? 4f : 6f;
                if ((m = NearestMember(e.Position, reach, true, 0, out d)) == null) return false;
                float distance = FlatDistance(e.Position, m.Position);
                // A charger will not charge from closer than 3.
                if (e.Kind == EnemyKind.Charger && distance < 3f) return false;
                Vector3 lane = m.Position - e.Position; lane.y = 0f; lane = lane.sqrMagnitude > .001f ? lane.normalized : Vector3.forward;
                e.CreaturePhase = 1; e.CreatureFrom = e.Position; e.OrcTarget = m; e.OrcTargetSquad = d;
                // The Warboss aims 5.5 ahead along the lane, and that line becomes its cleave fan.
                // A charger runs 1.5 past the target: a target 8 away gives a run of 9.5. Leapers
                // and the husk carrier aim at the target itself.
                e.CreatureTo = Ground(e.Kind == EnemyKind.Warboss ? e.Position + lane * 5.5f : e.Kind == EnemyKind.Charger ? e.Position + lane * (distance + 1.5f) : m.Position);
                e.AttackFacing = e.Facing = Heading(e.Position, m.Position);
                e.CreaturePhaseUntil = Elapsed + (e.Kind == EnemyKind.Wolf ? .6f : e.Kind == EnemyKind.Skitterer ? .65f : e.Kind == EnemyKind.Parasite ? .25f : e.Kind == EnemyKind.Charger ? .7f : thrower ? .75f : WarbossCleaveWindup);
                // The cooldown is counted from the start of the wind-up. This is why the Warboss's
                // cooldown adds its wind-up time.
                e.AbilityClock = Elapsed + (e.Kind == EnemyKind.Warboss ? WarbossCleaveCooldown + WarbossCleaveWindup : e.Kind == EnemyKind.Charger ? 8f : 5f);
                break;
            case EnemyKind.Wurm:
                // The wurm erupts once, when a member is within 5. It returns false, so the enemy
                // still gets its normal step this tick.
                if (!e.Burrowed || NearestMember(e.Position, 5f, true, 0, out d) == null) return false;
                e.Burrowed = false; e.EmergedAt = Elapsed;
                DamageMembersNear(e.Position, 2.5f, HitDamage(e) * 2f, WurmEruptionStun, true);
                AddEffect(e.Position, e.Position, Corrosion, .7f, 2.5f, 1, true, -1, default, e.Star, BattlePresentation.FriendlyCount + (int)e.Kind);
                return false;
            case EnemyKind.ShadowAssassin:
                if (!e.ShadowAmbushReady || (m = NearestMember(e.Position, 9f, false, 1, out d)) == null) return false;
                Vector3 behind = m.Position - e.Position; behind.y = 0f;
                // The assassin lands one unit past the target, on the far side from where it
                // started, and stabs 0.35 s later.
                e.ShadowStepFrom = e.Position; e.ShadowStepTo = Ground(m.Position + (behind.sqrMagnitude > .01f ? behind.normalized : Vector3.forward));
                e.Position = e.ShadowStepTo; e.Facing = Heading(e.Position, m.Position);
                e.ShadowConcealed = e.ShadowAmbushReady = false; e.Mana = 0f; e.OrcTarget = m; e.OrcTargetSquad = d; e.ShadowTargetMemberId = m.Id; e.ShadowStabAt = Elapsed + .35f;
                AddEffect(e.ShadowStepFrom, e.ShadowStepTo, Corrosion, .35f, 1f, 0, false, -1, default, e.Star, BattlePresentation.FriendlyCount + (int)e.Kind, true);
                break;
            case EnemyKind.Orc:
                // A whirlwind needs a melee orc with full mana and a member within its 2.35 spin
                // radius.
                if (e.ThrowsAxes || e.Mana < e.MaxMana || e.MaxMana <= 0f || NearestMember(e.Position, 2.35f, true, 0, out d) == null) return false;
                e.Mana = 0f; e.WhirlwindWindupUntil = Elapsed + .6f; e.WhirlwindNextTick = e.WhirlwindWindupUntil; e.WhirlwindUntil = e.WhirlwindWindupUntil + 1.5f;
                break;
            default: return false;
        }
        return true;
    }

    void ResolveChannel(EnemyState e) {
        switch (e.Kind) {
            case EnemyKind.OrcShaman:
                Collect(e.Position, 7f, scan);
                // Heals 12% of each ally's max health, reduced by AntiHealAmount while anti-heal
                // lasts. With max 100 and an anti-heal of 0.5, the ally gets 6.
                foreach (var ally in scan)
                    ally.Health = Mathf.Min(ally.MaxHealth, ally.Health + ally.MaxHealth * .12f * (ally.AntiHealUntil > Elapsed ? 1f - ally.AntiHealAmount : 1f));
                AddEffect(e.Position, e.Position, Corrosion, .8f, 7f, 1, false, -1, default, e.Star, BattlePresentation.FriendlyCount + (int)e.Kind, true);
                return;
            case EnemyKind.FrostDrake:
                FrozenAreas.Add(new FrozenArea { Center = e.TelegraphPosition, HalfExtents = new Vector3(3f, 0f, 3f), CreatedAt = Elapsed, SourceEnemy = e.Id });
                DamageMembersNear(e.TelegraphPosition, 3.2f, HitDamage(e) * 1.5f, 2f, false);
                AddEffect(e.Position, e.TelegraphPosition, Ice, .6f, 3.2f, 1, false, -1, default, e.Star, BattlePresentation.FriendlyCount + (int)e.Kind);
                return;
            default:
                // Slam radii are 3.6 for the giant, 2.8 for the troll and 2.3 for others. The
                // brute hits for 1.6× with 0 as the last value; the rest hit for 1.8× with 0.7.
                float radius = e.Kind == EnemyKind.SkeletonGiant ? 3.6f : e.Kind == EnemyKind.Troll ? 2.8f : 2.3f;
                DamageMembersNear(e.TelegraphPosition, radius, HitDamage(e) * (e.Kind == EnemyKind.OrcBrute ? 1.6f : 1.8f), e.Kind == EnemyKind.OrcBrute ? 0f : .7f, true);
                AddEffect(e.TelegraphPosition, e.TelegraphPosition, Blood, .6f, radius, 1, true, -1, default, e.Star, BattlePresentation.FriendlyCount + (int)e.Kind);
                return;
        }
    }

    /// <summary>How long a leap or charge travels: a charger runs at three times its pace.</summary>
    float LeapSeconds(EnemyState e) => e.Kind == EnemyKind.Charger ? FlatDistance(e.CreatureFrom, e.CreatureTo) / (e.Speed * 3f) : e.Kind == EnemyKind.Wolf ? .4f : e.Kind == EnemyKind.Skitterer ? .42f : .3f;
    /// <summary>Phase 1 is the wind-up; leaps and charges travel in phase 2; a wolf holds its bite in phase 3; the Warboss recovers in phase 2.</summary>
    bool TickCreaturePhase(EnemyState e, float dt) {
        // Phases other than 1 and 2 hold until CreaturePhaseUntil, then return to 0.
        bool leaper = e.Kind == EnemyKind.Wolf || e.Kind == EnemyKind.Skitterer || e.Kind == EnemyKind.Parasite;
        if (e.CreaturePhase == 2 && (leaper || e.Kind == EnemyKind.Charger)) {
            // Position follows the lerp over LeapSeconds, which has a 0.05 floor. For a charger
            // this is distance / (3 · Speed): a 9-unit run at Speed 3 takes 1 s.
            e.Position = Ground(Vector3.Lerp(e.CreatureFrom, e.CreatureTo, 1f - (e.CreaturePhaseUntil - Elapsed) / Mathf.Max(.05f, LeapSeconds(e))));
            if (Elapsed < e.CreaturePhaseUntil) return true;
            if (e.Kind == EnemyKind.Charger) DamageMembersAlong(e.CreatureFrom, e.CreatureTo, 1.6f, HitDamage(e) * 2f, .8f);
            else if (e.Kind == EnemyKind.Parasite) {
                // A parasite bursts on arrival. Every living member within contact range takes 3×
                // damage and acid for 3 s, and the parasite dies as self-destructed.
                foreach (var d in Defenders) foreach (var m in d.Members)
                    if (m.Alive && FlatDistance(m.Position, e.Position) <= ParasiteContactRange) { DamageMember(d, m, HitDamage(e) * 3f, true); m.AcidUntil = Elapsed + 3f; }
                AddEffect(e.Position, e.Position, Corrosion, .5f, 1.2f, 1, false, -1, default, e.Star, BattlePresentation.FriendlyCount + (int)e.Kind);
                e.Health = 0f; SelfDestructed++;
            } else DamageMembersNear(e.CreatureTo, 1.3f, HitDamage(e) * 2f, 0f, true);
            // A wolf holds its bite in phase 3 for 0.5 s. Others go to phase 0 at once, so the new
            // end time has no effect for them.
            e.CreaturePhase = e.Kind == EnemyKind.Wolf ? 3 : 0; e.CreaturePhaseUntil = Elapsed + .5f;
            return true;
        }
        if (Elapsed < e.CreaturePhaseUntil) return true;
        // Ending a wolf's bite hold or the Warboss's recovery returns false, so the enemy acts
        // normally on the same step.
        if (e.CreaturePhase != 1) { e.CreaturePhase = 0; return false; }
        if (leaper || e.Kind == EnemyKind.Charger) {
            e.CreaturePhase = 2;
            e.CreaturePhaseUntil = Elapsed + LeapSeconds(e);
            return true;
        }
        if (e.Kind == EnemyKind.HuskCarrier) {
            e.CreaturePhase = 0;
            var brood = Shoot(broodProjectiles, e, Muzzle(e), e.CreatureTo, 0f, 1.5f, .9f);
            // The remaining brood is split evenly over the remaining payloads with integer
            // division. Brood 7 over 3 payloads gives 2, then 2, then 3.
            brood.Brood = e.HuskBrood / Mathf.Max(1, e.HuskPayloads);
            e.HuskBrood -= brood.Brood; e.HuskPayloads--;
            return true;
        }
        // The Warboss's cleave lands on the fan in front of it, then it recovers.
        Vector3 fan = e.CreatureTo - e.CreatureFrom; fan.y = 0f;
        // The cleave hits living members within 1.6 vertically, within 5.5 flat of its origin, and
        // within 50° either side of the lane.
        foreach (var d in Defenders) foreach (var m in d.Members) {
            if (!m.Alive || Mathf.Abs(m.Position.y - e.Position.y) > 1.6f) continue;
            Vector3 to = m.Position - e.CreatureFrom; to.y = 0f;
            if (to.magnitude <= 5.5f && Mathf.Abs(Vector3.SignedAngle(fan, to, Vector3.up)) <= 50f) DamageMember(d, m, HitDamage(e) * 2.2f, true);
        }
        AddEffect(e.CreatureFrom, e.CreatureTo, Blood, .5f, 5.5f, 1, false, -1, default, e.Star, BattlePresentation.FriendlyCount + (int)e.Kind).SequenceIndex = 42;
        // The Warboss recovers in phase 2 for 0.5 s; the earlier branch handles phase 2 only for
        // leapers and chargers.
        e.CreaturePhase = 2; e.CreaturePhaseUntil = Elapsed + .5f;
        return true;
    }

    /// <summary>
    /// The tank bombards troops (hilltops first) after a marked wind-up; the catapult lobs stones at forts, else at troops,
    /// and keeps its release time in ChannelUntil while the arm swings and it reloads (phase 2). Both roll on while reloading.
    /// </summary>
    bool TickSiegeEngine(EnemyState e) {
        bool catapult = e.Kind == EnemyKind.OrcCatapult;
        // The tank's channel runs whenever ChannelUntil is set. The catapult's runs only in phase
        // 1, because LaunchSiege leaves ChannelUntil set during its phase-2 reload.
        if (e.ChannelUntil > 0f && (!catapult || e.CreaturePhase == 1)) { if (Elapsed >= e.ChannelUntil) LaunchSiege(e); return true; }
        // Phase 2 ends when the reload cooldown runs out. Returning false lets the engine roll on
        // while it reloads.
        if (e.CreaturePhase == 2) { if (e.Cooldown > 0f) return false; e.CreaturePhase = 0; }
        if (e.Cooldown > 0f) return false;
        // Only the catapult targets forts, looking within 40 first. Troops are searched only when
        // no fort qualifies.
        ForwardOutpostState fort = catapult ? NearestFort(e.Position, 40f) : null;
        MemberCombatState m = fort == null ? NearestMember(e.Position, catapult ? 32f : 34f, false, catapult ? 0 : 2, out _) : null;
        if (fort == null && m == null) return false;
        e.TelegraphPosition = Ground(fort != null ? fort.Position : m.Position);
        e.Facing = e.AttackFacing = Heading(e.Position, e.TelegraphPosition);
        // Both engines wind up for 2.2 s, the span over which DrawOrcCatapultWarning shrinks its
        // inner ring.
        e.ChannelUntil = Elapsed + 2.2f;
        if (catapult) e.CreaturePhase = 1;
        return true;
    }
    void LaunchSiege(EnemyState e) {
        bool catapult = e.Kind == EnemyKind.OrcCatapult;
        float flight = catapult ? 1.6f : 1.1f;
        // The stone leaves from the cup position at an arm angle of 105°. The tank fires from 2.6
        // above its position.
        Vector3 from = catapult ? OrcCatapultCup(e.Position, e.Facing, EnemyVisualScale(e.Star), 105f) : e.Position + Vector3.up * 2.6f;
        // Flights are 1.6 s for the catapult and 1.1 s for the tank, with blast radii of 4 and
        // 3.3. Only stones carry fort damage.
        Shoot(catapult ? catapultStones : timberShells, e, from, e.TelegraphPosition, catapult ? OrcCatapultDamage : HitDamage(e), catapult ? 4f : 3.3f, flight).FortDamage = catapult ? OrcCatapultFortDamage : 0f;
        if (!catapult) e.ChannelUntil = 0f;
        e.CreaturePhase = catapult ? 2 : 0; e.Cooldown = catapult ? OrcCatapultReload : 7f;
    }

    /// <summary>Phase 0 flies to the drop mark, 1 hovers over it, 2 lowers the raiders, 3 flies on to the gate.</summary>
    void TickTransport(EnemyState e, float dt) {
        treks.TryGetValue(e.Id, out Trek trek);
        if (e.CreaturePhase == 1 || e.CreaturePhase == 2) {
            if (Elapsed < e.CreaturePhaseUntil) return;
            if (e.CreaturePhase == 1) {
                // The drop keeps to the battlefield's limit on living enemies.
                for (int i = 0, count = WaveNumber <= 6 ? 3 : 5; i < count && Spawned - Killed - SelfDestructed - Leaked < MaxConcurrentEnemies; i++) {
                    // Raiders land on a ring of radius 1.6 around the mark, evenly spaced: three
                    // raiders sit 120° apart.
                    Vector3 spot = e.TelegraphPosition + Quaternion.Euler(0f, i * 360f / count, 0f) * Vector3.forward * 1.6f;
                    EnemyState raider = AddEnemy(EnemyKind.Orc, e.Route, e.Position, trek.Rejoin, true, e.Star);
                    raider.CreaturePhase = 9; raider.CreatureFrom = e.Position; raider.CreatureTo = Ground(spot); raider.CreaturePhaseUntil = Elapsed + 1.2f;
                }
                AddEffect(e.Position, e.TelegraphPosition, Amber, 1.2f, 6f, 1, false, -1, default, e.Star, BattlePresentation.FriendlyCount + (int)e.Kind);
            }
            // Phase 1 moves to 2, and 2 moves to 3, each held for 1.2 s. Phase 3 is outside the
            // branch above, so the transport flies on.
            e.CreaturePhase++; e.CreaturePhaseUntil = Elapsed + 1.2f;
            return;
        }
        // Within 3 of the mark, the transport hovers for 4 s before dropping.
        if (e.CreaturePhase == 0 && FlatDistance(e.Position, e.TelegraphPosition) < 3f) { e.CreaturePhase = 1; e.CreaturePhaseUntil = Elapsed + 4f; return; }
        if (e.Segment >= trek.Points.Length) { ReachEnd(e); return; }
        Step(e, trek.Points[e.Segment], e.Speed * dt, true);
        // A 3D distance check, since the transport flies its trek at altitude.
        if (Vector3.Distance(e.Position, trek.Points[e.Segment]) <= Mathf.Max(.6f, e.Speed * dt)) e.Segment++;
    }
    /// <summary>
    /// A war airship hunts the standing forts: a head-on run (Charging) firing its bow cannon at the nearest, then circling it
    /// with broadsides along its hull; marks lock 2.6 s before the shells fly. With no fort left it flies its approach on.
    /// </summary>
    bool TickWarAirship(EnemyState e, float dt) {
        // The marks have been locked for 2.6 s. Shells fly for 1.4 s with 30 extra damage and fort
        // damage of 90 (bombard) or 45. The ship then waits 5 s in phase 2.
        if (e.CreaturePhase == 1 && Elapsed >= e.CreaturePhaseUntil) {
            bool bombard = WarAirshipBombard(e);
            for (int i = 0; i < (bombard ? 1 : 3); i++) {
                Shoot(warAirshipShells, e, e.Position, WarAirshipMark(e, i, map), HitDamage(e) + 30f, bombard ? 5.5f : 3.3f, 1.4f).FortDamage = bombard ? 90f : 45f;
            }
            e.CreaturePhase = 2; e.CreaturePhaseUntil = Elapsed + 5f;
        } else if (e.CreaturePhase == 2 && Elapsed >= e.CreaturePhaseUntil) e.CreaturePhase = 0;
        ForwardOutpostState fort = NearestFort(e.Position, 1000f);
        // With no fort left, returning false lets TickEnemy walk the ship along its approach trek.
        if (fort == null) { e.Charging = false; return false; }
        Vector3 away = e.Position - fort.Position; away.y = 0f;
        if (away.sqrMagnitude < .01f) away = Vector3.back;
        e.Charging = away.magnitude > 20f;
        // Within 20 of the fort, the ship aims 16 out from it, with the away direction turned 25°
        // about the vertical, so each step carries it around the fort.
        Vector3 goal = e.Charging ? fort.Position : fort.Position + Quaternion.Euler(0f, 25f, 0f) * away.normalized * 16f;
        goal.y = WarAirshipAltitude(map, goal);
        Step(e, goal, e.Speed * dt, true);
        // Marks lock on the fort only from phase 0 and within 40.
        if (e.CreaturePhase == 0 && away.magnitude < 40f) {
            e.CreaturePhase = 1; e.CreaturePhaseUntil = Elapsed + 2.6f;
            e.TelegraphPosition = fort.Position; e.AttackFacing = e.Facing;
        }
        // The approach resumes from the point nearest where the hunt leaves the ship.
        if (treks.TryGetValue(e.Id, out Trek trek))
            for (int i = 0; i < trek.Points.Length; i++) if (FlatSqr(trek.Points[i], e.Position) < FlatSqr(trek.Points[Mathf.Max(0, e.Segment - 1)], e.Position)) e.Segment = i + 1;
        return true;
    }
    ForwardOutpostState NearestFort(Vector3 p, float radius) {
        ForwardOutpostState best = null;
        foreach (var s in Outposts.States)
            if (s.Built && !s.Destroyed && s.Health > 0f && FlatDistance(s.Position, p) <= radius && (best == null || FlatSqr(s.Position, p) < FlatSqr(best.Position, p))) best = s;
        return best;
    }

    /// <summary>
    /// The contract giant's skill: a marked line (wave 5) or circles (with two side marks from wave 15) strike after the wind-up;
    /// wave 20's meteors erupt again two seconds later and wave 10's requiem hastens the horde. A stun interrupts the cast.
    /// </summary>
    bool TickBossSkill(EnemyState e) {
        var c = Contract;
        // The wave-12 contract has no skill here, and nothing runs unless the contract is active.
        if (c.Status != BountyContractStatus.Active || c.Wave == 12) return false;
        // Wave 20's aftershock repeats the same strike at the same marks 2 s after the cast.
        if (c.BossAftershockAt > 0f && Elapsed >= c.BossAftershockAt) { c.BossAftershockAt = 0f; BossStrike(c, e); }
        if (c.BossCastAt > 0f) {
            if (Elapsed < c.BossCastAt) return true;
            c.BossCastAt = 0f; c.BossCasts++; BossStrike(c, e);
            if (c.Wave == 20) c.BossAftershockAt = Elapsed + 2f;
            return true;
        }
        MemberCombatState m;
        // A new cast needs the cooldown to have run out and a member within 14.
        if (Elapsed < c.BossNextAbilityAt || (m = NearestMember(e.Position, 14f, false, 0, out _)) == null) return false;
        Vector3 lane = m.Position - e.Position; lane.y = 0f; lane = lane.sqrMagnitude > .01f ? lane.normalized : Vector3.forward;
        c.BossOrigin = Ground(e.Position);
        // At wave 5 the line's length is clamped to 3..9 along the lane: a member 12 away gives a
        // 9-long line. Other waves aim at the member.
        c.BossAim = Ground(c.Wave == 5 ? c.BossOrigin + lane * Mathf.Clamp(FlatDistance(e.Position, m.Position), 3f, 9f) : m.Position);
        // The side marks sit 5 to either side, perpendicular to the lane. Only waves 15 and above
        // strike them.
        Vector3 side = new Vector3(lane.z, 0f, -lane.x) * 5f;
        c.BossSideA = Ground(c.BossAim + side); c.BossSideB = Ground(c.BossAim - side);
        c.BossCastAt = Elapsed + BountyContracts.BossWindup(c.Wave); c.BossNextAbilityAt = Elapsed + BountyContracts.BossCooldown(c.Wave);
        // AttackUntil is held until the cast lands, so the giant keeps its attack facing.
        e.AttackFacing = e.Facing = Heading(e.Position, m.Position); e.AttackUntil = c.BossCastAt;
        return true;
    }
    void BossStrike(BountyContractState c, EnemyState boss) {
        // Damage is 20 + 4·wave, so wave 10 deals 60. Only wave 15 adds a freeze value.
        float radius = BountyContracts.BossRadius(c.Wave), damage = 20f + 4f * c.Wave, freeze = c.Wave == 15 ? 1.5f : 0f;
        if (c.Wave == 5) DamageMembersAlong(c.BossOrigin, c.BossAim, radius, damage, 0f);
        else {
            DamageMembersNear(c.BossAim, radius, damage, freeze, false);
            if (c.Wave >= 15) { DamageMembersNear(c.BossSideA, radius, damage, freeze, false); DamageMembersNear(c.BossSideB, radius, damage, freeze, false); }
        }
        if (c.Wave == 15) foreach (var at in new[] { c.BossAim, c.BossSideA, c.BossSideB }) FrozenAreas.Add(new FrozenArea { Center = at, HalfExtents = new Vector3(radius, 0f, radius), CreatedAt = Elapsed, SourceEnemy = boss.Id });
        // 196 is 14 squared: allies within 14 of the boss get haste for 5 s, which TickEnemy turns
        // into ×1.3 speed.
        if (c.Wave == 10) foreach (var ally in Enemies) if (ally.Alive && FlatSqr(ally.Position, boss.Position) < 196f) ally.HasteUntil = Elapsed + 5f;
        AddEffect(c.BossOrigin, c.BossAim, c.Wave == 15 ? Ice : Blood, 1f, radius, 1, true, -1, default, boss.Star, BattlePresentation.FriendlyCount + (int)boss.Kind, true);
    }
}
}
