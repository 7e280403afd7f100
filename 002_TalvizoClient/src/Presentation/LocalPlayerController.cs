using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Talvizo.Client.Networking;
using Talvizo.Core.Players;
using Talvizo.Core.Protocol;
using Talvizo.Core.Simulation;
using Talvizo.Core.World;

namespace Talvizo.Client.Presentation;

/// <summary>
/// The local player in real time. It predicts its own movement every physics tick by calling the
/// same MovementSimulator the server uses, sends the sampled bits to the server, and reconciles
/// with each authoritative snapshot — replaying only the inputs the server has not acknowledged.
///
/// Offline it steps its own PlayerSimulation and presents that state directly.
/// </summary>
public partial class LocalPlayerController : Node
{
    private const int SendEveryTicks = 2;
    private const int MaxPendingInputs = 120;
    private const float SnapCorrectionPixels = 160f;

    private PlayerAvatar _avatar = null!;
    private MovementSettings _movement = MovementSettings.Default;

    private TileGrid _grid = null!;
    private PlayerSimulation? _offline;

    private NetClient? _net;
    private ClientWorldMirror? _mirror;
    private uint _playerId;
    private uint _nextSequence = 1;
    private readonly List<(uint Sequence, InputBits Bits)> _pending = new();
    private readonly List<InputBits> _unsent = new();
    private uint _firstUnsent = 1;

    private PlayerState _predicted;
    private byte _epoch;

    private bool _hurt;
    private SeatKind _seat;

    /// <summary>
    /// An "any key" seat exit, latched locally and cleared once the server's snapshot shows the
    /// player no longer seated.
    /// </summary>
    private bool _gettingUp;

    // Set by the first snapshot; until then an epoch change is not treated as a teleport.
    private bool _haveServerState;

    /// <summary>While set, no movement is sampled at all.</summary>
    public static bool InputHeld { get; set; }

    /// <summary>Staff freeze, passed on to the avatar for presentation.</summary>
    public static bool FrozenByStaff { get; set; }

    /// <summary>Samples the movement actions; nothing while input is held or a text field has focus.</summary>
    public static InputBits SampleInput()
    {
        if (InputHeld) return InputBits.None;
        if (Engine.GetMainLoop() is SceneTree tree && tree.Root.GuiGetFocusOwner() is LineEdit)
            return InputBits.None;

        var bits = InputBits.None;
        if (Input.IsActionPressed("move_left")) bits |= InputBits.Left;
        if (Input.IsActionPressed("move_right")) bits |= InputBits.Right;
        if (Input.IsActionPressed("jump")) bits |= InputBits.Jump;
        if (Input.IsActionPressed("move_down")) bits |= InputBits.Down;
        return bits;
    }

    /// <summary>Raised when reconciliation moves the predicted position by a visible amount
    /// outside a teleport. Carries the correction magnitude in pixels.</summary>
    public event Action<float>? Corrected;

    /// <summary>Tiles the movement step treats as passable gates.</summary>
    private HashSet<(int, int)> _gatePasses = new();

    public void SetGatePasses(IEnumerable<(ushort X, ushort Y)> tiles)
        => _gatePasses = tiles.Select(t => ((int)t.X, (int)t.Y)).ToHashSet();

    private void Predict(InputBits bits)
    {
        // Mirroring applies before either movement mode, and it is also applied during replay in
        // reconciliation.
        if (Inverted) bits = bits.Mirrored();
        if (Flying) MovementSimulator.Fly(ref _predicted, bits, _grid, _movement);
        else MovementSimulator.Step(ref _predicted, bits, _grid, _movement, IsGatePass);
    }

    private bool IsGatePass(int x, int y) => _gatePasses.Contains((x, y));

    /// <summary>True once the client is connected and its avatar is streaming from the server.</summary>
    public bool IsOnline => _net != null;

    /// <summary>The position being rendered — authoritative replica offline, prediction online.</summary>
    public PlayerState State => _offline?.State ?? _predicted;

    /// <summary>The in-process simulation, offline only.</summary>
    public PlayerSimulation? OfflineSimulation => _offline;

    /// <summary>The last input sequence the server has acknowledged. Online only.</summary>
    public uint LastAcknowledged { get; private set; }

    public MovementSettings Movement => _offline?.Movement ?? _movement;

    /// <summary>
    /// Swaps the movement settings used for prediction and, offline, by the simulation.
    /// </summary>
    public void SetMovement(MovementSettings movement)
    {
        _movement = movement;
        if (_offline is { } sim) sim.Movement = movement;
    }

    /// <summary>How many times reconciliation had to move the predicted position.</summary>
    public int Corrections { get; private set; }

    /// <summary>Magnitude of the last correction, in pixels.</summary>
    public float LastCorrectionPixels { get; private set; }

