namespace Talvizo.Core.Items;

/// <summary>What to show when an offer is for sale — title, the art behind the card, and the whole price tag.</summary>
public sealed record StoreOffer(string Id, string ItemId, int Quantity, int Price)
{
    public string Name { get; init; } = "";
    public StoreSection Section { get; init; } = StoreSection.Items;
    public Currency Currency { get; init; } = Currency.Gems;
    public string Art { get; init; } = "";

    /// <summary>What every buyer gets, list order.</summary>
    public IReadOnlyList<ItemStack> Fixed { get; init; } = Array.Empty<ItemStack>();

    /// <summary>Random draws added on top of <see cref="Fixed"/>.</summary>
    public IReadOnlyList<StoreRoll> Rolls { get; init; } = Array.Empty<StoreRoll>();

    /// <summary>When it leaves the case. Null keeps it.</summary>
    public DateTimeOffset? Until { get; init; }

    /// <summary>When it lands. Null means it is already there.</summary>
    public DateTimeOffset? From { get; init; }

    /// <summary>
    /// True when the contents depend on the generator passed to Roll.
    /// </summary>
    public bool IsRandom => Rolls.Count > 0;

    /// <summary>Whether the offer is on sale at the given time.</summary>
    public bool AvailableAt(DateTimeOffset now) => (From is not { } f || now >= f)
        && (Until is not { } u || now < u);

    /// <summary><see cref="Fixed"/> then one pass per roll, with repeats counted together and the order kept.</summary>
    public IReadOnlyList<ItemStack> Roll(Random rng)
    {
        // Copies Fixed so the draws are never appended to the shared list.
        var drawn = new List<ItemStack>(Fixed);
        foreach (var roll in Rolls)
        {
            // Each draw adds one unit, so a roll with Count 3 adds three separate draws before
            // merging.
            for (var i = 0; i < roll.Count; i++) drawn.Add(new ItemStack(roll.Draw(rng), 1));
        }
        // Merges stacks by item id in first-appearance order, summing quantities. If Fixed holds
        // seed ×2 and a roll draws seed once, the result is a single seed ×3 stack.
        return drawn.GroupBy(g => g.ItemId).Select(g => new ItemStack(g.Key, g.Sum(x => x.Quantity))).ToList();
    }
}
