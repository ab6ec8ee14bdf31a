/*
 * Shapes and queries a gorge battlefield. It lifts route points onto river-crossing ramps and
 * rebuilds each route's distance-to-gate table, and it builds the ramp planks. It composes a
 * special enemy path that crosses between two outposts, falling back to an ingress path when no
 * traverse exists. It places camera-facing boss spawn skulls with hover tooltips and finds
 * cemetery walk-out paths. Its combat-ground checks feed a 2 m grid best-first search.
 * UpdateBridgeRouteHeights changes Routes in place, and BridgebreakerPath caches its result
 * against the Routes array reference, so a new Routes array is needed for that path to be rebuilt.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Pritanor {
    /// <summary>
    /// A comfortable, owned gorge battlefield: warm rock, inviting trees, clear lanes, and
    /// obvious gates. The map deliberately has front, middle and back so the enemy arrives
    /// over time instead of everybody meeting in the centre.
    /// </summary>
    public sealed partial class CanyonTerrain : MonoBehaviour {
        /// <summary>
        /// Starts as an empty array rather than null, so it can be iterated before any forecast is
        /// assigned.
        /// </summary>
        public ForwardOutpostState[] GunshipForecastForts = System.Array.Empty<ForwardOutpostState>();

        /// <summary>
        /// The Routes array reference the cached bridgebreaker path was built from;
        /// BridgebreakerPath rebuilds only when Routes is a different array.
        /// </summary>
        Vector3[][] bridgebreakerMapRoutes;
        /// <summary>
        /// True when the last BridgebreakerPath build found no ground traverse between the outposts
        /// and returned the ingress path instead.
        /// </summary>
        public bool BridgebreakerUsesFallback { get; private set; }
        Vector3[] bridgebreakerApproach;

        /// <summary>
        /// Walk height of the deck, reached 12.5 m from the crossing centre line; ramps climb to it
        /// from ground level at 17.5 m.
        /// </summary>
        const float BridgeDeckHeight = 1.34f;
        /// <summary>
        /// Ramp run in metres along z: zOffset 17.5 gives factor 0 and zOffset 12.5 gives factor 1.
        /// </summary>
        const float BridgeRampLength = 5f;
        public const float BossApproachLineWidth = 1.1f;
        GameObject bossApproachRoot;
        List<CemeteryPlot> cemeteryPlots;
        public const int RiverCrossingCount = 4;
        public const float RiverCrossingZ = -51f;
        public const float HarpyCorridorHalfWidth = 5.5f;
        public const float CreatureMaximumGrade = 0.85f;
        /// <summary>
        /// Cell size for creature obstacles and the ground search; a point maps to cell (round(x /
        /// 2), round(z / 2)), so x = 5.1 lands in cell 3, centred at x = 6.
        /// </summary>
        const float CreatureGrid = 2f;
        bool creatureObstaclesReady;
        public const float CritterOffroadClearance = 5.5f;
        public const float CritterMinimumOffroadTravel = 70f;
        public const float CritterMinimumLongitudinalTravel = 80f;
        public const int GarrisonCount = 6;
        Vector3[][] garrisonSpurs;
        Vector3[][] garrisonPaths;
        Rect[] garrisonSpurBounds;
        int[] garrisonChokeIndices;
        [NonSerialized] public Vector3[][] Routes;
        [NonSerialized] public Vector3[] Slots;
        [NonSerialized] public bool[] SlotIsRidge;
        public const int RouteCount = 10;
        GameObject contentRoot;
        GameObject planningRoot;
        GameObject barrierRoot;
        GameObject brokenRoot;
        System.Random random;
        static Texture2D surfaceVariation;
        /// <summary>
        /// Per route and per point, the walked distance from that point to the route's last point,
        /// rebuilt by UpdateBridgeRouteHeights.
        /// </summary>
        float[][] distanceToGate;
        float[] slotDistances;
        Vector3[] river;
        /// <summary>
        /// Largest start-to-end distance among all routes, i.e. the maximum of
        /// distanceToGate[route][0].
        /// </summary>
        float longestRoute;
        float[,] terraceHeights;
        const float HeightStep = 2f;
        /// <summary>
        /// With a 2 m step, 267 columns starting at x = -266 reach x = 266, and 186 rows starting
        /// at z = -216 reach z = 154.
        /// </summary>
        const float HeightMinX = -266f;
        const float HeightMinZ = -216f;
        const int HeightColumns = 267;
        const int HeightRows = 186;
        int[] branchPrefixLengths;
        const float ChunkSize = 110f;
        const float SpawnBuffer = 50f;

        void UpdateBridgeRouteHeights() {
            // The architecture has no spans, arches or under-deck volume. Terrain-followed
            // walking strokes on the deck would therefore point enemies at the river floor.
            // Only the ramps join routes to the crossing's walkable elevation.
            longestRoute = 0f;
            for (int route = 0; route < Routes.Length; route++) {
                for (int i = 0; i < Routes[route].Length; i++) {
                    Vector3 point = Routes[route][i];
                    // Only points inside a crossing footprint change; the small lift keeps them
                    // just above the ramp or deck surface.
                    if (TryBridgeWalkHeight(point, out float deckHeight)) {
                        point.y = deckHeight + 0.06f;
                        Routes[route][i] = point;
                    }
                }

                // Requires distanceToGate[route] to have the same length as Routes[route]; the
                // table is refilled after the heights change, so its distances include the ramp
                // climbs.
                float[] distances = distanceToGate[route];
                // The last route point is the gate itself, so its remaining distance is zero.
                distances[distances.Length - 1] = 0f;
                // Accumulates backwards: for points 0, 1, 2 spaced 3 m and 4 m apart, the table
                // becomes 7, 4, 0.
                for (int i = distances.Length - 2; i >= 0; i--) {
                    distances[i] = distances[i + 1] + Vector3.Distance(Routes[route][i], Routes[route][i + 1]);
                }
                longestRoute = Mathf.Max(longestRoute, distances[0]);
            }
        }

        /// <summary>
        /// Returns false outside every crossing footprint, leaving height at 0; inside one, the
        /// result is whichever is higher, the terrain or the ramp profile.
        /// </summary>
        bool TryBridgeWalkHeight(Vector3 p, out float height) {
            height = 0f;
            if (RiverCrossingIndex(p, 4.2f, 17.5f) < 0) {
                return false;
            }

            float zOffset = Mathf.Abs(p.z - RiverCrossingZ);
            if (zOffset > 17.5f) {
                return false;
            }

            // Example: zOffset 15 gives factor 0.5 and a ramp height of 0.67, unless the terrain
            // is higher; within 12.5 m the factor clamps to 1 and the full deck height applies.
            height = Mathf.Max(TerrainHeight(p), BridgeDeckHeight * Mathf.Clamp01((17.5f - zOffset) / BridgeRampLength));
            return true;
        }

        /// <summary>
        /// Draws both ramps of one crossing at x, with plank corners at x ± 4.15 so they lie within
        /// the 4.2 m crossing half-width; if x is not a crossing X, the corner heights stay at 0.
        /// </summary>
        void BuildBridgeRamps(Group group, float x) {
            for (int side = -1; side <= 1; side += 2) {
                // The walkable planks rise between the river edge at 12.5 m and the
                // terrain edge at 17.5 m on each side of the crossing.
                float riverEdge = RiverCrossingZ + side * 12.5f;
                float terrainEdge = RiverCrossingZ + side * 17.5f;
                // Ordering by z makes the plank loop run toward +z on both sides: on the south
                // side the river edge is -63.5 and the terrain edge -68.5, so the ramp runs from
                // -68.5 to -63.5.
                float nearest = Mathf.Min(riverEdge, terrainEdge);
                float furthest = Mathf.Max(riverEdge, terrainEdge);
                const int steps = 8;
                for (int i = 0; i < steps; i++) {
                    // Eight equal slices of the 5 m ramp, 0.625 m each; every corner takes its
                    // height from TryBridgeWalkHeight, so the planks match the heights written
                    // into the routes.
                    float a = Mathf.Lerp(nearest, furthest, i / (float)steps);
                    float b = Mathf.Lerp(nearest, furthest, (i + 1) / (float)steps);
                    Vector3 left1 = new Vector3(x - 4.15f, 0f, a);
                    Vector3 left2 = new Vector3(x - 4.15f, 0f, b);
                    Vector3 right1 = new Vector3(x + 4.15f, 0f, a);
                    Vector3 right2 = new Vector3(x + 4.15f, 0f, b);
                    TryBridgeWalkHeight(left1, out left1.y);
                    TryBridgeWalkHeight(left2, out left2.y);
                    TryBridgeWalkHeight(right1, out right1.y);
                    TryBridgeWalkHeight(right2, out right2.y);
                    // Planks 0, 3 and 6 use the darker wood, so the ramp looks striped.
                    group[i % 3 == 0 ? "wood" : "woodLight"].Quad(left1, left2, right2, right1);
                }

                // Closes each open side of the ramp with a triangle from the deck edge down to
                // ground level at both ramp ends.
                for (int faceSide = -1; faceSide <= 1; faceSide += 2) {
                    Vector3 deckEdge = new Vector3(x + faceSide * 4.15f, BridgeDeckHeight, riverEdge);
                    Vector3 groundOuter = new Vector3(x + faceSide * 4.15f, 0f, terrainEdge);
                    Vector3 groundInner = new Vector3(x + faceSide * 4.15f, 0f, riverEdge);
                    // Vertex order is reversed when the face side and the ramp side differ in
                    // sign, mirroring the winding across the four side triangles.
                    if (faceSide * side > 0) {
                        group["stoneDark"].Tri(deckEdge, groundOuter, groundInner);
                    } else {
                        group["stoneDark"].Tri(deckEdge, groundInner, groundOuter);
                    }
                }
            }
        }

        /// <summary>
        /// The bridgebreaker follows the west route from its ingress to the west outpost,
        /// crosses the backline on creature ground to the east outpost, then follows the
        /// east route up to the barrier. If no ground traverse exists, the ordinary west
        /// ingress path is used instead.
        /// </summary>
        public Vector3[] BridgebreakerPath() {
            // The cache holds only while Routes is the same array object; replacing Routes forces
            // a rebuild.
            if (bridgebreakerApproach != null && bridgebreakerMapRoutes == Routes) {
                return bridgebreakerApproach;
            }
            bridgebreakerMapRoutes = Routes;
            BridgebreakerUsesFallback = false;
            ForwardOutpostState[] outposts = ForwardOutposts.Sites(this);
            // Index 0 is used as the west outpost and index 1 as the east outpost.
            Vector3 westPost = outposts[0].Position, eastPost = outposts[1].Position;
            int ingressSegment = StartSegment(0, 5);
            int westAnchor = NearestIndex(Routes[0], westPost);
            int eastAnchor = NearestIndex(Routes[3], eastPost);
            // An ordinary route's marker may land on a legal scenery body. Creature paths
            // must use the anchor found by the same marker-clear route searches.
            westPost = Routes[0][westAnchor];
            eastPost = Routes[3][eastAnchor];

            var path = new List<Vector3>();
            // Follow the west route from the ingress segment to the west anchor, in
            // whichever direction the anchor lies.
            for (int i = ingressSegment; ; i += ingressSegment <= westAnchor ? 1 : -1) {
                path.Add(Routes[0][i]);
                if (i == westAnchor) {
                    break;
                }
            }

            Vector3[] westBackline = null, eastBackline = null;
            // Tries crossing points on x = 0, starting at z = 80 and widening to 70, 90, 60 and
            // 100; the first z at which both halves are found wins.
            foreach (var z in new[] {
                 80f, 70f, 90f, 60f, 100f
            }) {
                Vector3 bridge = new Vector3(0f, 0f, z);
                if (TryCreatureGroundPath(westPost, bridge, out westBackline)
                    && TryCreatureGroundPath(bridge, eastPost, out eastBackline)) {
                    break;
                }
                // Clears both halves so that a west half found without an east half does not count
                // as a traverse.
                eastBackline = null;
                westBackline = null;
            }
            // Both halves are null only when every candidate z failed.
            if (westBackline == null || eastBackline == null) {
                // No ground traverse between the outposts: use the ordinary ingress route
                // so the wave keeps going, and report the map.
                BridgebreakerUsesFallback = true;
                Debug.LogError("Bridgebreaker cannot reach both forward watches on this map. Using the west-road ingress so the wave can finish. Run OrcClashValidation and restore a clear Westwatch-to-Eastwatch ground traverse before releasing this map.");
                // The fallback result is cached too, so the error is logged once per Routes array.
                bridgebreakerApproach = IngressPath(0, 5, EnemyKind.Troll);
                return bridgebreakerApproach;
            }
            for (int i = 1; i < westBackline.Length; i++) {
                path.Add(westBackline[i]);
            }
            for (int i = 1; i < eastBackline.Length; i++) {
                path.Add(eastBackline[i]);
            }
            // Follow the east route up to the barrier, stopping short of its collider.
            for (int i = eastAnchor + 1; i < Routes[3].Length
                && Routes[3][i].z < BarrierPosition.z - 2f; i++) {
                path.Add(Routes[3][i]);
            }
            // Ends on the barrier position at ground height.
            Vector3 eastGate = BarrierPosition;
            eastGate.y = GroundHeight(eastGate);
            path.Add(eastGate);
            bridgebreakerApproach = path.ToArray();
            return bridgebreakerApproach;
        }

        public void SetBossApproachesVisible(bool visible) {
            bossApproachesVisible = visible;
            if (bossApproachRoot != null) {
                bossApproachRoot.SetActive(visible);
            }
        }

        /// <summary>
        /// Bosses that share a spawn share one skull marker: each later boss appends its entry to
        /// the existing details, and only the first creates the icon.
        /// </summary>
        void RegisterBossApproach(BossApproach boss) {
            // Example entry: "BOSS · name", then on a new line "3 incoming · Assault 2 · First
            // arrival 45s", with " · AIR" added for the two flying kinds.
            string entry = (boss.Optional ? "MILESTONE BOSS · " : "BOSS · ") + boss.Name
                + "\n" + (boss.Count > 1 ? boss.Count + " incoming · " : "")
                + "Assault " + boss.Assault
                + " · First arrival " + Mathf.CeilToInt(boss.EarliestArrival) + "s"
                + (boss.Kind == EnemyKind.FrostDrake || boss.Kind == EnemyKind.OrcWarAirship
                    ? " · AIR"
                    : "");
            foreach (BossSpawnMarker marker in bossSpawnMarkers) {
                // Uses Unity's Vector3 equality, which treats positions that differ only by a tiny
                // distance as equal.
                if (marker.Spawn == boss.Spawn) {
                    marker.Details += "\n\n" + entry;
                    return;
                }
            }
            bossSpawnMarkers.Add(new BossSpawnMarker {
                Icon = BuildBossSpawnSkull(boss),
                Spawn = boss.Spawn,
                Details = entry
            });
        }

        /// <summary>
        /// Returns the details of the skull nearest the cursor among those whose on-screen disc
        /// contains it, or null when the markers are hidden, the point lies outside the camera rect
        /// or no skull is hit.
        /// </summary>
        public string BossApproachTooltip(Camera camera, Vector2 pixelPoint) {
            if (camera == null || bossApproachRoot == null || !bossApproachRoot.activeInHierarchy
                || !camera.pixelRect.Contains(pixelPoint)) {
                return null;
            }
            BossSpawnMarker best = null;
            float bestDistance = float.PositiveInfinity;
            foreach (BossSpawnMarker marker in bossSpawnMarkers) {
                if (marker.Icon == null) {
                    continue;
                }
                Vector3 projected = camera.WorldToScreenPoint(marker.Icon.position);
                // Skips skulls behind the camera, which project with non-positive depth.
                if (projected.z <= 0f) {
                    continue;
                }
                float worldPerPixel = BossWorldPerPixel(camera, projected.z);
                float screenSize = BossSkullSize(camera, projected.z) / worldPerPixel;
                // The hit disc is half the skull's pixel size plus 6 px; a 40 px skull is hit
                // within 26 px, compared against a squared distance of 676.
                float targetRadius = screenSize * 0.5f + 6f;
                float distance = ((Vector2)projected - pixelPoint).sqrMagnitude;
                if (distance <= targetRadius * targetRadius
                    && distance < bestDistance) {
                    best = marker;
                    bestDistance = distance;
                }
            }
            return best == null ? null : best.Details;
        }

        /// <summary>
        /// World units covered by one screen pixel at the given depth; for orthographic cameras
        /// depth does not matter.
        /// </summary>
        static float BossWorldPerPixel(Camera camera, float depth) {
            if (camera.orthographic) {
                return 2f * camera.orthographicSize / Mathf.Max(1, camera.pixelHeight);
            }
            // Example: a 60° field of view, depth 100 and a height of 1000 px give 2 · 100 · tan
            // 30° / 1000 ≈ 0.115 world units per pixel.
            return 2f * Mathf.Max(0.01f, depth) * Mathf.Tan(camera.fieldOfView * Mathf.Deg2Rad * 0.5f)
                / Mathf.Max(1, camera.pixelHeight);
        }

        static float BossSkullSize(Camera camera, float depth) {
            // Aims for 38 px on a 600 px screen and the same share of height on taller screens,
            // clamped to 2.8–12 world units; the example above gives 38 · 0.115 · 1000 / 600 ≈
            // 7.3.
            return Mathf.Clamp(38f * BossWorldPerPixel(camera, depth) * Mathf.Max(600, camera.pixelHeight) / 600f, 2.8f, 12f);
        }

        Transform BuildBossSpawnSkull(BossApproach boss) {
            Material skull;
            // The material is built once and stored in the palette, so all skulls share one
            // instance.
            if (!palette.TryGetValue("bossSkull", out skull)) {
                // Queue 3002 draws the skulls just after the default transparent queue of 3000.
                skull = new Material(Resources.Load<Material>("Art/BossSkull")) { name = "Boss entrance crimson skull", renderQueue = 3002, enableInstancing = true };
                // The alpha-separated canonical sprite is the only source.
                skull.SetTexture("_BaseMap", UiGlyphs.Get("skull"));
                skull.SetColor("_BaseColor", new UnityEngine.Color(1f, .18f, .22f));
                // Canonical URP Unlit "Transparent": alpha blending, no Z writes, no cull.
                // World rotation follows the camera so the picture is not foreshortened.
                skull.SetFloat("_Surface", 1f); skull.SetFloat("_Blend", 0f);
                skull.SetFloat("_ZWrite", 0f); skull.SetFloat("_Cull", 0f);
                // The blend factors are Unity BlendMode values: 5 is SrcAlpha and 10 is
                // OneMinusSrcAlpha, giving ordinary alpha blending; alpha uses One and
                // OneMinusSrcAlpha.
                skull.SetFloat("_SrcBlend", 5f); skull.SetFloat("_DstBlend", 10f);
                skull.SetFloat("_SrcBlendAlpha", 1f); skull.SetFloat("_DstBlendAlpha", 10f);
                skull.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                skull.SetOverrideTag("RenderType", "Transparent");
                palette.Add("bossSkull", skull);
            }
            GameObject effect = new GameObject("Boss spawn skull - " + boss.Name);
            effect.transform.SetParent(bossApproachRoot.transform, false);
            // Floats 4.5 m above the spawn point.
            effect.transform.position = boss.Spawn + Vector3.up * 4.5f;

            // Quad centre is the point: after rotation the mesh itself stays on the
            // selected spawn instead of sweeping through the world or floating on an edge.
            Mesh mesh = new Mesh { name = "Boss spawn skull quad" };
            mesh.vertices = new[] {
                new Vector3(-.5f, -.5f, 0f), new Vector3(.5f, -.5f, 0f),
                new Vector3(.5f, .5f, 0f), new Vector3(-.5f, .5f, 0f) };
            mesh.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) };
            mesh.triangles = new[] { 0, 2, 1, 0, 3, 2 };
            // The mesh is one world unit wide; scale and rotation follow the camera each frame.
            mesh.RecalculateBounds();
            effect.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = effect.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = skull;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return effect.transform;
        }

        /// <summary>
        /// Runs per camera frame: hides skulls outside the viewport and billboards and sizes the
        /// rest.
        /// </summary>
        void UpdateBossSpawnSkulls(Camera camera) {
            if (bossApproachRoot == null || !bossApproachRoot.activeInHierarchy) {
                return;
            }
            foreach (BossSpawnMarker marker in bossSpawnMarkers) {
                Transform effect = marker.Icon;
                if (effect == null) {
                    continue;
                }
                Vector3 viewport = camera.WorldToViewportPoint(effect.position);
                // Keeps an 8% viewport margin, so skulls partly off screen still show at the
                // edges.
                bool visible = viewport.z > 0f && viewport.x > -0.08f && viewport.x < 1.08f
                    && viewport.y > -0.08f && viewport.y < 1.08f;
                effect.gameObject.SetActive(visible);
                if (!visible) {
                    continue;
                }
                effect.rotation = camera.transform.rotation;
                // viewport.z is the distance from the camera in world units, the same depth that
                // BossSkullSize expects.
                effect.localScale = Vector3.one * BossSkullSize(camera, viewport.z);
            }
        }

        public IReadOnlyList<CemeteryPlot> CemeteryPlots {
            // Built lazily on first read and then kept, including an empty list when no graves
            // qualify.
            get { if (cemeteryPlots == null) { PrepareCemeteryPlots(); } return cemeteryPlots; }
        }

        void BuildCemeteryGraveForecast(Group group) {
            EnemySpawn[] wave = BattleSimulation.RankedComposition(currentWave, forecastPlayers);
            int[] routeAssignments = BattleSimulation.RouteAssignments(currentWave, forecastPlayers, wave);
            int[] garrisonAssignments = BattleSimulation.GarrisonAssignments(currentWave, forecastPlayers, wave);
            bool cemeteryThreat = false;
            // Draws the forecast only when some skeleton is assigned to route 4 and has no
            // garrison (garrison index below zero).
            for (int i = 0; i < wave.Length; i++)
                if (wave[i].Kind == EnemyKind.Skeleton && routeAssignments[i] == 4 && garrisonAssignments[i] < 0) { cemeteryThreat = true; break; }
            if (!cemeteryThreat) return;
            foreach (var plot in CemeteryPlots) {
                Ring(group["routeDim"], plot.Origin + Vector3.up * .1f, .85f, .69f, 16);
                // Prepends the plot origin so the ribbon starts at the grave rather than at the
                // first walk-out point.
                var walkout = new Vector3[plot.Walkout.Length + 1];
                walkout[0] = plot.Origin;
                Array.Copy(plot.Walkout, 0, walkout, 1, plot.Walkout.Length);
                Ribbon(group["routeDim"], walkout, .09f, .1f);
            }
        }

        void PrepareCemeteryPlots() {
            cemeteryPlots = new List<CemeteryPlot>(cemeteryGraves.Count);
            // Needs route 4; with fewer routes the list stays empty.
            if (Routes == null || Routes.Length <= 4) { return; }
            Vector3[] route = Routes[4];
            foreach (Vector3 grave in cemeteryGraves) {
                // The walk-out origin sits 3.75 m toward +z from the headstone.
                Vector3 origin = grave + Vector3.forward * 3.75f;
                origin.y = GroundHeight(origin);
                if (!CombatGroundClear(origin, 0.45f)) { continue; }

                Vector3 join = origin;
                int joinSegment = 1; float bestDistance = float.MaxValue;
                for (int i = 1; i < route.Length; i++) {
                    Vector3 start = route[i - 1], span = route[i] - start; span.y = 0f;
                    // Projects the origin onto each route segment in the XZ plane, clamped to the
                    // segment; for a 10 m segment along x with the origin 3 m along it, amount is
                    // 0.3.
                    float amount = span.sqrMagnitude < 0.0001f ? 0f : Mathf.Clamp01(Vector3.Dot(origin - start, span) / span.sqrMagnitude);
                    Vector3 candidate = start + span * amount;
                    float distance = FlatDistance(origin, candidate);
                    // joinSegment is the index of the end point of the nearest segment.
                    if (distance < bestDistance) { bestDistance = distance; join = candidate; joinSegment = i; }
                }
                join.y = GroundHeight(join);
                // Skips graves more than 28 m from the route, and those with no ground path kept
                // within 32 m of the origin for a 0.45 m body.
                if (bestDistance > 28f || !TryCombatGroundPath(origin, join, origin, 32f, 0.45f, out Vector3[] walkout)) { continue; }
                float length = 0f; Vector3 previous = origin;
                // Sums flat distances from the origin through every walk-out point.
                foreach (Vector3 point in walkout) { length += FlatDistance(previous, point); previous = point; }
                cemeteryPlots.Add(new CemeteryPlot { Headstone = grave, Origin = origin, Join = join, JoinSegment = joinSegment, Walkout = walkout, WalkoutLength = length });
            }
        }

        public static bool WithinCombatGroundBounds(Vector3 point) {
            // Playable ground spans z from -210 to 149 and |x| ≤ 160, plus the mountain pass area.
            return Finite(point) && point.z >= -210f && point.z <= 149f && (Mathf.Abs(point.x) <= 160f || MountainPassGround(point));
        }

        /// <summary>
        /// Checks a disc of the given radius in order: bounds, garrison footprints, river (ignored
        /// on bridges), the intact barrier, nearby obstacles and local slope; any failure returns
        /// false.
        /// </summary>
        public bool CombatGroundClear(Vector3 point, float radius) {
            if (!WithinCombatGroundBounds(point)) { return false; }
            if (GarrisonFootprintBlocked(point, radius)) { return false; }
            float height = GroundHeight(point);
            if (!IsBridge(point, radius * .6f) && RiverDistance(point) < 6.2f + radius * .6f) { return false; }
            if (!BarrierBroken && FlatDistance(point, BarrierPosition) < 2f + radius) { return false; }
            IndexCreatureObstacles();
            int cx = Mathf.RoundToInt(point.x / CreatureGrid), cz = Mathf.RoundToInt(point.z / CreatureGrid);
            // Scans the 3 × 3 obstacle cells around the point, so obstacles are found when they
            // sit in a neighbouring 2 m cell.
            for (int nz = cz - 1; nz <= cz + 1; nz++)
                for (int nx = cx - 1; nx <= cx + 1; nx++)
                    if (creatureObstacles.TryGetValue(CreatureCell(nx, nz), out var cell))
                        foreach (var obstacle in cell)
                            if ((obstacle.Tree || height < obstacle.Top - .12f) && FlatDistance(point, obstacle.Position) < obstacle.Radius + radius) { return false; }
            foreach (var direction in new[] { Vector3.left, Vector3.right, Vector3.back, Vector3.forward })
                if (Mathf.Abs(GroundHeight(point + direction * radius) - height) > radius * CreatureMaximumGrade + .08f) { return false; }
            return true;
        }

        public bool CombatGroundSegment(Vector3 from, Vector3 to, float radius) {
            float distance = FlatDistance(from, to);
            // Samples no more than 0.45 m apart: a 2 m segment gives ceil(4.44) = 5 samples.
            int segments = Mathf.Max(1, Mathf.CeilToInt(distance / 0.45f));
            Vector3 previous = from; previous.y = GroundHeight(previous);
            for (int i = 1; i <= segments; i++) {
                Vector3 sample = Vector3.Lerp(from, to, i / (float)segments); sample.y = GroundHeight(sample);
                // The from point serves only as the first height reference; each step must pass
                // the disc check, and its rise must stay under a 0.85 grade plus 0.012 m.
                if (!CombatGroundClear(sample, radius) || Mathf.Abs(sample.y - previous.y) > CreatureMaximumGrade * Mathf.Max(.01f, FlatDistance(previous, sample)) + .012f) { return false; }
                previous = sample;
            }
            return true;
        }

        /// <summary>
        /// Finds a ground path from start to goal that never leaves a circle of radius reach around
        /// anchor; path holds the points after start and ends at goal.
        /// </summary>
        public bool TryCombatGroundPath(Vector3 start, Vector3 goal, Vector3 anchor, float reach, float bodyRadius, out Vector3[] path) {
            path = null;
            // Rejects non-finite input, a reach outside (0, 64], endpoints outside the reach and a
            // blocked goal.
            if (!Finite(start) || !Finite(goal) || !Finite(anchor) || reach <= 0f || reach > 64f
                || FlatDistance(start, anchor) > reach + .1f || FlatDistance(goal, anchor) > reach
                || !CombatGroundClear(goal, bodyRadius)) { return false; }
            start.y = GroundHeight(start); goal.y = GroundHeight(goal);
            // A clear straight segment yields the one-point path [goal].
            if (CombatGroundSegment(start, goal, bodyRadius)) { path = new[] { goal }; return true; }
            int startKey = CreatureCell(Mathf.RoundToInt(start.x / CreatureGrid), Mathf.RoundToInt(start.z / CreatureGrid));
            int goalKey = CreatureCell(Mathf.RoundToInt(goal.x / CreatureGrid), Mathf.RoundToInt(goal.z / CreatureGrid));
            // The cell centre remains a terrain vertex. The body is still checked over the
            // actual segments, so no displacement appears.
            Vector3 startPoint = CreatureCellPoint(startKey), goalPoint = CreatureCellPoint(goalKey);
            // The search runs between cell centres, so start and goal must each connect straight
            // to their own cell centre.
            if (FlatDistance(startPoint, anchor) > reach || FlatDistance(goalPoint, anchor) > reach
                || !CombatGroundSegment(start, startPoint, bodyRadius)
                || !CombatGroundSegment(goalPoint, goal, bodyRadius)) { return false; }
            var records = new Dictionary<int, CreatureNode>();
            var open = new List<CreatureNode>();
            var first = new CreatureNode { Key = startKey, Parent = -1, Estimate = FlatDistance(start, goal) };
            records[startKey] = first; open.Add(first);
            int expanded = 0;
            // Best-first search over 8 neighbours, scoring cost so far plus flat distance to the
            // goal, capped at 2400 popped nodes; hitting the cap returns false.
            while (open.Count > 0 && expanded++ < 2400) {
                int best = 0;
                // A linear scan picks the lowest estimate; ties keep the earliest entry.
                for (int i = 1; i < open.Count; i++) if (open[i].Estimate < open[best].Estimate) { best = i; }
                var node = open[best]; open.RemoveAt(best);
                // Entries whose node was already closed are skipped.
                if (node.Closed) { continue; }
                node.Closed = true;
                if (node.Key == goalKey) {
                    var reversed = new List<Vector3>(); reversed.Add(goal);
                    while (node.Parent != -1) {
                        Vector3 point = CreatureCellPoint(node.Key);
                        point.y = GroundHeight(point); reversed.Add(point);
                        node = records[node.Parent];
                    }
                    // The path runs start cell centre, intermediate cell centres, goal cell
                    // centre, then goal; when start and goal share a cell it is just [start cell
                    // centre, goal].
                    reversed.Add(startPoint); reversed.Reverse(); path = reversed.ToArray(); return true;
                }
                Vector3 from = CreatureCellPoint(node.Key);
                for (int ox = -1; ox <= 1; ox++) for (int oz = -1; oz <= 1; oz++) {
                    if (ox == 0 && oz == 0) { continue; }
                    Vector3 next = from + new Vector3(ox * CreatureGrid, 0f, oz * CreatureGrid);
                    if (FlatDistance(next, anchor) > reach || !CombatGroundSegment(from, next, bodyRadius)) { continue; }
                    int key = CreatureCell(Mathf.RoundToInt(next.x / CreatureGrid), Mathf.RoundToInt(next.z / CreatureGrid));
                    // Straight steps cost 2 m and diagonal steps 2 · √2 ≈ 2.83 m.
                    float cost = node.Cost + CreatureGrid * (ox != 0 && oz != 0 ? 1.414214f : 1f);
                    if (records.TryGetValue(key, out var existing)) {
                        if (!existing.Closed && cost < existing.Cost) { existing.Cost = cost; existing.Parent = node.Key; existing.Estimate = cost + FlatDistance(next, goal); }
                    } else {
                        var created = new CreatureNode { Key = key, Parent = node.Key, Cost = cost, Estimate = cost + FlatDistance(next, goal) };
                        records.Add(key, created); open.Add(created);
                    }
                }
            }
            return false;
        }

        public static float RiverCrossingX(int index) { return riverCrossingX[index]; }

        /// <summary>
        /// Returns the first crossing whose centre x lies within halfWidth of the point while its z
        /// lies within halfLength of -51, otherwise -1; the defaults match the ramp footprint.
        /// </summary>
        public static int RiverCrossingIndex(Vector3 point, float halfWidth = 4.2f,
                                             float halfLength = 17.5f) {
            if (Mathf.Abs(point.z - RiverCrossingZ) > halfLength) { return -1; }
            for (int i = 0; i < riverCrossingX.Length; i++) {
                if (Mathf.Abs(point.x - riverCrossingX[i]) < halfWidth) { return i; }
            }
            return -1;
        }

        /// <summary>
        /// Three crests near x = -80, 0 and 80, 7.3–8.9 m high, that wobble along z. Each is full
        /// height within 3.5 m of its crest line and fades to zero 11.5–15.5 m out. All are full
        /// within 29 m of z = 18 and gone beyond 64 m.
        /// </summary>
        static float RiverBattlefieldRidgeHeight(Vector3 point) {
            // Three winding crests 80 m apart; the highest one wins, and all fade out
            // with distance from z = 18.
            float best = 0f;
            for (int i = -1; i <= 1; i++) {
                float trim = Mathf.Sin(point.z * 0.075f + i * 1.7f);
                float crestX = i * 80f + trim * 4.5f;
                float halfWidth = 13.5f + Mathf.Sin(point.z * 0.11f - i) * 2f;
                float crest = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(3.5f, halfWidth, Mathf.Abs(point.x - crestX)));
                float runout = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(29f, 64f, Mathf.Abs(point.z - 18f)));
                best = Mathf.Max(best, (8.1f + trim * 0.8f) * crest * runout);
            }
            return best;
        }

        static float MiddleMeadowAmount(Vector3 p) {
            // Zero outside the middle band; inside it, the strongest clearing wins.
            if (p.z < -27f || p.z > 91f || Mathf.Abs(p.x) > 77f) { return 0f; }
            float best = 0f;
            foreach (Vector2 c in woodlandClearings) {
                float x = (p.x - c.x) / 27f, z = (p.z - c.y) / 23f;
                // Elliptical clearings 27 m wide in x and 23 m in z are at full strength inside
                // 48% of that radius and fade to zero at its edge.
                best = Mathf.Max(best, 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.48f, 1f, Mathf.Sqrt(x * x + z * z))));
            }
            return best;
        }

        public float BattlefieldShoulderWidth(Vector3 p) {
            // Lanes widen from 6 m to 16 m in meadows; an amount of 0.5 gives 11 m.
            return Mathf.Lerp(6f, 16f, MiddleMeadowAmount(p));
        }

        bool MiddleWoodlandClearing(Vector3 p) {
            // Counts as a clearing only where the meadow is noticeable and the ground is low.
            return MiddleMeadowAmount(p) > .18f && TerrainHeight(p) < 1.2f;
        }

        bool MiddleWoodlandOverlook(Vector3 p) {
            return p.z >= -10f && p.z <= 70f
                && Mathf.Abs(p.x) <= 83f && TerrainHeight(p) >= 1.4f
                && Array.Exists(woodlandOverlooks, c => {
                    // Overlook zones are ellipses 15 m by 6.5 m around each overlook centre, and
                    // only on ground at least 1.4 m high.
                    float x = (p.x - c.x) / 15f, z = (p.z - c.y) / 6.5f;
                    return x * x + z * z < 1f;
                });
        }

        static float MiddleWoodlandLandform(Vector3 p, float height) {
            if (p.z < -27f || p.z > 94f || Mathf.Abs(p.x) > 90f) { return height; }
            // Meadows flatten the ground first; the spurs then rise back above it.
            height *= 1f - MiddleMeadowAmount(p);
            height = Mathf.Max(height, WoodlandSpur(p, 0f, -35f, 0f, 6.5f));
            height = Mathf.Max(height, WoodlandSpur(p, -80f, -43f, 31f, 7.2f));
            height = Mathf.Max(height, WoodlandSpur(p, 0f, -19f, 59f, 6f));
            height = Mathf.Max(height, WoodlandSpur(p, 80f, 44f, 0f, 7f));
            height = Mathf.Max(height, WoodlandSpur(p, 0f, 33f, 30f, 6.4f));
            height = Mathf.Max(height, WoodlandSpur(p, 80f, 43f, 59f, 6.6f));
            return height;
        }

        static float WoodlandSpur(Vector3 p, float from, float to, float z, float height) {
            // Clamps x onto the spur's span to find the nearest point on its line at fixed z. Full
            // height holds within 0.35 · 9 = 3.15 m and falls to zero 9 m from the line.
            float longitudinal = Mathf.Clamp(p.x, Mathf.Min(from, to), Mathf.Max(from, to));
            float transverse = (p.x - longitudinal) / 9f, depth = (p.z - z) / 9f;
            return height * (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.35f, 1f, Mathf.Sqrt(transverse * transverse + depth * depth))));
        }

        void BuildMiddleWoodlands(Group g) {
            // Seeded so the woodland is the same every build; trees stay clear of routes,
            // slots, the river, garrisons and recipe sites.
            System.Random old = random; random = new System.Random(58421);
            try {
                // 330 candidate spots; many are rejected, so fewer trees result.
                for (int i = 0; i < 330; i++) {
                    Vector3 p = new Vector3(Range(-83f, 83f), 0f, Range(-23f, 90f));
                    if (Mathf.Abs(p.x) < 8f || MiddleWoodlandClearing(p) || DistanceToRoutes(p) < 7.5f || DistanceToSlots(p) < 4f || RiverDistance(p) < 11f || NearGarrisonClearance(p, 2f) || NearRecipeSite(p, 3f)) { continue; }
                    p.y = GroundHeight(p);
                    // Also rejects low ground that is even slightly meadow.
                    if (p.y < 1.1f && MiddleMeadowAmount(p) > .05f) { continue; }
                    bool overlook = MiddleWoodlandOverlook(p);
                    // Trees on overlooks are built into a throwaway group, so they never reach g.
                    Group target = overlook ? new Group() : g;
                    int before = obstacles.Count;
                    // Candidates 0, 4, 8 and so on try broadleaf trees; the rest try pines.
                    if (i % 4 == 0) { Broadleaf(target, p, Range(4.3f, 6.3f), false); } else { Pine(target, p, Range(4.8f, 7.5f)); }
                    // Removes any obstacles added while building an overlook tree, so those spots
                    // do not block creatures.
                    if (overlook) { obstacles.RemoveRange(before, obstacles.Count - before); }
                }
            } finally {
                random = old;
            }
        }
    }
}
