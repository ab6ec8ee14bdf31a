// Stand-in for Unity Transport's relay support (Unity.Networking.Transport.Relay), not the package:
// a relay room is an in-process meeting place where client connections wait for the host's driver.
using System.Collections.Generic;

namespace Unity.Networking.Transport.Relay {
    public enum RelayConnectionStatus { NotEstablished = 0, Established = 1, AllocationInvalid = 2 }

    public struct RelayServerData {
        internal RelayRoom Room;
        internal RelayServerData(RelayRoom room) { Room = room; }
    }

    /// <summary>A host allocation's room: closed when the host's driver is disposed.</summary>
    internal sealed class RelayRoom {
        internal readonly int MaxConnections;
        internal readonly List<Link> Pending = new List<Link>();
        internal Driver Host;
        internal bool Closed;

        internal RelayRoom(int maxConnections) { MaxConnections = maxConnections; }

        internal int Connections {
            get {
                int count = Pending.Count;
                if (Host != null) foreach (Link link in Host.Links) if (!link.Closed) count++;
                return count;
            }
        }
    }

    public static class RelayParameterExtensions {
        public static ref NetworkSettings WithRelayParameters(this ref NetworkSettings settings, ref RelayServerData serverData, int relayConnectionTimeMS = 3000) {
            settings.Relay = serverData;
            return ref settings;
        }
    }

    public static class NetworkDriverRelayExtensions {
        public static NetworkConnection Connect(this NetworkDriver driver) {
            var link = new Link { Owner = driver.Core };
            driver.Core.Links.Add(link);
            if (driver.Core.Room.Closed) driver.Core.Deliver(link, NetworkEvent.Type.Disconnect);
            else driver.Core.Room.Pending.Add(link);
            return new NetworkConnection { Link = link };
        }

        public static RelayConnectionStatus GetRelayConnectionStatus(this NetworkDriver driver) => driver.Core.Status;
    }
}
