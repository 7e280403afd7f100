/*
 * Defines client-to-server messages for following a path, claiming a path and requesting a new
 * look. Each record names its MessageType, writes its fields in WriteBody and rebuilds itself in a
 * static Read.
 */
namespace Talvizo.Core.Protocol;

public sealed record PathFollow(string PathId) : IClientMessage
{
    public MessageType Type => MessageType.PathFollow;
    public void WriteBody(PacketWriter w) => w.String(PathId, ProtocolConstants.MaxPathIdChars);
    internal static PathFollow Read(ref PacketReader r) => new(r.ReadString(ProtocolConstants.MaxPathIdChars));
}

public sealed record PathClaim() : IClientMessage
{
    public MessageType Type => MessageType.PathClaim;
    public void WriteBody(PacketWriter w) { }
    internal static PathClaim Read(ref PacketReader r) => new();
}

public sealed record CustomizeRequest(string SkinTone, string FaceScar, string Title = "")
    : IClientMessage
{
    public MessageType Type => MessageType.CustomizeRequest;

    /// <summary>
    /// Read must take the three strings in this same order. They share one type and limit, so
    /// swapping two would silently mix up the fields.
    /// </summary>
    public void WriteBody(PacketWriter w) => w.String(SkinTone, 24).String(FaceScar, 24).String(Title, 24);
    internal static CustomizeRequest Read(ref PacketReader r)
        => new(r.ReadString(24), r.ReadString(24), r.ReadString(24));
}
