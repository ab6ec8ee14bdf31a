using System;
using System.Collections.Generic;
using UnityEngine;
namespace Pritanor {
/// <summary>Wave planning: rosters, routes, arrangements, hints, and the ballistic paths of siege engines and airships.</summary>
public sealed partial class BattleSimulation {
    private sealed class Entry { public EnemyKind Kind; public int Count; }
    /// <summary>One wave: what each commander faces, the engines the whole wave brings, and its column orders (march, blight, ranged).</summary>
    private sealed class Plan { public Entry[] Roster, Engines; public string Orders; }

    // Waves 1–25 as "solo roster | engines | orders". Shadow Assassins join each roster by WaveCatalog's weight.
    static readonly Plan[] plans = Plans(
        "Orc 16, Wolf 6",
        "Orc 16, Skitterer 36, Wolf 8",
        "Orc 22, Wolf 8, Skitterer 10, Troll 2, Harpy 4",
        "Orc 12, Wolf 3, HuskCarrier 3, BlightHurler 2, Troll 2, Harpy 3",
        "Orc 14, Skeleton 10, Phalanx 9, Wolf 4, Skitterer 4, HuskCarrier 2, Harpy 2",
        "Orc 25, Wolf 6, Skitterer 6, Skeleton 8, Troll 3, Charger 2, Wurm 2, Harpy 3, Warboss 1 | OrcAirship 1",
        "Orc 19, Wolf 6, Skitterer 6, Skeleton 8, Phalanx 9, Troll 3, Charger 2, HuskCarrier 2, BlightHurler 2, Wurm 2, Harpy 4",
        "Orc 16, Wolf 6, Skitterer 6, Skeleton 8, Phalanx 9, Troll 3, Charger 3, HuskCarrier 2, Harpy 4, OrcBrute 3, OrcShaman 2",
        "Orc 20, Wolf 6, Skitterer 6, Skeleton 8, Troll 3, Charger 2, Wurm 2, BlightHurler 2, Harpy 4, OrcBrute 4, OrcShaman 3, Warboss 1 | OrcCatapult 1, OrcAirship 1 | march",
        "Orc 16, Wolf 6, Skitterer 8, Skeleton 8, Phalanx 9, Troll 3, Charger 3, HuskCarrier 2, BlightHurler 4, Wurm 2, Harpy 4, OrcBrute 3, OrcShaman 3 | | blight",
        "Orc 18, Wolf 8, Skitterer 8, Skeleton 8, Phalanx 9, Troll 4, Charger 3, HuskCarrier 3, Wurm 3, Harpy 5, OrcBrute 4, OrcShaman 3, Ram 1 | TimberSiegeTank 1",
        "Skeleton 36, SkeletonArcher 12, SkeletonGiant 3, DeathKnight 3",
        "Orc 18, Wolf 8, Skitterer 8, Skeleton 10, Phalanx 9, Troll 4, Charger 3, HuskCarrier 3, BlightHurler 2, Wurm 3, Harpy 5, OrcBrute 4, OrcShaman 3, DeathKnight 1 | OrcCatapult 2, OrcAirship 2",
        "Orc 22, Wolf 8, Skitterer 8, Skeleton 10, Phalanx 9, Troll 4, Charger 3, HuskCarrier 3, Wurm 3, Harpy 5, OrcBrute 5, OrcShaman 4, DeathKnight 1, Warboss 1 | TimberSiegeTank 1 | march",
        "Orc 18, Wolf 8, Skitterer 8, Skeleton 10, Phalanx 9, Troll 4, Charger 4, HuskCarrier 3, BlightHurler 4, Wurm 3, Harpy 5, OrcBrute 5, OrcShaman 4, DeathKnight 2 | | blight",
        "Orc 22, Wolf 8, Skitterer 8, Skeleton 10, Phalanx 9, Troll 4, Charger 4, HuskCarrier 3, Wurm 3, Harpy 6, OrcBrute 5, OrcShaman 4, DeathKnight 2, Warboss 1, Ram 1 | OrcCatapult 2, OrcAirship 2 | march",
        "Orc 16, Wolf 8, Skitterer 8, Skeleton 16, SkeletonArcher 8, SkeletonGiant 1, Phalanx 9, Troll 4, Charger 4, HuskCarrier 3, Wurm 3, Harpy 6, OrcBrute 5, OrcShaman 4, DeathKnight 2 | TimberSiegeTank 1 | ranged",
        "Orc 30, Wolf 8, Skitterer 8, Skeleton 10, Phalanx 9, Troll 5, Charger 4, HuskCarrier 3, BlightHurler 6, Wurm 3, Harpy 6, OrcBrute 5, OrcShaman 4, DeathKnight 2, FrostDrake 1 | | blight",
        "Orc 34, Wolf 8, Skitterer 10, Skeleton 10, Phalanx 9, Troll 5, Charger 4, HuskCarrier 4, Wurm 4, Harpy 6, OrcBrute 6, OrcShaman 4, DeathKnight 2, Ram 1 | OrcCatapult 3, OrcAirship 3 | march",
        "Orc 30, Wolf 8, Skitterer 8, Skeleton 18, SkeletonArcher 10, SkeletonGiant 2, Phalanx 9, Troll 5, Charger 4, HuskCarrier 4, Wurm 4, Harpy 6, OrcBrute 6, OrcShaman 5, DeathKnight 3 | TimberSiegeTank 2 | ranged",
        "Orc 38, Wolf 8, Skitterer 10, Skeleton 10, Phalanx 9, Troll 5, Charger 5, HuskCarrier 4, Wurm 4, Harpy 7, OrcBrute 6, OrcShaman 5, DeathKnight 3, Warboss 2 | OrcCatapult 3, OrcAirship 3 | march",
        "Orc 34, Wolf 8, Skitterer 10, Skeleton 10, Phalanx 18, Troll 5, Charger 5, HuskCarrier 4, BlightHurler 8, Wurm 4, Harpy 7, OrcBrute 6, OrcShaman 5, DeathKnight 3, FrostDrake 1 | TimberSiegeTank 1 | blight",
        "Orc 32, Wolf 8, Skitterer 10, Skeleton 18, SkeletonArcher 12, SkeletonGiant 2, Phalanx 9, Troll 5, Charger 5, HuskCarrier 4, Wurm 4, Harpy 7, OrcBrute 6, OrcShaman 5, DeathKnight 3, Ram 1 | OrcCatapult 3 | ranged",
        "Orc 40, Wolf 8, Skitterer 10, Skeleton 10, Phalanx 18, Troll 6, Charger 5, HuskCarrier 4, Wurm 5, Harpy 7, OrcBrute 7, OrcShaman 5, DeathKnight 4, Warboss 2 | TimberSiegeTank 2, OrcAirship 3 | march",
        "Orc 40, Wolf 8, Skitterer 8, Skeleton 14, SkeletonArcher 8, SkeletonGiant 2, Phalanx 18, Troll 5, Charger 4, HuskCarrier 3, BlightHurler 6, Wurm 3, Harpy 6, OrcBrute 6, OrcShaman 5, DeathKnight 4, Warboss 2, Ram 1, FrostDrake 1 | TimberSiegeTank 2, OrcCatapult 4, OrcAirship 4 | march blight ranged");

