/*
 * Spawns a sprite that plays four death frames while it rises and fades over Seconds, then frees
 * itself. Spawn fills the frames before adding the node to the tree, and _Process derives
 * everything from the accumulated age.
 */
using Godot;
using Talvizo.Client.Presentation;

namespace Talvizo.Client.Presentation;

/// <summary>A soul that rises and fades where something died.</summary>
public partial class DeathGhost : Sprite2D
{
    public const double Seconds = 0.8;
    private const float Rise = 28f;

    /// <summary>Souls that have risen this process run (client-only, no sim link).</summary>
    public static int Risen { get; private set; }

    private readonly Texture2D[] _frames = new Texture2D[4];
    private double _age;
    private Vector2 _start;

    public static DeathGhost Spawn(Node parent, AssetRegistry assets, Vector2 where)
    {
        var node = new DeathGhost { Position = where, ZIndex = 1579, TextureFilter = CanvasItem.TextureFilterEnum.Nearest };
        for (int f = 0; f < node._frames.Length; f++)
            node._frames[f] = assets.GetSprite($"fx.death_ghost.{f}");
        node.Texture = node._frames[0];
        node._start = where;
        parent.AddChild(node);
        Risen++;
        return node;
    }

    public override void _Process(double delta)
    {
        _age += delta;
        double t = _age / Seconds;
        if (t >= 1) { QueueFree(); return; }
        // Frame is floor(t*4), capped at 3; t=0.6 shows frame 2.
        Texture = _frames[System.Math.Min(_frames.Length - 1, (int)(t * _frames.Length))];
        // t*(2-t) eases out: at t=0.5 the ghost is 21 of 28 pixels up.
        Position = _start + new Vector2(0, -Rise * (float)(t * (2 - t)));
        // Alpha is 1-t², so the fade speeds up; t=0.5 leaves 0.75.
        Modulate = new Color(1, 1, 1, (float)(1 - t * t));
    }
}
