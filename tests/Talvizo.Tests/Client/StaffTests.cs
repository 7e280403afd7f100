/*
 * Exercises staff commands across real games that share one saved account store. The Team fixture
 * registers boss, mia and pip once on a StoredServer, stops it and sets roles with
 * StoredServer.Run. Each test then starts a StoredServer on its own copy of that store file, so no
 * test sees another's bans, mutes or gifts. Players log in with LogIn instead of registering, and
 * commands go through chat with Say. The other player's printed output is read with Output once
 * its script quits.
 */
using System.Diagnostics;
using Talvizo.Client;
using Talvizo.Client.Ui;
using Talvizo.Core.Auth;
using Xunit;

namespace Talvizo.Tests.Client;

/// <summary>The staff tools, each job a run of the game from its start against the server stand-in; the staff get
/// their roles the Core's way (--set-role on the stand-in's saved accounts): boss is an admin, mia a moderator and
/// pip a player.</summary>
[Collection(Game.Name)]
public class StaffTests(StaffTests.Team team) : IClassFixture<StaffTests.Team>
{
    /// <summary>
    /// The accounts already exist in the store, so only Log in is pressed.
    /// </summary>
    private static string[] LogIn(string name) =>
        ["wait 0.5", $"fill Username {name}", "fill Password secret-123", "press Log in", "wait 0.5"];

    /// <summary>
    /// Each line is followed by 0.4 s, so the server's answer can arrive before the next step or
    /// check.
    /// </summary>
    private static string[] Say(string line) => ["action open_chat", $"type {line}", "key Enter", "wait 0.4"];

    /// <summary>Lets the game run until the condition holds, twenty seconds at most (the other player's game may be
    /// slow to start).</summary>
    private static void Until(Playing game, Func<bool> condition)
    {
        // Allows at most 100 steps of 0.2 s. The assertion checks the condition once more, so a
        // timeout fails here.
        for (int i = 0; i < 100 && !condition(); i++) game.Steps("wait 0.2");
        Assert.True(condition());
    }

    /// <summary>
    /// The world is looked up straight after entering START, so the returned world is the one
    /// joined.
    /// </summary>
    private static (Playing Game, ClientWorld World) Enter(StoredServer server, string name)
    {
        var game = Game.Start(Game.NewUserDir(), "--connect", server.Url);
        game.Steps([.. LogIn(name), .. PlayTests.EnterStart]);
        return (game, game.Find<ClientWorld>());
    }

    /// <summary>What the other player's game printed, once it ended (read as it runs: a dump can outgrow the pipe).</summary>
    private static string Output(Process beside)
    {
        // ReadToEnd returns only when the process closes its output.
        var printed = beside.StandardOutput.ReadToEnd();
        beside.WaitForExit();
        return printed;
    }

    [Fact]
    public void A_moderators_warn_mute_freeze_and_kick_reach_the_player()
    {
        using var server = new StoredServer(team.Store);
        var (game, world) = Enter(server, "pip");
        // A deconstructed pair cannot be declared with using, so the game is disposed through this
        // extra using.
        using var _ = game;
        // Mia warns, mutes for 5, freezes for 30 and then kicks pip. The 2 s before the kick give
        // pip time to see the freeze and the mute.
        using var mia = Game.Beside(Game.NewUserDir(), [.. LogIn("mia"), .. PlayTests.EnterStart, "wait 1",
            .. Say("/warn pip stop griefing"), .. Say("/mute pip 5"), .. Say("/freeze pip 30"), "wait 2", .. Say("/kick pip"), "dump", "quit"],
            "--connect", server.Url);

        Until(game, () => world.Hud.WarningShown == "A moderator warns you: stop griefing");
        Until(game, () => world.Frozen);
        game.Steps(Say("hello"));
        Assert.Equal("You're muted.", world.Hud.LastFlash);
        // The kick sends pip back to the world select screen.
        Until(game, () => game.Find<WorldSelectScreen>() is not null);
        Assert.Contains("You were kicked out of START for an hour.", game.Steps("dump"));
        // Entering START again is refused while the kick lasts.
        Assert.Contains("Couldn't enter the world (KickedOut).", game.Steps([.. PlayTests.EnterStart, "dump"]));
        Assert.Contains("Kicked pip out of START.", Output(mia));
    }

