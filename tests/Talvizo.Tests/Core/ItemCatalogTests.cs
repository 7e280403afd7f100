/*
 * Parses small item JSON documents with ItemCatalog.Parse, which returns a catalog and a list of
 * warnings, and gives a null catalog when it rejects a document. A parsed catalog then backs an
 * Inventory, whose Load must refuse an id the catalog lacks and leave the earlier slots as they
 * were. The last test covers NameFilter and WorldNames on chat text and world names.
 */
using Talvizo.Core.Items;
using Talvizo.Core.World;
using Xunit;

namespace Talvizo.Tests.Core;

public class ItemCatalogTests
{
    /// <summary>
    /// Three entries of three kinds: a block with a stack limit of 200, a wearable in the shirt
    /// slot, and a carp, the only entry with a "fish" field, which is expected to read back as
    /// Weighed.
    /// </summary>
    private const string Items = """
        { "schemaVersion": 1, "items": [
          { "id": "block.stone", "name": "Stone", "kind": "Block", "rarity": 1, "stackLimit": 200, "hits": 4,
            "breakable": true, "placeable": true, "seed": null, "grows": null, "selfDropChance": 0.1 },
          { "id": "wear.tank_top", "name": "Tank Top", "kind": "Wearable", "rarity": 1, "stackLimit": 1, "hits": 0,
            "breakable": false, "placeable": false, "seed": null, "grows": null, "selfDropChance": 0,
            "wear": { "slot": "shirt" } },
          { "id": "fish.carp", "name": "Carp", "kind": "Consumable", "rarity": 2, "stackLimit": 1, "hits": 0,
            "breakable": false, "placeable": false, "seed": null, "grows": null, "selfDropChance": 0, "fish": "Common" }
        ] }
        """;

    [Fact]
    public void An_items_document_gives_each_entry_with_its_fields()
    {
        var (catalog, warnings) = ItemCatalog.Parse(Items);

        Assert.Empty(warnings);
        // Items keeps the order of the document.
        Assert.Equal(["block.stone", "wear.tank_top", "fish.carp"], catalog.Items.Select(i => i.Id));
        Assert.Equal(200, catalog.Get("block.stone")!.StackLimit);
        Assert.Equal(WearSlot.Shirt, catalog.Get("wear.tank_top")!.Wear!.Slot);
        Assert.True(catalog.Get("fish.carp")!.Weighed);
    }

    /// <summary>
    /// Each row pairs a rejected document with part of its warning: schemaVersion 2, an entry
    /// missing name, the id "Stone", the kind "Rock", and text that is not JSON.
    /// </summary>
    [Theory]
    [InlineData("""{ "schemaVersion": 2, "items": [] }""", "schemaVersion")]
    [InlineData("""{ "schemaVersion": 1, "items": [ { "id": "block.stone" } ] }""", "'name' is required")]
    [InlineData("""{ "schemaVersion": 1, "items": [ { "id": "Stone", "name": "S", "kind": "Block", "rarity": 1, "stackLimit": 1, "hits": 1, "breakable": true, "placeable": true, "seed": null, "grows": null, "selfDropChance": 0 } ] }""", "not a valid item id")]
    [InlineData("""{ "schemaVersion": 1, "items": [ { "id": "block.a", "name": "S", "kind": "Rock", "rarity": 1, "stackLimit": 1, "hits": 1, "breakable": true, "placeable": true, "seed": null, "grows": null, "selfDropChance": 0 } ] }""", "'kind'")]
    [InlineData("not json", "not JSON")]
    public void A_bad_document_gives_no_catalog_and_says_why(string json, string said)
    {
        var (catalog, warnings) = ItemCatalog.Parse(json);

        Assert.Null(catalog);
        Assert.Contains(warnings, w => w.Contains(said));
    }

    [Fact]
    public void A_bag_loads_only_items_its_catalog_knows()
    {
        var bag = new Inventory(ItemCatalog.Parse(Items).Catalog);

        // The third ItemStack argument is read back as Weight, apart from Quantity.
        bag.Load([new SlotChange(0, new ItemStack("block.stone", 5)), new SlotChange(3, new ItemStack("fish.carp", 1, 420))]);
        Assert.Equal(5, bag[0]!.Value.Quantity);
        Assert.Equal(420, bag[3]!.Value.Weight);

        // block.gold is not in the catalog, so Load throws; the next assert shows that slot 0
        // still holds 5 after the failed load.
        Assert.Throws<InvalidDataException>(() => bag.Load([new SlotChange(1, new ItemStack("block.gold", 1))]));
        Assert.Equal(5, bag[0]!.Value.Quantity);
    }

    [Fact]
    public void A_listed_word_is_masked_in_chat_and_refused_in_a_world_name()
    {
        // Censor puts one asterisk in place of each letter of a listed word, so four letters give
        // four asterisks.
        Assert.Equal("what the **** is this", NameFilter.Censor("what the fuck is this"));
        Assert.True(NameFilter.IsOffensive("MYSHITWORLD"));
        // Normalize refuses a flagged name even in lower case; any other name comes back trimmed
        // and upper-cased, so " start " becomes "START".
        Assert.Null(WorldNames.Normalize("myshitworld"));
        Assert.Equal("START", WorldNames.Normalize(" start "));
    }
}
