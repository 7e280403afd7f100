using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Talvizo.Core.Assets;
using Talvizo.Core.Auth;
using Talvizo.Core.Items;
using Talvizo.Core.Protocol;

namespace Talvizo.Client.Presentation;

public partial class PlayerAvatar : Node2D
{
    public const string ScenePath = "res://scenes/player/PlayerAvatar.tscn";

    Sprite2D _sprite = null!;
    Label _name = null!;

    const int Idle = 0, RunA = 1, RunB = 2, Jump = 3;
    const int PunchFrame = 4;
    const float PunchTurnSlack = 6f;

    /// <summary>the expression overlay, drawn over the body.</summary>
    Sprite2D _face = null!;
    double _talkLeft;
    double _happyLeft;
    const double MouthFlapSeconds = 0.12;

    /// <summary>one beat of the idle dance, in seconds.</summary>
    public const double DanceBeat = 0.57;

    AssetRegistry? _assets;
    Godot.Texture2D? _fistTexture;

    const int PoseFolded = 0, PoseHalf = 1, PoseUp = 2, PoseSpread = 3;
    const float PoseFrameW = 148f, PoseFrameH = 96f, PoseCellX = 58f, PoseCellY = 46f;

    float _airTime;
    float _groundTime;
    float _lastFlight;
    CpuParticles2D? _wingSparkles;

    /// <summary>the character's full height in art pixels.</summary>
    const float BodyPixels = 32f;

    float NameTop;
    private int _frame;

    /// <summary>where a fist starts along its line: past the hand, off the arm.</summary>
    const float PunchFromIn = 5.0f;
    /// <summary>the body's idle swing, in radians at the hand's reach.</summary>
    const float ArmSwingRadians = 0.45f;

    const float ArmSwingPerSecond = 10f;

    const float ArmSettlePerSecond = 18f;

    const float ArmFallSpeed = 40f;
    const float ArmRaisedRadians = 2.6f;
    const float ArmRaisePerSecond = 10f;
    Node2D _backArm = null!;
    Node2D _frontArm = null!;
    const string TurnedArtShader = "res://shaders/turned_pixel_art.gdshader";

    static ShaderMaterial? _turnedArt;
    double _swingPhase;
    float _armWalk;
    float _armRaise;

    Sprite2D? _sign;
    const float SignGripDepth = 3;
    string? _signItem;

    public const int WorldTilesZ = 0;

    double _animTime;
    double _punchLeft;
    bool _punchOnTheMove;
    Vector2? _punchTarget;
    Line2D _armOutline = null!;
    Line2D _arm = null!;
    Sprite2D _fist = null!;
    bool? _lookLeft;
    bool? _flipShown;
    const float PunchSeconds = 0.16f;

    Sprite2D? _wrenchMark;

    const float BubbleMaxWidth = 150;
    public const int MaxBubbles = 3;
    const float BubbleGap = 1f;
    const float TypingAlpha = 0.7f;

    const int NameFontSize = 11, NameOutline = 4;
    PanelContainer? _typing;
    Label? _typingDots;
    double _typingTime;
    bool _typingNow, _busyNow;

    public const int AvatarZ = 3;
    public const int StackBand = 12;
    public const int StackedPlayers = 130;
    public const int AbovePlayersZ = 1571;
    public const int LabelsZ = 3000;

    StaffRole _role;
    bool _worldAccess, _worldOwner;
    string? _plainName;

    Sprite2D? _flyGlow;
    CpuParticles2D? _flyWisp;
    CpuParticles2D? _wispPuff;
    static Texture2D? _snowflake;
    static Texture2D? _leaf;
    static Texture2D? _twinkle;
    const int TwinkleFrames = 5;
    bool _wispsAirborne;
    Rect2? _heldArea;
    Vector2[]? _shimmerPointsFor;
    Vector2 _shimmerOnArm;
    double _chillLeft;
    CpuParticles2D? _chillFlakes;
    double _stillInAirFor;

    Emote? _emote;
    double _emoteTime;
    (float, float)? _emoteArms;
    int _faceDip;
    bool _slapped;
    CpuParticles2D? _sleepZs;
    Expression? _emoteFace;
    static Texture2D? _zTexture;

    bool _eyeLightning;
    Line2D? _bolt;
    Line2D? _boltCore;
    Sprite2D? _eyeSparks;
    double _boltJitterLeft;
    const double BoltJitterSeconds = 0.04;