    static readonly string[] Clues = {
        "Wave 1: an orc warband with wolf outriders probes all four roads",
        "Wave 2: drums at dawn; two-star orc escorts drive skitterer swarms down the valley",
        "Wave 3: orc elites ride with the host, harpies circle and trolls lumber behind",
        "Wave 4: a husk-carrier caravan creeps in, blight hurlers at its tail; the Mossroot cave stirs",
        "Wave 5: the graveyard wakes; skeletons rise, a shield phalanx forms and the Bridgebreaker's tremors shake the bridge",
        "Wave 6: one Warboss beats the war drum, wurms burrow under the roads and the first airship is sighted",
        "Wave 7: chargers, trolls and a second phalanx lead a broader host; the Highwater cave opens",
        "Wave 8: smoke over the orc camp; brutes and shamans join the skeleton ranks",
        "Wave 9: the Warboss's column marches in step with shamans chanting behind; a catapult and an airship follow",
        "Wave 10: shield ranks guard blight hurlers while the Iron Challenger's rotors thrum beyond the ridge",
        "Wave 11: a Grond ram and an Ironwood Dreadnought roll out with the host",
        "Wave 12: the dead march alone; skeleton screens, drawn bows, ossuary giants and death knights under the Iron Tempest",
        "Wave 13: shadows flit over the hills; assassins and death knights come with catapults and airships",
        "Wave 14: a Warboss leads the march and a Dreadnought crawls behind the phalanx",
        "Wave 15: frost on the wind; the Rime Sovereign comes as blight hurlers advance behind shields",
        "Wave 16: a Warboss and a Grond ram each lead a column; catapults and airships fill the roads and sky",
        "Wave 17: bone archers behind skeleton screens; an ossuary giant and a Dreadnought follow",
        "Wave 18: champions stride out, a frost-drake shadows the blight columns",
        "Wave 19: a Grond ram leads the columns; catapults and airships come in threes",
        "Wave 20: the Ancient of Ash awakens; archers, giants and twin Dreadnoughts take the field",
        "Wave 21: two Warbosses drive their columns; catapults and airships press every road",
        "Wave 22: doubled phalanx ranks shield the blight hurlers; a frost-drake and a Dreadnought join",
        "Wave 23: archer screens, a Grond ram and catapults on every road",
        "Wave 24: twin Warbosses, twin Dreadnoughts and airships; the horde commits its reserves",
        "Wave 25: the last assault; every warlord, engine and airship the enemy has left",
    };

