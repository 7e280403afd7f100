/*
 * Packs eight player booleans into one byte, one bit each, so every bit of the byte is in use.
 */
namespace Talvizo.Core.Protocol;

[Flags]
public enum PlayerFlags : byte
{
    None = 0,
    OnFloor = 1 << 0,
    FacingLeft = 1 << 1,
    JumpHeld = 1 << 2,
    Hurt = 1 << 3,
    AirJumpUsed = 1 << 4,
    Frozen = 1 << 5,
    Sitting = 1 << 6,
    Lying = 1 << 7,
}
