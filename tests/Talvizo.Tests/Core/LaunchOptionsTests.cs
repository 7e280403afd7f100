/*
 * Tests the launch-flag parser, whose result carries Ok, Error and the parsed Options, and the
 * client URL policy, which gives a reason only when it refuses. Client flags fill in the connect
 * URL and net-test scenario, server flags go together after --server, and any refused flag list
 * must come with an error text.
 */
using Talvizo.Core.Boot;
using Xunit;

namespace Talvizo.Tests.Core;

public class LaunchOptionsTests
{
    [Fact]
    public void Client_flags_are_read()
    {
        var result = LaunchOptionsParser.Parse(["--connect", "ws://127.0.0.1:9000", "--smoke-test", "/tmp/s", "--net-test", "quick"]);

        // Error is passed as the message, so a wrongly refused list shows why.
        Assert.True(result.Ok, result.Error);
        Assert.Equal(RunMode.Client, result.Options!.Mode);
        Assert.Equal("ws://127.0.0.1:9000", result.Options.ConnectUrl);
        Assert.Equal(NetTestScenario.Quick, result.Options.NetTest);
    }

    [Fact]
    public void The_server_relaunched_to_finish_an_update_is_accepted()
    {
        var result = LaunchOptionsParser.Parse(["--server", "--no-db", "--after-update"]);

        Assert.True(result.Ok, result.Error);
        Assert.True(result.Options!.AfterUpdate);
    }

    [Theory]
    [InlineData("--bogus")]
    [InlineData("--port", "7")]
    [InlineData("--net-test", "quick")]
    [InlineData("--connect", "ws://example.com:7777")]
    public void A_bad_flag_a_server_only_flag_or_a_missing_partner_is_refused(params string[] args)
    {
        var result = LaunchOptionsParser.Parse(args);

        Assert.False(result.Ok);
        Assert.False(string.IsNullOrEmpty(result.Error));
    }

    [Theory]
    [InlineData("ws://localhost:7777", true)]
    [InlineData("ws://[::1]:7777", true)]
    [InlineData("wss://play.example.net:443", true)]
    [InlineData("ws://10.1.2.3:7777", false)]
    [InlineData("http://localhost:7777", false)]
    [InlineData("not a url", false)]
    public void Plain_ws_goes_only_to_this_machine_and_wss_anywhere(string url, bool allowed)
    {
        // Here plain ws is allowed only for loopback hosts (localhost, [::1]) and wss for any
        // host, while other schemes and unparsable text are refused.
        Assert.Equal(allowed, TransportPolicy.IsAllowedClientUrl(url, out var reason));
        // The reason is null exactly when the URL is allowed.
        Assert.Equal(allowed, reason is null);
    }
}
