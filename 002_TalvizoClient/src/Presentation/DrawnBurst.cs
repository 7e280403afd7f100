using System;
using System.Collections.Generic;
using Godot;

namespace Talvizo.Client.Presentation;

/// <summary>
/// One wisp as drawn at a moment: its texture, where its centre is, its scale, rotation and tint.
/// </summary>
public readonly record struct Wisp(Texture2D Texture, Vector2 At, Vector2 Scale, float Degrees, Color Colour);

/// <summary>
/// A burst of hand-drawn line-art wisps.
/// </summary>
/// <remarks>
/// Textured quads centred on <see cref="Wisp.At"/>, produced each frame by loops the caller
/// supplies as functions of the burst's local clock. The clock is Godot's and not part of the
/// world: a burst is purely presentational.
/// </remarks>
public partial class DrawnBurst : Node2D
{
	private readonly IReadOnlyList<WispAt> _wisps;
	private readonly double _length;
	private readonly double _loop;
	private double _t;

	/// <param name="wisps">The loops producing each frame. Each may return null to draw nothing.</param>
	/// <param name="length">Seconds it lives.</param>
	/// <param name="loop">Seconds before the clock the loops see wraps. 0 never wraps.</param>
	public DrawnBurst(IReadOnlyList<WispAt> wisps, double length, double loop = 0)
	{
		_wisps = wisps;
		_length = length;
		_loop = loop;

		TextureFilter = CanvasItem.TextureFilterEnum.Nearest;
		// The burst draws on visibility layer 2 only; a camera or viewport must include that layer
		// to show it.
		VisibilityLayer = 2;
	}

	// The engine's parameterless instance: no wisps and no time, so the first _Process frees it.
	public DrawnBurst() : this(Array.Empty<WispAt>(), 0, 0) { }

	/// <summary>How many wisp loops this burst draws.</summary>
	public int Count => _wisps.Count;

	/// <summary>
	/// Advances the local clock, frees the burst once its length has passed, and redraws otherwise.
	/// </summary>
	public override void _Process(double delta)
	{
		_t += delta;

		// A zero length, as in the parameterless instance, frees the burst on its first frame
		// before anything is drawn.
		if (_t > _length) { QueueFree(); return; }

		QueueRedraw();
	}

	/// <summary>The wisps live this frame: the loop each one was supplied with, framewise.</summary>
	/// <remarks>
	/// A wisp whose colour has dimmed away is skipped rather than drawn transparent: there is
	/// nothing to see, and a test of how many appear gets the real answer.
	/// </remarks>
	public override void _Draw()
	{
		// The clock wraps where the loop repeats.
		float u = (float)(_loop > 0 ? _t % _loop : _t);

		// Every loop sees the same clock value u. With a 1 second loop at t = 2.3, each gets 0.3.
		foreach (WispAt at in _wisps)
			if (at(u) is Wisp w && w.Colour.A > 0.01f)
			{
				DrawSetTransform(w.At, Mathf.DegToRad(-w.Degrees), w.Scale);
				// Offset by half the texture size, so the quad centres on At and rotates and
				// scales about that centre.
				DrawTexture(w.Texture, -w.Texture.GetSize() / 2, w.Colour);
			}

		// Restore the identity transform for anything drawn after.
		DrawSetTransform(Vector2.Zero, 0, Vector2.One);
	}
}
