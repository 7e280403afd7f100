using System.Collections.Generic;
using Godot;
using Talvizo.Core.Assets;
using Talvizo.Core.Auth;
using Talvizo.Core.Items;
using Talvizo.Core.World;

namespace Talvizo.Client.Presentation;

/// <summary>
/// A networked player as they appear while walking around: your sprite, your name wearing your
/// moderation rank under it, and any emotes you're showing.
/// </summary>
public partial class PlayerAvatar : Node2D
{
    /// <summary>Seconds each walk frame (the A/B legs) stays up.</summary>
    [Export] public float RunFrameSeconds { get; set; } = 0.12f;

    /// <summary>
    /// One slot per entry of FrameNames, in the same order, so a frame's index there is its index
    /// here.
    /// </summary>
    private readonly Texture2D?[] _body = new Texture2D?[FrameNames.Length];
    /// <summary>
    /// Six rows, one per entry of ExpressionNames, by five columns, one per entry of FrameNames;
    /// resizing either array means resizing this and _facesPlain.
    /// </summary>
    private readonly Texture2D?[,] _faces = new Texture2D?[6, 5];
    /// <summary>
    /// A negative time means no dance is running.
    /// </summary>
    private double _danceTime = -1;
    /// <summary>
    /// NaN marks that no height has been recorded yet.
    /// </summary>
    private float _lastY = float.NaN, _armLastY = float.NaN, _lastPresentY = float.NaN;
    private bool _wasOnFloor = true;

    /// <summary>The wings as they're drawn right now.</summary>
    public string  WingPoseShown { get; private set; } = "";

    private readonly List<Bubble> _bubbles = [];
    private float _nameZoom = 1;

    private readonly Dictionary<string, CpuParticles2D> _flairs = [];

    private Godot.Vector2[] _heldEdge = System.Array.Empty<Godot.Vector2>();

    private readonly RandomNumberGenerator _boltRng = new();
    /// <summary>
    /// Keyed by source texture and an int, so each cropped result is built once per pair and
    /// reused.
    /// </summary>
    private readonly Dictionary<(Texture2D, int), Texture2D> _cropped = [];
    /// <summary>
    /// Keeps one Image per texture so pixel reads don't rebuild it each time.
    /// </summary>
    private readonly Dictionary<Texture2D, Image> _images = [];

    /// <summary>
    /// These match _body in length and order; they must stay as long as FrameNames.
    /// </summary>
    private readonly Texture2D?[] _bodyPlain = new Texture2D?[FrameNames.Length], _noLegsPlain = new Texture2D?[FrameNames.Length];
    private readonly Texture2D?[,] _facesPlain = new Texture2D?[6, 5];
    private readonly Texture2D?[] _scarFrames = new Texture2D?[FrameNames.Length];
    private readonly Texture2D?[] _tapeFrames = new Texture2D?[FrameNames.Length];
    private readonly List<Sprite2D> _armWear = [];
    /// <summary>
    /// Holds each arm sprite's untinted texture so a tint can be undone.
    /// </summary>
    private readonly Dictionary<Sprite2D, Texture2D> _armWearPlain = [];

    /// <summary>The skin tone the character is drawn in.</summary>
    public string SkinToneShown { get; private set; } = "";

    /// <summary>Which set of scratches and wounds the character has drawn.</summary>
    public string ScarShown { get; private set; } = "";

    /// <summary>Everything worn, by slot.</summary>
    private readonly Dictionary<WearSlot, Layer> _layers = [];

    private static readonly Godot.Color HurtTint = new(1, 0.45f, 0.4f), FrozenTint = new(0.62f, 0.86f, 1), ChillTint = new(0.82f, 0.9f, 1);
    private static readonly string[] FrameNames = ["idle", "run_a", "run_b", "jump", "punch"];
    private static readonly string[] ExpressionNames = ["normal", "punch", "hurt", "talk", "happy", "sleep"];
    /// <summary>
    /// The order worn layers are stacked in, from Hat through Hand.
    /// </summary>
    private static readonly WearSlot[] LayerOrder = [WearSlot.Hat, WearSlot.Back, WearSlot.Hair, WearSlot.Face, WearSlot.Neck, WearSlot.Shirt, WearSlot.Pants, WearSlot.Feet, WearSlot.Hand];