    const float FishArmRadians = 0.6f;
    const float FishRodRadians = 1.3f;
    Node2D? _castPivot;
    Sprite2D? _castRod;
    Vector2 _castTipInArt;
    Vector2 _handInArt;
    Sprite2D? _heldPiece;
    string? _heldName;

    const int SitKeepRows = 26;
    const int LieKeepRows = 15;
    SeatArt _seatArt;
    bool _seatArtKnown;
    const float LegTintLift = 1.15f;
    Sprite2D? _seatLegs;
    Sprite2D? _seatFeet;
    Sprite2D? _seatCover;
    Sprite2D? _seatFront;
    (Color Legs, Color Feet)? _seatColours;

    bool _legless;
    Texture2D? _backArmPlain;
    Texture2D? _frontArmPlain;
    Texture2D? _fistPlain;
    bool _clothesOnly;
    Sprite2D? _scar;
    Sprite2D? _tape;
    public const string ZombieLookEntry = "fx.zombie";
    CpuParticles2D? _drips;

    public Expression ExpressionShown { get; private set; }

    public void ShowHappy(double seconds = 1.2) => _happyLeft = Mathf.Max(_happyLeft, seconds);

    public bool Dancing => _emote == Emote.Dance;

    public void Dance() => PlayEmote(Emote.Dance);

    public void StopDancing() => StopEmote();

    (int Pose, bool Flip, float Wiggle, float Reach) DancePose(double delta, bool flip)
    {
        _danceTime += delta;
        float phase = (float)(_danceTime / DanceBeat);
        // A beat is on for its first 45%, alternating half and up poses on even and odd beats, and
        // folds for the rest; at phase 2.3 the fraction 0.3 is under 0.45 and beat 2 is even, so
        // the pose is half.
        int pose = phase - Mathf.Floor(phase) < 0.45f ? (int)phase % 2 == 0 ? PoseHalf : PoseUp : PoseFolded;
        float wiggle = 0.5f + 0.9f * Mathf.Abs(Mathf.Sin(phase * Mathf.Pi));
        // The facing flips every eight beats, so the dance turns round about every 4.56 seconds at
        // a 0.57 second beat.
        bool mirrored = (int)(phase / 8f) % 2 == 0 ? flip : !flip;
        float rock = 0.1f * Mathf.Sin(phase * Mathf.Pi);
        // The tuple is declared as Wiggle then Reach, but rock goes in the Wiggle slot and wiggle
        // in the Reach slot, so callers read Reach as the 0.5 to 1.4 sway and Wiggle as the ±0.1
        // rock.
        return (pose, mirrored, rock, wiggle);
    }

    static ShaderMaterial TurnedArt =>
        _turnedArt ??= new ShaderMaterial { Shader = GD.Load<Shader>(TurnedArtShader) };

    public IReadOnlyList<Texture2D> ArmWearShown => [.. _armWear.Select(p => p.Texture)];

#if false // Out of the build: a copy of ArmSwingShown; the one built is in PlayerAvatar.Shown.cs.
    public float ArmSwingShown { get; private set; }
#endif

    public bool ArmDrawnTurned => _frontArm.Material != null;

    public (int Back, int Front) ArmLayersShown =>
        (_backArm.GetChildCount() - 1, _frontArm.GetChildCount() - 1);

    public bool? OversUnderFrontArm
    {
        get
        {
            var tips = _layers.Values.Select(l => l.Over).OfType<Sprite2D>().ToList();
            // Null means no layer has an over sprite, which is different from false, where at
            // least one over sprite is out of place.
            if (tips.Count == 0) return null;
            return tips.All(o =>
                o.ZIndex == _frontArm.ZIndex &&
                o.GetIndex() < _frontArm.GetIndex());
        }
    }

    public static Func<string, bool>? HoldsStillOf { get; set; }

    public string? SignShown => _sign?.Texture != null ? _signItem : null;

    public Vector2 SignAt =>
        _sign?.Position ?? Vector2.Zero;
    public bool SignMirrored => _sign?.FlipH ?? false;

    public IReadOnlyList<string> LookShown =>
        LayerOrder.Where(_layers.ContainsKey).Select(s => _layers[s].ItemId).ToList();

    public bool BackLayerBehindBlocks =>
        _layers.TryGetValue(WearSlot.Back, out var l) && !l.Sprite.ZAsRelative && l.Sprite.ZIndex == 0;

    void PutBehindBlocks(CanvasItem layer)
    {
        layer.ZAsRelative = false;
        layer.ZIndex = 0;
    }

#if false // Out of the build: a copy of TurnSnaps; the one built is in PlayerAvatar.Shown.cs.
    public int TurnSnaps { get; private set; }
#endif