    /// <summary>True while the player flies instead of stepping with gravity.</summary>
    public bool Flying { get; set; }

    /// <summary>Mirrors the input bits before prediction.</summary>
    public bool Inverted { get; set; }

    /// <summary>Corrections at least this large are reported through Corrected.</summary>
    public const float VisibleCorrectionPixels = 3f;

    // While a correction is being shown, the avatar is drawn at _predicted + _smoothing and that
    // offset bleeds off — so a sprint with latency reads as a continuous slide toward the body
    // rather than rubber-banding back a dozen pixels per lurch. _predicted still uses the bare
    // position, so folding the smoothing in would not disturb the replay.
    private Vector2 _smoothing;
    private const float SmoothingPerSecond = 18f;

    /// <summary>Raised on the offline tick the player is hurt.</summary>
    public event Action? Hurt;

    /// <summary>Raised on the offline tick the player dies or falls out, and online when the
    /// server's teleport epoch changes.</summary>
    public event Action? Died;

    /// <summary>Raised on the offline tick the player bounces.</summary>
    public event Action? Bounced;

    public override void _ExitTree()
    {
        // The handler is unsubscribed so the client stops calling into a node that has been
        // removed.
        if (_net != null) _net.MessageReceived -= OnMessage;
    }

    public override void _PhysicsProcess(double delta)
    {
        var bits = SampleInput();

        // Offline, nothing is predicted or sent. The simulation's state is presented as is, and
        // _smoothing stays zero.
        if (_offline is { } sim)
        {
            var evt = sim.Step(bits, _grid);
            if (evt == PlayerTickEvent.Hurt)
            {
                Hurt?.Invoke();
            }
            else if (evt is PlayerTickEvent.Died or PlayerTickEvent.Killed)
            {
                // Respawn is a discontinuous move, so interpolation is reset before observers
                // react to Died.
                _avatar.ResetPhysicsInterpolation();
                Died?.Invoke();
            }
            if (sim.BouncedThisTick) Bounced?.Invoke();
            Present(delta);
            return;
        }

        // Before connection completes, nothing is predicted or presented, so the avatar keeps the
        // pose from InitializeOnline.
        if (_net is not { State: NetClient.ConnectionState.Connected }) return;

        // Prediction pauses while the chunk underfoot is not loaded, so the body does not fall
        // through unloaded tiles. These ticks are neither numbered nor sent.
        if (!StandingChunkLoaded()) { Present(delta); return; }

        Predict(bits);

        // Every predicted tick takes a sequence number even before it is sent, so the
        // acknowledgement in a snapshot can be matched against _pending.
        var seq = _nextSequence++;
        _pending.Add((seq, bits));
        // Caps the replay buffer by dropping the oldest input. If the server lags more than 120
        // ticks behind, those inputs are no longer replayed at reconciliation, and the next
        // snapshot produces a larger correction.
        if (_pending.Count > MaxPendingInputs) _pending.RemoveAt(0);

        // _firstUnsent tracks the sequence of the first bits in the batch, so the server can
        // number the rest consecutively from it. With SendEveryTicks at 2, sequences 5 and 6 go
        // out together as (5, [b5, b6]).
        if (_unsent.Count == 0) _firstUnsent = seq;
        _unsent.Add(bits);
        if (_unsent.Count >= SendEveryTicks)
        {
            _net.Send(new MoveInput(_firstUnsent, _unsent.ToArray()));
            _unsent.Clear();
        }

        Present(delta);
    }

    /// <summary>
    /// Whether the chunk under the predicted position, clamped to the world, is loaded in the mirror.
    /// </summary>
    private bool StandingChunkLoaded()
    {
        // 32 pixels per tile. Clamping keeps a position outside the world, for example during a
        // fall-out, mapped to an edge chunk instead of failing the lookup.
        var tileX = (int)Mathf.Floor(_predicted.X / 32f);
        var tileY = (int)Mathf.Floor(_predicted.Y / 32f);
        var dims = _mirror!.Dimensions;
        var tile = new TileCoord(System.Math.Clamp(tileX, 0, dims.Width - 1),
                                 System.Math.Clamp(tileY, 0, dims.Height - 1));
        return dims.TryGetChunk(tile, out var c) && _mirror.IsLoaded(c);
    }

