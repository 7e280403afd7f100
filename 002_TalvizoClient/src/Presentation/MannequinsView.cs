/*
 * Dresses mannequin blocks with avatar instances that show only clothing, one per tile. Show
 * builds the avatar on the first non-empty item list, then updates its look. An empty list frees
 * it. Initialize must run first, since new avatars need the assets and slot lookup. Each frame,
 * avatars whose tile no longer holds a mannequin block are hidden, and the rest are re-placed so
 * mirroring follows block changes.
 */
using System;
using System.Collections.Generic;
using Godot;
using Talvizo.Core.Items;
using Talvizo.Core.World;

namespace Talvizo.Client.Presentation;

public partial class MannequinsView : Node2D
{
	private const float Lift = 4f;

	private AssetRegistry _assets = null!;
	/// <summary>
	/// These defaults return null, so lookups before Initialize don't throw.
	/// </summary>
	private Func<string, WearSlot?> _slotOf = _ => null;
	private Func<TileCoord, ItemDefinition?> _blockAt = _ => null;
	private readonly Dictionary<TileCoord, PlayerAvatar> _dressed = new();

	public IReadOnlyList<string> WornShownAt(TileCoord tile)
		=> _dressed.TryGetValue(tile, out PlayerAvatar? avatar) ? avatar.LookShown : Array.Empty<string>();

	public bool BackBehindFigureAt(TileCoord tile)
		=> _dressed.TryGetValue(tile, out PlayerAvatar? avatar) && avatar.BackLayerBehindBlocks;

	public void Initialize(AssetRegistry assets, Func<string, WearSlot?> slotOf, Func<TileCoord, ItemDefinition?> blockAt)
	{
		_assets = assets;
		_slotOf = slotOf;
		_blockAt = blockAt;
	}

	public void Show(TileCoord tile, IReadOnlyList<string> items)
	{
		// An empty list is the removal signal. A tile with no avatar is simply ignored.
		if (items.Count == 0)
		{
			if (_dressed.Remove(tile, out PlayerAvatar? gone)) gone.QueueFree();
			return;
		}
		if (!_dressed.TryGetValue(tile, out PlayerAvatar? avatar))
		{
			avatar = GD.Load<PackedScene>("res://scenes/player/PlayerAvatar.tscn").Instantiate<PlayerAvatar>();
			AddChild(avatar);
			avatar.Initialize(_assets);
			avatar.ShowClothesOnly();
			_dressed[tile] = avatar;
		}
		avatar.SetLook(items, _slotOf);
		Place(tile, avatar);
	}

	private void Place(TileCoord tile, PlayerAvatar avatar)
	{
		// Mirrored when the block definition has MirrorOf. The avatar goes at the tile centre
		// raised by Lift, so tile (2,3) gives (80, 108).
		bool mirrored = _blockAt(tile)?.MirrorOf is not null;
		avatar.Present(tile.X * 32 + 16, tile.Y * 32 + 16 - Lift, 0, onFloor: true, mirrored);
	}

	public override void _Process(double delta)
	{
		foreach ((TileCoord tile, PlayerAvatar avatar) in _dressed)
		{
			bool standing = _blockAt(tile)?.Mannequin == true;
			// Hidden avatars stay in the dictionary and reappear when a mannequin returns to the
			// tile.
			avatar.Visible = standing;
			if (standing) Place(tile, avatar);
		}
	}
}
