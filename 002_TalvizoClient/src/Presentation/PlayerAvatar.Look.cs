/*
 * Dresses the avatar node from worn item ids and keeps its decorative particles in step with how
 * she moves. SetLook turns the ids into one item per slot and keeps each existing layer whose item
 * is unchanged. It then builds the rest, reorders them after the body sprite and refreshes the
 * flairs, the held sign, the legs, the eye lightning and the arm pieces. SetFlairs creates one
 * particle node per flair name, always with emission off, and UpdateFlairs is what switches each
 * one on from the moving, on-floor and facing state it is given. HangWornOnArms rebuilds
 * _heldEdge, the outline points that the shimmer flair emits from, so the shimmer only follows a
 * new held item after SetLook has run. The procedural leaf, twinkle and snowflake textures are
 * built once into static fields and then reused.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Talvizo.Core.Items;

namespace Talvizo.Client.Presentation;

public partial class PlayerAvatar
{
    /// <summary>A soft glow behind her and a trail of wisps below while she flies.</summary>
    public void ShowFlying(bool flying)
    {
        // Only a real change goes past this line, so turning off always finds the two nodes to
        // free and turning on builds a new pair.
        if (flying == FlyingShown) return;
        if (!flying)
        {
            // QueueFree defers deletion; the fields are cleared so the next ShowFlying(true)
            // builds fresh nodes instead of touching freed ones.
            _flyGlow.QueueFree();
            _flyWisp.QueueFree();
            _flyGlow = null;
            _flyWisp = null;
            return;
        }
        // The radial fill runs from the centre to the top middle, so the glow's radius is half its
        // 56-pixel height: half-alpha out to 0.35 of that radius, then fading to clear. ZIndex -3
        // keeps it behind the wisps at -2.
        _flyGlow = new Godot.Sprite2D
        {
            Texture = new GradientTexture2D
            {
                Gradient = new Gradient
                {
                    Colors = [new Color(0.47f, 0.9f, 1f, 0.5f), new Color(0.47f, 0.9f, 1f, 0f)],
                    Offsets = [0.35f, 1f],
                },
                Width = 48, Height = 56,
                Fill = GradientTexture2D.FillEnum.Radial,
                FillFrom = new Vector2(0.5f, 0.5f), FillTo = new Vector2(0.5f, 0f),
            },
            Position = _sprite.Position,
            ZIndex = -3,
        };
        AddChild(_flyGlow);
        // With LocalCoords off, the wisps stay where they were emitted in world space and so trail
        // behind her as she moves. They start 14 pixels below the sprite and fall with no gravity.
        _flyWisp = new CpuParticles2D
        {
            Position = _sprite.Position + new Vector2(0, 14), Amount = 10, Lifetime = 0.5,
            Direction = new Vector2(0, 1), Spread = 25, InitialVelocityMin = 10, InitialVelocityMax = 22,
            Gravity = Vector2.Zero,
            ScaleAmountMin = 1.5f, ScaleAmountMax = 2.5f,
            ColorRamp = new Gradient
            {
                Colors = [new Color(0.8f, 0.96f, 1f, 0.85f), new Color(0.8f, 0.96f, 1f, 0f)],
            },
            LocalCoords = false, ZIndex = -2,
        };
        AddChild(_flyWisp);
    }

    /// <summary>Dresses her in the worn items: one layer per slot, kept when the item
    /// in it stays, plus the flairs, the held item, the legs and the arm pieces.</summary>
    public void SetLook(IEnumerable<string> worn, Func<string, WearSlot?> slotOf, Func<string, string> flairOf = null)
    {
        // Materialised once because worn is enumerated for flairs, slots and more, and a lazy
        // sequence would be re-run each time.
        worn = worn.ToList();
        // Items without a flair give null from flairOf, and OfType drops them. With no flairOf at
        // all, every current flair is removed.
        SetFlairs(flairOf == null ? Enumerable.Empty<string>() : worn.Select(flairOf).OfType<string>());
        var wanted = new Dictionary<WearSlot, string>();
        foreach (var itemId in worn)
        {
            // Items with no slot are ignored; when two items name the same slot, the later one in
            // worn wins.
            if (slotOf(itemId) is { } slot) wanted[slot] = itemId;
        }
        // Keys are copied because the loop removes entries. A slot that is no longer wanted yields
        // null from GetValueOrDefault, which never equals the stored id, so its layer is freed
        // too.
        foreach (var slot in _layers.Keys.ToList())
        {
            if (wanted.GetValueOrDefault(slot) == _layers[slot].ItemId) continue;
            _layers[slot].Sprite.QueueFree();
            _layers[slot].Over?.QueueFree();
            _layers.Remove(slot);
        }
        foreach (var (slot, itemId) in wanted)
        {
            // Layers kept above are left untouched, and with no asset source no new layer is
            // built.
            if (_layers.ContainsKey(slot) || _assets == null) continue;
            // The "wear." prefix is dropped to get the art name, so "wear.cap" looks up sprites
            // under "cap".
            var art = itemId.StartsWith("wear.") ? itemId[5..] : itemId;
            // An item with a pose sheet gets a posed layer from AddPosedLayer instead of the
            // per-frame layer built below.
            if (_assets.HasSprite($"pose.{art}.spread"))
            {
                AddPosedLayer(slot, itemId, art);
                continue;
            }
            var frames = FrameNames.Select(f => _assets.GetSprite($"worn.{art}.{f}")).ToArray();
            // Art taller than the body rises above it, feet kept in place.
            var rise = Math.Max(0f, (frames[0]?.GetHeight() ?? BodyPixels) - BodyPixels);
            // Example: a first frame 8 pixels taller than BodyPixels gives rise 8; a centred
            // sprite already grows both ways, so it shifts up 4, and an uncentred one shifts up
            // the full 8. A missing first frame counts as BodyPixels, giving rise 0. Back-slot
            // layers draw at ZIndex -1, behind the body, and the rest at 1.
            var sprite = new Godot.Sprite2D
            {
                Texture = frames[_frame],
                ZIndex = slot == WearSlot.Back ? -1 : 1,
                Position = _sprite.Position,
                Centered = _sprite.Centered,
                Offset = _sprite.Offset + new Vector2(0, _sprite.Centered ? -rise / 2f : -rise),
            };
            if (slot == WearSlot.Back && _clothesOnly) PutBehindBlocks(sprite);
            AddChild(sprite);
            // A first placement just after the body sprite, clamped to the last child index; the
            // ordering pass below fixes the final positions.
            MoveChild(sprite, Math.Min(GetChildCount() - 1, _sprite.GetIndex() + 1 + Array.IndexOf(LayerOrder, slot)));
            Godot.Sprite2D over = null;
            Godot.Texture2D[] overFrames = null;
            // An optional over sheet adds a second sprite with its own rise. The front arm is then
            // moved to the last child so it still comes after the over sprite in tree order.
            if (_assets.HasSprite($"worn.{art}.over.idle"))
            {
                overFrames = FrameNames.Select(f => _assets.GetSprite($"worn.{art}.over.{f}")).ToArray();
                var overRise = Math.Max(0f, (overFrames[0]?.GetHeight() ?? BodyPixels) - BodyPixels);
                over = new Godot.Sprite2D
                {
                    Texture = overFrames[_frame],
                    ZIndex = 1,
                    Position = _sprite.Position,
                    Centered = _sprite.Centered,
                    Offset = _sprite.Offset + new Vector2(0, _sprite.Centered ? -overRise / 2f : -overRise),
                };
                AddChild(over);
                MoveChild(_frontArm, GetChildCount() - 1);
            }
            // The id is what the keep check above compares against; false marks the layer as not
            // posed, the flag tested further down.
            _layers[slot] = new Layer(itemId, sprite, frames, false) { Over = over, OverFrames = overFrames };
        }
        // Kept and new layers were added at different times, so they are laid out again: the first
        // LayerOrder slot that has a layer goes right after the body, the next one after it, and
        // slots without a layer take no index.
        var index = _sprite.GetIndex() + 1;
        foreach (var slot in LayerOrder)
        {
            if (_layers.TryGetValue(slot, out var layer)) MoveChild(layer.Sprite, index++);
        }
        // The && binds before ?:, so the Hand item becomes the sign only when HoldsStillOf exists
        // and returns true; otherwise held is null.
        var held = wanted.TryGetValue(WearSlot.Hand, out var weapon) && (HoldsStillOf?.Invoke(weapon) ?? false) ? weapon : null;
        ShowSign(held);
        var hidesLegs = HidesLegsOf;
        // The argument is true when any wanted item passes HidesLegsOf, and false when that
        // delegate is null.
        ShowLegs(hidesLegs != null && wanted.Values.Any(hidesLegs));
        var eyeLightning = EyeLightningOf;
        // Only the item in the Face slot is tested for eye lightning.
        SetEyeLightning(eyeLightning != null && wanted.TryGetValue(WearSlot.Face, out var face) && eyeLightning(face));
        // With no posed layer left, the wing pose name and the sparkles go; ?. covers the case
        // where there were no sparkles.
        if (!_layers.Values.Any(l => l.Posed))
        {
            WingPoseShown = "";
            _wingSparkles?.QueueFree();
            _wingSparkles = null;
        }
        // Puts the name label back at NameTop while keeping its X.
        _name.Position = new Vector2(_name.Position.X, NameTop);
        // Runs after ShowSign, so the PlaceArms call inside sees the current sign.
        HangWornOnArms(wanted);
        // A Hand item that is not shown as a sign is drawn in the fist at half scale, looked up by
        // its full id; otherwise the plain fist texture comes back at full scale.
        var fistHolds = _layers.TryGetValue(WearSlot.Hand, out var weaponLayer) && held == null;
        _fist.Texture = fistHolds ? _assets?.GetSprite(weaponLayer.ItemId) : _fistTexture;
        _fist.Scale = fistHolds ? new Vector2(0.5f, 0.5f) : Vector2.One;
    }

    public IReadOnlyCollection<string> FlairsShown => _flairs.Keys;

    public bool ShimmerShown => _flairs.TryGetValue("shimmer", out var shimmer) && shimmer.Emitting;

    public Vector2 ShimmerAt => _flairs.TryGetValue("shimmer", out var shimmer) ? shimmer.Position : Vector2.Zero;

    /// <summary>
    /// The number of outline points taken from the held item's front arm art, or zero when there is
    /// none.
    /// </summary>
    public int ShimmerPoints => _heldEdge.Length;

    private void SetFlairs(System.Collections.Generic.IEnumerable<string> flairs)
    {
        // A set, so duplicate flair names collapse to one node.
        var wanted = flairs.ToHashSet();
        foreach (var gone in _flairs.Keys.Where(k => !wanted.Contains(k)).ToList())
        {
            _flairs[gone].QueueFree();
            _flairs.Remove(gone);
        }
        foreach (var flair in wanted.Where(f => !_flairs.ContainsKey(f)))
        {
            // Any name not listed falls through to the last case, a short gold burst.
            var p = flair switch
            {
                "dust" => new CpuParticles2D
                {
                    Position = new Vector2(0, 14), Amount = 10, Lifetime = 0.45,
                    Direction = new Vector2(0, -1), Spread = 50, InitialVelocityMin = 10, InitialVelocityMax = 25,
                    Gravity = new Vector2(0, 30),
                    ScaleAmountMin = 2f, ScaleAmountMax = 3f,
                    Color = new Color(0.78f, 0.69f, 0.55f, 0.85f),
                },
                "stars" => new CpuParticles2D
                {
                    Position = new Vector2(-6, 2), Amount = 8, Lifetime = 0.6,
                    Direction = new Vector2(0, -1), Spread = 180, InitialVelocityMin = 4, InitialVelocityMax = 12,
                    Gravity = Vector2.Zero,
                    ScaleAmountMin = 1f, ScaleAmountMax = 2f,
                    Color = new Color(1f, 0.92f, 0.55f, 1f),
                },
                // Twinkling sparkles along the held blade's lit edge.
                "shimmer" => new CpuParticles2D
                {
                    Amount = 9, Lifetime = 0.6,
                    Direction = new Vector2(0, 1), Spread = 10,
                    InitialVelocityMin = 4, InitialVelocityMax = 8,
                    Gravity = new Vector2(0, 40f),
                    EmissionShape = CpuParticles2D.EmissionShapeEnum.Points,
                    Texture = TwinkleTexture(),
                    Material = new CanvasItemMaterial { ParticlesAnimation = true, ParticlesAnimHFrames = TwinkleFrames, ParticlesAnimVFrames = 1, ParticlesAnimLoop = false },
                    AnimSpeedMin = 1f, AnimSpeedMax = 1f,
                    TextureFilter = CanvasItem.TextureFilterEnum.Nearest,
                    ColorRamp = new Gradient
                    {
                        Colors = [Colors.White, Colors.White, new Color(1, 1, 1, 0)],
                        Offsets = [0f, 0.7f, 1f],
                    },
                },
                // Fairy wisps drifting up from the feet.
                "wisps" => new CpuParticles2D
                {
                    Position = new Vector2(0, 13), Amount = 16, Lifetime = 0.9,
                    Direction = new Vector2(0, -1), Spread = 30, InitialVelocityMin = 6, InitialVelocityMax = 16,
                    Gravity = new Vector2(0, -14),
                    EmissionShape = CpuParticles2D.EmissionShapeEnum.Rectangle,
                    EmissionRectExtents = new Vector2(7, 1),
                    ScaleAmountMin = 2f, ScaleAmountMax = 3f,
                    ColorRamp = new Gradient
                    {
                        Colors = [new Color(0.85f, 1f, 0.9f, 0.9f), new Color(0.49f, 1f, 0.6f, 0.7f), new Color(0.3f, 0.8f, 0.5f, 0f)],
                        Offsets = [0f, 0.4f, 1f],
                    },
                },
                "snowfall" => new CpuParticles2D
                {
                    Position = new Vector2(-6, 10), Amount = 5, Lifetime = 0.7,
                    Direction = new Vector2(-0.3f, 1), Spread = 25, InitialVelocityMin = 3, InitialVelocityMax = 9,
                    Gravity = new Vector2(0, 8),
                    EmissionShape = CpuParticles2D.EmissionShapeEnum.Rectangle,
                    EmissionRectExtents = new Vector2(3, 3),
                    Texture = SnowflakeTexture(),
                    ScaleAmountMin = 0.18f, ScaleAmountMax = 0.45f,
                    AngularVelocityMin = -90, AngularVelocityMax = 90,
                    ColorRamp = new Gradient
                    {
                        Colors = [new Color(0.92f, 0.96f, 1f, 0f), new Color(0.92f, 0.96f, 1f, 0.6f), new Color(0.75f, 0.88f, 1f, 0f)],
                        Offsets = [0f, 0.15f, 1f],
                    },
                },
                // Lit leaves curling down.
                "leaves" => new CpuParticles2D
                {
                    Position = new Vector2(-8, -13), Amount = 2, Lifetime = 3,
                    Direction = new Vector2(-0.4f, 1), Spread = 20, InitialVelocityMin = 3, InitialVelocityMax = 7,
                    Gravity = new Vector2(0, 5),
                    Texture = LeafTexture(),
                    TextureFilter = CanvasItem.TextureFilterEnum.Nearest,
                    AngularVelocityMin = -60, AngularVelocityMax = 60,
                    ColorRamp = new Gradient
                    {
                        Colors = [Colors.White, Colors.White, new Color(1, 1, 1, 0)],
                        Offsets = [0f, 0.6f, 1f],
                    },
                },
                _ => new CpuParticles2D
                {
                    Amount = 4, Lifetime = 0.3, Spread = 180,
                    InitialVelocityMin = 10, InitialVelocityMax = 20,
                    Gravity = Vector2.Zero,
                    ScaleAmountMin = 1f, ScaleAmountMax = 2f,
                    Color = new Color(1f, 0.9f, 0.4f, 1f),
                },
            };
            // Every new flair starts silent; UpdateFlairs decides when it emits.
            p.Emitting = false;
            // World coordinates let emitted particles stay behind as she moves.
            p.LocalCoords = false;
            p.ZIndex = flair == "shimmer" ? 3 : -2;   // the shimmer is worn — it stands IN front of her
            AddChild(p);
            _flairs[flair] = p;
        }

        // The wisps' landing puff lives only while the wisps are worn.
        if (_flairs.ContainsKey("wisps") && _wispPuff == null)
        {
            // OneShot with Explosiveness 1 releases all 14 particles at once on each Restart. It
            // is created with emission off so it does not burst when added.
            _wispPuff = new CpuParticles2D
            {
                Position = new Vector2(0, 14), Amount = 14, Lifetime = 0.5, OneShot = true,
                Explosiveness = 1f,
                Emitting = false,
                Direction = new Vector2(0, -1), Spread = 80, InitialVelocityMin = 20, InitialVelocityMax = 45,
                Gravity = new Vector2(0, 40f),
                ScaleAmountMin = 2f, ScaleAmountMax = 3f,
                LocalCoords = false, ZIndex = -2,
                ColorRamp = new Gradient
                {
                    Colors = [new Color(0.85f, 1f, 0.9f, 0.8f), new Color(0.4f, 0.9f, 0.55f, 0f)],
                    Offsets = [0f, 1f],
                },
            };
            AddChild(_wispPuff);
        }
        else if (!_flairs.ContainsKey("wisps") && _wispPuff != null)
        {
            // Freed together with the wisps, so no puff node outlives them.
            _wispPuff.QueueFree();
            _wispPuff = null;
        }
    }
    private static Godot.Texture2D LeafTexture()
    {
        // The cache is static, so every avatar shares one leaf texture.
        if (_leaf != null) return _leaf;
        // A 4 by 3 image; only the seven pixels set below are painted and the rest stay clear.
        var img = Godot.Image.CreateEmpty(4, 3, false, Godot.Image.Format.Rgba8);
        var hi = new Godot.Color("fff0a0"); var lit = new Godot.Color("f2cd3c");
        var shade = new Godot.Color("c9a21e"); var vein = new Godot.Color("3f4a12");
        img.SetPixel(0, 0, hi); img.SetPixel(1, 0, lit);
        img.SetPixel(0, 1, vein); img.SetPixel(1, 1, lit); img.SetPixel(2, 1, shade);
        img.SetPixel(2, 2, vein); img.SetPixel(3, 2, shade);
        _leaf = Godot.ImageTexture.CreateFromImage(img);
        return _leaf;
    }

    /// <summary>Shimmer flair — five five-pixel frames of a white-hot four-pointed
    /// sparkle whose arms grow out and back in.</summary>
    private static Godot.Texture2D TwinkleTexture()
    {
        if (_twinkle != null) return _twinkle;
        // Five 5-by-5 frames side by side, each centred at x = f * 5 + 2, y = 2; the arrays and
        // the width only cover five frames.
        var img = Godot.Image.CreateEmpty(25, 5, false, Godot.Image.Format.Rgba8);
        var core = new Godot.Color(1f, 1f, 1f, 1f); var hot = new Godot.Color(1f, 0.98f, 0.86f, 1f);
        // Per frame: how far the arms reach, and how bright the sparkle is.
        int[] armLengths = [0, 1, 2, 1, 0];
        float[] brightness = [0.8f, 1f, 1f, 1f, 0.65f];
        for (int f = 0; f < TwinkleFrames; f++)
        {
            var cx = f * 5 + 2;
            img.SetPixel(cx, 2, core with { A = brightness[f] });
            for (int i = 1; i <= armLengths[f]; i++)
            {
                // Arm pixel 1 is fully lit only at the widest frame (reach 2), 0.55 otherwise, and
                // pixel 2 uses 0.6; every value is then scaled by the frame's
                // brightness.
                var alpha = (i == 1 ? armLengths[f] == 2 ? 1f : 0.55f : 0.6f) * brightness[f];
                foreach (var (dx, dy) in new[] { (i, 0), (-i, 0), (0, i), (0, -i) })
                    img.SetPixel(cx + dx, 2 + dy, hot with { A = alpha });
            }
        }
        _twinkle = Godot.ImageTexture.CreateFromImage(img);
        return _twinkle;
    }

    /// <summary>Snowflake flair — a six-armed star with a pale glow at its heart,
    /// softly rotating as it falls.</summary>
    private static Godot.Texture2D SnowflakeTexture()
    {
        if (_snowflake != null) return _snowflake;
        // c is 11.5, so the centre falls between the two middle pixels.
        const int Size = 24; var c = (Size - 1) / 2f;
        var img = Image.CreateEmpty(Size, Size, false, Image.Format.Rgba8);
        for (int y = 0; y < Size; y++)
        for (int x = 0; x < Size; x++)
        {
            var dx = x - c; var dy = y - c;
            var r = MathF.Sqrt(dx * dx + dy * dy);
            // |sin(3θ)| is zero every 60 degrees, so r times ray stays small only on six thin
            // spokes.
            var ray = Mathf.Abs(MathF.Sin(MathF.Atan2(dy, dx) * 3f));
            // Soft core: alpha 1 out to r = 0.64, fading to 0 at r = 3.84.
            var a = Mathf.Clamp(1.2f - r / 3.2f, 0f, 1f);
            // Spoke pixels inside radius c get at least 1.1 - r / 11.5, floored at 0.25; at r =
            // 5.75 that is 0.6.
            if (r < c && r * ray < 1.1f) a = MathF.Max(a, Mathf.Clamp(1.1f - r / c, 0.25f, 1f));
            img.SetPixel(x, y, new Color(1f, 1f, 1f, a));
        }
        _snowflake = ImageTexture.CreateFromImage(img);
        return _snowflake;
    }

    public bool WispsShown => _flairs.TryGetValue("wisps", out var wisps) && wisps.Emitting;

    public bool LeavesShown => _flairs.TryGetValue("leaves", out var leaves) && leaves.Emitting;

    /// <summary>
    /// Counts landing puffs; it only rises in UpdateFlairs.
    /// </summary>
    public int WispPuffs { get; private set; }

    /// <summary>
    /// flip mirrors each flair's X offset to match the way she faces; each flair is handled only if
    /// it is currently worn.
    /// </summary>
    private void UpdateFlairs(bool moving, bool onFloor, bool flip)
    {
        // Dust only while she moves on the floor.
        if (_flairs.TryGetValue("dust", out var dust)) dust.Emitting = moving && onFloor;
        if (_flairs.TryGetValue("snowfall", out var snow))
        {
            snow.Emitting = moving;
            snow.Position = new Vector2(flip ? 6 : -6, 10);
        }
        // Leaves curl down at her back, all the time.
        if (_flairs.TryGetValue("leaves", out var leaves))
        {
            leaves.Emitting = true;
            leaves.Position = new Vector2(flip ? 8 : -8, -13);
            leaves.Direction = new Vector2(flip ? 0.4f : -0.4f, 1);
        }
        if (_flairs.TryGetValue("stars", out var stars))
        {
            // Stars while moving, or while in the air and not climbing.
            stars.Emitting = moving || (!onFloor && !ClimbingShown);
            stars.Position = new Vector2(flip ? 6 : -6, 2);
        }
        if (_flairs.TryGetValue("shimmer", out var shimmer))
        {
            // The shimmer plays while she moves with a blade showing in hand and no fist.
            shimmer.Emitting = (moving || (!onFloor && !ClimbingShown)) && _heldEdge.Length > 0
                && _frontArm.Visible && !_fist.Visible;
            if (_frontArm.Visible)
            {
                // The sparkles ride the blade's edge wherever the arm takes it.
                shimmer.Position = _frontArm.Transform * _shimmerOnArm;
                shimmer.Rotation = _frontArm.Rotation;
                // Mirroring the node in X also mirrors the edge points it emits from.
                shimmer.Scale = new Vector2(flip ? -1 : 1, 1);
            }
            // Push the emission points only when the held edge changes, not every frame.
            if (_shimmerPointsFor != _heldEdge && _heldEdge.Length > 0)
            {
                // HangWornOnArms always assigns a new array, so the reference comparison above
                // catches every rebuild.
                shimmer.EmissionPoints = _heldEdge;
                _shimmerPointsFor = _heldEdge;
            }
        }
        if (_flairs.TryGetValue("glint", out var glint))
        {
            // Glint has no case of its own, so it uses the default burst; it shows while
            // _punchLeft is positive and follows the fist.
            glint.Emitting = _punchLeft > 0;
            glint.Position = _fist.Position;
        }
        // Fairy wisps drift up from her feet — while moving or in the air.
        if (_flairs.TryGetValue("wisps", out var wisps))
        {
            wisps.Emitting = moving || !onFloor;
            // A puff where she lands after being in the air.
            if (onFloor && _wispsAirborne && _wispPuff != null)
            {
                _wispPuff.Restart();
                WispPuffs++;
            }
            _wispsAirborne = !onFloor;
        }
    }
    /// <summary>An arm: a pivot node holding the arm's sprite, placed like the body
    /// sprite and sharing its material.</summary>
    private Godot.Node2D MakeArm(Godot.Texture2D skin)
    {
        // The arm sprite hangs under a plain pivot node and carries the body sprite's offset.
        var pivot = new Godot.Node2D();
        pivot.AddChild(new Godot.Sprite2D
        {
            Texture = skin,
            Centered = _sprite.Centered,
            Offset = _sprite.Offset,
            UseParentMaterial = true,
        });
        return pivot;
    }

    /// <summary>Opaque pixels next to a non-opaque one, relative to <paramref name="from"/> —
    /// the blade's outline, not the whole bounding box around it.</summary>
    private static Vector2[] EdgeOf(Godot.Image art, Vector2 from)
    {
        // Pixels outside the image count as not solid, so opaque pixels on the image border are
        // always edge.
        bool Solid(int x, int y) =>
            x >= 0 && y >= 0 && x < art.GetWidth() && y < art.GetHeight() &&
            art.GetPixel(x, y).A > 0.99f;
        var edge = new System.Collections.Generic.List<Godot.Vector2>();
        for (var y = 0; y < art.GetHeight(); y++)
        for (var x = 0; x < art.GetWidth(); x++)
        {
            if (!Solid(x, y)) continue;
            // A solid pixel with any non-solid side neighbour is edge, stored at its centre minus
            // from: pixel (3, 4) with from (8, 8) gives (-4.5, -3.5).
            if (!Solid(x + 1, y) || !Solid(x - 1, y) || !Solid(x, y + 1) || !Solid(x, y - 1))
                edge.Add(new Godot.Vector2(x + 0.5f, y + 0.5f) - from);
        }
        return edge.ToArray();
    }

    private void HangWornOnArms(Dictionary<WearSlot, string> wanted)
    {
        // Cleared before the asset check, so with no assets the shimmer has no points.
        _heldArea = null;
        _heldEdge = System.Array.Empty<Godot.Vector2>();
        if (_assets == null) return;
        // RemoveChild detaches each piece at once, so the arms hold no stale pieces while
        // QueueFree waits.
        foreach (var piece in _armWear) { piece.GetParent()?.RemoveChild(piece); piece.QueueFree(); }
        _armWear.Clear();
        _heldPiece = null;
        _heldName = null;
        _armWearPlain.Clear();
        // Pieces go onto each arm in LayerOrder, so later slots draw over earlier ones on the same
        // arm.
        foreach (var slot in LayerOrder)
        {
            if (!wanted.TryGetValue(slot, out var itemId)) continue;
            var art = itemId.StartsWith("wear.") ? itemId[5..] : itemId;
            // For each slot the back arm is dressed first, then the front.
            foreach (var (arm, sheet) in new[] { (_backArm, "back"), (_frontArm, "front") })
            {
                if (!_assets.HasSprite($"arm.{art}.{sheet}")) continue;
                var skin = _assets.GetSprite($"arm.{art}.{sheet}");
                var piece = new Godot.Sprite2D
                {
                    Texture = InSkinTone(skin),
                    Centered = _sprite.Centered,
                    Offset = _sprite.Offset,
                    UseParentMaterial = true,
                };
                arm.AddChild(piece);
                _armWear.Add(piece);
                if (slot == WearSlot.Hand && sheet == "front")
                {
                    // The held piece hides while a rod is cast.
                    _heldPiece = piece;
                    _heldName = art;
                    // It is shown only while no rod is cast.
                    piece.Visible = _castRod == null;
                }
                // The piece's art before the skin tone is applied.
                _armWearPlain[piece] = skin;
                if (slot == WearSlot.Hand && sheet == "front" && skin != null)
                {
                    // Where the shimmer plays: the blade's edge, not its whole bounding box.
                    var image = skin.GetImage();
                    // GetUsedRect is the box around the non-transparent pixels, and the edge
                    // points are made relative to its centre. Without an image readback, the whole
                    // texture size is used and there are no edge points.
                    _heldArea = image != null
                        ? new Rect2(image.GetUsedRect().Position, image.GetUsedRect().Size)
                        : new Rect2(Vector2.Zero, skin.GetSize());
                    _heldEdge = image != null ? EdgeOf(image, _heldArea.Value.GetCenter()) : System.Array.Empty<Godot.Vector2>();
                }
            }
        }
        // The front arm goes last among the children, after any sign or over sprite added earlier.
        MoveChild(_frontArm, GetChildCount() - 1);
        PlaceArms(_sprite.FlipH);
    }

    /// <summary>Shows the held sprite of the item in her hand, or nothing when there
    /// is no item or no such sprite.</summary>
    private void ShowSign(string itemId)
    {
        // The same item, including null to null, means no rebuild.
        if (itemId == _signItem) return;
        _signItem = itemId;
        _sign?.QueueFree();
        _sign = null;
        var art = itemId == null ? null : itemId.StartsWith("wear.") ? itemId[5..] : itemId;
        if (art == null || _assets == null || !_assets.HasSprite($"held.{art}")) return;
        var sprite = _assets.GetSprite($"held.{art}");
        // Centred, so shifting up by half the height puts the bottom edge at the origin, and
        // SignGripDepth lowers it again. A 20-pixel sign with a depth of 3 gets offset -7, its
        // bottom 3 pixels below the hand.
        _sign = new Godot.Sprite2D
        {
            Texture = sprite,
            Centered = true,
            Offset = new Godot.Vector2(0, -sprite.GetHeight() / 2f + SignGripDepth),   // grip at the hand
        };
        AddChild(_sign);
        // Taking the back arm's index pushes the arm one place on, so the sign comes just before
        // it in tree order.
        MoveChild(_sign, _backArm.GetIndex());
        PlaceArms(_sprite.FlipH);
    }

    /// <summary>A point on a 32-pixel piece, relative to its middle, mirrored when flipped.</summary>
    private static Godot.Vector2 FromMiddle(Godot.Vector2 p, bool flip) =>
        new(flip ? 16f - p.X : p.X - 16f, p.Y - 16f);

    /// <summary>
    /// Negating X before and after rounding makes the two facings mirror each other: 2.5 becomes 3
    /// unflipped and 2 flipped, while -2.5 becomes -2 and -3. Y is left alone.
    /// </summary>
    private static Godot.Vector2 Snapped(Godot.Vector2 v, bool flip) =>
        flip ? new Godot.Vector2(-Godot.Mathf.Floor(-v.X + 0.5f), v.Y) : new Godot.Vector2(Godot.Mathf.Floor(v.X + 0.5f), v.Y);
}
