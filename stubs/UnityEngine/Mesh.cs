// Stand-in for UnityEngine.Mesh, CombineInstance and UnityEngine.Rendering.IndexFormat: mesh data
// held in memory (nothing is uploaded or drawn), with the engine's bounds, normals and combining maths.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering {
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
}

namespace UnityEngine {
    public struct CombineInstance {
        public Mesh mesh { get; set; }
        public Matrix4x4 transform { get; set; }
    }

    public sealed class Mesh : Object {
        Vector3[] vertexData = new Vector3[0], normalData = new Vector3[0];
        Vector2[] uvData = new Vector2[0], uv2Data = new Vector2[0];
        Color[] colorData = new Color[0];
        readonly List<int[]> subMeshes = new List<int[]> { new int[0] };
        Bounds boundsData;
        internal int version;

        public Mesh() { name = ""; }

        public IndexFormat indexFormat { get; set; }
        public int vertexCount => vertexData.Length;
        public Bounds bounds => boundsData;
        public Vector3[] vertices { get => (Vector3[])vertexData.Clone(); set => SetPositions(value); }
        /// <summary>
        /// Neither this setter nor uv below checks the array's length. Unity logs an error and
        /// keeps the old data when the length differs from the vertex count.
        /// </summary>
        public Vector3[] normals { get => (Vector3[])normalData.Clone(); set { normalData = (Vector3[])value.Clone(); version++; } }
        public Vector2[] uv { get => (Vector2[])uvData.Clone(); set { uvData = (Vector2[])value.Clone(); version++; } }
        public Vector2[] uv2 => (Vector2[])uv2Data.Clone();
        public int[] triangles {
            get { var all = new List<int>(); foreach (int[] s in subMeshes) all.AddRange(s); return all.ToArray(); }
            set { if (ValidIndices(value)) { subMeshes.Clear(); subMeshes.Add((int[])value.Clone()); Changed(); } }
        }
        internal IReadOnlyList<int[]> SubMeshes => subMeshes;
        internal Vector3[] RawVertices => vertexData;

        public void SetVertices(List<Vector3> inVertices) => SetPositions(inVertices.ToArray());
        public void SetColors(List<Color> inColors) { colorData = inColors.ToArray(); version++; }
        public void SetUVs(int channel, List<Vector2> uvs) {
            if (channel == 0) uvData = uvs.ToArray(); else if (channel == 1) uv2Data = uvs.ToArray();
            version++;
        }
        public void SetTriangles(List<int> inTriangles, int submesh) {
            if (submesh < 0 || submesh >= subMeshes.Count) { Debug.LogError("Failed setting triangles. Submesh index is out of bounds."); return; }
            int[] indices = inTriangles.ToArray();
            if (ValidIndices(indices)) { subMeshes[submesh] = indices; Changed(); }
        }
        public uint GetIndexCount(int submesh) {
            if (submesh < 0 || submesh >= subMeshes.Count) { Debug.LogError("Failed getting indices. Submesh index is out of bounds."); return 0; }
            return (uint)subMeshes[submesh].Length;
        }

        public void Clear() {
            vertexData = new Vector3[0]; normalData = new Vector3[0]; uvData = new Vector2[0]; uv2Data = new Vector2[0]; colorData = new Color[0];
            subMeshes.Clear(); subMeshes.Add(new int[0]); boundsData = default; version++;
        }
        /// <summary>
        /// Does nothing in this stub. In Unity it marks the buffers for frequent updates, which
        /// changes only how they are uploaded, not the data.
        /// </summary>
        public void MarkDynamic() { }

        void SetPositions(Vector3[] positions) {
            if (positions.Length > 65535 && indexFormat == IndexFormat.UInt16) {
                Debug.LogError($"Mesh.vertices is too large: {positions.Length} vertices need IndexFormat.UInt32 (mesh '{name}').");
                return;
            }
            vertexData = (Vector3[])positions.Clone(); version++;
        }

