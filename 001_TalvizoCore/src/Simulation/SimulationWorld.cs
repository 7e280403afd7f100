/*
 * A player's position, velocity, knockback and movement flags, along with the events a tick can
 * report, where None at 0 is the default.
 */
using Talvizo.Core.World;

namespace Talvizo.Core.Simulation;

public struct PlayerState
{
    public float X;
    public float Y;
    public float Vx;
    public float Vy;
    public float KnockbackX;
    public bool OnFloor;
    public bool FacingLeft;
    public bool JumpHeld;
    public bool AirJumpUsed;
}

public enum PlayerTickEvent
{
    None = 0,
    Hurt = 1,
    Died = 2,
    Killed = 3,
}
