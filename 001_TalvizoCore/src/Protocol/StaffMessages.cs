/*
 * Defines wire messages for staff tools and simple notices: a paged chat log, a case web of named
 * nodes and index links with groups of text lines, a restart countdown and a recycle request. Each
 * record's WriteBody puts its fields in a fixed order and its Read takes them back in that same
 * order, so any change to one must be mirrored in the other. The chat log and case readers throw
 * ProtocolException when a count or value passes the limits declared beside them. The two
 * list-holding records override equality so that lists compare by content.
 */
namespace Talvizo.Core.Protocol;

/// <summary>A page of bounded chat log lines, oldest first.</summary>
public sealed record StaffChatLog(string Target, bool More, IReadOnlyList<ChatLogLine> Lines) : IServerMessage
{
    public const int MaxLines = 3000;
    public const int MaxWhereChars = 40;
    public const int MaxTextChars = 300;

    public MessageType Type => MessageType.StaffChatLog;

    public void WriteBody(PacketWriter w)
    {
        // Target is written with a 20-character limit, the same limit Read applies.
        w.String(Target, 20).Bool(More);
        // The count is capped to match the Take below, so a log of 3500 lines sends a count of
        // 3000 followed by exactly 3000 entries, which the reader's limit accepts.
        w.U16((ushort)Math.Min(MaxLines, Lines.Count));
        foreach (var line in Lines.Take(MaxLines))
            w.I64(line.At.ToUnixTimeMilliseconds()).String(line.Where, MaxWhereChars).String(line.Text, MaxTextChars);
    }

    internal static StaffChatLog Read(ref PacketReader r)
    {
        var target = r.ReadString(20);
        var more = r.ReadBool();
        var count = r.ReadU16();
        // The count is checked before it sizes the list, so a bad count fails before any
        // allocation.
        if (count > MaxLines) throw new ProtocolException("Too many chat lines.");
        var lines = new List<ChatLogLine>(count);
        for (var i = 0; i < count; i++)
            lines.Add(new ChatLogLine(DateTimeOffset.FromUnixTimeMilliseconds(r.ReadI64()),
                r.ReadString(MaxWhereChars), r.ReadString(MaxTextChars)));
        return new StaffChatLog(target, more, lines);
    }

    /// <summary>
    /// Without this override, a record would compare the Lines reference. This compares the lines
    /// in order.
    /// </summary>
    public bool Equals(StaffChatLog? o) =>
        o is not null && Target == o.Target && More == o.More && Lines.SequenceEqual(o.Lines);

    /// <summary>
    /// Only Target and the line count feed the hash, so logs that are equal always hash alike.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Target, Lines.Count);
}

/// <summary>One case node: a name, how far it is from the open name, and what the data says about it.</summary>
public readonly record struct CaseNode(string Name, byte Depth, bool Banned, bool Online, bool Staff);

/// <summary>A shared link between two nodes, by index.</summary>
public readonly record struct CaseLink(ushort A, ushort B, CaseLinkKind Kind);