    public void Punch()
    {
        _punchLeft = PunchSeconds;
    }

    public bool Punching => _punchLeft > 0;

    public bool FacingLeftShown => _sprite.FlipH;

    public float ArmLength =>
        _arm.Visible && _arm.Points.Length == 2 ? _arm.Points[0].DistanceTo(_arm.Points[1]) : 0f;

    public void PunchAt(Vector2 worldTarget)
    {
        _punchLeft = PunchSeconds;
        _punchTarget = worldTarget;
        // Facing is only changed when the target is more than 2 pixels to either side, so a punch
        // straight up or down keeps the current facing.
        if (Mathf.Abs(worldTarget.X - Position.X) > 2f)
            _lookLeft = worldTarget.X < Position.X;
    }

    public Camera2D? Camera { get; private set; }

    public string BubbleShown => _bubbles.Count > 0 ? _bubbles[^1].Said : "";

    /// <summary>every bubble above me, oldest first.</summary>
    public IReadOnlyList<string> BubblesShown => [.. _bubbles.Select(b => b.Said)];

    /// <summary>the emoji ids the top bubble is drawing as pictures (empty for
    /// a plain line).</summary>
    public IReadOnlyList<string> BubbleEmojisShown =>
        _bubbles.Count > 0 && _bubbles[^1].Emojis ? EmojiArt.Ids(_bubbles[^1].Said) : [];

