using Talvizo.Core.World;

namespace Talvizo.Core.Protocol;

/// <summary>A tree appeared on the tile: planted, or materialised from a persisted GrownAgeMs as the
/// chunk loaded (so a reconnect is simply CHUNK_SNAPSHOT + these deltas). A client adds relative
/// state; the baked sapling/tree/fruit art comes from serve-chunk's trees.json by <paramref name="SeedId"/>.
/// The server freezes growth while any player's view covers the tile, so Remaining only refreshes here.</summary>
public sealed record TreePlanted(
    ushort X,
    ushort Y,
    string SeedId,
    long GrowMs,      // total growth (fruit at GrowMs)
    long RemainingMs, // growth left as of now (server clock)
    byte Fruit = 0    // picked edible fruits hanging (species-capped; loss on a root-down shake)
) : IServerMessage
{
    public MessageType Type => MessageType.TreePlanted;

    public void WriteBody(PacketWriter w) => w
        .U16(X).U16(Y).String(SeedId, 48).I64(GrowMs).I64(RemainingMs).U8(Fruit);

    internal static TreePlanted Read(ref PacketReader r)
    {
        var x = r.ReadU16(); var y = r.ReadU16();
        // The same 48 limit as WriteBody; the two must stay equal.
        var id = r.ReadString(48);
        // Checked before the timings are read, so a bad id fails without consuming the rest.
        if (!ChunkCodec.IsValidId(id))
            throw new ProtocolException($"Invalid tree seed '{id}'.");
        var grow = r.ReadI64(); var rem = r.ReadI64();
        if (grow < 0 || rem < 0) throw new ProtocolException("Tree with negative time.");
        // Remaining can never exceed the total, e.g. GrowMs 60000 allows RemainingMs 0..60000.
        if (rem > grow) throw new ProtocolException("Tree has more time left than its whole growth.");
        var fruit = r.ReadU8();
        // Above 50 is rejected on read, though the byte could carry up to 255.
        if (fruit > 50) throw new ProtocolException($"Tree with {fruit} fruit.");
        return new TreePlanted(x, y, id, grow, rem, fruit);
    }
}
