using System;
using UnityEngine;

namespace Pritanor {
    /// <summary>Recent battle frames received from the host, interpolated for drawing.</summary>
    public sealed class ReplicaPresentationBuffer {
        public float Elapsed(float now) { throw new NotImplementedException(); }
        public Vector3 Position(int actorId, Vector3 fallback, float now) { throw new NotImplementedException(); }
        public float Facing(int actorId, float fallback, float now) { throw new NotImplementedException(); }
    }
}