    [Fact]
    public void A_command_on_a_higher_rank_or_above_ones_own_or_unknown_is_refused()
    {
        using var server = new StoredServer(team.Store);
        var (game, world) = Enter(server, "mia");
        using var _ = game;

        // Mia is a moderator and boss an admin, so the kick is refused for rank.
        game.Steps(Say("/kick boss"));
        Assert.Equal("You can only use that on players below your role.", world.Hud.LastFlash);
        game.Steps(Say("/ban pip 24 spam"));
        Assert.Equal("Only staff can do that.", world.Hud.LastFlash);
        game.Steps(Say("/bogus pip"));
        Assert.Contains("Unknown command /bogus. Type /help to see the commands.", world.Hud.ChatLines);
    }

    [Fact]
    public void A_ban_by_computer_sends_the_player_to_the_login_and_keeps_every_account_of_that_computer_out()
    {
        using var server = new StoredServer(team.Store);
        var (game, _) = Enter(server, "pip");
        using var __ = game;
        using var boss = Game.Beside(Game.NewUserDir(), [.. LogIn("boss"), .. PlayTests.EnterStart, "wait 1",
            .. Say("/banpc pip perm cheating"), "dump", "quit"], "--connect", server.Url);

        Until(game, () => game.Find<LoginScreen>() is not null);
        Assert.Contains("You're banned for good: cheating", game.Steps("dump"));
        // Logging in as mia from the banned game shows the same ban, and no world list appears.
        Assert.Contains("You're banned for good: cheating", game.Steps([.. LogIn("mia"), "dump"]));
        Assert.Null(game.Find<WorldSelectScreen>());
        Assert.Contains("Banned pip and their computers.", Output(boss));
    }

    [Fact]
    public void A_report_shows_in_the_staff_reports_and_is_warned_muted_opened_gone_to_and_closed()
    {
        using var server = new StoredServer(team.Store);
        var (game, world) = Enter(server, "boss");
        using var _ = game;
        // Mia says the line, then warps to MIAS and stays 20 s, so she is online there while boss
        // goes to her.
        using var mia = Game.Beside(Game.NewUserDir(), [.. LogIn("mia"), .. PlayTests.EnterStart, .. Say("you are all noobs"),
            "wait 1", .. Say("/warp MIAS"), "wait 20", "quit"], "--connect", server.Url);
        // Pip reports only after the line has been said, and the report then shows that chat.
        Until(game, () => world.Hud.ChatLines.Any(l => l.Contains("you are all noobs")));
        using var pip = Game.Beside(Game.NewUserDir(), [.. LogIn("pip"), .. PlayTests.EnterStart,
            .. Say("/report mia she calls everyone noobs"), "quit"], "--connect", server.Url);
        // Waits for pip's script to finish, so the report has been sent.
        Output(pip);

        var reports = "";
        // Asks for the reports again until mia's row shows her online in MIAS.
        Until(game, () => (reports = game.Steps([.. Say("/reports"), "dump"])).Contains("#1 · mia  ● online in MIAS"));
        Assert.True(world.Hud.ReportsVisible);
        Assert.Contains("· you are all noobs", reports);
        // Warn, Mute 10 min and Case act on the report's player. Each is followed by a short wait
        // for the server's answer.
        game.Steps("press Warn", "wait 0.4", "press Mute 10 min", "wait 0.4", "press Case", "wait 0.4");
        Assert.Contains("Warned mia.", world.Hud.ChatLines);
        Assert.Contains("Muted mia for 10 minutes.", world.Hud.ChatLines);
        Assert.True(world.Hud.CasePanelVisible);
        world.Hud.HideCasePanel();
        game.Steps("press Go to");
        Until(game, () => game.Find<ClientWorld>()?.Joined?.WorldName == "MIAS");
        // After arriving in MIAS, the reports are opened again and the report is closed.
        game.Steps([.. Say("/reports"), "press Close report", "wait 0.4"]);
        Assert.Contains("No open reports", game.Steps("dump"));
    }

