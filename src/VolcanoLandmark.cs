/*
 * Builds the volcano's meshes from offsets fixed relative to its origin. Initialize fills two
 * vertex and index list pairs, rock and lava, through Frustum and Quad, which append fresh
 * vertices and index them from the list's current count. Part turns each pair into a child object
 * with its own mesh and tinted material, and only the rock gets a collider. Lake and bank offsets
 * are computed once per type and exposed read-only.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Pritanor {
    /// <summary>
    /// The volcano south of the valley, with its lava lakes and flow banks. Offsets are relative to
    /// the landmark's own position, CanyonTerrain.VolcanoCenter.
    /// </summary>
    public sealed class VolcanoLandmark : MonoBehaviour {
        /// <summary>
        /// Banks reads this array, so it must stay declared above flowBanks, because static
        /// initializers run in textual order.
        /// </summary>
        static readonly Vector3[] lakes = { new Vector3(-22f, 0f, 46f), new Vector3(20f, 0f, 47f) };
        // Two pairs of banks line each lava channel from the cone's foot down to its lake.
        static readonly Vector3[] flowBanks = Banks();
        public static IReadOnlyList<Vector3> Lakes => lakes;
        public static IReadOnlyList<Vector3> FlowBanks => flowBanks;
        public Collider Collision { get; private set; }

        static Vector3[] Banks() {
            var banks = new List<Vector3>();
            foreach (Vector3 lake in lakes) {
                // down is the unit direction from the cone's centre to the lake, and side is down
                // turned a quarter turn about the vertical; four points per lake make eight banks
                // in all.
                Vector3 down = lake.normalized, side = new Vector3(-down.z, 0f, down.x);
                foreach (float along in new[] { 37f, 39.5f }) { banks.Add(down * along - side * 3f); banks.Add(down * along + side * 3f); }
            }
            return banks.ToArray();
        }

        /// <summary>Builds the cone (36 m foot, 49 m rim, the collider), the lava of the crater, lakes and channels, and the banks.</summary>
        public void Initialize() {
            var rock = new List<Vector3>(); var rockTriangles = new List<int>();
            var lava = new List<Vector3>(); var lavaTriangles = new List<int>();
            Frustum(rock, rockTriangles, Vector3.zero, 36f, 8f, 49f, 16);
            Frustum(lava, lavaTriangles, Vector3.up * 49f, 6f, 6f, .3f, 16);
            foreach (Vector3 lake in lakes) {
                Frustum(lava, lavaTriangles, lake, 10.7f, 10.7f, .08f, 16);
                Vector3 down = lake.normalized, side = new Vector3(-down.z, 0f, down.x) * 2.2f, lift = Vector3.up * .07f;
                // For the lake at (-22, 0, 46), about 51 m out, the strip runs from 34 m to about
                // 41 m along down and is 4.4 m wide.
                Vector3 top = down * 34f + lift, bottom = lake - down * 10f + lift;
                Quad(lava, lavaTriangles, top + side, bottom + side, bottom - side, top - side);
            }
            foreach (Vector3 bank in flowBanks) Frustum(rock, rockTriangles, bank, 2f, .8f, 1.5f, 6);
            // MeshCollider takes its mesh from the MeshFilter when added, so Part must have set
            // that filter first; the lava gets no collider.
            Collision = Part("Volcano cone", rock, rockTriangles, new Color(.22f, .2f, .2f)).AddComponent<MeshCollider>();
            Part("Molten lava", lava, lavaTriangles, new Color(1f, .35f, .08f));
        }

        GameObject Part(string name, List<Vector3> vertices, List<int> triangles, Color colour) {
            var part = new GameObject(name);
            part.transform.SetParent(transform, false);
            var mesh = new Mesh { name = name };
            // No vertex is shared between faces, so the recalculated normals come out flat per
            // face.
            mesh.SetVertices(vertices); mesh.SetTriangles(triangles, 0); mesh.RecalculateNormals();
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            part.AddComponent<MeshRenderer>().sharedMaterial = new Material(Resources.Load<Material>("Art/PaletteShader")) { name = name, color = colour };
            return part;
        }

        // Rings run counter-clockwise seen from above, so the sides face out and the cap faces up.
        static void Frustum(List<Vector3> vertices, List<int> triangles, Vector3 center, float foot, float top, float height, int sides) {
            for (int k = 0; k < sides; k++) {
                Vector3 a = Spoke(k, sides), b = Spoke(k + 1, sides);
                Quad(vertices, triangles, center + a * foot, center + a * top + Vector3.up * height, center + b * top + Vector3.up * height, center + b * foot);
                // Each side adds a wall quad and a cap triangle, seven vertices in all, so the
                // 16-sided cone takes 112; no bottom face is built.
                int i = vertices.Count;
                vertices.Add(center + Vector3.up * height); vertices.Add(center + b * top + Vector3.up * height); vertices.Add(center + a * top + Vector3.up * height);
                triangles.AddRange(new[] { i, i + 1, i + 2 });
            }
        }
        /// <summary>
        /// k equal to sides gives the angle 2π, the same spoke as k = 0, which closes the ring.
        /// </summary>
        static Vector3 Spoke(int k, int sides) { float angle = k * Mathf.PI * 2f / sides; return new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)); }
        static void Quad(List<Vector3> vertices, List<int> triangles, Vector3 a, Vector3 b, Vector3 c, Vector3 d) {
            int i = vertices.Count;
            vertices.Add(a); vertices.Add(b); vertices.Add(c); vertices.Add(d);
            // The quad splits along its a–c diagonal into triangles abc and acd, keeping the
            // corners' winding.
            triangles.AddRange(new[] { i, i + 1, i + 2, i, i + 2, i + 3 });
        }
    }
}
