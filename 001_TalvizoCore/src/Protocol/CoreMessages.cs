/*
 * Defines the messages that pass between client and server. Each record writes its fields in a
 * fixed order through a chained PacketWriter, and its static Read rebuilds the record by consuming
 * a PacketReader in that same order. Lists go out as a count followed by their items; the capped
 * writers truncate to the limit, and readers throw ProtocolException when a count is over it.
 * Records that hold lists override Equals to compare contents element by element, and their hashes
 * use only counts, so equal values still hash alike.
 */
using Talvizo.Core.Items;

namespace Talvizo.Core.Protocol;

// Leveling & progression: a player reached a new level.
public sealed record LevelUp(uint PlayerId, ushort Level) : IServerMessage
{
    public MessageType Type => MessageType.LevelUp;
    /// <summary>
    /// PlayerId goes first, then Level, and Read must consume the same two fields in this order.
    /// </summary>
    public void WriteBody(PacketWriter w) => w.U32(PlayerId).U16(Level);
    internal static LevelUp Read(ref PacketReader r) => new(r.ReadU32(), r.ReadU16());
}

// A reorganise request — no body.
public sealed record SortInventoryRequest : IClientMessage
{
    public MessageType Type => MessageType.SortInventoryRequest;
    /// <summary>
    /// The message type alone carries the request, so the body is empty and Read consumes nothing.
    /// </summary>
    public void WriteBody(PacketWriter w) { }
    internal static SortInventoryRequest Read(ref PacketReader r) => new();
}

// Achievements. The server announces fresh unlocks, shows an achievement tier
// over a player, and sends the full id list.
public sealed record AchievementUnlocked(string Id) : IServerMessage
{
    public const int MaxIdChars = 40;
    public MessageType Type => MessageType.AchievementUnlocked;
    public void WriteBody(PacketWriter w) => w.String(Id, MaxIdChars);
    internal static AchievementUnlocked Read(ref PacketReader r) =>
        new(r.ReadString(MaxIdChars));
}
public sealed record AchievementShown(uint PlayerId, AchievementTier Tier) : IServerMessage
{
    public MessageType Type => MessageType.AchievementShown;
    public void WriteBody(PacketWriter w) => w.U32(PlayerId).Enum(Tier);
    internal static AchievementShown Read(ref PacketReader r) =>
        new(r.ReadU32(), r.ReadEnum<AchievementTier>());
}
public sealed record YourAchievements(IReadOnlyList<string> Ids) : IServerMessage
{
    public const int MaxIds = 250;
    public MessageType Type => MessageType.YourAchievements;
    public void WriteBody(PacketWriter w)
    {
        // The count is a single byte, so it is capped at MaxIds (250), which fits below 255; a
        // list of 300 ids sends only the first 250.
        w.U8((byte)Math.Min(MaxIds, Ids.Count));
        foreach (string id in Ids.Take(MaxIds)) w.String(id, AchievementUnlocked.MaxIdChars);
    }
    internal static YourAchievements Read(ref PacketReader r)
    {
        int n = r.ReadU8();
        // A byte count can reach 255, so values from 251 to 255 are rejected before the list is
        // allocated.
        if (n > MaxIds) throw new ProtocolException("too many achievements");
        var ids = new List<string>(n);
        for (int i = 0; i < n; i++) ids.Add(r.ReadString(AchievementUnlocked.MaxIdChars));
        return new YourAchievements(ids);
    }
    /// <summary>
    /// Default record equality would compare list references, so this compares contents and a
    /// decoded message equals the one that was sent.
    /// </summary>
    public bool Equals(YourAchievements? other) =>
        other is not null && Ids.SequenceEqual(other.Ids);
    /// <summary>
    /// Hashing by count stays consistent with the element-wise Equals, because equal lists always
    /// have equal counts.
    /// </summary>
    public override int GetHashCode() => Ids.Count;
}

