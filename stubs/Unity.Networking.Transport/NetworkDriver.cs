// Stand-in for Unity Transport (Unity.Networking.Transport and .Utilities), not the package: an
// in-process network. Drivers made with relay data meet in the relay room that their allocation
// names; a message sent on a connection reaches the other driver whole and in order, and shows as
// an event there after that driver's next update.
using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Jobs;
using Unity.Networking.Transport.Relay;

namespace Unity.Networking.Transport {
    public struct NetworkSettings : IDisposable {
        internal RelayServerData Relay;
        internal int MaxMessageSize, FragmentationCapacity;

        /// <summary>
        /// The allocator is ignored and nothing native is allocated, so the empty Dispose below has
        /// nothing to free, unlike Unity Transport's NetworkSettings.
        /// </summary>
        public NetworkSettings(Allocator allocator) {
            Relay = default; MaxMessageSize = 1400; FragmentationCapacity = 4096;
        }

        public void Dispose() { }
    }

    public static class CommonNetworkParametersExtensions {
        /// <summary>
        /// Only maxMessageSize is kept. Timeouts, attempt counts, queue capacities and path MTU
        /// discovery are ignored here, whereas Unity Transport applies them all.
        /// </summary>
        public static ref NetworkSettings WithNetworkConfigParameters(this ref NetworkSettings settings,
            int connectTimeoutMS = 1000, int maxConnectAttempts = 60, int disconnectTimeoutMS = 30000,
            int heartbeatTimeoutMS = 500, int reconnectionTimeoutMS = 2000, int maxFrameTimeMS = 0,
            int fixedFrameTimeMS = 0, int receiveQueueCapacity = 512, int sendQueueCapacity = 512,
            int maxMessageSize = 1400, bool performPathMtuDiscovery = false) {
            settings.MaxMessageSize = maxMessageSize;
            return ref settings;
        }
    }

    public struct NetworkEndpoint {
        /// <summary>
        /// Gives an empty default value in this stub, not the IPv4 any-address endpoint that Unity
        /// Transport returns.
        /// </summary>
        public static NetworkEndpoint AnyIpv4 => default;
    }

    public struct NetworkConnection {
        internal Link Link;
        public bool IsCreated => Link != null;
    }

    public struct NetworkPipeline {
        internal int Id;
        public bool Equals(NetworkPipeline other) => Id == other.Id;
    }

    public struct NetworkEvent {
        public enum Type { Empty = 0, Data = 1, Connect = 2, Disconnect = 3 }
    }

    public struct FragmentationPipelineStage { }
    public struct ReliableSequencedPipelineStage { }

    public struct NetworkDriver : IDisposable {
        const int NotConnected = -3, PayloadTooLarge = -11;
        internal Driver Core;

        public static NetworkDriver Create(NetworkSettings settings) => new NetworkDriver { Core = new Driver(settings) };

        public bool IsCreated => Core != null && !Core.Disposed;

        /// <summary>
        /// Ignores the endpoint and always returns 0, whereas Unity Transport binds a real socket
        /// and can return an error code.
        /// </summary>
        public int Bind(NetworkEndpoint endpoint) { Core.Bound = true; return 0; }

        public int Listen() {
            Core.Room.Host = Core;
            Core.Listening = true;
            return 0;
        }

        public NetworkConnection Accept() =>
            Core.Accepted.Count > 0 ? new NetworkConnection { Link = Core.Accepted.Dequeue() } : default;

        public NetworkPipeline CreatePipeline(params Type[] stages) {
            Core.Pipelines.Add(stages);
            return new NetworkPipeline { Id = Core.Pipelines.Count - 1 };
        }

        public int BeginSend(NetworkPipeline pipe, NetworkConnection connection, out DataStreamWriter writer, int requiredPayloadSize = 0) {
            writer = default;
            Link link = connection.Link;
            if (link == null || link.Owner != Core || !link.Connected) return NotConnected;
            int capacity = Array.IndexOf(Core.Pipelines[pipe.Id], typeof(FragmentationPipelineStage)) >= 0
                ? Core.Settings.FragmentationCapacity : Core.Settings.MaxMessageSize;
            if (requiredPayloadSize > capacity) return PayloadTooLarge;
            writer = new DataStreamWriter(requiredPayloadSize > 0 ? requiredPayloadSize : capacity, link, pipe.Id);
            return 0;
        }

        public int EndSend(DataStreamWriter writer) {
            if (!(writer.Target is Link link) || !link.Connected) return NotConnected;
            Core.Deliver(link.Remote, NetworkEvent.Type.Data, writer.Buffer.AsSpan(0, writer.Length).ToArray(), writer.Pipeline);
            return writer.Length;
        }

        /// <summary>
        /// Does nothing in this stub; in Unity Transport it releases the send buffer that BeginSend
        /// reserved.
        /// </summary>
        public void AbortSend(DataStreamWriter writer) { }

