using System;
using Talvizo.Core.World;

namespace Talvizo.Core.Simulation;

/// <summary>Platformer physics on the tile grid, after the GameMaker source
/// (objPlayer + scrMoveXSolid/scrMoveYSolid/scrMoveYPlatform): walk or run,
/// jump with gravity, one air jump, climbable column, water as momentum loss plus
/// drift and buoyancy, downwards flow, ice, bounce pads, solid blocks and walls.
/// One tick = one frame.</summary>
public static class MovementSimulator
{
    private const float Epsilon = 0.001f;
    private const int Tile = 32;

    /// <summary>GM noclip speed (objPlayer, the "fast" branch), as a multiple of the run speed.</summary>
    public const float FlySpeedFactor = 1.6f;

    /// <summary>
    /// Centre of the spawn cell horizontally, feet on the cell's bottom edge. With HalfHeight 16,
    /// tile (2,3) gives (80, 112).
    /// </summary>
    public static (float X, float Y) SpawnPosition(TileCoord spawnTile, MovementSettings m) =>
        (spawnTile.X * Tile + Tile / 2f, (spawnTile.Y + 1) * Tile - m.HalfHeight);

    /// <param name="mayPassGate">True when this body holds the key for the gate at a
    /// cell — judged after every overlay (a teammate's gate is this body's wall). Null:
    /// no gate passes.</param>
    public static void Step(ref PlayerState s, InputBits input, TileGrid grid, MovementSettings m, Func<int, int, bool>? mayPassGate = null)
    {
        // Any other input bit is dropped here, so later checks only ever see these four.
        input &= InputBits.Left | InputBits.Right | InputBits.Jump | InputBits.Down;
        var direction = (input.HasFlag(InputBits.Right) ? 1 : 0) - (input.HasFlag(InputBits.Left) ? 1 : 0);
        var jumpPressed = input.HasFlag(InputBits.Jump);
        var moveSpeed = direction * m.RunSpeed;
        // Ice: on the floor, the controlled part of the speed has inertia and only
        // the walker's knockback slides fully (objPlayer Step_0, scrMove...Slip).
        if (s.OnFloor && StandingOnSlippery(s, grid, m))
            moveSpeed = MoveToward(s.Vx - s.KnockbackX, moveSpeed, m.IceAcceleration * SimulationClock.TickSeconds);
        s.KnockbackX = MoveToward(s.KnockbackX, 0f, m.KnockbackDecay * SimulationClock.TickSeconds);
        s.Vx = moveSpeed + s.KnockbackX;
        if (direction != 0) s.FacingLeft = direction < 0;
        var down = input.HasFlag(InputBits.Down);

        if (s.OnFloor) s.AirJumpUsed = false;          // control returns on landing
        var jumpEdge = jumpPressed && !s.JumpHeld;      // GML only accepts a fresh press

        // Swim, flow and climb look at the single cell under the body's centre, not at the whole
        // box.
        var inSwim = InBlock(s, grid, m, grid.Properties.IsSwim);
        if (inSwim) s.Vx *= m.SwimFactor;               // drag replaces the speed this tick

        if (InBlock(s, grid, m, grid.Properties.IsDownflow))
        {
            // water current (scrSetBlockData "flow"): your own weight at least,
            // glides with no button held (objPlayer Step_0, scrMoveYSwim)
            s.Vy = Math.Max(Math.Max(s.Vy, 0f) + m.Gravity * SimulationClock.TickSeconds, m.DownflowSpeed);
            s.AirJumpUsed = true;                      // no double jump out of a flow
        }
        else if (inSwim)
        {
            // buoyancy off the tile's data: sink, or rise to Jump and release to float
            s.Vy = jumpPressed ? -m.SwimUpSpeed : Math.Min(s.Vy + m.SinkGravity * SimulationClock.TickSeconds, m.MaxSinkSpeed);
            s.AirJumpUsed = false;                     // the extra Jump is back in the water
        }
        else if (OnClimbable(s, grid, m))
        {
            // ladder or vine: Up climbs, Down descends, neither to stay (no sliding), objPlayer
            s.Vy = jumpPressed ? -m.ClimbSpeed : down ? m.ClimbSpeed : 0f;
            s.AirJumpUsed = false;                     // a climb restores the one extra Jump
        }
        // first press on the floor: the full jump
        else if (jumpEdge && s.OnFloor) s.Vy = -m.JumpVelocity;
        // second press before landing, once only (the double jump, objPlayer GML): gravity resumes
        else if (jumpEdge && m.AirJumps > 0 && !s.AirJumpUsed) { s.Vy = -m.JumpVelocity; s.AirJumpUsed = true; }
        else
        {
            // Holding Jump while still rising uses the lighter gravity, so a longer press gives a
            // higher jump.
            var gravity = jumpPressed && s.Vy < 0 ? m.JumpHeldGravity : m.Gravity;
            s.Vy = Math.Min(s.Vy + gravity * SimulationClock.TickSeconds, m.MaxFallSpeed);
        }

        // This clamp also bounds the swim and climb speeds, which skip the fall cap above.
        s.Vy = Math.Clamp(s.Vy, -m.MaxRiseSpeed, m.MaxFallSpeed);
        // Horizontal speed is capped just under 1728 px/s, which is 28.8 px a tick at 60/s, less
        // than one 32 px tile. A single cell check per tick then cannot step over a wall.
        s.Vx = Math.Clamp(s.Vx, -1727.9999f, 1727.9999f);
        s.JumpHeld = jumpPressed;

        // X moves before Y, so a diagonal move that meets a corner is settled on the horizontal
        // axis first.
        MoveX(ref s, s.Vx * SimulationClock.TickSeconds, grid, m, mayPassGate);
        MoveY(ref s, s.Vy * SimulationClock.TickSeconds, grid, m, down, jumpPressed, mayPassGate);
    }

