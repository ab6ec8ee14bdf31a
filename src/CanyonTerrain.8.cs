using System;
using System.Collections.Generic;
using UnityEngine;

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

        public Vector3 BarrierPosition => throw new NotImplementedException();

        private void CreatePalette() { throw new NotImplementedException(); }
        private void Emit(Group group, Transform parent, string name, bool decorative, bool collide) { throw new NotImplementedException(); }
        private void Box(Group g, string material, Vector3 center, Vector3 size, float yaw) { throw new NotImplementedException(); }
        private void Rock(Group g, string material, Vector3 center, float size, float height, int detail) { throw new NotImplementedException(); }
        private void Cone(Group g, string material, Vector3 center, float radius, float height, int sides) { throw new NotImplementedException(); }
        private void Cylinder(Group g, string material, Vector3 center, float radius, float height, int sides) { throw new NotImplementedException(); }
        private void Cliff(Group g, Vector3 center, float width, float height, bool flip) { throw new NotImplementedException(); }
        private void Pine(Group g, Vector3 position, float scale) { throw new NotImplementedException(); }
        private void DeadTree(Group g, Vector3 position, float scale) { throw new NotImplementedException(); }
        private void CityHouse(Group g, Vector3 position, Vector3 size, int style) { throw new NotImplementedException(); }
        private void Standard(Group g, Vector3 position, float height, float yaw, int owner) { throw new NotImplementedException(); }
        private void WornTrail(Group g, Vector3[] points, int style) { throw new NotImplementedException(); }
        private void Ribbon(Batch b, Vector3[] points, float width, float lift) { throw new NotImplementedException(); }
        private void Ring(Batch b, Vector3 center, float radius, float width, int segments) { throw new NotImplementedException(); }
        private void Stronghold(Group group) { throw new NotImplementedException(); }
        private void BuildCaves(Group group) { throw new NotImplementedException(); }
        private void DefineCaves() { throw new NotImplementedException(); }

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
        private float Range(float min, float max) { throw new NotImplementedException(); }
        private static bool NearMountainPass(Vector3 p, float margin) { throw new NotImplementedException(); }
        private float DistanceToRoutes(Vector3 p) { throw new NotImplementedException(); }
        private float DistanceToSlots(Vector3 p) { throw new NotImplementedException(); }
        private float MainRoadDistance(Vector3 p) { throw new NotImplementedException(); }
        private float MountainPassRidgeHeight(Vector3 p) { throw new NotImplementedException(); }
        private bool HideCliff(Vector3 p, float radius) { throw new NotImplementedException(); }
        private bool NearCave(Vector3 p, float margin) { throw new NotImplementedException(); }
    }
}
