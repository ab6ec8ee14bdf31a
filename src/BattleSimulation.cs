/*
 * Builds a fixed plan for each wave and then runs the fight frame by frame. The plan has three
 * parts: a star-ranked enemy list (RankedComposition), timed packets that split that list into
 * contiguous index ranges (BuildPacketPlan), and one route per list index (RouteAssignments).
 * Begin builds the schedule once and passes that same array to the route and garrison assignment
 * calls, so every per-index table lines up. Tick then advances Elapsed, releases scheduled spawns
 * packet by packet, and steps defenders, enemies and projectiles. It ends the wave on defeat, or
 * once everything is spawned and nothing remains alive or in flight. The boss, parasite and packet
 * spawns all share one live-enemy budget: Spawned - Killed - SelfDestructed - Leaked must stay
 * below MaxConcurrentEnemies.
 */
using System.Collections.Generic;
using UnityEngine;
namespace Pritanor {
/// <summary>Authoritative wave and combat model for a co-op defense round.</summary>
public sealed partial class BattleSimulation {

    /// <summary>
    /// Walks the packet plan, so j is the position inside its packet, and picks a route for each
    /// scheduled index. The composition must hold exactly the spawns the plan covers, or indexing
    /// goes out of range. The default is j % 4, which cycles the four main roads. Later branches
    /// override earlier ones.
    /// </summary>
    public static int[] RouteAssignments(int wave, int players, EnemySpawn[] composition = null) {
        EnemySpawn[] spawns = composition ?? RankedComposition(wave, players);
        int[] routes = new int[spawns.Length];
        List<int> secondaryCaves = new List<int>();
        // Only cave routes 6–9 that this wave activates can be chosen as secondary routes.
        for (int c = 6; c < 10; c++) if (CanyonTerrain.IsRouteActive(c, wave)) secondaryCaves.Add(c);
        int phalanxRanks = 0, healers = 0, catapults = 0, airships = 0;
        foreach (WavePacket packet in BuildPacketPlan(wave, players))
            for (int j = 0; j < packet.Count; j++) {
                int spawn = packet.FirstSpawn + j;
                EnemyKind kind = spawns[spawn].Kind;
                int route = j % 4;
                // A preset MarchRoute takes precedence over every rule below.
                if (spawns[spawn].MarchRoute >= 0) { routes[spawn] = spawns[spawn].MarchRoute; continue; }
                if (kind == EnemyKind.Phalanx) {
                    // Every nine Phalanx spawns, counted across packets, share one formation
                    // number. Only members at j >= 4 follow the formation's rotation through the
                    // main roads and then the active caves. For example, with two active caves,
                    // formation 5 gives rotation 5 % 6 = 5, which selects secondaryCaves[1].
                    int formation = phalanxRanks++ / 9;
                    if (j >= 4) {
                        int rotation = formation % (4 + secondaryCaves.Count);
                        route = rotation < 4 ? rotation : secondaryCaves[rotation - 4];
                    }
                } else if (j >= 4 && secondaryCaves.Count > 0 && j % 5 == 4 && kind != EnemyKind.Ram && kind != EnemyKind.Warboss && kind != EnemyKind.FrostDrake && kind != EnemyKind.TimberSiegeTank) {
                    // For example, with two active caves, packet 2 and j = 9 give (1 + 1) % 2 = 0,
                    // the first cave.
                    route = secondaryCaves[(j / 5 + packet.Number - 1) % secondaryCaves.Count];
                }
                // This chain replaces any route chosen above. Wave 12 ignores caves and Phalanx
                // rotation and sends every fifth position to route 4. Airships cycle 0, 3, 2, 1.
                // Skeletons use route 4. Shamans cycle the main roads in ranged-army waves;
                // otherwise they and brutes use route 5, except shamans in wave 9.
                if (wave == 12) route = j >= 4 && j % 5 == 4 ? 4 : j % 4;
                else if (kind == EnemyKind.OrcAirship) route = (airships++ * 3) % 4;
                else if (kind == EnemyKind.OrcCatapult) route = catapults++ % 4;
                else if (kind == EnemyKind.Skeleton) route = 4;
                else if (kind == EnemyKind.OrcShaman && HasRangedArmy(wave)) route = healers++ % 4;
                else if (kind == EnemyKind.OrcBrute || (kind == EnemyKind.OrcShaman && wave != 9)) route = 5;
                routes[spawn] = route;
            }
        return routes;
    }
    /// <summary>
    /// Counts enemies per second of active spawning only, with breathers removed. For wave 2, 90s
    /// minus 3 × 8s leaves 66s, so the rate is WaveSize / 66.
    /// </summary>
    public static float SpawnRate(int wave, int players) {
        int packets = PacketCount(wave);
        return WaveSize(wave, players) / (PacketSpawnSpan(wave) - PacketBreather(wave) * (packets - 1));
    }
    /// <summary>
    /// Waves 1 and 3 have three packets, wave 2 and waves 4–15 have four, and later waves have
    /// five.
    /// </summary>
    public static int PacketCount(int wave) => wave == 2 ? 4 : wave <= 3 ? 3 : wave <= 15 ? 4 : 5;
    public static float PacketBreather(int wave) => wave == 2 ? 8f : wave <= 3 ? 10f : wave <= 15 ? 9f : 12f;
    public static float PacketSpawnSpan(int wave) {
        // Wave 1–3 spans are 80/90/100s, waves 4–15 rise from 105s to 130s, and waves 16–25 rise
        // from 135s toward 150s. Inputs are clamped to 1–25.
        wave = Mathf.Clamp(wave, 1, 25); if (wave <= 3) return 70f + wave * 10f; if (wave <= 15) return Mathf.Lerp(105f, 130f, (wave - 4) / 11f); return Mathf.Lerp(135f, 150f, (wave - 16) / 9f);
    }
    /// <summary>
    /// Lays packets back to back with a breather between them. Wave 1 gives (80 − 20) / 3 = 20s
    /// windows starting at 0, 30 and 60. Members are split evenly and the remainder goes to the
    /// earliest packets, so 10 enemies in 3 packets become 4, 3, 3. FirstSpawn ranges are
    /// contiguous and their sum equals WaveSize.
    /// </summary>
    public static WavePacket[] BuildPacketPlan(int wave, int players = 2) {
        wave = Mathf.Clamp(wave, 1, 25);
        int count = PacketCount(wave), size = WaveSize(wave, players), first = 0;
        float breather = PacketBreather(wave), duration = (PacketSpawnSpan(wave) - breather * (count - 1)) / count;
        WavePacket[] packets = new WavePacket[count];
        for (int i = 0; i < count; i++) {
            int members = size / count + (i < size % count ? 1 : 0);
            packets[i] = new WavePacket{ Number = i + 1, FirstSpawn = first, Count = members, StartAt = i * (duration + breather), EndAt = i * (duration + breather) + duration };
            first += members;
        }
        return packets;
    }
    /// <summary>
    /// Each commander brings one full set of SoloCounts, so the total is the solo sum times the
    /// party size clamped to 1–4.
    /// </summary>
    public static int WaveSize(int wave, int players = 2) { int size = 0; foreach (int count in SoloCounts(wave, players)) size += count; return size * Mathf.Clamp(players, 1, 4); }
    /// <summary>
    /// Waves 6–9 give 4%, 5.5%, 7% and 8.5%. From wave 10 the share lerps from 10% to 32% at wave
    /// 25, so wave 16 gives 0.10 + 0.22 × 6/15 ≈ 18.8%.
    /// </summary>
    private static float VeteranShare(int wave) => wave >= 6 ? (wave < 10 ? 0.04f + (wave - 6) * 0.015f : Mathf.Lerp(0.10f, 0.32f, (Mathf.Clamp(wave, 10, 25) - 10) / 15f)) : 0f;
    /// <summary>
    /// Champions appear from wave 18, rising from 1% to 3.5% at wave 25.
    /// </summary>
    private static float ChampionShare(int wave) => wave >= 18 ? Mathf.Lerp(0.01f, 0.035f, (Mathf.Clamp(wave, 18, 25) - 18) / 7f) : 0f;
    /// <summary>
    /// Joins the rank, step, threat and packet-timing hints into one banner line. Clues is indexed
    /// by the clamped wave minus one.
    /// </summary>
    public static string Forecast(int wave, int players = 2) {
        wave = Mathf.Clamp(wave, 1, 25);
        string ranks = wave == 3 ? " | RANKS: two 2★ Orc elites per commander join the 1★ host"
            : wave == 2 ? " | RANKS: 16 two-star Orc escorts per commander lead the four swarms"
            : wave == 1 ? " | RANKS: 1★ host"
            : wave >= 18 ? " | RANKS: 1★ host, 2★ veterans and rare 3★ champions — focus elite threats"
            : " | RANKS: 1★ host with growing 2★ veteran cohorts";
        // Wave 12 returns its own banner, so none of the later threat hints are added.
        if (wave == 12) return Clues[wave - 1] + ranks + " | FOUR MAIN ROADS + CRYPT: skeleton screens protect drawn-bow archers; Ossuary Giants and Death Knights threaten nearby garrisons. Defenders intercept their advance. | CYAN: ground paths | " + PacketCount(wave) + " PACKETS across " + Mathf.RoundToInt(PacketSpawnSpan(wave)) + "s; " + PacketBreather(wave) + "s breathers";
        string step = wave == 10 ? " | OUTPOST STEP: another reinforcement surge; level and diversify the army"
            : wave == 7 ? " | OUTPOST STEP: stronger reinforcements arrive; field upgraded formations"
            : wave == 4 ? " | OUTPOST EXPANSION: a smaller carrier escort introduces parasites while you establish your forward defense" : "";
        string undead = HasRangedArmy(wave) ? " | GRAVEYARD + ORC CAMP: skeletal levies and armored brutes join from the side trails" : wave >= 8 ? " | GRAVEYARD + ORC CAMP: skeletons, armored brutes and healing shamans join. Interrupt brute cleaves; anti-heal counters shamans" : wave >= 5 ? " | GRAVEYARD: skeletons rise along the crypt trail" : "";
        string flanks = wave >= 10 ? " | FOUR CAVE FLANKS OPEN: Mossroot, Highwater, Ashfang and Blightscar" : wave >= 7 ? " | CAVE FLANKS: Mossroot and Highwater" : wave >= 4 ? " | MOSSROOT CAVE OPENS: watch the marked western earthen approach" : "";
        return Clues[wave - 1] + ranks + step + undead + flanks + (TimberSiegeCount(wave) > 0 ? " | IRONWOOD DREADNOUGHT: slow armored cannon; marked hilltop bombardment, interrupt the wind-up" : "") + (wave >= 12 ? " | DEATH KNIGHTS: life drain and fear coils; holy troops resist fear" : "") + (WaveCatalog.ShadowAssassinWeight(wave, 100) > 0 ? " | SHADOW ASSASSINS: charged hill-jump ambushers; protect ranged squads" : "") + CoopSpecialistHint(wave, players) + MarchingHint(wave) + RangedArmyHint(wave) + (OrcAirshipCount(wave) > 0 ? " | ORC AIRSHIPS: " + OrcAirshipCount(wave) + " transports drop raiders behind defended lines. Reserve anti-air coverage." : "") + FlankThreatHint(wave) + " | CYAN: ground paths; VIOLET: direct air corridors | " + PacketCount(wave) + " PACKETS across " + Mathf.RoundToInt(PacketSpawnSpan(wave)) + "s; " + PacketBreather(wave) + "s breathers";
    }
    /// <summary>
    /// Non-zero only for waves 8–11 with three or four commanders. Four players at wave 10 give 1 ×
    /// (0.03 + 0.015) = 4.5%; three players give half of that; one or two players give 0.
    /// </summary>
    public static float CoopSpecialistShare(int wave, int players) => wave >= 8 && wave < 12 ? Mathf.Clamp01((players - 2) / 2f) * (0.03f + (wave - 8) * 0.0075f) : 0f;
    public static string CoopSpecialistHint(int wave, int players) => CoopSpecialistShare(wave, players) > 0 ? " | CO-OP ESCORTS: shielded guards, shamans, blight hurlers and shadow assassins replace some fodder; protect the firing line" : "";
    /// <summary>
    /// Runs before the shuffle and overwrites the earliest fodder entries in list order.
    /// Replacements cycle through Phalanx, Phalanx, Shaman, BlightHurler and ShadowAssassin, and
    /// every fourth one is 2-star. The target is floored, so 200 fodder at 4.5% replaces 9 entries.
    /// </summary>
    private static void AddCoopSpecialists(List<EnemySpawn> army, int wave, int players) {
        float share = CoopSpecialistShare(wave, players); if (share <= 0f) return;
        int fodder = 0;
        foreach (EnemySpawn spawn in army) if (CoopFodder(spawn.Kind)) fodder++;
        int target = Mathf.FloorToInt(fodder * share);
        for (int index = 0, added = 0; index < army.Count && added < target; index++) {
            if (!CoopFodder(army[index].Kind)) continue;
            EnemyKind replacement = added % 5 < 2 ? EnemyKind.Phalanx : added % 5 == 2 ? EnemyKind.OrcShaman : added % 5 == 3 ? EnemyKind.BlightHurler : EnemyKind.ShadowAssassin;
            army[index] = new EnemySpawn(replacement, added % 4 == 3 ? 2 : 1); added++;
        }
    }
    private static bool CoopFodder(EnemyKind kind) => kind == EnemyKind.Orc || kind == EnemyKind.Skitterer || kind == EnemyKind.Wolf;
    public static EnemyKind[] Composition(int wave, int players = 2) {
        EnemySpawn[] spawns = RankedComposition(wave, players);
        EnemyKind[] kinds = new EnemyKind[spawns.Length];
        for (int i = 0; i < spawns.Length; i++) kinds[i] = spawns[i].Kind;
        return kinds;
    }
    /// <summary>
    /// Expands SoloCounts into one entry per commander and assigns stars. It then adds extra units
    /// (except in wave 12), shuffles with a fixed seed, and applies wave-specific reorderings.
    /// counts[i] must match entries[i].
    /// </summary>
    public static EnemySpawn[] RankedComposition(int wave, int players = 2) {
        wave = Mathf.Clamp(wave, 1, 25); players = Mathf.Clamp(players, 1, 4);
        int[] counts = SoloCounts(wave, players);
        Entry[] entries = WaveEntries(wave);
        List<EnemySpawn> army = new List<EnemySpawn>();
        for (int i = 0; i < counts.Length; i++) {
            Entry entry = entries[i]; int solo = counts[i];
            // Wave 20 with a solo count of 40 gives floor(40 × ~0.017) = 0 champions and floor(40
            // × ~0.247) = 9 veterans.
            int champions = Mathf.FloorToInt(solo * ChampionShare(wave)), veterans = Mathf.FloorToInt(solo * VeteranShare(wave));
            if (wave == 2 && entry.Kind == EnemyKind.Orc) veterans = solo;
            if (wave == 3 && entry.Kind == EnemyKind.Orc) veterans = 2;
            if (wave == 4 && entry.Kind == EnemyKind.HuskCarrier) veterans = 1;
            if (wave == 5 && entry.Kind == EnemyKind.Phalanx) veterans = 2;
            bool armored = CombatMatchups.EnemyDefense(entry.Kind) == DefenseClass.Armored || entry.Kind == EnemyKind.ShadowAssassin || entry.Kind == EnemyKind.OrcShaman || entry.Kind == EnemyKind.BlightHurler;
            // From wave 7 with three or more commanders, extra 2-star promotions go to armored and
            // specialist kinds. They are capped by the 1-star copies that exist. The pool is
            // shared across commanders, so the earliest commanders' copies are promoted first.
            int promotions = wave >= 7 && players >= 3 && armored ? Mathf.Min(solo * players - (champions + veterans) * players, Mathf.CeilToInt(solo * players * 0.06f * PartyPressure(wave, players))) : 0;
            for (int player = 0; player < players; player++)
            for (int j = 0; j < solo; j++) {
                // j restarts for every commander, so each one's batch begins with champions and
                // then veterans.
                int star = j < champions ? 3 : j < champions + veterans ? 2 : 1;
                if (star == 1 && promotions > 0) { star = 2; promotions--; }
                army.Add(new EnemySpawn(entry.Kind, star));
            }
        }
        if (wave != 12) {
            AddCoopSpecialists(army, wave, players);
            AddTimberSiegeTanks(army, wave);
            AddOrcCatapults(army, wave);
            AddOrcAirships(army, wave);
        }
        // Wave 6 keeps only the first Warboss and turns any others into 1-star Orcs.
        if (wave == 6) { bool found=false; for (int i=0;i<army.Count;i++) if (army[i].Kind==EnemyKind.Warboss) { if (found) army[i]=new EnemySpawn(EnemyKind.Orc,1); else found=true; } }
        // A fixed seed per wave gives a repeatable Fisher–Yates shuffle for the same wave and
        // party.
        var rng = new System.Random(9201 + wave);
        for (int i = army.Count - 1; i > 0; i--) {
            int j = rng.Next(i + 1); EnemySpawn temp = army[i]; army[i] = army[j]; army[j] = temp;
        }
        if (wave == 2) {
            // Every packet opens with four Orc escorts per commander;
            // the ordinary shuffled composition follows behind them.
            var orcs = new Queue<EnemySpawn>(); var others = new Queue<EnemySpawn>();
            // Each packet takes 4 × players Orcs from the queue. Dequeue on an empty Queue throws,
            // so the army must hold at least that many Orcs per packet.
            foreach (EnemySpawn spawn in army) if (spawn.Kind == EnemyKind.Orc) orcs.Enqueue(spawn); else others.Enqueue(spawn);
            foreach (WavePacket packet in BuildPacketPlan(wave, players))
                for (int i = 0; i < packet.Count; i++) army[packet.FirstSpawn + i] = i < 4*players ? orcs.Dequeue() : others.Dequeue();
        }
        // Introduction units are moved out of the earlier packets into the final one.
        if (wave == 3 || wave == 4 || wave == 6) {
            // first is the index where the final packet begins. Each introduced unit found before
            // it is swapped with the last unit in the final packet that is not introduced,
            // scanning backward.
            int first = BuildPacketPlan(wave, players)[PacketCount(wave)-1].FirstSpawn;
            System.Predicate<EnemySpawn> introduced;
            if (wave == 4) introduced = spawn => spawn.Kind == EnemyKind.BlightHurler;
            else if (wave == 3) introduced = spawn => spawn.Star == 2;
            else introduced = spawn => spawn.Kind == EnemyKind.Wurm;
            for (int i = 0, j = army.Count - 1; i < first; i++) {
                if (!introduced(army[i])) continue;
                while (j >= first && introduced(army[j])) j--;
                EnemySpawn temp = army[i]; army[i] = army[j]; army[j--] = temp;
            }
        }
            // Branch kinds in a packet's first four slots are swapped with the first non-branch
            // unit later in the same packet. The opening four spawns then take routes 0–3 in
            // order. A branch unit stays in place if no such unit exists.
            foreach (WavePacket packet in BuildPacketPlan(wave, players))
                for (int i = 0; i < 4; i++) { int slot = packet.FirstSpawn+i; if (!BranchEnemy(army[slot].Kind)) continue; for (int j = packet.FirstSpawn+4;j<packet.FirstSpawn+packet.Count;j++) if (!BranchEnemy(army[j].Kind)) { EnemySpawn temp=army[slot];army[slot]=army[j];army[j]=temp;break;} }
            // These arrangement passes produce the order that Begin's route and garrison
            // assignments read index by index.
            ArrangeRangedArmyScreens(army, wave, players);
            ArrangeMarchingAssaults(army, wave, players);
            ArrangeBlightAssaults(army, wave, players);
            ArrangeUndeadAssault(army, wave, players);
        return army.ToArray();
    }
    private static bool BranchEnemy(EnemyKind kind) => kind==EnemyKind.Skeleton || kind==EnemyKind.OrcBrute || kind==EnemyKind.OrcShaman;
    public static float EnemyVisualScale(int star) => star >= 3 ? 1.38f : star == 2 ? 1.18f : 1f;
    /// <summary>
    /// Unlisted kinds fall back to 12 bounty units. For example, a Ram or TimberSiegeTank gives
    /// 960.
    /// </summary>
    public static int BountyUnits(EnemyKind kind) => kind == EnemyKind.Troll || kind == EnemyKind.HuskCarrier || kind == EnemyKind.Phalanx || kind == EnemyKind.Charger || kind == EnemyKind.Wurm || kind == EnemyKind.OrcBrute || kind == EnemyKind.OrcShaman || kind == EnemyKind.ShadowAssassin ? 120 : kind == EnemyKind.BlightHurler ? 600 : kind == EnemyKind.DeathKnight ? 480 : kind == EnemyKind.SkeletonArcher ? 36 : kind == EnemyKind.SkeletonGiant ? 240 : kind == EnemyKind.OrcWarAirship ? 1200 : kind == EnemyKind.OrcCatapult || kind == EnemyKind.OrcAirship ? 600 : kind == EnemyKind.Ram || kind == EnemyKind.TimberSiegeTank ? 960 : kind == EnemyKind.Warboss ? 1200 : kind == EnemyKind.FrostDrake ? 1800 : 12;
    public static bool IsMelee(UnitKind kind) => CouncilModel.Definitions[(int)kind].IsMelee;
    /// <summary>
    /// Melee squads get at least 8, or their definition's aggro radius plus 3. Ranged squads use
    /// their range (32 for the flying Gyrocopter) scaled by the wave's friendly range multiplier.
    /// </summary>
    public static float AggroRadius(UnitKind kind, int wave = 1) => IsMelee(kind) ? Mathf.Max(8f, CouncilModel.Definitions[(int)kind].AggroRadius + 3f) : (IsFriendlyFlying(kind) ? 32f : CouncilModel.Definitions[(int)kind].Range) * WaveCatalog.FriendlyRangeMultiplier(wave);
    /// <summary>
    /// Leash radii other than the two fixed ones use the aggro radius at wave 1, plus 5.
    /// </summary>
    public static float LeashRadius(UnitKind kind) => kind == UnitKind.DwarfGyrocopter ? 40f : kind == UnitKind.ScoutBrigade ? 36f : AggroRadius(kind) + 5f;
    /// <summary>A Gyrocopter flies above terrain.</summary>
    public static bool IsFriendlyFlying(UnitKind kind) => kind == UnitKind.DwarfGyrocopter;
    /// <summary>
    /// Melee squads ignore both high ground and the wave multiplier, but they still receive the
    /// bonus. A ranged squad with range 20, bonus 2 and high ground reaches 30 times the
    /// multiplier.
    /// </summary>
    public static float EffectiveRange(UnitKind kind, int wave, bool highGround = false, float bonus = 0f) {
        UnitDef d = CouncilModel.Definitions[(int)kind];
        return (d.Range + bonus + (!d.IsMelee && highGround ? 8f : 0f)) * (d.IsMelee ? 1f : WaveCatalog.FriendlyRangeMultiplier(wave));
    }
    public static int MemberCount(UnitKind kind, int star) => CouncilModel.MemberCount(kind, star);
    public static float FlatDistance(Vector3 a, Vector3 b) => Mathf.Sqrt(FlatSqr(a, b));
    /// <summary>
    /// Measures horizontal distance only; height differences are ignored.
    /// </summary>
    static float FlatSqr(Vector3 a, Vector3 b) { float dx=a.x-b.x, dz=a.z-b.z; return dx*dx+dz*dz; }
    /// <summary>
    /// High ground counts only above 1.5 in height, and it adds +8 range to ranged
    /// squads only.
    /// </summary>
    public float Range(DefenderState d) => EffectiveRange(d.Squad.Kind, council.Wave, map.GroundHeight(d.Position) > 1.5f, d.RangeBonus);
    /// <summary>Start combat for the council's current wave.</summary>
    public void Begin() {
        // The order of steps matters: the encounter is reset and the economy captured before any
        // wave data is derived from the council.
        ResetEncounterState();
        council.CaptureWaveEconomy();
        // Slots of commanders who are not taking part in the wave are set to null.
        for (int player = 0; player < waveCommanderNames.Length; player++) waveCommanderNames[player] = council.WasWaveParticipant(player) ? council.Players[player].Name : null;
        WaveNumber = council.Wave; WavePlayers = Mathf.Clamp(council.WaveParticipantCount, 1, 4);
        Outposts.BeginWave(map, WaveNumber, WavePlayers);
        waveRoutes = ActiveRoutes(WaveNumber, WavePlayers);
        WaveSpawnRate = SpawnRate(WaveNumber, WavePlayers);
        // Packet progress restarts at packet 1 with no breather pending.
        PacketPlan = BuildPacketPlan(WaveNumber, WavePlayers); CurrentPacket = 1; InPacketBreak = false; NextPacketAt = 0f;
        schedule = RankedComposition(WaveNumber, WavePlayers);
        Total = schedule.Length;
        // Replaces the waveRoutes set above with one route per scheduled index. It is built from
        // this exact schedule, so the indices match.
        waveRoutes = RouteAssignments(WaveNumber, WavePlayers, schedule);
        garrisonSchedule = GarrisonAssignments(WaveNumber, WavePlayers, schedule);
        InitializeMarchPlans();
        ResetFlankPlans();
        Contract = BountyContracts.Offer(WaveNumber, map);
        if (BountyContracts.IsMilestone(WaveNumber) && council.PrepareMilestoneBoss(WaveNumber)) {
            Contract.Status = BountyContractStatus.Active;
            // Only a milestone boss that the council accepts activates the contract.
            Total++; // The milestone boss adds one to the wave total.
        }
        Running = true; EventMessage = Forecast(WaveNumber, WavePlayers); map.SetForecastParty(WavePlayers); map.SetWave(WaveNumber);
        foreach (SquadState squad in council.DeployedSquads()) {
            UnitDef def = CouncilModel.Definitions[(int)squad.Kind]; int members=MemberCount(squad.Kind, squad.Star);
            // The squad's whole health pool is split evenly across its members below.
            float hp = def.Health * council.HealthMultiplier(squad);
            DefenderState d = new DefenderState {
                Squad=squad, Anchor=map.GetSquadPosition(squad), Position=map.GetSquadPosition(squad), Health=hp, MaxHealth=hp,
                DamageScale=council.DamageMultiplier(squad), RangeBonus=0f, Members=new MemberCombatState[members]
            };
            // Member ids are squad.Id × 10 + i. Attack timers are staggered, so four members with
            // a 2s interval start at 0, 0.5, 1 and 1.5. ShieldInfantry starts at half mana.
            for (int i=0;i<members;i++) d.Members[i]=new MemberCombatState{ Id=squad.Id*10+i, Index=i, Health=hp/members, MaxHealth=hp/members, MaxMana=def.ManaCost, Mana=squad.Kind==UnitKind.ShieldInfantry ? def.ManaCost*.5f : 0f, AttackTimer=def.AttackInterval*i/members};
            UpdateMemberPositions(d); Defenders.Add(d); WaveStats(d);
        }
        RefreshFormations();
        RefreshExploration();
        map.SetPlanning(false);
    }
    /// <summary>
    /// Visual effects advance even on a replica, which returns before it changes any state.
    /// </summary>
    public void Tick(float dt) {
        TickEffects(dt);
        if (replica) return;
        // Leaving the combat phase stops the run and drops every in-flight projectile.
        if (!Running || council.Phase != Phase.Combat) { Running=false; sapperBombs.Clear(); siegeRounds.Clear(); enemyProjectiles.Clear(); rangerArrows.Clear(); return; }
        Elapsed+=dt;
        // Queued births are admitted before packet spawning, so they get free slots under the
        // live-enemy cap first.
        AdmitBirths();
        TickContract();
        TickPacketSpawning(dt);
        RebuildGrid();
        // Formations refresh every 0.5s and exploration every 0.25s of Elapsed, not every frame.
        if (Elapsed >= nextFormationRefresh) { RefreshFormations(); nextFormationRefresh = Elapsed + .5f; }
        foreach (var d in Defenders) TickDefender(d,dt);
        if (Elapsed >= nextExplorationRefresh) { RefreshExploration(); nextExplorationRefresh = Elapsed + .25f; }
        TickSapperBombs();
        TickRangerArrows();
        TickSiegeRounds();
        TickEnemyProjectiles();
        TickDeathCoils();
        TickTimberShells();
        TickOrcCatapultStones();
        TickWarAirshipShells();
        TickBroodProjectiles();TickMines();TickAreas();TickBurns();
        // Per-garrison attacker tallies are cleared before enemies tick and rebuild them.
        System.Array.Clear(garrisonAttackers, 0, garrisonAttackers.Length);
        // Velocity comes from the position change this frame. The 0.001 floor keeps dt = 0 from
        // dividing by zero.
        for(int i=0;i<Enemies.Count;i++) if(Enemies[i].Alive){EnemyState enemy=Enemies[i]; Vector3 old = enemy.Position; TickEnemy(enemy,dt); enemy.MovementVelocity=(enemy.Position-old)/Mathf.Max(.001f,dt);}
        // Checked again after movement, so a boss that reaches its objective this frame fails the
        // contract at once.
        TickContract();
        Outposts.Tick(council, this, map, dt, false);
        TickGarrisonWeapons(dt);
        AliveCount=0;foreach(var e in Enemies) if(e.Alive)AliveCount++; PeakAlive=Mathf.Max(PeakAlive,AliveCount);
        // Defeat fails any active contract before the recap and ends the run.
        if(council.Phase==Phase.Defeat){ if (Contract != null && Contract.Status == BountyContractStatus.Active) FinishContract(false, "The fortress fell before the contract was fulfilled."); FinishRecap(false);Running=false;EventMessage="The mountain gate has fallen."; return; }
        // The wave is won only when every scheduled spawn is out, no enemies or births remain, and
        // none of these enemy shots are still in flight.
        if(scheduledSpawned>=schedule.Length&&AliveCount==0&&pendingBirths.Count==0&&broodProjectiles.Count==0&&deathCoils.Count==0&&timberShells.Count==0&&catapultStones.Count==0&&warAirshipShells.Count==0){
            // An active boss contract holds the wave open until it resolves.
            if (Contract == null || Contract.Status != BountyContractStatus.Active) {
                // A last settling tick for outposts, flagged as the wave's end, runs before the
                // council completes the wave.
                Outposts.Tick(council, this, map, 0.25f, true);
                Running=false;
                council.CompleteWave(true, Leaked);
                FinishRecap(true);
                Outposts.CompleteWave(true);
                map.SetWave(council.Wave);
                RefreshExploration();
                map.SetPlanning(council.Phase==Phase.Council);
                EventMessage="Wave repelled. Your army holds its posts; reinforce and reposition during the council.";
            }
        }
    }

