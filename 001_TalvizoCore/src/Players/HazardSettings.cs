namespace Talvizo.Core.Players;

/// <summary>
/// The dangers of the seeds, collected rather than left as loose numbers. The built-in one
/// deals 20 damage per half second in lava and 10 per tick elsewhere.
/// </summary>
public sealed record HazardSettings(
    int MaxHealth = 100,
    int LavaTickDamage = 20,
    int PainTickDamage = 10,
    double LavaTickSeconds = 0.5,
    double RecoverAfterSeconds = 2,
    float BounceUpMin = 240,
    float BounceUpMax = 330,
    float BounceSideMin = 60,
    float BounceSideMax = 170,
    double BounceCooldownSeconds = 0.15)
{
    /// <summary>
    /// A single shared instance; as a record it cannot be changed in place, so `with` makes
    /// variations without touching it.
    /// </summary>
    public static readonly HazardSettings Default = new();
}

/// <summary>
/// Where a lavawalker is thrown: up and to a random side.
/// </summary>
public static class LavaBounce
{
    /// <summary>A sideways velocity to a random side and an upward one (always negative on screen).</summary>
    public static (float X, float Y) Roll(HazardSettings s, Random rng)
    {
        // Two separate draws, so height and sideways speed vary independently. With the defaults,
        // t = 0.5 gives 285 up and 115 sideways.
        var up = Lerp(s.BounceUpMin, s.BounceUpMax, rng.NextDouble());
        var sideways = Lerp(s.BounceSideMin, s.BounceSideMax, rng.NextDouble());
        // A coin flip picks the side; up is negated because screen y grows downward.
        return (rng.Next(2) == 0 ? -sideways : sideways, -up);
    }

    private static float Lerp(float a, float b, double t) => a + (b - a) * (float)t;
}
