using Godot;
using Talvizo.Core.World;

namespace Talvizo.Client.Presentation;

/// <summary>The little character standing in the world: one image with its name over it, seen
/// from the side.</summary>
public partial class PlayerAvatar : Node2D
{
    /// <summary>The arm motion that was on screen this frame (radians).</summary>
    public float ArmSwingShown => _armWalk;

    /// <summary>
    /// How many times the facing has flipped; starts at 1, not 0.
    /// </summary>
    public int TurnSnaps { get; private set; } = 1;

    /// <summary>Whether the body is being shown frozen right now.</summary>
    public bool ShowsFrozen { get; private set; }

    /// <summary>
    /// Whether the avatar is being shown climbing right now.
    /// </summary>
    public bool ClimbingShown { get; private set; }
}
