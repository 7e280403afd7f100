using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Talvizo.Core.Protocol;
using Talvizo.Core.World;

namespace Talvizo.Client.Presentation;

/// Planted trees, drawn as a trunk with a crown and spots on top for each growth stage,
/// and fruit shown over them once the tree is ripe.
///
/// The trunk is never tinted — only the crown and spots are, which is what seed colour
/// means. A clear seed keeps its colours but is drawn partly transparent.
///
/// A baby is the whole tree kept small : the young art at half scale.
public partial class TreesView : Node2D
{
	private readonly Dictionary<TileCoord, Tree> _trees = new();

	/// Fruit dodges the stem, trunk and leaves on purpose : it is read as offsets from
	/// the tile so it moves with the tree, rather than baked into a bigger texture.
	private static readonly Vector2[] FruitSpots =
	{
		new(9, 11), new(23, 11), new(16, 15), new(9, 20), new(23, 20), new(16, 7),
	};

	private AssetRegistry? _assets;
	private Func<string, string?> _cropOf = _ => null;

	/// Everything drawn for one planted tree, plus the clock it ripens on.
	private sealed record Tree(
		string SeedId,
		string? CropId,
		string Shape,
		Sprite2D Body,
		Sprite2D Crown,
		Sprite2D Spots,
		Sprite2D[] Crop,
		ulong GrowMs,
		ulong ReadyAtMs,
		int Fruit)
	{
		public TreeStage? Shown { get; set; }
		public Vector2 Origin { get; init; }
	}

	/// The alpha a clear seed's crown and spots are drawn at.
	public const float ClearAlpha = 0.55f;

	private static readonly Dictionary<string, Dictionary<TreeStage, (string Body, string Crown, string Spots)>> StageSprites = new()
	{
		["leafy"] = Stages("tree.young.crown", "tree.young.spots", "tree.older.crown", "tree.older.spots", "tree.mature.crown", "tree.mature.spots"),
		["pine"] = Stages("tree.pine.young.crown", "tree.pine.young.spots", "tree.pine.older.crown", "tree.pine.older.spots", "tree.pine.mature.crown", "tree.pine.mature.spots"),
		["airy"] = Stages("tree.airy.young.crown", "tree.airy.young.spots", "tree.airy.older.crown", "tree.airy.older.spots", "tree.airy.mature.crown", "tree.airy.mature.spots"),
	};

	private const float BabyScale = 0.5f;

	/// Every trunk shares one stem, so it lives here rather than in any one of the kits.
	private static Dictionary<TreeStage, (string Body, string Crown, string Spots)> Stages(
		string youngCrown, string youngSpots,
		string olderCrown, string olderSpots,
		string matureCrown, string matureSpots) => new()
		{
			[TreeStage.Sapling] = ("tree.sapling", "tree.sapling.crown", "tree.sapling.spots"),
			[TreeStage.Young] = ("tree.young", youngCrown, youngSpots),
			[TreeStage.Older] = ("tree.mature", olderCrown, olderSpots),
			[TreeStage.Mature] = ("tree.mature", matureCrown, matureSpots),
		};

	public int Count => _trees.Count;

	public void Initialize(AssetRegistry assets, Func<string, string?> cropOf)
	{
		_assets = assets;
		_cropOf = cropOf;
	}

	public bool Has(TileCoord tile) => _trees.ContainsKey(tile);

	/// What's growing on this tree right now. None of it until the tree is `Mature` :
	/// a tree that isn't ready can't be picked, so showing the fruit early would only
	/// advertise something you can't have yet.
	public int FruitShown(TileCoord tile) =>
		_trees.TryGetValue(tile, out var tree) && StageOf(tree, Time.GetTicksMsec()) == TreeStage.Mature
			? tree.Crop.Count(c => c.Visible)
			: 0;

	/// The stage this tree is at right now, by its clock.
	public TreeStage? StageAt(TileCoord tile) =>
		_trees.TryGetValue(tile, out var tree) ? StageOf(tree, Time.GetTicksMsec()) : null;

	/// What was sown in this tree, and how many seconds until it's ready.
	public (string SeedId, double ReadyIn)? Info(TileCoord tile)
	{
		if (!_trees.TryGetValue(tile, out var tree)) return null;
		var now = Time.GetTicksMsec();
		// The check for now past ReadyAtMs comes first because these are ulongs and the
		// subtraction would wrap around instead of going negative.
		return (tree.SeedId, now >= tree.ReadyAtMs ? 0 : (tree.ReadyAtMs - now) / 1000.0);
	}

	/// The tint on this tree's crown.
	public Color? CrownColour(TileCoord tile) =>
		_trees.TryGetValue(tile, out var tree) ? tree.Crown.Modulate : null;

	/// The art kit this tree is drawn from.
	public string? ShapeAt(TileCoord tile) =>
		_trees.TryGetValue(tile, out var tree) ? tree.Shape : null;

