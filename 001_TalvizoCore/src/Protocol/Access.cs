namespace Talvizo.Core.Protocol;

/// <summary>
/// Server -> client: the world's access list - the players who've been granted entry,
/// each by id. `Owner` is the id of whoever may change the list, and defaults to 0.
/// Two lists are equal when they hold the same ids in the same order and the same owner.
/// </summary>
public sealed record WorldAccess(IReadOnlyList<uint> PlayerIds, uint Owner = 0) : IServerMessage {
    /// <summary>Two bytes of count, so 65535 would be the only real ceiling; a world is nowhere near that many.</summary>
    public const int MaxPlayers = 256;

    public MessageType Type => MessageType.WorldAccess;

    public void WriteBody(PacketWriter w) {
        // The count goes out as two bytes, so a list past 65535 ids would wrap; a reader rejects
        // anything above MaxPlayers.
        w.U16((ushort)PlayerIds.Count);
        foreach (uint id in PlayerIds) w.U32(id);
        w.U32(Owner);
    }

    /// <summary>
    /// Fields come back in write order: count, that many ids, then the owner last.
    /// </summary>
    internal static WorldAccess Read(ref PacketReader r) {
        int count = r.ReadU16();
        // Checked before allocating, so a bad count fails at once rather than sizing a list from
        // untrusted input.
        if (count > MaxPlayers) throw new ProtocolException("Too many players with access.");
        var ids = new List<uint>(count);
        for (int i = 0; i < count; i++) ids.Add(r.ReadU32());
        return new WorldAccess(ids, r.ReadU32());
    }

    /// <summary>
    /// Records compare lists by reference, so this compares ids element by element and in order.
    /// </summary>
    public bool Equals(WorldAccess? other) =>
        other is not null && PlayerIds.SequenceEqual(other.PlayerIds) && Owner == other.Owner;

    /// <summary>
    /// Hashes only the count, which stays consistent with Equals since equal lists have equal
    /// counts.
    /// </summary>
    public override int GetHashCode() => PlayerIds.Count;
}

/// <summary>
/// Server -> client: someone was granted access to a world - the world's name, its owner's
/// name and the name of the player granted.
/// </summary>
public sealed record LockAccessGranted(string World, string OwnerName, string MemberName) : IServerMessage {
    public MessageType Type => MessageType.LockAccessGranted;

    /// <summary>
    /// Field widths 24, 20 and 20 must match the reads below, in the same order.
    /// </summary>
    public void WriteBody(PacketWriter w) => w.String(World, 24).String(OwnerName, 20).String(MemberName, 20);

    internal static LockAccessGranted Read(ref PacketReader r) => new(r.ReadString(24), r.ReadString(20), r.ReadString(20));
}
