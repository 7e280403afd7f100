/*
 * Server messages for surgery screens, monitors, checkpoints and seasons. Each record writes its
 * body by chaining PacketWriter calls, and its static Read takes the same fields back in the same
 * order, so any change to one side must be made to the other. Enum bytes and readings outside
 * their range are rejected with ProtocolException.
 */
using Talvizo.Core.Items;

namespace Talvizo.Core.Protocol;

public sealed record SurgeryShown(
    string Patient, SurgeryCase Case, ushort Step, SurgeryReadings Readings,
    string Story, string Result, SurgeryOutcome Outcome, bool Practice = false) : IServerMessage
{
    /// <summary>
    /// Shared length limit for all free-text fields, including the patient view's result, so writer
    /// and reader always agree.
    /// </summary>
    public const int MaxText = 200;            // story, result, patient result
    public MessageType Type => MessageType.SurgeryShown;

    public void WriteBody(PacketWriter w)
    {
        // The limit of 20 must match the one Read passes for the patient name.
        w.String(Patient, 20).U8((byte)Case).U16(Step);
        Readings.Write(w);
        w.String(Story, MaxText).String(Result, MaxText).U8((byte)Outcome).Bool(Practice);
    }

    internal static SurgeryShown Read(ref PacketReader r)
    {
        var patient = r.ReadString(20);
        var kind = r.ReadU8();
        // Checked before casting, because casting any byte to the enum succeeds even when it names
        // no member.
        if (!Enum.IsDefined((SurgeryCase)kind)) throw new ProtocolException($"Unknown surgery case {kind}.");
        var step = r.ReadU16();
        // Readings reads its own fields at this point, in the position where WriteBody called
        // Readings.Write.
        var readings = SurgeryReadings.Read(ref r);
        var story = r.ReadString(MaxText);
        var result = r.ReadString(MaxText);
        var outcome = r.ReadU8();
        if (!Enum.IsDefined((SurgeryOutcome)outcome)) throw new ProtocolException($"Unknown surgery outcome {outcome}.");
        var practice = r.ReadBool();
        return new SurgeryShown(patient, (SurgeryCase)kind, step, readings, story, result,
            (SurgeryOutcome)outcome, practice);
    }
}

public sealed record SurgeryPatientShown(string Surgeon, byte Pulse, byte Pain, string Result,
    SurgeryOutcome Outcome) : IServerMessage
{
    public MessageType Type => MessageType.SurgeryPatientShown;
    public void WriteBody(PacketWriter w) => w.String(Surgeon, 20).U8(Pulse).U8(Pain)
        .String(Result, SurgeryShown.MaxText).U8((byte)Outcome);

    internal static SurgeryPatientShown Read(ref PacketReader r)
    {
        var surgeon = r.ReadString(20);
        byte pulse = r.ReadU8(), pain = r.ReadU8();
        var result = r.ReadString(SurgeryShown.MaxText);
        var outcome = r.ReadU8();
        // Pulse and pain must be 0 to 3; checked only after every field has been consumed.
        if (pulse > 3 || pain > 3 || !Enum.IsDefined((SurgeryOutcome)outcome)) throw new ProtocolException("Bad surgery patient reading.");
        return new SurgeryPatientShown(surgeon, pulse, pain, result, (SurgeryOutcome)outcome);
    }
}

public sealed record MonitorShown(ushort X, ushort Y, bool Online) : IServerMessage
{
    public MessageType Type => MessageType.MonitorShown;
    public void WriteBody(PacketWriter w) => w.U16(X).U16(Y).Bool(Online);
    /// <summary>
    /// C# evaluates arguments left to right, so X is read before Y, matching WriteBody.
    /// </summary>
    internal static MonitorShown Read(ref PacketReader r) => new(r.ReadU16(), r.ReadU16(), r.ReadBool());
}

public sealed record CheckpointReached(ushort X, ushort Y) : IServerMessage
{
    public MessageType Type => MessageType.CheckpointReached;
    public void WriteBody(PacketWriter w) => w.U16(X).U16(Y);
    internal static CheckpointReached Read(ref PacketReader r) => new(r.ReadU16(), r.ReadU16());
}

public sealed record Season(SeasonKind Kind) : IServerMessage
{
    public MessageType Type => MessageType.Season;
    public void WriteBody(PacketWriter w) => w.U8((byte)Kind);
    internal static Season Read(ref PacketReader r)
    {
        var kind = r.ReadU8();
        if (!Enum.IsDefined((SeasonKind)kind)) throw new ProtocolException($"Unknown season {kind}.");
        return new Season((SeasonKind)kind);
    }
}
