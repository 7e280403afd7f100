/*
 * Defines a client message naming a tank tile and one fish, and a server message listing a tile's
 * fish. Both decode fields in write order and refuse a fish whose item id fails
 * ChunkCodec.IsValidId or whose weight is zero or above ItemStack.MaxWeight. TankShown compares
 * its fish list element by element instead of by reference.
 */
namespace Talvizo.Core.Protocol;

/// <summary>One fish in a tank: the item it was caught as, and how heavy.</summary>
public readonly record struct WireFish(string ItemId, uint Weight);

/// <summary>
/// Tank clicked. X/Y is the tank's tile.
/// </summary>
public sealed record TankTake(ushort X, ushort Y, string ItemId, uint Weight) : IClientMessage
{
    public MessageType Type => MessageType.TankTake;

    public void WriteBody(PacketWriter w) => w.U16(X).U16(Y).String(ItemId, 48).U32(Weight);

    internal static TankTake Read(ref PacketReader r)
    {
        var x = r.ReadU16();
        var y = r.ReadU16();
        var item = r.ReadString(48);
        var weight = r.ReadU32();
        // The pattern rejects both ends of the range: weights 0 and MaxWeight + 1 fail, while 1
        // and MaxWeight pass.
        if (!World.ChunkCodec.IsValidId(item) || weight is 0 or > Items.ItemStack.MaxWeight)
            throw new ProtocolException($"Invalid tank fish '{item}' {weight}.");

        return new TankTake(x, y, item, weight);
    }
}

/// <summary>What is in a tank.</summary>
public sealed record TankShown(ushort X, ushort Y, IReadOnlyList<WireFish> Fish) : IServerMessage
{
    public const int MaxFish = 25;

    public MessageType Type => MessageType.TankShown;

    public void WriteBody(PacketWriter w)
    {
        w.U16(X).U16(Y).U8((byte)Fish.Count);
        foreach (var f in Fish) w.String(f.ItemId, 48).U32(f.Weight);
    }

    internal static TankShown Read(ref PacketReader r)
    {
        var x = r.ReadU16();
        var y = r.ReadU16();
        var n = r.ReadU8();
        // The count is checked before the list is sized, so a count byte of 200 throws before any
        // fish is read.
        if (n > MaxFish) throw new ProtocolException($"{n} fish in one tank.");

        var fish = new List<WireFish>(n);
        for (var i = 0; i < n; i++)
        {
            var item = r.ReadString(48);
            var weight = r.ReadU32();
            if (!World.ChunkCodec.IsValidId(item) || weight is 0 or > Items.ItemStack.MaxWeight)
                throw new ProtocolException($"Invalid tank fish '{item}' {weight}.");
            fish.Add(new WireFish(item, weight));
        }
        return new TankShown(x, y, fish);
    }

    public bool Equals(TankShown? o) =>
        o is not null && X == o.X && Y == o.Y && Fish.SequenceEqual(o.Fish);

    /// <summary>
    /// Only the count is hashed, which keeps equal messages' hashes equal because equal sequences
    /// have the same length.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(X, Y, Fish.Count);
}
