/*
 * Defines errand and progress messages: two client requests with no payload, a server Laurel
 * total, and the errand card. The card holds two item requirements, a done flag, a countdown and a
 * Laurel byte. Bodies are written and read field by field in matching order.
 */
namespace Talvizo.Core.Protocol;

/// <summary>Client → server: hand in today's errand. No payload.</summary>
public sealed record ErrandHandInRequest : IClientMessage
{
    public MessageType Type => MessageType.ErrandHandInRequest;
    /// <summary>
    /// The body is empty and Read consumes nothing, so the message type alone is the request.
    /// </summary>
    public void WriteBody(PacketWriter w) { }
    internal static ErrandHandInRequest Read(ref PacketReader r) => new();
}

/// <summary>Client → server: ask for the mover's progress. No payload.</summary>
public sealed record ProgressRequest : IClientMessage
{
    public MessageType Type => MessageType.ProgressRequest;
    public void WriteBody(PacketWriter w) { }
    internal static ProgressRequest Read(ref PacketReader r) => new();
}

/// <summary>Server → mover: the current Laurel total.</summary>
public sealed record LaurelBalance(uint Laurels) : IServerMessage
{
    public MessageType Type => MessageType.LaurelBalance;
    public void WriteBody(PacketWriter w) => w.U32(Laurels);
    /// <summary>
    /// The total travels as a full 32-bit value with no range check.
    /// </summary>
    internal static LaurelBalance Read(ref PacketReader r) => new(r.ReadU32());
}

/// <summary>Server → mover: the errand card (today's two required items and progress).</summary>
public sealed record ErrandInfo(string ItemA, ushort QuantityA, string ItemB, ushort QuantityB,
    bool Done, uint SecondsUntilNext, byte Laurels) : IServerMessage
{
    public MessageType Type => MessageType.ErrandInfo;

    public void WriteBody(PacketWriter w) => w
        .String(ItemA, 48).U16(QuantityA)
        .String(ItemB, 48).U16(QuantityB)
        .Bool(Done).U32(SecondsUntilNext).U8(Laurels);

    internal static ErrandInfo Read(ref PacketReader r)
    {
        string a = r.ReadString(48);
        ushort qa = r.ReadU16();
        string b = r.ReadString(48);
        ushort qb = r.ReadU16();
        // C# evaluates arguments left to right, so Done, SecondsUntilNext and Laurels are read in
        // the order they were written.
        var message = new ErrandInfo(a, qa, b, qb, r.ReadBool(), r.ReadU32(), r.ReadU8());
        // Checked after construction: both ids must pass the chunk codec check, both quantities
        // must be nonzero, and the countdown must be at most 86400 seconds, one day.
        if (!World.ChunkCodec.IsValidId(a) || !World.ChunkCodec.IsValidId(b) || qa is 0 || qb is 0
         || message.SecondsUntilNext > 86400u)
            throw new ProtocolException("Invalid errand.");
        return message;
    }
}
