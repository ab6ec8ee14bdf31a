using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace Pritanor
{
    /// <summary>The valley's build state, mesh-builder primitives and geometry helpers.</summary>
    public sealed partial class CanyonTerrain : MonoBehaviour
    {
        private int currentWave = 1;
        private int forecastPlayers = 2;
        private bool planning;
        private bool bossApproachesVisible;
        private bool recordingObstacles;
        private readonly HashSet<Collider> surfaces = new HashSet<Collider>();
        private readonly RaycastHit[] pickHits = new RaycastHit[32];
        private readonly List<PlacementObstacle> obstacles = new List<PlacementObstacle>();
        private readonly Dictionary<int, List<PlacementObstacle>> creatureObstacles = new Dictionary<int, List<PlacementObstacle>>();
        private readonly Dictionary<int, bool> creatureClearance = new Dictionary<int, bool>();
        private readonly Dictionary<int, int> critterRejoinSegments = new Dictionary<int, int>();
        private readonly Dictionary<int, int> wolfHuntStarts = new Dictionary<int, int>();
        private readonly Dictionary<int, Vector3[]> wolfRoutes = new Dictionary<int, Vector3[]>();
        private readonly Dictionary<int, float> harpyCruiseHeights = new Dictionary<int, float>();
        private readonly List<Vector3> terraceCenters = new List<Vector3>();
        private readonly List<Vector3> ashlandBoulders = new List<Vector3>();
        private readonly List<Vector3> cemeteryGraves = new List<Vector3>();
        private readonly List<CaveSpawnAnchor> caveSpawnAnchors = new List<CaveSpawnAnchor>();
        private readonly List<BossSpawnMarker> bossSpawnMarkers = new List<BossSpawnMarker>();
        private readonly List<Transform> labels = new List<Transform>();
        private readonly List<Vector3> labelSlots = new List<Vector3>();
        private readonly Dictionary<string, Material> palette = new Dictionary<string, Material>();

        /// <summary>The stone seal between the converging roads in front of the gate; BountyContracts uses the same point without a map.</summary>
        public Vector3 BarrierPosition => new Vector3(0f, 0f, 117f);

        /// <summary>
        /// Plain colours of the units' palette material (Art/PaletteShader) stand in for the missing
        /// terrain art. Each corruptible material also gets its four blighted bands (CorruptedMaterial),
        /// greyed a little more per band.
        /// </summary>
        private void CreatePalette()
        {
            const string colours = "ground 7a8a4a groundLight 93a05a meadow 86a94e moss 5f7f3a grass 6e9a3c reeds 8a9a4a flowers e8d36a " +
                "flowerRose d9708a leaves 4f7a2e leavesLight 6f9a3e leavesYoung 8fb84a autumn c0702a pine 2f5a32 pineLight 3f7040 " +
                "wood 6b4a2e woodLight 8f6a42 stone 8a8478 stoneLight a8a294 stoneDark 5a554e roadStone 9a8f7a road b09a72 " +
                "roadEdge 8a7a5a trailSupport 9a8a66 trailDust b8a57e trailEarth 8d7250 trailVerge 7f8a50 trailJunction a08a62 " +
                "trailJunctionSoft 94865e riverBank 6e6a48 riverDeep 1f4a5e water 2f6f8a waterLight 5fa0b8 foam e8f0f0 " +
                "swampMud 4a4430 swampMurk 3a4a30 oldBone d8ceb0 goldStone c8a040 gold f0c040 deep 1a1a22 window f0d080 " +
                "blightCrack 7a2a8a caveShadow 101014 caveBlight 6a2a7a enemyRust 8a3a22 campHide a08060 cityPlaster d8cdb0 " +
                "cityTrim 7a4a3a cityStone a09a8a cityStoneShade 807a6e cityDoor 4a3020 cityDoorLight f0c070 goldGlow ffcf5a " +
                "airRoute 9ad8ff routeDim 30343a cyan 40e0f0 deployBoundary f0e0a0 deployBoundaryShade 202020 " +
                "contractRoute ff6a6e bossRoute ff3040 airBossRoute a0c0ff";
            string[] entries = colours.Split(' ');
            Color ash = new Color(.34f, .3f, .32f);
            for (int i = 0; i < entries.Length; i += 2)
            {
                int rgb = Convert.ToInt32(entries[i + 1], 16);
                Color colour = new Color((rgb >> 16 & 255) / 255f, (rgb >> 8 & 255) / 255f, (rgb & 255) / 255f);
                AddMaterial(entries[i], colour);
                // The middle of each corruption band (Corruption 0.2 wide per band, 290 m of z per unit).
                for (int band = 1; band <= 4; band++)
                {
                    string blighted = CorruptedMaterial(entries[i], new Vector3(0f, 0f, 95f - 290f * (band + .5f) / 5f));
                    if (blighted != entries[i]) AddMaterial(blighted, Color.Lerp(colour, ash, band * .18f));
                }
            }
            for (int owner = 0; owner < ValeguardGame.OwnerColors.Length; owner++) AddMaterial("owner" + owner, ValeguardGame.OwnerColors[owner]);
        }
        private void AddMaterial(string name, Color colour) { palette[name] = new Material(Resources.Load<Material>("Art/PaletteShader")) { name = name, color = colour }; }

        /// <summary>
        /// One child object per chunk batch, drawn with the batch's palette material. With collide, the
        /// solid materials of each chunk are also joined into one MeshCollider over the same triangles,
        /// registered in surfaces, so picks land on exactly the ground that is drawn; water, foliage and
        /// overlays are seen through.
        /// </summary>
        private void Emit(Group group, Transform parent, string name, bool decorative, bool collide)
        {
            var solid = new Dictionary<string, List<CombineInstance>>();
            foreach (KeyValuePair<string, Batch> pair in group.batches)
            {
                string chunk = pair.Key.Substring(0, pair.Key.IndexOf('|')), material = pair.Key.Substring(chunk.Length + 1);
                var part = new GameObject(name + " " + pair.Key);
                part.transform.SetParent(parent, false);
                var mesh = new Mesh { name = part.name };
                if (pair.Value.vertices.Count > 65535) mesh.indexFormat = IndexFormat.UInt32;
                mesh.SetVertices(pair.Value.vertices);
                mesh.SetUVs(0, pair.Value.uv);
                mesh.SetTriangles(pair.Value.triangles, 0);
                mesh.RecalculateNormals();
                part.AddComponent<MeshFilter>().sharedMesh = mesh;
                var renderer = part.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = palette[material];
                // Planning overlays are flat markings: they neither cast nor receive shadows.
                if (!decorative) { renderer.shadowCastingMode = ShadowCastingMode.Off; renderer.receiveShadows = false; }
                if (!collide || !IsSolidMaterial(material.Split('_')[0])) continue;
                if (!solid.TryGetValue(chunk, out List<CombineInstance> meshes)) solid.Add(chunk, meshes = new List<CombineInstance>());
                meshes.Add(new CombineInstance { mesh = mesh });
            }
            foreach (KeyValuePair<string, List<CombineInstance>> chunk in solid)
            {
                var part = new GameObject(name + " collision " + chunk.Key);
                part.transform.SetParent(parent, false);
                var mesh = new Mesh { name = part.name };
                int vertices = 0;
                foreach (CombineInstance piece in chunk.Value) vertices += piece.mesh.vertexCount;
                if (vertices > 65535) mesh.indexFormat = IndexFormat.UInt32;
                mesh.CombineMeshes(chunk.Value.ToArray(), true, false);
                // The filter holds the mesh so that RemoveObject frees it with the rest.
                part.AddComponent<MeshFilter>().sharedMesh = mesh;
                surfaces.Add(part.AddComponent<MeshCollider>());
            }
        }

        /// <summary>While recordingObstacles, rocks and trees reserve their ground for placement and creature paths.</summary>
        private void Record(Vector3 position, float radius, float top, bool tree)
        {
            if (recordingObstacles) obstacles.Add(new PlacementObstacle { Position = position, Radius = radius, Top = top, Tree = tree });
        }

        /// <summary>
        /// The solid every shape is made of: side quads between two rings, closed by a cap over the top
        /// ring (a one-point top ring is an apex). Rings run counter-clockwise seen from above, so every
        /// face is wound clockwise seen from outside, the engine's front face.
        /// </summary>
        private static void Prism(Group g, string material, string cap, Vector3[] bottom, Vector3[] top)
        {
            Batch side = g[material];
            for (int k = 0; k < bottom.Length; k++)
            {
                int next = (k + 1) % bottom.Length;
                if (top.Length == 1) side.Tri(bottom[k], top[0], bottom[next]);
                else side.Quad(bottom[k], top[k], top[next], bottom[next]);
            }
            for (int k = 1; k + 1 < top.Length; k++) g[cap].Tri(top[0], top[k + 1], top[k]);
        }
        private static Vector3[] Circle(Vector3 center, float radius, int sides, float turn = 0f)
        {
            var ring = new Vector3[sides];
            for (int k = 0; k < sides; k++)
            {
                float angle = turn + k * Mathf.PI * 2f / sides;
                ring[k] = center + new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
            }
            return ring;
        }
        private static Vector3[] Lift(Vector3[] ring, Vector3 towards, float scale, Vector3 offset)
        {
            var lifted = new Vector3[ring.Length];
            for (int k = 0; k < ring.Length; k++) lifted[k] = towards + (ring[k] - towards) * scale + offset;
            return lifted;
        }

        private void Box(Group g, string material, Vector3 center, Vector3 size, float yaw)
        {
            Quaternion turn = Quaternion.Euler(0f, yaw, 0f);
            Vector3 half = size * .5f;
            var bottom = new Vector3[4];
            // Corners (+x,+z), (-x,+z), (-x,-z), (+x,-z): counter-clockwise seen from above.
            for (int k = 0; k < 4; k++)
                bottom[k] = center + turn * new Vector3(k == 0 || k == 3 ? half.x : -half.x, -half.y, k < 2 ? half.z : -half.z);
            Prism(g, material, material, bottom, Lift(bottom, center, 1f, Vector3.up * size.y));
        }

        /// <summary>A boulder standing on center: a jittered ring of detail sides narrowing to a flat top height above.</summary>
        private void Rock(Group g, string material, Vector3 center, float size, float height, int detail)
        {
            Vector3[] bottom = Circle(center, size, detail, Range(0f, Mathf.PI)), top = new Vector3[detail];
            for (int k = 0; k < detail; k++)
            {
                bottom[k] = center + (bottom[k] - center) * Range(.8f, 1.1f);
                top[k] = center + (bottom[k] - center) * .55f + Vector3.up * (height * Range(.85f, 1f));
            }
            Prism(g, material, material, bottom, top);
            Record(center, size, center.y + height, false);
        }

        private void Cone(Group g, string material, Vector3 center, float radius, float height, int sides)
        {
            Prism(g, material, material, Circle(center, radius, sides), new[] { center + Vector3.up * height });
        }

        private void Cylinder(Group g, string material, Vector3 center, float radius, float height, int sides)
        {
            Vector3[] bottom = Circle(center, radius, sides);
            Prism(g, material, material, bottom, Lift(bottom, center, 1f, Vector3.up * height));
        }

        /// <summary>
        /// A rock face width across at its foot (up to 30% more where the ring juts out), narrowing in
        /// two bands to a mossy top; flip leans the top the other way along x.
        /// </summary>
        private void Cliff(Group g, Vector3 center, float width, float height, bool flip)
        {
            Vector3[] foot = Circle(center, width * .5f, 9, Range(0f, Mathf.PI));
            for (int k = 0; k < foot.Length; k++) foot[k] = center + (foot[k] - center) * Range(1f, 1.3f);
            Vector3 lean = new Vector3((flip ? -.12f : .12f) * width, 0f, 0f);
            Vector3[] shoulder = Lift(foot, center, .72f, lean * .5f + Vector3.up * height * .55f);
            Prism(g, "stoneDark", "stoneDark", foot, shoulder);
            Prism(g, "stone", "moss", shoulder, Lift(foot, center, .4f, lean + Vector3.up * height));
            Record(center, width * .6f, center.y + height, false);
        }

        private void Pine(Group g, Vector3 position, float scale)
        {
            Box(g, "wood", position + Vector3.up * scale * .15f, new Vector3(scale * .07f, scale * .3f, scale * .07f), 0f);
            Cone(g, "pine", position + Vector3.up * scale * .22f, scale * .3f, scale * .5f, 6);
            Cone(g, "pineLight", position + Vector3.up * scale * .48f, scale * .22f, scale * .52f, 6);
            Record(position, .9f, position.y + scale, true);
        }

        private void DeadTree(Group g, Vector3 position, float scale)
        {
            Box(g, "wood", position + Vector3.up * scale * .4f, new Vector3(scale * .07f, scale * .8f, scale * .07f), 0f);
            Box(g, "wood", position + Vector3.up * scale * .55f, new Vector3(scale * .45f, scale * .05f, scale * .05f), 35f);
            Box(g, "wood", position + Vector3.up * scale * .7f, new Vector3(scale * .35f, scale * .05f, scale * .05f), -50f);
            Record(position, .6f, position.y + scale * .8f, true);
        }

        /// <summary>Walls of size with a door and a lit window on the -z side, under a gable roof; style 0 is plaster, others stone.</summary>
        private void CityHouse(Group g, Vector3 position, Vector3 size, int style)
        {
            Box(g, style == 0 ? "cityPlaster" : "cityStone", position + Vector3.up * size.y * .5f, size, 0f);
            Box(g, "cityStoneShade", position + Vector3.up * .2f, new Vector3(size.x + .3f, .4f, size.z + .3f), 0f);
            Box(g, "cityDoor", position + new Vector3(0f, 1.1f, -size.z * .5f - .05f), new Vector3(1.2f, 2.2f, .12f), 0f);
            Box(g, "cityDoorLight", position + new Vector3(size.x * .3f, size.y * .6f, -size.z * .5f - .05f), new Vector3(.8f, .7f, .1f), 0f);
            float x = size.x * .5f + .3f, z = size.z * .5f + .3f;
            Vector3 eave = position + Vector3.up * size.y, rise = Vector3.up * size.y * .45f;
            Vector3 a = eave + new Vector3(-x, 0f, -z), b = eave + new Vector3(x, 0f, -z), c = eave + new Vector3(x, 0f, z), d = eave + new Vector3(-x, 0f, z);
            Vector3 west = eave + new Vector3(-x, 0f, 0f) + rise, east = eave + new Vector3(x, 0f, 0f) + rise;
            Batch roof = g["cityTrim"];
            roof.Quad(a, west, east, b); roof.Quad(d, c, east, west); roof.Tri(a, d, west); roof.Tri(b, east, c);
        }

        /// <summary>A pole height tall with a flag turned by yaw degrees, in the owner's colour (enemy rust when unowned).</summary>
        private void Standard(Group g, Vector3 position, float height, float yaw, int owner)
        {
            Box(g, "wood", position + Vector3.up * height * .5f, new Vector3(.08f, height, .08f), yaw);
            Box(g, owner >= 0 ? "owner" + owner : "enemyRust", position + Quaternion.Euler(0f, yaw, 0f) * new Vector3(height * .3f, height * .75f, 0f),
                new Vector3(height * .55f, height * .35f, .03f), yaw);
        }

        /// <summary>
        /// A worn path over the ground along points: a grassy verge under an earth (even style) or dust
        /// (odd style) track, both turning to junction gravel within 7 m of a main road.
        /// </summary>
        private void WornTrail(Group g, Vector3[] points, int style)
        {
            var trail = new TrailVertex[points.Length];
            for (int i = 0; i < points.Length; i++)
            {
                Vector3 p = points[i]; p.y = GroundHeight(p);
                trail[i] = new TrailVertex(p, MainRoadDistance(p));
            }
            for (int i = 1; i < trail.Length; i++)
            {
                bool junction = Mathf.Min(trail[i - 1].roadDistance, trail[i].roadDistance) < 7f;
                var span = new[] { trail[i - 1].point, trail[i].point };
                Ribbon(g[junction ? "trailJunctionSoft" : "trailVerge"], span, 3.4f, .03f);
                Ribbon(g[junction ? "trailJunction" : style % 2 == 0 ? "trailEarth" : "trailDust"], span, 2f, .045f);
            }
        }

        /// <summary>A flat strip width wide centred on the polyline, lift above its points; each joint is squared to the mean heading.</summary>
        private void Ribbon(Batch b, Vector3[] points, float width, float lift)
        {
            Vector3 lastLeft = default, lastRight = default;
            for (int i = 0; i < points.Length; i++)
            {
                Vector3 heading = points[Mathf.Min(i + 1, points.Length - 1)] - points[Mathf.Max(i - 1, 0)];
                heading.y = 0f;
                Vector3 side = Vector3.Cross(Vector3.up, heading.normalized) * (width * .5f), at = points[i] + Vector3.up * lift;
                if (i > 0) b.Quad(lastLeft, at - side, at + side, lastRight);
                lastLeft = at - side; lastRight = at + side;
            }
        }

        /// <summary>A flat band from inner to radius around center, in segments.</summary>
        private void Ring(Batch b, Vector3 center, float radius, float inner, int segments)
        {
            Vector3[] outside = Circle(center, radius, segments), inside = Circle(center, inner, segments);
            for (int k = 0; k < segments; k++)
            {
                int next = (k + 1) % segments;
                b.Quad(inside[k], inside[next], outside[next], outside[k]);
            }
        }

        /// <summary>
        /// The city behind the gate, in the group's own units (scale 1.5, z offset 114.5): curtain walls
        /// along local z 27.5 (world 156) out to the end towers, gate towers either side of the road and a
        /// gatehouse bridging it, and houses behind the wall.
        /// </summary>
        private void Stronghold(Group group)
        {
            for (int side = -1; side <= 1; side += 2)
            {
                Box(group, "cityStone", new Vector3(side * 27f, 4f, 27.5f), new Vector3(44f, 8f, 3f), 0f);
                Box(group, "cityTrim", new Vector3(side * 27f, 8.3f, 27.5f), new Vector3(44f, .6f, 3.4f), 0f);
                foreach (float x in new[] { 5.5f, 49f })
                    Box(group, "cityStoneShade", new Vector3(side * x, 6f, 27.5f), new Vector3(5f, 12f, 5f), 0f);
                CityHouse(group, new Vector3(side * 14f, 0f, 36f), new Vector3(9f, 5f, 7f), 0);
                CityHouse(group, new Vector3(side * 31f, 0f, 38f), new Vector3(8f, 4.5f, 6f), 1);
            }
            Box(group, "cityStone", new Vector3(0f, 9.5f, 27.5f), new Vector3(6f, 3f, 5f), 0f);
            Box(group, "cityDoorLight", new Vector3(0f, 7.8f, 24.9f), new Vector3(2.4f, .5f, .1f), 0f);
        }

        /// <summary>
        /// Each cave mouth opens toward the valley: a dark opening under a lintel between two flanking
        /// rocks, a mound behind it, and a blight glow in the Blightscar grotto.
        /// </summary>
        private void BuildCaves(Group group)
        {
            foreach (CaveSpawnAnchor cave in caveSpawnAnchors)
            {
                Vector3 mouth = cave.Position, outward = new Vector3(Mathf.Sign(mouth.x), 0f, 0f);
                Rock(group, "stoneDark", mouth + outward * 10f, 8f, 11f, 9);
                for (int side = -1; side <= 1; side += 2)
                    Rock(group, "stone", mouth + outward * 2f + Vector3.forward * (side * 5f), 2.2f, 6.5f, 7);
                Box(group, "stone", mouth + outward * 2f + Vector3.up * 6.2f, new Vector3(2.6f, 1.4f, 12f), 0f);
                Box(group, cave.Route == 9 ? "caveBlight" : "caveShadow", mouth + outward * 2.4f + Vector3.up * 2.8f, new Vector3(.3f, 5.6f, 7.6f), 0f);
            }
        }

        /// <summary>
        /// The two cave routes start in caves on the valley walls: Ashfang Den (route 8) west and
        /// Blightscar Grotto (route 9) east. Each anchor is the route's first point and the point where
        /// its own prefix joins the parent road.
        /// </summary>
        private void DefineCaves()
        {
            caveSpawnAnchors.Clear();
            foreach (int route in new[] { 8, 9 })
            {
                int join = branchPrefixLengths[route] - 1;
                caveSpawnAnchors.Add(new CaveSpawnAnchor { Name = RouteName(route), Position = Routes[route][0], RouteConnection = Routes[route][join], Route = route, Segment = join });
            }
        }

        /// <summary>A map point on the ground plane; heights are applied where the point is used.</summary>
        private static Vector3 P(float x, float z) { return new Vector3(x, 0f, z); }
        /// <summary>
        /// A Catmull-Rom curve through every control point, one sample about every 4 units, so the
        /// curve keeps each control point (bridge ends and crossings stay exact).
        /// </summary>
        private static Vector3[] Smooth(params Vector3[] controls)
        {
            var points = new List<Vector3> { controls[0] };
            for (int i = 0; i + 1 < controls.Length; i++)
            {
                Vector3 p0 = controls[Mathf.Max(0, i - 1)], p1 = controls[i], p2 = controls[i + 1], p3 = controls[Mathf.Min(controls.Length - 1, i + 2)];
                int steps = Mathf.Max(1, Mathf.CeilToInt(Vector3.Distance(p1, p2) / 4f));
                for (int s = 1; s <= steps; s++)
                {
                    float t = s / (float)steps, t2 = t * t, t3 = t2 * t;
                    points.Add((p1 * 2f + (p2 - p0) * t + (p0 * 2f - p1 * 5f + p2 * 4f - p3) * t2 + (p1 * 3f - p0 - p2 * 3f + p3) * t3) * 0.5f);
                }
            }
            return points.ToArray();
        }
        /// <summary>The next value of the seeded random, from min up to max.</summary>
        private float Range(float min, float max) { return min + (float)random.NextDouble() * (max - min); }
        private static bool NearMountainPass(Vector3 p, float margin) { return PassDistance(p, mountainLines[0]) < margin || PassDistance(p, mountainLines[1]) < margin; }
        private float DistanceToRoutes(Vector3 p) { return RouteDistance(p, false); }
        private float DistanceToSlots(Vector3 p)
        {
            float best = float.MaxValue;
            foreach (Vector3 slot in Slots) best = Mathf.Min(best, FlatDistance(p, slot));
            return best;
        }
        /// <summary>Distance to the four main roads (routes 0-3) only.</summary>
        private float MainRoadDistance(Vector3 p) { return RouteDistance(p, true); }

        /// <summary>
        /// Flat distance to the nearest segment of the main roads, or (unless mainRoads) of any route
        /// and, once CompleteGarrisonRoutes has joined them, the garrison approaches, so that scenery
        /// keeps off those too. While DefineMap picks the posts (only the four main roads in Routes)
        /// an earlier build's approaches don't count.
        /// </summary>
        private float RouteDistance(Vector3 p, bool mainRoads)
        {
            float best = float.MaxValue;
            foreach (Vector3[] line in mainRoads ? Routes.Take(4) : Routes.Concat(garrisonPaths != null && Routes.Length == RouteCount ? garrisonPaths : Array.Empty<Vector3[]>()))
                for (int i = 1; i < line.Length; i++)
                {
                    Vector3 a = line[i - 1], b = line[i];
                    float x = p.x - a.x, z = p.z - a.z, dx = b.x - a.x, dz = b.z - a.z;
                    float length = dx * dx + dz * dz, t = length > 1e-8f ? Mathf.Clamp01((x * dx + z * dz) / length) : 0f;
                    x -= dx * t; z -= dz * t;
                    best = Mathf.Min(x * x + z * z, best);
                }
            return Mathf.Sqrt(best);
        }

        /// <summary>
        /// The banks of the two mountain passes outside the valley walls: zero on the pass floor,
        /// climbing to 12 m over the next 9 m and fading out 28-40 m past the floor; nothing rises
        /// inside the valley strip (|x| below 150).
        /// </summary>
        private float MountainPassRidgeHeight(Vector3 p)
        {
            float outside = Mathf.InverseLerp(150f, 164f, Mathf.Abs(p.x));
            if (outside <= 0f) return 0f;
            float distance = PassDistance(p, mountainLines[p.x < 0f ? 0 : 1]), floor = MountainPassFloorWidth(p);
            return 12f * outside * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(floor, floor + 9f, distance))
                * (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(floor + 28f, floor + 40f, distance)));
        }

        /// <summary>
        /// A cliff's moss ledge sits 3 m up; where the ground within radius already rises to it, the
        /// ledge would cut through the hillside, so it is hidden.
        /// </summary>
        private bool HideCliff(Vector3 p, float radius)
        {
            foreach (Vector3 q in Circle(p, radius, 8)) if (GroundHeight(q) >= 3f) return true;
            return GroundHeight(p) >= 3f;
        }

        /// <summary>Within margin of a cave mouth's 10 m forecourt.</summary>
        private bool NearCave(Vector3 p, float margin)
        {
            foreach (CaveSpawnAnchor cave in caveSpawnAnchors) if (FlatDistance(p, cave.Position) < 10f + margin) return true;
            return false;
        }
    }
}