    private void OnMessage(IServerMessage message)
    {
        if (message is not PlayerSnapshot snapshot) return;

        PlayerSnapshotEntry? mine = null;
        // If an entry for this player appears more than once, the last one wins.
        foreach (var e in snapshot.Players)
            if (e.PlayerId == _playerId) mine = e;
        if (mine is not { } m) return;

        _hurt = m.Flags.HasFlag(PlayerFlags.Hurt);
        _seat = m.Flags.HasFlag(PlayerFlags.Sitting) ? SeatKind.Sit
              : m.Flags.HasFlag(PlayerFlags.Lying) ? SeatKind.Lie
              : SeatKind.None;
        // The latched get-up only lasts until the server confirms the seat is gone. A later sit
        // then shows the pose again.
        if (_seat == SeatKind.None) _gettingUp = false;

        // A new epoch means the server teleported or respawned the avatar.
        var teleported = _haveServerState && m.TeleportEpoch != _epoch;
        // Interpolation is reset so the avatar jumps to the new place instead of sweeping across
        // the level.
        if (teleported) { Died?.Invoke(); _avatar.ResetPhysicsInterpolation(); }
        _epoch = m.TeleportEpoch;
        _haveServerState = true;

        var old = _predicted;

        _predicted = new PlayerState
        {
            X = m.X, Y = m.Y, Vx = m.Vx, Vy = m.Vy, KnockbackX = m.KnockbackX,
            OnFloor = m.Flags.HasFlag(PlayerFlags.OnFloor),
            FacingLeft = m.Flags.HasFlag(PlayerFlags.FacingLeft),
            JumpHeld = m.Flags.HasFlag(PlayerFlags.JumpHeld),
            AirJumpUsed = m.Flags.HasFlag(PlayerFlags.AirJumpUsed),
        };
        LastAcknowledged = snapshot.AckInputSequence;

        // Whatever the server has now folded into its state no longer needs replaying.
        _pending.RemoveAll(p => p.Sequence <= snapshot.AckInputSequence);
        // Re-applies, in order, every input the server has not yet folded in, on top of the
        // authoritative state. Predict reads the current Flying, Inverted and movement settings,
        // so a change to those since an input was sent alters its replay.
        foreach (var (_, bits) in _pending) Predict(bits);

        LastCorrectionPixels = new Vector2(old.X - _predicted.X, old.Y - _predicted.Y).Length();
        // Sub-half-pixel differences are not counted, since float drift between client and server
        // can cause them without real disagreement.
        if (LastCorrectionPixels > 0.5f) Corrections++;

        if (LastCorrectionPixels >= VisibleCorrectionPixels && !teleported)
            Corrected?.Invoke(LastCorrectionPixels);

        // Small corrections bleed off over a few frames; real disagreement snaps.
        if (LastCorrectionPixels > SnapCorrectionPixels) { _avatar.ResetPhysicsInterpolation(); _smoothing = Vector2.Zero; return; }
        // The offset is old minus new, so the avatar is first drawn where it already was and
        // slides to the corrected body. Adding to the existing offset keeps a second correction
        // from jumping the sprite while the first is still bleeding off.
        _smoothing += new Vector2(old.X - _predicted.X, old.Y - _predicted.Y);
    }

    private void Present(double delta)
    {
        var s = State;
        // Offline the hurt state comes straight from the simulation; online from the last snapshot.
        var hurt = _offline != null ? _offline.HurtTicksLeft > 0 : _hurt;

        // Frame-rate independent decay. At 60 fps each frame keeps about exp(-0.3), roughly 74%,
        // so a 10 pixel offset is under 0.1 pixel after about 15 frames, where the next line
        // clears it.
        _smoothing *= Mathf.Exp(-SmoothingPerSecond * (float)delta);
        if (_smoothing.LengthSquared() < 0.01f) _smoothing = Vector2.Zero;

        // One input stops the animation; a second would also start walking, so the exit ends
        // the pose but leaves the bits alone.
        if (_seat != SeatKind.None && (SampleInput() & (InputBits.Left | InputBits.Right | InputBits.Jump)) != InputBits.None)
            _gettingUp = true;

        var seat = _gettingUp ? SeatKind.None : _seat;

        _avatar.Present(s.X + _smoothing.X, s.Y + _smoothing.Y, s.Vx, s.OnFloor, s.FacingLeft, hurt, delta,
                        InputHeld && FrozenByStaff, seat);
    }

    public void InitializeOffline(PlayerAvatar avatar, TileGrid grid, TileCoord spawn, Random rng)
    {
        _avatar = avatar;
        _grid = grid;
        _offline = new PlayerSimulation(spawn, rng);
        Present(0);
    }

    public void InitializeOnline(PlayerAvatar avatar, ClientWorldMirror mirror, TileCoord spawn,
        NetClient net, uint playerId)
    {
        _avatar = avatar;
        _mirror = mirror;
        _grid = mirror.Grid;
        _net = net;
        _playerId = playerId;

        // This uses the spawn position derived from the same settings the server uses, so the
        // first snapshot should need little correction. Until that snapshot arrives, epoch and
        // hurt state stay at their defaults.
        var (px, py) = MovementSimulator.SpawnPosition(spawn, _movement);
        _predicted = new PlayerState { X = px, Y = py };
        _net.MessageReceived += OnMessage;
        Present(0);
    }
}
