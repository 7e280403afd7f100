namespace Talvizo.Core.Protocol;

/// <summary>Player-chosen item rain settings. Answered by <see cref="ItemRainSky" />. Send again to change.</summary>
public sealed record ItemRainSet (ushort X, ushort Y, byte Slot, byte Fall, byte Spin) : IClientMessage {
	public const byte MinSpeed = 1;
	public const byte MaxSpeed = 5;
	public const byte KeepItem = 255;

	public MessageType Type => MessageType.ItemRainSet;
	/// <summary>
	/// Body is 7 bytes: two coordinates, then slot, fall and spin. Read takes them in this order
	/// and does not clamp Fall or Spin to MinSpeed..MaxSpeed.
	/// </summary>
	public void WriteBody (PacketWriter w) => w.U16(X).U16(Y).U8(Slot).U8(Fall).U8(Spin);
	internal static ItemRainSet Read (ref PacketReader r) => new(r.ReadU16(), r.ReadU16(), r.ReadU8(), r.ReadU8(), r.ReadU8());
}

/// <summary>An item fell from the sky. Answers <see cref="ItemRainSet" />.</summary>
public sealed record ItemRainSky (string ItemId, byte Fall, byte Spin) : IServerMessage {
	public MessageType Type => MessageType.ItemRainSky;
	/// <summary>
	/// The 48-character limit must be the same on both sides, since Read uses it to parse the item
	/// id.
	/// </summary>
	public void WriteBody (PacketWriter w) => w.String(ItemId, 48).U8(Fall).U8(Spin);
	internal static ItemRainSky Read (ref PacketReader r) => new(r.ReadString(48), r.ReadU8(), r.ReadU8());
}
