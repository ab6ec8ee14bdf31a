using System;
using System.Collections.Generic;
using UnityEngine;

namespace Pritanor {
    /// <summary>The bodies of fallen squads and enemies, tumbling and fading where they fell.</summary>
    public sealed class DestructionPhysics {
        public sealed class Body {
            public int Id;
            public int Model;
            public int Star;
            public int Color;
            public Vector3 Position;
            public Quaternion Rotation;
            public float Size;
            public float Life;
            public Vector4 ShieldMotion;
            public int EmbeddedBodyArrows;
            public int EmbeddedShieldArrows;
            public float BodyArrowYaw0;
            public float BodyArrowYaw1;
        }

        public IEnumerable<Body> Bodies => throw new NotImplementedException();
        public void Update(CouncilModel model, CanyonTerrain map, BattleSimulation battle, float dt) { throw new NotImplementedException(); }
        public void ResetForFreshSetup() { throw new NotImplementedException(); }
    }
}
