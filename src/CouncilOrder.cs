using System;

namespace Pritanor {
    /// <summary>
    /// A client's council order as it crosses the relay (OnlineCoordinator.Order): the CouncilModel call's name,
    /// the commander and the call's other arguments. The host answers with the same order, its Result (1 or 0,
    /// or the star PurchaseFusionStar predicts) and the council's message.
    /// </summary>
    [Serializable]
    public sealed class CouncilOrder {
        public string Name;
        public int Player;
        public float[] Arguments;
        public int Result;
        public string Message;
    }
}