    /// <summary>
    /// Spawns the boss once SpawnAt passes and the live-enemy cap allows it, then tracks it by id.
    /// </summary>
    private void TickContract() {
        if (Contract == null || Contract.Status != BountyContractStatus.Active || replica) return;
        EnemyState target = null;
        if (Contract.EnemyId < 0) {
            if (Elapsed < Contract.SpawnAt || Spawned - Killed - SelfDestructed - Leaked >= MaxConcurrentEnemies) return;
            int route = Contract.Route;
            int segment = map.StartSegment(route, WaveNumber);
            // The boss starts at its route's start segment point and heads for the next segment.
            target = AddEnemy(Contract.Kind, route, map.Routes[route][segment], segment + 1, false, Contract.Star);
            target.ContractWave = WaveNumber;
            target.ContractScale = BountyContracts.SizeMultiplier(WaveNumber);
            target.ContractStandAndFight = Contract.StandAndFight;
            InitializeBridgebreaker(target);
            // Health is scaled first and then refilled, so the boss starts at its new maximum.
            target.MaxHealth *= BountyContracts.HealthMultiplier(WaveNumber, WavePlayers);
            target.Health = target.MaxHealth;
            target.Speed *= BountyContracts.SpeedMultiplier(WaveNumber);
            Contract.EnemyId = target.Id;
            Contract.Route = route;
            Contract.StartedAt = Elapsed;
            // No deadline: reaching the objective resolves the contract.
            Contract.Deadline = 0f;
            Contract.BossNextAbilityAt = Elapsed + 4f;
            EventMessage = "MILESTONE BOSS — " + Contract.Name + " has entered the valley. " + Contract.SkillSummary;
        } else {
            // Only the enemy carrying this contract's EnemyId is the objective.
            foreach (EnemyState enemy in Enemies) if (enemy.Id == Contract.EnemyId) { target = enemy; break; }
        }
        Contract.Remaining = 0f;
        if (target == null || !target.Alive) return;
        // The wave 5 boss can fail the contract only at the Bridgebreaker objective.
        if (target.ContractWave == 5 && !BridgebreakerAtObjective) return;
        // The boss fails the contract when it passes the objective's z or comes within 3.5 of it
        // on the flat.
        if (target.Position.z >= Contract.ObjectivePosition.z || FlatDistance(target.Position, Contract.ObjectivePosition) < 3.5f)
            FinishContract(false, Contract.Name + " crossed the " + Contract.Landmark + ".");
    }

