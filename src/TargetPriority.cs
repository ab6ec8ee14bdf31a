namespace Pritanor {
    /// <summary>How a squad picks its target. Auto is lowest and Strongest highest.</summary>
    public enum TargetPriority { Auto, AirFirst, Strongest }
}
