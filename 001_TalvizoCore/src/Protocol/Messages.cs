/*
 * Defines the records that travel between client and server: rejection notices, movement input,
 * world join results, and player spawn and despawn. Each record reports its MessageType, writes
 * its body with a chained PacketWriter, and rebuilds itself in a static Read that consumes fields
 * in exactly the order WriteBody emitted them. Read checks counts, bit patterns, enum values and
 * item ids, and throws ProtocolException on malformed input. PlayerSpawned hands its worn items to
 * WireLook and its role byte to WireRole, which hold the encoding and validation for those fields.
 */
using Talvizo.Core.Auth;
using Talvizo.Core.Simulation;
using Talvizo.Core.World;

namespace Talvizo.Core.Protocol;

// ---- Errors & notices ----------------------------------------------------------
public sealed record ActionRejected(uint RequestSequence, RejectReason Reason) : IServerMessage
{
    public MessageType Type => MessageType.ActionRejected;
    /// <summary>
    /// The sequence number is written first and the reason second, and Read consumes them in that
    /// order.
    /// </summary>
    public void WriteBody(PacketWriter w) => w.U32(RequestSequence).Enum(Reason);
    internal static ActionRejected Read(ref PacketReader r)
        => new(r.ReadU32(), r.ReadEnum<RejectReason>());
}

public sealed record ServerNotice(NoticeCode Code, string Text) : IServerMessage
{
    public MessageType Type => MessageType.ServerNotice;
    /// <summary>
    /// Read passes the same MaxNoticeChars limit, so both sides use one bound for the text.
    /// </summary>
    public void WriteBody(PacketWriter w) => w.Enum(Code).String(Text, ProtocolConstants.MaxNoticeChars);
    internal static ServerNotice Read(ref PacketReader r)
        => new(r.ReadEnum<NoticeCode>(), r.ReadString(ProtocolConstants.MaxNoticeChars));
}

// ---- Movement ------------------------------------------------------------------
public sealed record MoveInput(uint FirstSequence, IReadOnlyList<InputBits> Inputs) : IClientMessage
{
    public MessageType Type => MessageType.MoveInput;

    public void WriteBody(PacketWriter w)
    {
        // An empty list is rejected, and the upper bound keeps the count within the single byte
        // written next.
        if (Inputs.Count is < 1 or > ProtocolConstants.MaxInputsPerMessage)
            throw new ArgumentException($"1..{ProtocolConstants.MaxInputsPerMessage} inputs per message.");
        w.U32(FirstSequence).U8((byte)Inputs.Count);
        foreach (InputBits bits in Inputs) w.U8((byte)bits);
    }

    internal static MoveInput Read(ref PacketReader r)
    {
        uint first = r.ReadU32();
        int count = r.ReadU8();
        if (count is < 1 or > ProtocolConstants.MaxInputsPerMessage)
            throw new ProtocolException($"MoveInput carries {count} inputs (1..{ProtocolConstants.MaxInputsPerMessage}).");

        var list = new InputBits[count];
        for (int i = 0; i < count; i++)
        {
            byte bits = r.ReadU8();
            // Only the low four bits may be set. For example, 0x0F passes, while 0x13 fails
            // because 0x10 is set.
            if ((bits & ~0x0F) != 0)                       // only the four defined bits
                throw new ProtocolException($"Unknown input bits 0x{bits:X2}.");
            list[i] = (InputBits)bits;
        }
        return new MoveInput(first, list);
    }

    /// <summary>
    /// A record's generated equality would compare the list by reference. This override compares
    /// its contents instead.
    /// </summary>
    public bool Equals(MoveInput? other) => other is not null
        && FirstSequence == other.FirstSequence && Inputs.SequenceEqual(other.Inputs);
    /// <summary>
    /// Hashing only the count keeps equal messages hashing equally, because equal sequences have
    /// equal lengths.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(FirstSequence, Inputs.Count);
}

