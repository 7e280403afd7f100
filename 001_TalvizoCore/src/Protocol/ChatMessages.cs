/*
 * Defines the private-chat, global-chat, world-list and world-event messages that pass between
 * client and server, each as a record tagged with a MessageType. Client-sent records implement
 * IClientMessage and server-sent ones IServerMessage. Each WriteBody emits fields in a fixed order
 * with fixed string widths, and the matching static Read must consume them in exactly that order
 * and with the same widths, or every later field is misread.
 */
using System.Collections.Generic;
using System.Linq;
using Talvizo.Core.Auth;
using Talvizo.Core.World;

namespace Talvizo.Core.Protocol;

public sealed record PrivateMessageRequest(string To, string Text) : IClientMessage
{
    public MessageType Type => MessageType.PrivateMessageRequest;
    /// <summary>
    /// The widths 20 and 120 must equal those passed to ReadString below.
    /// </summary>
    public void WriteBody(PacketWriter w) => w.String(To, 20).String(Text, 120);
    internal static PrivateMessageRequest Read(ref PacketReader r) => new(r.ReadString(20), r.ReadString(120));
}

public sealed record PrivateMessage(string From, string To, string Text) : IServerMessage
{
    public MessageType Type => MessageType.PrivateMessage;
    public void WriteBody(PacketWriter w) => w.String(From, 20).String(To, 20).String(Text, 120);
    internal static PrivateMessage Read(ref PacketReader r) => new(r.ReadString(20), r.ReadString(20), r.ReadString(120));
}

public sealed record WorldListRequest : IClientMessage
{
    public MessageType Type => MessageType.WorldListRequest;
    /// <summary>
    /// The body is empty, so the message is identified by its Type alone.
    /// </summary>
    public void WriteBody(PacketWriter w) { }
    internal static WorldListRequest Read(ref PacketReader r) => new();
}

public readonly record struct WorldListEntry(string Name, ushort Players);

public sealed record WorldList(IReadOnlyList<WorldListEntry> Worlds) : IServerMessage
{
    public MessageType Type => MessageType.WorldList;

    public void WriteBody(PacketWriter w)
    {
        // The count goes first as one byte, so the reader knows how many name and player pairs
        // follow.
        w.U8((byte)Worlds.Count);
        foreach (var world in Worlds) w.String(world.Name, 24).U16(world.Players);
    }

    internal static WorldList Read(ref PacketReader r)
    {
        int count = r.ReadU8();
        // The count is checked against ProtocolConstants.MaxListedWorlds before it sizes the list.
        if (count > ProtocolConstants.MaxListedWorlds) throw new ProtocolException($"Too many listed worlds ({count}).");
        var worlds = new List<WorldListEntry>(count);
        for (int i = 0; i < count; i++)
        {
            string name = r.ReadString(24);
            // A name is accepted only if WorldNames.Normalize returns it unchanged, so any name
            // that normalization would alter causes a ProtocolException.
            if (WorldNames.Normalize(name) != name) throw new ProtocolException($"Invalid world name '{name}'.");
            worlds.Add(new WorldListEntry(name, r.ReadU16()));
        }
        return new WorldList(worlds);
    }

    /// <summary>
    /// Records would otherwise compare the list by reference, so this compares the entries pairwise
    /// in order.
    /// </summary>
    public bool Equals(WorldList? o) => o is not null && Worlds.SequenceEqual(o.Worlds);

    /// <summary>
    /// Only the count is hashed, which keeps equal lists hashing equally since they have the same
    /// count.
    /// </summary>
    public override int GetHashCode() => Worlds.Count;
}

public sealed record TreeMisted(ushort X, ushort Y, uint Seconds) : IServerMessage
{
    public MessageType Type => MessageType.TreeMisted;
    public void WriteBody(PacketWriter w) => w.U16(X).U16(Y).U32(Seconds);
    internal static TreeMisted Read(ref PacketReader r) => new(r.ReadU16(), r.ReadU16(), r.ReadU32());
}

/// <summary>Announce that a player punched a block (player id + the punched block).</summary>
public sealed record PlayerPunched(uint PlayerId, ushort X, ushort Y) : IServerMessage
{
    public MessageType Type => MessageType.PlayerPunched;
    public void WriteBody(PacketWriter w) => w.U32(PlayerId).U16(X).U16(Y);
    internal static PlayerPunched Read(ref PacketReader r) => new(r.ReadU32(), r.ReadU16(), r.ReadU16());
}

public sealed record GlobalChatRequest(string Text) : IClientMessage
{
    public MessageType Type => MessageType.GlobalChatRequest;
    public void WriteBody(PacketWriter w) => w.String(Text, 120);
    internal static GlobalChatRequest Read(ref PacketReader r) => new(r.ReadString(120));
}

public sealed record GlobalChatMessage(string From, string World, string Text, StaffRole Role = StaffRole.Player) : IServerMessage
{
    public MessageType Type => MessageType.GlobalChatMessage;
    // Role byte is appended after text.
    public void WriteBody(PacketWriter w) => w.String(From, 20).String(World, 24).String(Text, 120).U8((byte)Role);
    /// <summary>
    /// Role is decoded through WireRole.Read rather than a direct cast of the byte.
    /// </summary>
    internal static GlobalChatMessage Read(ref PacketReader r) => new(r.ReadString(20), r.ReadString(24), r.ReadString(120), WireRole.Read(ref r));
}
