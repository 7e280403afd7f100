using Talvizo.Core.Protocol;
using Talvizo.Core.Updates;

namespace Talvizo.Core.Updates;

/// <summary>
/// Builds the update request frames. A named platform gets the platform-asking form; the default
/// platform gets the plain form.
/// </summary>
public static class UpdateRequests
{
    /// <summary>The platform this process itself runs as.</summary>
    public static UpdatePlatform Current =>
        OperatingSystem.IsLinux() ? UpdatePlatform.Linux : UpdatePlatform.Windows;

    /// <summary>The manifest page starting at <paramref name="first"/>.</summary>
    public static IUpdateMessage Manifest(ushort first, UpdatePlatform platform) =>
        (byte)platform != 0
            ? new UpdateManifestRequestFor((byte)platform, first)
            : new UpdateManifestRequest(first);

    /// <summary>The chunk at <paramref name="offset"/> of file <paramref name="index"/>.</summary>
    public static IUpdateMessage Chunk(ushort index, long offset, UpdatePlatform platform) =>
        (byte)platform != 0
            ? new UpdateChunkRequestFor((byte)platform, index, offset)
            : new UpdateChunkRequest(index, offset);
}
