/*
 * Defines the messages a client sends to enter or leave a world, and the server's snapshot of
 * every player in the recipient's world. Each type writes its fields through PacketWriter and
 * reads them back in the same order with PacketReader. The join request uses one character limit
 * for its name on both sides. Snapshot reading rejects oversized player counts and invalid flag
 * combinations with ProtocolException, and snapshot equality compares the entry list element by
 * element.
 */
namespace Talvizo.Core.Protocol;

/// <summary>C2S. Enter (or move to) a world.</summary>
public sealed record JoinWorldRequest(string WorldName) : IClientMessage
{
    public MessageType Type => MessageType.JoinWorldRequest;
    /// <summary>
    /// Read passes the same MaxWorldNameInputChars limit, so both sides use one bound for the name.
    /// </summary>
    public void WriteBody(PacketWriter w) => w.String(WorldName, ProtocolConstants.MaxWorldNameInputChars);
    internal static JoinWorldRequest Read(ref PacketReader r) => new(r.ReadString(ProtocolConstants.MaxWorldNameInputChars));
}

/// <summary>C2S. Step back out to the menu.</summary>
public sealed record LeaveWorldRequest : IClientMessage
{
    public MessageType Type => MessageType.LeaveWorldRequest;
    /// <summary>
    /// The body is empty because the message type alone carries the request, so Read consumes no
    /// bytes.
    /// </summary>
    public void WriteBody(PacketWriter w) { }
    internal static LeaveWorldRequest Read(ref PacketReader r) => new();
}

/// <summary>
/// One player inside a snapshot.
/// </summary>
public readonly record struct PlayerSnapshotEntry(
    uint PlayerId,
    float X,
    float Y,
    float Vx,
    float Vy,
    float KnockbackX,
    PlayerFlags Flags,
    byte TeleportEpoch);

/// <summary>
/// S2C. State of everyone in the world the recipient is currently in, stamped with simulation time.
/// </summary>
public sealed record PlayerSnapshot(uint ServerTick, uint AckInputSequence, IReadOnlyList<PlayerSnapshotEntry> Players)
    : IServerMessage
{
    public MessageType Type => MessageType.PlayerSnapshot;

    public void WriteBody(PacketWriter w)
    {
        // Read expects this exact order: tick, acknowledged input sequence, 16-bit entry count,
        // then each entry's fields in turn.
        w.U32(ServerTick).U32(AckInputSequence).U16((ushort)Players.Count);
        foreach (var p in Players)
        {
            w.U32(p.PlayerId)
             .F32(p.X).F32(p.Y).F32(p.Vx).F32(p.Vy).F32(p.KnockbackX)
             .U8((byte)p.Flags)
             .U8(p.TeleportEpoch);
        }
    }

    private const byte KnownFlags = 0xFF;

    internal static PlayerSnapshot Read(ref PacketReader r)
    {
        var tick = r.ReadU32();
        var ack = r.ReadU32();
        var count = r.ReadU16();
        // The count is checked before the array is allocated, so a count above
        // MaxPlayersPerSnapshot throws without allocating, while a count of zero yields an empty
        // player list.
        if (count > ProtocolConstants.MaxPlayersPerSnapshot)
        {
            throw new ProtocolException($"Snapshot lists {count} players.");
        }

        var players = new PlayerSnapshotEntry[count];
        for (var i = 0; i < count; i++)
        {
            var id = r.ReadU32();
            var x = r.ReadF32();
            var y = r.ReadF32();
            var vx = r.ReadF32();
            var vy = r.ReadF32();
            var kb = r.ReadF32();
            var flags = r.ReadU8();
            // A snapshot with both Sitting and Lying set is rejected as malformed,
            // not just one with bits outside KnownFlags.
            if ((flags & ~KnownFlags) != 0 || (flags & (int)(PlayerFlags.Sitting | PlayerFlags.Lying)) == (int)(PlayerFlags.Sitting | PlayerFlags.Lying))
            {
                throw new ProtocolException($"Unknown player flags 0x{flags:X2}.");
            }

            var epoch = r.ReadU8();
            players[i] = new PlayerSnapshotEntry(id, x, y, vx, vy, kb, (PlayerFlags)flags, epoch);
        }

        return new PlayerSnapshot(tick, ack, players);
    }

    public bool Equals(PlayerSnapshot? other)
        => other is not null
            && ServerTick == other.ServerTick
            && AckInputSequence == other.AckInputSequence
            && Players.SequenceEqual(other.Players);

    /// <summary>
    /// Uses only the list's count, since equal snapshots have element-wise equal lists of the same
    /// length.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(ServerTick, AckInputSequence, Players.Count);
}
