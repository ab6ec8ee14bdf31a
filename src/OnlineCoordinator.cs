using System;

namespace Pritanor {
    /// <summary>Joins the relay session to the council and the battle for online co-op.</summary>
    public sealed class OnlineCoordinator {
        public bool Started => throw new NotImplementedException();
        public bool IsHost => throw new NotImplementedException();
        public ReplicaPresentationBuffer Presentation => throw new NotImplementedException();
    }
}
