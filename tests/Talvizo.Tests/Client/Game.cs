using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Godot;
using Xunit;

namespace Talvizo.Tests.Client;

/// <summary>Runs of the game through its own start (the host and Boot), one at a time in this process.</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class Game
{
    public const string Name = "game";

    public static readonly string Repo = FindRepo();
    public static readonly string ClientDir = Path.Combine(Repo, "002_TalvizoClient");

    /// <summary>A fresh user:// folder, as on a machine that never ran the game.</summary>
    public static string NewUserDir() => Directory.CreateTempSubdirectory("talvizo-user-").FullName;

    /// <summary>Starts the game with these steps for the player's hands and eyes; the exit code and what it printed.</summary>
    public static (int Code, string Output) Run(string userDir, IEnumerable<string> steps, params string[] gameFlags)
    {
        var script = Path.GetTempFileName();
        File.WriteAllLines(script, steps);
        global::Godot.StandIn.UserDataDir = userDir;
        var output = new StringWriter();
        var code = GodotHost.Host.Run(["--path", ClientDir, "--script", script, "--", .. gameFlags], output, output);
        return (code, output.ToString());
    }

    /// <summary>Starts the game and leaves it running, so a test can look inside it between steps.</summary>
    public static Playing Start(string userDir, params string[] gameFlags)
    {
        global::Godot.StandIn.ResourceRoot = ClientDir;
        global::Godot.StandIn.UserArgs = gameFlags;
        global::Godot.StandIn.Export = false;
        global::Godot.StandIn.UserDataDir = userDir;
        var tree = new SceneTree();
        return new Playing(tree, GodotHost.Host.StartBoot(tree));
    }

    /// <summary>Another player: the game in a process of its own, running these steps to the end.</summary>
    public static Process Beside(string userDir, IEnumerable<string> steps, params string[] gameFlags)
    {
        var script = Path.GetTempFileName();
        File.WriteAllLines(script, steps);
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.Environment["XDG_DATA_HOME"] = userDir;
        foreach (var a in (string[])[typeof(GodotHost.Host).Assembly.Location, "--path", ClientDir, "--script", script, "--", .. gameFlags])
            start.ArgumentList.Add(a);
        var process = Process.Start(start)!;
        process.BeginErrorReadLine();
        return process;
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static string FindRepo()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "Talvizo.sln"))) return dir.FullName;
        throw new InvalidOperationException("Talvizo.sln not found above the tests.");
    }
}

/// <summary>A game started in this process, its tree stepped only while steps run.</summary>
public sealed class Playing(SceneTree tree, Node boot) : IDisposable
{
    public readonly SceneTree Tree = tree;
    public readonly Node Boot = boot;

    /// <summary>Runs these steps as the game runs; what they printed.</summary>
    public string Steps(params string[] steps)
    {
        var output = new StringWriter();
        var code = GodotHost.Host.RunSteps(Tree, steps, output, output);
        Assert.True(code == 0, $"The steps ended with {code}:\n{output}");
        return output.ToString();
    }

    public T Find<T>() where T : Node => Find<T>(Tree.Root);

    private static T Find<T>(Node node) where T : Node
    {
        if (node is T found) return found;
        foreach (var child in node.GetChildren())
            if (Find<T>(child) is { } inner) return inner;
        return null;
    }

    public void Dispose()
    {
        Tree.Quit();
        Tree.Step(1.0 / 60);
    }
}

/// <summary>The game-server stand-in in a process of its own on a free loopback port.</summary>
public sealed class Server : IDisposable
{
    private readonly Process _process;
    public readonly int Port = Game.FreePort();
    public string Url => $"ws://127.0.0.1:{Port}";
    /// <summary>Its process: for signals and what it prints.</summary>
    public Process Running => _process;

    public Server(params string[] flags)
    {
        var dll = typeof(Talvizo.StandIn.Server.Program).Assembly.Location;
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = Game.Repo, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in (string[])[dll, "--server", "--no-db", "--port", Port.ToString(), .. flags]) start.ArgumentList.Add(a);
        _process = Process.Start(start)!;
        var listening = new ManualResetEventSlim();
        _process.OutputDataReceived += (_, e) => { if (e.Data?.Contains("listening") == true) listening.Set(); };
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        if (!listening.Wait(TimeSpan.FromSeconds(30))) throw new InvalidOperationException("The server stand-in did not start.");
    }

    /// <summary>Stops it the way a service manager does (SIGTERM, handled as Ctrl+C is; a run started in the
    /// background has SIGINT ignored).</summary>
    public void Stop() => Stop(_process);

    /// <summary>Stops a server stand-in's process this way and waits up to ten seconds for it to end.</summary>
    public static void Stop(Process process)
    {
        Process.Start("kill", ["-TERM", process.Id.ToString()])!.WaitForExit();
        process.WaitForExit(10_000);
    }

    public void Dispose()
    {
        if (!_process.HasExited) _process.Kill();
        _process.Dispose();
    }
}
