using System;
using System.IO;
using System.Threading;
using Godot;
using Talvizo.Client;
using Talvizo.Client.Diagnostics;
using Talvizo.Client.Networking;
using Talvizo.Client.Presentation;
using Talvizo.Client.Ui;
using Talvizo.Core.Boot;
using Talvizo.Core.Protocol;
using Talvizo.Core.Updates;
using Talvizo.Shared.Networking;
using Mutex = System.Threading.Mutex;

namespace Talvizo.Boot;

/// <summary>
/// The game's front door. Reads the launch flags, starts the connection, and then walks the
/// screens: login, then the world list, then the world, and back again for as long as the
/// player stays in the game.
/// </summary>
public partial class Boot : Node
{
    public const string ClientScenePath = "res://scenes/world/ClientWorld.tscn";

    private LaunchOptions _options = LaunchOptions.Default;
    private ClientSettings _settings;
    private string _resumeToken;
    private string _serverUrl;
    private string _currentWorld;
    private NetClient _client;
    private Node _screen;
    private MusicPlayer _music;

    // The human's name from the login, handed on to the world list.
    private string _displayName = "";
    private ChatHistory _chatHistory = new();

    /// <summary>
    /// Held for as long as this copy is the one playing. A second copy sees the mutex taken
    /// and closes, rather than sitting in the same world twice against two saves.
    /// </summary>
    private static Mutex _singleClient;

    /// <summary>
    /// Messages from the server that are not tied to one screen: the news and the fish weights.
    /// The news version, stored straight away, is what keeps the marker quiet for a player
    /// who has already seen the news that caused it.
    /// </summary>
    private void OnServerWord(IServerMessage message)
    {
        if (message is NewsShown news)
        {
            Shared.Content.GameBuild.SetNews(news.Entries);

            var version = Shared.Content.GameBuild.News.Version;
            // An empty version never overwrites the stored one, and the settings file is only
            // written when the value really changes.
            if (version.Length > 0 && _settings.KnownVersion != version)
            {
                _settings.KnownVersion = version;
                _settings.Save();
            }
        }
        else if (message is FishTopWeights weights)
        {
            FishLook.SetTopWeights(weights.Fish);
        }
    }

    public override void _Ready()
    {
        // A bad flag stops here, with what it was, not as a confusing thing inside the game later.
        var parsed = LaunchOptionsParser.Parse(OS.GetCmdlineUserArgs());
        if (!parsed.Ok)
        {
            GD.PushError("Invalid launch arguments: " + parsed.Error);
            GetTree().Quit(2);
            return;
        }
        _options = parsed.Options;

        // Files left in the old user folder are copied across to the current one. Only ever for
        // the player build and never for a run pointed at its own output folder; an already-moved
        // folder (or a fresh one) just makes this a check of the names.
        if (_options.Mode != RunMode.Server && _options.SmokeTestOutputDir is null)
        {
            // The copy only adds missing files and returns their names; an empty list means there
            // was nothing to move.
            var moved = UserFolderMove.CopyMissing(
                UserFolderMove.OldFolder(OS.GetDataDir(), "Talvizo"),
                OS.GetUserDataDir());
            if (moved.Count > 0)
                GD.Print("[client] moved " + string.Join(", ", moved) + " to " + OS.GetUserDataDir());
        }

        // A run that ends with a Godot error gets its own problem report.
        GameReports.WatchForCrashes();

        // The channel node is added before the mode check, so it already exists on every path past
        // the flag parsing.
        AddChild(new NetChannel { Name = "Net" });

        switch (_options.Mode)
        {
            case RunMode.Server:
                // The server's own argument reaching the client build is a mistake, not a mode.
                GD.PushError("This is the player build: it has no server in it. Use the server package to host.");
                GetTree().Quit(2);
                return;
            default:
                break;
        }

        // Settings belong to this PC; a run pointed at a folder keeps its own there instead.
        _settings = ClientSettings.Load(_options.SmokeTestOutputDir is null
            ? "user://settings.cfg"
            : Path.Combine(_options.SmokeTestOutputDir, "settings.cfg"));
        // Settings are applied before any screen exists, so the first screen already opens with
        // them in effect.
        _settings.Apply();

        // The news marker compares against the last version this PC has seen.
        Shared.Content.GameBuild.KnownVersion = _settings.KnownVersion ?? "";

        // The offline smoke test is not part of this build; only the net test may run with an
        // output folder.
        if (_options.SmokeTestOutputDir is not null && !_options.NetTest.HasValue)
        {
            GD.PushError("This is the player build: the offline smoke test runs from the project.");
            GetTree().Quit(2);
            return;
        }

        _client = new NetClient { Name = "NetClient" };
        AddChild(_client);
        _client.MessageReceived += OnServerWord;

        // Only the exported game asks for updates; the editor run does not.
        _client.CheckForUpdates = OS.HasFeature("template");

        // A certificate this client was built for turns this into an encrypted connection; one
        // it was not is refused, with the reason shown on the login screen.
        var securityProblem = _client.LoadPinnedCertificate(_options.TrustCertPath);
        if (securityProblem is not null) GD.PushError(securityProblem);

        // The net test drives the client connection itself, so it takes the place of every
        // screen — the login and (once the world is entered) everything after it.
        if (_options.NetTest.HasValue)
        {
            // A certificate problem fails the net test at once with code 1, instead of letting it
            // run against a connection that was refused.
            if (securityProblem is not null) { GetTree().Quit(1); return; }
            AddChild(new NetTestRunner(_client, _options) { Name = "NetTestRunner" });
            return;
        }

        // Checked only once nothing about the launch is wrong: a run that would not have
        // played anyway does not get to insist on the single copy, and the editor's own
        // working run keeps it out of the export's lock.
        if (!TakeSingleClientLock(waitForOld: _options.AfterUpdate))
        {
            OS.Alert("Talvizo is already running on this PC. Only one game can be open at a time.",
                "Talvizo");
            GetTree().Quit(1);
            return;
        }

        // The exported game clears away what a finished update left behind in its folder; the
        // lock above makes sure no other copy is still using it.
        if (OS.HasFeature("template"))
        {
            UpdateInstaller.CleanUp(Path.GetDirectoryName(OS.GetExecutablePath()));
        }

        _client.Disconnected += OnDisconnected;
        _client.UpdateOffered += OnUpdateOffered;

        // Menu music, played on every screen but the world.
        _music = new MusicPlayer(_settings) { Name = "Music" };
        AddChild(_music);

        // Auto-login is only tried when the certificate loaded without a problem; otherwise the
        // login screen opens showing the reason.
        ShowLogin(securityProblem, autoLogin: securityProblem is null);
    }

