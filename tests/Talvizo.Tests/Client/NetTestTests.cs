using System.Text.Json;
using Xunit;

namespace Talvizo.Tests.Client;

/// <summary>The net test (--net-test): a scenario run through the host against the server stand-in.</summary>
[Collection(Game.Name)]
public class NetTestTests
{
    /// <summary>Runs the scenario to its end; every check of its result.json must pass but the named ones the README
    /// gives reasons for, which must have run, and the exit code be 0 when none is named.</summary>
    private static void AllPass(string scenario, string[] failing, params string[] serverFlags)
    {
        using var server = new Server(serverFlags);
        var dir = Directory.CreateTempSubdirectory("talvizo-net-test-").FullName;

        var (code, output) = Game.Run(Game.NewUserDir(), [], "--net-test", scenario, "--smoke-test", dir, "--connect", server.Url);

        using var result = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "result.json")));
        var checks = result.RootElement.GetProperty("checks").EnumerateArray().ToList();
        Assert.NotEmpty(checks);
        Assert.All(checks.Where(c => !failing.Contains(c.GetProperty("name").GetString())), c => Assert.True(
            c.GetProperty("passed").GetBoolean(), $"{c.GetProperty("name")}: {c.GetProperty("detail")}"));
        Assert.All(failing, name => Assert.Contains(checks, c => c.GetProperty("name").GetString() == name));
        Assert.True(code == (failing.Length == 0 ? 0 : 1), output);
    }

    [Fact]
    public void Quick_passes_every_check() => AllPass("quick", []);

    [Fact]
    public void Edits_lossy_sees_the_churn_and_recovers_the_dropped_change() =>
        AllPass("edits-lossy", [], "--dev-tile-churn", "4");

    [Fact]
    public void Locks_earns_the_first_gems_and_spends_them_at_the_store() =>
        AllPass("locks", [], "--dev-always-drop", "--dev-always-seed");

    [Fact]
    public void Inventory_runs_every_check_on_the_stacks_it_gathered() =>
        AllPass("inventory", ["dropped_item"], "--dev-always-drop", "--dev-always-seed");

    [Fact]
    public void Garden_harvests_in_sight_and_buys_a_crate_and_the_golden_pickaxe() =>
        AllPass("garden", ["second_splice_refused", "wearing_store_clothes", "golden_pickaxe_for_laurels"],
            "--dev-always-drop", "--dev-always-seed", "--dev-fast-growth");
}
