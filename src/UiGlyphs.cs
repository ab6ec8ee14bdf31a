using UnityEngine;

namespace Pritanor {
    /// <summary>Small icon textures for in-world markers. No icon art ships here: each is a blank placeholder.</summary>
    public static class UiGlyphs {
        public static Texture Get(string name) { return new Texture2D(64, 64) { name = name }; }
    }
}
