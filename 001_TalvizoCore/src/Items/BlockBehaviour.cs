using System.Collections.Generic;

namespace Talvizo.Core.Items;

/// <summary>
/// The movement effects a placed block grants a player standing on it.
/// </summary>
/// <param name="Platform">The block acts as a platform.</param>
/// <param name="Bounce">The upward bounce strength; 0 means no bounce.</param>
/// <param name="Slippery">The block reduces friction.</param>
/// <param name="Pain">The block hurts the player standing on it.</param>
/// <param name="Climb">The block can be climbed.</param>
/// <param name="Checkpoint">The block sets the player's spawn point.</param>
public sealed record BlockBehaviour(
    bool Platform = false, float Bounce = 0, bool Slippery = false, bool Pain = false,
    bool Climb = false, bool Checkpoint = false, bool Deadly = false, bool Swim = false,
    bool Downflow = false)
{
    /// <summary>
    /// Range a bounce magnitude is published in.
    /// </summary>
    public const float MinBounce = 300f;

    /// <summary>
    /// The record does not clamp Bounce to this range.
    /// </summary>
    public const float MaxBounce = 840f;
}

/// <summary>
/// Talvizo's gems — a numeric currency held as a balance rather than as an item.
/// Payouts are split over <see cref="Denominations"/>; <see cref="MaxBalance"/> caps the balance.
/// </summary>
public static class Gems
{
    /// <summary>The item id gems use when dropped into the world.</summary>
    public const string DropItemId = "currency.gem";

    /// <summary>
    /// The ceiling one balance may reach.
    /// </summary>
    public const int MaxBalance = 2_000_000_000;

    /// <summary>
    /// Coin denominations in pieces, largest first.
    /// </summary>
    public static readonly IReadOnlyList<int> Denominations = new[] { 100, 50, 10, 5, 1 };

    /// <summary>Greedy split of a collected amount into the largest pieces.</summary>
    public static IReadOnlyList<int> Split(int amount)
    {
        // A zero or negative amount skips every loop and returns an empty list.
        var pieces = new List<int>();
        // The order of Denominations matters: taking the largest piece first and ending with 1
        // always brings amount to zero. For example, 167 splits into 100, 50, 10, 5, 1, 1.
        foreach (var d in Denominations)
            while (amount >= d) { pieces.Add(d); amount -= d; }
        // For a non-negative amount the pieces add up to it exactly. The list grows by one entry
        // per 100, so MaxBalance gives twenty million pieces.
        return pieces;
    }
}
