// A plain stand-in for the game server: the real one is not part of this repository. Its main node
// carries the client's name (Boot) so both NetChannels sit at /root/Boot/Net; it listens on a
// WebSocket peer and answers the Core's messages from memory.
using System.Buffers.Binary;
using Godot;
using Talvizo.Core.Boot;
using Talvizo.Core.Items;
using Talvizo.Core.Protocol;
using Talvizo.Core.Simulation;
using Talvizo.Core.World;
using Talvizo.Shared.Networking;

namespace Talvizo.StandIn.Server;

public sealed partial class Session
{
    public long Peer;
    public uint Sequence;
    public Account Account;
    public World World;
    public uint PlayerId;
    /// <summary>The server tick at which the world is sent; 0 once the player is in it.</summary>
    public uint EnterTick;
    public PlayerSimulation Body;
    public readonly Queue<(uint Sequence, InputBits Bits)> Inputs = new();
    public uint LastQueued, Ack;
    public int Credit;
    public readonly Queue<ulong> ChatTimes = new();
}

public partial class ServerBoot : Node
{
    private readonly LaunchOptions _options;
    private readonly Accounts _accounts = new();
    private ItemCatalog _items;
    private Worlds _worlds;
    private readonly Dictionary<long, Session> _sessions = new();
    private NetChannel _net;
    private WebSocketMultiplayerPeer _peer;

    /// <summary>Set from a signal handler; the next frame tells everyone and stops.</summary>
    public volatile bool StopRequested;

    public ServerBoot(LaunchOptions options)
    {
        _options = options;
        Name = "Boot";
    }

    public override void _Ready()
    {
        try
        {
            _items = LoadItems();
        }
        catch (Exception e) when (e is IOException or InvalidOperationException)
        {
            GD.PushError(e.Message);
            GetTree().Quit(1);
            return;
        }
        _worlds = new Worlds(_items.ToBlockProperties());
        Load();
        _net = new NetChannel { Name = NetChannel.NodeName };
        AddChild(_net);
        _net.FrameReceived += OnFrame;
        _peer = new WebSocketMultiplayerPeer();
        var error = _peer.CreateServer(_options.Port, _options.BindAddress, ServerTls());
        if (error != Error.Ok)
        {
            GD.PushError($"Can't listen on port {_options.Port}: {error}.");
            GetTree().Quit(1);
            return;
        }
        Multiplayer.MultiplayerPeer = _peer;
        Multiplayer.PeerConnected += id => _sessions[id] = new Session { Peer = id };
        Multiplayer.PeerDisconnected += id =>
        {
            if (!_sessions.Remove(id, out var s)) return;
            LeaveWorld(s);
            WentOffline(s);
        };
        GD.Print($"Server stand-in listening on {_options.BindAddress}:{_options.Port}.");
    }

    public override void _Process(double delta)
    {
        if (!StopRequested && !(_options.ShutdownFile is { } f && File.Exists(f))) return;
        StopRequested = false;
        foreach (var s in _sessions.Values)
            Send(s, new ServerNotice(NoticeCode.ShuttingDown, "The server is shutting down."));
        foreach (var s in _sessions.Values.ToList()) Close(s);
        GetTree().Quit();
    }

    private void Send(Session s, IServerMessage message) =>
        _net.SendToClient(s.Peer, MessageCodec.Encode(message, ++s.Sequence));

    private void OnFrame(long peer, byte[] frame)
    {
        if (!_sessions.TryGetValue(peer, out var s) || UpdateFrame(s, frame)) return;
        var decoded = MessageCodec.DecodeFromClient(frame);
        if (decoded.Error == DecodeError.VersionMismatch)
        {
            Send(s, new ProtocolVersionMismatch(ProtocolConstants.Version));
            _peer.DisconnectPeer((int)peer);
            return;
        }
        if (!decoded.Ok)
        {
            uint sequence = frame.Length >= 8 ? BinaryPrimitives.ReadUInt32LittleEndian(frame.AsSpan(4)) : 0;
            Send(s, new ActionRejected(sequence, RejectReason.InvalidMessage));
            return;
        }
        Handle(s, decoded.Envelope!.Value.Sequence, decoded.Envelope!.Value.Message);
    }