	public void Add(TreePlanted planted)
	{
		var tile = new TileCoord((int)planted.X, (int)planted.Y);
		// Planting on an occupied tile frees the old tree's sprites first, so nothing is left
		// orphaned on screen.
		Remove(tile);

		var origin = new Vector2(tile.X * 32, tile.Y * 32);
		var body = new Sprite2D { Centered = false, Position = origin };
		var (crownTint, spotsTint) = _assets!.SeedColours(planted.SeedId);

		// Every kit is neutral and the crown and spots on top are recoloured to the
		// seed's pair, so the seed sets the colour without painting over the shape
		// that says what it is. The trunk is never tinted at all — colour on the trunk
		// would only blur the shape the mutation is telling you about.
		var look = _assets.LookOf(planted.SeedId);
		// A missing look, or a kit name not found in StageSprites, falls back to "leafy", so the
		// StageSprites lookup in Refresh always finds its key.
		var shape = look is not null && StageSprites.ContainsKey(look.Tree) ? look.Tree : "leafy";
		// A clear seed keeps its colours but drops to the clear alpha.
		if (look?.Clear == true)
		{
			crownTint.A = ClearAlpha;
			spotsTint.A = ClearAlpha;
		}

		var crown = new Sprite2D { Centered = false, Modulate = crownTint };
		var spots = new Sprite2D { Centered = false, Modulate = spotsTint };
		body.AddChild(crown);
		body.AddChild(spots);

		var cropId = _cropOf(planted.SeedId);

		// The fruit is added *after* the body on purpose : it is drawn last, on top of the crown, so it stays visible instead of being buried under it.
		AddChild(body);

		// A fruit count of 0 is treated as 1, and anything above the number of FruitSpots is
		// capped. Example: 9 becomes 6. This keeps FruitSpots[i] in range.
		var fruit = Mathf.Clamp(planted.Fruit == 0 ? 1 : planted.Fruit, 1, FruitSpots.Length);
		var crop = new Sprite2D[fruit];
		for (var i = 0; i < fruit; i++)
		{
			crop[i] = new Sprite2D
			{
				Texture = cropId is null ? null : _assets.GetSprite(cropId),
				Scale = new Vector2(0.34f, 0.34f),
				Position = origin + FruitSpots[i],
				Visible = false,
			};
			AddChild(crop[i]);
		}

		var tree = new Tree(planted.SeedId, cropId, shape, body, crown, spots, crop,
			(ulong)planted.GrowMs, Time.GetTicksMsec() + (ulong)planted.RemainingMs, (int)planted.Fruit)
		{
			Origin = origin,
		};
		_trees[tile] = tree;
		// The first stage is drawn right away rather than waiting for the next _Process.
		Refresh(tree, Time.GetTicksMsec());
	}

	public void Remove(TileCoord tile)
	{
		if (!_trees.Remove(tile, out var tree)) return;
		tree.Body.QueueFree();
		// The fruit sprites are added to this node, not to the body, so freeing the body does not
		// take them with it.
		foreach (var c in tree.Crop) c.QueueFree();
	}

	public override void _Process(double delta)
	{
		// A tree ripens on its own, so the trunk grows without the server doing anything.
		var now = Time.GetTicksMsec();
		foreach (var tree in _trees.Values) Refresh(tree, now);
	}

	private static TreeStage StageOf(Tree tree, ulong nowMs)
	{
		if (nowMs >= tree.ReadyAtMs) return TreeStage.Mature;
		// Elapsed time is rebuilt from what remains, so a tree whose remaining time exceeds GrowMs
		// reads as just planted. Example: GrowMs 9000 with 4000 left gives elapsed 5000, and 15000
		// ≥ 9000 but < 18000, so it is Young.
		var elapsed = tree.GrowMs - Math.Min(tree.GrowMs, tree.ReadyAtMs - nowMs);
		// Thirds : sapling for the first third of the growing time, young for the second, older for the last.
		if (elapsed * 3 >= tree.GrowMs) return elapsed * 3 >= tree.GrowMs * 2 ? TreeStage.Older : TreeStage.Young;
		return TreeStage.Sapling;
	}

	private void Refresh(Tree tree, ulong nowMs)
	{
		var stage = StageOf(tree, nowMs);
		// Shown starts null, so the first Refresh always sets the textures. After that, textures
		// are only swapped when the stage changes, not every frame.
		if (tree.Shown == stage) return;
		tree.Shown = stage;

		// A sapling is the young tree scaled down, drawn with the young sprites.
		var baby = stage == TreeStage.Sapling;
		var (body, crown, spots) = StageSprites[tree.Shape][baby ? TreeStage.Young : stage];
		tree.Body.Scale = Vector2.One * (baby ? BabyScale : 1f);

		// Scaling happens about the body's top-left corner, so a shrunk sapling is shifted to stand centred on the tile's bottom edge.
		tree.Body.Position = tree.Origin + (baby ? new Vector2(32f, 32f) * BabyScale * new Vector2(0.5f, 1f) : Vector2.Zero);

		tree.Body.Texture = _assets!.GetSprite(body);
		tree.Crown.Texture = _assets.GetSprite(crown);
		tree.Spots.Texture = _assets.GetSprite(spots);

		// Only once ripe : the same rule `FruitShown` reports it by, so what's drawn can't disagree with what it counts.
		foreach (var c in tree.Crop) c.Visible = stage == TreeStage.Mature && c.Texture is not null;
	}
}
