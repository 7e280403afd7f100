/*
 * Defines friend, trade and lock messages as records that serialize their own bodies with
 * PacketWriter and rebuild themselves through a static Read over a PacketReader. Each Read must
 * consume fields in exactly the order and widths its WriteBody emits them, or every later field
 * shifts. FriendsList is the one reader that checks its content after parsing.
 */
using Talvizo.Core.Auth;
using Talvizo.Core.World;

namespace Talvizo.Core.Protocol;

public sealed record FriendRespond(string Name, bool Accept) : IClientMessage
{
    public MessageType Type => MessageType.FriendRespond;
    /// <summary>
    /// Name is written with a width of 20, which Read must repeat, and Accept follows it.
    /// </summary>
    public void WriteBody(PacketWriter w) => w.String(Name, 20).Bool(Accept);
    internal static FriendRespond Read(ref PacketReader r) => new(r.ReadString(20), r.ReadBool());
}

public sealed record FriendRemove(string Name) : IClientMessage
{
    public MessageType Type => MessageType.FriendRemove;
    public void WriteBody(PacketWriter w) => w.String(Name, 20);
    internal static FriendRemove Read(ref PacketReader r) => new(r.ReadString(20));
}

public sealed record FriendsListRequest : IClientMessage
{
    public MessageType Type => MessageType.FriendsListRequest;
    /// <summary>
    /// The message type alone carries the request, so there is no body.
    /// </summary>
    public void WriteBody(PacketWriter w) { }
    internal static FriendsListRequest Read(ref PacketReader r) => new();
}

public sealed record SetLocationSharing(bool Share) : IClientMessage
{
    public MessageType Type => MessageType.SetLocationSharing;
    public void WriteBody(PacketWriter w) => w.Bool(Share);
    internal static SetLocationSharing Read(ref PacketReader r) => new(r.ReadBool());
}

/// <summary>
/// SeenMinutesAgo and Role fall back to uint.MaxValue and Player when not supplied.
/// </summary>
public readonly record struct WireFriend(string Name, FriendKind Kind, bool Online,
    string World, bool Hidden, uint SeenMinutesAgo = uint.MaxValue, StaffRole Role = StaffRole.Player);

public sealed record FriendsList(bool ShareMine, IReadOnlyList<WireFriend> Entries) : IServerMessage
{
    public const int MaxEntries = 140;

    public MessageType Type => MessageType.FriendsList;

    public void WriteBody(PacketWriter w)
    {
        // The entry count travels as a single byte, followed by each entry's fields in the order
        // Read takes them.
        w.Bool(ShareMine).U8((byte)Entries.Count);
        foreach (var f in Entries)
            w.String(f.Name, 20).U8((byte)f.Kind).Bool(f.Online)
             .String(f.World, 24).Bool(f.Hidden).U32(f.SeenMinutesAgo)
             .U8((byte)f.Role);
    }

    internal static FriendsList Read(ref PacketReader r)
    {
        bool mine = r.ReadBool();
        int n = r.ReadU8();
        // Checking the count before allocating keeps the list capacity at no more than 140.
        if (n > MaxEntries) throw new ProtocolException($"Too many friends ({n}).");
        var list = new List<WireFriend>(n);
        for (int i = 0; i < n; i++)
        {
            string name = r.ReadString(20);
            byte kind = r.ReadU8();
            // C# evaluates arguments left to right, so these reads follow the wire order.
            var f = new WireFriend(name, (FriendKind)kind, r.ReadBool(),
                r.ReadString(24), r.ReadBool(), r.ReadU32(), (StaffRole)r.ReadU8());
            // An entry is rejected if its kind or role is not a defined enum value or its name is
            // invalid. A non-empty world must already be in normalized form; an empty world is
            // allowed.
            if (!Enum.IsDefined(f.Kind) || !Enum.IsDefined(f.Role) || !AccountNames.IsValid(name) || (f.World.Length > 0 && WorldNames.Normalize(f.World) != f.World)) throw new ProtocolException("Invalid friend entry.");
            list.Add(f);
        }
        return new FriendsList(mine, list);
    }

    /// <summary>
    /// Entries are compared element by element in order rather than by list reference.
    /// </summary>
    public bool Equals(FriendsList? o) =>
        o is not null && ShareMine == o.ShareMine && Entries.SequenceEqual(o.Entries);
    /// <summary>
    /// Only the count is hashed, which stays consistent with Equals because equal lists have equal
    /// counts.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(ShareMine, Entries.Count);
}

public sealed record FriendRequestReceived(string Name) : IServerMessage
{
    public MessageType Type => MessageType.FriendRequestReceived;
    public void WriteBody(PacketWriter w) => w.String(Name, 20);
    internal static FriendRequestReceived Read(ref PacketReader r) => new(r.ReadString(20));
}

public sealed record LockConvert(byte Slot, bool Up) : IClientMessage
{
    public MessageType Type => MessageType.LockConvert;
    public void WriteBody(PacketWriter w) => w.U8(Slot).Bool(Up);
    internal static LockConvert Read(ref PacketReader r) => new(r.ReadU8(), r.ReadBool());
}

public sealed record TradeRequest(string Name) : IClientMessage
{
    public MessageType Type => MessageType.TradeRequest;
    public void WriteBody(PacketWriter w) => w.String(Name, 20);
    internal static TradeRequest Read(ref PacketReader r) => new(r.ReadString(20));
}
