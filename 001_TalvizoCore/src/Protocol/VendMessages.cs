/*
 * Defines the client's vend requests for the position X, Y: asking for info, stocking, withdrawing
 * and setting a price. Each record writes its fields in declaration order, and its Read method
 * reads them back in that order without range checks.
 */
namespace Talvizo.Core.Protocol;
public sealed record VendInfoRequest(ushort X,ushort Y):IClientMessage{public MessageType Type=>MessageType.VendInfoRequest;public void WriteBody(PacketWriter w)=>w.U16(X).U16(Y);internal static VendInfoRequest Read(ref PacketReader r)=>new(r.ReadU16(),r.ReadU16());}
/// <summary>
/// The body is 2 + 2 + 1 + 2 = 7 bytes: X, Y, a one-byte Slot, then Quantity.
/// </summary>
public sealed record VendStock(ushort X,ushort Y,byte Slot,ushort Quantity):IClientMessage{public MessageType Type=>MessageType.VendStock;public void WriteBody(PacketWriter w)=>w.U16(X).U16(Y).U8(Slot).U16(Quantity);internal static VendStock Read(ref PacketReader r)=>new(r.ReadU16(),r.ReadU16(),r.ReadU8(),r.ReadU16());}
public sealed record VendWithdraw(ushort X,ushort Y,ushort Quantity):IClientMessage{public MessageType Type=>MessageType.VendWithdraw;public void WriteBody(PacketWriter w)=>w.U16(X).U16(Y).U16(Quantity);internal static VendWithdraw Read(ref PacketReader r)=>new(r.ReadU16(),r.ReadU16(),r.ReadU16());}
public sealed record VendSetPrice(ushort X,ushort Y,bool PerLock,ushort Price):IClientMessage{public MessageType Type=>MessageType.VendSetPrice;public void WriteBody(PacketWriter w)=>w.U16(X).U16(Y).Bool(PerLock).U16(Price);internal static VendSetPrice Read(ref PacketReader r)=>new(r.ReadU16(),r.ReadU16(),r.ReadBool(),r.ReadU16());}
