// Stand-in for Unity Services Core (Unity.Services.Core), not the package: initialisation happens
// in-process. Service calls complete asynchronously, so an awaiting caller resumes through its
// SynchronizationContext (in the stand-in engine, the main thread's frame loop).
using System;
using System.Threading.Tasks;

namespace Unity.Services.Core {
    public enum ServicesInitializationState { Uninitialized = 0, Initializing = 1, Initialized = 2 }

    public class InitializationOptions {
        internal string Profile = "default";
    }

    public static class UnityServices {
        internal static InitializationOptions Options;
        public static ServicesInitializationState State { get; private set; }

        public static async Task InitializeAsync(InitializationOptions options = null) {
            State = ServicesInitializationState.Initializing;
            await Task.Yield();
            Options = options ?? new InitializationOptions();
            State = ServicesInitializationState.Initialized;
        }
    }

    public class RequestFailedException : Exception {
        public RequestFailedException(int errorCode, string message) : base(message) { ErrorCode = errorCode; }
        public int ErrorCode { get; }
    }

    public class ServicesInitializationException : Exception {
        public ServicesInitializationException(string message) : base(message) { }
    }
}
