/*
 * Two client messages: one accepts or declines an access offer named by a GUID, the other names a
 * player by a 32-bit id; each reads its fields back in the order it writes them.
 */
namespace Talvizo.Core.Protocol;

/// <summary>Reply to an access request.</summary>
public sealed record AccessRespond (Guid OfferId, bool Accept) : IClientMessage {
	public MessageType Type => MessageType.AccessRespond;
	/// <summary>
	/// The GUID goes first and the flag second, matching Read below.
	/// </summary>
	public void WriteBody (PacketWriter w) => w.Guid(OfferId).Bool(Accept);
	internal static AccessRespond Read (ref PacketReader r) => new(r.ReadGuid(), r.ReadBool());
}

/// <summary>Boot a player out of the world.</summary>
public sealed record PunchPlayer (uint PlayerId) : IClientMessage {
	public MessageType Type => MessageType.PunchPlayer;
	public void WriteBody (PacketWriter w) => w.U32(PlayerId);
	internal static PunchPlayer Read (ref PacketReader r) => new(r.ReadU32());
}