// Runner profile. Every total is a nonnegative count.
//  - Totals: per-stat counts, capped at MaxStats.
//  - Worlds: names visited, capped at MaxWorlds.
//  - AreaLocks: barrier crossings; AreaWorlds are the worlds crossed through.
public sealed record YourProfile(
    IReadOnlyList<long> Totals, IReadOnlyList<string> Worlds,
    ushort AreaLocks, IReadOnlyList<string> AreaWorlds) : IServerMessage
{
    public const int MaxWorlds = 100;
    public const int MaxStats = 16;
    public MessageType Type => MessageType.YourProfile;
    public void WriteBody(PacketWriter w)
    {
        w.U8((byte)Math.Min(MaxStats, Totals.Count));
        // Negative totals are written as 0 to keep the nonnegative rule on the wire; for example,
        // -5 goes out as 0.
        foreach (long t in Totals.Take(MaxStats)) w.U64((ulong)Math.Max(0, t));
        WriteNames(w, Worlds);
        w.U16(AreaLocks);
        WriteNames(w, AreaWorlds);
    }
    /// <summary>
    /// Worlds and AreaWorlds share this helper, so both use the MaxWorlds cap and a 24-character
    /// name limit, which ReadNames mirrors.
    /// </summary>
    private static void WriteNames(PacketWriter w, IReadOnlyList<string> names)
    {
        w.U8((byte)Math.Min(MaxWorlds, names.Count));
        foreach (string n in names.Take(MaxWorlds)) w.String(n, 24);
    }
    private static List<string> ReadNames(ref PacketReader r)
    {
        int n = r.ReadU8();
        if (n > MaxWorlds) throw new ProtocolException("too many worlds");
        var names = new List<string>(n);
        for (int i = 0; i < n; i++) names.Add(r.ReadString(24));
        return names;
    }
    internal static YourProfile Read(ref PacketReader r)
    {
        int n = r.ReadU8();
        if (n > MaxStats) throw new ProtocolException("too many stats");
        // Clamp into positive long range: a hostile u64 (>2^63) would otherwise wrap
        // to a negative count and violate the nonnegative invariant.
        var totals = new long[n];
        for (int i = 0; i < n; i++) totals[i] = (long)Math.Min((ulong)long.MaxValue, r.ReadU64());
        var worlds = ReadNames(ref r);
        ushort areaLocks = r.ReadU16();
        // The second name list is read last, after AreaLocks, which matches the order in
        // WriteBody.
        return new YourProfile(totals, worlds, areaLocks, ReadNames(ref r));
    }
    public bool Equals(YourProfile? other) =>
        other is not null && Totals.SequenceEqual(other.Totals) && Worlds.SequenceEqual(other.Worlds)
        && AreaLocks == other.AreaLocks && AreaWorlds.SequenceEqual(other.AreaWorlds);
    /// <summary>
    /// Only the counts and AreaLocks feed the hash, so values that the content-based Equals treats
    /// as equal get the same hash.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Totals.Count, Worlds.Count, AreaLocks);
}

// Client → server: the running build, up to 64 characters.
public sealed record ClientHello(string Build) : IClientMessage
{
    public MessageType Type => MessageType.ClientHello;
    public void WriteBody(PacketWriter w) => w.String(Build, ProtocolConstants.MaxBuildChars);
    internal static ClientHello Read(ref PacketReader r) => new(r.ReadString(ProtocolConstants.MaxBuildChars));
}

// Client → server: toggle passage on the gate at tile (X, Y).
public sealed record GateToggle(ushort X, ushort Y) : IClientMessage
{
    public MessageType Type => MessageType.GateToggle;
    public void WriteBody(PacketWriter w) => w.U16(X).U16(Y);
    internal static GateToggle Read(ref PacketReader r) => new(r.ReadU16(), r.ReadU16());
}

// Server → one client: the gate tiles they're currently allowed through.
public sealed record GatePasses(IReadOnlyList<(ushort X, ushort Y)> Tiles) : IServerMessage
{
    public const int MaxTiles = 2048;
    public MessageType Type => MessageType.GatePasses;
    public void WriteBody(PacketWriter w)
    {
        // A 16-bit count comes first, then each tile as X and then Y, which is the order Read
        // uses.
        w.U16((ushort)Tiles.Count);
        foreach (var (x, y) in Tiles) w.U16(x).U16(y);
    }
    internal static GatePasses Read(ref PacketReader r)
    {
        int count = r.ReadU16();
        // This check bounds the list allocation to MaxTiles (2048) entries before any tile is
        // read.
        if (count > MaxTiles) throw new ProtocolException("Too many gate passes.");
        var tiles = new List<(ushort, ushort)>(count);
        for (int i = 0; i < count; i++) tiles.Add((r.ReadU16(), r.ReadU16()));
        return new GatePasses(tiles);
    }
    /// <summary>
    /// Tuples are compared element by element, so two messages match only when they list the same
    /// tiles in the same order.
    /// </summary>
    public bool Equals(GatePasses? o) => o is not null && Tiles.SequenceEqual(o.Tiles);
    public override int GetHashCode() => Tiles.Count;
}