        bool ValidIndices(int[] indices) {
            if (indices.Length % 3 != 0) { Debug.LogError("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3."); return false; }
            foreach (int i in indices)
                if (i < 0 || i >= vertexData.Length) { Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices."); return false; }
            return true;
        }

        void Changed() { version++; RecalculateBounds(); }

        public void RecalculateBounds() {
            boundsData = vertexData.Length == 0 ? default : new Bounds(vertexData[0], Vector3.zero);
            foreach (Vector3 p in vertexData) boundsData.Encapsulate(p);
            version++;
        }

        // Each vertex gets the sum of its triangles' face normals (area weighted), normalised.
        public void RecalculateNormals() {
            var sum = new Vector3[vertexData.Length];
            foreach (int[] s in subMeshes)
                for (int t = 0; t + 2 < s.Length; t += 3) {
                    Vector3 a = vertexData[s[t]], face = Vector3.Cross(vertexData[s[t + 1]] - a, vertexData[s[t + 2]] - a);
                    sum[s[t]] += face; sum[s[t + 1]] += face; sum[s[t + 2]] += face;
                }
            for (int i = 0; i < sum.Length; i++) sum[i] = sum[i].normalized;
            normalData = sum; version++;
        }

        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices) {
            var positions = new List<Vector3>(); var normalList = new List<Vector3>(); var colorList = new List<Color>();
            var uvList = new List<Vector2>(); var uv2List = new List<Vector2>(); var parts = new List<int[]>();
            bool hasNormals = false, hasColors = false, hasUv = false, hasUv2 = false;
            foreach (CombineInstance c in combine) if (c.mesh != null) {
                hasNormals |= c.mesh.normalData.Length > 0; hasColors |= c.mesh.colorData.Length > 0;
                hasUv |= c.mesh.uvData.Length > 0; hasUv2 |= c.mesh.uv2Data.Length > 0;
            }
            for (int k = 0; k < combine.Length; k++) {
                Mesh source = combine[k].mesh;
                if (source == null) { Debug.LogError($"Combine mesh instance {k} is null."); continue; }
                Matrix4x4 m = combine[k].transform;
                int offset = positions.Count, n = source.vertexData.Length;
                for (int i = 0; i < n; i++) {
                    positions.Add(useMatrices ? m.MultiplyPoint3x4(source.vertexData[i]) : source.vertexData[i]);
                    if (hasNormals) {
                        Vector3 normal = i < source.normalData.Length ? source.normalData[i] : Vector3.zero;
                        normalList.Add(useMatrices ? m.MultiplyNormal(normal) : normal);
                    }
                    if (hasColors) colorList.Add(i < source.colorData.Length ? source.colorData[i] : Color.white);
                    if (hasUv) uvList.Add(i < source.uvData.Length ? source.uvData[i] : Vector2.zero);
                    if (hasUv2) uv2List.Add(i < source.uv2Data.Length ? source.uv2Data[i] : Vector2.zero);
                }
                // Only submesh 0 of each source is combined. This matches Unity's default
                // subMeshIndex of 0, but this CombineInstance has no subMeshIndex to pick another.
                int[] indices = (int[])source.subMeshes[0].Clone();
                for (int i = 0; i < indices.Length; i++) indices[i] += offset;
                parts.Add(indices);
            }
            if (positions.Count > 65535 && indexFormat == IndexFormat.UInt16) {
                Debug.LogError($"Combined mesh '{name}' has {positions.Count} vertices, more than IndexFormat.UInt16 can address.");
                return;
            }
            vertexData = positions.ToArray(); normalData = normalList.ToArray(); colorData = colorList.ToArray();
            uvData = uvList.ToArray(); uv2Data = uv2List.ToArray();
            subMeshes.Clear();
            if (mergeSubMeshes) {
                var merged = new List<int>(); foreach (int[] p in parts) merged.AddRange(p);
                subMeshes.Add(merged.ToArray());
            } else subMeshes.AddRange(parts);
            if (subMeshes.Count == 0) subMeshes.Add(new int[0]);
            Changed();
        }

        // The engine's built-in cube: 24 vertices (four per face), outward normals, 0..1 UVs per face.
        internal static Mesh UnitCube() {
            var mesh = new Mesh { name = "Cube" };
            var v = new Vector3[24]; var normal = new Vector3[24]; var uvs = new Vector2[24]; var tris = new int[36];
            Vector3[] axes = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
            for (int f = 0; f < 6; f++) {
                Vector3 n = axes[f], u = n.y != 0f ? Vector3.right : Vector3.up, w = Vector3.Cross(u, n);
                // Corners run clockwise seen from outside, the engine's front-face winding.
                v[f * 4] = (n - u - w) * 0.5f; v[f * 4 + 1] = (n - u + w) * 0.5f;
                v[f * 4 + 2] = (n + u + w) * 0.5f; v[f * 4 + 3] = (n + u - w) * 0.5f;
                uvs[f * 4] = new Vector2(0f, 0f); uvs[f * 4 + 1] = new Vector2(0f, 1f);
                uvs[f * 4 + 2] = new Vector2(1f, 1f); uvs[f * 4 + 3] = new Vector2(1f, 0f);
                for (int i = 0; i < 4; i++) normal[f * 4 + i] = n;
                int[] quad = { 0, 1, 2, 0, 2, 3 };
                for (int i = 0; i < 6; i++) tris[f * 6 + i] = f * 4 + quad[i];
            }
            mesh.vertices = v; mesh.normals = normal; mesh.uv = uvs; mesh.triangles = tris;
            return mesh;
        }
    }
}
