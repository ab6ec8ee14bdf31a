using System;
using System.Collections.Generic;

namespace Pritanor {
    /// <summary>Scorch marks that artillery impacts leave on the valley floor.</summary>
    public sealed class ArtilleryGroundScars {
        public long TriangleCount { get; private set; }
        public void Update(CanyonTerrain map, int wave, float elapsed, IReadOnlyList<BattleEffect> effects, bool combat) { throw new NotImplementedException(); }
        public int Draw() { throw new NotImplementedException(); }
        public void Reset() { throw new NotImplementedException(); }
        public void Dispose() { throw new NotImplementedException(); }
    }
}