    [Fact]
    public void The_case_history_alts_worlds_and_chat_log_of_a_player_open_for_an_admin()
    {
        using var server = new StoredServer(team.Store);
        using var pip = Game.Beside(Game.NewUserDir(), [.. LogIn("pip"), .. PlayTests.EnterStart, .. Say("hello from pip"),
            "quit"], "--connect", server.Url);
        // Pip has said the line and quit before boss enters, so the chat log and records already
        // hold it.
        Output(pip);
        var (game, world) = Enter(server, "boss");
        using var _ = game;

        game.Steps(Say("/case pip"));
        Assert.True(world.Hud.CasePanelVisible);
        // The case header counts pip's linked and banned accounts, both zero here.
        Assert.Contains("pip · 0 linked, 0 banned", game.Steps("dump"));
        game.Steps(Say("/history pip"));
        Assert.True(world.Hud.HistoryVisible);
        Assert.Equal(1, world.Hud.HistoryRowsShown);
        game.Steps(Say("/alts pip"));
        Assert.Contains("Linked to pip", game.Steps("dump"));
        game.Steps(Say("/worlds pip"));
        Assert.Contains("pip's worlds", game.Steps("dump"));
        game.Steps(Say("/chatlog pip"));
        Assert.True(world.Hud.ChatLogVisible);
        Assert.Contains("hello from pip", game.Steps("dump"));
    }

    [Fact]
    public void An_admin_takes_an_item_from_a_players_bag()
    {
        using var server = new StoredServer(team.Store);
        var (game, world) = Enter(server, "boss");
        using var _ = game;

        // Five soil are given first, so the bag shown by /inv has a stack to take.
        game.Steps([.. Say("/give pip block.soil 5"), .. Say("/inv pip")]);
        Assert.True(world.Hud.StaffPanelVisible);
        var soil = world.Hud.StaffPanelShown.Bag.Single(s => s.Stack?.ItemId == "block.soil");
        Assert.Equal(5, soil.Stack!.Value.Quantity);
        // The slot is chosen through the Hud before pressing Take.
        world.Hud.ChooseStaffSlot(soil.Slot);
        game.Steps("press Take", "wait 0.4");
        Assert.Contains("Took 5 Soil from pip.", world.Hud.ChatLines);
        // After the take, no soil is left in pip's bag as the panel shows it.
        Assert.DoesNotContain(world.Hud.StaffPanelShown.Bag, s => s.Stack?.ItemId == "block.soil");
    }

    [Fact]
    public void A_promotion_shows_its_screen_and_staff_and_server_broadcasts_show_in_chat()
    {
        using var server = new StoredServer(team.Store);
        var (game, world) = Enter(server, "pip");
        using var _ = game;
        // Boss promotes pip, sends a staff notice and announces a restart in 5 minutes.
        using var boss = Game.Beside(Game.NewUserDir(), [.. LogIn("boss"), .. PlayTests.EnterStart, "wait 1",
            .. Say("/role pip helper"), .. Say("/notice Party at the door"), .. Say("/restart 5"), "quit"], "--connect", server.Url);

        Until(game, () => world.Hud.PromotionShown == StaffRole.Helper);
        Assert.True(world.Hud.PromotionVisible);
        Assert.Equal(StaffRole.Helper, world.Hud.OwnRole);
        // The restart broadcast is the last line sent, so the notice is checked after it.
        Until(game, () => world.Hud.ChatLines.Contains("[Server] The server restarts in 5 minutes."));
        Assert.Contains("[Staff] Party at the door", world.Hud.ChatLines);
        Output(boss);
    }

