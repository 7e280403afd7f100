/*
 * Keeps one vending record per tile and paints each one's item icon on its tile. Upsert and Remove
 * change the map and queue a redraw, then _Draw walks every entry, skipping any with no item id or
 * no sprite (including before Initialize has run), and fades the icon unless the item is both in
 * stock and for sale.
 */
using System.Collections.Generic;
using Godot;
using Talvizo.Core.Protocol;
using Talvizo.Core.World;

namespace Talvizo.Client.Presentation;

/// Vending machines : each shows the item it sells, faded when it is out of stock or not for sale.
public partial class VendingView : Node2D
{
	private readonly Dictionary<TileCoord, VendShown> _machines = new();
	private AssetRegistry? _assets;

	public void Initialize(AssetRegistry assets)
	{
		_assets = assets;
	}

	public int Count => _machines.Count;

	public VendShown? At(TileCoord tile) => _machines.GetValueOrDefault(tile);

	public IEnumerable<VendShown> All => _machines.Values;

	public void Upsert(VendShown shown)
	{
		// A later record for the same tile replaces the earlier one.
		_machines[new TileCoord((int)shown.X, (int)shown.Y)] = shown;
		QueueRedraw();
	}

	public void Remove(TileCoord tile)
	{
		if (_machines.Remove(tile))
		{
			QueueRedraw();
		}
	}

	public override void _Draw()
	{
		foreach (var (tile, shown) in _machines)
		{
			if (string.IsNullOrEmpty(shown.ItemId))
			{
				continue;
			}

			var tex = _assets?.GetSprite(shown.ItemId);
			if (tex is null)
			{
				continue;
			}

			var alpha = shown.InStock && shown.ForSale ? Colors.White : new Color(1f, 1f, 1f, 0.35f);
			// The 13-pixel icon sits 7 right and 5 down inside the 32-pixel tile, so tile (2, 1)
			// draws at (71, 37).
			var pos = new Vector2(tile.X * 32 + 7, tile.Y * 32 + 5);
			DrawTextureRect(tex, new Rect2(pos, new Vector2(13, 13)), false, alpha);
		}
	}
}
