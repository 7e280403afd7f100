namespace Talvizo.Core.Protocol;

/// <summary>
/// WriteBody writes only the body; the header is built from Type elsewhere.
/// </summary>
public interface IMessage
{
    MessageType Type { get; }
    void WriteBody(PacketWriter w);
}
