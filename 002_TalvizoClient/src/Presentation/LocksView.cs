/*
 * Keeps the client's record of lock areas and draws them. Each lock is stored under its own block
 * coordinate, and a reverse index maps every tile it covers back to that block. Upsert replaces
 * any earlier entry for the same block before re-indexing its tiles, and Remove clears both maps,
 * so tile lookups stay in step with the known locks. _Draw tints each non-realm area green or red
 * by access and borders its outer edges. While wrench mode is on, it also puts an icon on every
 * lock.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;
using Talvizo.Core.Protocol;
using Talvizo.Core.World;

namespace Talvizo.Client.Presentation;

public partial class LocksView : Node2D
{
	public static readonly Color Yours = new(0.35f, 0.95f, 0.45f);
	public static readonly Color NotYours = new(1f, 0.32f, 0.28f);

	private const float FaintFill = 0.05f;
	private const float FaintBorder = 0.35f;

	public Texture2D? WrenchIcon { get; set; }

	/// <summary>
	/// Keyed by (state.X, state.Y). If two locks list the same tile, the later upsert owns it in
	/// _blockOfTile.
	/// </summary>
	private readonly Dictionary<TileCoord, LockState> _byBlock = new();
	private readonly Dictionary<TileCoord, TileCoord> _blockOfTile = new();

	private bool _wrench;

	public void ShowWrench(bool on)
	{
		if (_wrench == on) return;
		_wrench = on;
		QueueRedraw();
	}

	/// <summary>
	/// True only when wrench mode is on and at least one lock is known.
	/// </summary>
	public bool WrenchShown => _wrench && _byBlock.Count > 0;

	public Color? OutlineColour(TileCoord block)
	{
		// Realm locks get no outline colour, the same as unknown blocks.
		if (!_byBlock.TryGetValue(block, out LockState state) || state.Realm) return null;
		return state.YouHaveAccess ? Yours : NotYours;
	}

	public int Count => _byBlock.Count;

	/// <summary>
	/// Takes the first realm-flagged lock in dictionary enumeration order, or null.
	/// </summary>
	public LockState? Realm => _byBlock.Values.FirstOrDefault(l => l.Realm);

	public LockState? LockAt(TileCoord block) => _byBlock.GetValueOrDefault(block);

	public LockState? AreaOf(TileCoord tile)
	{
		if (!_blockOfTile.TryGetValue(tile, out TileCoord block)) return null;
		// The indexer cannot miss, because Upsert and Remove only leave tile entries that point at
		// a block still in _byBlock.
		return _byBlock[block];
	}

	public void Upsert(LockState state)
	{
		TileCoord coord = new(state.X, state.Y);
		// Clears the previous state's tiles first, so tiles dropped from the new state stop
		// resolving to this block.
		Remove(coord);
		_byBlock[coord] = state;
		foreach ((ushort x, ushort y) in state.Tiles)
			_blockOfTile[new TileCoord(x, y)] = coord;
		QueueRedraw();
	}

	public void Remove(TileCoord block)
	{
		if (!_byBlock.Remove(block, out LockState? state)) return;
		foreach ((ushort x, ushort y) in state.Tiles)
			_blockOfTile.Remove(new TileCoord(x, y));
		QueueRedraw();
	}

	private TileCoord? _shown;

	public TileCoord? Hovered => _shown;

	public void ShowAround(TileCoord? hovered)
	{
		// If the hovered tile is itself a lock block, it is used. Otherwise the tile index is
		// checked, and the result is null when neither matches.
		_shown = hovered is { } h && _byBlock.ContainsKey(h)
			? h
			: hovered is { } t && _blockOfTile.TryGetValue(t, out TileCoord block) ? block : null;
	}

	public override void _Draw()
	{
		foreach ((TileCoord block, LockState state) in _byBlock)
		{
			if (!state.Realm)
			{
				Color tone = state.YouHaveAccess ? Yours : NotYours;
				Color fill = tone with { A = FaintFill };
				Color border = tone with { A = FaintBorder };
				// The set gives fast neighbour checks. Each tile gets a faint 32px fill plus a 2px
				// border strip on every side whose neighbour is outside the same lock. For tiles
				// (0,0) and (1,0), (0,0) gets top, bottom and left strips but no right strip.
				HashSet<TileCoord> mine = state.Tiles.Select(p => new TileCoord(p.X, p.Y)).ToHashSet();
				foreach (TileCoord tile in mine)
				{
					Vector2 origin = new(tile.X * 32, tile.Y * 32);
					DrawRect(new Rect2(origin, new Vector2(32, 32)), fill);
					if (!mine.Contains(new TileCoord(tile.X, tile.Y - 1)))
						DrawRect(new Rect2(origin, new Vector2(32, 2)), border);
					if (!mine.Contains(new TileCoord(tile.X, tile.Y + 1)))
						DrawRect(new Rect2(origin + new Vector2(0, 30), new Vector2(32, 2)), border);
					if (!mine.Contains(new TileCoord(tile.X - 1, tile.Y)))
						DrawRect(new Rect2(origin, new Vector2(2, 32)), border);
					if (!mine.Contains(new TileCoord(tile.X + 1, tile.Y)))
						DrawRect(new Rect2(origin + new Vector2(30, 0), new Vector2(2, 32)), border);
				}
			}
			// This check sits outside the realm test, so realm locks get the icon too. It is 16px
			// square at (block.X*32+18, block.Y*32-6), overhanging the block's top-right corner.
			if (_wrench && WrenchIcon is not null)
				DrawTextureRect(WrenchIcon, new Rect2(block.X * 32 + 32 - 14, block.Y * 32 - 6, 16, 16), false);
		}
	}
}
