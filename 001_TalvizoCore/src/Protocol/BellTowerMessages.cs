using System;
using System.Collections.Generic;
using System.Linq;

namespace Talvizo.Core.Protocol;

/// <summary>
/// Client → server: asks for the state of the Bell Tower at the given tile.
/// </summary>
public sealed record BellTowerInfo(ushort X, ushort Y) : IClientMessage
{
    public MessageType Type => MessageType.BellTowerInfo;
    public void WriteBody(PacketWriter w) => w.U16(X).U16(Y);
    internal static BellTowerInfo Read(ref PacketReader r) => new(r.ReadU16(), r.ReadU16());
}

/// <summary>
/// Client → server: chooses the item for the Bell Tower at the given tile.
/// The item id is validated when read.
/// </summary>
public sealed record BellTowerChoose(ushort X, ushort Y, string ItemId) : IClientMessage
{
    public MessageType Type => MessageType.BellTowerChoose;

    public void WriteBody(PacketWriter w) => w.U16(X).U16(Y).String(ItemId, 48);

    internal static BellTowerChoose Read(ref PacketReader r)
    {
        var x = r.ReadU16();
        var y = r.ReadU16();
        // The 48-character limit must match the one WriteBody uses, or a written id could fail to
        // read back.
        var item = r.ReadString(48);
        if (!World.ChunkCodec.IsValidId(item))
            throw new ProtocolException($"Invalid Bell Tower item '{item}'.");
        return new(x, y, item);
    }
}

/// <summary>
/// Client → server: rings the Bell Tower at the given tile.
/// </summary>
public sealed record BellTowerRing(ushort X, ushort Y) : IClientMessage
{
    public MessageType Type => MessageType.BellTowerRing;
    public void WriteBody(PacketWriter w) => w.U16(X).U16(Y);
    internal static BellTowerRing Read(ref PacketReader r) => new(r.ReadU16(), r.ReadU16());
}

/// <summary>
/// Client → server: takes what is stored in the Bell Tower at the given tile.
/// </summary>
public sealed record BellTowerTake(ushort X, ushort Y) : IClientMessage
{
    public MessageType Type => MessageType.BellTowerTake;
    public void WriteBody(PacketWriter w) => w.U16(X).U16(Y);
    internal static BellTowerTake Read(ref PacketReader r) => new(r.ReadU16(), r.ReadU16());
}

/// <summary>
/// Server → client: the tower's chosen item (empty when none), the stored
/// quantity and the seconds until it is ready.
/// </summary>
public sealed record BellTowerShown(ushort X, ushort Y, string? ItemId, uint Quantity, uint ReadyInSeconds) : IServerMessage
{
    public MessageType Type => MessageType.BellTowerShown;

    public const int MaxQuantity = 30_000;

    public void WriteBody(PacketWriter w) => w.U16(X).U16(Y).String(ItemId, 48).U32(Quantity).U32(ReadyInSeconds);

    internal static BellTowerShown Read(ref PacketReader r)
    {
        var x = r.ReadU16();
        var y = r.ReadU16();
        var item = r.ReadString(48);
        // An empty id means the tower has no chosen item, so only non-empty ids are checked; the
        // other messages require a valid id.
        if (item.Length > 0 && !World.ChunkCodec.IsValidId(item))
            throw new ProtocolException($"Invalid Bell Tower item '{item}'.");
        var quantity = r.ReadU32();
        // Quantity arrives as a 32-bit value but anything above MaxQuantity (30,000) is refused
        // rather than clamped.
        if (quantity > MaxQuantity) throw new ProtocolException("Too much in a Bell Tower.");
        return new(x, y, item, quantity, r.ReadU32());
    }
}

/// <summary>
/// Server → client: a Bell Tower was rung; carries the item and the tiles
/// it came from, capped at <see cref="MaxPiles"/>.
/// </summary>
public sealed record BellTowerRang(
    ushort X,
    ushort Y,
    string ItemId,
    IReadOnlyList<(ushort X, ushort Y)> From) : IServerMessage
{
    public MessageType Type => MessageType.BellTowerRang;

    public const int MaxPiles = 48;

    public void WriteBody(PacketWriter w)
    {
        // The count goes out as one byte, so it is clamped to MaxPiles (48) before the cast; a
        // longer list is sent truncated to its first 48 tiles and the byte always matches the
        // pairs that follow.
        w.U16(X).U16(Y).String(ItemId, 48).U8((byte)Math.Min(From.Count, MaxPiles));
        foreach (var (px, py) in From.Take(MaxPiles)) w.U16(px).U16(py);
    }

    internal static BellTowerRang Read(ref PacketReader r)
    {
        var x = r.ReadU16();
        var y = r.ReadU16();
        var item = r.ReadString(48);
        if (!World.ChunkCodec.IsValidId(item))
            throw new ProtocolException($"Invalid Bell Tower item '{item}'.");
        var count = r.ReadU8();
        // Rejecting counts over MaxPiles keeps the reader symmetric with the writer and bounds the
        // list allocation to 48 entries even though a byte allows 255.
        if (count > MaxPiles) throw new ProtocolException("Too many piles for a Bell Tower.");
        var piles = new List<(ushort, ushort)>(count);
        for (var i = 0; i < count; i++) piles.Add((r.ReadU16(), r.ReadU16()));
        return new(x, y, item, piles);
    }

    /// <summary>
    /// A record's generated equality would compare the list by reference, so the piles are compared
    /// element by element and in order instead.
    /// </summary>
    public bool Equals(BellTowerRang? o) =>
        o is not null && X == o.X && Y == o.Y && ItemId == o.ItemId && From.SequenceEqual(o.From);
    /// <summary>
    /// Only the pile count is hashed, which stays consistent with Equals: equal lists always have
    /// equal counts.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(X, Y, ItemId, From.Count);
}

/// <summary>
/// Client → server: picks an item from the creative palette. The item id is
/// validated when read.
/// </summary>
public sealed record CreativePick(string ItemId) : IClientMessage
{
    public MessageType Type => MessageType.CreativePick;
    public void WriteBody(PacketWriter w) => w.String(ItemId, 48);

    internal static CreativePick Read(ref PacketReader r)
    {
        var item = r.ReadString(48);
        if (!World.ChunkCodec.IsValidId(item))
            throw new ProtocolException($"Invalid palette item '{item}'.");
        return new(item);
    }
}
