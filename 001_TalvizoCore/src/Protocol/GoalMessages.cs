/*
 * Defines message records for weekly goal progress, staff console commands, system notices, world
 * transfers, freezes, world events and path requests. Each message reports its MessageType and has
 * a WriteBody and an internal static Read for its wire format. Read takes fields in exactly the
 * order WriteBody writes them. Read throws ProtocolException for unknown enum values and for the
 * range checks some messages make.
 */
using Talvizo.Core.Auth;
using Talvizo.Core.Items;
using Talvizo.Core.World;

namespace Talvizo.Core.Protocol;

// One goal on the wire.
public readonly record struct WireGoal(
    GoalKind Kind, string Id, Stat Stat, uint Count, uint Target, byte Laurels, bool Claimed);

// The player's goals plus when their week rolls over.
public sealed record GoalProgress(uint SecondsUntilWeekReset, IReadOnlyList<WireGoal> Goals) : IServerMessage
{
    public MessageType Type => MessageType.GoalProgress;

    public void WriteBody(PacketWriter w)
    {
        // The goal count goes out as one byte ahead of the goals, so Read knows how many records
        // follow.
        w.U32(SecondsUntilWeekReset).U8((byte)Goals.Count);
        foreach (var goal in Goals)
            w.U8((byte)goal.Kind).String(goal.Id, 32).U8((byte)goal.Stat)
             .U32(goal.Count).U32(goal.Target).U8(goal.Laurels).Bool(goal.Claimed);
    }

    internal static new GoalProgress Read(ref PacketReader r)
    {
        var weekReset = r.ReadU32();
        var n = r.ReadU8();
        // 604800 is the number of seconds in seven days, so a reset time longer than one week is
        // rejected, as is a list of more than 32 goals.
        if (n > 32 || weekReset > 604800u)
            throw new ProtocolException("Invalid goal progress.");
        var goals = new List<WireGoal>(n);
        for (var i = 0; i < n; i++)
        {
            var kind = r.ReadU8();
            var id = r.ReadString(32);
            var stat = r.ReadU8();
            // C# evaluates the constructor arguments left to right, so Count, Target, Laurels and
            // Claimed are read in the order WriteBody wrote them.
            var goal = new WireGoal((GoalKind)kind, id, (Stat)stat, r.ReadU32(), r.ReadU32(), r.ReadU8(),
                r.ReadBool());
            // The checks run only after the whole goal has been read, so a bad goal rejects the
            // entire message. A zero Target or an empty id counts as invalid.
            if (!Enum.IsDefined(goal.Kind) || !Enum.IsDefined(goal.Stat) || goal.Target == 0
                || id.Length == 0) throw new ProtocolException("Invalid goal.");
            goals.Add(goal);
        }
        return new GoalProgress(weekReset, goals);
    }

    /// <summary>
    /// Goals are compared element by element because the record's generated equality would compare
    /// the list references. WireGoal is a record struct, so each element is compared by value.
    /// </summary>
    public bool Equals(GoalProgress? other) =>
        other is not null && SecondsUntilWeekReset == other.SecondsUntilWeekReset
        && Goals.SequenceEqual(other.Goals);

    /// <summary>
    /// Only the count is hashed, which stays consistent with Equals: two equal messages have lists
    /// of the same length, although unequal lists of, say, three goals each will collide.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(SecondsUntilWeekReset, Goals.Count);
}

// A staff member's console command.
public sealed record StaffCommandRequest(
    StaffCommand Command, string Target, uint Number, string Text) : IClientMessage
{
    public MessageType Type => MessageType.StaffCommandRequest;
    /// <summary>
    /// Target is limited to 20 characters and Text to MaxTextChars (200).
    /// </summary>
    public void WriteBody(PacketWriter w) =>
        w.U8((byte)Command).String(Target, 20).U32(Number).String(Text, MaxTextChars);

    internal static new StaffCommandRequest Read(ref PacketReader r)
    {
        var command = r.ReadU8();
        if (!Enum.IsDefined((StaffCommand)command))
            throw new ProtocolException($"Unknown staff command {command}.");
        // Only the command byte is validated. The target, number and text are taken as read.
        return new StaffCommandRequest((StaffCommand)command, r.ReadString(20), r.ReadU32(),
            r.ReadString(MaxTextChars));
    }

    public const int MaxTextChars = 200;
}

// A typed line in a channel that is not chat: a command reply, a console notice, a server announcement.
public sealed record SystemMessage(SystemMessageKind Kind, string Text) : IServerMessage
{
    public const int MaxChars = 400;

    public MessageType Type => MessageType.SystemMessage;
    public void WriteBody(PacketWriter w) => w.U8((byte)Kind).String(Text, MaxChars);

    internal static new SystemMessage Read(ref PacketReader r)
    {
        var kind = r.ReadU8();
        if (!Enum.IsDefined((SystemMessageKind)kind))
            throw new ProtocolException($"Unknown system message kind {kind}.");
        return new SystemMessage((SystemMessageKind)kind, r.ReadString(MaxChars));
    }
}

// Moves the player to another world.
public sealed record WorldTransfer(string WorldName) : IServerMessage
{
    public MessageType Type => MessageType.WorldTransfer;
    public void WriteBody(PacketWriter w) => w.String(WorldName, 24);

    internal static new WorldTransfer Read(ref PacketReader r)
    {
        var name = r.ReadString(24);
        // The name must already be in normalized form. A name that fails to normalize, or
        // normalizes to a different string, is rejected.
        if (WorldNames.Normalize(name) is not { } normalized || normalized != name)
            throw new ProtocolException($"Invalid world name '{name}'.");
        return new WorldTransfer(name);
    }
}

// Tells the client the player is frozen for a number of seconds.
public sealed record PlayerFrozen(ushort Seconds) : IServerMessage
{
    public MessageType Type => MessageType.PlayerFrozen;
    public void WriteBody(PacketWriter w) => w.U16(Seconds);
    /// <summary>
    /// No range check is made, so any value from 0 to 65535 seconds is accepted.
    /// </summary>
    internal static new PlayerFrozen Read(ref PacketReader r) => new(r.ReadU16());
}

// Server-wide event state change, carried as kind + remaining seconds.
public sealed record WorldEventState(WorldEventKind Kind, ushort SecondsLeft) : IServerMessage
{
    public MessageType Type => MessageType.WorldEventState;
    public void WriteBody(PacketWriter w) => w.U8((byte)Kind).U16(SecondsLeft);

    internal static new WorldEventState Read(ref PacketReader r)
    {
        var kind = r.ReadU8();
        if (!Enum.IsDefined((WorldEventKind)kind))
            throw new ProtocolException($"Unknown world event {kind}.");
        // Only the kind is checked. SecondsLeft may be any 16-bit value.
        return new WorldEventState((WorldEventKind)kind, r.ReadU16());
    }
}

// Asks the server for its paths.
public sealed record PathsRequest : IClientMessage
{
    public MessageType Type => MessageType.PathsRequest;
    public void WriteBody(PacketWriter w) { }
    /// <summary>
    /// The body is empty, so Read consumes no bytes.
    /// </summary>
    internal static PathsRequest Read(ref PacketReader r) => new();
}
