namespace Talvizo.Core.Protocol;

/// <summary>
/// Client -> server: open the bulletin board at (X,Y).
/// </summary>
public sealed record BoardOpen(ushort X, ushort Y) : IClientMessage {
    public MessageType Type => MessageType.BoardOpen;

    public void WriteBody(PacketWriter w) => w.U16(X).U16(Y);

    internal static BoardOpen Read(ref PacketReader r) => new(r.ReadU16(), r.ReadU16());
}

/// <summary>
/// Client -> server: pin one line of text, at most <see cref="MaxChars"/> characters, to the
/// board at (X,Y).
/// </summary>
public sealed record BoardPost(ushort X, ushort Y, string Text) : IClientMessage {
    public const int MaxChars = 50;

    public MessageType Type => MessageType.BoardPost;

    /// <summary>
    /// Text is bounded by MaxChars on both sides, so the two must share the constant.
    /// </summary>
    public void WriteBody(PacketWriter w) => w.U16(X).U16(Y).String(Text, MaxChars);

    internal static BoardPost Read(ref PacketReader r) => new(r.ReadU16(), r.ReadU16(), r.ReadString(MaxChars));
}

/// <summary>
/// Client -> server: apply a board operation to one note on the board at (X,Y). A reader
/// rejects any operation outside 1-4.
/// </summary>
public sealed record BoardManage(ushort X, ushort Y, BoardOp Op, Guid NoteId) : IClientMessage {
    public MessageType Type => MessageType.BoardManage;

    /// <summary>
    /// The operation is written as one byte before the note id, matching the read order.
    /// </summary>
    public void WriteBody(PacketWriter w) => w.U16(X).U16(Y).Enum(Op).Guid(NoteId);

    internal static BoardManage Read(ref PacketReader r) {
        // Coordinates are read first, so a bad operation is only found after them.
        ushort x = r.ReadU16(), y = r.ReadU16();
        byte op = r.ReadU8();
        // Only values 1 through 4 are accepted; zero or anything higher is rejected before the
        // cast to BoardOp.
        if (op is < 1 or > 4) throw new ProtocolException("Unknown board operation.");
        return new(x, y, (BoardOp)op, r.ReadGuid());
    }
}

/// <summary>A note on the board: its id, who posted it, what it says and when it was posted.</summary>
public sealed record BoardNoteInfo(Guid Id, string Author, string Text, long PostedAt);
