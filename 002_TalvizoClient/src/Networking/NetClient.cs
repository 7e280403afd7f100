using System;
using Godot;
using Talvizo.Core.Boot;
using Talvizo.Core.Protocol;
using Talvizo.Core.Updates;
using Talvizo.Shared.Content;
using Talvizo.Shared.Networking;

namespace Talvizo.Client.Networking;

/// <summary>
/// The client's connection to the Talvizo server.
/// </summary>
/// <remarks>
/// <para>
/// It opens the connection, answers when the server greets it, and ends it cleanly.
/// Nothing here uses Godot's RPCs: every message is our own encoded frame, sent to the
/// server through the sibling "Net" channel, and the peer is the plain WebSocket
/// transport.
/// </para>
/// <para>
/// It holds the peer and the channel, and tracks the connection state.  A node and not
/// a static, so the channel is found as one of its parent's named children.
/// </para>
/// </remarks>
public partial class NetClient : Node
{
    // How long the client waits for the server's answer when it asked for one,
    // before it plays anyway.
    public const double UpdateCheckSeconds = 5;

    public enum ConnectionState { Disconnected, Connecting, Connected }

    private NetChannel _net;
    private WebSocketMultiplayerPeer _peer;
    private uint _sequence;
    private string _lastNotice;
    /// <remarks>
    /// Whether to ask the server, once connected, which build it hands out before
    /// greeting it.
    /// </remarks>
    public bool CheckForUpdates { get; set; }
    /// <summary>Time left to wait for the server's build; negative when it is not waiting.</summary>
    private double _updateCheckLeft = -1;

    public event Action Connected;
    public event Action<string> ConnectionFailed;
    public event Action<string> Disconnected;
    public event Action<IServerMessage> MessageReceived;
    /// <remarks>The server is not the build this is; the player can get it, or play anyway, or nothing.</remarks>
    public event Action<UpdateManifest> UpdateOffered;

    /// <remarks>
    /// An update-channel answer that arrived while no check was waiting on it; what comes
    /// of it is the listener's business.
    /// </remarks>
    public event Action<IUpdateMessage> UpdateFrameReceived;

    /// <summary>The code of the last notice the server sent, if any.</summary>
    public NoticeCode? LastNoticeCode { get; private set; }

    /// <summary>The text of the last notice the server sent, if any.</summary>
    public string LastNoticeText => _lastNotice;

    public ConnectionState State { get; private set; } = ConnectionState.Disconnected;

    /// <summary>The server's id for this connection once connected; 0 otherwise.</summary>
    public long ConnectionId => State == ConnectionState.Connected ? Multiplayer.GetUniqueId() : 0;

    public override void _Ready()
    {
        _net = GetParent().GetNode<NetChannel>("Net");
        _net.FrameReceived += OnFrame;
        // The greeting is sent when the connection opens — it cannot go earlier,
        // because the peer is still connecting and the bytes would be dropped.
        Multiplayer.ConnectedToServer += () =>
        {
            State = ConnectionState.Connected;
            if (CheckForUpdates && GameBuild.Stamp != "dev")
            {
                // A dev build has no stamp worth comparing, so nothing is asked.
                _updateCheckLeft = UpdateCheckSeconds;
                SendUpdate(UpdateRequests.Manifest(0, UpdateRequests.Current));
            }
            else Hello();
        };
        Multiplayer.ConnectionFailed += () =>
        {
            Reset();
            ConnectionFailed?.Invoke("Could not reach the server.");
        };
        Multiplayer.ServerDisconnected += () =>
        {
            // The reason is read before Reset, and a notice the server sent just before closing is
            // shown in place of the generic text.
            var reason = _lastNotice ?? "Disconnected from the server.";
            Reset();
            Disconnected?.Invoke(reason);
        };
    }

    public X509Certificate PinnedCertificate { get; private set; }
    public string PinnedCertificatePath { get; private set; }

