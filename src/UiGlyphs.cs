using System;
using UnityEngine;

namespace Pritanor {
    /// <summary>Small icon textures for in-world markers.</summary>
    public static class UiGlyphs {
        public static Texture Get(string name) { throw new NotImplementedException(); }
    }
}