    public void ShowBubble(string text)
    {
        var panel = new PanelContainer
        {
            ZIndex = LabelsZ + 1, ZAsRelative = false, MouseFilter = Control.MouseFilterEnum.Ignore,
            VisibilityLayer = 1u << 1,
        };
        panel.AddThemeStyleboxOverride("panel", new StyleBoxFlat
        {
            BgColor = new Color(1f, 1f, 0.97f, 0.94f),
            BorderColor = Ink,
            BorderWidthLeft = 1,
            BorderWidthTop = 1,
            BorderWidthRight = 1,
            BorderWidthBottom = 1,
            ContentMarginLeft = 4,
            ContentMarginRight = 4,
            ContentMarginTop = 1,
            ContentMarginBottom = 1,
            AntiAliasing = false,
        });
        var body = new Label
        {
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            HorizontalAlignment = HorizontalAlignment.Center,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        body.AddThemeFontSizeOverride("font_size", 10);
        body.AddThemeColorOverride("font_color", new Color(0.08f, 0.08f, 0.12f));
        var font = body.GetThemeFont("font");
        // Emoji text is drawn as a rich line with pictures instead of a plain Label, and the
        // bubble records this so BubbleEmojisShown can report it.
        if (ChatEmojis.Has(text))
        {
            var line = EmojiArt.Label(text, _assets, SkinToneShown, 10);
            line.AddThemeColorOverride("default_color", new Color(0.08f, 0.08f, 0.12f));
            line.CustomMinimumSize = new Vector2(Mathf.Min(BubbleMaxWidth, EmojiArt.Width(text, font, 10) + 2f), 0f);
            panel.AddChild(line);
            // The plain label is not used on the emoji path, and freeing it keeps it out of the
            // tree.
            body.QueueFree();
        }
        else
        {
            // The bubble is only as wide as the unwrapped line plus 2 pixels, and no wider than
            // 150, so short lines don't stretch into a wide empty box.
            var wrap = Mathf.Min(BubbleMaxWidth, font.GetStringSize(text, HorizontalAlignment.Left, -1, 10).X + 2f);
            // Height is measured at the final wrap width so the minimum size holds every wrapped
            // line.
            var height = font.GetMultilineStringSize(text, HorizontalAlignment.Center, wrap, 10).Y;
            body.Text = text;
            body.CustomMinimumSize = new Vector2(wrap, height);
            body.Size = body.CustomMinimumSize;
            panel.AddChild(body);
        }
        AddChild(panel);
        _bubbles.Add(new Bubble
        {
            Panel = panel,
            Said = text,
            Emojis = ChatEmojis.Has(text),
            Left = Mathf.Min(10, 3.5 + text.Length * 0.06),
        });
        // Only the newest three bubbles are kept; the oldest are freed first so a burst of
        // messages never grows the stack past MaxBubbles.
        while (_bubbles.Count > MaxBubbles)
        {
            _bubbles[0].Panel.QueueFree();
            _bubbles.RemoveAt(0);
        }
        // Mouth flapping lasts 0.5 seconds plus 0.04 per character, capped at 2.5; 50 characters
        // hit the cap.
        _talkLeft = Mathf.Min(2.5, 0.5 + text.Length * 0.04);
        PlaceBubbles();
    }

    /// <summary>font size and outline ride the camera zoom, then one
    /// counter-scale keeps the nametag the same on-screen size. guards on
    /// change.</summary>
    void KeepNameCrisp()
    {
        var zoom = CameraZoom;
        // Font and outline are rebuilt only when the zoom actually changes, since theme overrides
        // trigger a relayout.
        if (Mathf.IsEqualApprox(zoom, _nameZoom)) return;
        _nameZoom = zoom;
        // Rendering at the zoomed size and then scaling back by 1/zoom keeps the glyphs sharp; at
        // zoom 2 the font is 22 and the scale is 0.5.
        _name.AddThemeFontSizeOverride("font_size", Mathf.Max(1, Mathf.RoundToInt(NameFontSize * zoom)));
        _name.AddThemeConstantOverride("outline_size", Mathf.Max(1, Mathf.RoundToInt(NameOutline * zoom)));
        _name.Size = NameBox * zoom;
        _name.Scale = new Vector2(1 / zoom, 1 / zoom);
        // The label is centred on its unzoomed box width, since the counter-scale brings the
        // zoomed size back to NameBox.
        _name.Position = new Vector2(-NameBox.X / 2, _name.Position.Y);
    }

    public bool TypingShown => _typingNow && (_typing?.Visible ?? false);

    public void ShowTyping(bool typing)
    {
        _typingNow = typing;
        ShowDotsBubble();
    }

    public bool BusyShown => _busyNow && !_typingNow && (_typing?.Visible ?? false);

    public void ShowBusy(bool busy)
    {
        _busyNow = busy;
        ShowDotsBubble();
    }

    /// <summary>One bubble for both "..." (they're writing) and "busy" (they're
    /// at work).</summary>
    void ShowDotsBubble()
    {
        var show = _typingNow || _busyNow;
        if (show && _typing == null)
        {
            _typing = new PanelContainer
            {
                ZIndex = LabelsZ + 1, ZAsRelative = false, MouseFilter = Control.MouseFilterEnum.Ignore,
                VisibilityLayer = 1u << 1, // as in ShowBubble
            };
            _typing.AddThemeStyleboxOverride("panel", new StyleBoxFlat
            {
                BgColor = new Color(1f, 1f, 0.97f, 0.94f),
                BorderColor = Ink,
                BorderWidthLeft = 1, BorderWidthTop = 1, BorderWidthRight = 1, BorderWidthBottom = 1,
                ContentMarginLeft = 4, ContentMarginRight = 4, ContentMarginTop = -2, ContentMarginBottom = 1,
                AntiAliasing = false,
            });
            _typingDots = new Label
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                MouseFilter = Control.MouseFilterEnum.Ignore,
                CustomMinimumSize = new Vector2(14, 0),
            };
            _typingDots.AddThemeFontSizeOverride("font_size", StackBand);
            _typingDots.AddThemeColorOverride("font_color", new Color(0.08f, 0.08f, 0.12f));
            _typing.AddChild(_typingDots);
            _typing.Modulate = new Color(1, 1, 1, TypingAlpha);
            AddChild(_typing);
        }
        // Once created, the dots panel is only ever hidden, never freed, so it can be reused.
        if (_typing == null) return;
        _typing.Visible = show;
        // Restarting the timer makes the dot count start over from one each time the state
        // changes.
        _typingTime = 0;
        // Typing wins over busy when both are set, matching BusyShown, which also requires that no
        // one is typing.
        _typingDots!.Text = _typingNow ? "." : "busy";
        PlaceBubbles();
    }

