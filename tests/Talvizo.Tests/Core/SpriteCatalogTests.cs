/*
 * Builds sprite catalog JSON from a template with one tiles atlas, one glass sprite and one
 * connected entry, then checks SpriteCatalog.Parse. One test checks the pixel region resolved for
 * a connected variant in tall cells. The other checks that ill-formed entries come back as
 * diagnostics with a null catalog rather than as an exception.
 */
using Talvizo.Core.Assets;
using Xunit;

namespace Talvizo.Tests.Core;

public class SpriteCatalogTests
{
    /// <summary>
    /// The $$ raw string makes {{ }} the interpolation, so single braces stay literal JSON; more is
    /// added after the connected block as further top-level keys.
    /// </summary>
    private static string Catalog(string atlas, string more = "") => $$"""
        { "schemaVersion": 1,
          "atlases": { "tiles": {{atlas}} },
          "sprites": { "block.glass": { "atlas": "tiles", "col": 0, "row": 0 } },
          "connected": { "block.glass": { "atlas": "tiles", "row": 2, "joins": "any" } }{{more}} }
        """;

    private const string Tiles = """{ "path": "res://tiles.png", "cellSize": 32, "cellHeight": 48, "columns": 16, "rows": 4 }""";

    [Fact]
    public void A_connected_texture_in_tall_cells_takes_its_row_and_height_from_the_cell_height()
    {
        var (catalog, diagnostics) = SpriteCatalog.Parse(Catalog(Tiles));

        Assert.Empty(diagnostics);
        var glass = catalog!.ConnectedFor("block.glass")!;
        // Variant 5 at 32-pixel columns gives x = 5 × 32 = 160, and row 2 with a 48-pixel cell
        // height gives y = 2 × 48 = 96; the region is 32 wide and 48 high.
        Assert.Equal(new PixelRect(160, 96, 32, 48), catalog.ResolveConnected(glass, 5).Region);
    }

    [Theory]
    [InlineData("7", "", "'path' is required")]
    [InlineData(Tiles, """, "animated": { "block.glass": 7 }""", "seconds must be 0.02..5")]
    [InlineData(Tiles, """, "sequences": { "block.glass": "hit" }""", "needs 1..32 frames")]
    [InlineData(Tiles, """, "seats": { "block.glass": { "shift": ["a", 1] } }""", "shift must be [x, y]")]
    public void An_entry_of_the_wrong_shape_is_reported_not_thrown(string atlas, string more, string said)
    {
        var (catalog, diagnostics) = SpriteCatalog.Parse(Catalog(atlas, more));

        Assert.Null(catalog);
        Assert.Contains(diagnostics, d => d.Contains(said));
    }
}
