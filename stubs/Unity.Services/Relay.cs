// Stand-in for the Unity Relay service (Unity.Services.Relay and .Models), not the package:
// allocations and join codes live in this process, and each allocation owns a transport relay room.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Unity.Networking.Transport.Relay;
using Unity.Services.Core;

namespace Unity.Services.Relay {
    using Unity.Services.Relay.Models;

    public interface IRelayService {
        Task<Allocation> CreateAllocationAsync(int maxConnections);
        Task<string> GetJoinCodeAsync(Guid allocationId);
        Task<JoinAllocation> JoinAllocationAsync(string joinCode);
    }

    public static class RelayService {
        public static IRelayService Instance { get; } = new InProcessRelay();
    }

    public class RelayServiceException : RequestFailedException {
        public RelayServiceException(int errorCode, string message) : base(errorCode, message) { }
    }

    sealed class InProcessRelay : IRelayService {
        const string CodeCharacters = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        readonly Dictionary<Guid, Allocation> allocations = new Dictionary<Guid, Allocation>();
        readonly Dictionary<string, Allocation> joinCodes = new Dictionary<string, Allocation>();
        readonly Random random = new Random();

        /// <summary>
        /// maxConnections is stored but never range-checked in this stub, whereas Unity Relay
        /// rejects values outside its allowed range.
        /// </summary>
        public async Task<Allocation> CreateAllocationAsync(int maxConnections) {
            await Task.Yield();
            var allocation = new Allocation(new RelayRoom(maxConnections));
            allocations.Add(allocation.AllocationId, allocation);
            return allocation;
        }

        public async Task<string> GetJoinCodeAsync(Guid allocationId) {
            await Task.Yield();
            if (!allocations.TryGetValue(allocationId, out Allocation allocation))
                throw new RelayServiceException(404, "Allocation not found.");
            if (allocation.JoinCode == null) {
                var code = new char[6];
                do {
                    for (int i = 0; i < code.Length; i++) code[i] = CodeCharacters[random.Next(CodeCharacters.Length)];
                } while (joinCodes.ContainsKey(new string(code)));
                allocation.JoinCode = new string(code);
                joinCodes.Add(allocation.JoinCode, allocation);
            }
            return allocation.JoinCode;
        }

        public async Task<JoinAllocation> JoinAllocationAsync(string joinCode) {
            await Task.Yield();
            if (joinCode == null || !joinCodes.TryGetValue(joinCode, out Allocation host) || host.Room.Closed)
                throw new RelayServiceException(404, "Join code not found.");
            if (host.Room.Connections >= host.Room.MaxConnections)
                throw new RelayServiceException(409, "The allocation is full.");
            return new JoinAllocation(host.Room);
        }
    }
}

namespace Unity.Services.Relay.Models {
    public class Allocation {
        internal readonly RelayRoom Room;
        internal string JoinCode;
        internal Allocation(RelayRoom room) { Room = room; }
        public Guid AllocationId { get; } = Guid.NewGuid();
    }

    public class JoinAllocation : Allocation {
        internal JoinAllocation(RelayRoom room) : base(room) { }
    }

    public static class AllocationUtils {
        /// <summary>
        /// connectionType is ignored here. In Unity's package it selects the relay endpoint (such
        /// as udp or dtls), and an unknown type throws.
        /// </summary>
        public static RelayServerData ToRelayServerData(this Allocation allocation, string connectionType) => new RelayServerData(allocation.Room);
    }
}