    // `user://`, for every run that is meant to be seen and not one that is judged by its files
    private string RememberPath => _options.SmokeTestOutputDir is null
        ? "user://login.cfg"
        : Path.Combine(_options.SmokeTestOutputDir, "login.cfg");

    /// <summary>
    /// Returns true when this is the only copy of the finished game running, and holds the lock
    /// until the process ends and the OS releases it — which is how a crash gives it back without
    /// anyone having to tidy up after one. Only the exported game (the "template" feature) takes
    /// the lock; runs from the editor or project always pass.
    /// </summary>
    private static bool TakeSingleClientLock(bool waitForOld = false)
    {
        // Automation runs from the project (the editor, the launcher's Godot), where there is
        // no released copy to collide with and one of them may be this one.
        if (!OS.HasFeature("template")) return true;

        try
        {
            // The name carries the Global prefix, so the lock is machine-wide across sessions, and
            // the out flag tells whether this call made it or found one already held.
            _singleClient = new Mutex(true, "Global\\Talvizo.Client", out var createdNew);
            if (createdNew) return true;

            // Right after an update the copy being replaced may still be closing, so it gets a
            // while to let go; a real second copy standing its ground is still refused.
            try
            {
                // With a wait of 0 this is a single check; after an update it waits up to 20,000
                // ms, that is 20 seconds, for the old copy to let go.
                if (_singleClient.WaitOne(waitForOld ? 20_000 : 0)) return true;
            }
            catch (AbandonedMutexException)
            {
                // It went away without saying so, which still leaves nothing running.
                return true;
            }
            // Losing the race leaves no handle behind, so a later call starts from null rather
            // than from a mutex this copy never owned.
            _singleClient.Dispose();
            _singleClient = null;
            return false;
        }
        catch (Exception error) when (error is UnauthorizedAccessException or IOException)
        {
            // Only the exception's type name is logged, and the launch is refused just as if
            // another copy held the lock.
            GD.PushWarning($"[client] single-game lock: {error.GetType().Name}");
            return false;
        }
    }

    /// <summary>
    /// The command line's word for the server wins outright — it is what the screen opens on, and
    /// what a login switch still uses. A dev reaching straight for `--server` is after a specific
    /// address, and a file sitting on the disk must not quietly decide that instead of them.
    /// </summary>
    private string ServerAddress()
    {
        const string argumentDefault = "ws://127.0.0.1:7777";
        // Any value other than the built-in default counts as chosen on the command line, so
        // passing exactly the default still lets server.txt decide.
        if (_options.ConnectUrl != argumentDefault) return _options.ConnectUrl;

        // The running executable's own folder, not the project's: this is what lets one install
        // point ordinary players anywhere while a test install on the same PC keeps the default.
        var file = Path.Combine(Path.GetDirectoryName(OS.GetExecutablePath()) ?? "", "server.txt");
        if (File.Exists(file))
        {
            // Trim drops the trailing newline a hand-edited file usually ends with; an empty file
            // fails the transport check and falls back.
            var word = File.ReadAllText(file).Trim();

            // An address the transport rules do not allow is reported and skipped; the game then
            // keeps the same default the command line gets.
            if (TransportPolicy.IsAllowedClientUrl(word, out var problem)) return word;
            GD.PushWarning($"[client] ignoring {file}: {problem}");
        }
        return _options.ConnectUrl;
    }

