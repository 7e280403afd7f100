using System;
using System.Linq;
using Godot;
using Talvizo.Core.Items;
using Talvizo.Core.Protocol;
using Talvizo.Core.World;

namespace Talvizo.Client.Presentation;

/// <summary>
/// The avatar frame by frame: where she stands and which way she faces, the body frame and
/// the face, the tint, the arms and the punch, the emotes, the chill, the camera and the
/// pop-in after a respawn.
/// </summary>
public partial class PlayerAvatar
{
    /// <summary>Raised once per emote at the moment a hand lands, with the spot it lands on.</summary>
    public event Action<Vector2>? Slapped;

    /// <summary>Whether a worn face item shoots lightning from the eyes; set by the host.</summary>
    public static Func<string, bool>? EyeLightningOf { get; set; }

    /// <summary>
    /// Shows her for this frame at (<paramref name="x"/>, <paramref name="y"/>): facing, body
    /// frame, face, tint, arms, seat, bubbles and flairs, and counts the timers down.
    /// </summary>
    public void Present(float x, float y, float vx, bool onFloor, bool facingLeft, bool hurt = false,
        double delta = 0, bool frozen = false, SeatKind seat = SeatKind.None)
    {
        var moving = Mathf.Abs(vx) > 1f && !frozen;
        // The vertical speed is read from the height shown last; the first frame has none.
        var vy = delta > 0 && !float.IsNaN(_lastPresentY) ? (y - _lastPresentY) / (float)delta : 0f;
        _lastPresentY = y;
        _punchLeft = Math.Max(0, _punchLeft - delta);
        _talkLeft = Math.Max(0, _talkLeft - delta);
        _happyLeft = Math.Max(0, _happyLeft - delta);
        _chillLeft = Math.Max(0, _chillLeft - delta);
        var punching = _punchLeft > 0;
        if (!punching) _punchTarget = null;

        // Walking or leaving the ground ends an emote; the short ones also end on their own.
        if (_emote != null && (moving || !onFloor)) StopEmote();
        if (_emote is { } emote)
        {
            _emoteTime += delta;
            if (_emoteTime >= emote switch { Emote.Wave or Emote.HandsUp => 1.6, Emote.Shrug or Emote.Facepalm => 1.2, _ => double.MaxValue })
                StopEmote();
        }

        // A punch's facing holds until she walks off at more than the slack.
        if (Mathf.Abs(vx) > PunchTurnSlack && !punching) _lookLeft = null;
        var flip = _lookLeft ?? facingLeft;
        (int Pose, bool Flip, float Wiggle, float Reach)? dance = _emote == Emote.Dance ? DancePose(delta, flip) : null;
        if (dance is { } step) flip = step.Flip;
        if (_flipShown is { } was && was != flip) TurnSnaps++;
        _flipShown = flip;
        Position = new Vector2(x, y) + SeatShift(seat, flip, x, y);

        _animTime = moving && onFloor ? _animTime + delta : 0;
        _punchOnTheMove = punching && moving;
        _frame = seat != SeatKind.None ? Idle
            : punching && !_punchOnTheMove ? PunchFrame
            : !onFloor ? Jump
            : moving ? (int)(_animTime / RunFrameSeconds) % 2 == 0 ? RunA : RunB
            : Idle;
        ExpressionShown = hurt ? Expression.Hurt
            : punching ? Expression.Punch
            : _emoteFace is { } face ? face
            : _talkLeft > 0 ? (int)(_talkLeft / MouthFlapSeconds) % 2 == 0 ? Expression.Talk : Expression.Normal
            : _happyLeft > 0 ? Expression.Happy
            : Expression.Normal;
        _sprite.FlipH = flip;
        if (_face != null) _face.FlipH = flip;
        ShowSkinFrame(_frame);
        var pose = WingPose(onFloor, vy, dance?.Pose, delta);
        foreach (var layer in _layers.Values)
        {
            var index = layer.Posed ? pose : _frame;
            layer.Sprite.Texture = layer.Frames[index];
            layer.Sprite.FlipH = flip;
            if (layer.Over == null) continue;
            layer.Over.Texture = layer.OverFrames![index];
            layer.Over.FlipH = flip;
        }

        ShowsFrozen = frozen;
        var tint = hurt ? HurtTint : frozen ? FrozenTint : _chillLeft > 0 ? ChillTint : Colors.White;
        foreach (var part in new CanvasItem?[] { _sprite, _face, _scar, _tape, _fist, _arm })
            if (part != null) part.SelfModulate = tint;
        foreach (var layer in _layers.Values)
        {
            layer.Sprite.SelfModulate = tint;
            if (layer.Over != null) layer.Over.SelfModulate = tint;
        }
        foreach (var arm in new[] { _backArm, _frontArm })
            foreach (var child in arm.GetChildren())
                if (child is CanvasItem piece) piece.SelfModulate = tint;
        if (_chillFlakes != null) _chillFlakes.Emitting = _chillLeft > 0;

        // The walk swings the arms and they settle when she stops; a fast fall throws them up.
        if (moving && onFloor)
        {
            _swingPhase += delta * ArmSwingPerSecond;
            _armWalk = ArmSwingRadians * Mathf.Sin((float)_swingPhase);
        }
        else _armWalk *= Mathf.Exp(-ArmSettlePerSecond * (float)delta);
        _armRaise = Mathf.MoveToward(_armRaise, !onFloor && vy > ArmFallSpeed ? ArmRaisedRadians : 0f,
            ArmRaisePerSecond * (float)delta);
        _emoteArms = EmoteArms(dance);
        PlaceArms(flip);
        ShowPunchArm(punching, flip);
        ShowEyeLightning(_eyeLightning && punching,
            _punchTarget is { } goal ? goal - Position : _sprite.Position + new Vector2(flip ? -48 : 48, 0), flip, delta);
        if (_emote == Emote.Facepalm && !_slapped && _emoteTime >= 0.25)
        {
            _slapped = true;
            Slapped?.Invoke(Position + _sprite.Position + FromMiddle(EyesInCell, flip));
        }
        if (_sleepZs != null) _sleepZs.Position = new Vector2(flip ? -6 : 6, -14);

        ShowSeat(seat, flip);
        TickBubble(delta);
        KeepNameCrisp();
        UpdateFlairs(moving, onFloor, flip);
        _stillInAirFor = !onFloor && Mathf.Abs(vy) < 1f ? _stillInAirFor + delta : 0;
        ClimbingShown = _stillInAirFor > 0.1 && !FlyingShown;
    }