    static Plan[] Plans(params string[] waves) {
        Plan[] result = new Plan[waves.Length];
        for (int w = 0; w < waves.Length; w++) {
            string[] parts = (waves[w] + " | | ").Split('|');
            Entry[] roster = Entries(parts[0]); int size = 0;
            foreach (Entry entry in roster) size += entry.Count;
            int assassins = WaveCatalog.ShadowAssassinWeight(w + 1, size);
            if (assassins > 0) { Array.Resize(ref roster, roster.Length + 1); roster[roster.Length - 1] = new Entry { Kind = EnemyKind.ShadowAssassin, Count = assassins }; }
            result[w] = new Plan { Roster = roster, Engines = Entries(parts[1]), Orders = parts[2] };
        }
        return result;
    }
    static Entry[] Entries(string list) {
        var entries = new List<Entry>();
        foreach (string item in list.Split(',')) {
            string[] pair = item.Trim().Split(' ');
            if (pair.Length == 2) entries.Add(new Entry { Kind = Enum.Parse<EnemyKind>(pair[0]), Count = int.Parse(pair[1]) });
        }
        return entries.ToArray();
    }
    static Plan PlanOf(int wave) => plans[Mathf.Clamp(wave, 1, 25) - 1];
    static int Engines(int wave, EnemyKind kind) { int count = 0; foreach (Entry entry in PlanOf(wave).Engines) if (entry.Kind == kind) count += entry.Count; return count; }

    /// <summary>Per commander; the fodder (orcs, wolves, skitterers) grows with the party's pressure.</summary>
    static int[] SoloCounts(int wave, int players) {
        float pressure = PartyPressure(wave, players);
        return Array.ConvertAll(PlanOf(wave).Roster, entry => CoopFodder(entry.Kind) ? Mathf.RoundToInt(entry.Count * pressure) : entry.Count);
    }
    static Entry[] WaveEntries(int wave) => PlanOf(wave).Roster;
    /// <summary>1 for one or two commanders and before wave 7; a third and a fourth each add 5%, rising to 15% at wave 25.</summary>
    static float PartyPressure(int wave, int players) => wave < 7 ? 1f : 1f + Mathf.Max(0, Mathf.Clamp(players, 1, 4) - 2) * Mathf.Lerp(.05f, .15f, (Mathf.Min(wave, 25) - 7) / 18f);
    static void AddOrcAirships(List<EnemySpawn> army, int wave) => AddEngines(army, EnemyKind.OrcAirship, OrcAirshipCount(wave));
    static void AddOrcCatapults(List<EnemySpawn> army, int wave) => AddEngines(army, EnemyKind.OrcCatapult, Engines(wave, EnemyKind.OrcCatapult));
    static void AddTimberSiegeTanks(List<EnemySpawn> army, int wave) => AddEngines(army, EnemyKind.TimberSiegeTank, TimberSiegeCount(wave));
    /// <summary>Each engine takes the place of the last 1★ fodder spawn, so the wave keeps its size whatever the party.</summary>
    static void AddEngines(List<EnemySpawn> army, EnemyKind kind, int count) {
        for (int i = army.Count - 1; i >= 0 && count > 0; i--)
            if (army[i].Star == 1 && CoopFodder(army[i].Kind)) { army[i] = new EnemySpawn(kind, 1); count--; }
    }