    /// <summary>Noclip flight (objPlayer, the "fast" branch): the game ignores every
    /// block, the held direction is the velocity, nothing accelerates or falls, and the
    /// walker is held inside the world's edges.</summary>
    public static void Fly(ref PlayerState s, InputBits input, TileGrid grid, MovementSettings m)
    {
        input &= InputBits.Left | InputBits.Right | InputBits.Jump | InputBits.Down;
        var direction = (input.HasFlag(InputBits.Right) ? 1 : 0) - (input.HasFlag(InputBits.Left) ? 1 : 0);
        // Down gives +1 and Jump gives -1 (y grows downward); holding both cancels out.
        var climb = (input.HasFlag(InputBits.Down) ? 1 : 0) - (input.HasFlag(InputBits.Jump) ? 1 : 0);
        var speed = m.RunSpeed * FlySpeedFactor;
        s.Vx = direction == 0 ? 0f : speed * direction;
        s.Vy = climb == 0 ? 0f : climb * speed;
        s.KnockbackX = 0f;
        if (direction != 0) s.FacingLeft = direction < 0;
        s.OnFloor = false;
        s.JumpHeld = input.HasFlag(InputBits.Jump); s.AirJumpUsed = false;
        var world = grid.Dimensions;
        // Only the world's edges limit flight, and the box stays wholly inside them.
        s.X = Math.Clamp(s.X + s.Vx * SimulationClock.TickSeconds, m.HalfWidth, world.Width * Tile - m.HalfWidth);
        s.Y = Math.Clamp(s.Y + s.Vy * SimulationClock.TickSeconds, m.HalfHeight, world.Height * Tile - m.HalfHeight);
    }

    private static bool InBlock(PlayerState s, TileGrid grid, MovementSettings m, Func<string, bool> kind)
        => kind(grid.MovementBlock((int)Math.Floor(s.X / Tile), (int)Math.Floor(s.Y / Tile)));

    private static bool OnClimbable(PlayerState s, TileGrid grid, MovementSettings m)
        => grid.Properties.IsClimbable(grid.MovementBlock((int)Math.Floor(s.X / Tile), (int)Math.Floor(s.Y / Tile)));

    /// <summary>Any of the feet cells on an ice tile.</summary>
    private static bool StandingOnSlippery(PlayerState s, TileGrid grid, MovementSettings m)
    {
        var x0 = (int)Math.Floor((s.X - m.HalfWidth) / Tile);
        // Epsilon keeps a right edge lying exactly on a tile line from counting the next cell.
        var x1 = (int)Math.Floor((s.X + m.HalfWidth - Epsilon) / Tile);
        // The row one pixel below the feet.
        var feetRow = (int)Math.Floor((s.Y + m.HalfHeight + 1f) / Tile);
        for (var x = x0; x <= x1; x++)
            if (grid.Properties.IsSlippery(grid.MovementBlock(x, feetRow))) return true;
        return false;
    }

