/*
 * Builds the walking and flying routes used by canyon creatures, and the scenery they must avoid.
 * A seeded boulder scatter fills the ashland. A lazily built spatial index and a quarter-metre
 * clearance cache answer whether a ground point is walkable. These feed segment checks, a bounded
 * grid search and a layered valley search. Together they make one cached flank path per route and
 * wave, plus cached harpy cruise heights. ResetCreatureRoutes empties every cache and clears the
 * index-ready flag. Call it whenever the obstacles, roads or terrain that feed these caches
 * change.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Pritanor {
    public sealed partial class CanyonTerrain : MonoBehaviour {
        public IReadOnlyList<Vector3> RiverPath => river;
        public IReadOnlyList<Vector3> AshlandBoulders => ashlandBoulders;
        /// <summary>
        /// Returns the horizontal distance from p to the nearest point on the river polyline.
        /// Height is zeroed on both vectors, so only x and z count. Each leg is projected onto with
        /// a clamped parameter, and squared distances are compared. Only the winner is
        /// square-rooted. A null river reports float.MaxValue, meaning "infinitely far".
        /// </summary>
        public float RiverSurfaceDistance(Vector3 p) {
            if (river == null) return float.MaxValue;
            float best = float.MaxValue;
            for (int i = 1; i < river.Length; i++) {
                var direction = river[i] - river[i - 1]; var offset = p - river[i - 1];
                direction.y = offset.y = 0;
                // Clamping t to 0..1 keeps the nearest point on the leg itself. The 0.001 floor
                // avoids dividing by zero on repeated river points.
                float t = Mathf.Clamp01(Vector3.Dot(offset, direction) / Mathf.Max(0.001f, direction.sqrMagnitude));
                best = Mathf.Min(best, (offset - direction * t).sqrMagnitude);
            }
            return Mathf.Sqrt(best);
        }
        /// <summary>
        /// A spot is clear only if all three tests pass: away from garrison clearance, outside the
        /// volcano footprint, and more than radius + 2 from every slot.
        /// </summary>
        public bool SceneryClear(Vector3 p, float radius) {
            return !NearGarrisonClearance(p, radius) && !NearVolcanoFootprint(p, radius) && DistanceToSlots(p) > radius + 2;
        }
        /// <summary>
        /// Places up to 55 boulder clusters in the southern band from z -213 to -119, with at most
        /// 150 tries. Each accepted boulder is a dark base rock with a smaller light rock on top,
        /// plus up to five pebbles. Only boulder centres go into ashlandBoulders. Pebbles are not
        /// recorded.
        /// </summary>
        void BuildAshlandScatter(Group terrain) {
            ashlandBoulders.Clear();
            // The shared generator is swapped for a fixed seed, so the scatter comes out the same
            // on every build. The finally block restores the caller's generator, even if rock
            // building throws.
            var original = random;
            random = new System.Random(821639);
            try {
            for (int attempt = 0; attempt < 150 && ashlandBoulders.Count < 55; attempt++) {
                var stone = new Vector3(Range(-202, 202), 0, Range(-213, -119));
                float size = Range(1.2f, 2.6f);
                if (!SceneryClear(stone, size + 1.5f) ||
                    DistanceToRoutes(stone) < size + 10 || NearMountainPass(stone, size + 10)) continue;
                stone.y = GroundHeight(stone);
                if (stone.y > 5) continue; // Never bury Heartbreak's platform or its approach rise inside terrain.
                Rock(terrain, "stoneDark", stone, size, Range(1.1f, 2.5f), 7);
                Rock(terrain, "stone", stone + Vector3.up * 0.55f, size * 0.66f, Range(.7f, 1.4f), 6);
                ashlandBoulders.Add(stone);
                // Pebbles sit 1 to 3 m beyond the boulder radius at random angles. Any pebble
                // within 8 m of a route or overlapping scenery is simply dropped, not retried.
                for (int i = 0; i < 5; i++) {
                    float angle = Range(0, Mathf.PI * 2);
                    var child = stone + new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)) * Range(size + 1, size + 3);
                    if (DistanceToRoutes(child) < 8 || !SceneryClear(child, 1)) continue;
                    child.y = GroundHeight(child);
                    Rock(terrain, "stoneDark", child, Range(.25f, .65f), Range(.12f, .24f), 5);
                }
            }
            } finally { random = original; }
        }
        void ResetCreatureRoutes() { wolfRoutes.Clear(); wolfHuntStarts.Clear(); critterRejoinSegments.Clear(); creatureObstacles.Clear(); creatureClearance.Clear(); harpyCruiseHeights.Clear(); creatureObstaclesReady = false; }
        /// <summary>
        /// Packs a signed grid cell into one int. For example, (3, -5) gives 303 * 1000 + 295 =
        /// 303295. CreatureCellPoint reverses this with /1000 and %1000. That round trip only holds
        /// while z + 300 stays within 0..999 and x + 300 is not negative.
        /// </summary>
        static int CreatureCell(int x, int z) { return (x + 300) * 1000 + z + 300; }
        static Vector3 CreatureCellPoint(int key) { return new Vector3((key / 1000 - 300) * CreatureGrid, 0, (key % 1000 - 300) * CreatureGrid); }
        /// <summary>
        /// Builds the bucket map once per reset. The ready flag is set before filling, so later
        /// calls return at once. Each obstacle is listed in every cell its radius + 0.75 square
        /// touches. Floor and ceil together add a cell of slack on each side. That padding lets
        /// CreatureGroundClear look in just the one cell nearest a point.
        /// </summary>
        void IndexCreatureObstacles() {
            if (creatureObstaclesReady) return;
            creatureObstaclesReady = true;
            // Two-metre cells preserve decks and routine roadside trees while rejecting the camp,
            // ash wall, boulders and the old billboard.
            foreach (var obstacle in obstacles) {
                // Obstacles with a top under 0.6 are never indexed, so creatures can walk over low
                // decks and kerbs.
                if (obstacle.Top < .6f) continue;
                float reach = obstacle.Radius + .75f;
                for (int x = Mathf.FloorToInt((obstacle.Position.x - reach) / CreatureGrid); x <= Mathf.CeilToInt((obstacle.Position.x + reach) / CreatureGrid); x++)
                    for (int z = Mathf.FloorToInt((obstacle.Position.z - reach) / CreatureGrid); z <= Mathf.CeilToInt((obstacle.Position.z + reach) / CreatureGrid); z++) {
                        int key = CreatureCell(x, z);
                        List<PlacementObstacle> cell;
                        if (!creatureObstacles.TryGetValue(key, out cell)) { cell = new List<PlacementObstacle>(); creatureObstacles.Add(key, cell); }
                        cell.Add(obstacle);
                    }
            }
        }
        /// <summary>
        /// Decides whether a creature may stand at a point. Cheap bounds come first: finite
        /// coordinates, z within -220..149, |x| within 160 unless on mountain-pass ground, and the
        /// garrison footprint with 0.5 margin. Then the cache is checked, then river distance, then
        /// nearby obstacles. Both river and obstacle results are cached.
        /// </summary>
        public bool CreatureGroundClear(Vector3 point) {
            if (!Finite(point) || point.z < -220 || point.z > 149 || (Mathf.Abs(point.x) > 160 && !MountainPassGround(point)) || GarrisonFootprintBlocked(point, .5f)) return false;
            // Keys snap to a quarter-metre lattice. For example, x 1.3 and z -2.1 round to 5 and
            // -8, giving (1005) * 3000 + 1192 = 3016192. The point is snapped to (1.25, -2.0)
            // before testing, so every query sharing a key gets the same answer.
            int clearanceKey = (Mathf.RoundToInt(point.x * 4) + 1000) * 3000 + Mathf.RoundToInt(point.z * 4) + 1200; bool cached;
            if (creatureClearance.TryGetValue(clearanceKey, out cached)) return cached;
            point.x = Mathf.Round(point.x * 4) * .25f; point.z = Mathf.Round(point.z * 4) * .25f;
            if (RiverDistance(point) < 6.2f) { creatureClearance[clearanceKey] = false; return false; }
            IndexCreatureObstacles();
            int key = CreatureCell(Mathf.RoundToInt(point.x / CreatureGrid), Mathf.RoundToInt(point.z / CreatureGrid));
            List<PlacementObstacle> nearby;
            if (creatureObstacles.TryGetValue(key, out nearby))
                foreach (var obstacle in nearby) {
                    float reach = obstacle.Radius + .5f;
                    // An obstacle blocks only if its top is more than 0.5 above the ground here
                    // and the point lies within radius + 0.5 on the flat. Taller rims you can step
                    // past stay walkable outside that ring.
                    if (obstacle.Top > GroundHeight(point) + .5f && FlatDistance(point, obstacle.Position) < reach) { creatureClearance[clearanceKey] = false; return false; }
                }
            creatureClearance[clearanceKey] = true;
            return true;
        }
        /// <summary>
        /// Tests whether a straight walk from one point to another is passable. If both ends are on
        /// a bridge at the same crossing, the walk is accepted outright. Otherwise the walk is
        /// sampled at steps of 0.5 m or less, and each sample must be clear and within the grade
        /// limit. The start point itself is not tested; callers check it separately.
        /// </summary>
        public bool CreatureGroundSegment(Vector3 from, Vector3 to) {
            if (IsBridge(from, .15f) && IsBridge(to, .15f) && RiverCrossingIndex(from, 4.2f, 17.5f) == RiverCrossingIndex(to, 4.2f, 17.5f)) return true;
            float distance = FlatDistance(from, to);
            // For example, 1.2 m gives ceil(2.4) = 3 samples, 0.4 m apart. A zero-length segment
            // still takes one sample, at the end point.
            int segments = Mathf.Max(1, Mathf.CeilToInt(distance / .5f));
            var previous = from; previous.y = GroundHeight(previous);
            for (int i = 1; i <= segments; i++) {
                var point = Vector3.Lerp(from, to, i / (float)segments); point.y = GroundHeight(point);
                // The height change between samples may not exceed CreatureMaximumGrade times the
                // flat step. The step is floored at 0.01, and a 0.015 tolerance is added for
                // terrain noise.
                if (!CreatureGroundClear(point) || Mathf.Abs(point.y - previous.y) > CreatureMaximumGrade * Mathf.Max(.01f, FlatDistance(point, previous)) + .015f) return false;
                previous = point;
            }
            return true;
        }
        /// <summary>
        /// Finds a walkable ground path of at most 110 m flat distance. A direct segment is tried
        /// first. Otherwise it runs a best-first search on a 2 m grid, and joins the real start and
        /// goal to their snapped cells. The result is resampled to steps of 0.5 m or less, hugging
        /// the ground. It returns false when either end is blocked or the search runs out.
        /// </summary>
        public bool TryCreatureGroundPath(Vector3 start, Vector3 goal, out Vector3[] path) {
            path = null;
            start.y = GroundHeight(start); goal.y = GroundHeight(goal);
            if (FlatDistance(start, goal) > 110 || !CreatureGroundClear(start) || !CreatureGroundClear(goal)) return false;
            if (CreatureGroundSegment(start, goal)) { path = SampleCreaturePath(new[] { start, goal }); return true; }
            const float cell = 2;
            int startKey = CreatureCell(Mathf.RoundToInt(start.x / cell), Mathf.RoundToInt(start.z / cell));
            int goalKey = CreatureCell(Mathf.RoundToInt(goal.x / cell), Mathf.RoundToInt(goal.z / cell));
            Vector3 startPoint = CreatureCellPoint(startKey), goalPoint = CreatureCellPoint(goalKey);
            // The snapped start and goal cells must be reachable from the exact endpoints.
            // Otherwise the grid path could not join them.
            if (!CreatureGroundSegment(start, startPoint) || !CreatureGroundSegment(goalPoint, goal)) return false;
            var nodes = new Dictionary<int, CreatureNode>();
            var open = new List<CreatureNode>();
            var first = new CreatureNode { Key = startKey, Parent = -1, Estimate = FlatDistance(start, goal) };
            nodes.Add(startKey, first); open.Add(first);
            int visited = 0;
            var min = Vector3.Min(start, goal) - new Vector3(22, 0, 22);
            var max = Vector3.Max(start, goal) + new Vector3(22, 0, 22);
            // The search is capped at 3500 pops, and that count includes stale entries. Neighbours
            // outside the start/goal box, padded by 22 m, are ignored. This keeps a failed search
            // cheap.
            while (open.Count > 0 && visited++ < 3500) {
                int bestIndex = 0;
                // The open list is scanned linearly for the lowest estimate (cost plus flat
                // distance to goal). Outdated duplicates are skipped through the Closed flag, not
                // removed.
                for (int i = 1; i < open.Count; i++) if (open[i].Estimate < open[bestIndex].Estimate) bestIndex = i;
                var current = open[bestIndex]; open.RemoveAt(bestIndex);
                if (current.Closed) continue;
                current.Closed = true;
                if (current.Key == goalKey) {
                    // The path is rebuilt from goal back to start. It is the exact goal, then cell
                    // centres following parent keys down to the start cell (Parent -1), then the
                    // exact start. It is reversed at the end.
                    var reversed = new List<Vector3> { goal };
                    var node = current;
                    while (true) {
                        var point = CreatureCellPoint(node.Key); point.y = GroundHeight(point);
                        reversed.Add(point);
                        if (node.Parent == -1) break;
                        node = nodes[node.Parent];
                    }
                    reversed.Add(start);
                    reversed.Reverse();
                    path = SampleCreaturePath(reversed);
                    return true;
                }
                var origin = CreatureCellPoint(current.Key); origin.y = GroundHeight(origin);
                for (int dx = -1; dx <= 1; dx++)
                    for (int dz = -1; dz <= 1; dz++) {
                        if (dx == 0 && dz == 0) continue;
                        var point = origin + new Vector3(dx * cell, 0, dz * cell);
                        if (point.x < min.x || point.x > max.x || point.z < min.z || point.z > max.z ||
                            !CreatureGroundSegment(origin, point)) continue;
                        int key = CreatureCell(Mathf.RoundToInt(point.x / cell), Mathf.RoundToInt(point.z / cell));
                        // A straight step costs 2 and a diagonal step costs 2 * sqrt 2, about
                        // 2.83. A cheaper route to a node that is not yet closed rewrites its
                        // cost, parent and estimate.
                        float cost = current.Cost + cell * (dx != 0 && dz != 0 ? 1.41421356f : 1);
                        CreatureNode node;
                        if (nodes.TryGetValue(key, out node)) {
                            if (!node.Closed && node.Cost > cost) {
                                node.Cost = cost; node.Parent = current.Key; node.Estimate = cost + FlatDistance(point, goal);
                            }
                            continue;
                        }
                        node = new CreatureNode { Key = key, Parent = current.Key, Cost = cost, Estimate = cost + FlatDistance(point, goal) };
                        nodes.Add(key, node); open.Add(node);
                    }
            }
            return false;
        }
        /// <summary>
        /// Splits each leg into parts of 0.5 m or less and drops every new sample onto the ground.
        /// The first input point is kept unchanged. The caller must pass at least one point.
        /// </summary>
        Vector3[] SampleCreaturePath(IList<Vector3> points) {
            var sampled = new List<Vector3> { points[0] };
            for (int i = 1; i < points.Count; i++) {
                int parts = Mathf.Max(1, Mathf.CeilToInt(FlatDistance(points[i - 1], points[i]) / .5f));
                for (int part = 1; part <= parts; part++) {
                    var point = Vector3.Lerp(points[i - 1], points[i], part / (float)parts); point.y = GroundHeight(point);
                    sampled.Add(point);
                }
            }
            return sampled.ToArray();
        }
        public Vector3[] WolfFlankPath(int route, int wave) { return CritterFlankPath(route, wave); }
        /// <summary>
        /// Builds and caches the flank route for a route and wave, keyed by wave * RouteCount +
        /// route. The route starts on the road, leaves it, follows a valley spine, then rejoins the
        /// road between z 118 and 140. Failures are cached as empty arrays, so they are not
        /// searched again. Only routes 0 to 3 and waves with critter flanks get a path.
        /// </summary>
        public Vector3[] CritterFlankPath(int route, int wave) {
            int key = wave * RouteCount + route; Vector3[] cached;
            if (wolfRoutes.TryGetValue(key, out cached)) return cached;
            if (route < 0 || route >= 4 || !BattleSimulation.HasCritterFlanks(wave)) { wolfRoutes[key] = new Vector3[0]; return wolfRoutes[key]; }
            var road = Routes[route]; int start = StartSegment(route, wave), join = start;
            while (join < road.Length - 4 && (road[join].z < -28 || !CreatureGroundClear(road[join]))) join++;
            // The hunt starts at least 6 m past the leave point, never before z -20, and snaps up
            // to a multiple of 4. For example, leaving at z -25 gives -19, which snaps up to -16.
            float huntStart = Mathf.Ceil(Mathf.Max(-20, road[join].z + 6) / 4) * 4;
            // Spine ends at z 104, 100 and 96 are tried in turn. Each must still give the minimum
            // travel along the valley.
            for (float end = 104; end >= 96; end -= 4) {
                if (end - huntStart < CritterMinimumLongitudinalTravel) continue;
                Vector3[] huntSpine;
                if (!TryCritterValleySpine(route, huntStart, end, out huntSpine)) continue;
                Vector3[] approach;
                if (!TryCreatureGroundPath(road[join], huntSpine[0], out approach)) continue;
                var rejoinSegments = new List<int>();
                for (int segment = join + 4; segment < road.Length - 2; segment++)
                    if (road[segment].z >= 118 && road[segment].z <= 140 && CreatureGroundClear(road[segment])) rejoinSegments.Add(segment);
                var huntEnd = huntSpine[huntSpine.Length - 1];
                // Rejoin candidates are ranked by flat distance from the spine's end plus their
                // offset from z 122. Up to eight are tried for a walkable bridge path.
                rejoinSegments.Sort((a, b) => (FlatDistance(huntEnd, road[a]) + Mathf.Abs(road[a].z - 122)).CompareTo(FlatDistance(huntEnd, road[b]) + Mathf.Abs(road[b].z - 122)));
                // Never collapse to the nearest road sample on dense mountain passes.
                for (int candidate = 0; candidate < Mathf.Min(8, rejoinSegments.Count); candidate++) {
                    int rejoin = rejoinSegments[candidate];
                    Vector3[] bridge;
                    if (!TryCreatureGroundPath(huntEnd, road[rejoin], out bridge)) continue;
                    var full = new List<Vector3>(approach); AppendCritterLeg(full, huntSpine); AppendCritterLeg(full, bridge);
                    // Measure only the travelling corridor away from the roads.
                    float measurableTravel = 0;
                    // Only steps whose midpoint is more than 6 m from every road count toward the
                    // off-road minimum.
                    for (int point = 1; point < full.Count; point++)
                        if (CritterRoadDistance((full[point - 1] + full[point]) * .5f) > 6) measurableTravel += FlatDistance(full[point - 1], full[point]);
                    if (measurableTravel < CritterMinimumOffroadTravel) continue;
                    var visible = new List<Vector3>(); // Preserve the road the raid leaves.
                    for (int segment = start; segment <= join; segment++) visible.Add(road[segment]);
                    // The stored hunt start equals the number of road samples kept. That is the
                    // index of the first appended off-road point, since AppendCritterLeg skips
                    // each leg's first point, which repeats the previous leg's end. The rejoin
                    // index is stored one past the joining road sample.
                    wolfHuntStarts[key] = visible.Count; AppendCritterLeg(visible, full); critterRejoinSegments[key] = rejoin + 1;
                    wolfRoutes[key] = visible.ToArray(); return wolfRoutes[key];
                }
            }
            wolfRoutes[key] = new Vector3[0]; return wolfRoutes[key];
        }
        // A terrain-following valley spine that favours the low central trough between two neighbouring roads.
        bool TryCritterValleySpine(int route, float startZ, float endZ, out Vector3[] path) {
            path = null;
            var layers = new List<CritterValleyNode>();
            int out1 = route == 3 ? 2 : route == 0 ? 0 : 1, out2 = out1 + 1;
            for (float z = startZ; z <= endZ + .01f; z += 4) {
                float leftEdge = CritterRoadXAtZ(out1, z) + 6, rightEdge = CritterRoadXAtZ(out2, z) - 6;
                float bandCentre = (leftEdge + rightEdge) * .5f;
                var current = new List<CritterValleyNode>();
                for (float x = Mathf.Ceil(leftEdge / 2) * 2; x <= rightEdge; x += 2) {
                    var point = new Vector3(x, 0, z); point.y = GroundHeight(point);
                    if (!CreatureGroundClear(point)) continue;
                    float roadDistance = CritterRoadDistance(point);
                    if (roadDistance < CritterOffroadClearance) continue;
                    // The per-point cost favours low ground strongly (2.4 per metre of height). It
                    // adds a small pull toward the band centre. It adds a penalty growing by 1.6
                    // per metre inside 9 m of a road.
                    float height = point.y * 2.4f + Mathf.Abs(x - bandCentre) * .035f + Mathf.Max(0, 9 - roadDistance) * 1.6f;
                    var node = new CritterValleyNode { Point = point, Cost = float.MaxValue };
                    if (layers.Count == 0 && z == startZ) node.Cost = height;
                    else foreach (var previous in layers) {
                        float lateral = Mathf.Abs(previous.Point.x - x);
                        if (lateral > 8 || !CreatureGroundSegment(previous.Point, point)) continue;
                        // The link cost adds travel distance, a squared sideways term, climb at
                        // 1.8 per metre and the point's own cost. For example, a previous cost of
                        // 10, a 2 m shift over 4 m, level ground and a point cost of 5 gives 10 +
                        // 4.47 + 0.32 + 0 + 5 = 19.79.
                        float cost = previous.Cost + Vector3.Distance(previous.Point, point) + lateral * lateral * .08f +
                            Mathf.Abs(previous.Point.y - point.y) * 1.8f + height;
                        if (cost < node.Cost) { node.Cost = cost; node.Previous = previous; }
                    }
                    if (node.Cost < float.MaxValue) current.Add(node);
                }
                if (current.Count == 0) return false;
                layers = current;
            }
            var terminal = layers[0];
            foreach (var node in layers) if (node.Cost < terminal.Cost) terminal = node;
            var raw = new List<Vector3>();
            for (var node = terminal; node != null; node = node.Previous) raw.Add(node.Point);
            raw.Reverse();
            // Never let a weighted shortcut cross a lower-cost roadside rib.
            var smooth = new List<Vector3> { raw[0] };
            // From each kept point, the farthest point up to three ahead that passes
            // CritterValleyShortcut is taken next. If none passes, the next raw point is used.
            // This way, simplifying never skips more than two layers.
            for (int i = 0; i < raw.Count - 1;) {
                int accepted = i + 1;
                for (int candidate = Mathf.Min(i + 3, raw.Count - 1); candidate > i + 1; candidate--)
                    if (CritterValleyShortcut(raw[i], raw[candidate])) { accepted = candidate; break; }
                smooth.Add(raw[accepted]); i = accepted;
            }
            path = SampleCreaturePath(smooth);
            return true;
        }
        /// <summary>
        /// A shortcut must be walkable. Interior samples at 2 m or less apart must also keep the
        /// road clearance and keep the ground no more than 0.5 m above the straight line. So the
        /// line never tunnels through a rise.
        /// </summary>
        bool CritterValleyShortcut(Vector3 from, Vector3 to) {
            if (!CreatureGroundSegment(from, to)) return false;
            int parts = Mathf.Max(1, Mathf.CeilToInt(FlatDistance(from, to) / 2));
            for (int part = 1; part < parts; part++) {
                var point = Vector3.Lerp(from, to, part / (float)parts);
                if (CritterRoadDistance(point) < CritterOffroadClearance || GroundHeight(point) > point.y + .5f) return false;
            }
            return true;
        }
        /// <summary>
        /// Interpolates a road's x at the given z, using the first leg whose z values rise across
        /// it. When no leg spans z, it falls back to the last road point's x.
        /// </summary>
        float CritterRoadXAtZ(int route, float z) {
            var path = Routes[route];
            for (int i = 1; i < path.Length; i++)
                if (path[i - 1].z <= z && path[i].z >= z)
                    return Mathf.Lerp(path[i - 1].x, path[i].x, Mathf.InverseLerp(path[i - 1].z, path[i].z, z));
            return path[path.Length - 1].x;
        }
        /// <summary>
        /// Appends a leg without its first point, which is expected to repeat the path's current
        /// last point.
        /// </summary>
        static void AppendCritterLeg(List<Vector3> path, IList<Vector3> leg) {
            for (int i = 1; i < leg.Count; i++) path.Add(leg[i]);
        }
        /// <summary>
        /// Returns the flat distance to the nearest point on any leg of any route. It uses the same
        /// clamped projection as RiverSurfaceDistance.
        /// </summary>
        float CritterRoadDistance(Vector3 point) {
            float best = float.MaxValue; point.y = 0;
            foreach (var path in Routes)
                for (int i = 1; i < path.Length; i++) {
                    var a = path[i - 1]; var b = path[i]; a.y = b.y = 0;
                    var direction = b - a;
                    float t = Mathf.Clamp01(Vector3.Dot(point - a, direction) / Mathf.Max(.0001f, direction.sqrMagnitude));
                    var misplacement = (point - a - direction * t).sqrMagnitude;
                    if (misplacement < best) best = misplacement;
                }
            return Mathf.Sqrt(best);
        }
        public int WolfFlankHuntStart(int route, int wave) { return CritterFlankHuntStart(route, wave); }
        /// <summary>
        /// Calling CritterFlankPath first makes sure the cache entry exists. int.MaxValue means
        /// this route and wave have no flank.
        /// </summary>
        public int CritterFlankHuntStart(int route, int wave) { CritterFlankPath(route, wave); int value; return wolfHuntStarts.TryGetValue(wave * RouteCount + route, out value) ? value : int.MaxValue; }
        public int CritterFlankRejoinSegment(int route, int wave) { CritterFlankPath(route, wave); int value; return critterRejoinSegments.TryGetValue(wave * RouteCount + route, out value) ? value : -1; }
        /// <summary>
        /// Gives a harpy position along a straight line from its spawn to the route's end at height
        /// 6. Side lanes fan out by the clamped lane width. The fan narrows linearly over the last
        /// 16 m. For example, with length 160 and progress 0.95, the separation is 0.05 * 160 / 16
        /// = 0.5, so half the width.
        /// </summary>
        public Vector3 AirCorridorPoint(int route, int wave, float progress, float lane, float altitudeOffset = 0) {
            var start = SpawnPosition(route, wave, EnemyKind.Harpy);
            var end = Routes[route][Routes[route].Length - 1]; end.y = 6;
            var path = end - start; path.y = 0; float length = path.magnitude;
            path.Normalize(); var side = new Vector3(-path.z, 0, path.x);
            float fullSeparation = Mathf.Clamp01((1 - Mathf.Clamp01(progress)) * length / 16f);
            var point = Vector3.Lerp(start, end, Mathf.Clamp01(progress)) + side * (Mathf.Clamp(lane, -HarpyCorridorHalfWidth, HarpyCorridorHalfWidth) * fullSeparation);
            point.x = Mathf.Clamp(point.x, -160, 160); point.z = Mathf.Clamp(point.z, -265, 155);
            // Altitude offsets shrink with the lane fan. The result never sits lower than 3.2 m
            // above the ground beneath it.
            point.y = Mathf.Max(HarpyCruiseHeight(route, wave) + altitudeOffset * fullSeparation, GroundHeight(point) + 3.2f);
            return point;
        }
        /// <summary>
        /// Caches one cruise height per route and wave. The height is 6, or 4.2 m above the highest
        /// ground along the left, centre and right lanes if that is higher. The lanes are sampled
        /// every 2 m or less from the route's start segment to its end.
        /// </summary>
        public float HarpyCruiseHeight(int route, int wave) {
            int key = wave * RouteCount + route; float cached;
            if (harpyCruiseHeights.TryGetValue(key, out cached)) return cached;
            var start = Routes[route][StartSegment(route, wave)]; var end = Routes[route][Routes[route].Length - 1]; var forward = (end - start).normalized;
            var side = new Vector3(-forward.z, 0, forward.x);
            cached = 6;
            int parts = Mathf.Max(2, Mathf.CeilToInt(FlatDistance(start, end) / 2));
            for (int i = 0; i <= parts; i++)
                foreach (float lane in new[] { -HarpyCorridorHalfWidth, 0, HarpyCorridorHalfWidth })
                    cached = Mathf.Max(cached, GroundHeight(Vector3.Lerp(start, end, i / (float)parts) + side * lane) + 4.2f);
            harpyCruiseHeights[key] = cached;
            return cached;
        }
        /// <summary>
        /// Samples a lane about every 4 m, and at least twice. Progress runs from 0 to 1 inclusive,
        /// so the first point is the spawn and the last is the route's end.
        /// </summary>
        public Vector3[] HarpyCorridorPath(int route, int wave, float lane) {
            float length = FlatDistance(SpawnPosition(route, wave, EnemyKind.Harpy), Routes[route][Routes[route].Length - 1]);
            int count = Mathf.Max(2, Mathf.CeilToInt(length / 4) + 1);
            var points = new Vector3[count];
            for (int i = 0; i < count; i++) points[i] = AirCorridorPoint(route, wave, i / (float)(count - 1), lane);
            return points;
        }
        void BuildHarpyApproach(Group group, int route) { // Draws the three corridors, with the centre emphasised.
            foreach (float lane in new[] { -HarpyCorridorHalfWidth, 0, HarpyCorridorHalfWidth }) { var points = HarpyCorridorPath(route, currentWave, lane);
                // Every third segment is skipped to draw dashes. The centre lane is drawn thicker
                // and gets an arrow after every third segment.
                for (int i = 1; i < points.Length; i++) { if (i % 3 == 0) continue;
                    Ribbon(group["airRoute"], new[] { points[i - 1], points[i] }, lane == 0 ? .19f : .09f, .12f); if (lane == 0 && i % 3 == 1) FlowArrow(group["airRoute"], points[i] + Vector3.up * .12f, (points[i] - points[i - 1]).normalized, .85f); } }
            // At progress 0, the cross ribbon spans the full lane width at the spawn.
            var safetyStart = AirCorridorPoint(route, currentWave, 0, -HarpyCorridorHalfWidth); var safetyEnd = AirCorridorPoint(route, currentWave, 0, HarpyCorridorHalfWidth);
            Ribbon(group["airRoute"], new[] { safetyStart, safetyEnd }, .19f, .12f); Ring(group["airRoute"], SpawnPosition(route, currentWave, EnemyKind.Harpy) + Vector3.up * .12f, 6, 5.75f, 36);
        }
        void BuildWolfFlankApproaches(Group group) { if (!BattleSimulation.HasCritterFlanks(currentWave)) return;
            var composition = BattleSimulation.RankedComposition(currentWave, forecastPlayers); var assignments = BattleSimulation.RouteAssignments(currentWave, forecastPlayers, composition);
            var valley = BattleSimulation.CritterFlankIndices(currentWave, forecastPlayers, composition, assignments);
            var wolves = new int[4]; var skitterers = new int[4];
            // Flank-marked enemies are counted per assigned route. Wolves are counted separately,
            // and every other kind counts as a skitterer.
            for (int i = 0; i < valley.Length; i++) if (valley[i]) { if (composition[i].Kind == EnemyKind.Wolf) wolves[assignments[i]]++; else skitterers[assignments[i]]++; }
            for (int route = 0; route < 4; route++) {
                if (wolves[route] + skitterers[route] == 0) continue;
                var hidden = CritterFlankPath(route, currentWave); if (hidden.Length < 2) continue;
                int huntStart = CritterFlankHuntStart(route, currentWave);
                for (int i = 1; i < hidden.Length; i++) {
                    if (i % 3 != 0) Ribbon(group["goldGlow"], new[] { hidden[i - 1], hidden[i] }, .23f, .25f);
                    if (i % 9 == 0) FlowArrow(group["goldGlow"], hidden[i] + Vector3.up * .26f, (hidden[i] - hidden[i - 1]).normalized, .95f);
                }
                // The hunt index is clamped to the last point, so int.MaxValue or an over-long
                // index still picks a real point.
                var huntMouth = hidden[Mathf.Min(hidden.Length - 1, huntStart)]; Ring(group["goldGlow"], huntMouth + Vector3.up * .26f, 3.2f, 2.9f, 32);
                PlanningText("Critter valley pack " + route, huntMouth + Vector3.up * 6.5f, "CRITTER PACKS · DOWN THE VALLEY\n" + wolves[route] + " wolves · " + skitterers[route] + " skitterers", new Color(1f, .81f, .38f));
            }
        }
        static Vector3[] GarrisonCoordinates() { var result = new Vector3[GarrisonCount]; for (int i = 0; i < result.Length; i++) result[i] = P(GarrisonLayout.X(i), GarrisonLayout.Z(i)); return result; }
        public static int GarrisonUnlockWave(int id) { return GarrisonLayout.UnlockWave(id); }
        /// <summary>
        /// An id out of range gives Vector3.zero. Otherwise the site is returned, lifted onto the
        /// ground.
        /// </summary>
        public Vector3 GarrisonPosition(int id) { if (id < 0 || id >= GarrisonCount) return Vector3.zero; var position = garrisonSites[id]; position.y = GroundHeight(position); return position; }
        /// <summary>
        /// Returns an empty path for bad ids, for waves before the garrison unlocks, or before any
        /// paths exist.
        /// </summary>
        public Vector3[] GarrisonApproach(int id, int wave) { if (id < 0 || id >= GarrisonCount || wave < GarrisonUnlockWave(id) || garrisonPaths == null) return System.Array.Empty<Vector3>(); return garrisonPaths[id]; }
        public int GarrisonJoinRoute(int id) { return id % 2 != 0 ? 3 : 0; } // One integrated spur per road cluster; the defensive force is not a second lane.
        /// <summary>
        /// Returns the road index nearest the spur's last point. It gives 0 when the id is out of
        /// range or the spurs or routes are missing.
        /// </summary>
        public int GarrisonJoinSegment(int id) { if (id < 0 || id >= GarrisonCount || garrisonSpurs == null || Routes == null) return 0; var spur = garrisonSpurs[id]; return NearestIndex(Routes[GarrisonJoinRoute(id)], spur[spur.Length - 1]); }
        /// <summary>
        /// The test uses an axis-aligned square with half-width 3.35 + clearance, not a circle.
        /// With the 0.5 used by CreatureGroundClear, that is 3.85.
        /// </summary>
        public bool GarrisonFootprintBlocked(Vector3 point, float clearance = 0) { foreach (var camp in garrisonSites) if (Mathf.Abs(point.x - camp.x) < 3.35f + clearance && Mathf.Abs(point.z - camp.z) < 3.35f + clearance) return true; return false; } // Covers camp, practice yard, gallery and recruitment platform.
        static Vector3 GarrisonInward(int id) { return id % 2 != 0 ? Vector3.left : Vector3.right; } // Adjacent anchors flank a moderate shared ridge instead of plugging its centre.
        /// <summary>
        /// Ids 0 and 1 have fixed offsets. All other ids move 23 m inward and 13 m north. Every
        /// ridge is raised 3.1 m.
        /// </summary>
        static Vector3 GarrisonRidge(int id) { return id == 1 ? garrisonSites[id] + new Vector3(25, 3.1f, 16) : id == 0 ? garrisonSites[id] + new Vector3(25, 3.1f, -8) : garrisonSites[id] + GarrisonInward(id) * 23 + new Vector3(0, 3.1f, 13); }
        /// <summary>
        /// Moves 8.5 m toward x = 0 with a slight northward tilt. For example, with x = 100, (-1,
        /// 0, 0.35) normalises to about (-0.944, 0, 0.330), giving roughly (-8.02, 0, 2.81).
        /// </summary>
        static Vector3 CaveForecourt(float x, float z) { return P(x, z) + new Vector3(-Mathf.Sign(x), 0, .35f).normalized * 8.5f; }
    }
}
