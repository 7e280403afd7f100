using System.Collections.Generic;
using System.Linq;
using Godot;
using Talvizo.Core.Protocol;

namespace Talvizo.Client.Presentation;

/// <summary>"12.5lb" or "123lb", trailing zeros gone: the one way a fish's weight is written.</summary>
public static class FishLook
{
	/// <summary>What the current catches' tops weigh, per item: the first listed for each.</summary>
	public static void SetTopWeights(IEnumerable<FishTop> fish) =>
		tops = fish.GroupBy(f => f.ItemId).ToDictionary(g => g.Key, g => (int)g.First().Hundredths);

	/// <summary>
	/// Zero or negative weights never count as a top; a weight equal to the current top does.
	/// </summary>
	public static bool IsTopWeight(string itemId, int hundredths) =>
		hundredths > 0 && tops.TryGetValue(itemId, out var top) && hundredths >= top;

	/// <summary>The tooltip WEIGHT row's bright green.</summary>
	public static readonly Color TopWeightColor = new(0.45f, 0.95f, 0.45f);

	/// <summary>
	/// Empty until SetTopWeights runs, so nothing is a top weight before then.
	/// </summary>
	static IReadOnlyDictionary<string, int> tops = new Dictionary<string, int>();

	public static string Short(int hundredths)
	{
		// Example: 1250 hundredths is 12.5 and prints "12.5lb"; 12345 is 123.45, at 100 or over,
		// and rounds to "123lb".
		var pounds = hundredths / 100.0;
		return (pounds < 100
			? pounds.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)
			: ((int)System.Math.Round(pounds)).ToString()) + "lb";
	}
}

/// <summary>Fishing lines the server has said are out, each drawn from where the rod's tip is now.
///
/// A line is a bezier from the avatar's rod tip through a sagging middle to the spot's water, so
/// its end waggles with the avatar instead of flying off. The tip is read from the avatar every
/// frame rather than cached, because a cached tip is where the rod used to be.</summary>
public partial class FishingView : Node2D
{
	const float FlightSeconds = 0.6f;
	const float ReelSeconds = 0.35f;
	const float Sag = 9f;
	/// <summary>
	/// Tile size in pixels: server X and Y are cell coordinates, scaled by this.
	/// </summary>
	const int Cell = 32;
	static readonly Color LineColour = new(0.93f, 0.96f, 0.98f, 0.95f);

	readonly Dictionary<uint, Shown> _lines = new();
	AssetRegistry _assets;
	/// <summary>
	/// Defaults to no avatar so Show and _Process work before Initialize, treating every player as
	/// absent.
	/// </summary>
	System.Func<uint, PlayerAvatar> _avatarOf = _ => null;
	SoundPlayer _sounds;

	public int LinesShown => _lines.Count;

	/// The phase a player's line is in right now. Null if they are not fishing.
	public FishingPhase? PhaseOf(uint playerId) => _lines.TryGetValue(playerId, out var shown) ? shown.Phase : null;

	public void Initialize(AssetRegistry assets, System.Func<uint, PlayerAvatar> avatarOf,
		SoundPlayer sounds = null)
	{
		_assets = assets;
		_avatarOf = avatarOf;
		_sounds = sounds;
	}

	/// The sound a phase begins with: the cast, the line landing, the nibble, the bite, the fight,
	/// reeling in. Everything else is silence.
	static string SoundOf(FishingPhase phase) => phase switch
	{
		FishingPhase.Cast => "fish.cast",
		FishingPhase.Waiting => "fish.plop",
		FishingPhase.Nibble => "fish.nibble",
		FishingPhase.Bite => "fish.bite",
		FishingPhase.Fight => "fish.tug",
		FishingPhase.Reeling => "fish.reel",
		_ => null,
	};

	public void Show(FishingShown message)
	{
		var avatar = _avatarOf(message.PlayerId);
		if (message.Phase == FishingPhase.None)
		{
			// None takes the line away whatever the phase; only a line that was not being
			// reeled in snaps.
			if (_lines.TryGetValue(message.PlayerId, out var last) && last.Phase != FishingPhase.Reeling)
				_sounds?.PlayAt("fish.snap", last.Water, -3f, 0.05f);
			// Remove runs even with no line shown, and does nothing then.
			Remove(message.PlayerId);
			return;
		}
		if (!_lines.TryGetValue(message.PlayerId, out var shown))
		{
			shown = new Shown
			{
				Line = new Line2D
				{
					Width = 1, DefaultColor = LineColour, Antialiased = false, ZIndex = 1,
				},
				Bobber = new Sprite2D { Texture = _assets.GetSprite("fishing.bobber.float"), ZIndex = 2 },
				Ripple = new Sprite2D { Texture = _assets.GetSprite("fishing.ripple.0"), ZIndex = 1, Visible = false },
			};
			// All three are moved only by this node's own _Process, so they interpolate
			// between physics ticks.
			foreach (var node in new CanvasItem[] { shown.Line, shown.Ripple, shown.Bobber })
				node.PhysicsInterpolationMode = PhysicsInterpolationModeEnum.On;
			AddChild(shown.Line);
			AddChild(shown.Ripple);
			AddChild(shown.Bobber);
			_lines[message.PlayerId] = shown;
		}
		if (message.Phase == FishingPhase.Reeling)
			shown.ReelFrom = shown.Bobber.Position;
		shown.Phase = message.Phase;
		// Since restarts on every message, so each phase's animation and timing begin at zero.
		shown.Since = 0;
		// Water is the middle of the cell horizontally and its top edge vertically; cell (2, 3)
		// gives (80, 96).
		shown.Water = new Vector2(message.X * Cell + Cell / 2f, message.Y * Cell);
		avatar?.SetFishing(true);
		if (SoundOf(message.Phase) is { } voice)
		{
			// The cast is heard at the avatar; every other phase sound comes from the water.
			var noisy = message.Phase == FishingPhase.Cast && avatar is not null
				? ToLocal(avatar.GlobalPosition)
				: shown.Water;
			_sounds?.PlayAt(voice, noisy, -3f, 0.05f);
		}
	}