    /// <summary>
    /// stacks the dots and the word bubbles above the nametag, newest lowest;
    /// every bubble pins its bottom to the top of the one below it.
    /// </summary>
    void PlaceBubbles()
    {
        // Stacking starts just above the nametag and climbs upward, so the dots sit lowest and the
        // newest word bubble sits directly over them.
        var top = _name.Position.Y - BubbleGap;
        var scale = TextScale;
        if (_typing != null && _typing.Visible)
        {
            var min = _typing.GetCombinedMinimumSize();
            _typing.Size = min;
            _typing.Scale = new Vector2(scale, scale);
            // Size is in unscaled units, so width and height are multiplied by the text scale to
            // centre the panel and seat its bottom on the current top.
            _typing.Position = new Vector2(-min.X * scale / 2, top - min.Y * scale);
            // The gap is scaled with the panel so the spacing between bubbles looks the same at
            // every zoom.
            top -= (min.Y + BubbleGap) * scale;
        }
        // The walk runs from the newest bubble down to the oldest, so older bubbles are pushed
        // higher.
        for (var i = _bubbles.Count - 1; i >= 0; i--)
        {
            Control panel = _bubbles[i].Panel;
            var min = panel.GetCombinedMinimumSize();
            panel.Size = min;
            panel.Scale = new Vector2(scale, scale);
            panel.Position = new Vector2(-min.X * scale / 2, top - min.Y * scale);
            top -= (min.Y + BubbleGap) * scale;
        }
    }

    public Rect2 BubbleRect => _bubbles.Count > 0
        ? _bubbles[^1].Panel.GetGlobalRect() : default;

    public Rect2 NameRect => _name.GetGlobalRect();

    /// <summary>every stacked bubble, oldest first.</summary>
    public IReadOnlyList<Rect2> BubbleRects =>
        [.. _bubbles.Select(b => b.Panel.GetGlobalRect())];

    void TickBubble(double delta)
    {
        if (_typing is { Visible: true } && _typingNow)
        {
            _typingTime += delta;
            // The dots cycle from one to three, one step every 0.35 seconds, and the whole cycle
            // repeats every 1.05 seconds.
            _typingDots!.Text = new string('.', 1 + (int)(_typingTime / 0.35) % 3);
        }
        if (_bubbles.Count == 0)
        {
            // the dots may be the only bubble shown
            if (_typing is { Visible: true }) PlaceBubbles();
            return;
        }
        // The loop runs backward so RemoveAt(i) does not skip the next bubble.
        for (var i = _bubbles.Count - 1; i >= 0; i--)
        {
            var bubble = _bubbles[i];
            bubble.Left -= delta;
            if (bubble.Left <= 0)
            {
                bubble.Panel.QueueFree();
                _bubbles.RemoveAt(i);
                continue;
            }
            // A bubble fades over its last half second; with 0.25 seconds left its alpha is 0.5.
            bubble.Panel.Modulate = new Color(1, 1, 1, bubble.Left < 0.5 ? (float)(bubble.Left / 0.5) : 1);
        }
        PlaceBubbles();
    }

    /// <summary>a small wrench mark after the nametag.</summary>
    public void ShowWrenchMark(bool on)
    {
        if (on && _wrenchMark == null && _assets != null)
        {
            _wrenchMark = new Sprite2D
            {
                Texture = _assets.GetSprite("tool.wrench"),
                Scale = new Vector2(0.4f, 0.4f),
                ZIndex = 5,
            };
            AddChild(_wrenchMark);
        }
        if (_wrenchMark == null) return;
        // The mark is hidden whenever the nametag is hidden, even while it is switched on.
        _wrenchMark.Visible = on && _name.Visible;
        if (_wrenchMark.Visible)
        {
            // just past the nametag's end, same row
            var width = _name.GetThemeFont("font").GetStringSize(_name.Text,
                HorizontalAlignment.Left, -1, NameFontSize).X;
            // Half the text width puts the mark at the name's right end, because the name is
            // centred on the avatar; the extra 9 leaves a small gap.
            _wrenchMark.Position = new Vector2(width / 2 + 9, _name.Position.Y + _name.Size.Y / 2);
        }
    }

    public bool WrenchMarkShown => _wrenchMark is { Visible: true };

    /// <summary>
    /// Lower places draw higher: place 0 gets 3 + 12 * 129 = 1551, and any place of 129 or more
    /// clamps to the bottom band at 3. Each player keeps a 12-step band, and the top band still
    /// ends below AbovePlayersZ at 1571.
    /// </summary>
    public static int StackedZ(int place) =>
        AvatarZ + StackBand * (StackedPlayers - 1 - Math.Min(place, StackedPlayers - 1));

