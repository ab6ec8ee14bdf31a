// Stand-in for the engine's physics queries (Physics, RaycastHit, Collider, BoxCollider, MeshCollider):
// rays are intersected for real with every collider on an active object. Colliders read their
// transforms when queried, so SyncTransforms has nothing to push.
using System;
using System.Collections.Generic;

namespace UnityEngine {
    public enum QueryTriggerInteraction { Ignore = 1 }

    public struct RaycastHit {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
        public Collider collider { get; internal set; }
    }

    public static class Physics {
        internal static readonly List<Collider> colliders = new List<Collider>();

        /// <summary>One hit per collider (its nearest), in no set order; a ray starting inside a box does not hit it.</summary>
        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) {
            int count = 0;
            if (ray.direction == Vector3.zero) return 0;
            foreach (Collider collider in colliders) {
                if (count >= results.Length) break;
                if (!collider || !collider.gameObject.activeInHierarchy) continue;
                if (collider.Raycast(ray, maxDistance, out RaycastHit hit)) { hit.collider = collider; results[count++] = hit; }
            }
            return count;
        }

        public static void SyncTransforms() { }
    }

    public class Collider : Component {
        internal override void OnAdded() => Physics.colliders.Add(this);
        internal override void OnDestroyed() { base.OnDestroyed(); Physics.colliders.Remove(this); }
        internal virtual bool Raycast(Ray ray, float maxDistance, out RaycastHit hit) { hit = default; return false; }
    }

    public sealed class BoxCollider : Collider {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        // As in the engine, a box added beside a mesh fits the mesh's bounds.
        internal override void OnAdded() {
            base.OnAdded();
            Mesh mesh = GetComponent<MeshFilter>()?.sharedMesh;
            if (mesh != null) { center = mesh.bounds.center; size = mesh.bounds.size; }
        }

        // Slab test in the collider's local space; the ray parameter is the same there as in the world.
        internal override bool Raycast(Ray ray, float maxDistance, out RaycastHit hit) {
            hit = default;
            Matrix4x4 toLocal = transform.worldToLocalMatrix;
            Vector3 o = toLocal.MultiplyPoint3x4(ray.origin), d = toLocal.MultiplyVector(ray.direction);
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            int axis = -1;
            for (int i = 0; i < 3; i++) {
                float half = Math.Abs(size[i]) * 0.5f, lo = center[i] - half, hi = center[i] + half;
                if (Math.Abs(d[i]) < 1e-12f) { if (o[i] < lo || o[i] > hi) return false; continue; }
                float t1 = (lo - o[i]) / d[i], t2 = (hi - o[i]) / d[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > enter) { enter = t1; axis = i; }
                if (t2 < exit) exit = t2;
            }
            if (axis < 0 || enter < 0f || enter > exit || enter > maxDistance) return false;
            var local = Vector3.zero; local[axis] = d[axis] > 0f ? -1f : 1f;
            // The transpose of the world-to-local matrix carries local normals to the world.
            Vector3 normal = new Vector3(toLocal.m00 * local.x + toLocal.m10 * local.y + toLocal.m20 * local.z,
                toLocal.m01 * local.x + toLocal.m11 * local.y + toLocal.m21 * local.z, toLocal.m02 * local.x + toLocal.m12 * local.y + toLocal.m22 * local.z);
            hit.point = ray.origin + ray.direction * enter; hit.normal = normal.normalized; hit.distance = enter;
            return true;
        }
    }

    /// <summary>
    /// Raycasts hit the front faces (the winding that faces the ray) of the mesh's triangles. The world-space
    /// triangles and a bounding volume hierarchy over them are rebuilt when the mesh or the transform changes.
    /// </summary>
    public sealed class MeshCollider : Collider {
        public Mesh sharedMesh { get; set; }
        // As in the engine, a mesh collider added beside a MeshFilter takes its mesh.
        internal override void OnAdded() { base.OnAdded(); sharedMesh = GetComponent<MeshFilter>()?.sharedMesh; }

        Mesh cachedMesh; int cachedVersion; Matrix4x4 cachedMatrix;
        Vector3[] a, e1, e2;       // per triangle: first corner and its two edges
        Vector3[] nodeMin, nodeMax; // per node: box
        int[] nodeStart, nodeCount; // leaf: first triangle slot and count; inner: left child index, count 0 (right = left + 1)
        int[] order; int nodes;
        readonly int[] stack = new int[64];

        internal override bool Raycast(Ray ray, float maxDistance, out RaycastHit hit) {
            hit = default;
            Mesh mesh = sharedMesh;
            if (mesh == null) return false;
            Matrix4x4 matrix = transform.localToWorldMatrix;
            if (!ReferenceEquals(mesh, cachedMesh) || mesh.version != cachedVersion || !matrix.Equals(cachedMatrix)) Build(mesh, matrix);
            if (nodes == 0) return false;
            Vector3 o = ray.origin, d = ray.direction, inv = new Vector3(1f / d.x, 1f / d.y, 1f / d.z);
            float best = maxDistance; int bestTri = -1, top = 0;
            stack[top++] = 0;
            while (top > 0) {
                int n = stack[--top];
                if (!HitsBox(nodeMin[n], nodeMax[n], o, inv, best)) continue;
                if (nodeCount[n] == 0) { stack[top++] = nodeStart[n]; stack[top++] = nodeStart[n] + 1; continue; }
                for (int k = nodeStart[n], end = k + nodeCount[n]; k < end; k++) {
                    int t = order[k];
                    // Moller-Trumbore; det > 0 only for a triangle whose front faces the ray.
                    Vector3 p = Vector3.Cross(d, e2[t]);
                    float det = Vector3.Dot(e1[t], p);
                    if (det < 1e-12f) continue;
                    Vector3 s = o - a[t];
                    float u = Vector3.Dot(s, p) / det;
                    if (u < 0f || u > 1f) continue;
                    Vector3 q = Vector3.Cross(s, e1[t]);
                    float v = Vector3.Dot(d, q) / det;
                    if (v < 0f || u + v > 1f) continue;
                    float dist = Vector3.Dot(e2[t], q) / det;
                    if (dist >= 0f && dist <= best) { best = dist; bestTri = t; }
                }
            }
            if (bestTri < 0) return false;
            hit.point = o + d * best; hit.normal = Vector3.Cross(e1[bestTri], e2[bestTri]).normalized; hit.distance = best;
            return true;
        }

        static bool HitsBox(Vector3 lo, Vector3 hi, Vector3 o, Vector3 inv, float maxT) {
            float enter = 0f, exit = maxT;
            for (int i = 0; i < 3; i++) {
                float t1 = (lo[i] - o[i]) * inv[i], t2 = (hi[i] - o[i]) * inv[i];
                if (float.IsNaN(t1) || float.IsNaN(t2)) { if (o[i] < lo[i] || o[i] > hi[i]) return false; continue; }
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > enter) enter = t1;
                if (t2 < exit) exit = t2;
                if (enter > exit) return false;
            }
            return true;
        }

        void Build(Mesh mesh, Matrix4x4 matrix) {
            cachedMesh = mesh; cachedVersion = mesh.version; cachedMatrix = matrix;
            Vector3[] vertices = mesh.RawVertices;
            var w = new Vector3[vertices.Length];
            for (int i = 0; i < w.Length; i++) w[i] = matrix.MultiplyPoint3x4(vertices[i]);
            int triangleCount = 0;
            foreach (int[] s in mesh.SubMeshes) triangleCount += s.Length / 3;
            a = new Vector3[triangleCount]; e1 = new Vector3[triangleCount]; e2 = new Vector3[triangleCount];
            var centre = new Vector3[triangleCount];
            int tri = 0;
            foreach (int[] s in mesh.SubMeshes)
                for (int k = 0; k + 2 < s.Length; k += 3, tri++) {
                    Vector3 p0 = w[s[k]], p1 = w[s[k + 1]], p2 = w[s[k + 2]];
                    a[tri] = p0; e1[tri] = p1 - p0; e2[tri] = p2 - p0; centre[tri] = (p0 + p1 + p2) / 3f;
                }
            order = new int[triangleCount];
            for (int i = 0; i < triangleCount; i++) order[i] = i;
            int capacity = Math.Max(1, 2 * triangleCount);
            nodeMin = new Vector3[capacity]; nodeMax = new Vector3[capacity]; nodeStart = new int[capacity]; nodeCount = new int[capacity];
            nodes = 0;
            if (triangleCount > 0) { nodes = 1; Split(0, 0, triangleCount, centre); }
        }

        // Node n covers order[start..end); it is split at the middle of its triangles' centres along the
        // longest axis (in halves where that separates nothing) until leaves hold 8 or fewer.
        void Split(int n, int start, int end, Vector3[] centre) {
            if (end - start <= 8) {
                Vector3 lo = Vector3.positiveInfinity, hi = -Vector3.positiveInfinity;
                for (int k = start; k < end; k++) {
                    int t = order[k];
                    Vector3 p0 = a[t], p1 = a[t] + e1[t], p2 = a[t] + e2[t];
                    lo = Vector3.Min(lo, Vector3.Min(p0, Vector3.Min(p1, p2))); hi = Vector3.Max(hi, Vector3.Max(p0, Vector3.Max(p1, p2)));
                }
                nodeMin[n] = lo; nodeMax[n] = hi; nodeStart[n] = start; nodeCount[n] = end - start;
                return;
            }
            Vector3 clo = Vector3.positiveInfinity, chi = -Vector3.positiveInfinity;
            for (int k = start; k < end; k++) { clo = Vector3.Min(clo, centre[order[k]]); chi = Vector3.Max(chi, centre[order[k]]); }
            Vector3 extent = chi - clo;
            int axis = extent.x >= extent.y && extent.x >= extent.z ? 0 : extent.y >= extent.z ? 1 : 2;
            float middle = (clo[axis] + chi[axis]) * 0.5f;
            int mid = start;
            for (int k = start; k < end; k++)
                if (centre[order[k]][axis] < middle) { (order[k], order[mid]) = (order[mid], order[k]); mid++; }
            if (mid == start || mid == end) mid = (start + end) / 2;
            int left = nodes; nodes += 2;
            Split(left, start, mid, centre); Split(left + 1, mid, end, centre);
            nodeMin[n] = Vector3.Min(nodeMin[left], nodeMin[left + 1]); nodeMax[n] = Vector3.Max(nodeMax[left], nodeMax[left + 1]);
            nodeStart[n] = left; nodeCount[n] = 0;
        }
    }
}
