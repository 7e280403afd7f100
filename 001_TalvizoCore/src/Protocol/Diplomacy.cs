/*
 * Defines small social messages: a client busy flag and a client report of another player, plus
 * server echoes of another player's busy, typing and emote state. Each record's WriteBody emits
 * fields in the same order that its static Read consumes them, so the two must change together.
 * Read takes the reader by ref, so it advances past the body it decodes.
 */
namespace Talvizo.Core.Protocol;

/// <summary>Personal "busy" flag, purely social information.</summary>
public sealed record BusyState(bool Busy) : IClientMessage
{
    public MessageType Type => MessageType.BusyState;
    public void WriteBody(PacketWriter w) => w.Bool(Busy);
    internal static BusyState Read(ref PacketReader r) => new(r.ReadBool());
}

/// <summary>Echo of a nearby player's busy flag.</summary>
public sealed record PlayerBusy(uint PlayerId, bool Busy) : IServerMessage
{
    public MessageType Type => MessageType.PlayerBusy;

    /// <summary>
    /// Body layout is a 32-bit player id followed by one bool; PlayerTyping uses the identical
    /// layout.
    /// </summary>
    public void WriteBody(PacketWriter w) => w.U32(PlayerId).Bool(Busy);

    internal static PlayerBusy Read(ref PacketReader r) => new(r.ReadU32(), r.ReadBool());
}

/// <summary>"Is writing" echo of another player.</summary>
public sealed record PlayerTyping(uint PlayerId, bool Typing) : IServerMessage
{
    public MessageType Type => MessageType.PlayerTyping;

    public void WriteBody(PacketWriter w) => w.U32(PlayerId).Bool(Typing);

    internal static PlayerTyping Read(ref PacketReader r) => new(r.ReadU32(), r.ReadBool());
}

/// <summary>Social emote broadcast to local players.</summary>
public sealed record PlayerEmote(uint PlayerId, Emote Emote) : IServerMessage
{
    public MessageType Type => MessageType.PlayerEmote;

    public void WriteBody(PacketWriter w) => w.U32(PlayerId).U8((byte)Emote);

    internal static PlayerEmote Read(ref PacketReader r)
    {
        uint id = r.ReadU32();
        byte raw = r.ReadU8();
        // A byte matching no declared Emote member rejects the whole packet instead of yielding an
        // undefined enum value.
        if (!Enum.IsDefined<Emote>((Emote)raw)) throw new ProtocolException($"Unknown emote {raw}.");
        return new PlayerEmote(id, (Emote)raw);
    }
}

/// <summary>Report of another player with a reason.</summary>
public sealed record PlayerReportRequest(string Target, string Reason) : IClientMessage
{
    public MessageType Type => MessageType.PlayerReportRequest;
    public const int MaxReason = 200;
    /// <summary>
    /// Target is bounded by 20 and Reason by MaxReason; Read passes the same bounds, so changing
    /// one side requires changing the other.
    /// </summary>
    public void WriteBody(PacketWriter w) => w.String(Target, 20).String(Reason, MaxReason);
    internal static PlayerReportRequest Read(ref PacketReader r) => new(r.ReadString(20), r.ReadString(MaxReason));
}
