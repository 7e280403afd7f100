/*
 * Vending-machine and tile-text messages, each a record that encodes its fields with chained
 * PacketWriter calls and decodes them from a PacketReader in the same order. Strings have fixed
 * maximum lengths: 48 for item ids, 20 for owner names and 120 for tile text. The decoders for
 * VendBuy, VendInfo and VendShown check ids and names as they read, and throw ProtocolException on
 * a bad value.
 */
using Talvizo.Core.Auth;
using Talvizo.Core.World;

namespace Talvizo.Core.Protocol;

public sealed record VendCollect(ushort X, ushort Y) : IClientMessage
{
    public MessageType Type => MessageType.VendCollect;
    public void WriteBody(PacketWriter w) => w.U16(X).U16(Y);
    /// <summary>
    /// C# evaluates arguments left to right, so X is read before Y, matching the order in
    /// WriteBody.
    /// </summary>
    internal static VendCollect Read(ref PacketReader r) => new(r.ReadU16(), r.ReadU16());
}
public sealed record VendBuy(ushort X, ushort Y, ushort Quantity, string ItemId, bool PerLock, ushort Price) : IClientMessage
{
    public MessageType Type => MessageType.VendBuy;
    public void WriteBody(PacketWriter w) => w.U16(X).U16(Y).U16(Quantity).String(ItemId, 48).Bool(PerLock).U16(Price);
    /// <summary>
    /// The id is checked before PerLock and Price are read. Unlike the server messages, an empty id
    /// is not exempted here and is passed to ChunkCodec.IsValidId.
    /// </summary>
    internal static VendBuy Read(ref PacketReader r) { ushort x=r.ReadU16(), y=r.ReadU16(), q=r.ReadU16(); string id=r.ReadString(48); if(!ChunkCodec.IsValidId(id))throw new ProtocolException("Invalid vending item."); bool per=r.ReadBool(); return new VendBuy(x,y,q,id,per,r.ReadU16()); }
}
public sealed record VendInfo(ushort X, ushort Y, string OwnerName, bool YouOwn, string ItemId, ushort Stock, bool PerLock, ushort Price, uint Earnings) : IServerMessage
{
    public MessageType Type => MessageType.VendInfo;
    public void WriteBody(PacketWriter w) => w.U16(X).U16(Y).String(OwnerName,20).Bool(YouOwn).String(ItemId,48).U16(Stock).Bool(PerLock).U16(Price).U32(Earnings);
    /// <summary>
    /// An empty item id skips the id check, but the owner name is always validated. The remaining
    /// four fields are read in constructor argument order.
    /// </summary>
    internal static VendInfo Read(ref PacketReader r) { ushort x=r.ReadU16(), y=r.ReadU16(); string o=r.ReadString(20); bool me=r.ReadBool(); string id=r.ReadString(48); if(!AccountNames.IsValid(o)||(id.Length>0&&!ChunkCodec.IsValidId(id)))throw new ProtocolException("Invalid vending machine."); return new VendInfo(x,y,o,me,id,r.ReadU16(),r.ReadBool(),r.ReadU16(),r.ReadU32()); }
}
public sealed record VendShown(ushort X, ushort Y, string ItemId, bool InStock, bool ForSale) : IServerMessage
{
    public MessageType Type => MessageType.VendShown;
    public void WriteBody(PacketWriter w) => w.U16(X).U16(Y).String(ItemId,48).Bool(InStock).Bool(ForSale);
    internal static VendShown Read(ref PacketReader r) { ushort x=r.ReadU16(), y=r.ReadU16(); string id=r.ReadString(48); if(id.Length>0&&!ChunkCodec.IsValidId(id))throw new ProtocolException("Invalid vending item."); return new VendShown(x,y,id,r.ReadBool(),r.ReadBool()); }
}
public sealed record TileTextSet(ushort X, ushort Y, string Text) : IClientMessage
{
    public MessageType Type => MessageType.TileTextSet;
    public void WriteBody(PacketWriter w) => w.U16(X).U16(Y).String(Text,120);
    /// <summary>
    /// The text is read without any further validation.
    /// </summary>
    internal static TileTextSet Read(ref PacketReader r) => new(r.ReadU16(), r.ReadU16(), r.ReadString(120));
}