    private static void MoveX(ref PlayerState s, float dx, TileGrid grid, MovementSettings m, Func<int, int, bool>? mayPassGate)
    {
        // With no horizontal motion, Vx and KnockbackX stay as they are.
        if (dx == 0f) return;
        var newX = s.X + dx;
        var top = (int)Math.Floor((s.Y - m.HalfHeight) / Tile);
        var bottom = (int)Math.Floor((s.Y + m.HalfHeight - Epsilon) / Tile);
        var cell = dx > 0
            ? (int)Math.Floor((newX + m.HalfWidth - Epsilon) / Tile)
            : (int)Math.Floor((newX - m.HalfWidth) / Tile);
        // Only the leading column at the new position is tested, which holds as long as one tick's
        // step is under a tile.
        if (AnySolid(grid, cell, cell, top, bottom, mayPassGate))
        {
            // The box is put flush against the blocking cell's near face.
            newX = dx > 0 ? cell * Tile - m.HalfWidth : (cell + 1) * Tile + m.HalfWidth;
            s.Vx = 0f; s.KnockbackX = 0f;  // nose or back against a column: the slide ends
        }
        s.X = newX;
    }

    private static void MoveY(ref PlayerState s, float dy, TileGrid grid, MovementSettings m, bool down, bool jumpHeld, Func<int, int, bool>? mayPassGate)
    {
        // OnFloor is cleared on every tick and set again only when a fall lands, so a tick with dy
        // == 0 leaves it false.
        s.OnFloor = false;
        if (dy == 0f) return;
        var newY = s.Y + dy;
        var left = (int)Math.Floor((s.X - m.HalfWidth) / Tile);
        var right = (int)Math.Floor((s.X + m.HalfWidth - Epsilon) / Tile);
        var boundary = dy > 0
            ? (int)Math.Floor((newY + m.HalfHeight - Epsilon) / Tile)
            : (int)Math.Floor((newY - m.HalfHeight) / Tile);
        // && binds tighter than ||, so a solid cell always blocks. A platform blocks only while
        // falling, with Down not held, and with the feet at or above the platform's top before the
        // move.
        if (dy > 0 && !down
            && s.Y + m.HalfHeight <= boundary * Tile + Epsilon
            && AnyPlatform(grid, left, right, boundary)
            || AnySolid(grid, left, right, boundary, boundary, mayPassGate))
        {
            if (dy > 0)   // falling onto a block
            {
                newY = boundary * Tile - m.HalfHeight;
                s.OnFloor = true;
                // a bounce pad (scrSetBlockData "bounce") throws the walker back
                var bounce = 0f;
                // Over every cell under the feet, the strongest bounce wins.
                for (var x = left; x <= right; x++)
                    bounce = MathF.Max(bounce, grid.Properties.BounceSpeed(grid.MovementBlock(x, boundary)));
                if (bounce > 0f)
                {
                    // The bounce speed is capped at MaxRiseSpeed and OnFloor is cleared, so the
                    // landing does not count as standing.
                    s.Y = newY; s.Vy = -MathF.Min(bounce, m.MaxRiseSpeed);
                    s.OnFloor = false;
                    return;
                }
            }
            else          // rising into a ceiling
            {
                newY = (boundary + 1) * Tile + m.HalfHeight;
                // Still holding Jump when the head meets the block above (a vertical
                // shaft under a bounce, or a test pressing Jump every frame): the body
                // rests under the block and keeps its speed.
                if (jumpHeld) { s.Y = newY; return; }
            }
            s.Vy = 0f;
        }
        s.Y = newY;
    }

    /// <summary>True when any cell of a platform-kind overlay in this row holds a
    /// walkable surface: a one-way platform, or a climbable whose top open cell this
    /// is — a ladder's rungs and the top of a vine.</summary>
    private static bool AnyPlatform(TileGrid grid, int x0, int x1, int y)
    {
        for (var x = x0; x <= x1; x++)
        {
            var block = grid.MovementBlock(x, y);
            if (grid.Properties.IsPlatform(block)
                || (grid.Properties.IsClimbable(block) && !grid.Properties.IsClimbable(grid.MovementBlock(x, y - 1))))
                return true;
        }
        return false;
    }

    /// <summary>True when the rectangle meets a cell this body collides with. A gated
    /// cell counts only for a body without the key.</summary>
    private static bool AnySolid(TileGrid grid, int x0, int x1, int y0, int y1, Func<int, int, bool>? mayPassGate)
    {
        for (var y = y0; y <= y1; y++)
            for (var x = x0; x <= x1; x++)
                if (grid.IsSolidForMovement(x, y)
                    && !(mayPassGate is not null && grid.Properties.IsGate(grid.MovementBlock(x, y)) && mayPassGate(x, y)))
                    return true;
        return false;
    }

    private static float MoveToward(float from, float to, float maxDelta)
        => MathF.Abs(to - from) <= maxDelta ? to : from + MathF.Sign(to - from) * maxDelta;
}
