namespace Talvizo.Core.Protocol;

/// <summary>Client asks for lock status at a tile.</summary>
public sealed record LockInfoRequest(ushort X, ushort Y) : IClientMessage
{
    public MessageType Type => MessageType.LockInfoRequest;
    public void WriteBody(PacketWriter w) => w.U16(X).U16(Y);
    internal static LockInfoRequest Read(ref PacketReader r) => new(r.ReadU16(), r.ReadU16());
}

/// <summary>Client grants or revokes a player on a locked tile.</summary>
public sealed record LockAccessRequest(ushort X, ushort Y, LockAccessOp Op, string PlayerName) : IClientMessage
{
    public MessageType Type => MessageType.LockAccessRequest;
    /// <summary>
    /// Op sits between the coordinates and the name, and Read pulls the fields back in exactly this
    /// order.
    /// </summary>
    public void WriteBody(PacketWriter w) => w.U16(X).U16(Y).Enum(Op).String(PlayerName, 20);
    /// <summary>
    /// The 20 passed to ReadString must match the 20 passed to String in WriteBody.
    /// </summary>
    internal static LockAccessRequest Read(ref PacketReader r) =>
        new(r.ReadU16(), r.ReadU16(), r.ReadEnum<LockAccessOp>(), r.ReadString(20));
}

/// <summary>Client toggles Public Access on a locked tile.</summary>
public sealed record LockPublicRequest(ushort X, ushort Y, bool Public) : IClientMessage
{
    public MessageType Type => MessageType.LockPublicRequest;
    /// <summary>
    /// Same X, Y prefix as the other lock messages, followed by a single bool flag.
    /// </summary>
    public void WriteBody(PacketWriter w) => w.U16(X).U16(Y).Bool(Public);
    internal static LockPublicRequest Read(ref PacketReader r) => new(r.ReadU16(), r.ReadU16(), r.ReadBool());
}

/// <summary>Client toggles Only Blocks on a locked tile.</summary>
public sealed record LockOnlyBlocksRequest(ushort X, ushort Y, bool On) : IClientMessage
{
    public MessageType Type => MessageType.LockOnlyBlocksRequest;
    /// <summary>
    /// Shares the coordinate-then-bool layout with LockPublicRequest; only the message type tells
    /// them apart.
    /// </summary>
    public void WriteBody(PacketWriter w) => w.U16(X).U16(Y).Bool(On);
    internal static LockOnlyBlocksRequest Read(ref PacketReader r) => new(r.ReadU16(), r.ReadU16(), r.ReadBool());
}
