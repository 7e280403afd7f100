/*
 * Fixed tick timing and the input bits a tick accepts.
 */
namespace Talvizo.Core.Simulation;

[Flags]
public enum InputBits : byte
{
    None = 0,
    Left = 1 << 0,
    Right = 1 << 1,
    Jump = 1 << 2,
    Down = 1 << 3,
}

public static class SimulationClock
{
    public const int TicksPerSecond = 60;
    public const float TickSeconds = 1.0f / TicksPerSecond;
    /// <summary>
    /// Covers all four defined bits (0x0F), so masking an input byte with it clears the upper four
    /// bits.
    /// </summary>
    public const InputBits ValidInputMask = InputBits.Left | InputBits.Right | InputBits.Jump | InputBits.Down;
}
