namespace Pritanor.Platform {
    /// <summary>Platform-specific services; this build runs on the standard platform only.</summary>
    public static class PlatformServices { }
}
