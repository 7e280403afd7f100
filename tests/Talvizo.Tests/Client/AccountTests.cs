using Xunit;

namespace Talvizo.Tests.Client;

/// <summary>The account jobs, each a run of the game from its start against the server stand-in.</summary>
[Collection(Game.Name)]
public class AccountTests
{
    /// <summary>
    /// Create account is pressed twice, with the "Password again" field filled between the two
    /// presses. The closing wait leaves time before the next step.
    /// </summary>
    private static readonly string[] Register =
        ["fill Username alice", "fill Password secret-123", "press Create account", "fill \"Password again\" secret-123",
         "press Create account", "wait 1"];

    private static readonly string[] LogIn = ["fill Username alice", "fill Password secret-123", "press Log in", "wait 1"];

    /// <summary>
    /// Each search starts just past the end of the previous match, so the texts must appear in the
    /// given order and must not overlap. For example, if "ab" is found at index 10, the next search
    /// starts at 12, and a "cd" that occurs only before index 12 fails the test.
    /// </summary>
    private static void AssertInOrder(string output, params string[] texts)
    {
        var at = 0;
        foreach (var text in texts)
        {
            var found = output.IndexOf(text, at, StringComparison.Ordinal);
            Assert.True(found >= 0, $"'{text}' not shown after what came before it:\n{output}");
            at = found + text.Length;
        }
    }

    [Fact]
    public void An_account_is_created_once_in_any_letter_case_and_needs_a_long_enough_password()
    {
        using var server = new Server();
        // The second registration differs from the first only in letter case and password, so
        // getting "That username is taken." shows that names are matched regardless of case. The
        // password "short" has 5 characters, below the 8 the message names.
        var (_, output) = Game.Run(Game.NewUserDir(),
            ["wait 0.5", .. Register, "dump",
             "fill Username ALICE", "fill Password secret-456", "press Create account",
             "fill \"Password again\" secret-456", "press Create account", "wait 1", "dump",
             "fill Username bob", "fill Password short", "press Create account", "dump", "quit"],
            "--connect", server.Url);

        AssertInOrder(output, "Account created. You can log in now.", "That username is taken.",
            "Passwords need at least 8 characters and can't be your username.");
    }

    [Fact]
    public void A_wrong_password_is_refused_and_the_right_one_opens_the_world_list()
    {
        using var server = new Server();
        var (_, output) = Game.Run(Game.NewUserDir(),
            ["wait 0.5", .. Register, "fill Password wrong-password", "press Log in", "wait 1", "dump",
             .. LogIn, "dump", "quit"],
            "--connect", server.Url);

        // The wrong password must be refused before the right one logs in, and the world list,
        // with its Log out button and START, must follow the welcome.
        AssertInOrder(output, "Wrong username or password.", "Welcome, alice!", "Button \"Log out\"", "START");
    }

    [Fact]
    public void A_remembered_login_logs_in_by_itself_next_time_and_log_out_goes_back_to_the_login()
    {
        using var server = new Server();
        var user = Game.NewUserDir();
        // Both runs share one user folder, so anything the first run kept after Remember me is
        // there for the second run. The second script has no login steps, so "Welcome, alice!" can
        // only come from the remembered login.
        Game.Run(user, ["wait 0.5", .. Register, "press Remember me", .. LogIn, "quit"], "--connect", server.Url);

        var (_, output) = Game.Run(user, ["wait 1.5", "dump", "press Log out", "wait 0.5", "dump", "quit"],
            "--connect", server.Url);

        AssertInOrder(output, "Welcome, alice!", "LoginScreen", "Logged out.");
    }

    [Fact]
    public void A_bad_world_name_is_refused_and_START_is_joined()
    {
        using var server = new Server();
        // "bad world!" contains a space and a '!', which the quoted rule does not allow. START is
        // entered next, and the tree must then show a ClientWorld.
        var (_, output) = Game.Run(Game.NewUserDir(),
            ["wait 0.5", .. Register, .. LogIn, "fill \"Enter a world name\" \"bad world!\"", "press Go!", "dump",
             "fill \"Enter a world name\" START", "press Go!", "wait 1.5", "tree", "quit"],
            "--connect", server.Url);

        AssertInOrder(output, "World names are 2-24 letters, digits or _.", "ClientWorld");
    }

    [Fact]
    public void A_server_shutting_down_sends_the_client_back_to_the_login_with_its_notice()
    {
        using var server = new Server();
        // The stop is scheduled about four seconds from here, while the script waits four seconds
        // after logging in. The shutdown should therefore land while the client is in the world
        // list.
        var stop = Task.Delay(TimeSpan.FromSeconds(4)).ContinueWith(_ => server.Stop());
        var (_, output) = Game.Run(Game.NewUserDir(),
            ["wait 0.5", .. Register, .. LogIn, "wait 4", "dump", "quit"], "--connect", server.Url);
        // Waiting on the task makes sure the scheduled Stop has finished before the server is
        // disposed, and it rethrows any exception Stop raised.
        stop.Wait();

        AssertInOrder(output, "LoginScreen", "The server is shutting down.");
    }
}
