/*
 * Draws a drop shadow by rendering the caster layer of the shared 2D world into an offscreen
 * viewport and showing that texture as a tinted sprite offset by ShadowWorldPixels. Before each
 * frame is drawn, Follow matches the capture to the window's pixel size and canvas transform, then
 * maps the sprite back into world space.
 */
using Godot;

namespace Talvizo.Client.Presentation;

public partial class DropShadowView : Node2D
{
	public const uint CasterLayer = 1;
	public const uint NoShadowLayer = 2;

	public static readonly Vector2 ShadowWorldPixels = new(-2, 2);
	public static readonly Color ShadowColor = new(0, 0, 0, 0.42f);

	private SubViewport _casters;
	private Sprite2D _shadow;

	public bool Drawing => _shadow.Visible && _shadow.Texture != null;

	public override void _Ready()
	{
		// Keeping this node and its sprite off CasterLayer stops the capture from drawing its own
		// shadow.
		VisibilityLayer = NoShadowLayer;
		PhysicsInterpolationMode = PhysicsInterpolationModeEnum.Off;
		_casters = new SubViewport
		{
			Name = "Casters",
			World2D = GetViewport().World2D,
			TransparentBg = true,
			CanvasCullMask = CasterLayer,
			RenderTargetUpdateMode = SubViewport.UpdateMode.Always,
			Snap2DTransformsToPixel = true,
			CanvasItemDefaultTextureFilter = Viewport.DefaultCanvasItemTextureFilter.Nearest
		};
		AddChild(_casters, false, InternalMode.Disabled);
		_shadow = new Sprite2D
		{
			Name = "Shadow",
			Centered = false,
			Texture = _casters.GetTexture(),
			Modulate = ShadowColor,
			TextureFilter = CanvasItem.TextureFilterEnum.Nearest,
			VisibilityLayer = NoShadowLayer,
			PhysicsInterpolationMode = PhysicsInterpolationModeEnum.Off
		};
		AddChild(_shadow, false, InternalMode.Disabled);
		// Unsubscribed in _ExitTree.
		RenderingServer.FramePreDraw += Follow;
	}

	public override void _ExitTree()
	{
		RenderingServer.FramePreDraw -= Follow;
	}

	private void Follow()
	{
		if (!IsInsideTree())
			return;
		var viewport = GetViewport();
		var visible = viewport.GetVisibleRect();
		// For example, a 1280-pixel-wide window showing a 320-unit-wide visible rect gives a scale
		// of 4, so the capture renders at full window resolution.
		var windowScale = viewport is Window window && window.Size.X > 0 && visible.Size.X > 0
			? window.Size.X / visible.Size.X
			: 1;
		var drawTransform = Transform2D.Identity.Scaled(new Vector2(windowScale, windowScale)) * viewport.GetCanvasTransform();
		var size = new Vector2I(Mathf.Max(1, Mathf.CeilToInt(visible.Size.X * windowScale)), Mathf.Max(1, Mathf.CeilToInt(visible.Size.Y * windowScale)));
		if (_casters.Size != size)
			_casters.Size = size;
		_casters.CanvasTransform = drawTransform;
		var inverse = drawTransform.AffineInverse();
		_shadow.Position = inverse * (visible.Position * windowScale) - GlobalPosition + ShadowWorldPixels;
		// Dividing by the draw scale shrinks the window-resolution texture back to world size; at
		// scale 4 each texel covers 0.25 units.
		_shadow.Scale = new Vector2(1 / drawTransform.X.X, 1 / drawTransform.Y.Y);
	}
}
