/*
 * Reads the client's data files and checks the progress rules built on them: laurel goals, paths,
 * looks, the daily errand, levels and store offers. The item catalog is parsed once into a static
 * field, because LaurelRules.Parse takes it as a second argument. Progress values are not changed
 * in place. Add, Counted, Following and RankedUp each return a result, and the tests keep that
 * result by reassigning it.
 */
using Talvizo.Core.Items;
using Talvizo.Tests.Client;
using Xunit;

namespace Talvizo.Tests.Core;

/// <summary>The rules the player's own progress and the store rest on: goals, paths, looks, errands, levels, offers.</summary>
public class ProgressRulesTests
{
    /// <summary>
    /// Reads a file by name from the data folder under Game.ClientDir, so the tests check the same
    /// files the client reads.
    /// </summary>
    private static string Data(string name) => File.ReadAllText(Path.Combine(Game.ClientDir, "data", name));

    private static readonly ItemCatalog Items = ItemCatalog.Parse(Data("items.json")).Catalog;

    [Fact]
    public void The_shipped_progress_files_parse_as_the_game_reads_them()
    {
        Assert.Empty(AchievementRules.Parse(Data("achievements.json")).Errors);
        Assert.Empty(QuestRules.Parse(Data("quests.json")).Errors);
        Assert.Empty(LookRules.Parse(Data("looks.json")).Errors);
        Assert.Empty(LaurelRules.Parse(Data("laurels.json"), Items).Errors);
    }

    [Fact]
    public void A_count_that_passes_two_goals_pays_both_once_and_a_new_week_starts_from_zero()
    {
        // The rules hold one weekly goal of 3 breaks paying 2 laurels and one milestone of 5
        // breaks paying 7.
        var rules = LaurelRules.Parse("""
            { "schemaVersion": 1, "errand": { "rarityMin": 1, "rarityMax": 1, "quantityBase": 1, "laurels": 1 },
              "weekly": [ { "id": "three", "stat": "breaks", "target": 3, "laurels": 2 } ],
              "milestones": [ { "id": "five", "stat": "breaks", "target": 5, "laurels": 7 } ] }
            """, Items).Rules;
        var monday = new DateTimeOffset(2025, 6, 2, 12, 0, 0, TimeSpan.Zero);
        // Adding 6 breaks at once passes both targets, 3 and 5, so both goals pay: 2 + 7 = 9
        // laurels. WeekOf(monday) sets the week the new progress starts in.
        var (progress, completed) = CharacterProgress.New(LaurelRules.WeekOf(monday)).Add(Stat.Breaks, 6, monday, rules);

        Assert.Equal(["three", "five"], completed.Select(g => g.Id));
        Assert.Equal(9, progress.Laurels);
        // One more break completes nothing, because each goal pays only once within its span. This
        // result is discarded, and progress itself is unchanged, which the total of 9 below
        // depends on.
        Assert.Empty(progress.Add(Stat.Breaks, 1, monday, rules).Completed);

        // Seven days later falls in a new week, so the weekly count restarts and 3 breaks complete
        // "three" again. The lifetime total is 6 + 3 = 9, and the weekly count reads 3.
        var nextWeek = progress.Add(Stat.Breaks, 3, monday.AddDays(7), rules);
        Assert.Equal(["three"], nextWeek.Completed.Select(g => g.Id));
        Assert.Equal(9, nextWeek.Item1.Total(Stat.Breaks));
        Assert.Equal(3, nextWeek.Item1.Count(rules!.Weekly[0]));
    }

