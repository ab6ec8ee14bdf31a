/*
 * Draws each commander's deployment territory as thin ribbons laid on the ground along the rims of
 * their influence circles, and moves one war banner per commander to its rally point. Initialize
 * must run first: it builds one layer, dynamic mesh, material copy and banner for each of four
 * owners. Refresh is then called repeatedly; banners update on every call, but meshes are rebuilt
 * only in the Council phase and only when StateHash changes. Rim pieces are dropped where the
 * ground is still locked for the wave or where another circle of the same owner covers them. While
 * a commander has no rally point, the rims turn dashed and the seed circle also traces the edge of
 * the unlocked area.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Pritanor
{
    public sealed class CommandZonePresentation : MonoBehaviour
    {
        /// <summary>
        /// Number of arc pieces per circle. A placing circle may use more; see Refresh.
        /// </summary>
        private const int ArcSteps = 120;
        private readonly Mesh[] meshes = new Mesh[4];
        private readonly Material[] materials = new Material[4];
        private readonly GameObject[] layers = new GameObject[4];
        private readonly WarBannerPresentation[] banners = new WarBannerPresentation[4];
        private readonly List<Vector3> vertices = new List<Vector3>();
        private readonly List<int> triangles = new List<int>();
        private readonly List<FrontierEdge> frontierEdges = new List<FrontierEdge>();
        private CanyonTerrain map;
        private Color[] ownerColors;
        private int lastHash;
        /// <summary>
        /// -1 matches no wave, which forces CacheFrontier to rebuild on first use. Initialize
        /// resets it.
        /// </summary>
        private int frontierWave = -1;
        /// <summary>
        /// Stays false until the first rebuild, so the first Council refresh always builds meshes
        /// even if the hash equals the default lastHash of 0.
        /// </summary>
        private bool hasHash;
        /// <summary>
        /// -1 means no owner's layer shows until Refresh names the local owner, unless allied
        /// territories are on.
        /// </summary>
        private int visibleLocalOwner = -1;
        private bool requestedVisible = true;
        private bool alliedTerritories;
        /// <summary>
        /// Calling this again skips owners that already have a layer, so nothing is duplicated, but
        /// it clears the cached hash and frontier so the next Refresh rebuilds. Colors are indexed
        /// by owner modulo the array length, so fewer than four colors repeat.
        /// </summary>
        public void Initialize(CanyonTerrain terrain, Color[] colors = null)
        {
            map = terrain;
            ownerColors = colors != null && colors.Length > 0 ? colors : new[]
            {
                new Color(1f, 0.71f, 0.27f), new Color(0.21f, 0.79f, 0.83f),
                new Color(0.80f, 0.53f, 0.92f), new Color(0.96f, 0.47f, 0.38f)
            };
            Material source = Resources.Load<Material>("Art/Range");
            // With the material missing, no layers are made, and Refresh then skips every owner
            // whose mesh is null.
            if (source == null) { Debug.LogError("Command territory needs the Art/Range material."); return; }
            for (int owner = 0; owner < layers.Length; owner++)
            {
                if (layers[owner] != null) continue;
                var layer = new GameObject("Commander " + (owner + 1) + " deployment territory");
                layer.transform.SetParent(transform, false);
                layer.transform.localPosition = Vector3.zero;
                layer.transform.localRotation = Quaternion.identity;
                layer.transform.localScale = Vector3.one;
                meshes[owner] = new Mesh
                {
                    name = "Commander influence edge " + owner,
                    indexFormat = IndexFormat.UInt32
                };
                // MarkDynamic suits a mesh that is rewritten on every state change. UInt32 indices
                // allow more than 65,535 vertices.
                meshes[owner].MarkDynamic();
                layer.AddComponent<MeshFilter>().sharedMesh = meshes[owner];
                // Each owner gets its own copy of the source material, so setting one owner's
                // color leaves the others unchanged. OnDestroy frees these copies.
                materials[owner] = new Material(source) { name = "Commander influence color " + owner };
                MeshRenderer renderer = layer.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = materials[owner];
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                layers[owner] = layer;
                banners[owner] = WarBannerPresentation.Create(transform, map, ownerColors[owner % ownerColors.Length]);
            }
            hasHash = false;
            frontierWave = -1;
        }
        /// <summary>
        /// Hiding also hides every banner. Showing again does not restore the banners; they
        /// reappear only on the next Refresh.
        /// </summary>
        public void SetVisible(bool visible)
        {
            requestedVisible = visible;
            UpdateLayerVisibility();
            if (!visible) foreach (WarBannerPresentation banner in banners) if (banner != null) banner.Show(Vector3.zero, false, true);
        }
        /// <summary>
        /// A layer shows only when display is requested, when it belongs to the local owner or
        /// allied display is on, and when its mesh has vertices. Empty territories therefore never
        /// leave a visible object.
        /// </summary>
        private void UpdateLayerVisibility()
        {
            for (int owner = 0; owner < layers.Length; owner++)
                if (layers[owner] != null)
                    layers[owner].SetActive(requestedVisible && (alliedTerritories || owner == visibleLocalOwner) && meshes[owner] != null && meshes[owner].vertexCount > 0);
        }
        /// <summary>
        /// Banners are placed whenever the view is visible and a council exists, in any phase.
        /// Territory meshes are handled only in the Council phase.
        /// </summary>
        public void Refresh(CouncilModel council, int localOwner, bool visible = true, bool showAlliedTerritories = false)
        {
            visibleLocalOwner = localOwner;
            alliedTerritories = showAlliedTerritories;
            bool councilVisible = visible && council != null && council.Phase == Phase.Council;
            requestedVisible = councilVisible;
            UpdateLayerVisibility();
            if (!visible || council == null || map == null || ownerColors == null)
            {
                foreach (WarBannerPresentation banner in banners) if (banner != null) banner.Show(Vector3.zero, false, true);
                return;
            }
            for (int owner = 0; owner < banners.Length; owner++)
            {
                if (banners[owner] == null) continue;
                // The owner index is checked against the player count before commander is read. So
                // placed is false for missing players, and commander is never dereferenced as
                // null.
                bool placed = owner < council.Players.Length && council.Players[owner].IsActive && council.Players[owner].HasRally;
                CommanderState commander = owner < council.Players.Length ? council.Players[owner] : null;
                banners[owner].Show(placed ? new Vector3(commander.RallyX, 0, commander.RallyZ) : Vector3.zero, placed, true);
            }
            if (!councilVisible) return;
            int hash = StateHash(council, localOwner, showAlliedTerritories);
            // Skips the rebuild when nothing hashed has changed. Anything that alters the circles
            // but is not read by StateHash will not trigger a rebuild.
            if (hasHash && hash == lastHash) return;
            lastHash = hash;
            hasHash = true;
            for (int owner = 0; owner < layers.Length; owner++)
            {
                if (meshes[owner] == null) continue;
                // Without allied display, other owners' meshes are emptied so no stale territory
                // remains.
                if (owner != localOwner && !showAlliedTerritories)
                {
                    meshes[owner].Clear();
                    layers[owner].SetActive(false);
                    continue;
                }
                vertices.Clear();
                triangles.Clear();
                List<InfluenceCircle> circles = CommanderInfluence.GetCircles(council, owner);
                bool isLocal = owner == localOwner;
                // A commander without a rally point is still placing. This switches their rim to
                // the dashed style and adds the frontier trace.
                bool placing = owner < council.Players.Length && !council.Players[owner].HasRally;
                // Ribbon widths are 0.46 for the local commander while placing, 0.38 for the local
                // commander once placed, and 0.16 for everyone else.
                float width = isLocal ? (placing ? 0.46f : 0.38f) : 0.16f;
                foreach (InfluenceCircle circle in circles)
                {
                    // While placing, the step count grows so each arc piece stays near 2.3 units.
                    // Radius 60 gives ceil(377 / 2.3) = 164 steps, while radius 30 gives 82, so
                    // the minimum of 120 applies.
                    int steps = placing ? Mathf.Max(ArcSteps, Mathf.CeilToInt(circle.Radius * Mathf.PI * 2f / 2.3f)) : ArcSteps;
                    for (int i = 0; i < steps; i++)
                    {
                        // Odd pieces are skipped while placing, which leaves a dashed rim.
                        if (placing && i % 2 != 0) continue;
                        float a = i * Mathf.PI * 2f / steps;
                        float b = (i + 1) * Mathf.PI * 2f / steps;
                        float angle = (a + b) * 0.5f;
                        Vector3 center = new Vector3(circle.X + Mathf.Cos(angle) * circle.Radius, 0, circle.Z + Mathf.Sin(angle) * circle.Radius);
                        // The midpoint test drops pieces inside another circle of this owner,
                        // leaving only the outer outline of overlapping circles. The endpoint test
                        // below drops pieces that cross into locked ground.
                        if (!map.IsPositionUnlocked(center, council.Wave) || Covered(center, circle.SquadId, circles)) continue;
                        Vector3 f = new Vector3(circle.X + Mathf.Cos(a) * circle.Radius, 0, circle.Z + Mathf.Sin(a) * circle.Radius);
                        Vector3 t = new Vector3(circle.X + Mathf.Cos(b) * circle.Radius, 0, circle.Z + Mathf.Sin(b) * circle.Radius);
                        if (!map.IsPositionUnlocked(f, council.Wave) || !map.IsPositionUnlocked(t, council.Wave)) continue;
                        Edge(circle, a, b, width);
                    }
                    // Only the seed circle of a placing commander traces the unlocked-area
                    // frontier inside it.
                    if (circle.IsSeed && placing) InitialFrontier(circle, council.Wave, width);
                }
                Mesh mesh = meshes[owner];
                mesh.Clear();
                mesh.SetVertices(vertices);
                mesh.SetTriangles(triangles, 0);
                mesh.RecalculateBounds();
                Color color = ownerColors[owner % ownerColors.Length];
                // Other owners' colors sit only 36% of the way from a dark green toward their own
                // color, so they read dimmer than the local owner's color.
                if (!isLocal) color = Color.Lerp(new Color(0.24f, 0.35f, 0.27f), color, 0.36f);
                color.a = 1f;
                materials[owner].color = color;
                // The color is also set when the shader exposes _BaseColor, since such shaders
                // take their tint from that property rather than from the main color.
                if (materials[owner].HasProperty("_BaseColor")) materials[owner].SetColor("_BaseColor", color);
                layers[owner].SetActive(requestedVisible && vertices.Count > 0);
            }
        }
        /// <summary>
        /// Compares squared distances against the other circle's radius shrunk by 0.06. A point on
        /// or just inside another rim therefore still counts as uncovered, and touching circles
        /// keep both outlines. Circles that share the source SquadId never cover each other.
        /// </summary>
        private static bool Covered(Vector3 p, int source, List<InfluenceCircle> circles)
        {
            foreach (InfluenceCircle other in circles)
            {
                if (other.SquadId == source) continue;
                float dx = p.x - other.X, dz = p.z - other.Z;
                if (dx * dx + dz * dz < (other.Radius - 0.06f) * (other.Radius - 0.06f)) return true;
            }
            return false;
        }
        /// <summary>
        /// Clips the cached frontier edges to the circle, cuts them into pieces of about 2.3 units,
        /// and draws every other piece. For example, a 9.2-unit chord gives 4 pieces and draws
        /// pieces 0 and 2. These ribbons sit 0.24 above the ground, slightly higher than the 0.19
        /// rim ribbons.
        /// </summary>
        private void InitialFrontier(InfluenceCircle circle, int wave, float width)
        {
            CacheFrontier(wave);
            foreach (FrontierEdge cached in frontierEdges)
            {
                Vector3 a = cached.A, b = cached.B;
                if (!ClipCircle(ref a, ref b, circle)) continue;
                int steps = Mathf.Max(1, Mathf.CeilToInt(Vector3.Distance(a, b) / 2.3f));
                for (int i = 0; i < steps; i += 2)
                {
                    Vector3 from = Vector3.Lerp(a, b, i / (float)steps), to = Vector3.Lerp(a, b, (i + 1f) / steps);
                    // The offset is perpendicular to the piece in the ground plane, with half the
                    // width on each side.
                    Vector3 side = Vector3.Cross(Vector3.up, to - from).normalized * (width * 0.5f);
                    from.y = map.GroundHeight(from) + 0.24f;
                    to.y = map.GroundHeight(to) + 0.24f;
                    Quad(from - side, to - side, to + side, from + side);
                }
            }
        }
        /// <summary>
        /// Samples the unlocked state on an 83 by 94 grid spaced 4 units apart, covering x from
        /// -164 to 164 and z from -216 to 156. For each cell it finds where the state flips along
        /// its four edges, taken in order around the cell. Crossings are paired in that order into
        /// segments, so a cell with four crossings yields two segments. The cache is rebuilt only
        /// when the wave changes, and no frontier is traced outside the grid.
        /// </summary>
        private void CacheFrontier(int wave)
        {
            if (frontierWave == wave) return;
            frontierWave = wave;
            frontierEdges.Clear();
            const int columns = 82, rows = 93;
            bool[,] unlocked = new bool[columns + 1, rows + 1];
            for (int x = 0; x <= columns; x++)
                for (int z = 0; z <= rows; z++)
                    unlocked[x, z] = map.IsPositionUnlocked(new Vector3(-164f + x * 4f, 0, -216f + z * 4f), wave);
            Vector3[] crossings = new Vector3[4];
            for (int x = 0; x < columns; x++)
            {
                for (int z = 0; z < rows; z++)
                {
                    Vector3 corner = new Vector3(-164f + x * 4f, 0, -216f + z * 4f);
                    Vector3 right = corner + Vector3.right * 4f;
                    Vector3 far = right + Vector3.forward * 4f;
                    Vector3 front = corner + Vector3.forward * 4f;
                    int count = 0;
                    if (unlocked[x, z] != unlocked[x + 1, z]) crossings[count++] = FrontierCrossing(corner, right, unlocked[x, z], wave);
                    if (unlocked[x + 1, z] != unlocked[x + 1, z + 1]) crossings[count++] = FrontierCrossing(right, far, unlocked[x + 1, z], wave);
                    if (unlocked[x + 1, z + 1] != unlocked[x, z + 1]) crossings[count++] = FrontierCrossing(far, front, unlocked[x + 1, z + 1], wave);
                    if (unlocked[x, z + 1] != unlocked[x, z]) crossings[count++] = FrontierCrossing(front, corner, unlocked[x, z + 1], wave);
                    for (int i = 0; i + 1 < count; i += 2)
                        frontierEdges.Add(new FrontierEdge(crossings[i], crossings[i + 1]));
                }
            }
        }
        /// <summary>
        /// Six halvings narrow the flip to 4 / 64 = 0.0625 units along a 4-unit cell edge. The
        /// returned end is always the one on the unlocked side.
        /// </summary>
        private Vector3 FrontierCrossing(Vector3 a, Vector3 b, bool aInside, int wave)
        {
            for (int iteration = 0; iteration < 6; iteration++)
            {
                Vector3 middle = (a + b) * 0.5f;
                if (map.IsPositionUnlocked(middle, wave) == aInside) a = middle; else b = middle;
            }
            return aInside ? a : b;
        }
        /// <summary>
        /// Solves |a + t(b − a) − centre|² = r² in the XZ plane for t, clamps the two roots to
        /// 0..1, and moves a and b onto that span. Returns false for a near-zero-length segment, a
        /// line that misses the circle, or a span that lies outside the segment.
        /// </summary>
        private static bool ClipCircle(ref Vector3 a, ref Vector3 b, InfluenceCircle circle)
        {
            Vector3 d = b - a; float dx = a.x - circle.X, dz = a.z - circle.Z;
            float A = d.x * d.x + d.z * d.z; if (A < 0.00001f) return false;
            float B = 2f * (dx * d.x + dz * d.z), C = dx * dx + dz * dz - circle.Radius * circle.Radius;
            float disc = B * B - 4f * A * C; if (disc < 0f) return false;
            float root = Mathf.Sqrt(disc), from = Mathf.Max(0f, (-B - root) / (2f * A)), to = Mathf.Min(1f, (-B + root) / (2f * A));
            if (from >= to) return false;
            Vector3 start = a; a = start + d * from; b = start + d * to; return true;
        }
        /// <summary>
        /// The ribbon straddles the rim, with half the width inside the radius and half outside.
        /// </summary>
        private void Edge(InfluenceCircle circle, float a, float b, float width)
        {
            Vector3 innerStart = Point(circle, a, circle.Radius - width * 0.5f);
            Vector3 innerEnd = Point(circle, b, circle.Radius - width * 0.5f);
            Vector3 outerEnd = Point(circle, b, circle.Radius + width * 0.5f);
            Vector3 outerStart = Point(circle, a, circle.Radius + width * 0.5f);
            Quad(innerStart, innerEnd, outerEnd, outerStart);
        }
        private Vector3 Point(InfluenceCircle circle, float angle, float radius)
        {
            Vector3 p = new Vector3(circle.X + Mathf.Cos(angle) * radius, 0, circle.Z + Mathf.Sin(angle) * radius);
            // Raised 0.19 above the sampled ground so the ribbon sits just over the terrain
            // surface.
            p.y = map.GroundHeight(p) + 0.19f;
            return p;
        }
        /// <summary>
        /// Corners go in order around the quad for the fan a-b-c and a-c-d. doubleSided adds the
        /// same two triangles wound the other way, so the back face also renders.
        /// </summary>
        private void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, bool doubleSided = false)
        {
            int i = vertices.Count;
            vertices.Add(a); vertices.Add(b); vertices.Add(c); vertices.Add(d);
            triangles.Add(i); triangles.Add(i + 1); triangles.Add(i + 2);
            triangles.Add(i); triangles.Add(i + 2); triangles.Add(i + 3);
            if (doubleSided)
            {
                triangles.Add(i + 2); triangles.Add(i + 1); triangles.Add(i);
                triangles.Add(i + 3); triangles.Add(i + 2); triangles.Add(i);
            }
        }
        /// <summary>
        /// Mixes in the wave, the local owner and the allied flag. For each included commander it
        /// adds activity, home and rally, plus every squad's id, slot, star, placement flag and
        /// position. unchecked lets the multiply-by-31 chain wrap on overflow instead of throwing.
        /// When allied display is off, other commanders are left out, so their changes cause no
        /// rebuild.
        /// </summary>
        private static int StateHash(CouncilModel council, int localOwner, bool showAlliedTerritories)
        {
            unchecked
            {
                int hash = 17 + localOwner * 31 + council.Wave * 397 + (showAlliedTerritories ? 7919 : 0);
                foreach (CommanderState c in council.Players)
                {
                    if (!showAlliedTerritories && c.Id != localOwner) continue;
                    hash = hash * 31 + (c.IsActive ? 1 : 0);
                    hash = hash * 31 + (c.HasHome ? 1 : 0);
                    hash = hash * 31 + c.HomeX.GetHashCode();
                    hash = hash * 31 + c.HomeZ.GetHashCode();
                    hash = hash * 31 + (c.HasRally ? 1 : 0);
                    hash = hash * 31 + c.RallyX.GetHashCode();
                    hash = hash * 31 + c.RallyZ.GetHashCode();
                    foreach (SquadState s in c.Squads)
                    {
                        hash = hash * 31 + s.Id;
                        hash = hash * 31 + s.Slot;
                        hash = hash * 31 + s.Star;
                        hash = hash * 31 + (s.FreePlaced ? 1 : 0);
                        hash = hash * 31 + s.X.GetHashCode();
                        hash = hash * 31 + s.Z.GetHashCode();
                    }
                }
                return hash;
            }
        }
        /// <summary>
        /// Frees the meshes and material copies made in Initialize. The shared source material
        /// loaded from Resources is not destroyed.
        /// </summary>
        private void OnDestroy()
        {
            foreach (Mesh mesh in meshes) if (mesh != null) Destroy(mesh);
            foreach (Material material in materials) if (material != null) Destroy(material);
        }

        private struct FrontierEdge
        {
            public Vector3 A, B;
            public FrontierEdge(Vector3 a, Vector3 b) { A = a; B = b; }
        }
    }
}
