/*
 * Defines wire messages for a surgery minigame and a snowball event. Each message writes its
 * fields in a fixed order through PacketWriter and reads them back in that same order through
 * PacketReader. Client requests implement IClientMessage, the snowball event implements
 * IServerMessage, and each reports its MessageType. SurgeryReadings packs patient state into
 * bytes, a ushort and bools, and its Read rejects out-of-range values with ProtocolException.
 */
namespace Talvizo.Core.Protocol;

public readonly record struct SurgeryReadings(byte Pulse, byte Bleeding, byte Pain,
                                     byte Awake, ushort Temperature, bool Dirty,
                                     byte Bones, byte Burns, byte Frozen, bool Venom,
                                     bool Hook, byte StitchesNeeded, byte Stitches,
                                     byte Cuts = 0)
{
    /// <summary>
    /// Each value is cast to the record's narrower field type here; range checks happen only when
    /// the readings are read back.
    /// </summary>
    public static SurgeryReadings Of(Items.PatientState s) => new((byte)s.Pulse,
        (byte)s.Bleeding, (byte)s.Pain, (byte)s.Awake, (ushort)s.Temperature, s.Dirty,
        (byte)s.Bones, (byte)s.Burns, (byte)s.Frozen, s.Venom, s.Hook,
        (byte)s.StitchesNeeded, (byte)s.Stitches, (byte)s.Cuts);

    /// <summary>
    /// The field order here must match the constructor order used in Read, or every later field is
    /// misread.
    /// </summary>
    internal void Write(PacketWriter w) => w.U8(Pulse).U8(Bleeding).U8(Pain).U8(Awake)
        .U16(Temperature).Bool(Dirty).U8(Bones).U8(Burns).U8(Frozen).Bool(Venom)
        .Bool(Hook).U8(StitchesNeeded).U8(Stitches).U8(Cuts);

    internal static SurgeryReadings Read(ref PacketReader r)
    {
        // C# evaluates arguments left to right, so the reads happen in constructor-parameter
        // order, mirroring Write.
        var s = new SurgeryReadings(r.ReadU8(), r.ReadU8(), r.ReadU8(), r.ReadU8(),
            r.ReadU16(), r.ReadBool(), r.ReadU8(), r.ReadU8(), r.ReadU8(), r.ReadBool(),
            r.ReadBool(), r.ReadU8(), r.ReadU8(), r.ReadU8());
        // Bounds are inclusive: Awake must be 1 or 2, and Temperature 300 to 450, so 299 throws
        // and 450 passes. The bool fields are not checked.
        if (s.Pulse > 3 || s.Bleeding > 3 || s.Pain > 3 || s.Awake is < 1 or > 2
            || s.Temperature is < 300 or > 450 || s.Bones > 9 || s.Burns > 9 || s.Frozen > 9
            || s.StitchesNeeded > 9 || s.Stitches > 9 || s.Cuts > 9)
            throw new ProtocolException("Surgery readings out of range.");
        return s;
    }
}

/// Start surgery on a patient.
public sealed record SurgeryStart(uint PatientId) : IClientMessage
{
    public MessageType Type => MessageType.SurgeryStart;

    public void WriteBody(PacketWriter w) => w.U32(PatientId);
    internal static SurgeryStart Read(ref PacketReader r) => new(r.ReadU32());
}

/// Apply a surgery tool to the patient.
public sealed record SurgeryUseTool(Items.SurgeryTool Tool) : IClientMessage
{
    public MessageType Type => MessageType.SurgeryUseTool;

    public void WriteBody(PacketWriter w) => w.U8((byte)Tool);
    internal static SurgeryUseTool Read(ref PacketReader r)
    {
        var raw = r.ReadU8();
        // Undefined tool values are rejected before the cast value is stored, so an unknown byte
        // such as one past the last enum member throws.
        if (!Enum.IsDefined((Items.SurgeryTool)raw)) throw new ProtocolException($"Unknown surgery tool {raw}.");
        return new SurgeryUseTool((Items.SurgeryTool)raw);
    }
}

/// Practice surgery at a position.
public sealed record SurgeryPractice(ushort X, ushort Y) : IClientMessage
{
    public MessageType Type => MessageType.SurgeryPractice;

    public void WriteBody(PacketWriter w) => w.U16(X).U16(Y);
    internal static SurgeryPractice Read(ref PacketReader r) => new(r.ReadU16(), r.ReadU16());
}

/// Stop the surgery.
public sealed record SurgeryGiveUp : IClientMessage
{
    public MessageType Type => MessageType.SurgeryGiveUp;

    /// <summary>
    /// The message has no body and is identified by its type alone.
    /// </summary>
    public void WriteBody(PacketWriter w) { }
    internal static SurgeryGiveUp Read(ref PacketReader r) => new();
}

/// A snowball thrown by a player, with the player it hit.
public sealed record SnowballThrown(uint FromPlayerId, float ToX, float ToY, uint HitPlayerId) : IServerMessage
{
    public MessageType Type => MessageType.SnowballThrown;

    /// <summary>
    /// Read consumes the same four fields in the same order.
    /// </summary>
    public void WriteBody(PacketWriter w) => w.U32(FromPlayerId).F32(ToX).F32(ToY).U32(HitPlayerId);
    internal static SnowballThrown Read(ref PacketReader r) => new(r.ReadU32(), r.ReadF32(), r.ReadF32(), r.ReadU32());
}
