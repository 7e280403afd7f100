/*
 * Server message carrying a tile position and two byte-sized hit counts.
 */
namespace Talvizo.Core.Protocol;

public sealed record TileHit(ushort X, ushort Y, byte Hits, byte HitsNeeded) : IServerMessage
{
    public MessageType Type => MessageType.TileHit;

    public void WriteBody(PacketWriter w) => w.U16(X).U16(Y).U8(Hits).U8(HitsNeeded);

    /// <summary>
    /// Reads in WriteBody's order; changing one means changing both.
    /// </summary>
    internal static TileHit Read(ref PacketReader r) =>
        new(r.ReadU16(), r.ReadU16(), r.ReadU8(), r.ReadU8());
}