// ---- World & players -----------------------------------------------------------
public sealed record JoinWorldResult(
    JoinStatus Status, string WorldName,
    ushort Width, ushort Height, ushort SpawnX, ushort SpawnY,
    uint YourPlayerId) : IServerMessage
{
    public MessageType Type => MessageType.JoinWorldResult;

    /// <summary>
    /// The name is capped at 24, and the four 16-bit fields then follow in the order Width, Height,
    /// SpawnX, SpawnY. Read must keep the same order.
    /// </summary>
    public void WriteBody(PacketWriter w) => w.Enum(Status).String(WorldName, 24)
        .U16(Width).U16(Height).U16(SpawnX).U16(SpawnY).U32(YourPlayerId);
    internal static JoinWorldResult Read(ref PacketReader r) => new(r.ReadEnum<JoinStatus>(), r.ReadString(24),
        r.ReadU16(), r.ReadU16(), r.ReadU16(), r.ReadU16(), r.ReadU32());

    /// <summary>A body whose only meaningful field is <paramref name="status"/>; the other fields
    /// are empty filler.</summary>
    public static JoinWorldResult Failed(JoinStatus status) => new(status, "", 0, 0, 0, 0, 0);
}

public sealed record PlayerSpawned(uint PlayerId, string DisplayName, IReadOnlyList<string> Look,
    StaffRole Role = StaffRole.Player) : IServerMessage
{
    // Look-less overload: nothing worn and the player role.
    public PlayerSpawned(uint playerId, string displayName) : this(playerId, displayName, [], StaffRole.Player) { }

    public MessageType Type => MessageType.PlayerSpawned;
    public void WriteBody(PacketWriter w)
    {
        // The wire order is id, name (at most 20), look, then a single role byte. Read mirrors it
        // by using WireLook and WireRole.
        w.U32(PlayerId).String(DisplayName, 20);
        WireLook.Write(w, Look);
        w.U8((byte)Role);
    }
    internal static PlayerSpawned Read(ref PacketReader r)
        => new(r.ReadU32(), r.ReadString(20), WireLook.Read(ref r), WireRole.Read(ref r));
    /// <summary>
    /// The look is compared item by item, for the same reason as in MoveInput.
    /// </summary>
    public bool Equals(PlayerSpawned? o) => o is not null && PlayerId == o.PlayerId
        && DisplayName == o.DisplayName && Look.SequenceEqual(o.Look) && Role == o.Role;
    public override int GetHashCode() => HashCode.Combine(PlayerId, DisplayName, Look.Count, Role);
}

/// <summary>The one byte a <see cref="StaffRole"/> costs on the wire.</summary>
public static class WireRole
{
    public static StaffRole Read(ref PacketReader r)
    {
        byte b = r.ReadU8();
        // Enum.IsDefined rejects any byte that names no StaffRole member.
        if (!Enum.IsDefined((StaffRole)b)) throw new ProtocolException($"Unknown role {b}.");
        return (StaffRole)b;
    }
}

/// <summary>The worn items of a player on the wire. Item ids are validated by the same rule
/// as the ids a chunk may hold.</summary>
public static class WireLook
{
    public const int MaxItems = 10;

    public static void Write(PacketWriter w, IReadOnlyList<string> look)
    {
        // The item count goes out as one byte ahead of the ids, and each id is bounded at 48 to
        // match Read.
        w.U8((byte)look.Count);
        foreach (string item in look) w.String(item, 48);
    }
    public static IReadOnlyList<string> Read(ref PacketReader r)
    {
        int n = r.ReadU8();
        // The count byte ranges from 0 to 255. Anything above MaxItems is refused before the list
        // is allocated, and zero yields an empty look.
        if (n > MaxItems) throw new ProtocolException($"Too many worn items ({n}).");
        var list = new List<string>(n);
        for (int i = 0; i < n; i++)
        {
            // The duplicate check scans the list linearly, which is cheap because at most ten ids
            // are held.
            string id = r.ReadString(48);
            // Not a cosmetic tag but an id the client will draw; an unknown one is the client's
            // business, a malformed or repeated one is a protocol error.
            if (!ChunkCodec.IsValidId(id) || list.Contains(id)) throw new ProtocolException($"Invalid worn item '{id}'.");
            list.Add(id);
        }
        return list;
    }
}

public sealed record PlayerDespawned(uint PlayerId) : IServerMessage
{
    public MessageType Type => MessageType.PlayerDespawned;
    /// <summary>
    /// The body is just the four-byte player id.
    /// </summary>
    public void WriteBody(PacketWriter w) => w.U32(PlayerId);
    internal static PlayerDespawned Read(ref PacketReader r) => new(r.ReadU32());
}
