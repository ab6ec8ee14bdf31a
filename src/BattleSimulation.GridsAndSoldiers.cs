/*
 * Runs the spatial and soldier-movement side of a battle tick. Enemies are created with stats
 * scaled by kind and star, then RebuildGrid buckets them into 5-unit cells so Collect can answer
 * radius queries. EnsureFriendlySpace buckets living soldiers into 3-unit cells, and
 * UpdateFriendlyCell keeps those buckets current as soldiers move. A melee soldier picks an enemy
 * in SoldierEngagement, claims one of eight contact slots around it in ContactDestination, and
 * moves there through SteerMelee, which tests each candidate step with ClearMeleeStep. Slot claims
 * are shared through contactMasks, keyed by enemy id with one bit per slot, and the shared
 * neighbor lists are refilled inside each call before the checks that read them.
 */
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Pritanor
{
    public sealed partial class BattleSimulation
    {
        /// <summary>
        /// Builds an enemy from per-kind base stats. A kind missing from the switch keeps 24 health
        /// and 2.15 speed. The enemy is then scaled by star and wave pressure, added to Enemies,
        /// and counted in Spawned. When child is true, Total also grows, so spawned offspring raise
        /// the wave's expected count.
        /// </summary>
        private EnemyState AddEnemy(EnemyKind kind, int route, Vector3 position, int segment, bool child, int star = 1)
        {
            float health = 24f;
            float speed = 2.15f;
            switch (kind)
            {
                // The Orc branch reads star before it is clamped below, so a star of 0 or less
                // still gets the 36 value.
                case EnemyKind.Orc: health = star <= 1 ? 36 : 32; break;
                case EnemyKind.Wolf: health = 18; speed = 3.6f; break;
                case EnemyKind.Skitterer: health = 9; speed = 3.5f; break;
                case EnemyKind.Parasite: health = 7; speed = 4.4f; break;
                case EnemyKind.Harpy: health = 24; speed = 3.25f; break;
                case EnemyKind.HuskCarrier: health = 135; speed = 1.8f; break;
                case EnemyKind.Phalanx: health = 145; speed = 1.65f; break;
                case EnemyKind.Charger: health = 180; speed = 3.1f; break;
                case EnemyKind.Troll: health = 420; speed = 1.7f; break;
                case EnemyKind.Ram: health = 850; speed = 1.5f; break;
                case EnemyKind.TimberSiegeTank: health = 1100; speed = 1.05f; break;
                case EnemyKind.OrcCatapult: health = 720; speed = 0.95f; break;
                case EnemyKind.OrcWarAirship: health = 950; speed = 2.1f; break;
                case EnemyKind.OrcAirship: health = WaveNumber <= 6 ? 420 : 900; speed = WaveNumber <= 6 ? 5.4f : 7.2f; break;
                case EnemyKind.Wurm: health = 500; speed = 2.6f; break;
                case EnemyKind.BlightHurler: health = 185; speed = 1.8f; break;
                case EnemyKind.Warboss: health = 1400; speed = 1.5f; break;
                case EnemyKind.FrostDrake: health = 1800; speed = 2.3f; break;
                case EnemyKind.Skeleton: health = 20; speed = 2.35f; break;
                case EnemyKind.OrcBrute: health = 330; speed = 1.8f; break;
                case EnemyKind.OrcShaman: health = 150; speed = 2f; break;
                case EnemyKind.ShadowAssassin: health = 80; speed = 3.4f; break;
                case EnemyKind.DeathKnight: health = 540; speed = 2f; break;
                case EnemyKind.SkeletonArcher: health = 46; speed = 2.05f; break;
                case EnemyKind.SkeletonGiant: health = 620; speed = 1.55f; break;
            }

            // The clamp comes after the switch but before scaling, so StarScale and the speed
            // factor only ever see 1, 2 or 3. For example, star 3 multiplies speed by 1.16, so a
            // Wolf goes from 3.6 to about 4.18.
            star = Mathf.Clamp(star, 1, 3);
            health *= CouncilModel.StarScale(star) * EnemyPressureHealthMultiplier(kind, WaveNumber, WavePlayers);
            speed *= star == 3 ? 1.16f : star == 2 ? 1.08f : 1f;
            // Id takes nextEnemyId before the increment. The later initializers therefore read the
            // incremented counter, which is this enemy's Id plus one. ThrowsAxes is true for an
            // Orc whose Id is 3 mod 7, and the Wurm ability delay ranges from 0.4 to 1.42 seconds.
            // Lane is a random sideways offset in [-1.25, 1.25).
            var enemy = new EnemyState
            {
                Id = nextEnemyId++,
                Kind = kind,
                Star = star,
                Route = route,
                Segment = segment,
                Position = position,
                MaxMana = kind == EnemyKind.Orc ? 60 : kind == EnemyKind.ShadowAssassin ? 100 : 0,
                Mana = kind == EnemyKind.ShadowAssassin ? 100 : 0,
                ShadowConcealed = kind == EnemyKind.ShadowAssassin,
                ShadowAmbushReady = kind == EnemyKind.ShadowAssassin,
                Health = health,
                MaxHealth = health,
                Speed = speed,
                Lane = ((float)random.NextDouble() - 0.5f) * 2.5f,
                ThrowsAxes = kind == EnemyKind.Orc && nextEnemyId % 7 == 4,
                Burrowed = kind == EnemyKind.Wurm,
                ParasiteExpiresAt = kind == EnemyKind.Parasite ? Elapsed + 7f : 0f,
                AbilityClock = Elapsed + (kind == EnemyKind.FrostDrake ? 3f : kind == EnemyKind.Wurm ? 0.4f + nextEnemyId % 7 * 0.17f : 0f),
            };
            // Phalanxes are laid out in a 3-wide block. With phalanxesSpawned = 5, n = 4, so Lane
            // = (4 % 3 - 1) * 1.2 = 0, and z moves back by (4 / 3) % 3 * 1.2 = 1.2. After nine
            // phalanxes the rows wrap back to the front.
            if (kind == EnemyKind.Phalanx) { enemy.Lane = (Mathf.Max(0, phalanxesSpawned - 1) % 3 - 1) * 1.2f; enemy.Position.z -= Mathf.Max(0, phalanxesSpawned - 1) / 3 % 3 * 1.2f; }
            if (enemy.Flying) enemy.Position.y = kind == EnemyKind.FrostDrake ? 10f : map.HarpyCruiseHeight(route, WaveNumber);
            if (kind == EnemyKind.OrcAirship) InitializeOrcAirship(enemy);
            if (kind == EnemyKind.OrcWarAirship) InitializeWarAirship(enemy);
            Enemies.Add(enemy);
            Spawned++;
            if (child) Total++;
            return enemy;
        }

        /// <summary>
        /// Packs a cell coordinate pair into one int. For x = 2 and z = -3 this gives 502 * 1000 +
        /// 497 = 502497. Two cells get distinct keys only while z stays within -500..499. The same
        /// packing serves both the 5-unit enemy grid and the 3-unit friendly grid.
        /// </summary>
        private static int Key(int x, int z) => (x + 500) * 1000 + z + 500;

        /// <summary>
        /// Reindexes every living enemy for this frame. Cell lists are cleared rather than dropped,
        /// so their capacity is reused across frames.
        /// </summary>
        private void RebuildGrid()
        {
            // NaN never equals Elapsed, so the next EnsureFriendlySpace call always rebuilds the
            // friendly grid after an enemy rebuild.
            friendlyGridAt = float.NaN;
            foreach (var cell in grid.Values) cell.Clear();
            livingById.Clear();
            warbosses.Clear();
            livingWurms.Clear();
            foreach (var enemy in Enemies)
            {
                if (!enemy.Alive) continue;
                livingById[enemy.Id] = enemy;
                int key = Key(Mathf.FloorToInt(enemy.Position.x / 5f), Mathf.FloorToInt(enemy.Position.z / 5f));
                if (!grid.TryGetValue(key, out var cell))
                {
                    cell = new List<EnemyState>(40);
                    grid.Add(key, cell);
                }
                cell.Add(enemy);
                if (enemy.Kind == EnemyKind.Warboss) warbosses.Add(enemy);
                if (enemy.Kind == EnemyKind.Wurm) livingWurms.Add(enemy);
            }
            // Enraged is set in a second pass, after livingById, warbosses and livingWurms have
            // been filled for the whole frame.
            foreach (var enemy in Enemies) if (enemy.Alive) enemy.Enraged = IsFrenzied(enemy);
        }

        /// <summary>
        /// Returns living enemies within a flat radius of p. It scans every 5-unit cell that
        /// overlaps the bounding square. For example, x = 12 with radius 6 covers cells floor(6/5)
        /// = 1 through floor(18/5) = 3. output is cleared first, so callers pass reusable buffers.
        /// </summary>
        private void Collect(Vector3 p, float radius, List<EnemyState> output)
        {
            output.Clear();
            float radiusSqr = radius * radius;
            int minX = Mathf.FloorToInt((p.x - radius) / 5f), maxX = Mathf.FloorToInt((p.x + radius) / 5f);
            int minZ = Mathf.FloorToInt((p.z - radius) / 5f), maxZ = Mathf.FloorToInt((p.z + radius) / 5f);
            for (int x = minX; x <= maxX; x++)
                for (int z = minZ; z <= maxZ; z++)
                    if (grid.TryGetValue(Key(x, z), out var cell))
                        foreach (var e in cell) if (e.Alive && FlatSqr(e.Position, p) <= radiusSqr) output.Add(e);
        }

        /// <summary>
        /// Rebuilds the synergy snapshot. formationMembers[i] must line up with Defenders[i],
        /// because the second loop indexes both lists with the same i.
        /// </summary>
        private void RefreshFormations()
        {
            formationMembers.Clear();
            foreach (var defender in Defenders)
            {
                bool alive = false;
                // A squad counts as alive for synergies only if at least one member is alive, not
                // frozen for the wave, and not stunned at this moment.
                foreach (var member in defender.Members) if (member.Alive && !member.FrozenForWave && member.StunnedUntil <= Elapsed) { alive = true; break; }
                formationMembers.Add(new FormationMember(defender.Squad.Id, defender.Squad.Kind, defender.Squad.Owner, defender.Squad.Star, defender.Position.x, defender.Position.z, alive));
            }
            for (int i = 0; i < Defenders.Count; i++)
                Defenders[i].Bonuses = FormationSynergies.GetBonuses(FormationSynergies.Evaluate(formationMembers[i], formationMembers), map.IsHighGround(Defenders[i].Anchor));
        }

        /// <summary>
        /// Lays members out three per row, centered on the anchor. For count = 5 and index 4,
        /// spacing is 1.6 and rows = 2, so the offset is x = (1 - 1) * 1.6 = 0 and z = (1 - 0.5) *
        /// 1.6 = 0.8. Mounted kinds spread 1.35 times wider. A single member sits on the anchor.
        /// </summary>
        public static Vector3 MemberOffset(int index, int count, UnitKind kind = UnitKind.ShieldInfantry)
        {
            if (count == 1) return Vector3.zero;
            float spacing = count >= 7 ? 1.85f : count >= 5 ? 1.6f : 1.35f;
            if (IsMounted(kind)) spacing *= 1.35f;
            int rows = Mathf.CeilToInt(count / 3f);
            return new Vector3((index % 3 - 1) * spacing, 0f,
                (index / 3 - (rows - 1) * 0.5f) * spacing);
        }

        /// <summary>
        /// Converts each member's body position plus displacement into a ground-following world
        /// position. On the first call, or whenever the anchor has moved more than 0.01 units since
        /// the last placement, it first resets every member's post and combat state.
        /// </summary>
        private void UpdateMemberPositions(DefenderState defender)
        {
            bool anchorMoved = !defender.PositionsInitialized || (defender.PlacementAnchor - defender.Anchor).sqrMagnitude > 0.0001f;
            foreach (var member in defender.Members)
            {
                if (anchorMoved)
                {
                    // The 180-degree yaw negates the offset's x and z, so the grid faces the same
                    // way as the Facing of 180 set below.
                    member.Post = defender.Anchor + Quaternion.Euler(0f, 180f, 0f) * MemberOffset(member.Index, defender.Members.Length, defender.Squad.Kind);
                    member.Post.y = map.GroundHeight(member.Post) + (IsFriendlyFlying(defender.Squad.Kind) ? 7f : 0.02f);
                    member.BodyPosition = member.Post;
                    member.Displacement = Vector3.zero;
                    member.Facing = 180f;
                    member.TargetEnemyId = member.AwarenessTargetId = -1;
                    member.EngagementHoldUntil = 0f;
                    member.ContactEnemyId = member.ContactSlot = member.AvoidMeleeEnemyId = -1;
                    member.MeleeBlockedAt = member.AvoidMeleeUntil = 0f;
                    // Awareness checks are staggered by up to 0.3 seconds by member Id, so a
                    // freshly placed squad doesn't scan for targets all on the same tick.
                    member.NextAwareness = Elapsed + (member.Id % 7) * 0.05f;
                }
                var presented = member.BodyPosition + member.Displacement;
                // Height is re-sampled at the displaced point. Flyers hover 7 units up, and
                // walkers sit 0.02 above the ground. Any vertical displacement is added on top.
                presented.y = map.GroundHeight(presented) + (IsFriendlyFlying(defender.Squad.Kind) ? 7f : 0.02f) + member.Displacement.y;
                member.Position = presented;
            }
            defender.PositionsInitialized = true;
            defender.PlacementAnchor = defender.Anchor;
            UpdateFormationCenter(defender);
        }

        /// <summary>
        /// Sets the squad's center to the mean position of its living members. MemberReach becomes
        /// the farthest living member's flat distance plus 0.2, and never less than 0.5. With no
        /// living members, the previous center, reach and facing are left as they were.
        /// </summary>
        private void UpdateFormationCenter(DefenderState defender)
        {
            Vector3 total = Vector3.zero;
            int alive = 0;
            foreach (var member in defender.Members) if (member.Alive) { total += member.Position; alive++; }
            if (alive == 0) return;
            defender.Position = total / alive;
            defender.MemberReach = 0.5f;
            foreach (var member in defender.Members)
                if (member.Alive) defender.MemberReach = Mathf.Max(defender.MemberReach, FlatDistance(member.Position, defender.Position) + 0.2f);
            // Squad facing copies the first member that can act, meaning one that is alive, not
            // frozen and not stunned. If none can act, the facing is left unchanged.
            foreach (var member in defender.Members)
                if (member.Alive && !member.FrozenForWave && member.StunnedUntil <= Elapsed) { defender.Facing = member.Facing; return; }
        }

        /// <summary>
        /// Clamps each member's health into [0, MaxHealth] and sums it into the squad total,
        /// counting dead members' clamped values too. The squad's stun end becomes the latest stun
        /// end among living members.
        /// </summary>
        private void UpdateHealth(DefenderState defender)
        {
            defender.Health = 0f;
            defender.StunnedUntil = 0f;
            int alive = 0, frozen = 0;
            foreach (var member in defender.Members)
            {
                member.Health = Mathf.Clamp(member.Health, 0f, member.MaxHealth);
                defender.Health += member.Health;
                if (!member.Alive) continue;
                alive++;
                if (member.FrozenForWave) frozen++;
                defender.StunnedUntil = Mathf.Max(defender.StunnedUntil, member.StunnedUntil);
            }
            // A squad is frozen only when it has at least one living member and every living
            // member is frozen. An empty squad is never frozen.
            defender.FrozenForWave = alive > 0 && frozen == alive;
            UpdateFormationCenter(defender);
        }

        /// <summary>
        /// Picks a target in order: the preferred combat target, then the auto-response attacker,
        /// then the best-scoring enemy in range. The fallback uses the shared nearby buffer and
        /// excludes burrowed, concealed and unreachable flying enemies.
        /// </summary>
        private EnemyState SelectTarget(DefenderState d, Vector3 p, float range, TargetPriority priority)
        {
            var def = CouncilModel.Definitions[(int)d.Squad.Kind];
            var preferred = PreferredCombatTarget(d, p, range, false);
            if (preferred != null) return preferred;
            var attacker = AutoResponseTarget(d, p, range, false);
            if (attacker != null) return attacker;
            Collect(p, range, nearby);
            EnemyState best = null;
            float bestScore = float.MaxValue;
            foreach (var e in nearby)
            {
                if (e.Burrowed || e.ShadowConcealed || e.Flying && (!def.CanTargetAir || def.IsMelee)) continue;
                // Melee squads also skip enemies more than 1.6 units above or below p. When the
                // squad has a combat station, they skip enemies outside the soldier leash around
                // its anchor.
                if (def.IsMelee && (Mathf.Abs(e.Position.y - p.y) > 1.6f || d.HasCombatStation && FlatSqr(e.Position, d.Anchor) > SoldierLeash(d) * SoldierLeash(d))) continue;
                float score = FlatSqr(p, e.Position);
                // The score is a squared distance, so subtracting 100000 puts any flying enemy
                // ahead of every ground enemy closer than about 316 units.
                if (priority == TargetPriority.AirFirst && e.Flying) score -= 100000f;
                // Under Strongest, each point of max health is worth 100 squared units. An enemy
                // with 400 max health starts at -40000, which outweighs distance inside normal
                // ranges.
                if (priority == TargetPriority.Strongest) score = -e.MaxHealth * 100f + score;
                if (score < bestScore) { bestScore = score; best = e; }
            }
            return best;
        }

        /// <summary>
        /// Turns the soldier toward a point at up to 420 degrees per second, which is 21 degrees at
        /// the default dt. It doesn't turn mid-attack, and it turns at most once per Elapsed value
        /// even if called several times in the same tick.
        /// </summary>
        private void FaceSoldier(MemberCombatState m, Vector3 point, float dt = 0.05f)
        {
            var direction = point - m.Position; direction.y = 0f;
            if (direction.sqrMagnitude <= 0.001f || m.AttackUntil > Elapsed || m.LastTurnAt == Elapsed) return;
            m.LastTurnAt = Elapsed;
            float desired = Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg;
            m.Facing = Mathf.MoveTowardsAngle(m.Facing, desired, 420f * dt);
        }

        /// <summary>
        /// Counts as facing when the yaw error is within 24 degrees. With no target, it returns
        /// true so the caller isn't blocked.
        /// </summary>
        private static bool FacesTarget(MemberCombatState m, EnemyState target)
        {
            if (target == null)
                return true;
            var direction = target.Position - m.Position;
            float desired = Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg;
            return Mathf.Abs(Mathf.DeltaAngle(m.Facing, desired)) <= 24f;
        }

        public static bool IsMounted(UnitKind kind) => kind == UnitKind.DawnKnight || kind == UnitKind.ScoutBrigade;
        /// <summary>
        /// Body radius used for spacing and collision. Most kinds use 0.49, mounted kinds use 0.8,
        /// and both grow by 6% at star 2 and 12% at star 3. IronrootAncient takes its size from the
        /// presentation scale instead.
        /// </summary>
        private static float SoldierRadius(DefenderState d) => d.Squad.Kind == UnitKind.IronrootAncient ? BattlePresentation.FriendlyScale(d.Squad.Star) * 1.15f : (IsMounted(d.Squad.Kind) ? 0.8f : 0.49f) * (d.Squad.Star >= 3 ? 1.12f : d.Squad.Star == 2 ? 1.06f : 1f);
        private static int FriendlyKey(Vector3 p) => Key(Mathf.FloorToInt(p.x / 3f), Mathf.FloorToInt(p.z / 3f));

        /// <summary>
        /// Maps a contact slot to occupancy bits on an 8-slot ring. A mounted unit also claims both
        /// neighboring slots, wrapping around the ring: slot 0 gives 1 | 2 | 128 = 0x83. A negative
        /// slot means no claim and gives 0.
        /// </summary>
        private static int SlotMask(DefenderState d, int slot)
        {
            if (slot < 0) return 0;
            if (!IsMounted(d.Squad.Kind)) return 1 << slot;
            return 1 << slot | 1 << (slot + 1) % 8 | 1 << (slot + 7) % 8;
        }

        /// <summary>
        /// Rebuilds the friendly grid and contact claims at most once per Elapsed value. It
        /// rebuilds again within the same tick only if the defender count has changed.
        /// </summary>
        private void EnsureFriendlySpace()
        {
            if (friendlyGridAt == Elapsed && friendlyGridCount == Defenders.Count) return;
            friendlyGridAt = Elapsed;
            friendlyGridCount = Defenders.Count;
            foreach (var cell in friendlyGrid.Values) cell.Clear();
            friendlyCells.Clear();
            contactMasks.Clear();
            foreach (var d in Defenders)
            {
                // A squad whose anchor moved is re-placed here first, so the grid indexes
                // post-move positions.
                if (!d.PositionsInitialized || (d.PlacementAnchor - d.Anchor).sqrMagnitude > 0.0001f) UpdateMemberPositions(d);
                foreach (var m in d.Members)
                {
                    if (!m.Alive) continue;
                    int key = FriendlyKey(m.Position);
                    if (!friendlyGrid.TryGetValue(key, out var cell)) { cell = new List<FriendlyBody>(12); friendlyGrid.Add(key, cell); }
                    cell.Add(new FriendlyBody { Squad = d, Member = m, Radius = SoldierRadius(d) });
                    friendlyCells[m.Id] = key;
                    // A claim is dropped when the member has no slot, has switched targets, or
                    // can't act.
                    if (m.ContactSlot < 0 || m.ContactEnemyId != m.TargetEnemyId || m.FrozenForWave || m.StunnedUntil > Elapsed)
                    {
                        m.ContactEnemyId = m.ContactSlot = -1;
                        continue;
                    }
                    contactMasks.TryGetValue(m.ContactEnemyId, out var mask);
                    int bit = SlotMask(d, m.ContactSlot);
                    // When two members' bits overlap on the same enemy, the one processed first in
                    // Defenders order keeps the slot, and the later one loses its claim.
                    if ((mask & bit) != 0) m.ContactEnemyId = m.ContactSlot = -1;
                    else contactMasks[m.ContactEnemyId] = mask | bit;
                }
            }
        }

        /// <summary>
        /// Moves a member's grid entry when it crosses into a new 3-unit cell. The old cell is
        /// found through friendlyCells, so the member must have been registered before.
        /// Unregistered members are simply added.
        /// </summary>
        private void UpdateFriendlyCell(DefenderState d, MemberCombatState m)
        {
            int key = FriendlyKey(m.Position);
            if (friendlyCells.TryGetValue(m.Id, out int old))
            {
                if (key == old) return;
                var oldCell = friendlyGrid[old];
                for (int i = 0; i < oldCell.Count; i++) if (ReferenceEquals(oldCell[i].Member, m)) { oldCell.RemoveAt(i); break; }
            }
            if (!friendlyGrid.TryGetValue(key, out var cell)) { cell = new List<FriendlyBody>(12); friendlyGrid.Add(key, cell); }
            cell.Add(new FriendlyBody { Squad = d, Member = m, Radius = SoldierRadius(d) });
            friendlyCells[m.Id] = key;
        }

        /// <summary>
        /// Like Collect, but over the friendly grid. It also drops bodies more than 1.6 units above
        /// or below the point, so soldiers on other levels don't count as neighbors.
        /// </summary>
        private void CollectFriendlies(Vector3 point, float radius, List<FriendlyBody> output)
        {
            output.Clear();
            float radiusSqr = radius * radius;
            int minX = Mathf.FloorToInt((point.x - radius) / 3f), maxX = Mathf.FloorToInt((point.x + radius) / 3f);
            int minZ = Mathf.FloorToInt((point.z - radius) / 3f), maxZ = Mathf.FloorToInt((point.z + radius) / 3f);
            for (int x = minX; x <= maxX; x++)
                for (int z = minZ; z <= maxZ; z++)
                    if (friendlyGrid.TryGetValue(Key(x, z), out var cell))
                        foreach (var other in cell) if (other.Member.Alive && Mathf.Abs(other.Member.Position.y - point.y) <= 1.6f && FlatSqr(other.Member.Position, point) <= radiusSqr) output.Add(other);
        }

        /// <summary>
        /// Returns the slot bits already taken around an enemy by other members. If the member
        /// itself claims this enemy, its own bits are removed, so its current slot stays
        /// selectable.
        /// </summary>
        private int AvailableContactMask(DefenderState d, MemberCombatState m, int enemy)
        {
            contactMasks.TryGetValue(enemy, out int mask);
            if (m.ContactEnemyId != enemy) return mask;
            return mask & ~SlotMask(d, m.ContactSlot);
        }

        /// <summary>
        /// Frees the member's bits in the enemy's mask, then clears its claim in every case.
        /// </summary>
        private void ReleaseContact(DefenderState d, MemberCombatState m)
        {
            if (m.ContactSlot >= 0 && contactMasks.TryGetValue(m.ContactEnemyId, out int mask)) contactMasks[m.ContactEnemyId] = mask & ~SlotMask(d, m.ContactSlot);
            m.ContactEnemyId = m.ContactSlot = -1;
        }

        /// <summary>
        /// Chooses where a melee soldier should stand against an enemy. If it is already between
        /// its minimum spacing and 98.5% of range at a similar height, it stays put. Otherwise it
        /// claims the best free slot on a ring at 88% of range. For example, range 2 gives a ring
        /// at 1.76, and a 0.49 radius gives a minimum distance of 0.89.
        /// </summary>
        private Vector3 ContactDestination(DefenderState d, MemberCombatState m, EnemyState enemy)
        {
            float range = Range(d), distance = FlatDistance(m.Position, enemy.Position);
            float minDistance = SoldierRadius(d) + 0.4f;
            if (distance <= range * 0.985f && distance >= minDistance - 0.02f && Mathf.Abs(enemy.Position.y - m.Position.y) <= 1.6f) return m.BodyPosition;

            const int slots = 8;
            float contactRing = range * 0.88f, maximumFromAnchor = LeashRadius(d.Squad.Kind), best = float.MaxValue;
            int bestSlot = -1;
            Vector3 destination = m.BodyPosition;
            CollectFriendlies(enemy.Position, contactRing + 1.8f, contactNeighbors);
            int candidateMask = AvailableContactMask(d, m, enemy.Id);
            for (int slot = 0; slot < slots; slot++)
            {
                // A slot is skipped if any of its bits are taken. For mounted units that means the
                // two neighboring slots must be free as well.
                if ((candidateMask & SlotMask(d, slot)) != 0) continue;
                float angle = slot * Mathf.PI * 2f / slots;
                Vector3 candidate = enemy.Position + new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * contactRing;
                // Slots must also lie inside the squad's leash radius, stay within 1.6 height of
                // the body, have a combat-ground path from the enemy, and be clear of other
                // soldiers.
                if (FlatSqr(candidate, d.Anchor) > maximumFromAnchor * maximumFromAnchor) continue;
                if (Mathf.Abs(map.GroundHeight(candidate) + 0.02f - m.BodyPosition.y) > 1.6f) continue;
                if (!map.CombatGroundSegment(enemy.Position, candidate, 0.25f)) continue;
                bool occupied = false;
                foreach (var other in contactNeighbors)
                {
                    if (ReferenceEquals(other.Member, m)) continue;
                    float needed = SoldierRadius(d) + other.Radius;
                    // The 0.9 factor applies to squared distances, so a neighbor blocks a slot
                    // only when it is closer than about 95% of the two radii combined.
                    if (FlatSqr(candidate, other.Member.Position) < needed * needed * 0.9f) { occupied = true; break; }
                }
                if (occupied) continue;
                // Keeping the same slot scores -10000, so a member holds its claim unless that
                // slot becomes invalid. Otherwise the slot nearest the soldier wins.
                float score = m.ContactEnemyId == enemy.Id && m.ContactSlot == slot ? -10000f : FlatSqr(candidate, m.Position);
                if (score < best) { best = score; bestSlot = slot; destination = candidate; }
            }
            // The old claim is always released before the new one is written. candidateMask
            // already excludes the member's own bits, so writing it back drops any stale claim on
            // this enemy.
            ReleaseContact(d, m);
            if (bestSlot >= 0)
            {
                m.ContactEnemyId = enemy.Id; m.ContactSlot = bestSlot;
                contactMasks[enemy.Id] = candidateMask | SlotMask(d, bestSlot);
            }

            var toWarrior = m.Position - enemy.Position; toWarrior.y = 0f;
            float currentDistance = toWarrior.magnitude;
            // Recheck using the current flat distance only. A soldier already within striking band
            // holds position even after claiming a slot.
            if (currentDistance <= range * 0.985f && currentDistance >= minDistance - 0.02f) return m.BodyPosition;
            // With no free slot, the soldier backs off along its current bearing to 1.25 beyond
            // range and waits there.
            if (bestSlot < 0) return enemy.Position + toWarrior.normalized * (range + 1.25f);
            var desired = destination - enemy.Position; desired.y = 0f;
            float turn = Vector3.SignedAngle(toWarrior, desired, Vector3.up);
            // When the soldier is near the ring but its slot lies more than 45 degrees around the
            // enemy, it circles in 40-degree steps instead of cutting straight through the enemy.
            if (currentDistance < contactRing + 1.5f && Mathf.Abs(turn) > 45f)
                destination = enemy.Position + Quaternion.Euler(0f, Mathf.Sign(turn) * 40f, 0f) * toWarrior.normalized * Mathf.Max(contactRing, currentDistance - 0.12f);
            return destination;
        }

        /// <summary>
        /// Decides whether a melee soldier may step to a point. The point must be inside the leash,
        /// on combat ground when the squad is stationed, and within a height change of max(0.5, 80%
        /// of the step). The step must also be clear of bodies. This reads movementNeighbors and
        /// meleeBodyNeighbors, which SteerMelee fills beforehand.
        /// </summary>
        private bool ClearMeleeStep(DefenderState d, MemberCombatState m, Vector3 point)
        {
            float leash = SoldierLeash(d);
            if (FlatSqr(point, d.Anchor) > leash * leash) return false;
            if (d.HasCombatStation && !map.CombatGroundSegment(m.BodyPosition, point, CanyonTerrain.MemberBodyRadius(d.Squad.Kind, d.Squad.Star) * 0.86f)) return false;
            float step = FlatDistance(point, m.BodyPosition);
            if (Mathf.Abs(map.GroundHeight(point) + 0.02f - m.BodyPosition.y) > Mathf.Max(0.5f, step * 0.8f)) return false;
            Vector3 intended = point - m.Position; intended.y = 0f;
            float intendedSqr = intended.sqrMagnitude;
            const float allowedOverlap = 0.93f;
            foreach (var other in movementNeighbors)
            {
                if (ReferenceEquals(other.Member, m)) continue;
                float needed = (SoldierRadius(d) + other.Radius) * allowedOverlap, current = FlatSqr(m.Position, other.Member.Position), destinationGap = FlatSqr(point, other.Member.Position);
                // A soldier already overlapping a neighbor may only make moves that widen the gap.
                // This keeps overlapping soldiers from locking each other in place.
                if (current < needed * needed) { if (destinationGap > current + 0.00001f) continue; return false; }
                Vector3 offset = other.Member.Position - m.Position; offset.y = 0f;
                // progress is the clamped projection of the neighbor onto the step. The check
                // therefore measures the closest point along the whole path, not just its
                // endpoint.
                float progress = intendedSqr > 0.00001f ? Mathf.Clamp01(Vector3.Dot(offset, intended) / intendedSqr) : 0f;
                if (FlatSqr(m.Position + intended * progress, other.Member.Position) < needed * needed) return false;
            }
            foreach (var enemy in meleeBodyNeighbors)
            {
                if (!enemy.Alive || enemy.Flying || enemy.Burrowed || Mathf.Abs(enemy.Position.y - point.y) > 1.6f) continue;
                // Enemies use a fixed 0.4 body radius. Flying, burrowed and other-level enemies
                // don't block.
                float needed = SoldierRadius(d) + 0.4f, current = FlatSqr(m.Position, enemy.Position), destinationGap = FlatSqr(point, enemy.Position);
                if (current < needed * needed) { if (destinationGap > current + 0.00001f) continue; return false; }
                Vector3 offset = enemy.Position - m.Position; offset.y = 0f;
                float progress = intendedSqr > 0.00001f ? Mathf.Clamp01(Vector3.Dot(offset, intended) / intendedSqr) : 0f;
                if (FlatSqr(m.Position + intended * progress, enemy.Position) < needed * needed) return false;
            }
            return true;
        }

        /// <summary>
        /// Produces one movement step toward a destination. Goal direction is blended with a
        /// separation push, and up to seven headings are tried. If none passes ClearMeleeStep, the
        /// soldier stays where it is.
        /// </summary>
        private Vector3 SteerMelee(DefenderState d, MemberCombatState m, Vector3 destination, float travel)
        {
            CollectFriendlies(m.Position, travel + 2f, movementNeighbors);
            Collect(m.Position, travel + SoldierRadius(d) + 0.5f, meleeBodyNeighbors);
            Vector3 desired = destination - m.BodyPosition; desired.y = 0f;
            Vector3 separation = Vector3.zero;
            foreach (var other in movementNeighbors)
            {
                if (ReferenceEquals(other.Member, m)) continue;
                Vector3 away = m.Position - other.Member.Position; away.y = 0f;
                float dis = away.magnitude, min = SoldierRadius(d) + other.Radius;
                if (dis >= min) continue;
                if (dis < 0.001f)
                {
                    // Two soldiers at the same spot get a push direction derived from their Ids.
                    // The sign flips by Id order, so the pair always pushes in opposite
                    // directions.
                    float angle = (Math.Min(m.Id, other.Member.Id) * 31 + Math.Max(m.Id, other.Member.Id) * 17 & 255) * Mathf.PI / 128f;
                    away = new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * (m.Id < other.Member.Id ? 1f : -1f);
                }
                // Each overlapping neighbor pushes with its overlap depth. A 0.3 overlap adds 0.3
                // along the away direction.
                separation += away.normalized * (min - dis);
            }
            if (desired.sqrMagnitude < 0.0001f && separation.sqrMagnitude < 0.0001f) return m.BodyPosition;
            Vector3 heading = (desired.normalized + Vector3.ClampMagnitude(separation, 2f) * 2f).normalized;
            // The step is no longer than travel, and no longer than the larger of the remaining
            // distance and the separation push.
            float step = Mathf.Min(travel, Mathf.Max(desired.magnitude, separation.magnitude));
            Vector3 best = m.BodyPosition; float bestScore = float.MaxValue;
            for (int i = 0; i < 7; i++)
            {
                // The headings tried are 0, +35, -35, +70, -70, +105 and -105 degrees. Each turn
                // degree costs 0.004, and moving along the separation push earns a bonus.
                float turn = i == 0 ? 0f : (i + 1) / 2 * 35f * (i % 2 == 1 ? 1f : -1f);
                Vector3 candidate = m.BodyPosition + Quaternion.Euler(0f, turn, 0f) * heading * step;
                if (!ClearMeleeStep(d, m, candidate)) continue;
                float score = FlatSqr(candidate, destination) + Mathf.Abs(turn) * 0.004f - Vector3.Dot(candidate - m.BodyPosition, separation) * 4f;
                if (score < bestScore) { bestScore = score; best = candidate; }
            }
            return best;
        }

        /// <summary>
        /// Picks a melee soldier's enemy in order: the preferred target inside the leash, then the
        /// current target if it is still reachable and not being avoided, then the best-scoring
        /// enemy from movementTargets.
        /// </summary>
        private EnemyState SoldierEngagement(DefenderState d, MemberCombatState m, EnemyState groupTarget)
        {
            float aggro = AggroRadius(d.Squad.Kind, council.Wave), range = Range(d);
            var preferred = PreferredCombatTarget(d, m.Position, SoldierLeash(d), false);
            if (preferred != null && InsideMeleeLeash(d, preferred)) return preferred;
            if (livingById.TryGetValue(m.TargetEnemyId, out var current) && InsideMeleeLeash(d, current) && (current.Id != m.AvoidMeleeEnemyId || !(m.AvoidMeleeUntil > Elapsed)) && Mathf.Abs(current.Position.y - m.Position.y) <= 1.6f)
            {
                float curDist = FlatSqr(current.Position, m.Position);
                // A claimed contact slot extends the hold range by 2.5, so a soldier
                // doesn't drop its target while it is still moving into its slot.
                if ((curDist <= range * range || m.ContactEnemyId == current.Id && m.ContactSlot >= 0 && curDist <= (range + 2.5f) * (range + 2.5f)) && map.CombatGroundSegment(m.BodyPosition, current.Position, 0.25f)) return current;
            }
            EnemyState best = null, alternate = null;
            float bestScore = float.MaxValue, alternateScore = float.MaxValue;
            foreach (var e in movementTargets)
            {
                if (!InsideMeleeLeash(d, e)) continue;
                bool isGroupTarget = e.Id == m.TargetEnemyId;
                bool heldTarget = m.EngagementHoldUntil > Elapsed && FlatSqr(e.Position, m.Position) <= aggro * aggro;
                // When the member has no current target match, no group target and no engagement
                // hold, it only considers enemies within aggro radius of its station.
                if (!isGroupTarget && groupTarget == null && !heldTarget && FlatSqr(e.Position, AutoStation(d)) > aggro * aggro) continue;
                float score = FlatSqr(e.Position, m.Position);
                int reserved = AvailableContactMask(d, m, e.Id), takenSlots = 0;
                // Counts the set bits of the taken-slot mask. Each taken slot adds 2.4 to the
                // score, so mask 0x83 adds 7.2 and spreads soldiers across enemies.
                for (int z = reserved; z != 0; z &= z - 1) takenSlots++;
                score += takenSlots * 2.4f;
                if (isGroupTarget) score -= 0.7f;
                if (d.Squad.Priority == TargetPriority.Strongest) score -= e.MaxHealth * 100f;
                // An enemy whose eight slots are all taken, or one the soldier is avoiding, only
                // counts as a fallback when it is out of range. Within range it competes normally.
                if (reserved == 0xFF || e.Id == m.AvoidMeleeEnemyId && m.AvoidMeleeUntil > Elapsed)
                {
                    if (FlatSqr(e.Position, m.Position) > range * range)
                    {
                        if (score < alternateScore) { alternateScore = score; alternate = e; }
                        continue;
                    }
                }
                if (score < bestScore) { bestScore = score; best = e; }
            }
            return best ?? alternate;
        }
    }
}
