/*
 * Defines the wire messages for land locks and chat. Each one writes its fields in a fixed order
 * in WriteBody and reads them back in the same order in its static Read. The lock readers check
 * the item id and cap list counts, throwing ProtocolException on bad input. The lock records
 * override equality so their lists are compared by content.
 */
using Talvizo.Core.Auth;
using Talvizo.Core.World;

namespace Talvizo.Core.Protocol;

public sealed record LockState(ushort X, ushort Y, string ItemId, string OwnerName, bool Public,
    bool Realm, IReadOnlyList<(ushort X, ushort Y)> Tiles, bool YouHaveAccess = false) : IServerMessage
{
    public MessageType Type => MessageType.LockState;

    public void WriteBody(PacketWriter w)
    {
        w.U16(X).U16(Y).String(ItemId, 48).String(OwnerName, 20).Bool(Public).Bool(Realm);
        // The tile count goes before the coordinate pairs so that Read knows how many pairs to
        // take.
        w.U16((ushort)Tiles.Count);
        foreach (var (tx, ty) in Tiles) w.U16(tx).U16(ty);
        // YouHaveAccess is written after all the tiles, so Read picks it up only once every pair
        // has been consumed.
        w.Bool(YouHaveAccess);
    }

    internal static LockState Read(ref PacketReader r)
    {
        var x = r.ReadU16();
        var y = r.ReadU16();
        var item = r.ReadString(48);
        if (!ChunkCodec.IsValidId(item)) throw new ProtocolException($"Invalid lock item '{item}'.");
        var owner = r.ReadString(20);
        var pub = r.ReadBool();
        var realm = r.ReadBool();
        int count = r.ReadU16();
        // The cap is checked before the list is allocated, so an oversized count is rejected
        // before any capacity is reserved.
        if (count > ProtocolConstants.MaxLockTiles) throw new ProtocolException($"Too many lock tiles ({count}).");
        var tiles = new List<(ushort X, ushort Y)>(count);
        for (int i = 0; i < count; i++) tiles.Add((r.ReadU16(), r.ReadU16()));
        return new LockState(x, y, item, owner, pub, realm, tiles, r.ReadBool());
    }

    /// <summary>
    /// Default record equality would compare the Tiles list by reference, so two decoded copies of
    /// the same lock would differ. SequenceEqual compares the pairs in order instead.
    /// </summary>
    public bool Equals(LockState? o) =>
        o is not null && X == o.X && Y == o.Y && ItemId == o.ItemId && OwnerName == o.OwnerName
        && Public == o.Public && Realm == o.Realm && YouHaveAccess == o.YouHaveAccess
        && Tiles.SequenceEqual(o.Tiles);

    /// <summary>
    /// Equal records always share X, Y and ItemId, so hashing only these stays consistent with
    /// Equals.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(X, Y, ItemId);
}

public sealed record LockRemoved(ushort X, ushort Y) : IServerMessage
{
    public MessageType Type => MessageType.LockRemoved;

    public void WriteBody(PacketWriter w) => w.U16(X).U16(Y);
    internal static LockRemoved Read(ref PacketReader r) => new(r.ReadU16(), r.ReadU16());
}

public sealed record LockInfo(ushort X, ushort Y, string ItemId, string OwnerName, bool Public,
    bool Realm, ushort TileCount, bool YouOwn, bool YouHaveAccess, IReadOnlyList<string> AccessNames,
    bool OnlyBlocks = false) : IServerMessage
{
    public MessageType Type => MessageType.LockInfo;

    public void WriteBody(PacketWriter w)
    {
        w.U16(X).U16(Y).String(ItemId, 48).String(OwnerName, 20).Bool(Public).Bool(Realm)
         .U16(TileCount).Bool(YouOwn).Bool(YouHaveAccess).U8((byte)AccessNames.Count);
        foreach (var n in AccessNames) w.String(n, 20);
        // OnlyBlocks trails the names, so it is read only after all n names.
        w.Bool(OnlyBlocks);
    }

    internal static LockInfo Read(ref PacketReader r)
    {
        var x = r.ReadU16();
        var y = r.ReadU16();
        var item = r.ReadString(48);
        if (!ChunkCodec.IsValidId(item)) throw new ProtocolException($"Invalid lock item '{item}'.");
        var owner = r.ReadString(20);
        var pub = r.ReadBool();
        var realm = r.ReadBool();
        var tiles = r.ReadU16();
        var ownsIt = r.ReadBool();
        var hasAccess = r.ReadBool();
        int n = r.ReadU8();
        if (n > ProtocolConstants.MaxLockAccess) throw new ProtocolException($"Too many access names ({n}).");
        var names = new List<string>(n);
        for (int i = 0; i < n; i++) names.Add(r.ReadString(20));
        return new LockInfo(x, y, item, owner, pub, realm, tiles, ownsIt, hasAccess, names, r.ReadBool());
    }

    public bool Equals(LockInfo? o) =>
        o is not null && X == o.X && Y == o.Y && ItemId == o.ItemId && OwnerName == o.OwnerName
        && Public == o.Public && Realm == o.Realm && TileCount == o.TileCount && YouOwn == o.YouOwn
        && YouHaveAccess == o.YouHaveAccess && OnlyBlocks == o.OnlyBlocks
        && AccessNames.SequenceEqual(o.AccessNames);

    public override int GetHashCode() => HashCode.Combine(X, Y, ItemId);
}

public sealed record ChatSendRequest(string Text) : IClientMessage
{
    public MessageType Type => MessageType.ChatSendRequest;

    /// <summary>
    /// The 120 limit here must match the one passed to ReadString in Read.
    /// </summary>
    public void WriteBody(PacketWriter w) => w.String(Text, 120);
    internal static ChatSendRequest Read(ref PacketReader r) => new(r.ReadString(120));
}

public sealed record ChatMessage(string From, string Text,
    StaffRole Role = StaffRole.Player) : IServerMessage
{
    public MessageType Type => MessageType.ChatMessage;

    /// <summary>
    /// Role travels as one byte.
    /// </summary>
    public void WriteBody(PacketWriter w) => w.String(From, 20).String(Text, 120).U8((byte)Role);

    /// <summary>
    /// On the read side, Role is decoded through WireRole.Read rather than by a direct cast.
    /// </summary>
    internal static ChatMessage Read(ref PacketReader r) =>
        new(r.ReadString(20), r.ReadString(120), WireRole.Read(ref r));
}
