/*
 * Encodes and decodes the server's trade snapshot and trade-end notice. Each Read method consumes
 * fields in the same order WriteBody emits them. Bad names, stack counts, item fields or end
 * reasons are rejected with ProtocolException.
 */
using Talvizo.Core.Auth;
using Talvizo.Core.World;
namespace Talvizo.Core.Protocol;
public sealed record TradeState(uint Revision,string OtherName,IReadOnlyList<WireTradeItem> Mine,IReadOnlyList<WireTradeItem> Theirs,bool YouAccepted,bool TheyAccepted,bool Confirming,bool YouConfirmed,bool TheyConfirmed,ushort ConfirmInMs):IServerMessage{public MessageType Type=>MessageType.TradeState;public void WriteBody(PacketWriter w){w.U32(Revision).String(OtherName,20);Write(w,Mine);Write(w,Theirs);w.Bool(YouAccepted).Bool(TheyAccepted).Bool(Confirming).Bool(YouConfirmed).Bool(TheyConfirmed).U16(ConfirmInMs);}
static void Write(PacketWriter w,IReadOnlyList<WireTradeItem> items){w.U8((byte)items.Count);foreach(var item in items)w.String(item.ItemId,48).U16(item.Quantity).U32(item.Weight);}
/// <summary>
/// Each stack needs a valid id and a nonzero quantity. A nonzero weight must not exceed
/// ItemStack.MaxWeight and is allowed only on a single item, so quantity 3 with weight 5 is
/// rejected.
/// </summary>
static IReadOnlyList<WireTradeItem> ReadItems(ref PacketReader r){int n=r.ReadU8();if(n>TradeOffer.MaxStacks)throw new ProtocolException($"Too many trade stacks ({n}).");var l=new List<WireTradeItem>(n);for(int i=0;i<n;i++){string id=r.ReadString(48);ushort q=r.ReadU16();uint weight=r.ReadU32();if(!ChunkCodec.IsValidId(id)||q==0||weight>Items.ItemStack.MaxWeight||(weight>0&&q!=1))throw new ProtocolException("Invalid trade item.");l.Add(new WireTradeItem(id,q,weight));}return l;}
/// <summary>
/// C# evaluates arguments left to right, so both item lists, the five flags and the timer are read
/// in wire order.
/// </summary>
internal static TradeState Read(ref PacketReader r){uint revision=r.ReadU32();string name=r.ReadString(20);if(!AccountNames.IsValid(name))throw new ProtocolException("Invalid trade partner name.");return new TradeState(revision,name,ReadItems(ref r),ReadItems(ref r),r.ReadBool(),r.ReadBool(),r.ReadBool(),r.ReadBool(),r.ReadBool(),r.ReadU16());}
/// <summary>
/// Default record equality would compare the item lists by reference, so SequenceEqual compares
/// them element by element.
/// </summary>
public bool Equals(TradeState? o)=>o is not null&&Revision==o.Revision&&OtherName==o.OtherName&&YouAccepted==o.YouAccepted&&TheyAccepted==o.TheyAccepted&&Confirming==o.Confirming&&YouConfirmed==o.YouConfirmed&&TheyConfirmed==o.TheyConfirmed&&ConfirmInMs==o.ConfirmInMs&&Mine.SequenceEqual(o.Mine)&&Theirs.SequenceEqual(o.Theirs);
/// <summary>
/// Hashing only revision and name stays consistent with Equals, because equal snapshots share both.
/// </summary>
public override int GetHashCode()=>HashCode.Combine(Revision,OtherName);}
public sealed record TradeEnded(TradeEndReason Reason):IServerMessage{public MessageType Type=>MessageType.TradeEnded;public void WriteBody(PacketWriter w)=>w.U8((byte)Reason);
/// <summary>
/// Undefined byte values are rejected instead of being cast into an unnamed enum value.
/// </summary>
internal static TradeEnded Read(ref PacketReader r){var reason=(TradeEndReason)r.ReadU8();if(!Enum.IsDefined(reason))throw new ProtocolException("Unknown trade end reason.");return new TradeEnded(reason);}}
