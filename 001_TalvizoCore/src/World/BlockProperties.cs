namespace Talvizo.Core.World;

/// <summary>
/// The world's block physics and behavior: what the grid lets the player stand on, slide on, and be
/// hurt by, and what a footpad does to the avatar walking over it.
/// </summary>
/// <remarks>
/// Keyed by registry id, and held by the grid.
/// </remarks>
public sealed class BlockProperties
{
    /// <summary>
    /// These two sets are built in the short constructor with ordinal comparison. Every other set
    /// gets its comparer here.
    /// </summary>
    private readonly HashSet<string> _nonSolid;
    private readonly HashSet<string> _lava;
    private readonly HashSet<string> _platforms = new(StringComparer.Ordinal);
    private readonly Dictionary<string, float> _bounce = new(StringComparer.Ordinal);
    private readonly HashSet<string> _slippery = new(StringComparer.Ordinal);
    private readonly HashSet<string> _pain = new(StringComparer.Ordinal);
    private readonly HashSet<string> _climbable = new(StringComparer.Ordinal);
    private readonly HashSet<string> _checkpoints = new(StringComparer.Ordinal);
    private readonly HashSet<string> _gates = new(StringComparer.Ordinal);
    private readonly HashSet<string> _deadly = new(StringComparer.Ordinal);
    private readonly HashSet<string> _swim = new(StringComparer.Ordinal);
    private readonly HashSet<string> _downflow = new(StringComparer.Ordinal);

    /// <summary>What sitting on this block seats someone at, and whether they ride it.</summary>
    public IReadOnlyDictionary<string, (SeatKind Kind, bool Attached)> Seats { get; init; } =
        new Dictionary<string, (SeatKind, bool)>(StringComparer.Ordinal);

    public BlockProperties(IEnumerable<string> nonSolid, IEnumerable<string> lava)
    {
        _nonSolid = new HashSet<string>(nonSolid, StringComparer.Ordinal);
        _lava = new HashSet<string>(lava, StringComparer.Ordinal);
    }

    /// <summary>
    /// Every set named here extends the short constructor's two sets. A null optional set counts as
    /// empty.
    /// </summary>
    public BlockProperties(
        IEnumerable<string> nonSolid,
        IEnumerable<string> lava,
        IEnumerable<string> platforms,
        IReadOnlyDictionary<string, float> bounce,
        IEnumerable<string> slippery,
        IEnumerable<string> pain,
        IEnumerable<string>? climbable = null,
        IEnumerable<string>? checkpoints = null,
        IEnumerable<string>? gates = null,
        IEnumerable<string>? deadly = null,
        IEnumerable<string>? swim = null,
        IEnumerable<string>? downflow = null
    )
        : this(nonSolid, lava)
    {
        _platforms.UnionWith(platforms);
        // A later duplicate id in bounce overwrites the earlier speed rather than throwing.
        foreach ((string id, float speed) in bounce)
            _bounce[id] = speed;
        _slippery.UnionWith(slippery);
        _pain.UnionWith(pain);
        _climbable.UnionWith(climbable ?? []);
        _checkpoints.UnionWith(checkpoints ?? []);
        _gates.UnionWith(gates ?? []);
        _deadly.UnionWith(deadly ?? []);
        _swim.UnionWith(swim ?? []);
        _downflow.UnionWith(downflow ?? []);
    }

    /// <summary>
    /// The fallback for a grid whose content has not been loaded: the spawn door lets the player
    /// through, lava and toxic waste burn, and everything else is solid.
    /// </summary>
    public static readonly BlockProperties Default = new(
        nonSolid: ["block.spawn_door"],
        lava: ["block.lava", "block.lava_block", "block.toxic_waste"]
    );

    /// <summary>
    /// A platform is never solid here, even when it is missing from nonSolid. A null id, meaning an
    /// empty cell, is never solid.
    /// </summary>
    public bool IsSolid(string? id) => id is not null && !_nonSolid.Contains(id) && !_platforms.Contains(id);
    public bool IsLava(string? id) => id is not null && _lava.Contains(id);
    public bool IsPlatform(string? id) => id is not null && _platforms.Contains(id);
    public bool IsSlippery(string? id) => id is not null && _slippery.Contains(id);
    public bool IsPain(string? id) => id is not null && _pain.Contains(id);
    public bool IsDeadly(string? id) => id is not null && _deadly.Contains(id);
    public bool IsClimbable(string? id) => id is not null && _climbable.Contains(id);
    public bool IsCheckpoint(string? id) => id is not null && _checkpoints.Contains(id);
    public bool IsGate(string? id) => id is not null && _gates.Contains(id);
    public bool IsSwim(string? id) => id is not null && _swim.Contains(id);
    public bool IsDownflow(string? id) => id is not null && _downflow.Contains(id);

    /// <summary>The launch speed a footpad of this block gives an avatar walking over it, or 0.</summary>
    public float BounceSpeed(string? id) => id is not null && _bounce.TryGetValue(id, out float speed) ? speed : 0;

    /// <summary>What sitting on this block seats the player at.</summary>
    public SeatKind SeatOf(string? id) => id is not null && Seats.TryGetValue(id, out var seat) ? seat.Kind : SeatKind.None;

    /// <summary>The ids that let the player through.</summary>
    public IReadOnlyCollection<string> NonSolid => _nonSolid;

    /// <summary>The ids that burn.</summary>
    public IReadOnlyCollection<string> LavaBlocks => _lava;
}