    /// <summary>The wing pose: folded on the ground, half just after a landing, flapping
    /// on the way up and spread on the way down; a dance picks its own.</summary>
    private int WingPose(bool onFloor, float vy, int? dancing, double delta)
    {
        if (onFloor)
        {
            if (!_wasOnFloor) _lastFlight = _airTime;
            _airTime = 0;
            _groundTime += (float)delta;
        }
        else
        {
            _airTime += (float)delta;
            _groundTime = 0;
        }
        _wasOnFloor = onFloor;
        var pose = dancing ?? (onFloor ? _groundTime < Mathf.Min(_lastFlight, 0.3f) ? PoseHalf : PoseFolded
            : vy > 0 ? PoseSpread
            : (int)(_airTime / RunFrameSeconds) % 2 == 0 ? PoseUp : PoseSpread);
        if (_wingSparkles != null) _wingSparkles.Emitting = !onFloor;
        if (_layers.Values.Any(l => l.Posed)) WingPoseShown = PoseNames[pose];
        return pose;
    }

    /// <summary>The arm turns an emote holds, back arm then front arm, before mirroring.</summary>
    private (float, float)? EmoteArms((int Pose, bool Flip, float Wiggle, float Reach)? dance) => _emote switch
    {
        Emote.Dance when dance is { } d => (d.Reach + d.Wiggle, -(d.Reach - d.Wiggle)),
        Emote.Wave => (0f, -(ArmRaisedRadians + 0.3f * Mathf.Sin((float)_emoteTime * 14f))),
        Emote.HandsUp => (ArmRaisedRadians, -ArmRaisedRadians),
        Emote.Shrug => (0.6f, -0.6f),
        // The hand comes up to the face over the first quarter second.
        Emote.Facepalm => (0f, 2.4f * Mathf.Min(1f, (float)_emoteTime / 0.25f)),
        _ => null,
    };