    // The arrangement passes form marching columns: front ranks, then the core, then a rear guard, in rows of four.
    static void ArrangeRangedArmyScreens(List<EnemySpawn> army, int wave, int players) {
        if (HasRangedArmy(wave)) FormColumns(army, wave, players, s => s.Kind == EnemyKind.SkeletonArcher, 4, s => s.Kind == EnemyKind.Skeleton, 4, s => false, 0);
    }
    static void ArrangeMarchingAssaults(List<EnemySpawn> army, int wave, int players) {
        // Two ranks of orcs put each warlord in row 2, shamans march behind it.
        if (PlanOf(wave).Orders.Contains("march"))
            FormColumns(army, wave, players, s => s.Kind == EnemyKind.Warboss || s.Kind == EnemyKind.Ram, 1, s => s.Kind == EnemyKind.Orc || s.Kind == EnemyKind.OrcBrute, 8, s => s.Kind == EnemyKind.OrcShaman, 2);
    }
    static void ArrangeBlightAssaults(List<EnemySpawn> army, int wave, int players) {
        if (PlanOf(wave).Orders.Contains("blight")) FormColumns(army, wave, players, s => s.Kind == EnemyKind.BlightHurler, 2, s => s.Kind == EnemyKind.Phalanx, 4, s => false, 0);
    }
    static void ArrangeUndeadAssault(List<EnemySpawn> army, int wave, int players) {
        // Wave 12: a rank of skeletons screens each row of archers; the rest of the dead keep to the roads and the crypt.
        if (wave == 12) FormColumns(army, wave, players, s => s.Kind == EnemyKind.SkeletonArcher, 4, s => s.Kind == EnemyKind.Skeleton, 4, s => false, 0);
    }
    /// <summary>
    /// Packet by packet, every column gathers up to `screens` front spawns, `cores` core spawns (at least one) and
    /// `escorts` rear spawns not yet in a column, each part starting a new row. Columns take the next main road in turn
    /// and move to the head of their packet in row order, so each packet still opens on the main roads.
    /// </summary>
    static void FormColumns(List<EnemySpawn> army, int wave, int players, Predicate<EnemySpawn> core, int cores, Predicate<EnemySpawn> screen, int screens, Predicate<EnemySpawn> escort, int escorts) {
        int group = 0;
        foreach (EnemySpawn spawn in army) group = Mathf.Max(group, spawn.MarchGroup + 1);
        foreach (WavePacket packet in BuildPacketPlan(wave, players)) {
            List<EnemySpawn> slice = army.GetRange(packet.FirstSpawn, packet.Count), columns = new List<EnemySpawn>();
            while (slice.Exists(s => s.MarchGroup < 0 && core(s))) {
                int row = 0;
                foreach ((Predicate<EnemySpawn> part, int count) in new[] { (screen, screens), (core, cores), (escort, escorts) }) {
                    int taken = 0;
                    foreach (EnemySpawn s in slice)
                        if (taken < count && s.MarchGroup < 0 && part(s)) { s.MarchGroup = group; s.MarchRoute = group % 4; s.MarchRow = row + taken++ / 4; columns.Add(s); }
                    row += (taken + 3) / 4;
                }
                group++;
            }
            foreach (EnemySpawn s in slice) if (!columns.Contains(s)) columns.Add(s);
            for (int i = 0; i < columns.Count; i++) army[packet.FirstSpawn + i] = columns[i];
        }
    }

