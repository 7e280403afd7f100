using Talvizo.Core.Protocol;

namespace Talvizo.Core.Updates;

/// <summary>Asks for a manifest page of the default platform's tree, starting at FirstIndex.</summary>
public sealed record UpdateManifestRequest(ushort FirstIndex) : IUpdateMessage
{
    public const ushort TypeId = 1;
    public ushort Type => TypeId;
    /// <summary>
    /// The body is only FirstIndex. The envelope and type id are added by UpdateChannel.Encode.
    /// </summary>
    public void Write(PacketWriter w) => w.U16(FirstIndex);
}

public sealed record UpdateChunkRequest(ushort FileIndex, long Offset) : IUpdateMessage
{
    public const ushort TypeId = 2;
    public ushort Type => TypeId;
    /// <summary>
    /// Body order is u16 FileIndex then i64 Offset, matching the order DecodeRequest reads them.
    /// </summary>
    public void Write(PacketWriter w) => w.U16(FileIndex).I64(Offset);
}
