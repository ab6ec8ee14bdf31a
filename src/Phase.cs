namespace Pritanor {
    /// <summary>The council's phase; ApplySnapshot accepts exactly the values 0–3.</summary>
    public enum Phase { Council, Combat, Victory, Defeat }
}
