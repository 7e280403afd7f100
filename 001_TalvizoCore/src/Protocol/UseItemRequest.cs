namespace Talvizo.Core.Protocol;

/// <summary>Use the selected item. For Hoe/WateringCan/Seed the world position is the target tile;
/// Talvizo.Core.Game.ItemDefs.TargetsEntity selects the entity-centre → tile mapping.</summary>
public sealed record UseItemRequest(ushort X, ushort Y) : IClientMessage
{
    public MessageType Type => MessageType.UseItemRequest;

    /// <summary>
    /// Coordinates are 16-bit, limiting targets to 0..65535 on each axis.
    /// </summary>
    public void WriteBody(PacketWriter w) => w.U16(X).U16(Y);

    /// <summary>
    /// Read order must mirror WriteBody: X first, then Y.
    /// </summary>
    internal static UseItemRequest Read(ref PacketReader r) => new(r.ReadU16(), r.ReadU16());
}
