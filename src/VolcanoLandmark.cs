using System;
using System.Collections.Generic;
using UnityEngine;

namespace Pritanor {
    /// <summary>The volcano south of the valley, with its lava lakes and flow banks.</summary>
    public sealed class VolcanoLandmark : MonoBehaviour {
        public static IReadOnlyList<Vector3> Lakes => throw new NotImplementedException();
        public static IReadOnlyList<Vector3> FlowBanks => throw new NotImplementedException();
        public Collider Collision { get; private set; }
        public void Initialize() { throw new NotImplementedException(); }
    }
}