    /// <summary>
    /// The certificate wss:// is checked against: a server.crt file beside the
    /// executable, or an explicit path.  Loaded through Godot's own certificate reader.
    /// </summary>
    /// <returns>Null when loaded or when there is none, or the failure message.</returns>
    public string LoadPinnedCertificate(string explicitPath)
    {
        var found = explicitPath;
        if (found is null)
        {
            var beside = System.IO.Path.Combine(
                System.IO.Path.GetDirectoryName(OS.GetExecutablePath()) ?? "", "server.crt");
            if (System.IO.File.Exists(beside)) found = beside;
        }
        if (found is null) return null;
        var certificate = new X509Certificate();
        // On a failed load the previously pinned certificate and path are kept.
        if (certificate.Load(found) != Error.Ok)
            return $"Could not load the server certificate {found}.";
        PinnedCertificate = certificate;
        PinnedCertificatePath = found;
        return null;
    }

    /// <remarks>
    /// wss:// is checked against the pinned certificate when one was loaded; without one,
    /// the default client options apply.  Plain ws:// gets no TLS options.
    /// </remarks>
    private TlsOptions TlsFor(string url)
    {
        if (url.StartsWith("wss://", StringComparison.OrdinalIgnoreCase))
        {
            var pinned = PinnedCertificate;
            // The second argument is the common name the server's certificate must carry.
            return pinned is null ? TlsOptions.Client() : TlsOptions.Client(pinned, "talvizo-server");
        }
        return null;
    }

    /// <summary>
    /// Opens the connection.  The greeting goes out once the connection opens.
    /// </summary>
    /// <returns>Ok, or the failure.</returns>
    public Error ConnectTo(string url)
    {
        // Both Connecting and Connected count as in use, so a second call cannot replace a live
        // peer.
        if (State != ConnectionState.Disconnected) return Error.AlreadyInUse;
        // Plaintext to anywhere but this machine is how a password or a hand can be
        // read off the wire: wss, or loopback for tests (TransportPolicy).
        if (!TransportPolicy.IsAllowedClientUrl(url, out var reason))
            { ConnectionFailed?.Invoke($"Refusing to connect: {reason}."); return Error.InvalidParameter; }
        _peer = new WebSocketMultiplayerPeer
        {
            InboundBufferSize = 8 * 1024 * 1024,
            MaxQueuedPackets = 8192,
        };
        var err = _peer.CreateClient(url, TlsFor(url));
        // The peer is dropped on failure so State and _peer stay Disconnected and null together.
        if (err != Error.Ok) { _peer = null; ConnectionFailed?.Invoke($"Could not connect ({err})."); return err; }
        // Sequence numbers restart for each connection; the first message sent is numbered 1.
        _sequence = 0;
        _lastNotice = null;
        LastNoticeCode = null;
        State = ConnectionState.Connecting;
        // Handing the peer to Multiplayer last means the connect, fail and disconnect signals
        // wired in _Ready only fire for a peer that was created.
        Multiplayer.MultiplayerPeer = _peer;
        return Error.Ok;
    }

    /// <remarks>
    /// One place for the greeting: sent on connecting, after the update answer, or by
    /// the fallback in _Process.
    /// </remarks>
    private void Hello()
    {
        // Clearing the wait first stops _Process from greeting a second time after an answer has
        // already led here.
        _updateCheckLeft = -1;
        Send(new ClientHello(GameBuild.Stamp));
        Send(new ClientDevice(DeviceIdentity.Get()));
        Connected?.Invoke();
    }

    /// <summary>Gives up on an update check the server never answered.</summary>
    public override void _Process(double delta)
    {
        // Only a positive value means a check is waiting; -1 marks none, so zero or less skips the
        // countdown.
        if (_updateCheckLeft <= 0) return;
        // The countdown runs out on the frame it first reaches zero or below; after that the
        // greeting below is the only way out of the wait.
        if ((_updateCheckLeft -= delta) > 0) return;
        // A connection lost while waiting has already been reset to -1, so this guards a wait
        // whose state changed without that reset.
        if (State != ConnectionState.Connected) return;
        // No answer: carry on rather than locking the player out.
        GD.PushWarning("[net] the server didn't say which build it hands out; carrying on");
        Hello();
    }

