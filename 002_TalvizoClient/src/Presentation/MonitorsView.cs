/*
 * Draws monitor screens, showing either a heartbeat animation or a flat line per tile's online
 * flag. It also shows a placer name label over the monitor nearest the player's body. SetPulse
 * creates each tile's sprite and label lazily. Each frame, _Process shows them only while the cell
 * id resolves to an item whose Text kind is Monitor. It picks the closest such tile among those
 * the body box overlaps and parses that tile's text with Placer. Until Initialize runs, the
 * callbacks return null.
 */
using System;
using System.Collections.Generic;
using Godot;
using Talvizo.Core.Auth;
using Talvizo.Core.Items;
using Talvizo.Core.World;

namespace Talvizo.Client.Presentation;

public partial class MonitorsView : Node2D
{
	public const int BeatFrames = 4;
	private const double BeatSeconds = 0.18;
	private const float BodyHalfWidth = 10;
	private const float BodyHalfHeight = 14;
	private const float NameLift = 24f;
	private static readonly Color Grey = new(0.6f, 0.6f, 0.62f);
	private const float Greyed = 0.4f;

	private AssetRegistry _assets = null!;
	private ItemCatalog? _items;
	private Func<TileCoord, string?> _cellAt = _ => null;
	private Func<TileCoord, string?> _textAt = _ => null;
	private Func<Vector2?> _body = () => null;
	private readonly Dictionary<TileCoord, Shown> _shown = new();
	/// <summary>
	/// Accumulated delta drives the beat: frame = floor(clock/0.18) % 4, so a clock of 0.75 gives 4
	/// and then frame 0.
	/// </summary>
	private double _clock;

	public bool? BeatingAt(TileCoord tile)
		=> _shown.TryGetValue(tile, out Shown shown) && shown.Screen.Visible ? shown.Online : null;

	public string? NameShownAt(TileCoord tile)
		=> _shown.TryGetValue(tile, out Shown shown) && shown.Name.Visible ? shown.Name.Text : null;

	public void Initialize(AssetRegistry assets, ItemCatalog? items, Func<TileCoord, string?> cellAt,
		Func<TileCoord, string?> textAt, Func<Vector2?> body)
	{
		_assets = assets;
		_items = items;
		_cellAt = cellAt;
		_textAt = textAt;
		_body = body;
	}

	public void SetPulse(TileCoord tile, bool online)
	{
		if (!_shown.TryGetValue(tile, out Shown? shown))
		{
			Vector2 origin = new Vector2(tile.X, tile.Y) * 32;
			shown = new Shown
			{
				Screen = new Sprite2D { Centered = false, Position = origin, TextureFilter = TextureFilterEnum.Nearest },
				Name = new Label
				{
					Visible = false,
					HorizontalAlignment = HorizontalAlignment.Center,
					ZAsRelative = false,
					VisibilityLayer = 2,
					ZIndex = 3000,
					MouseFilter = Control.MouseFilterEnum.Ignore,
				},
			};
			shown.Name.AddThemeConstantOverride("outline_size", 4);
			shown.Name.AddThemeColorOverride("font_outline_color", new Color(0.06f, 0.06f, 0.09f));
			shown.Name.AddThemeFontSizeOverride("font_size", 11);
			AddChild(shown.Screen);
			AddChild(shown.Name);
			_shown[tile] = shown;
		}
		// Existing entries only change their flag. Their position is fixed when they are created.
		shown.Online = online;
	}

	public static (StaffRole Role, string Name)? Placer(string? text)
	{
		if (string.IsNullOrEmpty(text)) return null;
		// The text is parsed as "role|name". "1|abc" gives role 1 and "abc" if 1 is a defined
		// StaffRole. A missing or leading bar, a non-byte prefix or an undefined role makes the
		// whole text the name with the Player role. Only the first bar splits.
		int split = text.IndexOf('|');
		return split > 0 && byte.TryParse(text[..split], out byte role) && Enum.IsDefined((StaffRole)role)
			? ((StaffRole)role, text[(split + 1)..])
			: (StaffRole.Player, text);
	}

	private bool IsMonitor(string? id) => _items?.Get(id)?.Text is TileTextKind.Monitor;

	public override void _Process(double delta)
	{
		_clock += delta;
		TileCoord? near = null;
		if (_body() is { } at)
		{
			// The body box is 20x28 around the body position. At (40,50) it covers tiles x 0..1
			// and y 1. The -0.01 stops an edge lying exactly on a tile boundary from taking in the
			// next tile.
			int left = (int)Mathf.Floor((at.X - BodyHalfWidth) / 32);
			int right = (int)Mathf.Floor((at.X + BodyHalfWidth - 0.01f) / 32);
			int top = (int)Mathf.Floor((at.Y - BodyHalfHeight) / 32);
			int bottom = (int)Mathf.Floor((at.Y + BodyHalfHeight - 0.01f) / 32);
			float close = float.MaxValue;
			for (int ty = top; ty <= bottom; ty++)
				for (int tx = left; tx <= right; tx++)
				{
					TileCoord tile = new TileCoord(tx, ty);
					if (!_shown.ContainsKey(tile) || !IsMonitor(_cellAt(tile))) continue;
					float distance = at.DistanceSquaredTo(new Vector2((tx + 0.5f) * 32, (ty + 0.5f) * 32));
					// Strict < keeps the first tile in row-major order when distances tie.
					if (distance < close)
					{
						close = distance;
						near = tile;
					}
				}
		}
		int frame = (int)(_clock / BeatSeconds) % BeatFrames;
		foreach ((TileCoord tile, Shown shown) in _shown)
		{
			bool live = IsMonitor(_cellAt(tile));
			shown.Screen.Visible = live;
			if (!live)
			{
				shown.Name.Visible = false;
				continue;
			}
			shown.Screen.Texture = _assets.GetSprite(shown.Online ? $"monitor.screen_beat_{frame}" : "monitor.screen_flat");
			(StaffRole Role, string Name)? placer = Placer(_textAt(tile));
			shown.Name.Visible = placer is not null && near == tile;
			// The text is compared first, so the colour override is only re-added when the placer
			// changes. The colour is the role colour blended 40% toward grey.
			if (shown.Name.Visible && shown.Name.Text != PlayerAvatar.NameText(placer!.Value.Name, placer.Value.Role))
			{
				shown.Name.Text = PlayerAvatar.NameText(placer!.Value.Name, placer.Value.Role);
				shown.Name.AddThemeColorOverride("font_color", PlayerAvatar.NameColor(placer.Value.Role).Lerp(Grey, Greyed));
			}
			if (shown.Name.Visible)
			{
				// The label is sized to its minimum, centred over the tile, and raised by its own
				// height plus NameLift.
				Vector2 size = shown.Name.GetMinimumSize();
				shown.Name.Size = size;
				shown.Name.Position = new Vector2((tile.X + 0.5f) * 32 - size.X / 2, tile.Y * 32 - size.Y - NameLift);
			}
		}
	}

	/// <summary>
	/// Holds one tile's screen sprite, name label and last online flag.
	/// </summary>
	private sealed class Shown
	{
		public required Sprite2D Screen;
		public required Label Name;
		public bool Online;
	}
}
