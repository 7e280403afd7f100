namespace Talvizo.Core.Protocol;

/// <summary>A board's current contents. Answers <see cref="Board" />.</summary>
public sealed record BoardState (ushort X, ushort Y, bool Closed, bool CanManage, IReadOnlyList<BoardNoteInfo> Notes) : IServerMessage {
	public const int MaxNotes = 50;

	public MessageType Type => MessageType.BoardState;

	public void WriteBody (PacketWriter w) {
		// The count goes out as one byte, and Read rejects more than MaxNotes, so senders must
		// keep Notes at 50 or fewer.
		w.U16(X).U16(Y).Bool(Closed).Bool(CanManage).U8((byte)Notes.Count);
		// Field order and string limits (20 for author, 50 for text) must match the read loop
		// exactly, or every later note is misaligned.
		foreach (BoardNoteInfo note in Notes) w.Guid(note.Id).String(note.Author, 20).String(note.Text, 50).I64(note.PostedAt);
	}

	internal static BoardState Read (ref PacketReader r) {
		ushort x = r.ReadU16(), y = r.ReadU16();
		bool closed = r.ReadBool(), canManage = r.ReadBool();

		int count = r.ReadU8();
		// Checked before allocating, so a hostile count cannot size the list beyond MaxNotes.
		if (count > MaxNotes) throw new ProtocolException("Too many notes on a board.");

		var notes = new List<BoardNoteInfo>(count);
		for (int i = 0; i < count; i++) notes.Add(new BoardNoteInfo(r.ReadGuid(), r.ReadString(20), r.ReadString(50), r.ReadI64()));
		return new BoardState(x, y, closed, canManage, notes);
	}

	// Notes is an IReadOnlyList, so record equality would fall back to reference equality.
	public bool Equals (BoardState? o) => o is not null && X == o.X && Y == o.Y && Closed == o.Closed && CanManage == o.CanManage && Notes.SequenceEqual(o.Notes);

	// IReadOnlyList has no structural hash code.
	public override int GetHashCode () => HashCode.Combine(X, Y, Closed, Notes.Count);
}