    /// <summary>
    /// Only an active contract resolves, so a second call does nothing.
    /// </summary>
    private void FinishContract(bool success, string outcome) {
        if (Contract == null || Contract.Status != BountyContractStatus.Active || replica) return;
        if (council.Phase == Phase.Defeat) success = false; // Never grant a win after the fortress has fallen.
        Contract.Status = success ? BountyContractStatus.Completed : BountyContractStatus.Failed;
        Contract.Outcome = outcome;
        Contract.Remaining = 0f;
        Contract.BossCastAt = Contract.BossAftershockAt = 0f;
        council.ResolveContract(success);
        if (!success) {
            // Remove the boss and count it as a leak.
            foreach (EnemyState enemy in Enemies)
                if (enemy.Id == Contract.EnemyId && enemy.Alive) { enemy.Health = 0f; Leaked++; break; }
            council.DamageFortress(BountyContracts.FailureGateDamage);
            AddEffect(Contract.ObjectivePosition, Contract.ObjectivePosition, new Color(1f, .30f, .15f), 1.2f, 4f, 1);
        }
        EventMessage = success ? "BOSS DEFEATED — " + Contract.Name + ". " + Contract.Reward
            : "BOSS BREACHED — " + outcome + " The shared gate lost 15 HP.";
    }