    /// <summary>
    /// Puts each arm's pivot on its shoulder and turns it by the walk, the raise, the fishing
    /// lift or the emote; places the held sign in the back hand and the shimmer on the held
    /// piece, draws the arms turned when she faces left, and places the cast rod.
    /// </summary>
    private void PlaceArms(bool flip)
    {
        var (back, front) = _emoteArms ?? (_armWalk + _armRaise, -_armWalk - _armRaise - FishingLift);
        foreach (var (arm, shoulderInArt, turn) in new[] { (_backArm, BackShoulder, back), (_frontArm, FrontShoulder, front) })
        {
            // The pieces sit back by the shoulder so the unturned arm lines up with the body.
            var shoulder = Snapped(-FromMiddle(shoulderInArt, flip), flip);
            arm.Position = _sprite.Position - shoulder;
            arm.Rotation = flip ? -turn : turn;
            arm.Material = flip ? TurnedArt : null;
            foreach (var child in arm.GetChildren())
                if (child is Sprite2D piece)
                {
                    piece.Position = shoulder;
                    piece.FlipH = flip;
                }
        }
        if (_sign != null)
        {
            _sign.Position = _backArm.Transform * (Snapped(-FromMiddle(BackShoulder, flip), flip) + ArtToLocal(BackFistInArt, flip));
            _sign.FlipH = flip;
        }
        _shimmerOnArm = _heldArea is { } area
            ? Snapped(-FromMiddle(FrontShoulder, flip), flip) + ArtToLocal(area.GetCenter() - new Vector2(0.5f, 0.5f), flip)
            : Vector2.Zero;
        PlaceCastRod(flip);
    }

    /// <summary>While punching, the front arm is drawn as a line from the shoulder out toward
    /// the target with the fist at its end.</summary>
    private void ShowPunchArm(bool punching, bool flip)
    {
        _frontArm.Visible = !punching;
        _arm.Visible = _armOutline.Visible = _fist.Visible = punching;
        if (!punching) return;
        var from = _sprite.Position + Snapped(FromMiddle(FrontShoulder, flip), flip);
        var ahead = new Vector2(flip ? -1 : 1, 0);
        var target = _punchTarget is { } at ? at - Position : from + ahead * BodyPixels;
        var way = from == target ? ahead : (target - from).Normalized();
        // The arm reaches at most a body's length; the fist covers the end of the line.
        var fist = from + way * Mathf.Min(from.DistanceTo(target), BodyPixels);
        _arm.Points = _armOutline.Points = [from, fist - way * PunchFromIn];
        _fist.Position = fist;
        _fist.Rotation = way.Angle();
        _fist.FlipV = way.X < 0;
    }

    public void PlayEmote(Emote emote)
    {
        StopEmote();
        _emote = emote;
        _emoteTime = 0;
        _slapped = false;
        _emoteFace = emote switch
        {
            Emote.Sleep => Expression.Sleep,
            Emote.Facepalm => Expression.Hurt,
            Emote.Shrug => Expression.Normal,
            _ => Expression.Happy,
        };
        _faceDip = emote is Emote.Sleep or Emote.Facepalm ? 1 : 0;
        if (_face != null) _face.Position = new Vector2(0, _faceDip);
        if (emote == Emote.Dance) _danceTime = 0;
        if (emote != Emote.Sleep) return;
        _sleepZs = new CpuParticles2D
        {
            Position = new Vector2(6, -14), Amount = 3, Lifetime = 1.8,
            Direction = new Vector2(0.4f, -1), Spread = 15, InitialVelocityMin = 6, InitialVelocityMax = 10,
            Gravity = Vector2.Zero, Texture = ZTexture(), ZIndex = 4,
        };
        AddChild(_sleepZs);
    }

    public void StopEmote()
    {
        _emote = null;
        _emoteArms = null;
        _emoteFace = null;
        _faceDip = 0;
        _danceTime = -1;
        if (_face != null) _face.Position = Vector2.Zero;
        _sleepZs?.QueueFree();
        _sleepZs = null;
    }

    /// <summary>A small pixel "z" for the sleep emote, built once and shared.</summary>
    private static Texture2D ZTexture()
    {
        if (_zTexture != null) return _zTexture;
        var img = Image.CreateEmpty(4, 4, false, Image.Format.Rgba8);
        foreach (var (x, y) in new[] { (0, 0), (1, 0), (2, 0), (3, 0), (2, 1), (1, 2), (0, 3), (1, 3), (2, 3), (3, 3) })
            img.SetPixel(x, y, Colors.White);
        _zTexture = ImageTexture.CreateFromImage(img);
        return _zTexture;
    }

