using System;
using System.Collections.Generic;
using System.Linq;
using Talvizo.Core.World;

namespace Talvizo.Client.Presentation;

/// <summary>The shape of a tank's glass, in tiles.</summary>
public static class TankShape
{
    /// <summary>
    /// The largest axis-aligned rectangle lying wholly inside the tiles, as its top-left tile and
    /// its size in tiles; the first found wins a tie. Null only for no tiles.
    /// </summary>
    public static (int X, int Y, int Width, int Height)? LargestRectangle(List<TileCoord> tiles)
    {
        if (tiles.Count == 0) return null;
        var filled = tiles.ToHashSet();
        int minX = tiles.Min(t => t.X), minY = tiles.Min(t => t.Y), maxY = tiles.Max(t => t.Y);
        // For each column, how many filled tiles run up from the current row.
        var heights = new int[tiles.Max(t => t.X) - minX + 1];
        (int X, int Y, int Width, int Height)? best = null;
        for (var y = minY; y <= maxY; y++)
        {
            for (var i = 0; i < heights.Length; i++)
                heights[i] = filled.Contains(new TileCoord(minX + i, y)) ? heights[i] + 1 : 0;
            // Every run of filled columns ending on this row, at the height all of them reach.
            for (var left = 0; left < heights.Length; left++)
            {
                var height = int.MaxValue;
                for (var right = left; right < heights.Length && heights[right] > 0; right++)
                {
                    height = Math.Min(height, heights[right]);
                    var width = right - left + 1;
                    if (best is not { } b || width * height > b.Width * b.Height)
                        best = (minX + left, y - height + 1, width, height);
                }
            }
        }
        return best;
    }
}
