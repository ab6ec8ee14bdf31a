/*
 * Holds the fixed layout tables and the small record types that the canyon terrain builder shares
 * across its partial files, plus the mesh batching that geometry is written through. Geometry goes
 * into a Group's per-material writer Batch. The writer scales and offsets each point, then
 * forwards it to a chunk Batch picked by the shape's centre cell and material. Those chunk
 * batches, kept in the Group's batches map, hold the finished vertex, triangle and UV lists.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Pritanor
{
    public sealed partial class CanyonTerrain : MonoBehaviour
    {
        private static readonly float[] riverCrossingX = { -120, -40, 40, 120 };
        private static readonly Vector2[] woodlandClearings =
        {
            new Vector2(-46, -6), new Vector2(-35, 30), new Vector2(-31, 66),
            new Vector2(34, -4), new Vector2(44, 29), new Vector2(32, 66)
        };
        private static readonly Vector2[] woodlandOverlooks =
        {
            new Vector2(-22, 0), new Vector2(-60, 31), new Vector2(-12, 59),
            new Vector2(61, 0), new Vector2(19, 30), new Vector2(60, 59)
        };
        private static readonly Vector3[] garrisonSites = GarrisonCoordinates();
        private static readonly string[] garrisonNames =
        {
            "Westwatch", "Eastwatch", "Riverwatch West", "Riverwatch East", "Ashfang Watch", "Blightscar Watch"
        };
        /// <summary>
        /// Must stay above mountainLines. Static initializers in one file run in text order, so
        /// mountainLines reads controls that are already built. Reordering the two fields, or
        /// moving one into another partial file, can leave this null when Smooth reads it.
        /// </summary>
        private static readonly Vector3[][] mountainControls = CreateMountainPasses();
        private static readonly Vector3[][] mountainLines =
        {
            Smooth(mountainControls[0]), Smooth(mountainControls[1])
        };
        public static readonly Vector3 VolcanoCenter = new Vector3(0, 0, -246);
        private sealed class BossSpawnMarker
        {
            public Transform Icon;
            public Vector3 Spawn;
            public string Details;
        }

        public sealed class CemeteryPlot
        {
            public Vector3 Headstone;
            public Vector3 Origin;
            public Vector3 Join;
            public int JoinSegment;
            public Vector3[] Walkout;
            public float WalkoutLength;
        }
        private sealed class CreatureNode
        {
            public int Key;
            public int Parent;
            public float Cost;
            public float Estimate;
            public bool Closed;
        }
        private sealed class CritterValleyNode
        {
            public Vector3 Point;
            public float Cost;
            /// <summary>
            /// Following Previous until it is null gives the chain of points in reverse order.
            /// </summary>
            public CritterValleyNode Previous;
        }
        [Serializable]
        public struct IngressForecast
        {
            public int Route;
            public int Ground;
            public int Harpies;
            public int Drakes;
            public int Airships;
            /// <summary>
            /// Route is not counted. For example, 3 ground, 2 harpies, 0 drakes and 1 airship total
            /// 6.
            /// </summary>
            public int Total => Ground + Harpies + Drakes + Airships;
        }
        /// <summary>
        /// A Batch works in one of two modes. Built with a Group and a material name, it is a
        /// writer that stores nothing and only forwards. Built with no arguments, it is a chunk
        /// that owns the vertex, triangle and UV lists.
        /// </summary>
        private class Batch
        {
            private readonly Group owner;
            private readonly string material;
            public readonly List<Vector3> vertices = new List<Vector3>();
            public readonly List<int> triangles = new List<int>();
            public readonly List<Vector2> uv = new List<Vector2>();

            public Batch() { }

            public Batch(Group group, string name)
            {
                owner = group;
                material = name;
            }

            /// <summary>
            /// Corners must be given in order around the quad, because it is split into the fan
            /// triangles a-b-c and a-c-d.
            /// </summary>
            public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, float renderLift = 0)
            {
                if (owner != null)
                {
                    // Writer path: the renderLift passed in does not apply here. When the group
                    // sets DecorativePatchDepth, the lift comes from Corruption at the shape's
                    // centre instead. Example: Corruption 0.5 gives floor(2.5) = 2, so the shape
                    // rises 0.002; the step is clamped to 0..4, so the lift is at most 0.004.
                    a = owner.Transform(a); b = owner.Transform(b); c = owner.Transform(c); d = owner.Transform(d);
                    Vector3 center = (a + b + c + d) * 0.25f;
                    owner.Chunk(material, center).Quad(a, b, c, d,
                        owner.DecorativePatchDepth ? Mathf.Clamp(Mathf.FloorToInt(Corruption(center) * 5f), 0, 4) * 0.001f : 0);
                    return;
                }
                // Only a positive lift moves the points; zero or a negative value leaves them
                // unchanged.
                if (renderLift > 0)
                {
                    a.y += renderLift; b.y += renderLift; c.y += renderLift; d.y += renderLift;
                }
                int i = vertices.Count;
                vertices.Add(a); vertices.Add(b); vertices.Add(c); vertices.Add(d);
                // UVs are taken from the transformed, lifted points, one per vertex, so the vertex
                // and UV lists stay the same length.
                uv.Add(SurfaceUV(a)); uv.Add(SurfaceUV(b)); uv.Add(SurfaceUV(c)); uv.Add(SurfaceUV(d));
                triangles.Add(i); triangles.Add(i + 1); triangles.Add(i + 2);
                triangles.Add(i); triangles.Add(i + 2); triangles.Add(i + 3);
            }

            /// <summary>
            /// Uses the same two modes as Quad, with the centre taken as the mean of the three
            /// corners.
            /// </summary>
            public void Tri(Vector3 a, Vector3 b, Vector3 c, float renderLift = 0)
            {
                if (owner != null)
                {
                    a = owner.Transform(a); b = owner.Transform(b); c = owner.Transform(c);
                    Vector3 center = (a + b + c) / 3f;
                    owner.Chunk(material, center).Tri(a, b, c,
                        owner.DecorativePatchDepth ? Mathf.Clamp(Mathf.FloorToInt(Corruption(center) * 5f), 0, 4) * 0.001f : 0);
                    return;
                }
                if (renderLift > 0)
                {
                    a.y += renderLift; b.y += renderLift; c.y += renderLift;
                }
                int i = vertices.Count;
                vertices.Add(a); vertices.Add(b); vertices.Add(c);
                uv.Add(SurfaceUV(a)); uv.Add(SurfaceUV(b)); uv.Add(SurfaceUV(c));
                triangles.Add(i); triangles.Add(i + 1); triangles.Add(i + 2);
            }
        }

        /// <summary>
        /// Transform applies Scale first and then Offset. For example, Scale 2 and Offset (10,0,0)
        /// send (1,0,3) to (12,0,6).
        /// </summary>
        private class Group
        {
            public Vector3 Offset;
            public bool DecorativePatchDepth;
            public Vector3 Transform(Vector3 p) { return p * Scale + Offset; }
            public Batch Chunk(string material, Vector3 p)
            {
                // The material may be swapped per position before keying, so shapes from one
                // writer can land in different chunk batches.
                material = CorruptedMaterial(material, p);
                // FloorToInt keeps cells on either side of zero apart (x = -0.5 goes to cell -1,
                // not 0). Putting the material in the key keeps each chunk to a single material.
                string key = Mathf.FloorToInt(p.x / ChunkSize) + "," + Mathf.FloorToInt(p.z / ChunkSize) + "|" + material;
                Batch batch;
                if (!batches.TryGetValue(key, out batch))
                {
                    batch = new Batch();
                    batches.Add(key, batch);
                }
                return batch;
            }
            /// <summary>
            /// Returns one cached writer per material name, so repeated lookups return the same
            /// Batch.
            /// </summary>
            public Batch this[string name]
            {
                get
                {
                    Batch batch;
                    if (!writers.TryGetValue(name, out batch))
                    {
                        batch = new Batch(this, name);
                        writers.Add(name, batch);
                    }
                    return batch;
                }
            }
            /// <summary>
            /// These chunk batches hold the actual geometry, keyed by cell and material.
            /// </summary>
            public readonly Dictionary<string, Batch> batches = new Dictionary<string, Batch>();
            private readonly Dictionary<string, Batch> writers = new Dictionary<string, Batch>();
            public float Scale = 1f;
        }
        private struct TrailVertex
        {
            public Vector3 point;
            public float roadDistance;
            public TrailVertex(Vector3 p, float distance) { point = p; roadDistance = distance; }
        }
        [Serializable]
        public struct CaveSpawnAnchor
        {
            public string Name;
            public Vector3 Position;
            public Vector3 RouteConnection;
            public int Route;
            public int Segment;
        }
        private struct PlacementObstacle
        {
            public Vector3 Position;
            public float Radius;
            public float Top;
            public bool Tree;
        }
        private struct PostCandidate
        {
            public Vector3 Position;
            public float Distance;
            public bool Ridge;
        }
    }
}