    [Fact]
    public void An_admin_flies_appears_in_a_burst_and_as_a_ghost_is_gone_for_the_player()
    {
        using var server = new StoredServer(team.Store);
        // Pip stays 12 s, then dumps its screen, so its output holds boss's arrival and the
        // ghosting.
        using var pip = Game.Beside(Game.NewUserDir(), [.. LogIn("pip"), .. PlayTests.EnterStart, "wait 12", "dump", "quit"],
            "--connect", server.Url);
        var (game, world) = Enter(server, "boss");
        using var _ = game;
        // Boss waits until pip is shown, so pip is there to see boss join.
        Until(game, () => world.Remotes.Shown().Any());

        game.Steps(Say("/fly"));
        Assert.True(world.Controller.Flying && world.LocalAvatar.FlyingShown);
        var y = world.LocalAvatar.Position.Y;
        game.Steps("action jump 0.5", "wait 0.2");
        // Flying, a 0.5 s jump must raise the avatar more than 32 units, with Y growing downward.
        // A start at 500 must end below 468.
        Assert.True(world.LocalAvatar.Position.Y < y - 32, $"{y} to {world.LocalAvatar.Position.Y}");
        game.Steps(Say("/reveal"));
        // A single /reveal plays exactly one reveal burst.
        Assert.Equal(1, world.Effects.RevealsShown);
        game.Steps(Say("/ghost"));
        Assert.Contains("You're a ghost: nobody below you sees you.", world.Hud.ChatLines);
        var seen = Output(pip);
        // Turning ghost looks to pip like boss leaving, so "left" must come after "joined" in
        // pip's output. A missing "left" gives -1 and fails.
        Assert.True(seen.IndexOf("boss left the world.") > seen.IndexOf("boss joined the world."), seen);
    }

    [Fact]
    public void A_persona_switches_the_account_and_back_a_fish_is_given_and_a_player_watched_from_the_case_is_followed()
    {
        using var server = new StoredServer(team.Store);
        var (game, _) = Enter(server, "boss");
        using var __ = game;
        ClientWorld World() => game.Find<ClientWorld>();

        game.Steps(Say("/persona bossy"));
        // The persona swaps the account name but keeps the player in START.
        Until(game, () => World() is { OwnName: "bossy", Joined.WorldName: "START" });
        game.Steps(Say("/undisguise"));
        Until(game, () => World() is { OwnName: "boss", Joined.WorldName: "START" });
        // The fish goes to pip, who is not in the world. /inv then shows it in his bag.
        game.Steps([.. Say("/give pip fish.minnow 1"), .. Say("/inv pip")]);
        Assert.Contains("Gave pip 1 Minnow.", World().Hud.ChatLines);
        Assert.Single(World().Hud.StaffPanelShown.Bag, s => s.Stack?.ItemId == "fish.minnow");

        // Pip enters START, then warps to PIPS after 4 s and stays 10 s, so there is a move to
        // follow.
        using var pip = Game.Beside(Game.NewUserDir(), [.. LogIn("pip"), .. PlayTests.EnterStart, "wait 4", .. Say("/warp PIPS"),
            "wait 10", "quit"], "--connect", server.Url);
        Until(game, () => World().Remotes.Shown().Any());
        // Watch, pressed in pip's case panel, makes boss follow pip into PIPS.
        game.Steps([.. Say("/case pip"), "press Watch", "wait 0.4"]);
        Until(game, () => World()?.Joined?.WorldName == "PIPS");
        Output(pip);
    }

    /// <summary>The accounts, registered once on a stand-in that keeps them, then given their roles.</summary>
    public sealed class Team
    {
        /// <summary>
        /// Path of the store file that each test's StoredServer copies.
        /// </summary>
        public readonly string Store;

