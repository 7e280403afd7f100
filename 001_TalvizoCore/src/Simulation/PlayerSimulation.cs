using Talvizo.Core.Players;
using Talvizo.Core.World;

namespace Talvizo.Core.Simulation;

/// <summary>The player's session in Talvizo: movement, the hurting blocks
/// (deadly tiles kill, lava and pain tiles bounce), and where the player respawns.
/// One tick = one frame at 60/s.</summary>
public sealed class PlayerSimulation
{
    private MovementSettings _movement;
    private readonly HazardSettings _hazards;
    private readonly System.Random _rng;

    public PlayerSimulation(TileCoord spawnTile, System.Random rng, MovementSettings? movement = null,
        HazardSettings? hazards = null)
    {
        _movement = movement ?? MovementSettings.Default;
        _hazards = hazards ?? HazardSettings.Default;
        _rng = rng;
        _spawnTile = spawnTile;
        Vitals = new PlayerVitals(_hazards);
        PlaceAtSpawn();
    }

    public MovementSettings Movement { get => _movement; set => _movement = value; }

    /// <summary>The GM noclip hotkey: the body ignores gravity and blocks and moves at
    /// the flight speed. Off again, the next tick applies gravity until a block stops the fall.</summary>
    public bool Flying { get; set; }

    /// <summary>True when this body holds the key for the gate at a cell. Null: no
    /// gate passes for this body.</summary>
    public Func<int, int, bool>? MayPassGate { get; set; }

    /// <summary>Set by the last tick when the body touched a lava or pain tile and the
    /// player set off bouncing. Read once, at the tick it happened.</summary>
    public bool BouncedThisTick { get; private set; }

    private double _bounceCooldown;

    public PlayerState State;

    /// <summary>Where the player last died.</summary>
    public (float X, float Y) DiedAt { get; private set; }

    /// <summary>Move the respawn location.</summary>
    public void MoveSpawn(TileCoord tile) => _spawnTile = tile;

    /// <summary>The checkpoint the player respawns at — only while this world's
    /// checkpoint block holds it, else the spawn answers.</summary>
    public TileCoord? Checkpoint { get; set; }

    public PlayerVitals Vitals { get; }

    /// <summary>Increments whenever the position is overridden from outside — a respawn,
    /// a saved position at rejoin. The reconciler treats the jump as a new start rather
    /// than a divergence to correct.</summary>
    public byte TeleportEpoch { get; private set; }

    /// <summary>Ticks left of the red flash from the last damage (GML: 9 frames).</summary>
    public int HurtTicksLeft { get; private set; }
    public const int HurtFlashTicks = 9;

    private TileCoord _spawnTile;

    public PlayerTickEvent Step(InputBits input, TileGrid grid)
    {
        BouncedThisTick = false;
        if (Flying)
        {
            // In flight no hazard check, hurt flash, vitals update or bounce cooldown step
            // happens.
            MovementSimulator.Fly(ref State, input, grid, _movement);
            HurtTicksLeft = 0;
            return PlayerTickEvent.None;
        }
        MovementSimulator.Step(ref State, input, grid, _movement, MayPassGate);
        if (HurtTicksLeft > 0) HurtTicksLeft--;
        _bounceCooldown = Math.Max(0, _bounceCooldown - SimulationClock.TickSeconds);

        var halfWidth = _movement.HalfWidth;
        var halfHeight = _movement.HalfHeight;
        // A deadly tile is checked first and kills at once; lava and pain are not looked at on
        // that tick.
        if (TileContact.Touches(grid.Dimensions, 32,
                State.X - halfWidth, State.Y - halfHeight, State.X + halfWidth, State.Y + halfHeight,
                grid.IsDeadly, 1f, false))
        {
            DiedAt = (State.X, State.Y);
            Respawn(grid);
            return PlayerTickEvent.Killed;
        }

        var lava = TileContact.Touches(grid.Dimensions, 32,
            State.X - halfWidth, State.Y - halfHeight, State.X + halfWidth, State.Y + halfHeight,
            grid.IsLava, 1f, false);
        // Lava wins over pain: when both touch, pain's own damage value is not used.
        var pain = !lava && TileContact.Touches(grid.Dimensions, 32,
            State.X - halfWidth, State.Y - halfHeight, State.X + halfWidth, State.Y + halfHeight,
            grid.IsPain, 1f, false);
        var touching = lava || pain;
        // The cooldown stops a new throw on every tick spent in contact; vitals are still updated
        // on each tick below.
        if (touching && _bounceCooldown <= 0)
        {
            // PainBlock: the same throw for lava and the pain tiles
            var (dx, dy) = LavaBounce.Roll(_hazards, _rng);
            // The throw goes into KnockbackX, which the next Step decays, rather than into Vx,
            // which the input overwrites.
            State.KnockbackX = dx;              // a slide, not a control value
            State.Vy = dy;                      // up (negative in y-down)
            State.OnFloor = false;              // fresh air for the arc
            _bounceCooldown = _hazards.BounceCooldownSeconds;
            BouncedThisTick = true;
        }

        // Damage goes on while touching even during the bounce cooldown.
        return Vitals.Update(SimulationClock.TickSeconds, touching, pain ? _hazards.PainTickDamage : null) switch
        {
            // the flash on the body
            VitalsEvent.Damaged => BurnEvent(),
            // death: respawn where the world says
            VitalsEvent.Died => DiedEvent(),
            _ => PlayerTickEvent.None,
        };
        PlayerTickEvent BurnEvent() { HurtTicksLeft = HurtFlashTicks; return PlayerTickEvent.Hurt; }
        PlayerTickEvent DiedEvent()
        {
            DiedAt = (State.X, State.Y);
            Vitals.Respawn();
            PlaceAtSpawn(grid);
            TeleportEpoch++;
            return PlayerTickEvent.Died;
        }
    }

