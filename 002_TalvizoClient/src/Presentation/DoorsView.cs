using System;
using System.Collections.Generic;
using Godot;
using Talvizo.Core.Items;
using Talvizo.Core.World;

namespace Talvizo.Client.Presentation;

/// <summary>
/// How a keep's doors look and move, for everyone standing in the room.
/// </summary>
/// <remarks>
/// Local, like DisplayView: the snapshot carries each door's standing, not how far through a
/// swing it is. Every client opens a door the same way from the same wire at the same time, so
/// nobody needs to bless one.
/// </remarks>
public partial class DoorsView : Node2D
{
	/// <summary>Frames in a swing; the last one reads as fully open.</summary>
	public const int SwingFrames = 3;

	/// <summary>60ms a frame. A swing you can see start.</summary>
	private const double FrameSeconds = 0.06;

	// Half the extent of the bodies that open them, in pixels.
	private const float BodyHalfWidth = 10f, BodyHalfHeight = 14f;

	private readonly Dictionary<TileCoord, Swing> _swings = new();
	public event Action<string, Vector2> SoundWanted;

	private AssetRegistry _assets = null!;
	private ItemCatalog _items = null!;
	// Bound, not read off a snapshot here: Session makes the maps, and another client's are none
	// of this class's business.
	private Func<TileCoord, string> _cellAt = _ => null;
	private Func<IEnumerable<Vector2>> _bodies = Array.Empty<Vector2>;

	private sealed class Swing
	{
		public required Sprite2D Sprite;        // a child, freed when the swing ends
		public required string DoorId;
		public int Frame;                   // 0 shut.
		public double Wait;
	}

	/// <summary>How far through its swing the door at <paramref name="tile"/> is: 0 shut.</summary>
	public int FrameAt(TileCoord tile) => _swings.TryGetValue(tile, out Swing s) ? s.Frame : 0;

	public void Initialize(AssetRegistry assets, ItemCatalog items,
	                       Func<TileCoord, string> cellAt, Func<IEnumerable<Vector2>> bodies)
	{
		_assets = assets;
		_items = items;
		_cellAt = cellAt;
		_bodies = bodies;
	}

	/// <summary>The sprite for one frame of a door's swing: <c>block.ward.iron</c> at 3 is <c>door.ward.iron.f3</c>.</summary>
	private static string FrameSprite(string doorId, int frame) => "door." + doorId["block.".Length..] + ".f" + frame;

	private bool IsKeepDoor(string id)
	{
		ItemDefinition d = _items.Get(id);             // null for empty floor under a door
		return d != null && (d.Gate != null || d.VariantOf != null);
	}

	public override void _Process(double delta)
	{
		HashSet<TileCoord> open = new();

		foreach (Vector2 at in _bodies())
		{
			// A body's box may span several tiles. A body at X 40 covers pixels 30 to 49.99, so
			// tiles 0 and 1. The .01 keeps an edge landing exactly on a tile boundary from
			// counting the next tile.
			int left = Mathf.FloorToInt((at.X - BodyHalfWidth) / 32f);
			int right = Mathf.FloorToInt((at.X + BodyHalfWidth - .01f) / 32f);
			int top = Mathf.FloorToInt((at.Y - BodyHalfHeight) / 32f);
			int bottom = Mathf.FloorToInt((at.Y + BodyHalfHeight - .01f) / 32f);
			for (int y = top; y <= bottom; y++)
				for (int x = left; x <= right; x++)
				{
					var tile = new TileCoord(x, y);
					if (IsKeepDoor(_cellAt(tile))) open.Add(tile);
				}
		}

		foreach (TileCoord t in open)
		{
			// A door already swinging keeps its current frame; only newly covered doors get a
			// sprite and an opening sound.
			if (_swings.ContainsKey(t)) continue;
			string id = _cellAt(t);                    // this frame's cell, door or not
			// The cell can be null, since IsKeepDoor above read the same tile through the same
			// binding; skip then rather than start a swing with no door.
			if (id == null) continue;
			var sprite = new Sprite2D { Centered = false, Position = new Vector2(t.X, t.Y) * 32, TextureFilter = CanvasItem.TextureFilterEnum.Nearest };
			AddChild(sprite);
			_swings[t] = new Swing { Sprite = sprite, DoorId = id };
			SoundWanted?.Invoke("door_open", sprite.Position + new Vector2(16, 16));  // from the middle of the door, not its top-left corner
		}

		var ended = new List<TileCoord>();
		foreach ((TileCoord t, Swing s) in _swings)
		{
			// The cell is reread every frame; if it stops being a keep door the swing ends at
			// once, without a closing sound.
			if (_cellAt(t) is not string id || !IsKeepDoor(id)) { ended.Add(t); continue; }  // the keep was stripped or the wall raised under us
			// Refreshed each frame so a door swapped for a variant draws the new variant's frames.
			s.DoorId = id;
			s.Wait -= delta;
			if (s.Wait <= 0)
			{
				// Standing in the doorway drives toward fully open; leaving drives back to shut,
				// one frame per FrameSeconds.
				int target = open.Contains(t) ? SwingFrames : 0;
				if (s.Frame != target)
				{
					s.Frame += Math.Sign(target - s.Frame);
					s.Wait = FrameSeconds;

					// Reaching frame 0 ends the swing. The continue skips the texture update
					// because the sprite is freed below.
					if (s.Frame == 0)
					{
						SoundWanted?.Invoke("door_close", s.Sprite.Position + new Vector2(16, 16));
						ended.Add(t);
						continue;
					}
				}
			}
			s.Sprite.Texture = s.Frame > 0 ? _assets.GetSprite(FrameSprite(s.DoorId, s.Frame)) : null;
		}
		// Removal waits until here because _swings cannot change while it is being enumerated.
		foreach (TileCoord t in ended)
		{
			_swings[t].Sprite.QueueFree();
			_swings.Remove(t);
		}
	}
}
