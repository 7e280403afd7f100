/*
 * Drives a drops view directly: a spawn sent again under the same id replaces the earlier one,
 * only a spawn given an origin point counts as thrown, and removing an id hands the drop back
 * once.
 */
using Godot;
using Talvizo.Client.Presentation;
using Talvizo.Core.Protocol;
using Xunit;

namespace Talvizo.Tests.Client;

[Collection(Game.Name)]
public class DropsViewTests
{
    private static DropsView View()
    {
        global::Godot.StandIn.ResourceRoot = Game.ClientDir;
        var view = new DropsView();
        view.Initialize(AssetRegistry.LoadDefault());
        return view;
    }

    [Fact]
    public void Drops_are_counted_as_they_come_and_go_and_a_drop_sent_again_is_one_drop()
    {
        var view = View();

        view.Add(new DropSpawned(1, "block.soil", 1, 100, 200), null);
        view.Add(new DropSpawned(2, "seed.soil", 3, 140, 200), new Vector2(120, 180));
        view.Add(new DropSpawned(3, "block.stone", 1, 180, 200), null);
        // Id 1 comes again with quantity 4; the view still holds three drops, and the shown counts
        // are just 3 and 4, so drops of quantity 1 show none.
        view.Add(new DropSpawned(1, "block.soil", 4, 100, 200), null);

        Assert.Equal(3, view.Count);
        Assert.Equal(1, view.Thrown);
        Assert.Equal([3, 4], view.CountsShown().Order());

        var removed = view.Remove(1);
        Assert.Equal(("block.soil", 4), (removed!.ItemId, removed.Quantity));
        Assert.Null(view.Remove(1));
        Assert.Equal(2, view.Count);
        Assert.Equal([3], view.CountsShown());
    }
}
