// A plain stand-in for the Godot engine: WebSocketMultiplayerPeer over real WebSockets
// (System.Net.WebSockets; the server side upgrades plain TCP connections itself), wss with the
// TlsOptions' certificates, and the certificate/key resources it uses.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Godot
{
    public partial class WebSocketMultiplayerPeer : MultiplayerPeer
    {
        /// <summary>
        /// Empty in this stub. Godot's generated MethodName class holds a StringName for each
        /// engine method of the class, such as CreateClient.
        /// </summary>
        public new class MethodName : MultiplayerPeer.MethodName
        {
        }

        public new class SignalName : MultiplayerPeer.SignalName
        {
        }

        // The first byte of each message: the server telling a client its peer id, or an RPC.
        private const byte IdMessage = 1;
        private const byte RpcMessage = 2;

        private readonly ConcurrentQueue<PeerEvent> _events = new ConcurrentQueue<PeerEvent>();
        private readonly ConcurrentDictionary<int, Connection> _clients = new ConcurrentDictionary<int, Connection>();
        private ConnectionStatus _status = ConnectionStatus.Disconnected;
        private int _uniqueId;
        private bool _isServer;
        private Connection _server;
        private TcpListener _listener;
        private CancellationTokenSource _life;

        public WebSocketMultiplayerPeer()
        {
        }

        /// <summary>
        /// This stub applies neither buffer size nor MaxQueuedPackets: each connection's outgoing
        /// queue is unbounded and reads go through a fixed 64 KiB buffer. In Godot these values
        /// size each peer's buffers and cap its queued packets.
        /// </summary>
        public int InboundBufferSize { get; set; } = 65535;

        public int OutboundBufferSize { get; set; } = 65535;

        public int MaxQueuedPackets { get; set; } = 4096;

        public float HandshakeTimeout { get; set; } = 3.0f;

        internal override ConnectionStatus StandInStatus => _status;

        internal override int StandInUniqueId => _uniqueId;

        public Error CreateClient(string url, TlsOptions tlsClientOptions = null)
        {
            if (_status != ConnectionStatus.Disconnected)
                return Error.AlreadyInUse;
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri) || (uri.Scheme != "ws" && uri.Scheme != "wss"))
            {
                Console.Error.WriteLine($"ERROR: Invalid URL: {url}");
                return Error.InvalidParameter;
            }
            _isServer = false;
            _uniqueId = 0;
            _status = ConnectionStatus.Connecting;
            _life = new CancellationTokenSource();
            CancellationToken life = _life.Token;
            _ = Task.Run(() => RunClient(uri, tlsClientOptions, life));
            return Error.Ok;
        }

        public Error CreateServer(int port, string bindAddress = "*", TlsOptions tlsServerOptions = null)
        {
            if (_status != ConnectionStatus.Disconnected)
                return Error.AlreadyInUse;
            X509Certificate2 certificate = null;
            if (tlsServerOptions != null)
            {
                certificate = tlsServerOptions.ServerCertificate();
                if (certificate == null)
                {
                    Console.Error.WriteLine("ERROR: The TLS server options need a certificate and its private key.");
                    return Error.InvalidParameter;
                }
            }
            IPAddress address;
            if (string.IsNullOrEmpty(bindAddress) || bindAddress == "*")
                address = IPAddress.Any;
            else if (!IPAddress.TryParse(bindAddress, out address))
            {
                Console.Error.WriteLine($"ERROR: Invalid bind address: {bindAddress}");
                return Error.InvalidParameter;
            }
            var listener = new TcpListener(address, port);
            try
            {
                listener.Start();
            }
            catch (SocketException e)
            {
                Console.Error.WriteLine($"ERROR: Couldn't listen on port {port}: {e.Message}");
                return Error.CantCreate;
            }
            _listener = listener;
            _isServer = true;
            _uniqueId = 1;
            _status = ConnectionStatus.Connected;
            _life = new CancellationTokenSource();
            CancellationToken life = _life.Token;
            _ = Task.Run(() => AcceptLoop(listener, certificate, life));
            return Error.Ok;
        }

        internal override bool StandInTake(out PeerEvent e)
        {
            if (_status == ConnectionStatus.Disconnected || !_events.TryDequeue(out e))
            {
                e = default;
                return false;
            }
            switch (e.Kind)
            {
                case PeerEventKind.Connected:
                    _uniqueId = e.Peer;
                    _status = ConnectionStatus.Connected;
                    break;
                case PeerEventKind.Failed:
                case PeerEventKind.ServerClosed:
                    _status = ConnectionStatus.Disconnected;
                    _uniqueId = 0;
                    break;
            }
            return true;
        }

        internal override Error StandInSend(int target, byte[] packet)
        {
            byte[] message = new byte[packet.Length + 1];
            message[0] = RpcMessage;
            Buffer.BlockCopy(packet, 0, message, 1, packet.Length);
            if (!_isServer)
            {
                if (target != 1 && target != 0)
                {
                    Console.Error.WriteLine($"ERROR: A client can only send to the server, not to peer {target}.");
                    return Error.InvalidParameter;
                }
                if (_server == null)
                    return Error.ConnectionError;
                _server.Send(message);
                return Error.Ok;
            }
            if (target > 0)
            {
                if (!_clients.TryGetValue(target, out Connection client))
                {
                    Console.Error.WriteLine($"ERROR: Invalid target peer: {target}");
                    return Error.InvalidParameter;
                }
                client.Send(message);
                return Error.Ok;
            }
            foreach (var pair in _clients)
                if (target == 0 || pair.Key != -target)
                    pair.Value.Send(message);
            return Error.Ok;
        }

        internal override void StandInCloseAll()
        {
            _status = ConnectionStatus.Disconnected;
            _uniqueId = 0;
            _life?.Cancel();
            try
            {
                _listener?.Stop();
            }
            catch (SocketException)
            {
            }
            _listener = null;
            _server?.CloseAfterSending();
            _server = null;
            foreach (Connection client in _clients.Values)
                client.CloseAfterSending();
            _clients.Clear();
            _events.Clear();
        }

        internal override void StandInDisconnect(int peer, bool force)
        {
            if (!_isServer || !_clients.TryGetValue(peer, out Connection client))
                return;
            if (force)
            {
                _clients.TryRemove(peer, out _);
                client.Abort();
            }
            else
                client.CloseAfterSending();
        }

        private async Task RunClient(Uri uri, TlsOptions tls, CancellationToken life)
        {
            var socket = new ClientWebSocket();
            if (uri.Scheme == "wss")
                socket.Options.RemoteCertificateValidationCallback = (_, certificate, chain, errors) =>
                    TlsOptions.Accepts(tls, uri.Host, certificate, chain, errors);
            var connection = new Connection(1, socket, null);
            bool connected = false;
            try
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(life);
                timeout.CancelAfter(TimeSpan.FromSeconds(10));
                await socket.ConnectAsync(uri, timeout.Token);
                if (life.IsCancellationRequested)
                    throw new OperationCanceledException();
                _server = connection;
                connection.StartSending();
                await connection.Receive(message =>
                {
                    if (message.Length == 0)
                        return;
                    if (!connected && message[0] == IdMessage && message.Length >= 5)
                    {
                        connected = true;
                        _events.Enqueue(new PeerEvent(PeerEventKind.Connected, BitConverter.ToInt32(message, 1), null));
                    }
                    else if (connected && message[0] == RpcMessage)
                        _events.Enqueue(new PeerEvent(PeerEventKind.Packet, 1, message[1..]));
                });
            }
            catch (Exception e) when (e is WebSocketException or IOException or OperationCanceledException
                or SocketException or System.Security.Authentication.AuthenticationException or ObjectDisposedException)
            {
            }
            connection.Abort();
            if (!life.IsCancellationRequested)
                _events.Enqueue(new PeerEvent(connected ? PeerEventKind.ServerClosed : PeerEventKind.Failed, 1, null));
        }

        private async Task AcceptLoop(TcpListener listener, X509Certificate2 certificate, CancellationToken life)
        {
            while (!life.IsCancellationRequested)
            {
                TcpClient tcp;
                try
                {
                    tcp = await listener.AcceptTcpClientAsync(life);
                }
                catch (Exception e) when (e is SocketException or OperationCanceledException or ObjectDisposedException or InvalidOperationException)
                {
                    return;
                }
                _ = Task.Run(() => Serve(tcp, certificate, life));
            }
        }

        private async Task Serve(TcpClient tcp, X509Certificate2 certificate, CancellationToken life)
        {
            Connection connection = null;
            int id = 0;
            try
            {
                tcp.NoDelay = true;
                Stream stream = tcp.GetStream();
                using (var handshake = CancellationTokenSource.CreateLinkedTokenSource(life))
                {
                    handshake.CancelAfter(TimeSpan.FromSeconds(Math.Max(HandshakeTimeout, 1f)));
                    if (certificate != null)
                    {
                        var ssl = new SslStream(stream, false);
                        await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions { ServerCertificate = certificate }, handshake.Token);
                        stream = ssl;
                    }
                    if (!await Upgrade(stream, handshake.Token))
                    {
                        tcp.Dispose();
                        return;
                    }
                }
                var socket = WebSocket.CreateFromStream(stream, new WebSocketCreationOptions { IsServer = true, KeepAliveInterval = TimeSpan.FromSeconds(30) });
                id = NewPeerId();
                connection = new Connection(id, socket, tcp);
                _clients[id] = connection;
                connection.Send(new byte[] { IdMessage }.Concat(BitConverter.GetBytes(id)).ToArray());
                connection.StartSending();
                _events.Enqueue(new PeerEvent(PeerEventKind.PeerConnected, id, null));
                await connection.Receive(message =>
                {
                    if (message.Length > 0 && message[0] == RpcMessage)
                        _events.Enqueue(new PeerEvent(PeerEventKind.Packet, id, message[1..]));
                });
            }
            catch (Exception e) when (e is WebSocketException or IOException or OperationCanceledException
                or SocketException or System.Security.Authentication.AuthenticationException or ObjectDisposedException)
            {
            }
            if (connection == null)
            {
                tcp.Dispose();
                return;
            }
            connection.Abort();
            if (_clients.TryRemove(id, out _) || connection.Closing)
            {
                if (!life.IsCancellationRequested)
                    _events.Enqueue(new PeerEvent(PeerEventKind.PeerDisconnected, id, null));
            }
        }

        /// <summary>Reads the HTTP upgrade request and answers it (RFC 6455 handshake).</summary>
        private static async Task<bool> Upgrade(Stream stream, CancellationToken token)
        {
            var request = new StringBuilder();
            byte[] one = new byte[1];
            while (!request.ToString().EndsWith("\r\n\r\n"))
            {
                if (request.Length > 16384 || await stream.ReadAsync(one, token) == 0)
                    return false;
                request.Append((char)one[0]);
            }
            string key = request.ToString().Split("\r\n")
                .Select(line => line.Split(':', 2))
                .Where(parts => parts.Length == 2 && parts[0].Trim().Equals("Sec-WebSocket-Key", StringComparison.OrdinalIgnoreCase))
                .Select(parts => parts[1].Trim())
                .FirstOrDefault();
            if (key == null)
            {
                await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 400 Bad Request\r\nConnection: close\r\n\r\n"), token);
                return false;
            }
            string accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            string response = "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n"
                + "Sec-WebSocket-Accept: " + accept + "\r\n\r\n";
            await stream.WriteAsync(Encoding.ASCII.GetBytes(response), token);
            await stream.FlushAsync(token);
            return true;
        }

        private int NewPeerId()
        {
            while (true)
            {
                int id = Random.Shared.Next(2, int.MaxValue);
                if (!_clients.ContainsKey(id))
                    return id;
            }
        }

        /// <summary>One WebSocket: messages go out in order from a queue; closing sends what is queued first.</summary>
        private sealed class Connection
        {
            private readonly WebSocket _socket;
            private readonly TcpClient _tcp;
            private readonly Channel<byte[]> _outgoing = Channel.CreateUnbounded<byte[]>(new UnboundedChannelOptions { SingleReader = true });

            internal Connection(int id, WebSocket socket, TcpClient tcp)
            {
                Id = id;
                _socket = socket;
                _tcp = tcp;
            }

            internal int Id { get; }

            internal bool Closing { get; private set; }

            internal void Send(byte[] message) => _outgoing.Writer.TryWrite(message);

            internal void CloseAfterSending()
            {
                Closing = true;
                _outgoing.Writer.TryComplete();
            }

            internal void StartSending() => _ = Task.Run(SendLoop);

            private async Task SendLoop()
            {
                try
                {
                    await foreach (byte[] message in _outgoing.Reader.ReadAllAsync())
                        await _socket.SendAsync(message, WebSocketMessageType.Binary, true, CancellationToken.None);
                    using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                    await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", timeout.Token);
                    // The other side answers the close; the receive loop ends then. Give up on it after a while.
                    await Task.Delay(TimeSpan.FromSeconds(5));
                    Abort();
                }
                catch (Exception e) when (e is WebSocketException or IOException or OperationCanceledException or ObjectDisposedException or InvalidOperationException)
                {
                    Abort();
                }
            }

            internal async Task Receive(Action<byte[]> onMessage)
            {
                byte[] buffer = new byte[64 * 1024];
                using var message = new MemoryStream();
                while (true)
                {
                    WebSocketReceiveResult result = await _socket.ReceiveAsync(buffer, CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        if (_socket.State == WebSocketState.CloseReceived)
                        {
                            Closing = true;
                            _outgoing.Writer.TryComplete();
                            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                            try
                            {
                                await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", timeout.Token);
                            }
                            catch (Exception e) when (e is WebSocketException or IOException or OperationCanceledException or InvalidOperationException)
                            {
                            }
                        }
                        return;
                    }
                    message.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage)
                        continue;
                    onMessage(message.ToArray());
                    message.SetLength(0);
                }
            }

            internal void Abort()
            {
                _outgoing.Writer.TryComplete();
                try
                {
                    _socket.Abort();
                    _socket.Dispose();
                }
                catch (ObjectDisposedException)
                {
                }
                _tcp?.Dispose();
            }
        }
    }

    public partial class TlsOptions : RefCounted
    {
        public new class MethodName : RefCounted.MethodName
        {
        }

        public new class SignalName : RefCounted.SignalName
        {
        }

        private X509Certificate _trustedChain;
        private string _commonNameOverride = "";
        private CryptoKey _key;
        private X509Certificate _ownCertificate;

        private TlsOptions()
        {
        }

        /// <summary>Client options: the server's certificate must chain to trustedChain (when given, else the
        /// system's authorities) and carry commonNameOverride (when given, else the host name).</summary>
        public static TlsOptions Client(X509Certificate trustedChain = null, string commonNameOverride = "") =>
            new TlsOptions { _trustedChain = trustedChain, _commonNameOverride = commonNameOverride ?? "" };

        public static TlsOptions Server(CryptoKey key, X509Certificate certificate) =>
            new TlsOptions { _key = key, _ownCertificate = certificate };

        internal X509Certificate2 ServerCertificate()
        {
            if (_key?.Pem == null || _ownCertificate?.Pem == null)
                return null;
            try
            {
                using X509Certificate2 ephemeral = X509Certificate2.CreateFromPem(_ownCertificate.Pem, _key.Pem);
                // Re-imported so the private key is usable by the TLS layer on every platform.
                return new X509Certificate2(ephemeral.Export(X509ContentType.Pkcs12));
            }
            catch (CryptographicException e)
            {
                Console.Error.WriteLine("ERROR: " + e.Message);
                return null;
            }
        }

        internal static bool Accepts(TlsOptions options, string host, System.Security.Cryptography.X509Certificates.X509Certificate presented,
            X509Chain chain, SslPolicyErrors errors)
        {
            if (presented == null)
                return false;
            using var certificate = new X509Certificate2(presented);
            string expected = string.IsNullOrEmpty(options?._commonNameOverride) ? host : options._commonNameOverride;
            if (!certificate.MatchesHostname(expected, allowWildcards: true, allowCommonName: true))
                return false;
            X509Certificate2Collection trusted = options?._trustedChain?.Certificates;
            if (trusted == null || trusted.Count == 0)
                return (errors & ~SslPolicyErrors.RemoteCertificateNameMismatch) == SslPolicyErrors.None;
            if (trusted.Cast<X509Certificate2>().Any(t => t.RawData.AsSpan().SequenceEqual(certificate.RawData)))
                return true;
            using var custom = new X509Chain();
            custom.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            custom.ChainPolicy.CustomTrustStore.AddRange(trusted);
            custom.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            if (chain != null)
                foreach (X509ChainElement element in chain.ChainElements)
                    custom.ChainPolicy.ExtraStore.Add(element.Certificate);
            return custom.Build(certificate);
        }
    }

    public partial class X509Certificate : Resource
    {
        public new class MethodName : Resource.MethodName
        {
        }

        public new class SignalName : Resource.SignalName
        {
        }

        public X509Certificate()
        {
        }

        internal string Pem { get; private set; }

        internal X509Certificate2Collection Certificates { get; private set; }

        /// <summary>Reads PEM certificates (a chain may hold several) from the file.</summary>
        public Error Load(string path)
        {
            string file = StandIn.Globalize(path);
            string text;
            try
            {
                text = File.ReadAllText(file);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                return Error.InvalidData;
            }
            var certificates = new X509Certificate2Collection();
            try
            {
                certificates.ImportFromPem(text);
            }
            catch (CryptographicException)
            {
                return Error.Failed;
            }
            if (certificates.Count == 0)
                return Error.Failed;
            Pem = text;
            Certificates = certificates;
            return Error.Ok;
        }
    }

    public partial class CryptoKey : Resource
    {
        public new class MethodName : Resource.MethodName
        {
        }

        public new class SignalName : Resource.SignalName
        {
        }

        public CryptoKey()
        {
        }

        internal string Pem { get; private set; }

        /// <summary>Reads a PEM private key from the file.</summary>
        public Error Load(string path, bool publicOnly = false)
        {
            // In this stub, publicOnly is ignored and the file is only checked for a PEM header,
            // not parsed as a key. Godot's CryptoKey.load reads just a public key when publicOnly
            // is true and fails on a key it can't parse.
            string file = StandIn.Globalize(path);
            string text;
            try
            {
                text = File.ReadAllText(file);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                return Error.InvalidParameter;
            }
            if (!text.Contains("-----BEGIN"))
                return Error.Failed;
            Pem = text;
            return Error.Ok;
        }
    }
}
