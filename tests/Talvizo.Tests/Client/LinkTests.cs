/*
 * Exercises the client's link to the server from games run in this process, from separate
 * processes run as the exported build, and through Core's update classes directly. In-process
 * tests drive a Playing game, poll it with Until in 0.2-second steps for up to ten seconds and
 * read its scene tree, while the server runs as its own process so a test can signal or stop it.
 * Exported runs copy the host's files into a temporary folder stamped with build.txt and
 * server.txt, start that program and gather its printed lines under a lock. The update tests build
 * catalogs in temporary folders, pass pages and pieces through the channel's encoding, then stage
 * files and install them.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Talvizo.Client;
using Talvizo.Client.Networking;
using Talvizo.Client.Ui;
using Talvizo.Core.Updates;
using Xunit;

namespace Talvizo.Tests.Client;

/// <summary>The link to the server: a dropped connection, the update of an exported build, wss, crash reports, one copy.</summary>
[Collection(Game.Name)]
public class LinkTests
{
    [Fact]
    public void A_connection_dropped_in_a_world_is_resumed_and_the_world_joined_again()
    {
        using var server = new Server();
        using var game = Game.Start(Game.NewUserDir(), "--connect", server.Url);
        // Registration needs the login screen's connection up, so each test waits for it first.
        Until(game, Connected(game));
        game.Steps([.. PlayTests.Register("rita"), .. PlayTests.EnterStart]);
        var before = game.Find<ClientWorld>();

        // SIGHUP drops the link while the server process keeps running; the client must rejoin,
        // which puts a new ClientWorld in the tree.
        Signal(server, "HUP");
        Until(game, () => game.Find<ClientWorld>() is { } world && world != before);

        var after = game.Find<ClientWorld>();
        Assert.Equal("START", after.Joined.WorldName);
        // The rejoin is a new session, so the server hands out another player id.
        Assert.NotEqual(before.Joined.YourPlayerId, after.Joined.YourPlayerId);
    }

    [Fact]
    public void Cancel_while_reconnecting_goes_back_to_the_login()
    {
        using var server = new Server();
        using var game = Game.Start(Game.NewUserDir(), "--connect", server.Url);
        Until(game, Connected(game));
        game.Steps([.. PlayTests.Register("sam"), .. PlayTests.EnterStart]);

        // Stop sends SIGTERM, so the client hears the shutdown message and shows the reconnect
        // screen with it.
        server.Stop();
        Until(game, () => game.Find<ReconnectScreen>() is not null);
        var reconnecting = game.Steps("dump");
        var login = game.Steps("press Cancel", "wait 0.3", "dump");

        Assert.Contains("Label \"Connection lost\"", reconnecting);
        Assert.Contains("Label \"The server is shutting down.\"", reconnecting);
        // Only the dump after the last LoginScreen is searched, so the label must be on the login
        // screen shown after Cancel.
        Assert.Contains("Label \"Disconnected.\"", login[login.LastIndexOf("LoginScreen")..]);
    }

    [Fact]
    public void An_exported_build_behind_the_server_updates_itself_and_starts_again_and_the_same_build_greets()
    {
        // The served folder is stamped build 2 and holds a random 300,000-byte file, so the byte
        // compare at the end checks real content.
        var served = Directory.CreateTempSubdirectory("talvizo-served-").FullName;
        File.WriteAllText(Path.Combine(served, "build.txt"), "2\n");
        Directory.CreateDirectory(Path.Combine(served, "data"));
        var big = RandomNumberGenerator.GetBytes(300_000);
        File.WriteAllBytes(Path.Combine(served, "data", "big.bin"), big);
        // The new build's program only notes how it was started.
        File.WriteAllText(Path.Combine(served, "GodotHost"), "#!/bin/sh\necho \"$@\" > \"$(dirname \"$0\")/started.txt\"\n");
        using var server = new Server("--update-dir", served);
        // Two exported copies of the same server: one stamped 1, behind the served build, and one
        // stamped 2, matching it.
        var behind = ExportedFolder("1", server.Url);
        var same = ExportedFolder("2", server.Url);

        // The copy that is behind must update and exit on its own within 20 seconds; its output is
        // not checked.
        using var update = Exported(behind, Game.NewUserDir(), ["wait 10"], new StringBuilder());
        Assert.True(update.WaitForExit(20_000));
        var shown = new StringBuilder();
        using var greet = Exported(same, Game.NewUserDir(), ["wait 3", "dump", "quit"], shown);
        greet.WaitForExit();

        Assert.Equal(0, update.ExitCode);
        // After the update the folder is stamped 2 and holds the served file byte for byte.
        Assert.Equal("2", File.ReadAllText(Path.Combine(behind, "build.txt")).Trim());
        Assert.Equal(big, File.ReadAllBytes(Path.Combine(behind, "data", "big.bin")));
        var started = Path.Combine(behind, "started.txt");
        // The restarted program writes its arguments from its own process, so the file is polled
        // for up to five seconds; the restart ends with --export, the separator and
        // --after-update.
        Assert.True(SpinWait.SpinUntil(() => File.Exists(started) && File.ReadAllText(started).Length > 0, 5000));
        Assert.EndsWith("--export -- --after-update", File.ReadAllText(started).Trim());
        // The copy at the served build gets the normal greeting instead of an update.
        Assert.Contains("Connected. Log in or create an account.", shown.ToString());
    }

    [Fact]
    public void Over_wss_a_client_trusting_the_servers_certificate_logs_in_and_one_pinning_another_is_refused()
    {
        var certificates = Directory.CreateTempSubdirectory("talvizo-tls-").FullName;
        // The server gets its own certificate; a second, unrelated one is the wrong pin.
        var (own, key) = MakeCertificate(certificates, "server");
        var (other, _) = MakeCertificate(certificates, "other");
        using var server = new Server("--tls-cert", own, "--tls-key", key);
        // Same host and port, with the scheme switched to wss.
        var url = "wss://" + server.Url["ws://".Length..];
        var smoke = Directory.CreateTempSubdirectory("talvizo-smoke-").FullName;

        string trusted;
        using (var game = Game.Start(Game.NewUserDir(), "--connect", url, "--trust-cert", own))
        {
            Until(game, Connected(game));
            trusted = game.Steps([.. PlayTests.Register("tess"), "dump"]);
        }
        // A client pinning the other certificate cannot connect, so its login ends on the login
        // screen with the reach error.
        var (_, pinned) = Game.Run(Game.NewUserDir(),
            ["wait 0.5", "fill Username tess", "fill Password secret-123", "press Log in", "wait 1", "dump", "quit"],
            "--connect", url, "--trust-cert", other);
        // The untrusted net-test scenario, run with the wrong pin, must exit 0 and record passed
        // true in result.json in the smoke folder.
        var (code, _) = Game.Run(Game.NewUserDir(), [], "--net-test", "untrusted", "--smoke-test", smoke,
            "--connect", url, "--trust-cert", other);

        Assert.Contains("Welcome, tess!", trusted);
        Assert.Contains("Label \"Could not reach the server.\"", pinned[pinned.LastIndexOf("LoginScreen")..]);
        Assert.Equal(0, code);
        Assert.Contains("\"passed\": true", File.ReadAllText(Path.Combine(smoke, "result.json")));
    }

    [Fact]
    public void A_crash_is_kept_in_the_user_folder_and_sent_with_the_next_login_once()
    {
        using var server = new Server();
        var said = new ConcurrentQueue<string>();
        // Server lines arrive on a reader thread, so they go into a concurrent queue to be counted
        // afterwards.
        server.Running.OutputDataReceived += (_, e) => said.Enqueue(e.Data ?? "");
        var user = Game.NewUserDir();
        using var game = Game.Start(user, "--connect", server.Url);
        Until(game, Connected(game));

        // An unobserved faulted task only raises its exception when finalized, so collections are
        // forced until the crash file appears, for up to five seconds.
        LeaveAFaultedTaskBehind();
        var crash = Path.Combine(user, "last_crash.txt");
        Assert.True(SpinWait.SpinUntil(() =>
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
            return File.Exists(crash);
        }, 5000));
        Assert.Contains("the link test's crash", File.ReadAllText(crash));

        // Logging out and back in as the same account is the next login that sends the report.
        game.Steps([.. PlayTests.Register("cora"), "press Log out", "wait 0.3", "fill Password secret-123", "press Log in",
            "wait 1"]);

        // The file is gone after sending, and the server printed exactly one report line for this
        // account, so the crash went out once.
        Assert.False(File.Exists(crash));
        Assert.Single(said, line => line.Contains("[report] cora: Crash"));
    }

    [Fact]
    public void A_second_exported_copy_says_one_is_running_and_ends_with_1()
    {
        var shown = new StringBuilder();
        // The first copy runs from the tests' host and stays up for 30 seconds; LoginScreen in its
        // dump shows it has fully started.
        using var first = Exported(null, Game.NewUserDir(), ["wait 0.3", "dump", "wait 30"], shown);
        // The builder is appended to from reader threads, so it is read under the same lock.
        Assert.True(SpinWait.SpinUntil(() => { lock (shown) return shown.ToString().Contains("LoginScreen"); }, 20_000));

        var alert = new StringBuilder();
        using var second = Exported(null, Game.NewUserDir(), ["wait 5", "quit"], alert);
        second.WaitForExit();
        // The first copy is killed only after the second has ended, so the second ran while the
        // first was up.
        first.Kill();

        Assert.Equal(1, second.ExitCode);
        Assert.Contains("Talvizo is already running on this PC.", alert.ToString());
    }

    [Fact]
    public void The_music_toggle_on_the_menus_turns_it_off_and_on_and_is_remembered()
    {
        var user = Game.NewUserDir();

        // Both runs share one user folder, so the second starts with the setting saved by the
        // first.
        var (_, off) = Game.Run(user, ["wait 0.5", "press ♪ on", "dump", "quit"]);
        var (_, on) = Game.Run(user, ["wait 0.5", "dump", "press ♪ off", "dump", "quit"]);

        Assert.Contains("Button \"♪ off\"", off);
        // The button text shows the current state: the second run first shows off, the remembered
        // setting, and after the press shows on.
        Assert.Equal(new[] { "off", "on" }, Regex.Matches(on, "Button \"♪ (on|off)\"").Select(m => m.Groups[1].Value));
    }

    /// <summary>Runs the game until the condition holds, for at most ten seconds.</summary>
    private static void Until(Playing game, Func<bool> done)
    {
        // The condition is checked before each wait, so one already true costs no step; the assert
        // fails once ten seconds of waits have passed.
        for (var waited = 0.0; !done(); waited += 0.2)
        {
            Assert.True(waited < 10, "Waited in vain.");
            game.Steps("wait 0.2");
        }
    }

    /// <summary>The login screen's connection is up: what it is asked now goes out.</summary>
    private static Func<bool> Connected(Playing game) =>
        () => game.Find<NetClient>().State == NetClient.ConnectionState.Connected;

    /// <summary>A folder standing for the exported game: the host's files, its build.txt stamp and server.txt.</summary>
    private static string ExportedFolder(string build, string url)
    {
        var folder = Directory.CreateTempSubdirectory("talvizo-game-").FullName;
        var host = Path.GetDirectoryName(typeof(GodotHost.Host).Assembly.Location)!;
        // Only the host and game assemblies are copied; the game project itself stays in
        // ClientDir, which Exported passes with --path.
        foreach (var file in (string[])["GodotHost", "GodotHost.dll", "GodotHost.deps.json", "GodotHost.runtimeconfig.json",
                     "GodotSharp.dll", "Talvizo.Client.dll", "Talvizo.Core.dll"])
            File.Copy(Path.Combine(host, file), Path.Combine(folder, file));
        File.WriteAllText(Path.Combine(folder, "build.txt"), build + "\n");
        // Exported passes no --connect, so this file is where the copy gets its server address.
        File.WriteAllText(Path.Combine(folder, "server.txt"), url + "\n");
        return folder;
    }

    /// <summary>
    /// The game run as the exported game (the host's --export), from that folder's program or else the tests'; what it
    /// prints goes to <paramref name="said"/>.
    /// </summary>
    private static Process Exported(string? folder, string userDir, IEnumerable<string> steps, StringBuilder said)
    {
        var script = Path.GetTempFileName();
        File.WriteAllLines(script, steps);
        var host = typeof(GodotHost.Host).Assembly.Location;
        // With a folder, that folder's GodotHost program runs; without one, dotnet runs the tests'
        // host assembly, so both paths share the same arguments.
        var start = new ProcessStartInfo(folder is null ? "dotnet" : Path.Combine(folder, "GodotHost"))
            { RedirectStandardOutput = true, RedirectStandardError = true };
        // XDG_DATA_HOME places the separate process's user data, as UserDataDir does for runs in
        // this process.
        start.Environment["XDG_DATA_HOME"] = userDir;
        if (folder is null) start.ArgumentList.Add(host);
        foreach (var a in (string[])["--path", Game.ClientDir, "--export", "--script", script])
            start.ArgumentList.Add(a);
        var process = Process.Start(start)!;
        // Output and error lines come on separate threads, so every append locks the builder, and
        // readers take the same lock.
        DataReceivedEventHandler keep = (_, e) => { lock (said) said.AppendLine(e.Data); };
        process.OutputDataReceived += keep;
        process.ErrorDataReceived += keep;
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    /// <summary>A self-signed certificate for the server's name, made with openssl; its files.</summary>
    private static (string Certificate, string Key) MakeCertificate(string folder, string name)
    {
        var (certificate, key) = (Path.Combine(folder, name + ".crt"), Path.Combine(folder, name + ".key"));
        // The common name is the certificate name the launch options use; one day of validity is
        // enough for a test.
        using var openssl = Process.Start("openssl", ["req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "1",
            "-subj", "/CN=" + Talvizo.Core.Boot.LaunchOptions.CertificateName, "-keyout", key, "-out", certificate])!;
        openssl.WaitForExit();
        Assert.Equal(0, openssl.ExitCode);
        return (certificate, key);
    }

    /// <summary>
    /// Sends the named signal with the kill command and waits only for that command, not for the
    /// server.
    /// </summary>
    private static void Signal(Server server, string signal) =>
        Process.Start("kill", ["-" + signal, server.Running.Id.ToString()])!.WaitForExit();

    /// <summary>A task that failed with nobody looking: once collected, an unhandled exception of the run.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void LeaveAFaultedTaskBehind()
    {
        // NoInlining keeps the task's only reference in this frame, so it can be collected once
        // the method returns; waiting for completion makes sure it has faulted first.
        var task = Task.Run(() => throw new InvalidOperationException("the link test's crash"));
        SpinWait.SpinUntil(() => task.IsCompleted);
    }
}

/// <summary>The Core's update rules the exported build's update rests on.</summary>
public class UpdateRulesTests
{
    [Fact]
    public void A_file_list_too_long_for_one_frame_is_handed_out_in_pages_that_read_back_whole()
    {
        var folder = Directory.CreateTempSubdirectory("talvizo-pages-").FullName;
        File.WriteAllText(Path.Combine(folder, "build.txt"), "7");
        // 700 files with 200-character names, plus build.txt, make 701 entries, too many for one
        // frame, so the list must come in several pages.
        for (var i = 0; i < 700; i++)
            File.WriteAllText(Path.Combine(folder, $"{i:D4}" + new string('x', 196)), i.ToString());
        var catalog = UpdateCatalog.Load(folder);

        var read = new List<UpdateFile>();
        var pages = 0;
        while (read.Count < catalog.Files.Count)
        {
            // Each page is asked for at the count read so far, passed through the channel's
            // encoding, and must give the build, the total and that start index.
            var page = (UpdateManifest)UpdateChannel.DecodeAnswer(UpdateChannel.Encode(catalog.Page((ushort)read.Count)))!;
            Assert.Equal(("7", 701, read.Count), (page.Build, (int)page.TotalFiles, (int)page.FirstIndex));
            read.AddRange(page.Files);
            pages++;
        }

        Assert.True(pages > 1);
        // The pages put together must match the catalog entry for entry.
        Assert.True(read.Zip(catalog.Files).All(p => p.First.Same(p.Second)));
    }

    [Fact]
    public void A_file_is_read_in_pieces_and_a_piece_past_its_end_is_refused()
    {
        var folder = Directory.CreateTempSubdirectory("talvizo-pieces-").FullName;
        File.WriteAllText(Path.Combine(folder, "build.txt"), "7");
        var data = RandomNumberGenerator.GetBytes(300_000);
        File.WriteAllBytes(Path.Combine(folder, "game.pck"), data);
        var catalog = UpdateCatalog.Load(folder);
        var index = (ushort)catalog.Files.ToList().FindIndex(f => f.Path == "game.pck");

        // Reading at offset 262,144 returns the rest of the 300,000 bytes, and the piece survives
        // encoding.
        var last = (UpdateChunk)UpdateChannel.DecodeAnswer(UpdateChannel.Encode(catalog.ReadAsync(index, 262_144).Result!))!;

        Assert.Equal(data[262_144..], last.Data);
        // An offset past the file's end, or an index beyond the catalog's two files, gives null.
        Assert.Null(catalog.ReadAsync(index, 300_001).Result);
        Assert.Null(catalog.ReadAsync(9, 0).Result);
    }

    [Fact]
    public void Installing_swaps_in_the_checked_downloads_and_the_next_start_clears_what_was_set_aside()
    {
        var root = Directory.CreateTempSubdirectory("talvizo-install-").FullName;
        File.WriteAllText(Path.Combine(root, "build.txt"), "1");
        File.WriteAllText(Path.Combine(root, "keep.txt"), "mine");
        // Each download is staged where the installer looks for it, with its listing entry made
        // from the staged file.
        var files = new[] { Stage(root, "build.txt", "2"), Stage(root, "data/new.txt", "fresh") };

        // Both entries differ from what is installed, so both indexes are needed.
        Assert.Equal(new[] { 0, 1 }, UpdateInstaller.Needed(root, files));
        Assert.True(UpdateInstaller.Apply(root, files, out var error), error);
        // CleanUp acts as the next start, removing what Apply set aside, so only the three real
        // files remain.
        UpdateInstaller.CleanUp(root);

        Assert.Empty(UpdateInstaller.Needed(root, files));
        Assert.Equal("2", File.ReadAllText(Path.Combine(root, "build.txt")));
        Assert.Equal("mine", File.ReadAllText(Path.Combine(root, "keep.txt")));
        Assert.Equal(new[] { "build.txt", "data/new.txt", "keep.txt" }, Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
            .Select(f => Path.GetRelativePath(root, f)).Order());
    }

    [Fact]
    public void An_install_with_a_bad_download_puts_every_file_back()
    {
        var root = Directory.CreateTempSubdirectory("talvizo-undo-").FullName;
        File.WriteAllText(Path.Combine(root, "a.txt"), "old a");
        File.WriteAllText(Path.Combine(root, "b.txt"), "old b");
        var a = Stage(root, "a.txt", "new a");
        var b = Stage(root, "b.txt", "new b");
        // Overwriting b's staged copy after its entry was made breaks its hash, so Apply fails and
        // must restore a's old contents as well.
        File.WriteAllText(UpdateInstaller.StagedPath(root, "b.txt"), "broken");

        Assert.False(UpdateInstaller.Apply(root, [a, b], out _));
        Assert.Equal("old a", File.ReadAllText(Path.Combine(root, "a.txt")));
        Assert.Equal("old b", File.ReadAllText(Path.Combine(root, "b.txt")));
    }

    [Theory]
    [InlineData("../outside.txt")]
    [InlineData("data/../../outside.txt")]
    [InlineData("/etc/passwd")]
    [InlineData(".update/build.txt")]
    [InlineData("game.pck.old-update")]
    [InlineData("C:\\game.pck")]
    public void A_listed_path_outside_the_game_folder_is_never_written(string path)
    {
        // Needed returns null for the whole list when one path is refused, even with a valid
        // build.txt beside it.
        var root = Directory.CreateTempSubdirectory("talvizo-paths-").FullName;

        Assert.Null(UpdateInstaller.Needed(root, [new UpdateFile("build.txt", 1, new byte[32]), new UpdateFile(path, 1, new byte[32])]));
    }

    /// <summary>A download already staged and checked: the entry the server would list for it.</summary>
    private static UpdateFile Stage(string root, string path, string text)
    {
        var staged = UpdateInstaller.StagedPath(root, path);
        Directory.CreateDirectory(Path.GetDirectoryName(staged)!);
        File.WriteAllText(staged, text);
        // The entry's size and SHA-256 are taken from the staged file, so it checks out as a
        // finished download would.
        return new UpdateFile(path, new FileInfo(staged).Length, UpdatePaths.Sha256Of(staged));
    }
}
