using Talvizo.Core.Protocol;

namespace Talvizo.Core.Updates;

// Updater traffic: requests from the client for the manifest and file chunks,
// and the server's replies carrying them.

/// <summary>Asks for one page of the update manifest for a platform.</summary>
public sealed record UpdateManifestRequestFor(byte Platform, ushort FirstIndex) : IUpdateMessage
{
    public const ushort TypeId = 3;
    public ushort Type => TypeId;

    /// <summary>
    /// The field order must match what the server reads: platform, then index.
    /// </summary>
    public void Write(PacketWriter w) => w.U8(Platform).U16(FirstIndex);
}

/// <summary>Asks for the chunk of one staged file that starts at an offset.</summary>
public sealed record UpdateChunkRequestFor(
    byte Platform, ushort FileIndex, long Offset) : IUpdateMessage
{
    public const ushort TypeId = 4;
    public ushort Type => TypeId;

    /// <summary>
    /// The fields are platform, file index, then offset. The offset is signed on the wire, like the
    /// one in UpdateChunk.
    /// </summary>
    public void Write(PacketWriter w) =>
        w.U8(Platform).U16(FileIndex).I64(Offset);
}

/// <summary>One entry of an update manifest: a client-relative path.</summary>
public sealed record UpdateFile(string Path, long Size, byte[] Sha256)
{
    /// <summary>
    /// Two entries are the same only when path, size and hash all match. The path comparison is
    /// ordinal, so case differences count.
    /// </summary>
    public bool Same(UpdateFile o) =>
        Path == o.Path && Size == o.Size && Sha256.AsSpan().SequenceEqual(o.Sha256);
}

/// <summary>
/// One page of the build's file list. A page whose range runs past TotalFiles
/// fails to decode.
/// </summary>
public sealed record UpdateManifest(
    string Build, ushort TotalFiles, ushort FirstIndex,
    IReadOnlyList<UpdateFile> Files) : IUpdateMessage
{
    public const ushort TypeId = 101;
    public ushort Type => TypeId;

    public void Write(PacketWriter w)
    {
        // These string limits must match the ones in Read. A longer Build or Path would not
        // decode.
        w.String(Build, UpdateChannel.MaxBuildChars).U16(TotalFiles).U16(FirstIndex)
            .U16((ushort)Files.Count);
        foreach (var f in Files)
            w.String(f.Path, UpdateChannel.MaxPathChars).I64(f.Size).Bytes(f.Sha256);
    }

    internal static UpdateManifest Read(ref PacketReader r)
    {
        var build = r.ReadString(UpdateChannel.MaxBuildChars);
        ushort total = r.ReadU16(), first = r.ReadU16(), count = r.ReadU16();
        // first + count is summed as int, so a page such as 65535+2 cannot wrap past the check.
        // The 4096 cap also bounds the list capacity allocated below.
        if (total > UpdateChannel.MaxFiles || first + count > total)
            throw new ProtocolException($"manifest page {first}+{count} of {total}");
        var list = new List<UpdateFile>(count);
        for (var i = 0; i < count; i++)
        {
            var path = r.ReadString(UpdateChannel.MaxPathChars);
            var size = r.ReadI64();
            // Sizes must be non-negative. Zero is allowed for an empty file.
            if (size < 0) throw new ProtocolException("negative file size");
            list.Add(new UpdateFile(path, size, r.ReadBytes(32)));
        }
        return new UpdateManifest(build, total, first, list);
    }
}

/// <summary>One chunk of a staged file's data.</summary>
public sealed record UpdateChunk(ushort FileIndex, long Offset, byte[] Data)
    : IUpdateMessage
{
    public const ushort TypeId = 102;
    public ushort Type => TypeId;

    public void Write(PacketWriter w) =>
        w.U16(FileIndex).I64(Offset).U32((uint)Data.Length).Bytes(Data);

    internal static UpdateChunk Read(ref PacketReader r)
    {
        var index = r.ReadU16();
        var offset = r.ReadI64();
        var length = r.ReadU32();
        // The cap keeps a forged chunk from making the client buffer more than
        // one chunk's worth.
        if (offset < 0 || length > UpdateChannel.ChunkBytes)
            throw new ProtocolException($"chunk at {offset} of {length} bytes");
        // The length is at most 131072 by the check above, so the cast to int cannot go negative.
        return new UpdateChunk(index, offset, r.ReadBytes((int)length));
    }
}

/// <summary>Answers an updater request the server will not serve.</summary>
public sealed record UpdateUnavailable(string Reason) : IUpdateMessage
{
    public const ushort TypeId = 103;
    public ushort Type => TypeId;

    public void Write(PacketWriter w) => w.String(Reason, UpdateChannel.MaxReasonChars);
}

/// <summary>
/// The rules for paths that cross the wire. A path names a file the updater
/// writes into the client's folder, so nothing it allows may escape that folder.
/// </summary>
public static class UpdatePaths
{
    /// <summary>
    /// Where staged files land. A safe path may never start with this folder
    /// (compared case-insensitively).
    /// </summary>
    public const string StagingFolder = ".update";

    /// <summary>
    /// The suffix an old file is set aside under. A safe path may never end
    /// with it (compared case-insensitively).
    /// </summary>
    public const string OldSuffix = ".old-update";

    /// <summary>
    /// Whether a wire path names a file under the client folder and nowhere
    /// else: at most 240 printable ASCII characters, none of the characters
    /// Windows reserves, parts joined by single "/" with no leading or trailing
    /// one, no "." or ".." parts, and no part ending in a dot or a space.
    /// </summary>
    public static bool IsSafe(string path)
    {
        if (path.Length > UpdateChannel.MaxPathChars || path.Length == 0 || path.StartsWith('/') || path.EndsWith('/'))
            return false;
        foreach (char c in path)
        {
            // Every character outside printable ASCII is refused, including all of Unicode.
            bool isReservedControlChar = c < 0x20 || c > 0x7e;
            if (isReservedControlChar || c is '"' or '*' or ':' or '<' or '>' or '?' or '\\' or '|')
                return false;
        }
        string[] parts = path.Split('/');
        // An empty part means "//" somewhere in the path. Parts ending in a dot or a space are
        // refused because Windows trims those characters, which would let two wire paths name the
        // same file.
        if (Array.Exists(parts, p =>
            p.Length == 0 || p is "." or ".." || p.EndsWith('.') || p.EndsWith(' ')))
            return false;
        // Only the first part is compared. ".update" and ".update/x" are refused, but "a/.update"
        // is allowed. Split of a non-empty path always yields at least one part.
        return !string.Equals(parts[0], StagingFolder, StringComparison.OrdinalIgnoreCase)
            && !path.EndsWith(OldSuffix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The full path under root, or null when the path is unsafe or would leave it.
    /// </summary>
    public static string? Under(string root, string path)
    {
        if (!IsSafe(path)) return null;
        string r = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
        string full = Path.GetFullPath(Path.Combine(r, path.Replace('/', Path.DirectorySeparatorChar)));
        // r always ends in a separator, so a sibling such as "/game2" does not pass as lying under
        // "/game". GetFullPath has already resolved the path, so this holds even if IsSafe let
        // something through.
        return full.StartsWith(r, StringComparison.OrdinalIgnoreCase) ? full : null;
    }

    /// <summary>A file's SHA-256, streamed.</summary>
    public static byte[] Sha256Of(string file)
    {
        // Sharing read, write and delete lets a file be hashed while another process still holds
        // it open. The buffer is 64 KiB.
        using var s = new FileStream(file, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete, 1 << 16);
        return System.Security.Cryptography.SHA256.HashData(s);
    }
}