    // The wing poses, from folded to spread.
    private static readonly string[] PoseNames = ["folded", "half", "up", "spread"];

    // Where each arm attaches to the shoulder, in the art's cell.
    private static readonly Godot.Vector2 BackShoulder = new(6.5f, 16.5f);
    private static readonly Godot.Vector2 FrontShoulder = new(24.5f, 16.5f);

    // Where each arm hangs below the shoulder, mirrored across the 32-pixel art cell.
    private static readonly Godot.Vector2 FrontArmHang = new(32 - FrontShoulder.X, FrontShoulder.Y);
    /// <summary>
    /// Sits 3 pixels further in than a plain mirror: with BackShoulder.X at 6.5 this gives 32 - 6.5
    /// - 3 = 22.5, against the 25.5 an exact mirror would give.
    /// </summary>
    private static readonly Godot.Vector2 BackArmHang = new(32 - BackShoulder.X - 3, BackShoulder.Y);

    private static readonly Godot.Vector2 BackFistInArt = new(6, 23);

    private static readonly Godot.Color Skin = new(0.949f, 0.784f, 0.627f), SkinOutline = new(0.522f, 0.431f, 0.345f), Ink = new(0.106f, 0.106f, 0.141f);

    /// <summary>Every name on the client, from one setting.</summary>
    public static float TextScale { get; set; } = 1;

    /// <summary>How far past the default framing the floating names pull back.</summary>
    public static float CameraZoom { get; set; } = 1;

    /// <summary>
    /// The width and height in pixels of the box a floating name is laid out in.
    /// </summary>
    private static readonly Godot.Vector2 NameBox = new(120, 18);

    /// <summary>The colors staff names wear.</summary>
    public static readonly Godot.Color ModeratorColor = new(0.35f, 0.9f, 0.85f),
        AdminColor = new(1, 0.6f, 0.25f),
        WorldAccessColor = new(0.45f, 0.95f, 0.45f),
        WorldOwnerColor = new(0.13f, 0.72f, 0.26f);

    /// <summary>The gold of the bolt from the eyes and its darker edge.</summary>
    private static readonly Godot.Color BoltGold = new(1, 0.82f, 0.25f), BoltEdge = new(0.91f, 0.63f, 0.13f);

    /// <summary>Where the eyes come from, in the character's own frame.</summary>
    private static readonly Godot.Vector2 EyesInCell = new(19.5f, 8.5f);

    /// <summary>How far a sitting character is shifted onto the seat.</summary>
    private static readonly Godot.Vector2 SitShift = new(0, -12);

    /// <summary>Where the bed expects a lying figure.</summary>
    private static readonly Godot.Vector2 LieShift = new(-5, 2);

    /// <summary>The seat and bed placement used when a character's own art names none.</summary>
    private static readonly SeatArt DefaultSit = new(0, -12, null, null),
        DefaultLie = new(-5, 2, "seat.bed_cover", null);

    private static readonly Godot.Vector2 TileMiddle = new(0, -2);

    /// <summary>
    /// GooDark has zero alpha, so it is fully transparent whatever its RGB.
    /// </summary>
    private static readonly Godot.Color ZombieHue = new(0.62f, 1, 0.5f), Goo = new(0.45f, 0.95f, 0.2f), GooDark = new(0.2f, 0.55f, 0.08f, 0);

    /// <summary>
    /// Over and OverFrames stay null unless the item has a second sprite to draw above the first.
    /// </summary>
    private sealed record Layer(string ItemId, Sprite2D Sprite, Texture2D?[] Frames, bool Posed = false)
    {
        public Sprite2D? Over { get; init; }
        public Texture2D?[]? OverFrames { get; init; }
    }

    private sealed class Bubble
    {
        public required PanelContainer Panel;
        public required string Said;
        public bool Emojis;
        /// <summary>
        /// Time left before the bubble is taken down, in seconds.
        /// </summary>
        public double Left;
    }
}
