namespace Talvizo.Core.Protocol;

/// <summary>
/// Player has the fish on. No payload.
/// </summary>
public sealed record FishReel : IClientMessage
{
    public MessageType Type => MessageType.FishReel;

    /// <summary>
    /// The body is empty, so the frame carries only its message type.
    /// </summary>
    public void WriteBody(PacketWriter w) { }

    internal static FishReel Read(ref PacketReader r) => new();
}
