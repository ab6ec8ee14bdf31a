// Stand-in for Unity Authentication (Unity.Services.Authentication), not the package: anonymous
// sign-in always succeeds in-process and gives each profile its own player id for the run.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Unity.Services.Core;

namespace Unity.Services.Authentication {
    public interface IAuthenticationService {
        Task SignInAnonymouslyAsync();
        bool IsAuthorized { get; }
        string PlayerId { get; }
    }

    public static class AuthenticationService {
        public static IAuthenticationService Instance { get; } = new AnonymousSignIn();
    }

    public class AuthenticationException : RequestFailedException {
        public AuthenticationException(int errorCode, string message) : base(errorCode, message) { }
    }

    public static class AuthenticationExtensions {
        public static InitializationOptions SetProfile(this InitializationOptions options, string profile) {
            options.Profile = profile;
            return options;
        }
    }

    sealed class AnonymousSignIn : IAuthenticationService {
        readonly Dictionary<string, string> playerIds = new Dictionary<string, string>();
        public bool IsAuthorized { get; private set; }
        public string PlayerId { get; private set; }

        /// <summary>
        /// Never fails and contacts no server here, and it does not check that UnityServices was
        /// initialised. Unity's sign-in can throw AuthenticationException or
        /// RequestFailedException.
        /// </summary>
        public async Task SignInAnonymouslyAsync() {
            await Task.Yield();
            string profile = UnityServices.Options?.Profile ?? "default";
            if (!playerIds.TryGetValue(profile, out string id))
                playerIds[profile] = id = Guid.NewGuid().ToString("N").Substring(0, 28);
            PlayerId = id;
            IsAuthorized = true;
        }
    }
}
