// The example host (placeholder until the game root joins the build).
namespace Pritanor.Example {
    public static class Program { public static int Main(string[] args) => 0; }
}