        public int Disconnect(NetworkConnection connection) => Core.Disconnect(connection.Link);

        public NetworkEvent.Type PopEventForConnection(NetworkConnection connection, out DataStreamReader reader) =>
            PopEventForConnection(connection, out reader, out _);

        public NetworkEvent.Type PopEventForConnection(NetworkConnection connection, out DataStreamReader reader, out NetworkPipeline pipe) {
            reader = default; pipe = default;
            Link link = connection.Link;
            if (link == null || link.Owner != Core || link.Events.Count == 0) return NetworkEvent.Type.Empty;
            var (type, data, pipeline) = link.Events.Dequeue();
            reader = new DataStreamReader(data);
            pipe = new NetworkPipeline { Id = pipeline };
            return type;
        }

        /// <summary>
        /// Runs the update at once and ignores the dependency. Unity Transport instead schedules a
        /// job whose handle must be completed before the driver is used again.
        /// </summary>
        public JobHandle ScheduleUpdate(JobHandle dependency = default) { Core.Update(); return default; }

        // Messages leave at EndSend, so a flush has nothing left to send.
        public JobHandle ScheduleFlushSend(JobHandle dependency = default) => default;

        public void Dispose() => Core.Dispose();
    }

    /// <summary>One end of a connection; Remote is the other driver's end once the host accepted it.</summary>
    internal sealed class Link {
        internal Driver Owner;
        internal Link Remote;
        internal bool Connected, Closed;
        internal readonly Queue<(NetworkEvent.Type, byte[], int)> Events = new Queue<(NetworkEvent.Type, byte[], int)>();
    }

    internal sealed class Driver {
        internal readonly NetworkSettings Settings;
        internal readonly List<Type[]> Pipelines = new List<Type[]> { Type.EmptyTypes };
        internal readonly List<Link> Links = new List<Link>();
        internal readonly Queue<Link> Accepted = new Queue<Link>();
        internal bool Bound, Listening, Disposed;
        internal RelayConnectionStatus Status;
        readonly List<(Link, NetworkEvent.Type, byte[], int)> arriving = new List<(Link, NetworkEvent.Type, byte[], int)>();

        internal Driver(NetworkSettings settings) { Settings = settings; }
        internal RelayRoom Room => Settings.Relay.Room;

        internal void Deliver(Link to, NetworkEvent.Type type, byte[] data = null, int pipeline = 0) =>
            to.Owner.arriving.Add((to, type, data, pipeline));

        internal void Update() {
            if (Bound && Status == RelayConnectionStatus.NotEstablished)
                Status = Room.Closed ? RelayConnectionStatus.AllocationInvalid : RelayConnectionStatus.Established;
            if (Listening) {
                foreach (Link client in Room.Pending) {
                    var link = new Link { Owner = this, Remote = client, Connected = true };
                    client.Remote = link;
                    Links.Add(link);
                    Accepted.Enqueue(link);
                    Deliver(client, NetworkEvent.Type.Connect);
                }
                Room.Pending.Clear();
            }
            var arrived = arriving.ToArray();
            arriving.Clear();
            foreach (var (link, type, data, pipeline) in arrived) {
                if (link.Closed) continue;
                if (type == NetworkEvent.Type.Connect) link.Connected = true;
                if (type == NetworkEvent.Type.Disconnect) { link.Connected = false; link.Closed = true; }
                link.Events.Enqueue((type, data, pipeline));
            }
        }

        internal int Disconnect(Link link) {
            if (link == null || link.Owner != this || link.Closed) return -1;
            link.Connected = false;
            link.Closed = true;
            link.Events.Clear();
            Room.Pending.Remove(link);
            if (link.Remote != null) Deliver(link.Remote, NetworkEvent.Type.Disconnect);
            return 0;
        }

        internal void Dispose() {
            foreach (Link link in Links) Disconnect(link);
            if (Listening) {
                Room.Closed = true;
                foreach (Link client in Room.Pending) Deliver(client, NetworkEvent.Type.Disconnect);
                Room.Pending.Clear();
            }
            Disposed = true;
        }
    }
}

namespace Unity.Networking.Transport.Utilities {
    public static class FragmentationStageParameterExtensions {
        public static ref NetworkSettings WithFragmentationStageParameters(this ref NetworkSettings settings, int payloadCapacity = 4096) {
            settings.FragmentationCapacity = payloadCapacity;
            return ref settings;
        }
    }

    public static class ReliableStageParameterExtensions {
        // In-process delivery never loses a message, so there is nothing to resend.
        public static ref NetworkSettings WithReliableStageParameters(this ref NetworkSettings settings,
            int windowSize = 32, int minimumResendTime = 64, int maximumResendTime = 200) => ref settings;
    }
}