    /// <summary>Spawns each packet's scheduled enemies across its time window, within the concurrent enemy limit.</summary>
    private void TickPacketSpawning(float dt) {
        // Once every scheduled spawn is out, packet status and the spawn clock read as idle.
        if (PacketPlan == null || PacketPlan.Length == 0 || scheduledSpawned >= schedule.Length) { InPacketBreak = false; NextPacketAt = 0f; spawnClock = 0f; return; }
        int target = 0;
        // The target is recomputed from Elapsed each frame, so a spawn that the cap delays is
        // caught up later.
        CurrentPacket = 1; InPacketBreak = false; NextPacketAt = 0f;
        for (int p = 0; p < PacketPlan.Length; p++) {
            WavePacket packet = PacketPlan[p];
            // Before a packet starts, the banner reports the previous packet as being in a
            // breather until packet.StartAt.
            if (Elapsed < packet.StartAt) { CurrentPacket = Mathf.Max(1, packet.Number - 1); InPacketBreak = true; NextPacketAt = packet.StartAt; break; }
            CurrentPacket = packet.Number;
            float packetProgress = Mathf.Clamp01((Elapsed - packet.StartAt) / Mathf.Max(0.1f, packet.EndAt - packet.StartAt));
            // Spawns are released in proportion to time inside the window. FirstSpawn 40, Count 20
            // and 5s into a 20s window give 45. The 1e-4 term keeps rounding at the window's end
            // from leaving one spawn behind.
            target = packet.FirstSpawn + Mathf.Min(packet.Count, Mathf.FloorToInt(packetProgress * packet.Count + 1e-4f));
            // Finished packets let the loop move on, so target covers all of them.
            if (Elapsed < packet.EndAt) break;
        }
        while (scheduledSpawned < target && Spawned - Killed - SelfDestructed - Leaked < MaxConcurrentEnemies) SpawnScheduled();
    }