    /// <summary>True when leaving the keys up changes nothing — the body stands on the
    /// floor, holds no throw, and the tile it rests on hurts no one.</summary>
    public bool AtRest(TileGrid grid)
    {
        // These checks are cheap and settle most cases before a trial Step.
        if (Flying || HurtTicksLeft > 0 || !State.OnFloor || State.KnockbackX != 0f) return false;
        var next = State;
        // The step runs on a copy; State itself stays untouched.
        MovementSimulator.Step(ref next, InputBits.None, grid, _movement, MayPassGate);
        if (!Same(in next, in State)) return false;
        return !TouchesHazard(in State, grid);
    }

    /// <summary>True when holding these keys for one tick would carry the body onto a
    /// block that hurts it, from a spot that does not.</summary>
    public bool WouldReachHazard(InputBits input, TileGrid grid)
    {
        if (Flying) return false;
        var next = State;
        MovementSimulator.Step(ref next, input, grid, _movement, MayPassGate);
        // Counts only a move onto a hazard. A body already touching one returns false.
        return TouchesHazard(in next, grid) && !TouchesHazard(in State, grid);
    }

    private bool TouchesHazard(in PlayerState s, TileGrid grid)
    {
        var halfWidth = _movement.HalfWidth;
        var halfHeight = _movement.HalfHeight;
        var x0 = s.X - halfWidth; var y0 = s.Y - halfHeight;
        var x1 = s.X + halfWidth; var y1 = s.Y + halfHeight;
        return TileContact.Touches(grid.Dimensions, 32, x0, y0, x1, y1, grid.IsDeadly, 1f, false)
               || TileContact.Touches(grid.Dimensions, 32, x0, y0, x1, y1, grid.IsLava, 1f, false)
               || TileContact.Touches(grid.Dimensions, 32, x0, y0, x1, y1, grid.IsPain, 1f, false);
    }

    public static bool Same(in PlayerState a, in PlayerState b)
        => a.X == b.X && a.Y == b.Y && a.Vx == b.Vx && a.Vy == b.Vy && a.KnockbackX == b.KnockbackX
        && a.OnFloor == b.OnFloor && a.FacingLeft == b.FacingLeft && a.JumpHeld == b.JumpHeld && a.AirJumpUsed == b.AirJumpUsed;

    public void Respawn(TileGrid? grid = null)
    {
        Vitals.Respawn();
        PlaceAtSpawn(grid);
        TeleportEpoch++;
    }

    /// <summary>Move the body to a position in pixels, clearing its motion and the
    /// bounce cooldown.</summary>
    public void TeleportTo(float x, float y)
    {
        // The new state clears velocity, OnFloor, jump and air-jump flags.
        State = new PlayerState { X = x, Y = y };
        _bounceCooldown = 0;
        TeleportEpoch++;
    }

    private void PlaceAtSpawn(TileGrid? grid = null)
    {
        // the checkpoint answers only while it holds against this world's overlay
        if (Checkpoint is { } cp && (grid is null || !grid.Properties.IsCheckpoint(grid.Get(cp))))
            Checkpoint = null;
        var (x, y) = MovementSimulator.SpawnPosition(Checkpoint ?? _spawnTile, _movement);
        State = new PlayerState { X = x, Y = y };
        // HurtTicksLeft is cleared so the flash does not go on after a respawn.
        _bounceCooldown = 0; HurtTicksLeft = 0;
    }
}
