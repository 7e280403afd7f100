using Godot;
using System;
using System.Collections.Generic;
using Talvizo.Core.Assets;
using Talvizo.Core.World;

namespace Talvizo.Client.Presentation;

/// <summary>One <see cref="TileMapLayer"/> for the whole world. Its <see cref="TileSet"/> is built once
/// from the asset catalog: one atlas source per bitmap, one tile per block or background sprite, and
/// sixteen mask variants per connected texture. Tile changes after that are plain <c>SetCell</c> calls.</summary>
public partial class WorldRenderer : TileMapLayer
{
    /// <summary>Source holding the diagnostic tile at atlas 0,0, drawn for sprite ids that have no tile of their own.</summary>
    public int DiagnosticSourceId { get; private set; } = -1;

    public const int TilePixels = 32;

    private AssetRegistry _assets;

    private readonly Dictionary<string, (int source, Vector2I atlas)> _tiles = [];

    /// <summary>Connected-texture variants, keyed by family id and neighbour mask.</summary>
    private readonly Dictionary<(string id, int mask), (int source, Vector2I atlas)> _variants = [];
    /// <summary>
    /// Memo from sprite id to its skinned id. It holds only while the season stays the same.
    /// </summary>
    private readonly Dictionary<string, string> _skinned = [];

    public void Initialize(AssetRegistry assets)
    {
        _assets = assets;
        var tileSet = new TileSet { TileSize = new(TilePixels, TilePixels) };
        var sourceByAtlas = new Dictionary<string, (int id, TileSetAtlasSource src)>();

        foreach (var id in assets.Catalog.SpriteIds)
        {
            if (!id.StartsWith("block.", StringComparison.Ordinal) && !id.StartsWith("bg.", StringComparison.Ordinal)) continue;

            var sprite = assets.Catalog.Resolve(id);
            if (SourceFor(sprite.Atlas) is not { } source) continue;

            // Atlas cells may be taller than wide, so columns divide by CellSize and rows by
            // CellHeight; a region at 64,96 in a 32x48 grid lands on cell 2,2.
            var coords = new Vector2I(sprite.Region.X / sprite.Atlas.CellSize, sprite.Region.Y / sprite.Atlas.CellHeight);
            // Two sprite ids that share one atlas region share one tile, and only the first one to
            // arrive configures its origin and animation.
            if (!source.src.HasTile(coords))
            {
                source.src.CreateTile(coords);
                // Tall sprites are re-centred on the cell: a 48-pixel-high cell has 16 pixels of
                // overhang and is shifted by 8.
                var overhang = sprite.Atlas.CellHeight - TilePixels;
                if (overhang > 0) source.src.GetTileData(coords, 0).TextureOrigin = new(0, overhang / 2);

                var anim = assets.Catalog.AnimationFor(id);
                if (anim is not null)
                {
                    source.src.SetTileAnimationFramesCount(coords, anim.Frames);
                    for (var f = 0; f < anim.Frames; f++) source.src.SetTileAnimationFrameDuration(coords, f, (float)anim.Seconds);
                }
            }
            // Sprites whose atlas texture cannot be loaded are never entered here, so TileFor
            // gives them the diagnostic tile.
            _tiles[id] = (source.id, coords);
        }

        foreach (var conn in assets.Catalog.Connected)
            for (var mask = 0; mask < 16; mask++)
            {
                var sprite = assets.Catalog.ResolveConnected(conn, mask);
                // The first mask whose atlas has no texture stops this family, so it can be left
                // with only the masks before it; TileFor falls back to the base tile for the rest.
                if (SourceFor(sprite.Atlas) is not { } source) break;

                var coords = new Vector2I(sprite.Region.X / sprite.Atlas.CellSize, sprite.Region.Y / sprite.Atlas.CellHeight);
                if (!source.src.HasTile(coords))
                {
                    source.src.CreateTile(coords);
                    if (conn.Frames > 1)
                    {
                        // One column makes the animation frames run downward from the first one
                        // instead of across the atlas row.
                        source.src.SetTileAnimationColumns(coords, 1);
                        source.src.SetTileAnimationFramesCount(coords, conn.Frames);
                        for (var f = 0; f < conn.Frames; f++) source.src.SetTileAnimationFrameDuration(coords, f, (float)conn.Seconds);
                    }
                }
                _variants[(conn.Id, mask)] = (source.id, coords);
            }

        // The diagnostic source is added after every catalog source, so the ids given to catalog
        // atlases do not depend on it.
        var diagnostic = new TileSetAtlasSource { Texture = assets.DiagnosticTexture, TextureRegionSize = new(TilePixels, TilePixels) };
        DiagnosticSourceId = tileSet.AddSource(diagnostic);
        diagnostic.CreateTile(Vector2I.Zero);
        // The tileset is assigned only once it is complete, which keeps the layer from drawing a
        // tileset that is half built.
        TileSet = tileSet;

        /// <summary>One atlas source per bitmap, created on first use.</summary>
        (int id, TileSetAtlasSource src)? SourceFor(AtlasDefinition atlas)
        {
            if (sourceByAtlas.TryGetValue(atlas.Id, out var known)) return known;
            var tex = assets.GetAtlasTexture(atlas.Id);
            if (tex is null) return null;

            var src = new TileSetAtlasSource { Texture = tex, TextureRegionSize = new(atlas.CellSize, atlas.CellHeight) };
            known = (tileSet.AddSource(src), src);
            sourceByAtlas[atlas.Id] = known;
            return known;
        }
    }

