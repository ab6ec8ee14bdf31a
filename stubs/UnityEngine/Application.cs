// Stand-in for UnityEngine.Application and Debug. cloudProjectId comes from the environment
// variable VALEGUARD_CLOUD_PROJECT_ID (unset: empty, as in a project not linked to Unity Cloud).
using System;

namespace UnityEngine {
    public static class Application {
        public static bool isPlaying => true;
        public static bool runInBackground { get; set; }
        public static string cloudProjectId => Environment.GetEnvironmentVariable("VALEGUARD_CLOUD_PROJECT_ID") ?? "";
    }

    public static class Debug {
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
    }

    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class DisallowMultipleComponent : Attribute { }
}
