using System.Text.RegularExpressions;
using Talvizo.Core.Protocol;

namespace Talvizo.Core.World;

/// <summary>
/// The tiles of one chunk, row-major, foreground then background. Null is an empty cell. Edge
/// chunks are smaller than ChunkSize, so the sides travel with the cells.
/// </summary>
public sealed record ChunkData(int Width, int Height, string?[] Foreground, string?[] Background)
{
    /// <summary>Copies the chunk's cells of both layers out of the grid.</summary>
    public static ChunkData FromGrid(TileGrid grid, ChunkCoord chunk)
    {
        if (!grid.Dimensions.TryGetChunkBounds(chunk, out var bounds))
            throw new ArgumentOutOfRangeException(nameof(chunk), $"{chunk} is outside the world.");
        var front = new string?[bounds.Width * bounds.Height];
        var back = new string?[front.Length];
        for (int y = 0; y < bounds.Height; y++)
        for (int x = 0; x < bounds.Width; x++)
        {
            var tile = new TileCoord(bounds.X + x, bounds.Y + y);
            front[y * bounds.Width + x] = grid.Get(tile);
            back[y * bounds.Width + x] = grid.GetBackground(tile);
        }
        return new ChunkData(bounds.Width, bounds.Height, front, back);
    }
}

/// <summary>
/// The chunk body on the wire: width and height as u8, a palette of the distinct ids (u16 count,
/// then each id), then one u16 per cell, foreground then background, where 0 is empty and n is
/// the palette's n-th id.
/// </summary>
public static partial class ChunkCodec
{
    /// <summary>The ids a chunk may hold: the same shape as a sprite id, such as block.stone.</summary>
    public static bool IsValidId(string id) =>
        id.Length is > 0 and <= ProtocolConstants.MaxItemIdChars && IdPattern().IsMatch(id);

    public static void Write(PacketWriter w, ChunkData data)
    {
        int cells = data.Width * data.Height;
        if (data.Width is < 1 or > WorldDimensions.ChunkSize || data.Height is < 1 or > WorldDimensions.ChunkSize
            || data.Foreground.Length != cells || data.Background.Length != cells)
            throw new ArgumentException("Chunk sides and cells do not agree.", nameof(data));
        var palette = new List<string>();
        var index = new Dictionary<string, ushort>(StringComparer.Ordinal);
        foreach (var id in data.Foreground.Concat(data.Background))
            if (id is not null && !index.ContainsKey(id))
            {
                palette.Add(id);
                index[id] = (ushort)palette.Count;
            }
        w.U8((byte)data.Width).U8((byte)data.Height).U16((ushort)palette.Count);
        foreach (var id in palette) w.String(id, ProtocolConstants.MaxItemIdChars);
        foreach (var id in data.Foreground.Concat(data.Background)) w.U16(id is null ? (ushort)0 : index[id]);
    }

    public static ChunkData Read(ref PacketReader r)
    {
        int width = r.ReadU8(), height = r.ReadU8();
        if (width is < 1 or > WorldDimensions.ChunkSize || height is < 1 or > WorldDimensions.ChunkSize)
            throw new ProtocolException($"Invalid chunk size {width}x{height}.");
        int count = r.ReadU16();
        if (count > 2 * width * height) throw new ProtocolException($"Too many chunk ids ({count}).");
        var palette = new string[count];
        for (int i = 0; i < count; i++)
        {
            palette[i] = r.ReadString(ProtocolConstants.MaxItemIdChars);
            if (!IsValidId(palette[i])) throw new ProtocolException($"Invalid tile id '{palette[i]}'.");
        }
        var front = ReadLayer(ref r, width * height, palette);
        var back = ReadLayer(ref r, width * height, palette);
        return new ChunkData(width, height, front, back);
    }

    private static string?[] ReadLayer(ref PacketReader r, int cells, string[] palette)
    {
        var layer = new string?[cells];
        for (int i = 0; i < cells; i++)
        {
            int n = r.ReadU16();
            if (n > palette.Length) throw new ProtocolException($"Tile index {n} outside the palette.");
            layer[i] = n == 0 ? null : palette[n - 1];
        }
        return layer;
    }

    [GeneratedRegex(@"^[a-z][a-z0-9_]*(\.[a-z0-9_]+)+$")]
    private static partial Regex IdPattern();
}
