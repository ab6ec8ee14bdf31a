// Stand-in for the engine's rendering side (Graphics, Material, MaterialPropertyBlock, Shader, Texture,
// Font, RenderParams, Resources): it records what is submitted and draws nothing. There is no art here:
// Resources.Load finds only the blank placeholders shipped in the program's Resources folder, as blank
// objects; built-in resources are blank objects.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering {
    public enum ShadowCastingMode { Off = 0, On = 1 }
}

namespace UnityEngine.Rendering.Universal {
    // The render pipeline package: imported by the game, nothing in it is used.
    internal static class StandInPipeline { }
}

namespace UnityEngine {
    public enum FilterMode { Point = 0 }
    public enum FontStyle { Bold = 1 }

    public class Shader : Object {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        internal Shader() { }
        public static int PropertyToID(string name) {
            lock (ids) { if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1; return id; }
        }
    }

    public class Texture : Object {
        internal Texture() { }
        public FilterMode filterMode { get; set; }
    }

    public sealed class Texture2D : Texture {
        internal Texture2D() { }
        public Texture2D(int width, int height) { }
    }

    public class Font : Object {
        internal Font() { }
        public Material material { get; } = new Material((Shader)null) { name = "Font Material" };
    }

    /// <summary>A material without a shader program: it keeps the values set on it.</summary>
    public class Material : Object {
        readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        readonly HashSet<string> keywords = new HashSet<string>();
        readonly Dictionary<string, string> tags = new Dictionary<string, string>();
        internal readonly Shader shader;

        public Material(Shader shader) { this.shader = shader; name = ""; }
        public Material(Material source) : this(source?.shader) {
            if (source == null) return;
            name = source.name; renderQueue = source.renderQueue; enableInstancing = source.enableInstancing;
            foreach (var p in source.properties) properties[p.Key] = p.Value;
            keywords.UnionWith(source.keywords);
            foreach (var t in source.tags) tags[t.Key] = t.Value;
        }

        public int renderQueue { get; set; } = 2000;
        public bool enableInstancing { get; set; }
        public Color color { get => properties.TryGetValue("_Color", out object c) ? (Color)c : Color.white; set => properties["_Color"] = value; }
        public bool HasProperty(string name) => properties.ContainsKey(name);
        public void SetColor(string name, Color value) => properties[name] = value;
        public void SetFloat(string name, float value) => properties[name] = value;
        public void SetTexture(string name, Texture value) => properties[name] = value;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void SetOverrideTag(string tag, string value) => tags[tag] = value;
    }

    public sealed class MaterialPropertyBlock {
        readonly Dictionary<int, object> values = new Dictionary<int, object>();
        public void Clear() => values.Clear();
        public void SetFloat(int nameID, float value) => values[nameID] = value;
        public void SetVector(int nameID, Vector4 value) => values[nameID] = value;
        public void SetVectorArray(int nameID, Vector4[] array) => values[nameID] = array.Clone();
    }

    public struct RenderParams {
        internal Material material;
        public MaterialPropertyBlock matProps;
        public bool receiveShadows;
        public ShadowCastingMode shadowCastingMode;
        public RenderParams(Material mat) { material = mat; matProps = null; receiveShadows = true; shadowCastingMode = ShadowCastingMode.On; }
    }

    /// <summary>
    /// Draw submissions are checked as the engine checks them and counted; nothing is drawn.
    /// StandInDrawCalls and StandInInstances count since the last StandInEngine.Reset.
    /// </summary>
    public static class Graphics {
        public static int StandInDrawCalls { get; private set; }
        public static long StandInInstances { get; private set; }
        internal static void StandInReset() { StandInDrawCalls = 0; StandInInstances = 0; }

        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, Matrix4x4[] matrices, int count,
            MaterialPropertyBlock properties, ShadowCastingMode castShadows, bool receiveShadows) {
            Check(mesh, submeshIndex, material, true);
            if (matrices == null) throw new ArgumentNullException(nameof(matrices));
            if (count < 0 || count > Math.Min(1023, matrices.Length)) throw new ArgumentOutOfRangeException(nameof(count), "Count must be in the range of 0 to min(1023, matrices.Length).");
            Record(count);
        }

        public static void RenderMesh(in RenderParams rparams, Mesh mesh, int submeshIndex, Matrix4x4 objectToWorld, Matrix4x4? prevObjectToWorld = null) {
            Check(mesh, submeshIndex, rparams.material, false);
            Record(1);
        }

        public static void RenderMeshInstanced<T>(in RenderParams rparams, Mesh mesh, int submeshIndex, T[] instanceData, int instanceCount = -1, int startInstance = 0) where T : unmanaged {
            Check(mesh, submeshIndex, rparams.material, true);
            if (instanceData == null) throw new ArgumentNullException(nameof(instanceData));
            if (instanceCount == -1) instanceCount = instanceData.Length - startInstance;
            if (startInstance < 0 || instanceCount < 0 || startInstance + instanceCount > instanceData.Length)
                throw new ArgumentOutOfRangeException(nameof(instanceCount), "startInstance and instanceCount must lie within instanceData.");
            Record(instanceCount);
        }

        static void Check(Mesh mesh, int submeshIndex, Material material, bool instanced) {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            if (material == null) throw new ArgumentNullException(nameof(material));
            if (submeshIndex < 0 || submeshIndex >= mesh.SubMeshes.Count) throw new ArgumentOutOfRangeException(nameof(submeshIndex));
            if (instanced && !material.enableInstancing) throw new InvalidOperationException("Material needs to enable instancing for use with DrawMeshInstanced.");
        }

        static void Record(int instances) { StandInDrawCalls++; StandInInstances += instances; }
    }

    public static class Resources {
        static readonly Dictionary<(Type, string), Object> builtin = new Dictionary<(Type, string), Object>();
        static readonly Dictionary<(Type, string), Object> loaded = new Dictionary<(Type, string), Object>();
        /// <summary>
        /// No art ships here, only blank placeholders: a file for the path (any extension) under the
        /// Resources folder beside the program makes it load as a blank object of the asked type.
        /// </summary>
        public static T Load<T>(string path) where T : Object {
            string folder = Path.Combine(AppContext.BaseDirectory, "Resources", Path.GetDirectoryName(path));
            if (!Directory.Exists(folder) || !Directory.EnumerateFiles(folder, Path.GetFileName(path) + ".*").Any()) return null;
            return Blank<T>(loaded, path);
        }
        /// <summary>Built-in resources always exist; here each is a blank object of the asked type.</summary>
        public static T GetBuiltinResource<T>(string path) where T : Object => Blank<T>(builtin, path);

        static T Blank<T>(Dictionary<(Type, string), Object> cache, string path) where T : Object {
            if (!cache.TryGetValue((typeof(T), path), out Object found) || !found) {
                // A material has no empty constructor: a blank one has no shader.
                found = typeof(T) == typeof(Material) ? new Material((Shader)null) : (Object)Activator.CreateInstance(typeof(T), true);
                found.name = path;
                cache[(typeof(T), path)] = found;
            }
            return (T)found;
        }
    }
}
