/*
 * Lays out the garrison spurs, the two mountain passes, the volcano landmark and the choice of
 * blighted materials for the canyon terrain. DefineGarrisonRoutes smooths each garrison's control
 * points into a spur and records its x/z bounds and a choke index. GarrisonSpurDistance,
 * CompleteGarrisonRoutes and BuildGarrisonScenery all read those arrays, so DefineGarrisonRoutes
 * has to run before any of them. Spur distance then drives the clearance test, the wave unlock
 * test and the flattening of terrain height. BuildMountainPass swaps in a fixed-seed random and
 * restores the old one afterwards, so each pass gets the same cliffs and trees on every build.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Pritanor
{
    public sealed partial class CanyonTerrain : MonoBehaviour
    {
        public bool BarrierBroken { get; private set; }
        public IReadOnlyList<CaveSpawnAnchor> CaveSpawnAnchors => caveSpawnAnchors;

        void DefineGarrisonRoutes()
        {
            // One control array per garrison id: ids 0 and 1 follow the mountain passes, 2 and 3
            // leave the cave forecourts, and 4 and 5 start at the far south, where
            // BuildGarrisonScenery adds mines. controls[id] is read for every id below
            // GarrisonCount, so that count cannot exceed six here.
            Vector3[][] controls =
            {
                MountainPassControls(0), MountainPassControls(1),
                new[] { CaveForecourt(-156f, -166f), P(-146f, -148f), P(-141f, -133f), P(-142f, -113f), P(-132f, -98f), P(-120f, -75f) },
                new[] { CaveForecourt(156f, -176f), P(149f, -153f), P(148f, -133f), P(142f, -113f), P(132f, -98f), P(120f, -75f) },
                new[] { P(-94f, -248.5f), P(-96f, -233f), P(-94f, -216f), P(-84f, -194f), P(-91f, -175f), P(-106f, -157f), P(-119f, -142f) },
                new[] { P(94f, -249.5f), P(96f, -234f), P(94f, -216f), P(84f, -194f), P(91f, -175f), P(106f, -157f), P(120f, -141f) }
            };
            garrisonSpurs = new Vector3[GarrisonCount][];
            // Paths stay null until CompleteGarrisonRoutes drapes the spurs and joins them to the
            // main routes.
            garrisonPaths = null;
            garrisonSpurBounds = new Rect[GarrisonCount];
            garrisonChokeIndices = new int[GarrisonCount];
            for (int id = 0; id < GarrisonCount; id++)
            {
                // Ids 2 and 3 get spurs that splice onto their join route and loop out along the
                // river side; every other spur is only smoothed.
                Vector3[] spur = id == 2 || id == 3 ? RiverwatchSpur(id, controls[id]) : Smooth(controls[id]);
                garrisonSpurs[id] = spur;
                Vector3 min = spur[0], max = spur[0];
                foreach (Vector3 point in spur)
                {
                    min = Vector3.Min(min, point);
                    max = Vector3.Max(max, point);
                }
                // The Rect holds x/z bounds, so its y fields carry world z; GarrisonSpurDistance
                // reads them for its early rejection.
                garrisonSpurBounds[id] = Rect.MinMaxRect(min.x, min.z, max.x, max.z);
                // The choke is the spur point nearest a spot seven units inward from the garrison
                // site; later code uses it to split the spur into before and after the fort.
                garrisonChokeIndices[id] = NearestIndex(
                    spur, garrisonSites[id] + GarrisonInward(id) * 7f);
            }
        }
        /// <summary>
        /// Smooths the cave controls, then moves the last point onto the nearest join-route vertex.
        /// It copies route vertices up to the one nearest (±120, -34), appends a smoothed
        /// river-side bend and snaps the end back onto the route. If the crossing index is not past
        /// the junction, no route vertices are copied.
        /// </summary>
        Vector3[] RiverwatchSpur(int id, Vector3[] caveControls)
        {
            // -1 mirrors the river-side points to negative x for id 2; id 3 keeps positive x.
            int direction = id == 2 ? -1 : 1;
            int joinRoute = GarrisonJoinRoute(id);
            List<Vector3> points = new List<Vector3>(Smooth(caveControls));
            int junction = NearestIndex(Routes[joinRoute], points[points.Count - 1]);
            int crossing = NearestIndex(Routes[joinRoute], P(direction * 120, -34f));
            points[points.Count - 1] = Routes[joinRoute][junction];
            for (int i = junction + 1; i <= crossing; i++) points.Add(Routes[joinRoute][i]);
            var riverSide = Smooth(new[] {
                Routes[joinRoute][crossing], P(direction * 130, -27f), P(direction * 132, -17f),
                P(direction * 132, 2f), P(direction * 130, 18f), P(direction * 118, 35f) });
            // Index 0 of the bend was built from the crossing vertex already added above, so it is
            // skipped.
            for (int i = 1; i < riverSide.Length; i++) points.Add(riverSide[i]);
            // Snapping the last point to a real route vertex gives CompleteGarrisonRoutes an exact
            // end point to join at.
            points[points.Count - 1] = Routes[joinRoute][NearestIndex(Routes[joinRoute], P(direction * 118, 35f))];
            return points.ToArray();
        }
        void CompleteGarrisonRoutes()
        {
            garrisonPaths = new Vector3[GarrisonCount][];
            for (int id = 0; id < GarrisonCount; id++)
            {
                // points is the array stored in garrisonSpurs, so the height draping below changes
                // the spurs that every later distance and scenery call reads.
                Vector3[] points = garrisonSpurs[id];
                for (int i = 0; i < points.Length; i++)
                {
                    // Each point sits 0.06 above the ground under it.
                    Vector3 p = points[i]; p.y = GroundHeight(p) + 0.06f; points[i] = p;
                }
                int joinRoute = GarrisonJoinRoute(id);
                garrisonPaths[id] = JoinRoute(points, Routes[joinRoute], points[points.Length - 1]);
            }
        }
        /// <summary>
        /// Returns the x/z distance from point to the nearest spur segment, or float.MaxValue when
        /// no spurs exist yet or the point lies more than 42 units outside the spur's bounds. With
        /// afterFort set, it tests only the segments past the choke index.
        /// </summary>
        float GarrisonSpurDistance(Vector3 point, int id, bool afterFort = false)
        {
            if (garrisonSpurs == null) return float.MaxValue;
            Rect bounds = garrisonSpurBounds[id];
            if (point.x < bounds.xMin - 42f || point.x > bounds.xMax + 42f ||
                point.z < bounds.yMin - 42f || point.z > bounds.yMax + 42f)
                return float.MaxValue;
            Vector3[] points = garrisonSpurs[id];
            float best = float.MaxValue;
            // Starting at choke+1 makes the first segment run from the choke point onward. If the
            // choke is the last point, the loop does not run and the result is the root of
            // float.MaxValue.
            for (int i = afterFort ? garrisonChokeIndices[id] + 1 : 1; i < points.Length; i++)
            {
                Vector2 a = new Vector2(points[i - 1].x, points[i - 1].z);
                Vector2 segment = new Vector2(points[i].x, points[i].z) - a;
                Vector2 p = new Vector2(point.x, point.z);
                // The projection is clamped to the segment, and a zero-length segment is treated
                // as its start point. For a=(0,0), segment=(10,0) and p=(4,3), t is 0.4 and the
                // distance is 3. For p=(15,0), t clamps to 1 and the distance is 5.
                float t = segment.sqrMagnitude < 0.0001f ? 0f :
                    Mathf.Clamp01(Vector2.Dot(p - a, segment) / segment.sqrMagnitude);
                best = Mathf.Min(best, (p - a - segment * t).sqrMagnitude);
            }
            return Mathf.Sqrt(best);
        }
        /// <summary>
        /// Returns true when the point is within 24+extra of any garrison site, 14+extra of its
        /// ridge, or 7+extra of its spur. Placement code passes an object's radius as extra.
        /// </summary>
        bool NearGarrisonClearance(Vector3 point, float extra = 0f)
        {
            for (int id = 0; id < GarrisonCount; id++)
            {
                if (FlatDistance(point, garrisonSites[id]) < 24f + extra ||
                    FlatDistance(point, GarrisonRidge(id)) < 14f + extra ||
                    GarrisonSpurDistance(point, id) < 7f + extra) return true;
            }
            return false;
        }
        /// <summary>
        /// Only garrisons whose unlock wave has been reached count. They claim wider ground than
        /// the clearance test (30, 17, 12), but only the spur stretch past the fort.
        /// </summary>
        bool GarrisonGroundUnlocked(Vector3 point, int wave)
        {
            for (int id = 0; id < GarrisonCount; id++)
            {
                if (wave < GarrisonUnlockWave(id)) continue;
                if (FlatDistance(point, garrisonSites[id]) <= 30f ||
                    FlatDistance(point, GarrisonRidge(id)) <= 17f ||
                    GarrisonSpurDistance(point, id, true) <= 12f) return true;
            }
            return false;
        }
        /// <summary>
        /// Scales the height by a factor for each garrison: 0 within 11.5 of the site and 1 beyond
        /// 19, and 0 within 4.6 of the spur and 1 beyond 10. At 15.25 from a site, InverseLerp
        /// gives 0.5 and SmoothStep keeps 0.5, so the height halves. The factors multiply, so
        /// garrisons that overlap flatten further.
        /// </summary>
        float GarrisonTerrainHeight(Vector3 point, float height)
        {
            for (int id = 0; id < GarrisonCount; id++)
            {
                float fort = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(
                    11.5f, 19f, FlatDistance(point, garrisonSites[id])));
                float spur = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(
                    4.6f, 10f, GarrisonSpurDistance(point, id)));
                height *= Mathf.Min(fort, spur);
            }
            return height;
        }
        void BuildGarrisonScenery(Group terrain, Group trails)
        {
            for (int id = 0; id < GarrisonCount; id++)
            {
                var spur = garrisonSpurs[id];
                // The trail index follows on after the main routes, one per garrison.
                WornTrail(trails, spur, RouteCount + id);
                Vector3 site = GarrisonPosition(id), choke = spur[garrisonChokeIndices[id]];
                // The direction at the choke comes from its neighbours, with indices clamped so a
                // choke at either end still has two points to use.
                Vector3 ahead = (spur[Mathf.Min(spur.Length - 1, garrisonChokeIndices[id] + 1)] -
                                 spur[Mathf.Max(0, garrisonChokeIndices[id] - 1)]).normalized;
                ahead.y = 0f; ahead.Normalize();
                Vector3 lateral = Vector3.Cross(Vector3.up, ahead);
                // Places two rock pillars on each side behind the choke. Rung 0 is 10 back and 9.3
                // out, rung 1 is 14.3 back and 10.6 out.
                for (int side = -1; side <= 1; side += 2)
                {
                    for (int rung = 0; rung < 2; rung++)
                    {
                        Vector3 p = choke - ahead * (10f + rung * 4.3f) +
                                    lateral * (side * (9.3f + rung * 1.3f));
                        p.y = GroundHeight(p);
                        // A pillar is dropped rather than moved when it would land on the main
                        // road, the river, a garrison footprint or the spur itself.
                        if (MainRoadDistance(p) < 8f || RiverDistance(p) < 11f ||
                            GarrisonFootprintBlocked(p, 4f) || GarrisonSpurDistance(p, id) < 6f) continue;
                        Rock(terrain, rung == 0 ? "stone" : "stoneDark", p,
                             rung == 0 ? 2.8f : 3.1f, rung == 0 ? 3.9f : 5.4f, 7);
                        // The moss cap rises 3.8 or 5.3, just under the 3.9 or 5.4 height of the
                        // rock below it.
                        Rock(terrain, "moss", p + Vector3.up * (rung == 0 ? 3.8f : 5.3f),
                             rung == 0 ? 2f : 2.2f, 0.3f, 6);
                    }
                }
                // Four paving stones sit at the ±3.4 corners around the garrison position.
                for (int a = -1; a <= 1; a += 2)
                    for (int b = -1; b <= 1; b += 2)
                        Box(trails, "roadStone", site + new Vector3(a * 3.4f, 0.075f, b * 3.4f),
                            new Vector3(0.65f, 0.12f, 0.65f), 0f);
                if (id >= 4) BuildGarrisonMine(terrain, id);
            }
        }
        void BuildGarrisonMine(Group terrain, int id)
        {
            // Vector3.forward is +z, so the mouth sits 8.5 units south of the spur's first point.
            // The back rock, the blight panel and the obstacle are placed further south still.
            Vector3 mouth = garrisonSpurs[id][0] - Vector3.forward * 8.5f;
            mouth.y = GroundHeight(mouth);
            Rock(terrain, "stoneDark", mouth - Vector3.forward * 7f, 7.2f, 10.5f, 8);
            foreach (int side in new[] { -1, 1 })
            {
                Rock(terrain, "stone", mouth + new Vector3(side * 5.3f, 0f, -1f), 2.8f, 6.4f, 7);
                Box(terrain, "wood", mouth + new Vector3(side * 3.3f, 2.4f, 0f),
                    new Vector3(0.7f, 4.8f, 1.1f), 0f);
                Box(terrain, "oldBone", mouth + new Vector3(side * 4.2f, 1.8f, 1.4f),
                    new Vector3(0.25f, 1.5f, 0.25f), side * 18);
            }
            Box(terrain, "woodLight", mouth + Vector3.up * 4.9f, new Vector3(7.3f, 0.9f, 1.2f), 0f);
            Box(terrain, "caveBlight", mouth + new Vector3(0, 2.25f, -2.4f), new Vector3(6f, 4.5f, 0.2f), 0f);
            for (int side = -1; side <= 1; side += 2)
                Box(terrain, "wood", mouth + new Vector3(side * 1.4f, .1f, 2.2f), new Vector3(.18f, .18f, 8.6f), 0f);
            // One obstacle of radius 7, rising 10 above the mouth, covers the mine so placement
            // code keeps other objects out of it.
            obstacles.Add(new PlacementObstacle {
                Position = mouth - Vector3.forward * 3f, Radius = 7f, Top = mouth.y + 10f, Tree = true });
        }
        void BuildGarrisonApproaches(Group group)
        {
            var spawns = BattleSimulation.RankedComposition(currentWave, forecastPlayers);
            int[] assignments = BattleSimulation.GarrisonAssignments(currentWave, forecastPlayers, spawns);
            int[] counts = new int[GarrisonCount];
            // Assignment ids outside 0..GarrisonCount-1 are ignored when counting attackers per
            // garrison.
            foreach (int id in assignments) if (id >= 0 && id < GarrisonCount) counts[id]++;
            for (int id = 0; id < GarrisonCount; id++)
            {
                if (counts[id] == 0) continue;
                Vector3[] points = GarrisonApproach(id, currentWave);
                // A garrison with no attackers, or an approach of fewer than two points, gets no
                // drawing.
                if (points.Length < 2) continue;
                Ribbon(group["routeDim"], points, 0.8f, 0.19f);
                Ribbon(group["cyan"], points, 0.2f, 0.215f);
                // An arrow every fifth point from index 2, aimed along its two neighbours. The
                // bound Length-1 keeps i+1 inside the array.
                for (int i = 2; i < points.Length - 1; i += 5)
                    FlowArrow(group["cyan"], points[i] + Vector3.up * .25f,
                        (points[i + 1] - points[i - 1]).normalized, .86f);
                Ring(group["goldGlow"], points[0] + Vector3.up * .25f, 3.5f, 3.13f, 32);
                // The label names the garrison and its attacker count, and calls ids 0 and 1 a
                // mountain pass and the rest a side canyon.
                PlanningText("Garrison ingress " + id,
                    points[0] + Vector3.up * 5.5f, garrisonNames[id].ToUpperInvariant() +
                    " APPROACH\n" + counts[id] + " attackers · " +
                    (id < 2 ? "Mountain pass" : "Side canyon"), new Color(.97f, .78f, .37f), null);
            }
        }
        /// <summary>
        /// Both passes share one east-side template mirrored on x (side 0 is negated to the west),
        /// followed by a tail of points for that side.
        /// </summary>
        static Vector3[][] CreateMountainPasses()
        {
            var passes = new Vector3[2][];
            for (int side = 0; side < 2; side++)
            {
                float direction = side == 0 ? -1f : 1f;
                var points = new List<Vector3>();
                foreach (Vector3 p in new[] {
                        P(154f, -204f), P(176f, -200f), P(192f, -183f), P(204f, -156f),
                        P(211f, -130f), P(213f, -103f), P(210f, -78f), P(211f, -51f),
                        P(214f, -23f), P(207f, 7f), P(194f, 28f), P(180f, 43f), P(164f, 39f) })
                    points.Add(new Vector3(direction * p.x, p.y, p.z));
                points.AddRange(side == 0 ? new[] {
                    P(-149f,45f),P(-145f,56f),P(-135f,66f),P(-117f,75f),P(-104f,73f),P(-94f,63f),
                    P(-81f,60f),P(-77f,68f),P(-75f,78f),P(-64f,90f),P(-48f,93f)} : new[] {
                    P(148f,47f),P(145f,59f),P(132f,73f),P(114f,80f),P(103f,73f),P(95f,53f),
                    P(85f,55f),P(84f,64f),P(80f,80f),P(68f,90f),P(47f,94f)});
                passes[side] = points.ToArray();
            }
            return passes;
        }
        static Vector3[] MountainPassControls(int watch) { return mountainControls[watch]; }
        /// <summary>
        /// Flat distance from p to a polyline: y is zeroed and each segment projection is clamped.
        /// The Max guard keeps a zero-length segment from dividing by zero.
        /// </summary>
        static float PassDistance(Vector3 p, Vector3[] points)
        {
            float best = float.MaxValue; p.y = 0f;
            for (int i = 1; i < points.Length; i++)
            {
                Vector3 a = points[i - 1], ab = points[i] - a; a.y = ab.y = 0f;
                Vector3 projected = a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / Mathf.Max(0.0001f, ab.sqrMagnitude));
                best = Mathf.Min(best, (projected - p).sqrMagnitude);
            }
            return Mathf.Sqrt(best);
        }
        /// <summary>
        /// Width runs from 8 to 16: bend is sin mapped to 0..1 and then squared. When sin is 0,
        /// bend is .5 and the width is 10. The phase differs by sign of x, so the two passes widen
        /// at different z.
        /// </summary>
        static float MountainPassFloorWidth(Vector3 point)
        {
            float offset = point.x < 0f ? .8f : 3.4f;
            float bend = .5f + .5f * Mathf.Sin(point.z * .047f + offset);
            return 8f + 8f * bend * bend;
        }
        static bool MountainPassGround(Vector3 point)
        {
            // Pass ground is capped at |x| 236 and pulled half a unit in from the floor width.
            return Mathf.Abs(point.x) <= 236f &&
                   NearMountainPass(point, MountainPassFloorWidth(point) - .5f);
        }
        void BuildMountainPass(Group g, int watch)
        {
            System.Random original = random;
            // The seed depends only on watch, so each pass rebuilds identically; finally puts back
            // the shared random even if building throws.
            random = new System.Random(91841 + watch);
            try
            {
                Vector3[] pass = mountainLines[watch];
                int count = 0;
                foreach (float z in new[] { -171f, -133f, -92f, -48f, -5f, 29f })
                {
                    // The search keeps nearest between 1 and Length-2, so nearest-1 and nearest+1
                    // below are valid indices.
                    int nearest = 1;
                    for (int i = 2; i < pass.Length - 1; i++)
                        if (Mathf.Abs(pass[i].z - z) < Mathf.Abs(pass[nearest].z - z)) nearest = i;
                    Vector3 along = (pass[nearest + 1] - pass[nearest - 1]).normalized;
                    Vector3 lateral = new Vector3(-along.z, 0f, along.x);
                    for (int mountain = -1; mountain <= 1; mountain += 2)
                    {
                        float offset = MountainPassFloorWidth(pass[nearest]) + Range(13f, 19f);
                        Vector3 center = pass[nearest] + lateral * (mountain * offset);
                        float radius = Range(10f, 15f), height = Range(19f, 38f);
                        // The cap keeps radius*1.3 at least 9 units clear of the pass line. A
                        // center 25 away allows (25-9)/1.3 ≈ 12.3.
                        radius = Mathf.Min(radius, (PassDistance(center, pass) - 9f) / 1.3f);
                        if (Mathf.Abs(center.x) > 254f || center.z > 53f ||
                            NearGarrisonClearance(center, radius + 2f) || NearVolcanoFootprint(center, radius)) continue;
                        // The cliff base is sunk 9 below the ground but never below 0.
                        center.y = Mathf.Max(0f, GroundHeight(center) - 9f);
                        Cliff(g, center, radius, height, false);
                        // count rises only for cliffs actually placed, so outcrops alternate ahead
                        // and behind along the pass.
                        Vector3 outcrop = center + along * (count % 2 == 0 ? 6f : -6f);
                        outcrop.y = Mathf.Max(0f, GroundHeight(outcrop) - 5f);
                        Rock(g, "stoneDark", outcrop, radius * .88f, height * .42f, 8);
                        count++;
                    }
                }
                // Samples every seventh pass point and stops seven short of the end, so i±1 stays
                // valid.
                for (int i = 7; i < pass.Length - 7; i += 7)
                {
                    Vector3 along = (pass[i + 1] - pass[i - 1]); along.y = 0f; along.Normalize();
                    Vector3 lateral = new Vector3(-along.z, 0f, along.x);
                    for (int side = -1; side <= 1; side += 2)
                    {
                        Vector3 point = pass[i] + lateral * (side * Range(13f, 20f));
                        point.y = GroundHeight(point);
                        if (point.y < 4f || Mathf.Abs(point.x) > 238f ||
                            DistanceToRoutes(point) < 8f || NearGarrisonClearance(point, 1f)) continue;
                        // Every third sampled index gets a rock. Otherwise the point gets a pine
                        // north of z -100 and a dead tree south of it.
                        if (i % 3 == 0) Rock(g, "stone", point, 1.1f, 1.4f, 6);
                        else if (point.z > -100f) Pine(g, point, Range(4.5f, 6f));
                        else DeadTree(g, point, Range(3.5f, 5f));
                    }
                }
            }
            finally { random = original; }
        }

        /// <summary>
        /// The radii 36, 10.7 and 3.6 match the obstacles BuildVolcano registers, widened by
        /// margin.
        /// </summary>
        bool NearVolcanoFootprint(Vector3 point, float margin = 0f)
        {
            if (FlatDistance(point, VolcanoCenter) < 36f + margin) return true;
            foreach (Vector3 lake in VolcanoLandmark.Lakes)
                if (FlatDistance(point, VolcanoCenter + lake) < 10.7f + margin) return true;
            foreach (Vector3 bank in VolcanoLandmark.FlowBanks)
                if (FlatDistance(point, VolcanoCenter + bank) < 3.6f + margin) return true;
            return false;
        }
        void BuildVolcano()
        {
            var root = new GameObject("Blackcrown volcano and molten lakes");
            root.transform.SetParent(contentRoot.transform, false);
            root.transform.localPosition = VolcanoCenter;
            var landmark = root.AddComponent<VolcanoLandmark>(); landmark.Initialize();
            surfaces.Add(landmark.Collision);
            // The cone obstacle rises 49 above the volcano center, while the lake and flow
            // obstacles reach height 2.
            obstacles.Add(new PlacementObstacle { Position = VolcanoCenter, Radius = 36f, Top = VolcanoCenter.y + 49f, Tree = true });
            foreach (Vector3 lake in VolcanoLandmark.Lakes)
                obstacles.Add(new PlacementObstacle { Position = VolcanoCenter + lake, Radius = 10.7f, Top = 2f, Tree = true });
            foreach (Vector3 bank in VolcanoLandmark.FlowBanks)
                obstacles.Add(new PlacementObstacle { Position = VolcanoCenter + bank, Radius = 3.6f, Top = 2f, Tree = true });
        }
        /// <summary>
        /// Corruption is 0 for z at or above 95 and reaches 1 at z -195. At z -50 it is 145/290 =
        /// 0.5.
        /// </summary>
        static float Corruption(Vector3 p) { return Mathf.Clamp01((95f - p.z) / 290f); }
        static string CorruptedMaterial(string material, Vector3 p)
        {
            switch (material)
            {
                case "ground": case "meadow": case "leaves": case "autumn": case "groundLight":
                case "leavesLight": case "leavesYoung": case "moss": case "pine": case "wood": case "foam":
                case "road": case "grass": case "reeds": case "water": case "stone": case "pineLight":
                case "woodLight": case "riverBank": case "riverDeep": case "roadStone": case "stoneDark":
                case "trailDust": case "flowers": case "flowerRose": case "waterLight": case "stoneLight":
                case "trailEarth": case "trailVerge": case "roadEdge": case "trailJunction":
                case "trailJunctionSoft":
                    // Five bands: corruption below 0.2 keeps the plain material, and 1.0 would
                    // give band 5, which clamps to 4. At z -50, 0.5*5 floors to 2, so "road"
                    // becomes "road_blight2".
                    int band = Mathf.Clamp(Mathf.FloorToInt(Corruption(p) * 5f), 0, 4);
                    return band == 0 ? material : material + "_blight" + band;
                default: return material;
            }
        }
        /// <summary>
        /// A planar x/z projection skewed by height: each unit of y shifts u by .12 and v by .35,
        /// and dividing by 42 makes one UV unit span 42 world units.
        /// </summary>
        static Vector2 SurfaceUV(Vector3 p) { return new Vector2(p.x + p.y * .12f, p.z + p.y * .35f) / 42f; }
    }
}
