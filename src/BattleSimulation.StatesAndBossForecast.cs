/*
 * Holds the serializable combat state for enemies, squad members and defender squads, plus a
 * battle snapshot that gathers them into arrays, and forecasts boss arrivals for a wave. Build
 * walks the wave's packet plan and merges boss spawns by route and kind. On milestone waves it
 * adds an optional bounty contract boss, then resolves each entry's spawn point and path on the
 * terrain. Fields marked NonSerialized are left out of serialization, so they hold runtime-only
 * references and caches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Pritanor
{
    /// <summary>
    /// Mutable per-enemy state. Integer ids set to -1 mean no target or owner, and MarchGroup,
    /// GarrisonSiteId and the other -1 defaults start every new enemy in that unassigned state.
    /// </summary>
    [Serializable]
    public sealed class EnemyState
    {
        public int Id;
        public int Route;
        public int Segment;
        public int GarrisonSegment;
        public float GraveRiseStartedAt;
        public float GraveRiseUntil;
        public Vector3 GraveRisePosition;
        [NonSerialized] public Vector3[] GraveWalkout;
        [NonSerialized] public int GraveWalkoutIndex;
        public EnemyKind Kind;
        public Vector3 Position;
        public Vector3 TelegraphPosition;
        public Vector3 KnockbackVelocity;
        public float Health;
        public float MaxHealth;
        public float Speed;
        public float Cooldown;
        public float SlowUntil;
        public float Lane;
        public float BarrierTime;
        /// <summary>
        /// Exactly zero health counts as dead, because the test is strictly greater than zero.
        /// </summary>
        public bool Alive => Health > 0f;
        /// <summary>
        /// Four kinds always fly, and any other kind also counts as flying while CreaturePhase
        /// equals 9.
        /// </summary>
        public bool Flying => Kind == EnemyKind.Harpy || Kind == EnemyKind.FrostDrake || Kind == EnemyKind.OrcAirship
            || Kind == EnemyKind.OrcWarAirship || CreaturePhase == 9;
        public float Facing;
        public float AttackUntil;
        public float AttackFacing;
        public float StunnedUntil;
        public float AntiHealUntil;
        public float AntiHealAmount;
        public float ShredUntil;
        public float ArmorShred;
        public float ChannelUntil;
        public float AbilityClock;
        public float SlowFraction;
        public float WeakpointUntil;
        public float WeakpointDamageBonus;
        public float DeathCoilUntil;
        [NonSerialized] public float DeathDrainNextAt;
        public float HasteUntil;
        public float BurnUntil;
        public float BurnNextTick;
        public float BurnDamage;
        [NonSerialized] public Vector3 MovementVelocity;
        [NonSerialized] public DefenderState BurnSource;
        [NonSerialized] public MemberCombatState BurnMember;
        public int ContractWave;
        public bool ContractStandAndFight;
        public int ShadowTargetMemberId = -1;
        public int HuskBrood = 24;
        public int HuskPayloads = 4;
        public float ContractScale = 1f;
        public float Mana;
        public float MaxMana;
        [NonSerialized] public int MarchGroup = -1;
        public float WhirlwindWindupUntil;
        public float WhirlwindUntil;
        public float WhirlwindNextTick;
        public bool ThrowsAxes;
        public bool Burrowed;
        public bool Enraged;
        public bool FirstCcBlocked;
        public bool Charging;
        public bool Emerged;
        public Vector3 ShadowStepFrom;
        public Vector3 ShadowStepTo;
        public float ShadowStabAt;
        public bool ShadowConcealed;
        public bool ShadowAmbushReady;
        public float EmergedAt;
        public int CreaturePhase;
        [NonSerialized] public float ParasiteExpiresAt;
        public Vector3 CreatureFrom;
        public Vector3 CreatureTo;
        public float CreaturePhaseUntil;
        [NonSerialized] public DefenderState CreatureTargetSquad;
        [NonSerialized] public MemberCombatState CreatureTarget;
        [NonSerialized] public float CreatureSearchAt;
        public float EnemyShieldHealth;
        public float EnemyShieldUntil;
        [NonSerialized] public int EmbeddedArrowCount;
        [NonSerialized] public float LastArrowEmbedAt;
        [NonSerialized] public int EmbeddedBodyArrowCount;
        [NonSerialized] public float LastBodyArrowEmbedAt;
        [NonSerialized] public float BodyArrowYaw0;
        [NonSerialized] public float BodyArrowYaw1;
        [NonSerialized] public int MarchRow;
        [NonSerialized] public float NextShieldSearch;
        public bool ShadowOffRoute;
        public bool ShadowReturning;
        [NonSerialized] public float NextShadowSearch;
        [NonSerialized] public float ShadowBlockedAt;
        [NonSerialized] public float MortarScorchNextAt;
        [NonSerialized] public DefenderState OrcTargetSquad;
        [NonSerialized] public MemberCombatState OrcTarget;
        [NonSerialized] public float OrcSearchAt;
        [NonSerialized] public float OrcReachabilityAt;
        [NonSerialized] public int OrcScanCell;
        [NonSerialized] public int OrcScanBody;
        [NonSerialized] public bool OrcForceReturn;
        [NonSerialized] public List<Vector3> OrcTrail;
        [NonSerialized] public int LastAttackerMemberId = -1;
        /// <summary>
        /// Starts at -100 rather than 0, so a fresh enemy's last-attacked time lies well before a
        /// battle clock that starts at zero.
        /// </summary>
        [NonSerialized] public float LastAttackedAt = -100f;
        public int GarrisonSiteId = -1;
        [NonSerialized] public int MeleeTargetMemberId = -1;
        public int Star = 1;
        public int BurnOwnerSquad = -1;
        public int BurnOwnerMember = -1;
    }

    /// <summary>
    /// State of one soldier inside a DefenderState's Members array. Target, contact and avoidance
    /// ids use -1 for none, and rifle ammo starts at 3 with facing at 180 degrees.
    /// </summary>
    [Serializable]
    public sealed class MemberCombatState
    {
        public int Id;
        public int Index;
        public int TargetEnemyId = -1;
        public int AwarenessTargetId = -1;
        public int AttackTargetId = -1;
        public int Casts;
        public Vector3 Position;
        public Vector3 Displacement;
        public int RifleAmmo = 3;
        public float RifleReloadUntil;
        public float RifleAttackUntil;
        public float OverclockUntil;
        public float OverclockShield;
        public Vector3 Post;
        public Vector3 BodyPosition;
        public int Attacks;
        [NonSerialized] public float LastTurnAt = -1f;
        public float Facing = 180f;
        public float TargetCommitUntil;
        public float HolyEmpowerUntil;
        public float FearUntil;
        public float FearImmuneUntil;
        public float FearReturnUntil;
        public float AcidUntil;
        public Vector3 FearFrom;
        public Vector3 FlightDestination;
        public float FlightUntil;
        public float NextAwareness;
        [NonSerialized] public int ContactEnemyId = -1;
        [NonSerialized] public int ContactSlot = -1;
        public float Health;
        public float MaxHealth;
        public float Mana;
        public float MaxMana;
        public float AttackTimer;
        public float CastUntil;
        public float AttackUntil;
        public float StunnedUntil;
        public float DamageManaUntil;
        public float ShieldHealth;
        public float AttackBoostUntil;
        public float ShieldUntil;
        public float ShieldwallHealth;
        public float LungeUntil;
        public Vector3 LungeFrom;
        public Vector3 LungeTo;
        public float EngagementHoldUntil;
        [NonSerialized] public int AvoidMeleeEnemyId = -1;
        [NonSerialized] public float MeleeBlockedAt;
        [NonSerialized] public float AvoidMeleeUntil;
        public float ParryUntil;
        public bool Alive => Health > 0f;
        public bool FrozenForWave;
    }

    /// <summary>
    /// Squad-level state that owns its members' state.
    /// </summary>
    [Serializable]
    public sealed class DefenderState
    {
        public SquadState Squad;
        public Vector3 Position;
        public Vector3 Anchor;
        public CombatSquadOrder CombatOrder;
        public bool HasCombatStation;
        public Vector3 CombatStation;
        public float Health;
        public float MaxHealth;
        public float Cooldown;
        public float Facing;
        public float DamageScale;
        public float RangeBonus;
        public float StunnedUntil;
        public bool FrozenForWave;
        public MemberCombatState[] Members;
        public bool Alive => Health > 0f;
        /// <summary>
        /// Routed is simply the negation of Alive, so a squad routes exactly when its health drops
        /// to zero or below.
        /// </summary>
        public bool Routed => !Alive;
        public bool Assisting;
        public float NextRepair;
        public float RepairWindow;
        public float RepairReceived;
        public float ChainReadyAt;
        public float RallyProgress;
        public float RecoverySupportAt;
        public bool RallyBlocked;
        public int EngagementTargetId = -1;
        [NonSerialized] public float MemberReach = 4f;
        [NonSerialized] public FormationBonuses Bonuses;
        [NonSerialized] public bool PositionsInitialized;
        [NonSerialized] public Vector3 PlacementAnchor;
    }

    /// <summary>
    /// An axis-aligned box on the ground plane, tested only on x and z.
    /// </summary>
    [Serializable]
    public struct FrozenArea
    {
        public Vector3 Center;
        public Vector3 HalfExtents;
        public float CreatedAt;
        public int SourceEnemy;
        /// <summary>
        /// The height of the point is ignored and the edges are inclusive. For example, with Center
        /// (0,0,0) and HalfExtents (2,0,3), the point (2,50,-3) is inside.
        /// </summary>
        public bool Contains(Vector3 p) => Mathf.Abs(p.x - Center.x) <= HalfExtents.x && Mathf.Abs(p.z - Center.z) <= HalfExtents.z;
    }

    /// <summary>
    /// Point-in-time view of a battle: spawn, kill and leak counters, packet pacing, and arrays of
    /// the live entities and areas.
    /// </summary>
    [Serializable]
    public sealed class BattleSnapshot
    {
        public int Spawned;
        public int Total;
        public int Killed;
        public int SelfDestructed;
        public int Leaked;
        public int AliveCount;
        public int PeakAlive;
        public int WavePlayers;
        public int WaveNumber;
        public int PendingBirths;
        public float WaveSpawnRate;
        public WavePacket[] PacketPlan;
        public int CurrentPacket;
        public bool InPacketBreak;
        public float NextPacketAt;
        public float Elapsed;
        public bool Running;
        public bool BarrierBroken;
        public string EventMessage;
        public EnemyState[] Enemies;
        public DefenderState[] Defenders;
        public BattleEffect[] Effects;
        public FrozenArea[] FrozenAreas;
        public BlastMine[] Mines;
        public BattleArea[] Areas;
        public ExplorationSnapshot Exploration;
        public ForwardOutpostState[] Outposts;
        public BountyContractState Contract;
        public BattleRecap Recap;
    }

    /// <summary>
    /// One forecast row. Count is the number of same-route, same-kind bosses merged into it, and a
    /// MarchRow of -1 means no march offset is applied to the spawn.
    /// </summary>
    public sealed class BossApproach
    {
        public string Name;
        public EnemyKind Kind;
        public int Route;
        public int Count;
        public int Star;
        public int Assault;
        public float EarliestArrival;
        public bool Optional;
        public Vector3 Spawn;
        public Vector3[] Path;
        public int MarchRow = -1;
    }

    public static class BossApproachForecast
    {
        /// <summary>
        /// OrcWarAirship is not in this set, so an airship reaches the forecast only through a
        /// bounty contract.
        /// </summary>
        public static bool IsBoss(EnemyKind kind) => kind == EnemyKind.Ram || kind == EnemyKind.Warboss || kind == EnemyKind.FrostDrake || kind == EnemyKind.TimberSiegeTank;

        /// <summary>
        /// Takes wave and player count and returns the forecast rows in order of first appearance
        /// across the packet plan, with any contract boss last.
        /// </summary>
        public static BossApproach[] Build(CanyonTerrain map, int wave, int players)
        {
            var results = new List<BossApproach>();
            // The spawns list and the routes list are indexed in the same order, and each packet
            // covers the index range from FirstSpawn to FirstSpawn + Count - 1.
            var spawns = BattleSimulation.RankedComposition(wave, players);
            var routes = BattleSimulation.RouteAssignments(wave, players, spawns);
            foreach (WavePacket packet in BattleSimulation.BuildPacketPlan(wave, players))
            for (int i = packet.FirstSpawn; i < packet.FirstSpawn + packet.Count; i++)
            {
                EnemySpawn spawn = spawns[i];
                if (!IsBoss(spawn.Kind)) continue;
                BossApproach approach = null;
                // A linear search merges bosses that share route and kind. The first spawn found
                // sets Assault, EarliestArrival and MarchRow, and later matches only raise Count
                // and Star.
                foreach (BossApproach a in results)
                    if (a.Route == routes[i] && a.Kind == spawn.Kind) { approach = a; break; }
                if (approach == null)
                {
                    // Spawns are spread evenly across the packet, and each is stamped at the end
                    // of its slot. With StartAt 10, EndAt 40 and Count 3, the first spawn arrives
                    // at 10 + 1 * 30 / 3 = 20 and the last at 40.
                    approach = new BossApproach
                    {
                        Name = spawn.Kind == EnemyKind.Ram ? "Grond Behemoth" : spawn.Kind == EnemyKind.Warboss ? "War-Drum Warboss" : spawn.Kind == EnemyKind.TimberSiegeTank ? "Ironwood Dreadnought" : "Gargantuan Frost-Drake",
                        Kind = spawn.Kind, Route = routes[i], Assault = packet.Number,
                        MarchRow = spawn.MarchGroup >= 0 ? spawn.MarchRow : -1,
                        EarliestArrival = packet.StartAt + (i - packet.FirstSpawn + 1) * (packet.EndAt - packet.StartAt) / packet.Count
                    };
                    results.Add(approach);
                }
                approach.Count++;
                // Star starts at 0, so the first merge takes the spawn's star, and the row ends
                // with the highest star among its merged bosses.
                approach.Star = Mathf.Max(approach.Star, spawn.Star);
            }
            // The contract row uses Assault 2 and the contract's own spawn time, and is flagged
            // Optional.
            if (BountyContracts.IsMilestone(wave))
            {
                var contract = BountyContracts.Offer(wave, map);
                results.Add(new BossApproach { Name = contract.Name, Kind = contract.Kind, Route = contract.Route, Count = 1,
                    Star = contract.Star, Assault = 2, EarliestArrival = contract.SpawnAt, Optional = true });
            }
            foreach (BossApproach result in results)
            {
                result.Spawn = map.SpawnPosition(result.Route, wave, result.Kind);
                result.Path = map.IngressPath(result.Route, wave, result.Kind);
                if (result.Kind == EnemyKind.OrcWarAirship)
                    result.Path = BattleSimulation.WarAirshipApproach(map, wave, result.Spawn);
                // Marching bosses are pushed back along the path's first segment by 2.5 units per
                // row. Row 2, for example, sits 5 units behind the spawn. This needs a path of at
                // least two points.
                if (result.MarchRow >= 0)
                {
                    Vector3 ahead = result.Path[1] - result.Path[0];
                    ahead.y = 0f;
                    // Unity normalizes a near-zero vector to zero, so a degenerate first segment
                    // leaves the spawn unmoved.
                    ahead.Normalize();
                    result.Spawn -= ahead * (result.MarchRow * 2.5f);
                    // The offset spawn is re-grounded and then prepended, so the path starts at
                    // the boss's actual position.
                    result.Spawn.y = map.GroundHeight(result.Spawn);
                    Vector3[] path = new Vector3[result.Path.Length + 1];
                    path[0] = result.Spawn;
                    Array.Copy(result.Path, 0, path, 1, result.Path.Length);
                    result.Path = path;
                }
                // Runs last, so for the wave 5 contract the dedicated path and its first point
                // replace everything resolved above.
                if (result.Optional && wave == 5) { result.Path = map.BridgebreakerPath(); result.Spawn = result.Path[0]; }
            }
            return results.ToArray();
        }
    }
}
