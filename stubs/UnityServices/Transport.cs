// Stand-in for Unity Transport (Unity.Networking.Transport, .Relay, .Utilities), written from NetSession.cs's
// calls: TCP on this machine's loopback interface, each message sent as its length and bytes, so it arrives
// whole, once and in order. Background threads read the sockets into a queue that ScheduleUpdate hands to
// Accept and PopEvent, so no call waits on the network.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Unity.Collections;
using Unity.Jobs;

namespace Unity.Networking.Transport
{
    public struct NetworkEndpoint
    {
        internal IPEndPoint Ip;

        // Only handed to Bind, which listens where the relay allocation says instead.
        public static NetworkEndpoint AnyIpv4 => default;
    }

    public struct NetworkSettings
    {
        internal NetworkEndpoint Relay;
        internal int PayloadCapacity;
    }

    public static class FragmentationSettingsExtensions
    {
        public static NetworkSettings WithFragmentationStageParameters(this ref NetworkSettings settings, int payloadCapacity)
        {
            settings.PayloadCapacity = payloadCapacity;
            return settings;
        }
    }

    // TCP already delivers whole, once and in order, so pipelines and their stages are only names.
    public struct NetworkPipeline
    {
    }

    public sealed class FragmentationPipelineStage
    {
    }

    public sealed class ReliableSequencedPipelineStage
    {
    }

    public static class NetworkEvent
    {
        public enum Type { Empty, Data, Connect, Disconnect }
    }

    public struct NetworkConnection
    {
        internal int Id;  // 0 = none; unique across drivers in this process

        public bool IsCreated => Id != 0;

        public static bool operator ==(NetworkConnection a, NetworkConnection b) => a.Id == b.Id;

        public static bool operator !=(NetworkConnection a, NetworkConnection b) => a.Id != b.Id;

        public override bool Equals(object obj) => obj is NetworkConnection c && c.Id == Id;

        public override int GetHashCode() => Id;
    }

    public struct NetworkDriver : IDisposable
    {
        static int lastId;
        State s;  // the struct is a handle, so copies share one driver

        sealed class Link
        {
            public int Id;
            public TcpClient Tcp;
            public bool Ready;  // frame thread only: accepted, or its Connect event popped
        }

        sealed class State
        {
            public NetworkSettings Settings;
            public IPEndPoint Local;
            public TcpListener Listener;
            // From socket threads, in arrival order; Empty marks a link the listener accepted.
            public readonly ConcurrentQueue<(Link, NetworkEvent.Type, byte[])> Arrived = new();
            public readonly Queue<Link> Accepted = new();
            public readonly Queue<(Link, NetworkEvent.Type, byte[])> Events = new();
            public readonly Dictionary<int, Link> Open = new();
        }

        public static NetworkDriver Create(NetworkSettings settings) => new NetworkDriver { s = new State { Settings = settings } };

        public NetworkPipeline CreatePipeline(params Type[] stages) => default;

        // NetSession always gives relay parameters: the host's endpoint is the port its allocation reserved.
        public int Bind(NetworkEndpoint endpoint)
        {
            // The endpoint argument is ignored and Bind always returns 0. Unity binds to that
            // endpoint, or to the relay server when relay parameters are set, and can report
            // failure.
            s.Local = s.Settings.Relay.Ip;
            return 0;
        }

        public int Listen()
        {
            try
            {
                s.Listener = new TcpListener(s.Local);
                s.Listener.Start();
            }
            catch (Exception)
            {
                return -1;
            }
            var state = s;
            Run(() =>
            {
                try
                {
                    while (true)
                    {
                        var link = new Link { Id = Interlocked.Increment(ref lastId), Tcp = state.Listener.AcceptTcpClient(), Ready = true };
                        link.Tcp.NoDelay = true;
                        Run(() => Pump(state, link, NetworkEvent.Type.Empty));
                    }
                }
                catch (Exception)
                {
                    // listener stopped
                }
            });
            return 0;
        }

        public NetworkConnection Connect(NetworkEndpoint endpoint)
        {
            var link = new Link { Id = Interlocked.Increment(ref lastId), Tcp = new TcpClient(endpoint.Ip.AddressFamily) { NoDelay = true } };
            s.Open[link.Id] = link;
            var state = s;
            Run(() =>
            {
                try
                {
                    link.Tcp.Connect(endpoint.Ip);
                }
                catch (Exception)
                {
                    state.Arrived.Enqueue((link, NetworkEvent.Type.Disconnect, null));
                    return;
                }
                Pump(state, link, NetworkEvent.Type.Connect);
            });
            return new NetworkConnection { Id = link.Id };
        }

        static void Run(ThreadStart work) => new Thread(work) { IsBackground = true }.Start();