    /// <summary>Season folded in at draw time rather than baked into the tileset: flipping it re-points
    /// cells, it does not rebuild art. Re-skinning resets the memo because the same sprite id then
    /// resolves to a different tile.</summary>
    private string _season;

    public string Season
    {
        get => _season;
        set { _season = value; _skinned.Clear(); }
    }

    /// <summary>The sprite a placement actually draws as: the seasonal variant (id, "_", season) when the
    /// tileset has one, otherwise the id itself. Memoised until the season changes.</summary>
    public string Skinned(string id)
        => _season is null ? id
            : _skinned.TryGetValue(id, out var v) ? v
                : _skinned[id] = _tiles.ContainsKey(id + "_" + _season) ? id + "_" + _season : id;

    /// <summary>Per-cell tint, applied through alternative tiles.</summary>
    private readonly Dictionary<Vector2I, Color> _paint = [];
    /// <summary>
    /// Keyed by source, atlas cell and exact colour, so two shades that differ at all each get
    /// their own alternative tile.
    /// </summary>
    private readonly Dictionary<(int source, Vector2I atlas, Color colour), int> _painted = [];

    /// <summary>Bound at world load so <see cref="SetTile"/> can look up neighbouring cells and redraw
    /// connected textures around a placement.</summary>
    private WorldDimensions _dims;
    private Func<TileCoord, string> _cellAt;

    /// <summary>Connected textures join their neighbours on all four sides, so placing a tile also
    /// redraws every connected neighbour.</summary>
    public void SetTile(TileCoord c, string spriteId)
    {
        Draw(c, spriteId);
        if (_cellAt is null) return; // before Bind there is nothing to refer back to; a lone call has nothing to join

        // Neighbours are visited in the order up, right, down, left. Each one recomputes its own
        // mask, because the new tile changes that mask.
        foreach (var n in new[] { new TileCoord(c.X, c.Y - 1), new TileCoord(c.X + 1, c.Y), new TileCoord(c.X, c.Y + 1), new TileCoord(c.X - 1, c.Y) })
        {
            // Neighbours outside the world are skipped before the cell lookup, so cellAt is only
            // ever asked about coordinates inside the bounds.
            if (!_dims.Contains(n)) continue;
            var gid = _cellAt(n);
            if (gid is not null && _assets.Catalog.ConnectedFor(gid) is not null) Draw(n, gid);
        }
    }

    /// <summary>Store the bindings without redrawing, for when something else is about to call
    /// <see cref="Render"/> anyway or only later updates need the neighbourhood.</summary>
    public void Bind(WorldDimensions dims, Func<TileCoord, string> cellAt) { _dims = dims; _cellAt = cellAt; }

    /// <summary>Which (source, atlas) a sprite will draw as, without drawing it — for callers that need
    /// to move a cell between layers without losing which tile it is.</summary>
    public (int source, Vector2I atlas) TileFor(string spriteId)
    {
        if (_tiles.TryGetValue(spriteId, out var t)) return t;
        // The result is discarded; the call is kept only for whatever side effect Resolve has on
        // an id that is not registered.
        _assets.Catalog.Resolve(spriteId);
        return (DiagnosticSourceId, new(0, 0));
    }

