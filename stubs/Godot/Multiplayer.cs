// A plain stand-in for the Godot engine: the tree's MultiplayerApi (peer signals, RPC delivery by node
// path to [Rpc] methods), MultiplayerPeer and the offline peer, RpcAttribute. Network events are
// queued by the peers' background tasks and delivered on the main loop's poll.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Godot
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RpcAttribute : Attribute
    {
        public RpcAttribute(MultiplayerApi.RpcMode mode = MultiplayerApi.RpcMode.Authority)
        {
            Mode = mode;
        }

        public MultiplayerApi.RpcMode Mode { get; }

        public bool CallLocal { get; init; }

        /// <summary>
        /// This stub never reads TransferMode or TransferChannel, since SendRpc hands every packet
        /// to the peer in the same way. Godot sends each RPC with the transfer mode and channel
        /// named here.
        /// </summary>
        public MultiplayerPeer.TransferModeEnum TransferMode { get; init; } = MultiplayerPeer.TransferModeEnum.Reliable;

        public int TransferChannel { get; init; }
    }

    public partial class MultiplayerApi : RefCounted
    {
        public new class MethodName : RefCounted.MethodName
        {
        }

        public new class SignalName : RefCounted.SignalName
        {
            public static readonly StringName PeerConnected = "PeerConnected";
            public static readonly StringName PeerDisconnected = "PeerDisconnected";
            public static readonly StringName ConnectedToServer = "ConnectedToServer";
            public static readonly StringName ConnectionFailed = "ConnectionFailed";
            public static readonly StringName ServerDisconnected = "ServerDisconnected";
        }

        public enum RpcMode : long
        {
            Disabled = 0,
            AnyPeer = 1,
            Authority = 2,
        }

        public delegate void PeerConnectedEventHandler(long id);

        public delegate void PeerDisconnectedEventHandler(long id);

        private readonly SceneTree _tree;
        private MultiplayerPeer _peer = new OfflineMultiplayerPeer();
        private int _remoteSender;

        private PeerConnectedEventHandler backing_PeerConnected;
        private PeerDisconnectedEventHandler backing_PeerDisconnected;
        private Action backing_ConnectedToServer;
        private Action backing_ConnectionFailed;
        private Action backing_ServerDisconnected;

        internal MultiplayerApi(SceneTree tree)
        {
            _tree = tree;
        }

        public event PeerConnectedEventHandler PeerConnected
        {
            add => backing_PeerConnected += value;
            remove => backing_PeerConnected -= value;
        }

        public event PeerDisconnectedEventHandler PeerDisconnected
        {
            add => backing_PeerDisconnected += value;
            remove => backing_PeerDisconnected -= value;
        }

        public event Action ConnectedToServer
        {
            add => backing_ConnectedToServer += value;
            remove => backing_ConnectedToServer -= value;
        }

        public event Action ConnectionFailed
        {
            add => backing_ConnectionFailed += value;
            remove => backing_ConnectionFailed -= value;
        }

        public event Action ServerDisconnected
        {
            add => backing_ServerDisconnected += value;
            remove => backing_ServerDisconnected -= value;
        }

        public MultiplayerPeer MultiplayerPeer
        {
            get => _peer;
            set
            {
                if (value == _peer)
                    return;
                if (value != null && value.GetConnectionStatus() == MultiplayerPeer.ConnectionStatus.Disconnected)
                {
                    Console.Error.WriteLine("ERROR: Supplied MultiplayerPeer must be connecting or connected.");
                    return;
                }
                _peer = value;
            }
        }

        /// <summary>
        /// With no peer assigned this stub quietly returns 0, while Godot reports an error before
        /// returning 0.
        /// </summary>
        public int GetUniqueId() => _peer?.GetUniqueId() ?? 0;

        public bool IsServer() => _peer != null && _peer.GetUniqueId() == 1;

        public int GetRemoteSenderId() => _remoteSender;

        /// <summary>Delivers what the peer received since the last poll: connection signals and RPCs, in order.</summary>
        public Error Poll()
        {
            MultiplayerPeer peer = _peer;
            while (peer != null && _peer == peer && peer.StandInTake(out PeerEvent e))
            {
                switch (e.Kind)
                {
                    case PeerEventKind.Connected:
                        EmitSignal(SignalName.PeerConnected, 1L);
                        EmitSignal(SignalName.ConnectedToServer);
                        break;
                    case PeerEventKind.Failed:
                        EmitSignal(SignalName.ConnectionFailed);
                        break;
                    case PeerEventKind.ServerClosed:
                        EmitSignal(SignalName.PeerDisconnected, 1L);
                        EmitSignal(SignalName.ServerDisconnected);
                        break;
                    case PeerEventKind.PeerConnected:
                        EmitSignal(SignalName.PeerConnected, (long)e.Peer);
                        break;
                    case PeerEventKind.PeerDisconnected:
                        EmitSignal(SignalName.PeerDisconnected, (long)e.Peer);
                        break;
                    case PeerEventKind.Packet:
                        Deliver(e.Peer, e.Data);
                        break;
                }
            }
            return Error.Ok;
        }

        internal void StandInClose()
        {
            _peer?.Close();
            _peer = new OfflineMultiplayerPeer();
        }

        private static (MethodInfo Method, RpcAttribute Config) RpcMethod(Node node, string method)
        {
            foreach (MethodInfo m in StandIn.MethodsNamed(node.GetType(), method))
            {
                RpcAttribute config = m.GetCustomAttribute<RpcAttribute>();
                if (config != null)
                    return (m, config);
            }
            return (null, null);
        }

        internal Error SendRpc(Node node, long peerId, StringName method, Variant[] args)
        {
            var (target, config) = RpcMethod(node, method);
            if (target == null || config.Mode == RpcMode.Disabled)
            {
                Console.Error.WriteLine($"ERROR: Unable to get the RPC configuration for the function \"{method}\" at path: \"{node.GetPath()}\".");
                return Error.InvalidParameter;
            }
            int self = GetUniqueId();
            if (peerId == self || (peerId == 0 && config.CallLocal))
            {
                if (!config.CallLocal)
                {
                    Console.Error.WriteLine("ERROR: RPC on yourself is not allowed by selected mode.");
                    return Error.InvalidParameter;
                }
                Invoke(node, target, self, args);
                if (peerId == self)
                    return Error.Ok;
            }
            if (_peer == null || _peer is OfflineMultiplayerPeer || _peer.GetConnectionStatus() != MultiplayerPeer.ConnectionStatus.Connected)
            {
                Console.Error.WriteLine("ERROR: Trying to call an RPC via a multiplayer peer which is not connected.");
                return Error.ConnectionError;
            }
            byte[] packet = RpcCodec.Encode(node.GetPath(), method, args);
            return _peer.StandInSend((int)peerId, packet);
        }

        private void Deliver(int sender, byte[] packet)
        {
            string path, method;
            Variant[] args;
            try
            {
                (path, method, args) = RpcCodec.Decode(packet);
            }
            catch (Exception e) when (e is EndOfStreamException or InvalidDataException or ArgumentException)
            {
                Console.Error.WriteLine($"ERROR: Invalid packet received from peer {sender}.");
                return;
            }
            Node node = _tree.Root.GetNodeOrNull(path);
            if (node == null)
            {
                Console.Error.WriteLine($"ERROR: Node not found for the RPC \"{method}\": \"{path}\".");
                return;
            }
            var (target, config) = RpcMethod(node, method);
            if (target == null || config.Mode == RpcMode.Disabled)
            {
                Console.Error.WriteLine($"ERROR: RPC '{method}' is not allowed on node {path} from: {sender}.");
                return;
            }
            // The multiplayer authority of every node is the server (peer 1).
            if (config.Mode == RpcMode.Authority && sender != 1)
            {
                Console.Error.WriteLine($"ERROR: RPC '{method}' is not allowed on node {path} from: {sender}. Mode is Authority.");
                return;
            }
            Invoke(node, target, sender, args);
        }

        private void Invoke(Node node, MethodInfo target, int sender, Variant[] args)
        {
            int previous = _remoteSender;
            _remoteSender = sender;
            try
            {
                target.Invoke(node, StandIn.ConvertArgs(target.GetParameters(), args));
            }
            catch (Exception e)
            {
                StandIn.ReportException(e);
            }
            finally
            {
                _remoteSender = previous;
            }
        }
    }

    internal enum PeerEventKind
    {
        Connected,
        Failed,
        ServerClosed,
        PeerConnected,
        PeerDisconnected,
        Packet,
    }

    internal readonly record struct PeerEvent(PeerEventKind Kind, int Peer, byte[] Data);

    public partial class PacketPeer : RefCounted
    {
        public new class MethodName : RefCounted.MethodName
        {
        }

        public new class SignalName : RefCounted.SignalName
        {
        }

        internal PacketPeer()
        {
        }
    }

    public partial class MultiplayerPeer : PacketPeer
    {
        public new class MethodName : PacketPeer.MethodName
        {
        }

        public new class SignalName : PacketPeer.SignalName
        {
        }

        public enum ConnectionStatus : long
        {
            Disconnected = 0,
            Connecting = 1,
            Connected = 2,
        }

        public enum TransferModeEnum : long
        {
            Unreliable = 0,
            UnreliableOrdered = 1,
            Reliable = 2,
        }

        internal MultiplayerPeer()
        {
        }

        public ConnectionStatus GetConnectionStatus() => StandInStatus;

        public int GetUniqueId() => StandInUniqueId;

        public void Close() => StandInCloseAll();

        public void DisconnectPeer(int peer, bool force = false) => StandInDisconnect(peer, force);

        internal virtual ConnectionStatus StandInStatus => ConnectionStatus.Disconnected;

        internal virtual int StandInUniqueId => 0;

        /// <summary>Takes the next received event (updating the status the main thread sees).</summary>
        internal virtual bool StandInTake(out PeerEvent e)
        {
            e = default;
            return false;
        }

        internal virtual Error StandInSend(int target, byte[] packet) => Error.Unconfigured;

        internal virtual void StandInCloseAll()
        {
        }

        internal virtual void StandInDisconnect(int peer, bool force)
        {
        }
    }

    public partial class OfflineMultiplayerPeer : MultiplayerPeer
    {
        public new class MethodName : MultiplayerPeer.MethodName
        {
        }

        public new class SignalName : MultiplayerPeer.SignalName
        {
        }

        public OfflineMultiplayerPeer()
        {
        }

        internal override ConnectionStatus StandInStatus => ConnectionStatus.Connected;

        internal override int StandInUniqueId => 1;
    }

    /// <summary>One RPC as one binary message: node path, method name, arguments.</summary>
    internal static class RpcCodec
    {
        internal static byte[] Encode(string path, string method, Variant[] args)
        {
            using var stream = new MemoryStream();
            using var w = new BinaryWriter(stream, Encoding.UTF8);
            w.Write(path);
            w.Write(method);
            w.Write(args.Length);
            foreach (Variant arg in args)
                WriteValue(w, arg.Obj);
            w.Flush();
            return stream.ToArray();
        }

        internal static (string Path, string Method, Variant[] Args) Decode(byte[] packet)
        {
            using var r = new BinaryReader(new MemoryStream(packet), Encoding.UTF8);
            string path = r.ReadString();
            string method = r.ReadString();
            int count = r.ReadInt32();
            if (count < 0 || count > 255)
                throw new InvalidDataException("bad argument count");
            var args = new Variant[count];
            for (int i = 0; i < count; i++)
                args[i] = ReadValue(r);
            return (path, method, args);
        }

        private static void WriteValue(BinaryWriter w, object value)
        {
            switch (value)
            {
                case null: w.Write((byte)Variant.Type.Nil); break;
                case bool b: w.Write((byte)Variant.Type.Bool); w.Write(b); break;
                case long l: w.Write((byte)Variant.Type.Int); w.Write(l); break;
                case double d: w.Write((byte)Variant.Type.Float); w.Write(d); break;
                case string s: w.Write((byte)Variant.Type.String); w.Write(s); break;
                case StringName s: w.Write((byte)Variant.Type.StringName); w.Write((string)s); break;
                case byte[] bytes: w.Write((byte)Variant.Type.PackedByteArray); w.Write(bytes.Length); w.Write(bytes); break;
                case string[] strings:
                    w.Write((byte)Variant.Type.PackedStringArray);
                    w.Write(strings.Length);
                    foreach (string s in strings)
                        w.Write(s ?? "");
                    break;
                case long[] longs:
                    w.Write((byte)Variant.Type.PackedInt64Array);
                    w.Write(longs.Length);
                    foreach (long l in longs)
                        w.Write(l);
                    break;
                // Only the kinds above can travel in this stub. Godot also encodes other Variant
                // kinds, such as vectors, arrays and dictionaries, as RPC arguments.
                default:
                    throw new ArgumentException($"The stand-in can't send a {value.GetType().Name} in an RPC.");
            }
        }

        private static Variant ReadValue(BinaryReader r)
        {
            switch ((Variant.Type)r.ReadByte())
            {
                case Variant.Type.Nil: return default;
                case Variant.Type.Bool: return r.ReadBoolean();
                case Variant.Type.Int: return r.ReadInt64();
                case Variant.Type.Float: return r.ReadDouble();
                case Variant.Type.String: return r.ReadString();
                case Variant.Type.StringName: return new StringName(r.ReadString());
                case Variant.Type.PackedByteArray:
                    int n = r.ReadInt32();
                    byte[] bytes = r.ReadBytes(n);
                    if (bytes.Length != n)
                        throw new EndOfStreamException();
                    return bytes;
                case Variant.Type.PackedStringArray:
                    return Enumerable.Range(0, r.ReadInt32()).Select(_ => r.ReadString()).ToArray();
                case Variant.Type.PackedInt64Array:
                    return Enumerable.Range(0, r.ReadInt32()).Select(_ => r.ReadInt64()).ToArray();
                default:
                    throw new InvalidDataException("unknown value type");
            }
        }
    }
}
