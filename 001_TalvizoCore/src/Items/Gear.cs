using Talvizo.Core.Simulation;

namespace Talvizo.Core.Items;

// What worn gear does to the body: an air jump, a run speed factor, fewer hits to break a block,
// and a slower fall. Gear.None changes nothing.
public sealed record Gear(int AirJumps , double RunSpeed , int BreakBonus , bool SlowFall = false)
{
    /// <summary>
    /// Factor 1 leaves run speed unchanged.
    /// </summary>
    public static readonly Gear None = new (0 , 1 , 0 , false);

    public const double MaxRunSpeed = 1.35;

    public const double MinRunSpeed = 0.7;
    public const int MaxBreakBonus = 25;

    public const float SlowFallSpeed = 150f;

    // No block drops below this many hits, unless it needed fewer to begin with.
    public const int MinHits = 2;

    // Combines everything worn: any slowing item sets the speed to the slowest one, otherwise
    // the fastest item counts; the best break bonus counts; every value stays within its bounds.
    public static Gear From(ItemCatalog catalog, IEnumerable < string > worn)
    {
        var airJumps = 0;
        var breakBonus = 0;
        var fastest = 1.0;
        var slowest = 1.0;
        var slowFall = false;
        foreach (var itemId in worn)
        {
            // Unknown items and items that aren't worn are skipped.
            if (catalog.Get(itemId)?.Wear is not { } wear)
                continue;
            // Air jumps never stack; several double-jump items still give one.
            if (wear.DoubleJump) airJumps = 1;
            fastest = Math.Max(fastest, wear.RunSpeed);
            slowest = Math.Min(slowest, wear.RunSpeed);
            breakBonus = Math.Max(breakBonus, wear.BreakBonus);
            slowFall |= wear.SlowFall;
        }
        // E.g. worn speeds 0.5 and 1.2 give 0.7: the slowdown wins and is floored at MinRunSpeed.
        return new (airJumps
          , slowest < 1 ? Math.Max(slowest, MinRunSpeed) : Math.Min(fastest, MaxRunSpeed)
          , Math.Min(breakBonus, MaxBreakBonus), slowFall);
    }

    // Gear as it arrives on the wire, held to the same bounds.
    public static Gear FromWire(byte airJumps, ushort runSpeedPermille, byte breakBonus
      , bool slowFall = false)
        => new (Math.Min((int)airJumps, 1)
          , Math.Clamp(runSpeedPermille / 1000.0, MinRunSpeed, MaxRunSpeed)
          , Math.Min((int)breakBonus, MaxBreakBonus), slowFall)
            ;

    // Run speed in thousandths, so the wire carries a whole number rather than a float.
    public ushort RunSpeedPermille => (ushort)Math.Round(RunSpeed * 1000);

    // The block's hits cut by the break bonus percentage, rounded half up, never below MinHits
    // (or the block's own hits when it needs fewer).
    public int HitsNeeded(ItemDefinition block)
        => Math.Max(Math.Min(MinHits , block.Hits)
          , (int)Math.Floor(block.Hits * (100 - BreakBonus) / 100.0 + 0.5))
            ;

    /// <summary>
    /// Slow fall only lowers the fall cap and never raises one already below SlowFallSpeed.
    /// </summary>
    public MovementSettings Movement(MovementSettings baseline)
        => baseline with { RunSpeed = (float)(baseline.RunSpeed * RunSpeed)
                         , AirJumps = AirJumps
                         , MaxFallSpeed = SlowFall
                               ? Math.Min(baseline.MaxFallSpeed , SlowFallSpeed)
                               : baseline.MaxFallSpeed
                         }
         ;
}
