namespace Talvizo.Core.Items;

/// <summary>
/// An errand for one day: two items, each with a quantity.
/// </summary>
public sealed record Errand(DateOnly Day, string ItemA, int QuantityA, string ItemB, int QuantityB);
