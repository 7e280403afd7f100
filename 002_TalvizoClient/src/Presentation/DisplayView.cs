using Godot;
using System.Collections.Generic;
using Talvizo.Core.World;

namespace Talvizo.Client.Presentation;

/// <summary>
/// Renders display cases from a snapshot: whatever each one shows at its own moment. No story in
/// here, and nothing read off the dynamic world on the server thread; the client only ever has
/// what the wire told it.
/// </summary>
public partial class DisplayView : Node2D
{
	/// <summary>
	/// Keyed by tile, so a case holds at most one item; showing a new one replaces the old.
	/// </summary>
	private readonly Dictionary<TileCoord, string> _shown = new();
	private AssetRegistry _assets = null!;
	private string _season;

	public void Initialize(AssetRegistry assets) => _assets = assets;

	/// <summary>What the case at this tile shows, or null for an empty one. Tests read it back.</summary>
	public string At(TileCoord tile) => _shown.GetValueOrDefault(tile);

	/// <summary>
	/// Which season the local plot is in. Setting it redraws right away, so a flower in the case
	/// turns before it comes up rather than when the case is next shown something.
	/// </summary>
	public string Season
	{
		get => _season;
		set
		{
			if (_season == value) return;
			_season = value;
			QueueRedraw();
		}
	}

	/// <summary>A case now shows this item; "" empties it.</summary>
	public void Show(TileCoord tile, string itemId)
	{
		// An empty id removes the entry rather than storing "", so At returns null and _Draw never
		// draws a blank sprite.
		if (itemId.Length == 0) _shown.Remove(tile);
		else _shown[tile] = itemId;
		QueueRedraw();
	}

	public override void _Draw()
	{
		// A seasonal sprite is used only when it exists: item "rose" in season "spring" draws
		// "rose_spring", else plain "rose".
		foreach ((TileCoord tile, string item) in _shown)
			DrawTextureRect(_assets.GetSprite(_season != null && _assets.HasSprite(item + "_" + _season)
				? item + "_" + _season : item),
				new Rect2(tile.X * 32 + 4, tile.Y * 32 + 3, 24, 24), false);
	}
}
