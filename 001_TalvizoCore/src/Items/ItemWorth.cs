namespace Talvizo.Core.Items;

/// <summary>
/// An item amount as a value: "12 red potions".
/// </summary>
public sealed record ItemWorth(string ItemId, int Count);