        // Queues a link's first event, then each message it receives, then its end.
        static void Pump(State s, Link link, NetworkEvent.Type first)
        {
            s.Arrived.Enqueue((link, first, null));
            try
            {
                var stream = link.Tcp.GetStream();
                var head = new byte[4];
                while (Fill(stream, head))
                {
                    var body = new byte[BitConverter.ToInt32(head, 0)];
                    if (!Fill(stream, body)) break;
                    s.Arrived.Enqueue((link, NetworkEvent.Type.Data, body));
                }
            }
            catch (Exception)
            {
                // reset, or closed by this side
            }
            s.Arrived.Enqueue((link, NetworkEvent.Type.Disconnect, null));
        }

        static bool Fill(NetworkStream stream, byte[] into)
        {
            for (int got = 0, n; got < into.Length; got += n)
            {
                if ((n = stream.Read(into, got, into.Length - got)) <= 0) return false;
            }
            return true;
        }

        public JobHandle ScheduleUpdate()
        {
            while (s.Arrived.TryDequeue(out var e))
            {
                if (e.Item2 != NetworkEvent.Type.Empty) s.Events.Enqueue(e);
                else
                {
                    s.Open[e.Item1.Id] = e.Item1;
                    s.Accepted.Enqueue(e.Item1);
                }
            }
            // Every arrival has been moved before this returns, so the handle's Complete has
            // nothing to wait for. Unity's ScheduleUpdate schedules a job that must complete
            // before the driver is used.
            return default;
        }

        public NetworkConnection Accept() => s.Accepted.Count > 0 ? new NetworkConnection { Id = s.Accepted.Dequeue().Id } : default;

        public NetworkEvent.Type PopEvent(out NetworkConnection connection, out DataStreamReader reader)
        {
            while (s.Events.Count > 0)
            {
                var (link, type, data) = s.Events.Dequeue();
                if (!s.Open.ContainsKey(link.Id)) continue;  // this side already let it go
                if (type == NetworkEvent.Type.Disconnect) Drop(link.Id);
                link.Ready |= type == NetworkEvent.Type.Connect;
                connection = new NetworkConnection { Id = link.Id };
                reader = new DataStreamReader(data);
                return type;
            }
            connection = default;
            reader = default;
            return NetworkEvent.Type.Empty;
        }

        public int BeginSend(NetworkPipeline pipe, NetworkConnection connection, out DataStreamWriter writer)
        {
            writer = default;
            if (!s.Open.TryGetValue(connection.Id, out var link) || !link.Ready) return -1;
            writer = new DataStreamWriter { Buffer = new System.IO.MemoryStream(), Capacity = s.Settings.PayloadCapacity, Connection = connection.Id };
            return 0;
        }

        public int EndSend(DataStreamWriter writer)
        {
            if (writer.Failed || !s.Open.TryGetValue(writer.Connection, out var link) || !link.Ready) return -1;
            var body = writer.Buffer.ToArray();
            var frame = new byte[4 + body.Length];
            BitConverter.GetBytes(body.Length).CopyTo(frame, 0);
            body.CopyTo(frame, 4);
            try
            {
                link.Tcp.GetStream().Write(frame, 0, frame.Length);
            }
            catch (Exception)
            {
                return -1;  // the link's reader reports the disconnect
            }
            return body.Length;
        }

        public int Disconnect(NetworkConnection connection) => Drop(connection.Id) ? 0 : -1;

        bool Drop(int id)
        {
            if (!s.Open.TryGetValue(id, out var link)) return false;
            s.Open.Remove(id);
            link.Tcp.Close();
            return true;
        }

        public void Dispose()
        {
            if (s == null) return;
            s.Listener?.Stop();
            foreach (var id in new List<int>(s.Open.Keys)) Drop(id);
        }
    }
}

namespace Unity.Networking.Transport.Relay
{
    public struct RelayServerData
    {
        public NetworkEndpoint Endpoint { get; }

        internal RelayServerData(NetworkEndpoint endpoint)
        {
            Endpoint = endpoint;
        }
    }

    public static class RelaySettingsExtensions
    {
        public static NetworkSettings WithRelayParameters(this ref NetworkSettings settings, ref RelayServerData serverData, int relayConnectionTimeMS)
        {
            // relayConnectionTimeMS is ignored. Unity uses it to keep the link to the relay server
            // alive, and there is no relay server here.
            settings.Relay = serverData.Endpoint;
            return settings;
        }
    }
}

namespace Unity.Networking.Transport.Utilities
{
    public static class ReliableSettingsExtensions
    {
        // TCP resends by itself: nothing to tune.
        public static NetworkSettings WithReliableStageParameters(this ref NetworkSettings settings, int windowSize, int maximumResendTime) => settings;
    }
}
