using System;
using System.Collections.Generic;
using UnityEngine;
namespace Pritanor {
/// <summary>Wave planning: rosters, routes, arrangements, hints, and the ballistic paths of siege engines and airships.</summary>
public sealed partial class BattleSimulation {
    private sealed class Entry { public EnemyKind Kind; }

    static readonly string[] Clues = new string[25];

    static int[] SoloCounts(int wave, int players) { throw new NotImplementedException(); }
    static Entry[] WaveEntries(int wave) { throw new NotImplementedException(); }
    static float PartyPressure(int wave, int players) { throw new NotImplementedException(); }
    static void AddOrcAirships(List<EnemySpawn> army, int wave) { throw new NotImplementedException(); }
    static void AddOrcCatapults(List<EnemySpawn> army, int wave) { throw new NotImplementedException(); }
    static void AddTimberSiegeTanks(List<EnemySpawn> army, int wave) { throw new NotImplementedException(); }
    static void ArrangeBlightAssaults(List<EnemySpawn> army, int wave, int players) { throw new NotImplementedException(); }
    static void ArrangeMarchingAssaults(List<EnemySpawn> army, int wave, int players) { throw new NotImplementedException(); }
    static void ArrangeRangedArmyScreens(List<EnemySpawn> army, int wave, int players) { throw new NotImplementedException(); }
    static void ArrangeUndeadAssault(List<EnemySpawn> army, int wave, int players) { throw new NotImplementedException(); }
    static int[] ActiveRoutes(int wave, int players) { throw new NotImplementedException(); }
    public static int[] GarrisonAssignments(int wave, int players, EnemySpawn[] spawns) { throw new NotImplementedException(); }
    public static bool[] CritterFlankIndices(int wave, int players, EnemySpawn[] composition, int[] routes) { throw new NotImplementedException(); }
    public static bool HasCritterFlanks(int wave) { throw new NotImplementedException(); }
    static bool HasRangedArmy(int wave) { throw new NotImplementedException(); }
    static int OrcAirshipCount(int wave) { throw new NotImplementedException(); }
    static int TimberSiegeCount(int wave) { throw new NotImplementedException(); }
    static string FlankThreatHint(int wave) { throw new NotImplementedException(); }
    static string MarchingHint(int wave) { throw new NotImplementedException(); }
    static string RangedArmyHint(int wave) { throw new NotImplementedException(); }

    public static float OrcCatapultArmAngle(EnemyState enemy, float elapsed) { throw new NotImplementedException(); }
    public static Vector3 OrcCatapultCup(Vector3 position, float facing, float armAngle, float scale) { throw new NotImplementedException(); }
    public static Vector3 OrcCatapultStonePosition(Vector3 from, Vector3 to, float t) { throw new NotImplementedException(); }
    public static Vector3 RangerArrowPoint(Vector3 from, Vector3 to, float launch, float t) { throw new NotImplementedException(); }
    public static Vector3 TimberSiegeShellPosition(Vector3 from, Vector3 to, float t) { throw new NotImplementedException(); }
    public static Vector3 WarAirshipShellPosition(Vector3 from, Vector3 to, float t) { throw new NotImplementedException(); }
    public static float WarAirshipAltitude(CanyonTerrain map, Vector3 position) { throw new NotImplementedException(); }
    public static Vector3[] WarAirshipApproach(CanyonTerrain map, int wave, Vector3 spawn) { throw new NotImplementedException(); }
    public static bool WarAirshipBombard(EnemyState enemy) { throw new NotImplementedException(); }
    public static Vector3 WarAirshipMark(EnemyState enemy, int wave, CanyonTerrain map) { throw new NotImplementedException(); }
    public static bool PhalanxCanopyActive(EnemyState enemy, float elapsed) { throw new NotImplementedException(); }
}
}
