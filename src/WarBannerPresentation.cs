using System;
using UnityEngine;

namespace Pritanor {
    /// <summary>A commander's war banner standing at the rally point.</summary>
    public sealed class WarBannerPresentation {
        public static WarBannerPresentation Create(Transform parent, CanyonTerrain map, Color color) { throw new NotImplementedException(); }
        public void Show(Vector3 position, bool visible, bool immediate) { throw new NotImplementedException(); }
    }
}
