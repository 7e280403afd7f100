namespace Talvizo.Core.Protocol;

/// <summary>
/// WriteBody writes only the body; the header is built from Type elsewhere.
/// </summary>
public interface IMessage
{
    MessageType Type { get; }
    void WriteBody(PacketWriter w);
}

/// <summary>A message the server sends to a client.</summary>
public interface IServerMessage : IMessage { }

/// <summary>A message a client sends to the server.</summary>
public interface IClientMessage : IMessage { }