    public override void _Ready()
    {
        ZIndex = AvatarZ;
        _sprite = GetNode<Sprite2D>("Sprite");
        _name = GetNode<Label>("Name");
        _name.ZAsRelative = false;
        _name.ZIndex = LabelsZ;
        _name.VisibilityLayer = 1u << 1;
        // The nametag's resting height from the scene is kept so it can be restored after it has
        // been moved.
        NameTop = _name.Position.Y;
        _armOutline = new Line2D
        {
            Width = 6, DefaultColor = SkinOutline, Visible = false,
            BeginCapMode = Line2D.LineCapMode.Box, EndCapMode = Line2D.LineCapMode.Box,
            ZIndex = 2,
        };
        _arm = new Line2D { Width = 4, DefaultColor = Skin, Visible = false, ZIndex = 2 };
        _fist = new Sprite2D { Visible = false, ZIndex = 3 };
        // Physics interpolation is off on the punch arm so it draws exactly where it is placed
        // each frame instead of lagging behind.
        foreach (CanvasItem item in new CanvasItem[] { _armOutline, _arm, _fist })
            item.PhysicsInterpolationMode = PhysicsInterpolationModeEnum.Off;
        AddChild(_armOutline);
        AddChild(_arm);
        AddChild(_fist);
    }

    public void Initialize(AssetRegistry assets, string? displayName = null)
    {
        _assets = assets;
        for (var f = 0; f < FrameNames.Length; f++)
        {
            _body[f] = assets.GetSprite("player.placeholder." + FrameNames[f]);
            for (var e = 0; e < ExpressionNames.Length; e++)
                _faces[e, f] = assets.GetSprite("player.face." + ExpressionNames[e] + "." + FrameNames[f]);
        }
        _face = new Sprite2D { Centered = _sprite.Centered, Offset = _sprite.Offset };
        _sprite.AddChild(_face);
        _fistTexture = assets.GetSprite("player.fist");
        _fist.Texture = _fistTexture;
        _sprite.Texture = _body[Idle];
        _backArm = MakeArm(assets.GetSprite("player.arm.back"));
        _frontArm = MakeArm(assets.GetSprite("player.arm.front"));
        _frontArm.ZIndex = 1;
        AddChild(_backArm);
        // Moving the back arm to the sprite's index puts it before the body in draw order, so it
        // is drawn behind the body.
        MoveChild(_backArm, _sprite.GetIndex());
        AddChild(_frontArm);
        PlaceArms(false);
        PrepareSkin();
        _name.AddThemeConstantOverride("outline_size", NameOutline);
        _name.AddThemeColorOverride("font_outline_color", new Color(0.06f, 0.06f, 0.09f));
        _name.AddThemeFontSizeOverride("font_size", NameFontSize);
        _nameZoom = 1f;
        if (displayName != null) SetName(displayName, StaffRole.Player);
    }

    public static string NameText(string name, StaffRole role, string? title = null)
    {
        // Moderators and everyone above them get an "@" before their name; a title, if there is
        // one, comes before that.
        var shown = role >= StaffRole.Moderator ? "@" + name : name;
        return title != null ? title + " " + shown : shown;
    }

    public static Color NameColor(StaffRole role) => role switch
    {
        StaffRole.Moderator => ModeratorColor,
        StaffRole.Admin => AdminColor,
        _ => Colors.White,
    };

    public string NameShown => _name.Visible ? _name.Text : "";
    public Color NameShownColor => _name.GetThemeColor("font_color");

    public string? TitleShown { get; private set; }
    public string? TitleIdShown { get; private set; }

    public void SetName(string name, StaffRole role)
    {
        _plainName = name;
        _name.Text = NameText(name, role, TitleShown);
        _role = role;
        RecolorName();
        _name.Visible = true;
    }

    public void SetTitle(NameTitle? title)
    {
        TitleIdShown = title?.Id;
        // The id is always updated, but the name is redrawn only when the title's display text
        // changes.
        if (title?.Name == TitleShown) return;
        TitleShown = title?.Name;
        // Before SetName the plain name is unknown, so the title is stored and applied by the next
        // SetName.
        if (_plainName != null) _name.Text = NameText(_plainName, _role, TitleShown);
    }

    public void SetWorldAccess(bool access, bool owner = false)
    {
        // Being the owner implies having access, so the builder colour still applies when an owner
        // flag alone is passed.
        _worldAccess = access | owner;
        _worldOwner = owner;
        RecolorName();
    }

    /// <summary>the world owner's or world builder's name color; staff keep
    /// their own colors.</summary>
    public Color? WorldNameColor
    {
        get
        {
            // Staff colours always take priority over world colours.
            if (_role >= StaffRole.Moderator) return null;
            if (_worldOwner) return WorldOwnerColor;
            if (_worldAccess) return WorldAccessColor;
            return null;
        }
    }

    void RecolorName()
    {
        _name.AddThemeColorOverride("font_color", WorldNameColor ?? NameColor(_role));
    }

    public bool FlyingShown => _flyGlow != null;
}