    [Fact]
    public void A_path_counts_only_its_own_deeds_while_followed_stops_at_its_mark_and_spends_it_on_a_rank()
    {
        var rules = QuestRules.Parse(Data("quests.json")).Rules!;
        // With no path followed, breaks add nothing to miner.
        var paths = PathProgress.None.Counted(Stat.Breaks, 1, rules);
        Assert.Equal(0, paths.CountOf("miner"));

        // Once miner is followed, 3 places and 4 breaks leave its count at only 1. At that count
        // the test expects miner to be ready to claim and locked in.
        paths = paths.Following("miner").Counted(Stat.Places, 3, rules).Counted(Stat.Breaks, 4, rules);
        Assert.Equal(1, paths.CountOf("miner"));
        Assert.True(paths.ReadyToClaim(rules));
        Assert.Equal("miner", paths.LockedTo);

        // RankedUp spends the mark: miner's rank becomes 1, its count returns to 0, and it is no
        // longer ready to claim.
        paths = paths.RankedUp();
        Assert.Equal((1, 0L), (paths.RankOf("miner"), paths.CountOf("miner")));
        Assert.False(paths.ReadyToClaim(rules));
        Assert.Empty(paths.Scars(rules));
    }

    [Fact]
    public void A_look_lists_only_known_parts_and_leaves_out_the_default_tone()
    {
        var looks = LookRules.Parse(Data("looks.json")).Rules!;

        // The three arguments become skin, face and title ids in that order; the default tone and
        // names that looks.json lacks are left out.
        Assert.Equal(["skin.tan", "face.miner_mark", "title.digger"], looks.Entries("tan", "miner_mark", "digger"));
        Assert.Empty(looks.Entries(looks.DefaultTone, "nobody", "nothing"));
        // TitleIn picks the title entry out of a mixed list and skips the wearable.
        Assert.Equal("digger", looks.TitleIn(["wear.tank_top", "title.digger"])?.Id);
        // A new progress, made with the default week, has not unlocked digger.
        Assert.False(looks.Title("digger")!.UnlockedBy(CharacterProgress.New(default)));
    }

    [Fact]
    public void The_days_errand_asks_for_two_different_blocks_and_stays_the_same_all_day()
    {
        var rules = LaurelRules.Parse(Data("laurels.json"), Items).Rules!;
        var player = Guid.NewGuid();
        var day = new DateOnly(2025, 6, 2);
        // ErrandFor depends only on the player and the day here, so a second call with the same
        // pair gives an equal errand.
        var errand = rules.ErrandFor(player, day);

        Assert.NotEqual(errand.ItemA, errand.ItemB);
        Assert.Equal(errand, rules.ErrandFor(player, day));
        Assert.Equal((1, 1), (errand.QuantityA, errand.QuantityB));
    }

    [Fact]
    public void Levels_begin_where_their_xp_begins()
    {
        // Level 2 starts at exactly 100 xp, so 99 is still level 1; even long.MaxValue gives no
        // more than MaxLevel.
        Assert.Equal(1, Leveling.LevelOf(99));
        Assert.Equal(2, Leveling.LevelOf(100));
        Assert.Equal(100, Leveling.XpForLevel(2));
        Assert.Equal(Leveling.MaxLevel, Leveling.LevelOf(long.MaxValue));
    }

    [Fact]
    public void An_offer_gives_its_fixed_stacks_and_draws_merged_in_order_while_it_is_on_sale()
    {
        var start = new DateTimeOffset(2025, 6, 2, 0, 0, 0, TimeSpan.Zero);
        var offer = new StoreOffer("crate", "seed.soil", 1, 10)
        {
            Fixed = [new ItemStack("seed.soil", 2)],
            Rolls = [new StoreRoll(3, [new PoolEntry("seed.soil", 1)])],
            From = start, Until = start.AddDays(1),
        };

        // The fixed 2 and the 3 from the roll merge into a single stack of 5; the seeded Random
        // keeps the draw repeatable.
        Assert.Equal([new ItemStack("seed.soil", 5)], offer.Roll(new Random(1)));
        // The sale window includes From and excludes Until: one second before start is false,
        // start is true, and exactly one day later is false.
        Assert.False(offer.AvailableAt(start.AddSeconds(-1)));
        Assert.True(offer.AvailableAt(start));
        Assert.False(offer.AvailableAt(start.AddDays(1)));
    }
}
