namespace Talvizo.Core.Protocol;

/// <summary>
/// A catch: the item the fish became and its weight.
/// </summary>
public sealed record FishCaught(string ItemId, uint Weight) : IServerMessage
{
    public MessageType Type => MessageType.FishCaught;

    public void WriteBody(PacketWriter w) => w.String(ItemId, 48).U32(Weight);

    internal static FishCaught Read(ref PacketReader r)
    {
        var item = r.ReadString(48);
        var weight = r.ReadU32();
        // Unlike tank fish, a catch of weight zero is accepted; only weights above 100,000 are
        // refused.
        if (!World.ChunkCodec.IsValidId(item) || weight > Items.ItemStack.MaxWeight)
            throw new ProtocolException($"Invalid catch '{item}' {weight}.");
        return new FishCaught(item, weight);
    }
}

#if false // Out of the build: a copy of FishingPhase; the one built is FishingPhase.cs.
public enum FishingPhase : byte
{
    /// <summary>Line in, floater floating.</summary>
    Waiting = 0,

    /// <summary>Something is biting, not yet hooked.</summary>
    Bite = 1,

    /// <summary>Fish on the line.</summary>
    Hooked = 2,
}
#endif

/// <summary>A player's floater and line position changed.</summary>
public sealed record FishingShown(uint PlayerId, FishingPhase Phase, ushort X, ushort Y) : IServerMessage
{
    public MessageType Type => MessageType.FishingShown;

    public void WriteBody(PacketWriter w) => w.U32(PlayerId).U8((byte)Phase).U16(X).U16(Y);

    internal static FishingShown Read(ref PacketReader r)
    {
        var id = r.ReadU32();
        var phase = r.ReadU8();
        // Undefined phase bytes are rejected here, so every decoded message holds a named phase.
        if (!Enum.IsDefined((FishingPhase)phase))
            throw new ProtocolException($"Unknown fishing phase {phase}.");
        // Arguments are evaluated left to right, so X is read before Y, matching the write order.
        return new FishingShown(id, (FishingPhase)phase, r.ReadU16(), r.ReadU16());
    }
}