/// <summary>A name traced through the shared data: who links to it, what it shows.</summary>
public sealed record StaffCase(string Name, IReadOnlyList<CaseNode> Nodes, IReadOnlyList<CaseLink> Links,
                               IReadOnlyList<string> Evidence, IReadOnlyList<string> Timeline,
                               string Account, IReadOnlyList<string> Chat) : IServerMessage
{
    public const int MaxNodes = 50;
    public const int MaxLinks = 300;
    public const int MaxLines = 24;
    public const int MaxLineChars = 160;

    public MessageType Type => MessageType.StaffCase;

    public void WriteBody(PacketWriter w)
    {
        w.String(Name, 20);
        w.U16((ushort)Nodes.Count);
        foreach (var n in Nodes)
            w.String(n.Name, 20).U8(n.Depth)
             .U8((byte)((n.Banned ? 1 : 0) | (n.Online ? 2 : 0) | (n.Staff ? 4 : 0)));
        w.U16((ushort)Links.Count);
        foreach (var l in Links) w.U16(l.A).U16(l.B).U8((byte)l.Kind);
        // Evidence goes before Timeline, matching the two ReadLines calls in Read.
        foreach (var group in new[] { Evidence, Timeline }) Lines(w, group);
        w.String(Account, MaxLineChars);
        Lines(w, Chat);
    }

    static void Lines(PacketWriter w, IReadOnlyList<string> lines)
    {
        w.U16((ushort)lines.Count);
        foreach (var l in lines) w.String(l, MaxLineChars);
    }

    static List<string> ReadLines(ref PacketReader r)
    {
        var n = r.ReadU16();
        if (n > MaxLines) throw new ProtocolException("Too many case lines.");
        var lines = new List<string>(n);
        for (var i = 0; i < n; i++) lines.Add(r.ReadString(MaxLineChars));
        return lines;
    }

    internal static StaffCase Read(ref PacketReader r)
    {
        var name = r.ReadString(20);
        var count = r.ReadU16();
        // An empty web is rejected along with an oversized one, so every case has at least one
        // node.
        if (count > MaxNodes || count == 0) throw new ProtocolException("Bad case web.");
        var nodes = new List<CaseNode>(count);
        for (var i = 0; i < count; i++)
        {
            var n = r.ReadString(20);
            var depth = r.ReadU8();
            var flags = r.ReadU8();
            // Any value above 7 sets a bit that no flag uses.
            if (flags > 0b111) throw new ProtocolException("Bad case node.");
            nodes.Add(new CaseNode(n, depth, (flags & 1) != 0, (flags & 2) != 0, (flags & 4) != 0));
        }
        var links = r.ReadU16();
        if (links > MaxLinks) throw new ProtocolException("Too many case links.");
        var edges = new List<CaseLink>(links);
        for (var i = 0; i < links; i++)
        {
            var a = r.ReadU16();
            var b = r.ReadU16();
            var kind = r.ReadU8();
            // Both ends must index a node already read and must differ from each other, and the
            // kind byte must be 0, 1 or 2.
            if (a >= count || b >= count || a == b || kind > 2) throw new ProtocolException("Bad case link.");
            edges.Add(new CaseLink(a, b, (CaseLinkKind)kind));
        }
        var evidence = ReadLines(ref r);
        var timeline = ReadLines(ref r);
        var account = r.ReadString(MaxLineChars);
        var chat = ReadLines(ref r);
        return new StaffCase(name, nodes, edges, evidence, timeline, account, chat);
    }

    /// <summary>
    /// Every list is compared by content in order, and Account is compared as a plain string.
    /// </summary>
    public bool Equals(StaffCase? o) =>
        o is not null && Name == o.Name && Nodes.SequenceEqual(o.Nodes) && Links.SequenceEqual(o.Links)
        && Evidence.SequenceEqual(o.Evidence) && Timeline.SequenceEqual(o.Timeline)
        && Account == o.Account && Chat.SequenceEqual(o.Chat);

    /// <summary>
    /// The hash uses only the name and the two counts, all of which match whenever Equals holds.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Name, Nodes.Count, Links.Count);
}

/// <summary>S→C: a restart countdown, in whole seconds.</summary>
public sealed record RestartSoon(ushort Seconds) : IServerMessage
{
    public MessageType Type => MessageType.RestartSoon;
    /// <summary>
    /// Seconds takes two bytes, so the longest countdown is 65535 seconds.
    /// </summary>
    public void WriteBody(PacketWriter w) => w.U16(Seconds);
    internal static RestartSoon Read(ref PacketReader r) => new(r.ReadU16());
}

/// <summary>C→S: recycle this much of a stack in your own pack.</summary>
public sealed record RecycleRequest(byte Slot, ushort Quantity) : IClientMessage
{
    public MessageType Type => MessageType.RecycleRequest;
    /// <summary>
    /// The slot is one byte and the quantity two, read back in the same order.
    /// </summary>
    public void WriteBody(PacketWriter w) => w.U8(Slot).U16(Quantity);
    internal static RecycleRequest Read(ref PacketReader r) => new(r.ReadU8(), r.ReadU16());
}