    /// <summary>Builds the gameplay world and hands it what it needs.</summary>
    public ClientWorld CreateWorld(JoinWorldResult joined)
    {
        var world = GD.Load<PackedScene>(ClientScenePath).Instantiate<ClientWorld>();
        world.Options = _options;
        world.Settings = _settings;
        world.ChatHistory = _chatHistory;
        // A null join gives a world with no connection or join result, which only the shown code's
        // callers decide to pass.
        if (joined is not null)
        {
            // A joined world gets the one connection that keeps travelling between screens.
            world.Net = _client;
            world.Joined = joined;
        }
        return world;
    }

    /// <summary>
    /// One screen at a time, always — a leftover here would sit on top of, or under, the next,
    /// and "menus swap" is the whole shape of this build.
    /// </summary>
    private void Show(Node screen)
    {
        // QueueFree, not Free: a screen's handler may be what is calling (a button pressed by
        // its own node tree is the ordinary case), and freeing it mid-call would break that.
        _screen?.QueueFree();
        _screen = screen;
        AddChild(screen);

        // Menu music stops in the world and plays everywhere else.
        if (screen is ClientWorld) _music?.StopMenu(); else _music?.PlayMenu();
    }

    private void ShowLogin(
        string message,
        bool autoLogin = false,
        string switchToken = null,
        string switchName = null,
        string joinAfter = null
    )
    {
        // Each login starts with a fresh chat history.
        _chatHistory = new ChatHistory();

        var login = new LoginScreen(_client, ServerAddress(), _settings.LastUsername)
        {
            Name = "LoginScreen",
            AutoLogin = autoLogin,
            RememberPath = RememberPath,
            SwitchToken = switchToken,
            SwitchName = switchName,
        };
        login.LoggedIn += (name, token) =>
        {
            GD.Print($"[client] logged in as {name}");

            // The last run's crash report, if there is one, is sent on the first login of this run.
            if (GameReports.TakeCrash() is { } report) _client.Send(report);

            _displayName = name;
            _resumeToken = token;
            _serverUrl = login.ServerUrl;

            // Kept on this PC from the first successful login: the next login screen opens on
            // it, so one player does not type the same name into a fresh install again.
            // A switch into another account is not this PC's default name.
            if (switchToken is null && login.TypedName.Length > 0)
            {
                _settings.LastUsername = login.TypedName;
                _settings.Save();
            }

            ShowWorldSelect(null, joinAfter);
        };
        if (message is not null) login.ShowStatus(message);
        Show(login);
    }

    /// <summary>
    /// `joinNext` names a world to enter as soon as the list is ready: this is the same
    /// connection, already logged in, so the player needs no second choosing at all.
    /// </summary>
    private void ShowWorldSelect(string message, string joinNext = null)
    {
        var worlds = new WorldSelectScreen(_client, _displayName, _settings.RecentWorlds)
        {
            Name = "WorldSelect",
            JoinOnReady = joinNext,
            Settings = _settings,
        };
        worlds.Joined += OnJoined;
        worlds.LogOutRequested += () =>
        {
            // Logging out forgets the resume token.
            _resumeToken = null;
            _client.DisconnectFromServer();
            ShowLogin("Logged out.");
        };
        Show(worlds);
        if (message is not null) worlds.ShowStatus(message);
    }