    static int[] ActiveRoutes(int wave, int players) {
        var routes = new List<int>();
        for (int route = 0; route < CanyonTerrain.RouteCount; route++) if (CanyonTerrain.IsRouteActive(route, wave)) routes.Add(route);
        return routes.ToArray();
    }
    /// <summary>
    /// A garrison site id for each spawn that assaults a forward outpost, else -1. Wave 12 turns every Ossuary Giant and
    /// Death Knight on the garrisons; other waves send players × (1 + wave / 10) orcs and trolls outside the columns to each
    /// open site, spread evenly over the schedule and dealt round the sites in turn.
    /// </summary>
    public static int[] GarrisonAssignments(int wave, int players, EnemySpawn[] spawns) {
        int[] sites = new int[spawns.Length]; Array.Fill(sites, -1);
        var open = new List<int>();
        for (int id = 0; id < GarrisonLayout.SiteCount; id++) if (wave >= GarrisonLayout.UnlockWave(id)) open.Add(id);
        Predicate<EnemySpawn> raider = wave == 12 ? s => s.Kind == EnemyKind.SkeletonGiant || s.Kind == EnemyKind.DeathKnight
            : s => (s.Kind == EnemyKind.Orc || s.Kind == EnemyKind.Troll) && s.MarchGroup < 0;
        int eligible = Array.FindAll(spawns, raider).Length;
        int wanted = wave == 12 ? eligible : Mathf.Min(eligible, open.Count * Mathf.Clamp(players, 1, 4) * (1 + wave / 10));
        for (int i = 0, seen = 0, given = 0; i < spawns.Length && given < wanted; i++) {
            if (!raider(spawns[i])) continue;
            int k = seen++;
            if ((k + 1) * wanted / eligible > k * wanted / eligible) sites[i] = open[given++ % open.Count];
        }
        return sites;
    }
    /// <summary>Every second wolf or skitterer on the main roads leaves them to hunt down the valley; column ranks keep their orders.</summary>
    public static bool[] CritterFlankIndices(int wave, int players, EnemySpawn[] composition, int[] routes) {
        bool[] flank = new bool[composition.Length];
        if (!HasCritterFlanks(wave)) return flank;
        for (int i = 0, seen = 0; i < composition.Length; i++)
            if ((composition[i].Kind == EnemyKind.Wolf || composition[i].Kind == EnemyKind.Skitterer) && composition[i].MarchGroup < 0 && routes[i] < 4)
                flank[i] = seen++ % 2 == 1;
        return flank;
    }
    /// <summary>From wave 3, whenever the roster holds wolves or skitterers.</summary>
    public static bool HasCritterFlanks(int wave) => wave >= 3 && Array.Exists(PlanOf(wave).Roster, e => e.Kind == EnemyKind.Wolf || e.Kind == EnemyKind.Skitterer);
    static bool HasRangedArmy(int wave) => PlanOf(wave).Orders.Contains("ranged");
    static int OrcAirshipCount(int wave) => Engines(wave, EnemyKind.OrcAirship);
    static int TimberSiegeCount(int wave) => Engines(wave, EnemyKind.TimberSiegeTank);
    static string FlankThreatHint(int wave) => HasCritterFlanks(wave) ? " | CRITTER FLANKS: wolf and skitterer packs leave the main roads to hunt down the valley along the GOLD trails; keep a rear guard" : "";
    static string MarchingHint(int wave) =>
        (PlanOf(wave).Orders.Contains("march") ? " | MARCHING ASSAULT: two ranks of orcs shield each warlord in a column down a main road, shamans at its rear; break the front ranks to reach the boss" : "")
        + (PlanOf(wave).Orders.Contains("blight") ? " | BLIGHT ASSAULT: Phalanx ranks escort blight hurlers in columns down the main roads; reach the hurlers before their barrage" : "");
    static string RangedArmyHint(int wave) =>
        (HasRangedArmy(wave) ? " | RANGED ARMY: skeleton screens shield drawn-bow archers in columns on the main roads while shamans heal the line; break the screens or out-range the archers" : "")
        + (Engines(wave, EnemyKind.OrcCatapult) > 0 ? " | ORC CATAPULTS: " + Engines(wave, EnemyKind.OrcCatapult) + " stone-throwers lob boulders at posts and forts from the main roads; strike them during the marked wind-up" : "");