    /// <summary>Encodes and sends an update-channel message.</summary>
    public void SendUpdate(IUpdateMessage message)
    {
        if (State != ConnectionState.Connected) throw new InvalidOperationException("Not connected.");
        _net.SendToServer(UpdateChannel.Encode(message));
    }

    /// <summary>Encodes and sends a message, returning the sequence number it was sent under.</summary>
    public uint Send(IClientMessage message)
    {
        if (State != ConnectionState.Connected) throw new InvalidOperationException("Not connected.");
        // The number is advanced before encoding, so the returned value is the one the frame
        // carries.
        _net.SendToServer(MessageCodec.Encode(message, ++_sequence, 8));
        return _sequence;
    }

    /// <summary>
    /// Puts an already-encoded frame on the wire unchanged, for tests.
    /// </summary>
    public void SendRawForTesting(byte[] frame)
    {
        if (State != ConnectionState.Connected) throw new InvalidOperationException("Not connected.");
        _net.SendToServer(frame);
    }

    /// <summary>Ends the connection on request.</summary>
    public void DisconnectFromServer()
    {
        // A second call, or one after the server already closed, does nothing and raises no event.
        if (State == ConnectionState.Disconnected) return;
        _peer?.Close();
        Reset();
    }

    private void Reset()
    {
        _updateCheckLeft = -1;
        State = ConnectionState.Disconnected;
        _peer = null;
        // An offline peer replaces the closed one so Multiplayer always holds some peer.
        Multiplayer.MultiplayerPeer = new OfflineMultiplayerPeer();
    }

    private void OnFrame(long sender, byte[] frame)
    {
        // An update frame shares the channel and nothing else of the reader's: it is
        // answered here or handed on, and read as no message at all.
        if (UpdateChannel.IsUpdateFrame(frame))
        {
            var answer = UpdateChannel.DecodeAnswer(frame);
            // An update frame that does not decode is dropped here and never reaches the message
            // decoder below.
            if (answer is null) return;
            // While a check is waiting, a manifest naming another build is offered to the
            // player instead of greeting the server.
            if (_updateCheckLeft > 0)
            {
                // Any manifest naming a different build ends the wait and is offered instead of
                // greeting; the server is left ungreeted until the listener decides.
                if (answer is UpdateManifest manifest && manifest.Build != GameBuild.Stamp)
                {
                    _updateCheckLeft = -1;
                    GD.Print($"[net] the server hands out build {manifest.Build} (this is {GameBuild.Stamp}): updating");
                    UpdateOffered?.Invoke(manifest);
                    return;
                }
                // Its own build, or no manifest: carry on.
                Hello();
                return;
            }
            // With no check waiting, the answer is handed on rather than deciding anything about
            // the greeting.
            UpdateFrameReceived?.Invoke(answer);
            return;
        }
        var decoded = MessageCodec.DecodeFromServer(frame);
        if (!decoded.Ok)
        {
            GD.PushWarning($"[net] Ignoring bad frame from server: {decoded.Error} {decoded.Detail}");
            return;
        }
        var message = decoded.Envelope.Value.Message;
        // A notice is remembered so a later disconnect can report it as the reason.
        if (message is ServerNotice notice) { _lastNotice = notice.Text; LastNoticeCode = notice.Code; }
        else if (message is ProtocolVersionMismatch)
        {
            // Only the text is set here; LastNoticeCode keeps whatever an earlier notice left.
            _lastNotice = "Your game is a different version from the server's. Get the new game from whoever hosts the server.";
        }
        MessageReceived?.Invoke(message);
    }
}
