/*
 * Encodes and decodes a server message listing access offers, each a Guid and three bounded
 * strings behind a u8 count. Read rejects counts above MaxOffers before building the list.
 */
namespace Talvizo.Core.Protocol;

/// <summary>
/// Everyone tethered near a fresh ring add, the world they can go to, and the
/// lock to use.
/// </summary>
public sealed record AccessOffers(IReadOnlyList<AccessOfferInfo> Offers) : IServerMessage
{
    public const int MaxOffers = 20;

    public MessageType Type => MessageType.AccessOffers;

    public void WriteBody(PacketWriter w)
    {
        w.U8((byte)Offers.Count);
        foreach (var o in Offers)
            w.Guid(o.Id).String(o.OwnerName, 20).String(o.World, 24).String(o.LockItemId, 48);
    }

    internal static AccessOffers Read(ref PacketReader r)
    {
        var count = r.ReadU8();
        if (count > MaxOffers) throw new ProtocolException("Too many access offers.");

        var offers = new List<AccessOfferInfo>(count);
        for (var i = 0; i < count; i++)
            offers.Add(new AccessOfferInfo(r.ReadGuid(), r.ReadString(20), r.ReadString(24), r.ReadString(48)));
        return new AccessOffers(offers);
    }

    /// <summary>
    /// Record equality would compare the list by reference, so Equals compares offers in order;
    /// hashing on the count alone stays consistent, since equal sequences share a length.
    /// </summary>
    public bool Equals(AccessOffers? o) => o is not null && Offers.SequenceEqual(o.Offers);

    public override int GetHashCode() => Offers.Count;
}
