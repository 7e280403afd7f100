/*
 * Checks TankShape.LargestRectangle on glass tiles drawn as text rows. The result is read as (x,
 * y, width, height) of the biggest all-glass rectangle, and a tie keeps the first one found.
 */
using Talvizo.Client.Presentation;
using Talvizo.Core.World;
using Xunit;

namespace Talvizo.Tests.Client;

public class TankShapeTests
{
    /// <summary>Tiles drawn as rows of text from (x, y): '#' is glass.</summary>
    private static List<TileCoord> Tiles(int x, int y, params string[] rows) =>
        [.. from r in Enumerable.Range(0, rows.Length)
            from c in Enumerable.Range(0, rows[r].Length)
            where rows[r][c] == '#'
            select new TileCoord(x + c, y + r)];

    [Fact]
    public void The_largest_rectangle_is_found_under_a_taller_narrow_part()
    {
        var tiles = Tiles(10, 5,
            ".#..",
            ".#..",
            "####",
            "###.");

        // Area 6 from rows 7 and 8, columns 10 to 12, beats both the 4-tall column at x 11 and the
        // 4-wide row at y 7, which have area 4 each.
        Assert.Equal((10, 7, 3, 2), TankShape.LargestRectangle(tiles));
    }

    [Fact]
    public void A_hole_breaks_the_columns_and_the_first_of_equal_rectangles_wins()
    {
        var tiles = Tiles(0, 0,
            "###",
            "#.#",
            "###");

        // The top row, the bottom row and both side columns each cover 3 tiles, and the top row at
        // (0, 0) is the one kept.
        Assert.Equal((0, 0, 3, 1), TankShape.LargestRectangle(tiles));
    }
}