    private void SpawnScheduled() {
        // scheduledSpawned also indexes waveRoutes and the garrison assignment, so spawns must be
        // taken strictly in schedule order.
        int index = scheduledSpawned++; EnemySpawn spawn = schedule[index]; EnemyKind kind = spawn.Kind;
        if (kind == EnemyKind.Skitterer) skitterersSpawned++;
        if (kind == EnemyKind.Phalanx) phalanxesSpawned++;
        int route = waveRoutes[index];
        // Routes above the map's last route are clamped to it.
        route = Mathf.Min(route, map.Routes.Length - 1);
        int segment = map.StartSegment(route, WaveNumber);
        EnemyState actual = AddEnemy(kind, route, map.SpawnPosition(route, WaveNumber, kind), segment + 1, false, spawn.Star);
        InitializeGarrisonEnemy(actual, index);
        // Garrison-bound enemies skip marching and traversal setup.
        if (actual.GarrisonSiteId < 0) { InitializeMarchingEnemy(actual, spawn); InitializeTraversalEnemy(actual, index); }
        InitializeCemeteryEnemy(actual);
        // Reveal the cave exit when an enemy spawns there.
        if (!replica && route >= 4) Exploration.RevealSpawn(map, route, WaveNumber, kind);
    }

    /// <summary>
    /// Parasites beyond the cap are queued rather than dropped. Each queued birth raises Total so
    /// the wave's count includes it.
    /// </summary>
    private void ReleaseParasite(EnemyState parent, Vector3 position) {
        if (Spawned - Killed - SelfDestructed - Leaked < MaxConcurrentEnemies)
            AddEnemy(EnemyKind.Parasite, parent.Route, position, parent.Segment, true, parent.Star);
        else { pendingBirths.Enqueue(new Birth { Route = parent.Route, Position = position, Segment = parent.Segment, Star = parent.Star }); Total++; PendingBirths = pendingBirths.Count; }
    }
    /// <summary>
    /// Admits queued parasites first in, first out while the cap has room. PendingBirths mirrors
    /// the queue length.
    /// </summary>
    private void AdmitBirths() {
        while (pendingBirths.Count > 0 && Spawned - Killed - SelfDestructed - Leaked < MaxConcurrentEnemies) {
            Birth b = pendingBirths.Dequeue();
            AddEnemy(EnemyKind.Parasite, b.Route, b.Position, b.Segment, false, b.Star);
        }
        PendingBirths = pendingBirths.Count;
    }
}
}
