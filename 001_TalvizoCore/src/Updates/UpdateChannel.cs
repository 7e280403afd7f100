using Talvizo.Core.Protocol;

namespace Talvizo.Core.Updates;

/// <summary>
/// The update channel's framing. Every frame starts with the 0xFF 0xFF marker, then the u16 packet id,
/// a u32 version, and the body.
///
///   request  UpdateManifestRequest      u16 FirstIndex                          (id 1)
///            UpdateChunkRequest         u16 FileIndex, i64 Offset               (id 2)
///            the platform-asking forms  u8 Platform, then the same fields       (ids 3, 4)
///   answer   UpdateManifest                                                     (id 101)
///            UpdateChunk                                                        (id 102)
///            UpdateUnavailable          string Reason                           (id 103)
///
/// A frame with bytes left over after its fields is a decode failure.
/// </summary>
public static class UpdateChannel
{
    /// <summary>The two bytes every update frame begins with.</summary>
    public const ushort Marker = 0xFFFF;
    /// <summary>
    /// Marker u16 plus id u16 plus version u32 makes 2 + 2 + 4 = 8 bytes before the body.
    /// </summary>
    public const int HeaderBytes = 8;

    /// <summary>The page a chunk answer carries.</summary>
    public const int ChunkBytes = 128 * 1024;

    public const int MaxBuildChars = 64;
    public const int MaxPathChars = 240;
    public const int MaxReasonChars = 200;
    public const int MaxFiles = 4096;

    public const int ManifestPageBytes = 160 * 1024;

    public const int MaxFrameBytes = ChunkBytes + 22;

    public static bool IsUpdateFrame(ReadOnlySpan<byte> frame) =>
        frame.Length >= 2 && frame[0] == 0xFF && frame[1] == 0xFF;

    /// <summary>Encodes with the envelope: marker, u16 id, u32 version, then the body.</summary>
    public static byte[] Encode(IUpdateMessage message)
    {
        // Version is always written as 0. Decoders read it and ignore its value.
        var writer = new PacketWriter().U16(Marker).U16(message.Type).U32(0);
        message.Write(writer);
        return writer.ToArray();
    }

    /// <summary>Decodes a frame that arrived as a REQUEST. Null for anything that is not one.</summary>
    public static IUpdateMessage? DecodeRequest(ReadOnlySpan<byte> frame)
    {
        if (frame.Length > 64 || !IsUpdateFrame(frame) || frame.Length < HeaderBytes)
            return null;
        try
        {
            var reader = new PacketReader(frame);
            // These reads must stay in this order to move past the 8-byte header before the body
            // fields.
            reader.ReadU16(); // the 0xFF 0xFF envelope mark
            ushort id = reader.ReadU16();
            reader.ReadU32();
            IUpdateMessage? decoded = id switch
            {
                UpdateManifestRequest.TypeId => new UpdateManifestRequest(reader.ReadU16()),
                UpdateChunkRequest.TypeId => new UpdateChunkRequest(reader.ReadU16(), reader.ReadI64()),
                // The platform-asking forms: one platform's manifest / one chunk of it.
                UpdateManifestRequestFor.TypeId => new UpdateManifestRequestFor(reader.ReadU8(), reader.ReadU16()),
                UpdateChunkRequestFor.TypeId => new UpdateChunkRequestFor(reader.ReadU8(), reader.ReadU16(), reader.ReadI64()),
                _ => null,
            };
            // An unknown id returns null before the leftover check, so it is never confused with a
            // trailing-bytes failure.
            if (decoded is null)
                return null;
            // This runs after decoding, so any bytes past the last field make the whole frame
            // fail, as the framing rules require.
            reader.EnsureFullyConsumed();
            return decoded;
        }
        catch (ProtocolException)
        {
            return null;
        }
    }

    /// <summary>Decodes a frame that arrived as an ANSWER. Null for anything that is not one.</summary>
    public static IUpdateMessage? DecodeAnswer(ReadOnlySpan<byte> frame)
    {
        // The answer limit allows a manifest page plus a full chunk frame: 160 KiB + (128 KiB +
        // 22) bytes.
        if (frame.Length > ManifestPageBytes + MaxFrameBytes || !IsUpdateFrame(frame) || frame.Length < HeaderBytes)
            return null;
        try
        {
            var reader = new PacketReader(frame);
            reader.ReadU16(); // the 0xFF 0xFF envelope mark
            ushort id = reader.ReadU16();
            reader.ReadU32();
            IUpdateMessage? decoded = id switch
            {
                UpdateManifest.TypeId => UpdateManifest.Read(ref reader),
                UpdateChunk.TypeId => UpdateChunk.Read(ref reader),
                UpdateUnavailable.TypeId => new UpdateUnavailable(reader.ReadString(MaxReasonChars)),
                _ => null,
            };
            if (decoded is null)
                return null;
            reader.EnsureFullyConsumed();
            return decoded;
        }
        catch (ProtocolException)
        {
            return null;
        }
    }
}