    private void OnJoined(JoinWorldResult joined)
    {
        GD.Print($"[client] entered world {joined.WorldName} as player {joined.YourPlayerId}");
        _currentWorld = joined.WorldName;
        _settings.VisitWorld(joined.WorldName);
        _settings.Save();

        var world = CreateWorld(joined);
        world.AccountSwitchRequested += (token, name, next) =>
        {
            // A different account: the connection is dropped and the login screen takes the
            // switch token, then goes on to the named world, if any.
            _currentWorld = null;
            _resumeToken = null;
            _client.DisconnectFromServer();
            // An empty next world is turned into null, so the login only goes on to a world when
            // one was named.
            ShowLogin(null, switchToken: token, switchName: name, joinAfter: next.Length > 0 ? next : null);
        };
        // A restart announced by the server fades the menu music in over the seconds left;
        // seconds of 0 means the restart was called off.
        world.RestartSoonHeard += seconds =>
        {
            // The seconds value is the time left until the restart; for example 30 fades the music
            // in over 30 seconds.
            if (seconds > 0) _music?.FadeInOver(seconds); else _music?.StopMenu();
        };
        world.LeaveRequested += () =>
        {
            _currentWorld = null;
            // The server is told before the screen changes, while the connection is still in use
            // for the list that follows.
            _client.Send(new LeaveWorldRequest());
            ShowWorldSelect($"Left {joined.WorldName}.");
        };
        world.MovedOut += (message, next) =>
        {
            _currentWorld = null;
            ShowWorldSelect(message, next);
        };
        world.JoinElsewhere += next =>
        {
            // Cleared first, so a drop during the move to the list is not taken as a drop inside
            // this world.
            _currentWorld = null;
            _client.Send(new LeaveWorldRequest());
            ShowWorldSelect($"Joining {next}…", joinNext: next);
        };
        world.LogOutRequested += () =>
        {
            _currentWorld = null;
            _resumeToken = null;
            _client.DisconnectFromServer();
            ShowLogin("Logged out.");
        };
        Show(world);
    }

    /// <summary>The server offers a newer build: the update screen takes over.</summary>
    private void OnUpdateOffered(UpdateManifest first)
    {
        // No world to return to and no session to resume once the update screen is up.
        _currentWorld = null;
        // Clearing both makes the disconnect that an update causes take the login path instead of
        // trying to resume.
        _resumeToken = null;

        var screen = new UpdateScreen(first.Build) { Name = "Update" };

        // The updater waits for the downloads to finish, so it is a child of its own screen —
        // leaving that screen is what tells it to let go.
        var updater = new Updater(_client, first) { Name = "Updater" };
        updater.Progress += screen.ShowProgress;
        updater.Finished += screen.ShowDone;
        updater.Failed += screen.ShowFailed;

        screen.BackRequested += () =>
        {
            _client.DisconnectFromServer();
            ShowLogin("The update didn't work. Ask whoever hosts the server for the new game.");
        };
        Show(screen);
        // The updater is added after Show for the same reason: it lives and dies with the update
        // screen.
        screen.AddChild(updater);
    }

    /// <summary>
    /// A connection lost while in a world is retried with the resume token, unless the server
    /// said why it ended (an update, a move, a moderation). Anything else goes back to the login.
    /// Screens that already handle a lost connection themselves are left alone.
    /// </summary>
    private void OnDisconnected(string reason)
    {
        // These screens run their own recovery or expect to be disconnected, and starting a
        // reconnect on top of them would replace them mid-flow.
        if (_screen is ReconnectScreen or UpdateScreen or LoginScreen) return;

        // The server ended this connection on purpose: coming back would only meet the same answer.
        var abandoned = _client.LastNoticeCode is NoticeCode.UpdateRequired
            or NoticeCode.SessionReplaced or NoticeCode.Kicked;
        // Only a drop while inside the world is retried; from the world list or elsewhere the
        // player goes back to the login.
        var onHome = _screen is ClientWorld;

        // All four must be known, since the reconnector needs the address, the token and the world
        // to rejoin, and none of them is asked for again.
        if (onHome && _resumeToken is not null && _currentWorld is not null
            && _serverUrl is not null && !abandoned)
        {
            GD.Print($"[client] connection lost ({reason}); reconnecting");
            var screen = new ReconnectScreen(reason) { Name = "Reconnect" };
            var reconnector = new Reconnector(_client, _serverUrl, _resumeToken, _currentWorld)
            {
                Name = "Reconnector",
            };
            reconnector.Attempting += screen.ShowAttempt;
            // The server hands out a new token on rejoin; keeping the old one would make the next
            // reconnect fail.
            reconnector.Rejoined += (joined, newToken) =>
            {
                _resumeToken = newToken;
                OnJoined(joined);
            };
            reconnector.GaveUp += (message, loggedIn) =>
            {
                // Still logged in means the session survived but the world did not, so the list is
                // shown rather than the login.
                if (loggedIn) ShowWorldSelect(message);
                else
                {
                    _resumeToken = null;
                    ShowLogin(message);
                }
            };
            screen.CancelRequested += () =>
            {
                // Cancel comes before the screen swap, so the reconnector stops trying before its
                // screen is queued for freeing.
                reconnector.Cancel();
                _resumeToken = null;
                ShowLogin("Disconnected.");
            };
            Show(screen);
            // Added after Show so it is a child of the reconnect screen, and freeing that screen
            // on any later swap also ends the reconnector.
            screen.AddChild(reconnector);
            return;
        }

        _resumeToken = null;
        ShowLogin(reason);
    }
}