    /// <summary>Hit by a snowball: tinted cold with flakes about her for <paramref name="seconds"/>.</summary>
    public void Chill(double seconds)
    {
        _chillLeft = Math.Max(_chillLeft, seconds);
        if (_chillFlakes == null)
        {
            _chillFlakes = new CpuParticles2D
            {
                Amount = 6, Lifetime = 0.8, Texture = SnowflakeTexture(),
                EmissionShape = CpuParticles2D.EmissionShapeEnum.Rectangle, EmissionRectExtents = new Vector2(8, 12),
                Direction = Vector2.Down, Spread = 20, InitialVelocityMin = 4, InitialVelocityMax = 10,
                Gravity = new Vector2(0, 10), ScaleAmountMin = 0.15f, ScaleAmountMax = 0.3f,
                LocalCoords = false, ZIndex = 2,
            };
            AddChild(_chillFlakes);
        }
        _chillFlakes.Emitting = true;
    }

    /// <summary>Grows her into place after a respawn.</summary>
    public void PopIn()
    {
        Scale = new Vector2(0.2f, 0.2f);
        CreateTween().TweenProperty(this, "scale", Vector2.One, 0.25)
            .SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
    }

    /// <summary>Gives her the camera, held inside the world's edges.</summary>
    public void AttachCamera(WorldDimensions dimensions)
    {
        Camera = new Camera2D
        {
            LimitLeft = 0, LimitTop = 0,
            LimitRight = dimensions.Width * 32, LimitBottom = dimensions.Height * 32,
        };
        AddChild(Camera);
        Camera.MakeCurrent();
    }

    /// <summary>A mannequin: the clothes without the body, the face, the arms' skin or the name,
    /// and the back layer behind the blocks.</summary>
    public void ShowClothesOnly()
    {
        _clothesOnly = true;
        _sprite.Visible = false;
        _name.Visible = false;
        foreach (var arm in new[] { _backArm, _frontArm })
            ((CanvasItem)arm.GetChild(0)).Visible = false;
        if (_layers.TryGetValue(WearSlot.Back, out var back)) PutBehindBlocks(back.Sprite);
    }

    /// <summary>Builds or takes down the bolt from the eyes: the bolt with its glow, its core and the sparks.</summary>
    private void SetEyeLightning(bool on)
    {
        if (on == _eyeLightning) return;
        _eyeLightning = on;
        if (!on)
        {
            _bolt?.QueueFree();
            _boltCore?.QueueFree();
            _eyeSparks?.QueueFree();
            (_bolt, _boltCore, _eyeSparks) = (null, null, null);
            return;
        }
        _bolt = new Line2D { Width = 2, DefaultColor = BoltGold, Visible = false, ZIndex = 4 };
        // The glow is the bolt's first child: ShowEyeLightning gives it the same points.
        _bolt.AddChild(new Line2D { Width = 5, DefaultColor = BoltEdge with { A = 0.4f }, ShowBehindParent = true });
        _boltCore = new Line2D { Width = 1, DefaultColor = Colors.White, Visible = false, ZIndex = 5 };
        _eyeSparks = new Sprite2D { Centered = _sprite.Centered, Offset = _sprite.Offset, Visible = false, ZIndex = 5 };
        AddChild(_bolt);
        AddChild(_boltCore);
        AddChild(_eyeSparks);
    }

    /// <summary>A posed layer (wings): one frame per pose, the body's cell at PoseCellX/Y in
    /// each, drawn behind her.</summary>
    private void AddPosedLayer(WearSlot slot, string itemId, string art)
    {
        var frames = PoseNames.Select(p => _assets!.GetSprite($"pose.{art}.{p}")).ToArray();
        var bodyTopLeft = _sprite.Offset - (_sprite.Centered ? new Vector2(BodyPixels / 2, BodyPixels / 2) : Vector2.Zero);
        var sprite = new Sprite2D
        {
            Texture = frames[PoseFolded],
            ZIndex = -1,
            Position = _sprite.Position,
            Centered = false,
            Offset = bodyTopLeft - new Vector2(PoseCellX, PoseCellY),
        };
        AddChild(sprite);
        _layers[slot] = new Layer(itemId, sprite, frames, true);
        WingPoseShown = PoseNames[PoseFolded];
        if (_wingSparkles != null) return;
        _wingSparkles = new CpuParticles2D
        {
            Amount = 8, Lifetime = 0.5, Emitting = false, Spread = 180,
            InitialVelocityMin = 4, InitialVelocityMax = 10, Gravity = new Vector2(0, 20),
            ScaleAmountMin = 1f, ScaleAmountMax = 2f, Color = new Color(1f, 0.95f, 0.7f),
            LocalCoords = false, ZIndex = -2,
        };
        AddChild(_wingSparkles);
    }

    private static Texture2D? Shade(Texture2D? plain, SkinTone tone, LookRules looks) => SkinPalette.Recolored(plain, tone, looks);
}
