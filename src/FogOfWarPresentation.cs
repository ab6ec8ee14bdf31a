using System;
using UnityEngine;

namespace Pritanor {
    /// <summary>Answers whether a point of the valley is visible to the defenders.</summary>
    public static class FogOfWarPresentation {
        public static bool IsVisible(Vector3 position) { throw new NotImplementedException(); }
    }
}
