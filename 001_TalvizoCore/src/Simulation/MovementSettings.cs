using System.Runtime.CompilerServices;

namespace Talvizo.Core.Simulation
{
    /// <summary>
    /// Tunable movement constants.
    /// </summary>
    /// <param name="RunSpeed">Horizontal walk speed, px/s.</param>
    /// <param name="JumpVelocity">The jump's starting upward speed, px/s.</param>
    /// <param name="Gravity">Baseline gravity, px/s².</param>
    /// <param name="MaxFallSpeed">Terminal falling speed, px/s.</param>
    /// <param name="KnockbackDecay">px/s² by which knockback falls toward zero.</param>
    /// <param name="HalfWidth">Horizontal half-extent of the player's collider in pixels; 10 × 14 gives a
    /// 20 × 28 body.</param>
    /// <param name="HalfHeight">Vertical half-extent of the player's collider in pixels; see HalfWidth.</param>
    /// <param name="AirJumps">How many jumps may be taken in the air before a floor is touched again. Zero
    /// allows only jumps from the ground.</param>
    /// <param name="IceAcceleration">How quickly the player's own walking reaches RunSpeed from a standstill, px/s².</param>
    /// <param name="ClimbSpeed">Climbing speed on a Climb route, px/s.</param>
    /// <param name="JumpHeldGravity">Gravity while ascending with jump held, px/s².</param>
    /// <param name="MaxRiseSpeed">Terminal speed of a rising player, px/s.</param>
    /// <param name="SwimFactor">Buoyancy-scaled fall-gravity factor.</param>
    /// <param name="SinkGravity">px/s², added while falling inside water (on top of the buoyancy-scaled gravity).</param>
    /// <param name="MaxSinkSpeed">Falling speed cap in water, px/s.</param>
    /// <param name="SwimUpSpeed">Rise speed while holding jump in water, px/s.</param>
    /// <param name="DownflowSpeed">Downward drift speed inside a downflow region, px/s.</param>
    public sealed record MovementSettings(
        float RunSpeed = 180f,
        float JumpVelocity = 310f,
        float Gravity = 1200f,
        float MaxFallSpeed = 720f,
        float KnockbackDecay = 500f,
        float HalfWidth = 10f,
        float HalfHeight = 14f,
        int AirJumps = 0,
        float IceAcceleration = 360f,
        float ClimbSpeed = 130f,
        float JumpHeldGravity = 570f,
        float MaxRiseSpeed = 840f,
        float SwimFactor = 0.65f,
        float SinkGravity = 320f,
        float MaxSinkSpeed = 110f,
        float SwimUpSpeed = 170f,
        float DownflowSpeed = 140f)
    {
        /// <summary>The height a full jump reaches with jump held, derived from JumpVelocity and
        /// JumpHeldGravity rather than tuned on its own.</summary>
        public float FullJumpHeight => (JumpVelocity * JumpVelocity) / (2 * JumpHeldGravity);

        /// <summary>
        /// These values repeat the constructor defaults one by one, so Default matches new() only
        /// while both lists are changed together.
        /// </summary>
        public static readonly MovementSettings Default = new()
        {
            RunSpeed = 180f,
            JumpVelocity = 310f,
            Gravity = 1200f,
            MaxFallSpeed = 720f,
            KnockbackDecay = 500f,
            HalfWidth = 10f,
            HalfHeight = 14f,
            AirJumps = 0,
            IceAcceleration = 360f,
            ClimbSpeed = 130f,
            JumpHeldGravity = 570f,
            MaxRiseSpeed = 840f,
            SwimFactor = 0.65f,
            SinkGravity = 320f,
            MaxSinkSpeed = 110f,
            SwimUpSpeed = 170f,
            DownflowSpeed = 140f,
        };
    }
}
