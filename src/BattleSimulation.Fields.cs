/*
 * Holds all of the battle simulation's state: public lists and counters for enemies, defenders,
 * effects, hazards, waves and bounty progress, plus private schedules, spatial lookups and
 * reusable scratch lists. Its only constructor takes the council model and canyon terrain and
 * stores them in read-only fields, so every simulation stays bound to the pair it was built with.
 * Every other field starts from its initializer.
 */
using System.Collections.Generic;
using UnityEngine;
namespace Pritanor {
/// <summary>The battle's state, links and tuning constants.</summary>
public sealed partial class BattleSimulation {
    /// <summary>
    /// As a public const, this value is copied into calling code at compile time, so other
    /// assemblies must be rebuilt after changing it.
    /// </summary>
    public const int MaxConcurrentEnemies = 160;
    const float OrcMeleeRange = 1.8f, MarchRowSpacing = 2.5f, ParasiteContactRange = 1.2f, DawnKnightMeleeReduction = 0.15f, DeathFearSeconds = 1.5f,
        WarbossCleaveCooldown = 2.8f, WarbossCleaveWindup = 0.8f, WurmEruptionStun = 0.7f;
    /// <summary>
    /// Unlike the constants above, these static readonly values are read at run time rather than
    /// copied into callers.
    /// </summary>
    static readonly float OrcCatapultDamage = 36f, OrcCatapultFortDamage = 150f, OrcCatapultReload = 8f;
    static readonly Color Amber = new Color(1f, 0.72f, 0.25f), Corrosion = new Color(0.55f, 0.85f, 0.2f), Ice = new Color(0.62f, 0.86f, 1f);

    public readonly List<EnemyState> Enemies = new List<EnemyState>();
    public readonly List<DefenderState> Defenders = new List<DefenderState>();
    public readonly List<BattleEffect> Effects = new List<BattleEffect>();
    public readonly List<FrozenArea> FrozenAreas = new List<FrozenArea>();
    public readonly List<BlastMine> Mines = new List<BlastMine>();
    public readonly List<BattleArea> Areas = new List<BattleArea>();
    public BountyContractState Contract;
    public float Elapsed;
    public bool Running;
    public int WaveNumber;
    public int Spawned, Total, Killed, SelfDestructed, Leaked, AliveCount, PeakAlive, WavePlayers, PendingBirths, CurrentPacket;
    public float WaveSpawnRate, NextPacketAt;
    public bool InPacketBreak;
    public WavePacket[] PacketPlan;
    public string EventMessage;
    public readonly ForwardOutposts Outposts = new ForwardOutposts();
    public readonly ExplorationTracker Exploration = new ExplorationTracker();

    readonly CouncilModel council;
    readonly CanyonTerrain map;
    bool replica;
    /// <summary>
    /// The fixed seed makes every simulation draw the same sequence of random numbers in the same
    /// order.
    /// </summary>
    readonly System.Random random = new System.Random(4817);
    /// <summary>
    /// The schedule starts as an empty array rather than null, so code that reads its length before
    /// a wave is set up sees zero.
    /// </summary>
    EnemySpawn[] schedule = new EnemySpawn[0];
    int scheduledSpawned;
    int[] waveRoutes = new int[0], garrisonSchedule = new int[0];
    /// <summary>
    /// There is one counter slot for each garrison site, indexed by site number.
    /// </summary>
    readonly int[] garrisonAttackers = new int[GarrisonLayout.SiteCount];
    /// <summary>
    /// There is one name slot for each possible player, up to CouncilModel.MaxPlayers.
    /// </summary>
    readonly string[] waveCommanderNames = new string[CouncilModel.MaxPlayers];
    /// <summary>
    /// Enemy and mine ids start counting at 1.
    /// </summary>
    int phalanxesSpawned, skitterersSpawned, nextEnemyId = 1, nextMineId = 1;
    float spawnClock, nextExplorationRefresh, nextFormationRefresh;
    /// <summary>
    /// This queue hands queued births back in the order they were added.
    /// </summary>
    readonly Queue<Birth> pendingBirths = new Queue<Birth>();
    readonly Dictionary<MemberCombatState, float> holyHealingReadyAt = new Dictionary<MemberCombatState, float>();
    bool abilityEffects;
    int abilitySourceKind = -1;

    // Spatial indexes and scratch collections.
    readonly Dictionary<int, List<EnemyState>> grid = new Dictionary<int, List<EnemyState>>();
    readonly Dictionary<int, EnemyState> livingById = new Dictionary<int, EnemyState>();
    readonly List<EnemyState> livingWurms = new List<EnemyState>(), warbosses = new List<EnemyState>();
    readonly Dictionary<int, List<FriendlyBody>> friendlyGrid = new Dictionary<int, List<FriendlyBody>>();
    readonly Dictionary<int, int> friendlyCells = new Dictionary<int, int>(), contactMasks = new Dictionary<int, int>();
    float friendlyGridAt = -1f;
    int friendlyGridCount;
    readonly List<FriendlyBody> contactNeighbors = new List<FriendlyBody>(), movementNeighbors = new List<FriendlyBody>();
    readonly List<EnemyState> meleeBodyNeighbors = new List<EnemyState>(), movementTargets = new List<EnemyState>(), nearby = new List<EnemyState>(),
        attackTargets = new List<EnemyState>(), shatterTargets = new List<EnemyState>();
    readonly List<FormationMember> formationMembers = new List<FormationMember>();

    public BattleSimulation(CouncilModel council, CanyonTerrain map) { this.council = council; this.map = map; }

    /// <summary>
    /// This is a private record of one queued birth, giving its route, position, segment and star
    /// values.
    /// </summary>
    private sealed class Birth { public int Route; public Vector3 Position; public int Segment; public int Star; }
}
}