    /// <summary>Connected placement has to resolve the mask against the neighbourhood it lands in rather
    /// than draw the base tile. Ids that are not connected fall back to the plain lookup.</summary>
    public (int source, Vector2I atlas) TileFor(TileCoord c, string id)
    {
        // With nothing bound there are no neighbours to read, so connected ids draw as their base
        // tile.
        if (_cellAt is null) return TileFor(id);
        var conn = _assets.Catalog.ConnectedFor(id);
        return conn is not null && _variants.TryGetValue((id, MaskAt(conn, c, _cellAt)), out var v) ? v : TileFor(id);
    }

    /// <summary>What <see cref="TileFor"/> would currently put at <paramref name="c"/>, or null where
    /// nothing is bound or placed. Same season skinning the renderer draws with.</summary>
    public (int source, Vector2I atlas)? ExpectedTile(TileCoord c)
    {
        var gid = _cellAt?.Invoke(c);
        return gid is null ? null : TileFor(c, Skinned(gid));
    }

    public void Render(WorldDimensions dims, Func<TileCoord, string> cellAt)
    {
        Bind(dims, cellAt);
        // Clearing first removes cells whose id is now null, because the loop below only draws
        // cells that are not null.
        Clear();
        for (var y = 0; y < dims.Height; y++)
            for (var x = 0; x < dims.Width; x++)
            {
                var c = new TileCoord(x, y);
                var gid = cellAt(c);
                if (gid is not null) Draw(c, gid);
            }
    }

    public Vector2 TileCenter(TileCoord c) => MapToLocal(new(c.X, c.Y));

    /// <summary>One tile's cell. Kept off the public surface: callers move tiles through
    /// <see cref="SetTile"/>, which is the single place the tileset decides what a placement looks like.</summary>
    private void Draw(TileCoord c, string spriteId)
    {
        var cell = new Vector2I(c.X, c.Y);
        if (spriteId is null) { EraseCell(cell); return; }

        // The skinned id is what gets looked up, so a seasonal id only picks up a connected
        // variant if it is registered as connected itself.
        var (src, atlas) = TileFor(c, Skinned(spriteId));
        // Alternative 0 is the untinted tile.
        SetCell(cell, src, atlas, _paint.TryGetValue(cell, out var colour) ? PaintedAlternative(src, atlas, colour) : 0);
    }

    public Color? PaintAt(TileCoord c) => _paint.TryGetValue(new(c.X, c.Y), out var colour) ? colour : null;

    /// <summary>Sets the tint of a cell and re-tints whatever is drawn there. <c>null</c> clears.</summary>
    public void SetPaint(TileCoord c, Color? colour)
    {
        var cell = new Vector2I(c.X, c.Y);
        if (colour is { } v) _paint[cell] = v;
        else if (!_paint.Remove(cell)) return;

        var source = GetCellSourceId(cell);
        if (source < 0) return; // nothing drawn here, so nothing to re-tint: the paint rides along on the next draw
        var atlas = GetCellAtlasCoords(cell);
        // The cell keeps its drawn source and atlas and only switches alternative, so a tinted
        // tile goes back to alternative 0 when it is cleared.
        SetCell(cell, source, atlas, colour is { } c2 ? PaintedAlternative(source, atlas, c2) : 0);
    }

    /// <summary>Tint is an alternative tile with the colour as its modulate, created on first use via
    /// <see cref="TileSetAtlasSource.CreateAlternativeTile"/>. Cached so a second cell of the same shade
    /// shares the variant.</summary>
    private int PaintedAlternative(int sourceId, Vector2I coords, Color colour)
    {
        if (_painted.TryGetValue((sourceId, coords, colour), out var alt)) return alt;
        // A source or tile that does not exist comes back untinted as alternative 0, and nothing
        // is cached, so a later call tries again.
        if (TileSet.GetSource(sourceId) is not TileSetAtlasSource source || !source.HasTile(coords)) return 0;

        alt = source.CreateAlternativeTile(coords);
        var data = source.GetTileData(coords, alt);
        // The alternative copies the base tile's origin so a tall sprite does not shift when it is
        // tinted.
        data.TextureOrigin = source.GetTileData(coords, 0).TextureOrigin;
        data.Modulate = colour;
        _painted[(sourceId, coords, colour)] = alt;
        return alt;
    }

    /// <summary>Neighbour mask of a connected texture at <paramref name="c"/>, with the world bounds as
    /// the in-bounds test.</summary>
    private int MaskAt(ConnectedTexture conn, TileCoord c, Func<TileCoord, string> cellAt)
        => conn.Mask(new TileCoordLike(c.X, c.Y),
            (x, y) => cellAt(new TileCoord(x, y)),
            (x, y) => _dims.Contains(new TileCoord(x, y)));
}
