using Talvizo.Core.World;

namespace Talvizo.Core.Protocol;

/// <summary>
/// Server grants a splice request by naming the plant to deliver.
/// </summary>
public sealed record SpliceResult(string ItemId) : IServerMessage
{
    public MessageType Type => MessageType.SpliceResult;
    /// <summary>
    /// The 48 passed to String must match the 48 passed to ReadString in Read.
    /// </summary>
    public void WriteBody(PacketWriter w) => w.String(ItemId, 48);

    internal static SpliceResult Read(ref PacketReader r)
    {
        string itemId = r.ReadString(48);
        // Reject an id that ChunkCodec would not accept, so a bad item id fails here as a
        // ProtocolException rather than later.
        if (!ChunkCodec.IsValidId(itemId))
            throw new ProtocolException($"Invalid splice result '{itemId}'.");
        return new SpliceResult(itemId);
    }
}
