namespace Talvizo.Core.Protocol;

/// <summary>
/// Client asks to purchase one listed offer.
/// </summary>
public sealed record StoreBuyRequest(string OfferId) : IClientMessage
{
    public MessageType Type => MessageType.StoreBuyRequest;
    /// <summary>
    /// The 32 here must match the 32 passed to ReadString in Read, or the two sides disagree on the
    /// string.
    /// </summary>
    public void WriteBody(PacketWriter w) => w.String(OfferId, ProtocolConstants.MaxOfferIdChars);
    internal static StoreBuyRequest Read(ref PacketReader r) => new(r.ReadString(ProtocolConstants.MaxOfferIdChars));
}
