using Godot;
using Talvizo.Core.World;

namespace Talvizo.Client.Presentation;

/// <summary>The little character standing in the world: one image with its name over it, seen
/// from the side.</summary>
public partial class PlayerAvatar : Node2D
{
#if false // Out of the build: copies of RunFrameSeconds (built in PlayerAvatar.Fields.cs) and ExpressionShown (PlayerAvatar.cs).
    /// <summary>How long one frame of the run lasts, in seconds; shorter is quicker.</summary>
    public float RunFrameSeconds = 0.15f;

    /// <summary>The expression the avatar is showing right now.</summary>
    public Expression ExpressionShown { get; private set; }
#endif

    /// <summary>The arm motion that was on screen this frame (radians).</summary>
    public float ArmSwingShown => _armWalk;

#if false // Out of the build: a copy of WingPoseShown; the one built is in PlayerAvatar.Fields.cs.
    /// <summary>The wing pose the avatar is showing in flight.</summary>
    public string WingPoseShown { get; private set; }
#endif

    /// <summary>
    /// How many times the facing has flipped; starts at 1, not 0.
    /// </summary>
    public int TurnSnaps { get; private set; } = 1;

#if false // Out of the build: copies of Camera, TitleShown, TitleIdShown (built in PlayerAvatar.cs) and WispPuffs (PlayerAvatar.Look.cs).
    /// <summary>The camera attached to this avatar.</summary>
    public Camera2D Camera { get; private set; }

    /// <summary>The title being worn: its name, and its id - null means none.</summary>
    public string TitleShown { get; private set; }

    /// <summary>
    /// The id of the worn title, paired with TitleShown; null when no title is worn.
    /// </summary>
    public string TitleIdShown { get; private set; }

    /// <summary>How many puffs the flight trail has put down since this avatar came to the world.</summary>
    public int WispPuffs { get; private set; }
#endif

    /// <summary>Whether the body is being shown frozen right now.</summary>
    public bool ShowsFrozen { get; private set; }

    /// <summary>
    /// Whether the avatar is being shown climbing right now.
    /// </summary>
    public bool ClimbingShown { get; private set; }

#if false // Out of the build: copies of SeatShown, ZombieShown (built in PlayerAvatar.Seat.cs), SkinToneShown and ScarShown (PlayerAvatar.Fields.cs).
    /// <summary>
    /// The kind of seat the avatar is shown sitting in.
    /// </summary>
    public SeatKind SeatShown { get; private set; }

    /// <summary>
    /// The skin tone the body is drawn with.
    /// </summary>
    public string SkinToneShown { get; private set; }

    /// <summary>
    /// The scar shown on the avatar.
    /// </summary>
    public string ScarShown { get; private set; }

    /// <summary>
    /// Whether the avatar is shown with the zombie look.
    /// </summary>
    public bool ZombieShown { get; private set; }
#endif
}
