/*
 * Builds the battle view's static rendering resources when the presentation is constructed: an
 * instanced palette material with three rank variants, fourteen particle materials, a fallback
 * cube mesh, and one combined mesh per friendly and enemy model loaded from Resources. Each
 * model's child meshes are merged into one mesh, and that mesh's bounds fill a per-model rig
 * vector; a model that yields no mesh falls back to the cube. Veteran and elite meshes for three
 * unit types go into three-slot rank tables that RankMesh reads, with the base mesh filling any
 * slot whose asset is missing. The fields hold per-frame lists, buffers and caches created once
 * with fixed starting capacities.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Pritanor
{
    public sealed partial class BattlePresentation
    {
        /// <summary>
        /// Keyed by an int id; each value is an array of sections for one airship.
        /// </summary>
        private readonly Dictionary<int, AirshipSection[]> airshipSections = new Dictionary<int, AirshipSection[]>();
        private readonly List<AirshipFragmentDraw> airshipFragmentDraws = new List<AirshipFragmentDraw>(144);
        private readonly List<AirshipCrash> airshipCrashes = new List<AirshipCrash>(8);
        private readonly HashSet<int> seenAirshipDeaths = new HashSet<int>();
        private readonly Queue<int> recentAirshipDeaths = new Queue<int>();
        private int airshipCrashWave = -1;
        private float lastAirshipSimulationClock = -1f;
        private int acidStatusFrame = -1;
        /// <summary>
        /// Three frost instance lists. Their capacities differ only as starting sizes, since lists
        /// still grow past them.
        /// </summary>
        private readonly List<Matrix4x4>[] frostInstances = new List<Matrix4x4>[]
        {
            new List<Matrix4x4>(192), new List<Matrix4x4>(384), new List<Matrix4x4>(216)
        };
        /// <summary>
        /// Seven lists of grave part matrices, used in parallel with graveRanks below, which has
        /// the same count and capacities per slot.
        /// </summary>
        private readonly List<Matrix4x4>[] graveParts = new List<Matrix4x4>[]
        {
            new List<Matrix4x4>(32), new List<Matrix4x4>(32), new List<Matrix4x4>(32),
            new List<Matrix4x4>(32), new List<Matrix4x4>(32), new List<Matrix4x4>(64),
            new List<Matrix4x4>(32)
        };
        private readonly List<int>[] graveRanks = new List<int>[]
        {
            new List<int>(32), new List<int>(32), new List<int>(32), new List<int>(32), new List<int>(32),
            new List<int>(64), new List<int>(32)
        };
        private readonly Dictionary<int, GyrocopterCrash> gyrocopterCrashes = new Dictionary<int, GyrocopterCrash>(32);
        private int shieldArrowFrame = -1;
        private int shieldwallFrame = -1;
        /// <summary>
        /// Three slots per unit type, indexed by star minus one. Slot 0 always holds the base mesh,
        /// and slots 1 and 2 hold the veteran and elite meshes or repeat slot 0.
        /// </summary>
        private readonly Mesh[] oathRankMeshes = new Mesh[3];
        private readonly Mesh[] orcRankMeshes = new Mesh[3];
        private readonly Mesh[] phalanxRankMeshes = new Mesh[3];
        /// <summary>
        /// Per-instance owner vectors, sized to match buffer and motionBuffer so one batch can fill
        /// all three arrays in step.
        /// </summary>
        private readonly Vector4[] ownerBuffer = new Vector4[1023];
        public bool EnableCameraCulling { get; set; } = true;
        private readonly Plane[] viewPlanes = new Plane[6];
        private int localOwner = -1;
        private int hoveredSquad = -1;
        private int selectedSquad = -1;
        private readonly Vector4[] motionBuffer = new Vector4[1023];
        private readonly MaterialPropertyBlock motionProperties = new MaterialPropertyBlock();
        private readonly Dictionary<int, MotionTrack> motionTracks = new Dictionary<int, MotionTrack>(6500);
        private readonly Dictionary<int, float> shownFacings = new Dictionary<int, float>(6500);
        private readonly Dictionary<int, DownedPose> downedPoses = new Dictionary<int, DownedPose>(560);
        private int motionWave = -1;
        private readonly Matrix4x4[] buffer = new Matrix4x4[1023];
        private readonly List<Matrix4x4>[] particles = new List<Matrix4x4>[14];
        private readonly DestructionPhysics destruction = new DestructionPhysics();
        private readonly List<Matrix4x4> ghostInstances = new List<Matrix4x4>(7);
        private readonly FriendlyNightIllumination nightLights = new FriendlyNightIllumination();
        private readonly HashSet<long> torchCohorts = new HashSet<long>();
        private readonly ArtilleryGroundScars groundScars = new ArtilleryGroundScars();
        public BattlePresentation()
        {
            // Friendly models take indices 0 to FriendlyCount-1, and enemy models follow at
            // FriendlyCount plus their index in EnemyNames.
            meshes = new Mesh[FriendlyCount + EnemyNames.Length];
            // Three matrix lists per mesh slot. motionGroups and ownerGroups are allocated with
            // the same length so that the same index addresses matching lists in all three.
            groups = new List<Matrix4x4>[meshes.Length * 3];
            motionGroups = new List<Vector4>[groups.Length];
            ownerGroups = new List<Vector4>[groups.Length];
            rigInfo = new Vector4[meshes.Length];
            paletteMaterial = new Material(Resources.Load<Shader>("Art/VoxelMotion")) { enableInstancing = true };
            paletteMaterial.SetColor("_BaseColor", Color.white);
            ghostGood = MakeParticleMaterial(new Color(0.26f, 0.79f, 0.62f));
            ghostBad = MakeParticleMaterial(new Color(0.89f, 0.29f, 0.20f));
            Texture2D palette = Resources.Load<Texture2D>("Art/palette");
            if (palette != null) { palette.filterMode = FilterMode.Point; paletteMaterial.SetTexture("_BaseMap", palette); }
            // Rank 1 reuses paletteMaterial itself rather than a copy, so configuring star 1 also
            // sets the shared material's colors and sheen.
            rankMaterials = new[] { paletteMaterial, new Material(paletteMaterial), new Material(paletteMaterial) };
            for (int star = 1; star <= rankMaterials.Length; star++) ConfigureRankMaterial(rankMaterials[star - 1], star);
            particleMaterials = new Material[14];
            // Slots 0 to 3 take the owner colors by tier, and slots 4 to 13 get fixed colors.
            for (int tier = 0; tier < 4; tier++) particleMaterials[tier] = MakeParticleMaterial(ValeguardGame.OwnerColors[tier]);
            particleMaterials[4] = MakeParticleMaterial(new Color(0.42f, 0.83f, 0.92f));
            particleMaterials[5] = MakeParticleMaterial(new Color(0.95f, 0.38f, 0.10f));
            particleMaterials[6] = MakeParticleMaterial(new Color(0.68f, 0.59f, 0.37f));
            particleMaterials[7] = MakeParticleMaterial(new Color(0.77f, 0.48f, 0.25f));
            particleMaterials[8] = MakeParticleMaterial(new Color(0.70f, 0.78f, 0.85f));
            particleMaterials[9] = MakeParticleMaterial(new Color(0.72f, 0.52f, 0.90f));
            particleMaterials[10] = MakeParticleMaterial(new Color(1f, 0.77f, 0.28f));
            particleMaterials[11] = MakeParticleMaterial(new Color(0.16f, 0.20f, 0.22f));
            particleMaterials[12] = MakeParticleMaterial(new Color(0.91f, 0.89f, 0.75f));
            particleMaterials[13] = MakeParticleMaterial(new Color(0.39f, 0.80f, 0.37f));
            // The primitive GameObject exists only to borrow Unity's built-in cube mesh. Destroy
            // is used in play mode and DestroyImmediate outside it, because deferred Destroy is
            // not allowed in edit mode.
            GameObject primitive = GameObject.CreatePrimitive(PrimitiveType.Cube);
            cube = primitive.GetComponent<MeshFilter>().sharedMesh;
            if (Application.isPlaying) Object.Destroy(primitive);
            else Object.DestroyImmediate(primitive);
            string[] models = new string[meshes.Length];
            // CopyTo throws if ModelNames has more entries than FriendlyCount slots can hold
            // before the enemy names start.
            ValeguardGame.ModelNames.CopyTo(models, 0);
            EnemyNames.CopyTo(models, FriendlyCount);
            // Starting capacity of 700 for every instance list. These lists still grow if more
            // instances are added.
            for (int i = 0; i < groups.Length; i++)
            {
                groups[i] = new List<Matrix4x4>(700);
                motionGroups[i] = new List<Vector4>(700);
                ownerGroups[i] = new List<Vector4>(700);
            }
            for (int index = 0; index < models.Length; index++)
            {
                GameObject source = Resources.Load<GameObject>("Models/" + models[index]);
                if (source != null)
                {
                    MeshFilter[] filters = source.GetComponentsInChildren<MeshFilter>();
                    List<CombineInstance> combine = new List<CombineInstance>();
                    // Each child mesh is baked with its transform relative to the model root, so
                    // offsets between parts survive the merge while the root's own placement is
                    // dropped.
                    foreach (MeshFilter filter in filters)
                    {
                        if (filter.sharedMesh == null) continue;
                        combine.Add(new CombineInstance
                        {
                            mesh = filter.sharedMesh,
                            transform = source.transform.worldToLocalMatrix * filter.transform.localToWorldMatrix
                        });
                    }
                    if (combine.Count > 0)
                    {
                        int vertices = 0;
                        foreach (CombineInstance instance in combine) vertices += instance.mesh.vertexCount;
                        // 16-bit indices address at most 65535 vertices, so larger totals need
                        // 32-bit ones. For example, parts of 40,000 and 30,000 vertices total
                        // 70,000, which selects UInt32.
                        Mesh combined = new Mesh { name = models[index] + " Instance", indexFormat = vertices > 65535 ? IndexFormat.UInt32 : IndexFormat.UInt16 };
                        // Passing true, true merges all parts into one submesh and applies the
                        // per-part matrices, so the combined mesh draws with a single material.
                        combined.CombineMeshes(combine.ToArray(), true, true);
                        combined.RecalculateBounds();
                        meshes[index] = combined;
                        // LoadedModels counts only models that produced a combined mesh, not
                        // models that fell back to the cube.
                        LoadedModels++;
                    }
                }
                // The cube fallback keeps every slot non-null, so later indexing and the bounds
                // read below never hit a missing mesh.
                if (meshes[index] == null) meshes[index] = cube;
                Bounds bounds = meshes[index].bounds;
                // x is the model's top height, y is half its width with a floor of 0.2 (an extent
                // of 0.1 becomes 0.2), z is its full depth, and w is the RigStyle value for the
                // index.
                rigInfo[index] = new Vector4(bounds.max.y, Mathf.Max(0.2f, bounds.extents.x), bounds.size.z, RigStyle(index));
            }
            // Model 15 is the base rank for the Oathblade table. RankMesh uses the same index.
            oathRankMeshes[0] = meshes[15];
            for (int star = 2; star <= 3; star++)
            {
                // Star 2 resolves to OathbladeVeteran and star 3 to OathbladeElite through
                // RankModelName.
                string modelName = RankModelName("Oathblade", star);
                GameObject source = Resources.Load<GameObject>("Models/" + modelName);
                List<CombineInstance> combine = new List<CombineInstance>();
                if (source != null)
                    foreach (MeshFilter filter in source.GetComponentsInChildren<MeshFilter>())
                    {
                        if (filter.sharedMesh != null)
                            combine.Add(new CombineInstance
                            {
                            mesh = filter.sharedMesh,
                            transform = source.transform.worldToLocalMatrix * filter.transform.localToWorldMatrix
                            });
                    }
                if (combine.Count > 0)
                {
                    int vertices = 0;
                    foreach (CombineInstance instance in combine) vertices += instance.mesh.vertexCount;
                    Mesh combined = new Mesh { name = modelName + " Instance", indexFormat = vertices > 65535 ? IndexFormat.UInt32 : IndexFormat.UInt16 };
                    combined.CombineMeshes(combine.ToArray(), true, true);
                    combined.RecalculateBounds(); oathRankMeshes[star - 1] = combined;
                }
                else oathRankMeshes[star - 1] = oathRankMeshes[0];
            }
            LoadEnemyRankMeshes(orcRankMeshes, EnemyKind.Orc, "Orc");
            LoadEnemyRankMeshes(phalanxRankMeshes, EnemyKind.Phalanx, "Phalanx");
            for (int i = 0; i < particles.Length; i++) particles[i] = new List<Matrix4x4>(1023);
        }
        /// <summary>
        /// Fills a three-slot rank table for an enemy type: slot 0 takes the already-loaded base
        /// mesh at FriendlyCount plus the kind's numeric value, and slots 1 and 2 take the Veteran
        /// and Elite assets named from baseName.
        /// </summary>
        private void LoadEnemyRankMeshes(Mesh[] ranks, EnemyKind kind, string baseName)
        {
            ranks[0] = meshes[FriendlyCount + (int)kind];
            for (int star = 2; star <= 3; star++)
            {
                string modelName = baseName + (star == 2 ? "Veteran" : "Elite");
                GameObject source = Resources.Load<GameObject>("Models/" + modelName);
                List<CombineInstance> combine = new List<CombineInstance>();
                if (source != null)
                    foreach (MeshFilter filter in source.GetComponentsInChildren<MeshFilter>())
                    {
                        if (filter.sharedMesh != null)
                            combine.Add(new CombineInstance
                            {
                            mesh = filter.sharedMesh,
                            transform = source.transform.worldToLocalMatrix * filter.transform.localToWorldMatrix
                            });
                    }
                if (combine.Count > 0)
                {
                    // Unlike the Oathblade path, the index format here is UInt32 whatever the
                    // vertex count.
                    Mesh combined = new Mesh { name = modelName + " Instance", indexFormat = IndexFormat.UInt32 };
                    combined.CombineMeshes(combine.ToArray(), true, true);
                    combined.RecalculateBounds(); ranks[star - 1] = combined;
                }
                else ranks[star - 1] = ranks[0];
            }
        }
        /// <summary>
        /// Returns baseName unchanged for any other base name and for star 1 or below. For
        /// Oathblade, star 2 gives the Veteran name and star 3 or higher gives the Elite name.
        /// </summary>
        public static string RankModelName(string baseName, int star) => baseName == "Oathblade" && star >= 2 ? star < 3 ? "OathbladeVeteran" : "OathbladeElite" : baseName;
        /// <summary>
        /// Only three fixed model indices have rank tables, and every other model returns its
        /// single mesh regardless of star. The clamp maps star 0 or less to the base slot and star
        /// 4 or more to the elite slot.
        /// </summary>
        private Mesh RankMesh(int model, int star)
        {
            if (model == 15) return oathRankMeshes[Mathf.Clamp(star - 1, 0, 2)];
            if (model == FriendlyCount) return orcRankMeshes[Mathf.Clamp(star - 1, 0, 2)];
            if (model == FriendlyCount + 8) return phalanxRankMeshes[Mathf.Clamp(star - 1, 0, 2)];
            return meshes[model];
        }
        private static Material MakeMaterial(Color color) { Material material = new Material(Resources.Load<Material>("Art/PaletteShader")) { color = color, enableInstancing = true }; material.SetFloat("_Smoothness", 0.12f); return material; }
        /// <summary>
        /// Star 3 or higher gets a warm gold tint and sheen at strength 0.65. Star 2 gets a pale
        /// blue tint at 0.45. Lower stars get white with zero sheen strength, so their sheen color
        /// has no effect.
        /// </summary>
        public static void ConfigureRankMaterial(Material material, int star)
        {
            material.SetColor("_BaseColor", star >= 3 ? new Color(1f, 0.86f, 0.55f) : star == 2 ? new Color(0.84f, 0.93f, 1f) : Color.white);
            material.SetColor("_SheenColor", star >= 3 ? new Color(1f, 0.77f, 0.29f) : new Color(0.84f, 0.94f, 1f)); material.SetFloat("_RankSheen", star >= 3 ? 0.65f : star == 2 ? 0.45f : 0f);
        }
        /// <summary>
        /// Each call loads the Art/Range material and returns a new instanced copy tinted with the
        /// given color, so particle colors never share one material.
        /// </summary>
        private static Material MakeParticleMaterial(Color color)
        { return new Material(Resources.Load<Material>("Art/Range")) { color = color, enableInstancing = true }; }
    }
}