    private void Handle(Session s, uint sequence, IClientMessage message)
    {
        // Each area of the game answers its own messages in a file of its own.
        if (Play(s, sequence, message) || Bag(s, sequence, message) || Social(s, sequence, message)
            || Objects(s, sequence, message) || Staff(s, sequence, message) || Link(s, sequence, message)
            || Effects(s, sequence, message)) return;
        switch (message)
        {
            case RegisterRequest r:
                Send(s, new RegisterResult(_accounts.Register(r.Username, r.Password)));
                break;
            case LoginRequest when s.Account is not null:
            case TokenLoginRequest when s.Account is not null:
            case ResumeSessionRequest when s.Account is not null:
                Send(s, LoginResult.Failed(AuthStatus.AlreadyAuthenticated));
                break;
            case LoginRequest l:
                LogIn(s, _accounts.Check(l.Username, l.Password), l.Remember);
                break;
            case TokenLoginRequest t:
                LogIn(s, _accounts.TakeRemembered(t.Token), remember: true);
                break;
            case ResumeSessionRequest r:
                LogIn(s, _accounts.TakeResume(r.Token), remember: false);
                break;
            case PingRequest p:
                Send(s, new PingResponse(p.Nonce, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
                break;
            case WorldListRequest:
                Send(s, new WorldList(_worlds.All.Where(w => w.Name == Worlds.Start || w.Players.Count > 0)
                    .OrderByDescending(w => w.Players.Count).Take(24)
                    .Select(w => new WorldListEntry(w.Name, (ushort)w.Players.Count)).ToList()));
                break;
            case JoinWorldRequest j:
                Join(s, j.WorldName);
                break;
            case LeaveWorldRequest:
                LeaveWorld(s);
                Send(s, new LeftWorld(LeftWorldReason.Requested));
                break;
        }
    }

    private void LogIn(Session s, Account account, bool remember)
    {
        if (account is null)
        {
            Send(s, LoginResult.Failed(AuthStatus.InvalidCredentials));
            return;
        }
        if (Banned(s, account)) return;
        s.Account = account;
        s.OnlineSince = DateTimeOffset.UtcNow;
        GiveStarter(account);
        Send(s, new LoginResult(AuthStatus.Ok, account.Name, Guid.NewGuid(), _accounts.NewResumeToken(account),
            remember ? _accounts.Remember(account) : ""));
        SendFishTops(s);
    }

    private void Join(Session s, string name)
    {
        if (s.Account is null) { Send(s, JoinWorldResult.Failed(JoinStatus.NotLoggedIn)); return; }
        if (WorldNames.Normalize(name) is not { } normalized) { Send(s, JoinWorldResult.Failed(JoinStatus.InvalidName)); return; }
        if (KeptOut(s, normalized)) return;
        LeaveWorld(s);
        var world = _worlds.Get(JailOr(s.Account, normalized));
        s.World = world;
        s.PlayerId = _worlds.NextPlayerId();
        s.EnterTick = _tick + EnterAfterTicks;
        s.Body = new PlayerSimulation(world.Spawn, new Random(),
            Gear.From(_items, s.Account.Worn).Movement(MovementSettings.Default));
        s.Inputs.Clear();
        s.LastQueued = s.Ack = 0;
        s.Credit = 0;
        s.Busy = false;
        s.Chunks.Clear();
        world.Players.Add(s);
        Send(s, new JoinWorldResult(JoinStatus.Ok, world.Name, World.Width, World.Height,
            (ushort)world.Spawn.X, (ushort)world.Spawn.Y, s.PlayerId));
    }

    private void LeaveWorld(Session s)
    {
        if (s.World is not { } world) return;
        if (s.Trade is { } trade) EndTrade(trade, null, TradeEndReason.Left);
        world.Players.Remove(s);
        s.World = null;
        foreach (var other in world.Players) Send(other, new PlayerDespawned(s.PlayerId));
    }
}