        public Team()
        {
            // A fresh temporary folder, so the accounts start from an empty store.
            var dir = Directory.CreateTempSubdirectory("talvizo-staff-").FullName;
            using (var server = new StoredServer(dir))
            {
                // Each from a computer of its own.
                var names = new[] { "boss", "mia", "pip" };
                // All three games start at once, each from its own user folder.
                var players = names.Select(name => Game.Beside(Game.NewUserDir(), ["wait 1", .. PlayTests.Register(name), "quit"],
                    "--connect", server.Url)).ToList();
                for (int i = 0; i < names.Length; i++)
                    Assert.Contains($"logged in as {names[i]}", Output(players[i]));
                // The server is stopped before the --set-role runs, so they work on the folder
                // with no server running on it.
                server.Stop();
            }
            Assert.Equal(0, StoredServer.Run(dir, "--set-role", "boss", "admin"));
            // Pip is given no role and stays a player.
            Assert.Equal(0, StoredServer.Run(dir, "--set-role", "mia", "moderator"));
            // The store file the StoredServer saved in that folder.
            Store = Path.Combine(dir, "talvizo-store.json");
        }
    }
}

/// <summary>The server stand-in without --no-db, in a folder of its own where it keeps its file.</summary>
public sealed class StoredServer : IDisposable
{
    /// <summary>
    /// The server program's assembly, which each process runs through dotnet.
    /// </summary>
    private static readonly string Dll = typeof(Talvizo.StandIn.Server.Program).Assembly.Location;
    private readonly Process _process;
    /// <summary>
    /// Each instance takes its own free port, so servers started together do not clash.
    /// </summary>
    public readonly int Port = Game.FreePort();
    public string Url => $"ws://127.0.0.1:{Port}";

    /// <summary>Starts in this folder, or in a new one holding a copy of this store file.</summary>
    public StoredServer(string dirOrStore)
    {
        // Given a file, the server starts in a new folder on a copy under the same name, so the
        // original is not changed. Given a folder, it runs there as is.
        var dir = dirOrStore;
        if (File.Exists(dirOrStore))
        {
            dir = Directory.CreateTempSubdirectory("talvizo-staff-").FullName;
            File.Copy(dirOrStore, Path.Combine(dir, Path.GetFileName(dirOrStore)));
        }
        _process = Start(dir, "--port", Port.ToString());
        var listening = new ManualResetEventSlim();
        // The handler is attached before BeginOutputReadLine, so the "listening" line cannot be
        // missed.
        _process.OutputDataReceived += (_, e) => { if (e.Data?.Contains("listening") == true) listening.Set(); };
        _process.BeginOutputReadLine();
        // Waits up to 30 s for the server to say it is listening and throws if it does not.
        if (!listening.Wait(TimeSpan.FromSeconds(30))) throw new InvalidOperationException("The server stand-in did not start.");
    }

    private static Process Start(string dir, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true };
        // Arguments go to dotnet in order: the assembly, --server, then the caller's own.
        foreach (var a in (string[])[Dll, "--server", .. args]) start.ArgumentList.Add(a);
        var process = Process.Start(start)!;
        // Standard error is read in the background, so its pipe never fills.
        process.BeginErrorReadLine();
        return process;
    }

    /// <summary>A run that ends by itself (such as --set-role): its exit code.</summary>
    public static int Run(string dir, params string[] args)
    {
        using var process = Start(dir, args);
        // Output is read to the end before waiting, so a full output pipe cannot stall the
        // process.
        process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return process.ExitCode;
    }

    /// <summary>Stops it as the other server stand-in is stopped.</summary>
    public void Stop() => Server.Stop(_process);

    public void Dispose()
    {
        // Kills the server only if it is still running. A server already stopped with Stop is just
        // disposed.
        if (!_process.HasExited) _process.Kill();
        _process.Dispose();
    }
}
