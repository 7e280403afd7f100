/*
 * Draws a tick-shaped polyline scaled to the control's current size.
 */
using Godot;

namespace Talvizo.Client.Ui;

// A tick mark drawn as a polyline.
public partial class TickMark : Control
{
	public Color Colour { get; set; } = Colors.White;

	public override void _Draw()
	{
		Vector2 s = Size;
		// Points run from the left middle, down to near the bottom at 38% of the width, then up to
		// the top right, each inset slightly from the edges.
		DrawPolyline(
			new[] { new Vector2(1, s.Y * 0.5f), new Vector2(s.X * 0.38f, s.Y - 1.5f), new Vector2(s.X - 1, 1.5f) },
			Colour, 2f, antialiased: true);
	}
}
