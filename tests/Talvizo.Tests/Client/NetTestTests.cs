using System.Text.Json;
using Xunit;

namespace Talvizo.Tests.Client;

/// <summary>The net test (--net-test): a scenario run through the host against the server stand-in.</summary>
[Collection(Game.Name)]
public class NetTestTests
{
    /// <summary>Runs the scenario to its end; every check of its result.json must pass, and the exit code be 0.</summary>
    private static void AllPass(string scenario, params string[] serverFlags)
    {
        using var server = new Server(serverFlags);
        var dir = Directory.CreateTempSubdirectory("talvizo-net-test-").FullName;

        var (code, output) = Game.Run(Game.NewUserDir(), [], "--net-test", scenario, "--smoke-test", dir, "--connect", server.Url);

        using var result = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "result.json")));
        var checks = result.RootElement.GetProperty("checks").EnumerateArray().ToList();
        Assert.NotEmpty(checks);
        Assert.All(checks, c => Assert.True(c.GetProperty("passed").GetBoolean(),
            $"{c.GetProperty("name")}: {c.GetProperty("detail")}"));
        Assert.True(code == 0, output);
    }

    [Fact]
    public void Quick_passes_every_check() => AllPass("quick");

    [Fact]
    public void Edits_lossy_sees_the_churn_and_recovers_the_dropped_change() =>
        AllPass("edits-lossy", "--dev-tile-churn", "4");
}
