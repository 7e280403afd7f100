/*
 * Defines protocol messages. Each one pairs a MessageType with WriteBody, which writes its fields
 * through PacketWriter, and a static Read, which reads the same fields in the same order from
 * PacketReader. Read throws ProtocolException on unknown values or counts over a limit. Each
 * string carries a maximum length, and writer and reader must use the same one. Records that hold
 * lists override equality so their contents are compared.
 */
namespace Talvizo.Core.Protocol;

// ---- emote --------------------------------------------------------------

public sealed record EmoteRequest(Emote Emote) : IClientMessage
{
    public MessageType Type => MessageType.EmoteRequest;
    public void WriteBody(PacketWriter w) => w.U8((byte)Emote);
    internal static EmoteRequest Read(ref PacketReader r)
    {
        var b = r.ReadU8();
        // A byte that matches no defined Emote member throws here instead of becoming an undefined
        // enum value.
        if (!Enum.IsDefined((Emote)b)) throw new ProtocolException($"Unknown emote {b}.");
        return new EmoteRequest((Emote)b);
    }
}

// ---- account switch -----------------------------------------------------

public sealed record AccountSwitch(string Token, string Name, string World) : IServerMessage
{
    public MessageType Type => MessageType.AccountSwitch;
    /// <summary>
    /// Token, Name and World are written in this order with limits of MaxResumeTokenChars, 20 and
    /// 24, which Read must mirror.
    /// </summary>
    public void WriteBody(PacketWriter w) => w.String(Token, ProtocolConstants.MaxResumeTokenChars).String(Name, 20).String(World, 24);
    internal static AccountSwitch Read(ref PacketReader r) => new(r.ReadString(ProtocolConstants.MaxResumeTokenChars), r.ReadString(20), r.ReadString(24));
    /// <summary>
    /// Only Name and World are printed; Token is left out of the text.
    /// </summary>
    public override string ToString() => $"AccountSwitch {{ Name = {Name}, World = {World} }}";
}

// ---- journal -------------------------------------------------------------

public readonly record struct JournalEntry(byte Chapter, ushort Rarity, string Result, string SeedA, string SeedB);

public sealed record YourJournal(IReadOnlyList<JournalEntry> Entries) : IServerMessage
{
    public const int MaxEntries = 1000;
    public MessageType Type => MessageType.YourJournal;

    public void WriteBody(PacketWriter w)
    {
        // The count prefix and Take use the same cap, so the count always matches the entries
        // written. For example, 1500 entries write a count of 1000 followed by the first 1000
        // entries.
        w.U16((ushort)Math.Min(MaxEntries, Entries.Count));
        foreach (var e in Entries.Take(MaxEntries))
            w.U8(e.Chapter).U16(e.Rarity).String(e.Result, 48).String(e.SeedA, 48).String(e.SeedB, 48);
    }

    internal static YourJournal Read(ref PacketReader r)
    {
        var n = r.ReadU16();
        // Counts above MaxEntries are rejected before the list is allocated.
        if (n > MaxEntries) throw new ProtocolException("too many journal entries");
        var list = new List<JournalEntry>(n);
        for (var i = 0; i < n; i++) list.Add(new JournalEntry(r.ReadU8(), r.ReadU16(), r.ReadString(48), r.ReadString(48), r.ReadString(48)));
        return new YourJournal(list);
    }

    /// <summary>
    /// Default record equality would compare the list reference, so entries are compared one by one
    /// instead.
    /// </summary>
    public bool Equals(YourJournal? other) => other != null && Entries.SequenceEqual(other.Entries);
    /// <summary>
    /// Hashing only the count stays consistent with Equals, because equal sequences have equal
    /// counts.
    /// </summary>
    public override int GetHashCode() => Entries.Count;
}
// ---- chat typing signal and world-name item -----------------------------

public sealed record ChatTyping(bool Typing) : IClientMessage
{
    public MessageType Type => MessageType.ChatTyping;
    public void WriteBody(PacketWriter w) => w.Bool(Typing);
    internal static ChatTyping Read(ref PacketReader r) => new(r.ReadBool());
}

public sealed record WorldNameItemUse(byte Slot, string Name) : IClientMessage
{
    public const int MaxName = 32;
    public MessageType Type => MessageType.WorldNameItemUse;
    /// <summary>
    /// The one-byte slot comes first, followed by a name of at most MaxName characters.
    /// </summary>
    public void WriteBody(PacketWriter w) => w.U8(Slot).String(Name, MaxName);
    internal static WorldNameItemUse Read(ref PacketReader r) => new(r.ReadU8(), r.ReadString(MaxName));
}

// ---- mannequin (display stand) ------------------------------------------

public sealed record MannequinDress(ushort X, ushort Y, byte Slot) : IClientMessage
{
    public MessageType Type => MessageType.MannequinDress;
    public void WriteBody(PacketWriter w) => w.U16(X).U16(Y).U8(Slot);
    internal static MannequinDress Read(ref PacketReader r) => new(r.ReadU16(), r.ReadU16(), r.ReadU8());
}

public sealed record MannequinShown(ushort X, ushort Y, IReadOnlyList<string> Items) : IServerMessage
{
    public const int MaxItems = 12;
    public MessageType Type => MessageType.MannequinShown;

    public void WriteBody(PacketWriter w)
    {
        // The item count is written as a single byte, ahead of the ids at up to 48 characters
        // each.
        w.U16(X).U16(Y).U8((byte)Items.Count);
        foreach (var id in Items) w.String(id, 48);
    }

    internal static MannequinShown Read(ref PacketReader r)
    {
        var x = r.ReadU16(); var y = r.ReadU16();
        var n = r.ReadU8();
        // A count above 12 is rejected before any ids are read.
        if (n > MaxItems) throw new ProtocolException("Too many items on a mannequin.");
        var items = new List<string>(n);
        for (var i = 0; i < n; i++)
        {
            var id = r.ReadString(48);
            // A single id that fails ChunkCodec.IsValidId rejects the whole message.
            if (!Talvizo.Core.World.ChunkCodec.IsValidId(id))
                throw new ProtocolException("Invalid mannequin item '" + id + "'.");
            items.Add(id);
        }
        return new MannequinShown(x, y, items);
    }

    public bool Equals(MannequinShown? o) => o != null && X == o.X && Y == o.Y && Items.SequenceEqual(o.Items);
    /// <summary>
    /// The hash combines coordinates and item count, which stays consistent with the Equals above.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(X, Y, Items.Count);
}
