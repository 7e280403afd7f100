/*
 * Maintains an avatar for each other player from server messages and draws it smoothly between
 * snapshots. Spawn, rename, look, punch and despawn messages create, update or free entries in a
 * dictionary keyed by player id, and each snapshot appends a tick-stamped sample to every known
 * player. Each frame `_Process` estimates the current server tick from the newest snapshot and the
 * wall time since it arrived. It renders a few ticks behind that, interpolating between the two
 * samples around that time and smoothing jumps with a decaying offset. `Initialize` must run
 * before any message arrives, and `_ExitTree` detaches the handler again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Talvizo.Client.Networking;
using Talvizo.Core.Auth;
using Talvizo.Core.Items;
using Talvizo.Core.Protocol;
using Talvizo.Core.Simulation;
using Talvizo.Core.World;

namespace Talvizo.Client.Presentation;

/// <summary>
/// Other players, as avatars, rendered from snapshots. Each is drawn a little in the past and
/// glided between sampled states, so it moves smoothly between updates.
/// (The local player is predicted; everyone else is interpolated.)
/// </summary>
public partial class RemotePlayers : Node2D
{
    /// <summary>
    /// Per-player state keyed by player id; the local player never gets an entry, because the spawn
    /// case skips `_localPlayerId`.
    /// </summary>
    private readonly Dictionary<uint, Remote> _remotes = new();
    private NetClient _net = null!;
    private AssetRegistry _assets = null!;
    private PackedScene _avatarScene = null!;
    private uint _localPlayerId;
    /// <summary>
    /// Render time lags the estimated server tick by this much, so a later sample usually exists to
    /// glide toward.
    /// </summary>
    private const double InterpolationDelayTicks = 6; // 0.1 s
    /// <summary>
    /// Per-player sample history cap; the oldest sample is dropped first.
    /// </summary>
    private const int MaxSamples = 32;
    /// <summary>
    /// The drawn position may follow the target by at most this rate times delta plus 1 px per
    /// frame; at 60 fps that is about 12 + 1 = 13 px.
    /// </summary>
    private const float FastestPathPixelsPerSecond = 720f;
    /// <summary>
    /// Rate at which the smoothing offset decays back to zero, in pixels per second.
    /// </summary>
    private static readonly float GlideSpeed = MovementSettings.Default.RunSpeed * 1.5f;
    /// <summary>
    /// Spawns within this many milliseconds of `Initialize` are players already in the world, so
    /// `PlayerJoined` is not raised for them.
    /// </summary>
    private const ulong ArrivalsAfterMs = 1500;
    private ulong _initializedMs;
    private uint _worldOwner;
    /// <summary>
    /// These lookups return null until `Initialize` replaces them.
    /// </summary>
    private Func<string, WearSlot?> _slotOf = _ => null;
    private Func<string, string?> _flairOf = _ => null;
    private HashSet<uint> _worldAccess = [];
    public List<string> SpawnNames { get; } = [];
    public List<IReadOnlyList<string>> SpawnLooks { get; } = [];
    /// <summary>
    /// -1 means no snapshot yet, and `_Process` does nothing until one arrives.
    /// </summary>
    private double _latestTick = -1;
    public List<string> BubblesSeen { get; } = [];

    /// Fires when a player leaves (by name and where they stood).
    public event Action<string, Vector2>? PlayerLeft;

    /// Came into view, and everyone already here arriving at once is not "joined".
    public event Action<string>? PlayerJoined;

    /// <summary>
    /// Replaces the whole access set and re-marks every existing avatar; later spawns read the same
    /// set and owner.
    /// </summary>
    public void SetWorldAccess(IEnumerable<uint> ids, uint owner)
    {
        _worldAccess = new HashSet<uint>(ids);
        _worldOwner = owner;
        foreach (var (id, remote) in _remotes)
            remote.Avatar.SetWorldAccess(_worldAccess.Contains(id), id == owner);
    }

    /// <summary>
    /// Answers from the colour the avatar actually shows, not from the stored access set.
    /// </summary>
    public bool ShowsWorldAccess(uint id) => _remotes.TryGetValue(id, out var r)
        && r.Avatar.NameShownColor == PlayerAvatar.WorldAccessColor;

    public bool ShowsWorldOwner(uint id) => _remotes.TryGetValue(id, out var r)
        && r.Avatar.NameShownColor == PlayerAvatar.WorldOwnerColor;
    /// <summary>
    /// Name match is case-insensitive and takes the first hit; unlike `ToneOf`, hidden avatars
    /// count here.
    /// </summary>
    public string? TitleOf(string name) => _remotes.Values
        .FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase))?.Avatar.TitleShown;
    public Color? WorldNameColorOf(string name) => _remotes.Values
        .FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase))?.Avatar.WorldNameColor;

    // Counters the tests read.
    public int RenamesSeen { get; private set; }
    public int PunchesSeen { get; private set; }
    public int LookChangesSeen { get; private set; }

    /// Which other player is at a point, if they are on screen right now.
    public (string Name, StaffRole Role)? PlayerAt(Vector2 point)
    {
        // The hit box is 24×32 px centred on the avatar; the first visible match in dictionary
        // order wins.
        foreach (var remote in _remotes.Values)
            if (remote.Avatar.Visible
                && Mathf.Abs(remote.Avatar.Position.X - point.X) <= 12
                && Mathf.Abs(remote.Avatar.Position.Y - point.Y) <= 16)
                return (remote.Name, remote.Role);
        return null;
    }
    public uint? PlayerIdAt(Vector2 point)
    {
        foreach (var (id, remote) in _remotes)
            if (remote.Avatar.Visible
                && Mathf.Abs(remote.Avatar.Position.X - point.X) <= 12
                && Mathf.Abs(remote.Avatar.Position.Y - point.Y) <= 16)
                return id;
        return null;
    }
    public PlayerAvatar? AvatarOf(uint playerId) =>
        _remotes.TryGetValue(playerId, out var r) ? r.Avatar : null;
    public IEnumerable<uint> PlayerIds => _remotes.Keys;

    /// Someone joined or left the world — so the player list rebuilds, promptly.
    public event Action? PlayersChanged;
    /// <summary>
    /// Null for unknown players and for avatars still hidden because no sample has been drawn yet.
    /// </summary>
    public Vector2? PositionOf(uint playerId) =>
        _remotes.TryGetValue(playerId, out var r) && r.Avatar.Visible ? r.Avatar.Position : null;

    public string NameShownOf(uint playerId) =>
        _remotes.TryGetValue(playerId, out var r) ? r.Avatar.NameShown : "";

    public IReadOnlyList<string> LookOf(uint playerId) =>
        _remotes.TryGetValue(playerId, out var r) ? r.Avatar.LookShown : [];

    /// Passed on to every avatar, to tell what block a seat stands on.
    public Func<TileCoord, string?>? SeatBlockAt { get; set; }

    /// <summary>
    /// Records the start time for the arrival window and subscribes to messages, so it must run
    /// before the client delivers any.
    /// </summary>
    public void Initialize(AssetRegistry assets, NetClient net, uint localPlayerId,
        Func<string, WearSlot?> slotOf, Func<string, string?> flairOf)
    {
        _slotOf = slotOf;
        _flairOf = flairOf;
        _assets = assets;
        _net = net;
        _localPlayerId = localPlayerId;
        _initializedMs = Time.GetTicksMsec();
        _avatarScene = GD.Load<PackedScene>("res://scenes/player/PlayerAvatar.tscn");
        _net.MessageReceived += OnMessage;
    }

    public override void _ExitTree()
    {
        // `_net` is null if `Initialize` never ran, and the check avoids unsubscribing from
        // nothing.
        if (_net is not null) _net.MessageReceived -= OnMessage;
    }

    /// Show a bubble over another player by name — their overhead chat. False if
    /// that player is not here.
    public bool ShowBubble(string name, string text)
    {
        foreach (var remote in _remotes.Values)
            if (remote.Avatar.Visible
                && string.Equals(remote.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                remote.Avatar.ShowBubble(text);
                BubblesSeen.Add($"{name}: {text}");
                return true;
            }
        return false;
    }

    /// Another player's re-toned hands, by name — null if they are not here.
    public string? ToneOf(string name) => _remotes.Values
        .FirstOrDefault(r => r.Avatar.Visible && string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase))
        ?.Avatar.SkinToneShown;

    /// "Show build permissions": wrench marks on remote players.
    public void ShowWrenchMarks(bool on)
    {
        foreach (var r in _remotes.Values) r.Avatar.ShowWrenchMark(on);
    }

    public int WrenchMarksShown => _remotes.Values.Count(r => r.Avatar.WrenchMarkShown);

    public IEnumerable<(uint Id, string Name, Vector2 Position)> Shown()
    {
        foreach (var (id, remote) in _remotes)
            if (remote.Avatar.Visible)
                yield return (id, remote.Name, remote.Avatar.Position);
    }

    private void OnMessage(IServerMessage message)
    {
        switch (message)
        {
            // Only an unknown, non-local id creates an avatar; a repeat spawn for a known id falls
            // through to the rename case below.
            case PlayerSpawned spawned when spawned.PlayerId != _localPlayerId && !_remotes.ContainsKey(spawned.PlayerId):
                var avatar = _avatarScene.Instantiate<PlayerAvatar>();

                // Positions are interpolated here, so the engine's physics interpolation stays off.
                avatar.PhysicsInterpolationMode = Node.PhysicsInterpolationModeEnum.Off;

                AddChild(avatar);
                avatar.Initialize(_assets, spawned.DisplayName);
                avatar.SeatBlockAt = SeatBlockAt;
                avatar.SetName(spawned.DisplayName, spawned.Role);
                avatar.SetWorldAccess(_worldAccess.Contains(spawned.PlayerId), spawned.PlayerId == _worldOwner);
                avatar.SetLook(spawned.Look, _slotOf, _flairOf);
                avatar.SetSkinFromLook(spawned.Look);
                // A spawn 1200 ms after `Initialize` raises no event, while one at 1600 ms does.
                if (Time.GetTicksMsec() - _initializedMs > ArrivalsAfterMs) PlayerJoined?.Invoke(spawned.DisplayName);
                SpawnLooks.Add(avatar.LookShown);
                SpawnNames.Add(avatar.NameShown);
                // Kept hidden until `_Process` has a sample to place it, so it does not appear at
                // a default position.
                avatar.Visible = false;
                _remotes[spawned.PlayerId] = new Remote(avatar, spawned.DisplayName, spawned.Role);
                PlayersChanged?.Invoke();
                break;

            // A second spawn for a known id updates only the name and role; the look is not
            // reapplied.
            case PlayerSpawned renamed when _remotes.TryGetValue(renamed.PlayerId, out var current):
                current.Name = renamed.DisplayName;
                current.Role = renamed.Role;
                current.Avatar.SetName(renamed.DisplayName, renamed.Role);
                RenamesSeen++;
                break;
            case PlayerLookChanged changed when _remotes.TryGetValue(changed.PlayerId, out var looking):
                looking.Avatar.SetLook(changed.Look, _slotOf, _flairOf);
                looking.Avatar.SetSkinFromLook(changed.Look);
                LookChangesSeen++;
                break;
            case PlayerPunched punch when _remotes.TryGetValue(punch.PlayerId, out var puncher):
                // Converts the tile coordinate to the centre of a 32 px tile; tile (3, 5) becomes
                // (112, 176).
                puncher.Avatar.PunchAt(new Vector2(punch.X * 32 + 16, punch.Y * 32 + 16));
                PunchesSeen++;
                break;

            // Unknown ids do not match this case and are ignored; the position is reported before
            // the avatar is freed.
            case PlayerDespawned despawned when _remotes.Remove(despawned.PlayerId, out var remote):
                PlayerLeft?.Invoke(remote.Name, remote.Avatar.Position);
                remote.Avatar.QueueFree();
                PlayersChanged?.Invoke();
                break;

            case PlayerSnapshot snapshot:
                // Only a newer tick moves the clock forward, but the samples below are still
                // appended in arrival order either way.
                if (snapshot.ServerTick > _latestTick)
                {
                    _latestTick = snapshot.ServerTick;
                    _latestTickReceivedMs = Time.GetTicksMsec();
                }
                foreach (var entry in snapshot.Players)
                    if (_remotes.TryGetValue(entry.PlayerId, out var target))
                    {
                        // Entries for players without an avatar are dropped, so no samples are
                        // kept for them.
                        target.Samples.Add((snapshot.ServerTick, entry));
                        if (target.Samples.Count > MaxSamples) target.Samples.RemoveAt(0);
                    }
                break;
        }
    }

    /// <summary>
    /// Wall time at which `_latestTick` last advanced, used to extrapolate the server clock.
    /// </summary>
    private ulong _latestTickReceivedMs;

    public override void _Process(double delta)
    {
        if (_latestTick < 0) return;
        // Extrapolates at 60 ticks per second; for example, latest tick 600 received 50 ms ago
        // gives 603.
        double estimatedTick = _latestTick + (Time.GetTicksMsec() - _latestTickReceivedMs) / 1000.0 * 60.0;
        // Keep a delayed sample available so we have something to interpolate toward.
        double renderTick = Math.Min(estimatedTick, _latestTick + 3) - InterpolationDelayTicks;

        foreach (var remote in _remotes.Values)
        {
            var samples = remote.Samples;
            if (samples.Count == 0) continue;

            // Interpolate between the two samples that bracket the render time.
            var (fromTick, from) = samples[0];
            var (toTick, to) = samples[^1];
            for (var i = 0; i < samples.Count - 1; i++)
            {
                if (samples[i].Tick <= renderTick && samples[i + 1].Tick >= renderTick)
                {
                    (fromTick, from) = samples[i];
                    (toTick, to) = samples[i + 1];
                    break;
                }
            }
            // Past the newest sample, both ends become the newest sample, so the player holds
            // there.
            if (renderTick >= toTick)
            {
                (fromTick, from) = (toTick, to);
            }

            // Equal ticks or a changed teleport epoch snap straight to `to`; otherwise, from 594
            // to 600 with render tick 597 gives t = 0.5.
            float t = fromTick == toTick || from.TeleportEpoch != to.TeleportEpoch
                ? 1f : (float)Math.Clamp((renderTick - fromTick) / (toTick - fromTick), 0, 1);
            // Discrete state such as flags and velocity stays with `from` until t reaches 1.
            var state = t >= 1f ? to : from;
            float x = Mathf.Lerp(from.X, to.X, t);
            float y = Mathf.Lerp(from.Y, to.Y, t);

            // One deterministic 60 Hz path, independent of variable client frame rate: the linear
            // bracket between the two samples around the render time. A fixed latency offset preserves the
            // previous glide, while capping its rate lets real motion that briefly exceeds run speed
            // overtake the target. Epoch changes are recognized atomically, avoiding a one-frame glide
            // across retained equal coordinates.
            Vector2 target = new(x, y);
            var lastTarget = remote.LastTarget;
            // Smoothing applies only with a previous target in the same epoch; on the first frame
            // or after a teleport the offset is cleared.
            if (lastTarget is Vector2 previous && remote.Epoch == state.TeleportEpoch)
            {
                Vector2 path = target - previous;
                float maximumDistance = FastestPathPixelsPerSecond * (float)delta + 1f;
                if (path.Length() > maximumDistance)
                    remote.Offset += path.LimitLength(maximumDistance) - path;
                // The offset then shrinks by `GlideSpeed` × delta, so the lag closes over a few
                // frames.
                remote.Offset = remote.Offset.MoveToward(Vector2.Zero, GlideSpeed * (float)delta);
            }
            else
                remote.Offset = Vector2.Zero;
            remote.LastTarget = target;
            remote.Epoch = state.TeleportEpoch;
            x += remote.Offset.X;
            y += remote.Offset.Y;

            // The avatar first becomes visible here, once it has a sampled position.
            remote.Avatar.Visible = true;
            // Lying takes precedence over sitting when both flags are set.
            remote.Avatar.Present(x, y, state.Vx,
                state.Flags.HasFlag(PlayerFlags.OnFloor),
                state.Flags.HasFlag(PlayerFlags.FacingLeft),
                state.Flags.HasFlag(PlayerFlags.Hurt), delta,
                state.Flags.HasFlag(PlayerFlags.Frozen),
                state.Flags.HasFlag(PlayerFlags.Lying)
                    ? SeatKind.Lie
                    : state.Flags.HasFlag(PlayerFlags.Sitting)
                        ? SeatKind.Sit : SeatKind.None);
        }
    }

    /// <summary>
    /// Mutable per-player rendering state; `Name` and `Role` change on renames.
    /// </summary>
    private sealed class Remote(PlayerAvatar avatar, string name, StaffRole role)
    {
        public PlayerAvatar Avatar { get; } = avatar;
        public string Name { get; set; } = name;
        public StaffRole Role { get; set; } = role;
        /// <summary>
        /// Pairs of server tick and entry in arrival order, with at most `MaxSamples` kept.
        /// </summary>
        public List<(uint Tick, PlayerSnapshotEntry Entry)> Samples { get; } = [];
        /// <summary>
        /// Target from the previous frame, null before the first render.
        /// </summary>
        public Vector2? LastTarget { get; set; }
        public Vector2 Offset { get; set; }
        /// <summary>
        /// Teleport epoch of the last rendered state, compared each frame to detect teleports.
        /// </summary>
        public byte Epoch { get; set; }
    }
}