    /// <summary>
    /// Degrees: 0 lies back along the ground, 90 stands upright. Loaded (phase 1) the arm is winched from 20° down to 5°
    /// over the 2.2 s wind-up that ends at ChannelUntil, the release; it then whips up to the crossbar at 105° in 0.3 s,
    /// where the stone leaves the cup, and sinks back to rest at 20° over 1.2 s.
    /// </summary>
    public static float OrcCatapultArmAngle(EnemyState enemy, float elapsed) {
        float since = elapsed - enemy.ChannelUntil;
        if (enemy.CreaturePhase == 1 && since < 0f) return Mathf.Lerp(20f, 5f, Mathf.Clamp01(1f + since / 2.2f));
        if (enemy.ChannelUntil <= 0f || since < 0f || since >= 1.5f) return 20f;
        return since < .3f ? Mathf.Lerp(5f, 105f, since / .3f) : Mathf.Lerp(105f, 20f, (since - .3f) / 1.2f);
    }
    /// <summary>The arm turns on an axle 1.2 m up and 0.4 m behind the engine's centre; the cup sits 2.6 m out along it.</summary>
    public static Vector3 OrcCatapultCup(Vector3 position, float facing, float scale, float armAngle) {
        float a = armAngle * Mathf.Deg2Rad;
        return position + Quaternion.Euler(0f, facing, 0f) * new Vector3(0f, 1.2f + Mathf.Sin(a) * 2.6f, -.4f - Mathf.Cos(a) * 2.6f) * scale;
    }
    // The shots below leave exactly from `from` and land exactly on `to`: 4t(1 − t) is zero at both ends.
    /// <summary>A high lob: the stone rises 30% of the distance, 4–14 m.</summary>
    public static Vector3 OrcCatapultStonePosition(Vector3 from, Vector3 to, float t) => Arc(from, to, t, Mathf.Clamp(Vector3.Distance(from, to) * .3f, 4f, 14f));
    /// <summary>Rises `launch` metres at mid-flight, so the arrow's heading is (to − from) + up · 4 · launch · (1 − 2t).</summary>
    public static Vector3 RangerArrowPoint(Vector3 from, Vector3 to, float launch, float t) => Arc(from, to, t, launch);
    /// <summary>A flat cannon arc: the shell rises 15% of the distance, 1.5–6 m.</summary>
    public static Vector3 TimberSiegeShellPosition(Vector3 from, Vector3 to, float t) => Arc(from, to, t, Mathf.Clamp(Vector3.Distance(from, to) * .15f, 1.5f, 6f));
    /// <summary>A shell dropped from the airship's guns: level at launch, it falls with t² while it crosses the ground evenly.</summary>
    public static Vector3 WarAirshipShellPosition(Vector3 from, Vector3 to, float t) {
        t = Mathf.Clamp01(t);
        Vector3 p = Vector3.Lerp(from, to, t); p.y = from.y + (to.y - from.y) * t * t;
        return p;
    }
    static Vector3 Arc(Vector3 from, Vector3 to, float t, float height) { t = Mathf.Clamp01(t); return Vector3.Lerp(from, to, t) + Vector3.up * (4f * t * (1f - t) * height); }
    /// <summary>War airships cruise 10 m above the ground, never below 15 m.</summary>
    public static float WarAirshipAltitude(CanyonTerrain map, Vector3 position) => Mathf.Max(15f, map.GroundHeight(position) + 10f);
    /// <summary>
    /// From the spawn to each garrison site open by this wave, nearest next, then to the Stone Seal, at cruise altitude
    /// with a point every 8 m or less.
    /// </summary>
    public static Vector3[] WarAirshipApproach(CanyonTerrain map, int wave, Vector3 spawn) {
        var forts = new List<Vector3>();
        for (int id = 0; id < GarrisonLayout.SiteCount; id++) if (wave >= GarrisonLayout.UnlockWave(id)) forts.Add(map.GarrisonPosition(id));
        var path = new List<Vector3> { spawn };
        while (true) {
            Vector3 from = path[path.Count - 1];
            forts.Sort((a, b) => FlatSqr(from, a).CompareTo(FlatSqr(from, b)));
            Vector3 to = forts.Count > 0 ? forts[0] : map.BarrierPosition;
            int steps = Mathf.Max(1, Mathf.CeilToInt(FlatDistance(from, to) / 8f));
            for (int s = 1; s <= steps; s++) { Vector3 p = Vector3.Lerp(from, to, s / (float)steps); p.y = WarAirshipAltitude(map, p); path.Add(p); }
            if (forts.Count == 0) return path.ToArray();
            forts.RemoveAt(0);
        }
    }
    /// <summary>On its head-on run (Charging) the war airship fires its bow cannon; once it circles it fires broadsides.</summary>
    public static bool WarAirshipBombard(EnemyState enemy) => enemy.Charging;
    /// <summary>
    /// The bow cannon's one mark is the locked TelegraphPosition. A broadside's three marks (0–2) lie 6 m apart along the
    /// hull heading locked in AttackFacing, centred on TelegraphPosition. Marks sit on the ground.
    /// </summary>
    public static Vector3 WarAirshipMark(EnemyState enemy, int mark, CanyonTerrain map) {
        Vector3 p = enemy.TelegraphPosition;
        if (!WarAirshipBombard(enemy)) p += Quaternion.Euler(0f, enemy.AttackFacing, 0f) * Vector3.forward * ((mark - 1) * 6f);
        p.y = map.GroundHeight(p);
        return p;
    }
    /// <summary>
    /// A living Phalanx holds its shield canopy up unless it is stunned, striking (AttackUntil) or has its weak point
    /// exposed (WeakpointUntil).
    /// </summary>
    public static bool PhalanxCanopyActive(EnemyState enemy, float elapsed) => enemy.Kind == EnemyKind.Phalanx && enemy.Alive
        && enemy.StunnedUntil <= elapsed && enemy.AttackUntil <= elapsed && enemy.WeakpointUntil <= elapsed;
}
}