	public void Remove(uint playerId)
	{
		if (!_lines.Remove(playerId, out var shown))
			return;
		shown.Line.QueueFree();
		shown.Bobber.QueueFree();
		shown.Ripple.QueueFree();
		_avatarOf(playerId)?.SetFishing(false);
	}

	public void Clear()
	{
		foreach (var playerId in new List<uint>(_lines.Keys))
			Remove(playerId);
	}

	public override void _Process(double delta)
	{
		// Iterates a copy because Remove may delete entries during the loop.
		foreach (var (playerId, shown) in new List<KeyValuePair<uint, Shown>>(_lines))
		{
			shown.Since += delta;
			var avatar = _avatarOf(playerId);
			// A player whose avatar is gone loses their line.
			if (avatar is null)
			{
				Remove(playerId);
				continue;
			}
			avatar.SetFishing(true);
			var tip = avatar.RodTipGlobal is { } rod
				? ToLocal(rod)
				: ToLocal(avatar.GlobalPosition) + new Vector2(avatar.FacingLeftShown ? -14 : 14, -14);
			var end = shown.Water + new Vector2(0, -2);
			float sag = Sag;
			string sprite = "float";
			bool rippling = false;
			switch (shown.Phase)
			{
				case FishingPhase.Cast:
					float t = Mathf.Clamp((float)shown.Since / FlightSeconds, 0f, 1f);
					// Smoothstep easing: e is 0 at t 0, 0.5 at t 0.5, 1 at t 1, so the float
					// starts and lands slowly.
					float e = t * t * (3f - 2f * t);
					end = tip.Lerp(shown.Water + new Vector2(0, -2), e)
						+ new Vector2(0, -Mathf.Sin(Mathf.Pi * e) * 34f);
					sag = 3f * e;
					break;
				case FishingPhase.Waiting:
					// Alternates every half second between the float and bob sprites.
					if ((int)((float)shown.Since * 2f) % 2 == 1)
					{
						sprite = "bob";
						end += new Vector2(0, 1);
					}
					rippling = true;
					break;
				case FishingPhase.Nibble:
					sprite = "nibble";
					end += new Vector2(0, 1);
					rippling = true;
					break;
				case FishingPhase.Bite:
					sprite = shown.Since < 0.25 ? "splash" : "bite";
					end += new Vector2(0, 4);
					sag = 0;
					rippling = true;
					break;
				case FishingPhase.Tug:
					sprite = "bite";
					end += new Vector2(Mathf.Sin((float)shown.Since * 13) * 3, 5);
					sag = 0;
					rippling = true;
					break;
				case FishingPhase.Fight:
					// Swaps sprites eight times a second while the fish fights.
					sprite = (int)((float)shown.Since * 8) % 2 == 0 ? "splash" : "bite";
					end += new Vector2(Mathf.Sin((float)shown.Since * 30) * 2, 6);
					sag = 0;
					rippling = true;
					break;
				case FishingPhase.Reeling:
					float r = Mathf.Clamp((float)shown.Since / ReelSeconds, 0f, 1f);
					end = (shown.ReelFrom ?? shown.Water).Lerp(tip, r)
						+ new Vector2(0, -Mathf.Sin(Mathf.Pi * r) * 16f);
					sag = 0;
					// Once the float reaches the tip the line is removed, with no snap sound since
					// Remove does not play one.
					if (r >= 1f)
					{
						Remove(playerId);
						continue;
					}
					break;
			}
			shown.Bobber.Texture = _assets.GetSprite("fishing.bobber." + sprite);
			// Rounded to whole pixels so the nearest-filtered sprite does not shimmer.
			shown.Bobber.Position = end.Round();
			shown.Ripple.Visible = rippling;
			if (rippling)
			{
				// Cycles three ripple frames at 2.5 frames a second.
				shown.Ripple.Texture = _assets.GetSprite($"fishing.ripple.{(int)((float)shown.Since * 2.5f) % 3}");
				shown.Ripple.Position = shown.Water + new Vector2(0, 1);
			}
			// The line ends 5 pixels above the bobber's centre, at its top.
			var mouth = end + new Vector2(0, -5);
			var control = (tip + mouth) / 2f + new Vector2(0, sag);
			var curve = new Vector2[13];
			for (int i = 0; i < curve.Length; i++)
			{
				float a = (float)i / (curve.Length - 1);
				// Quadratic bezier from tip to mouth through control; 13 points give 12 segments,
				// with a = 0 at the tip and 1 at the mouth.
				curve[i] = tip * (1 - a) * (1 - a) + control * 2 * (1 - a) * a + mouth * a * a;
			}
			shown.Line.Points = curve;
		}
	}

	sealed class Shown
	{
		public FishingPhase Phase;
		public Vector2 Water;
		public double Since;
		public Vector2? ReelFrom;
		public Line2D Line;
		public Sprite2D Bobber, Ripple;
	}
}
