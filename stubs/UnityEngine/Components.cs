// Stand-in for the engine's mesh and text components (MeshFilter, Renderer, MeshRenderer, TextMesh):
// they hold their settings; nothing is drawn.
using UnityEngine.Rendering;

namespace UnityEngine {
    public enum PrimitiveType { Cube = 3 }
    public enum TextAlignment { Center = 1 }
    public enum TextAnchor { LowerCenter = 7 }

    public sealed class MeshFilter : Component {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component {
        public Material sharedMaterial { get; set; }
    }

    public sealed class MeshRenderer : Renderer {
        public bool receiveShadows { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        /// <summary>The bounds of the mesh on this object's MeshFilter; empty when there is none (a TextMesh has no glyphs here).</summary>
        public Bounds localBounds {
            get { Mesh mesh = GetComponent<MeshFilter>()?.sharedMesh; return mesh != null ? mesh.bounds : default; }
        }
    }

    /// <summary>Text in the world. As in the engine, adding one adds the MeshRenderer it draws with.</summary>
    public sealed class TextMesh : Component {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public float characterSize { get; set; } = 1f;
        public TextAnchor anchor { get; set; }
        public TextAlignment alignment { get; set; }
        public Color color { get; set; } = Color.white;
        public bool richText { get; set; } = true;
        internal override void OnAdded() { if (gameObject.GetComponent<MeshRenderer>() == null) gameObject.AddComponent<MeshRenderer>(); }
    }
}
