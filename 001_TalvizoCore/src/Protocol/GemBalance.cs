namespace Talvizo.Core.Protocol;

/// <summary>Server reports the account's current Gem balance.</summary>
public sealed record GemBalance(uint Gems) : IServerMessage
{
    public MessageType Type => MessageType.GemBalance;
    /// <summary>
    /// Gems is unsigned, so the balance it carries can never be negative.
    /// </summary>
    public void WriteBody(PacketWriter w) => w.U32(Gems);
    internal static GemBalance Read(ref PacketReader r) => new(r.ReadU32());
}
