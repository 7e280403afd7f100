/*
 * Runs the game client as a scripted process and checks three things: what its login screen shows,
 * what it says when the server cannot be reached, and the exit code for command-line flags it
 * refuses. Each run gets a fresh user directory from Game.NewUserDir. Joining the Game.Name xUnit
 * collection keeps these tests from running in parallel with other tests in that collection.
 */
using Xunit;

namespace Talvizo.Tests.Client;

[Collection(Game.Name)]
public class StartTests
{
    [Fact]
    public void The_login_screen_shows_its_title_fields_buttons_and_version()
    {
        // The script waits, then dumps, then quits; the asserts below search the dumped text for
        // each control's type and caption.
        var (code, output) = Game.Run(Game.NewUserDir(), ["wait 0.5", "dump", "quit"]);

        Assert.Equal(0, code);
        foreach (var shown in (string[])["Label \"TALVIZO\"", "Label \"Username\"", "Label \"Password\"", "LineEdit",
                     "Button \"Log in\"", "Button \"Create account\"", "Label \"Talvizo"])
            Assert.Contains(shown, output);
    }

    [Fact]
    public void Logging_in_with_no_server_says_it_could_not_reach_it()
    {
        // The test expects nothing to answer at this port, so the login attempt cannot connect.
        var (_, output) = Game.Run(Game.NewUserDir(),
            ["wait 0.5", "fill Username alice", "fill Password secret-123", "press Log in", "wait 1", "dump", "quit"],
            "--connect", $"ws://127.0.0.1:{Game.FreePort()}");

        // Searching only from the last "LoginScreen" onward ties the match to the screen shown in
        // the final dump.
        Assert.Contains("Could not reach the server.", output[output.LastIndexOf("LoginScreen")..]);
    }

    [Theory]
    [InlineData("--bogus")]
    [InlineData("--server")]
    [InlineData("--smoke-test", "/tmp")]
    public void A_flag_the_player_build_does_not_take_ends_it_with_code_2(params string[] flags)
    {
        Assert.Equal(2, Game.Run(Game.NewUserDir(), ["wait 5"], flags).Code);
    }
}
