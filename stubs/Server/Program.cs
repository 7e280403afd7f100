// A plain stand-in for the game server: the real one is not part of this repository. It runs on the
// Godot engine stand-in, as the real server runs on the engine, and speaks the Core's protocol.
using Godot;
using Talvizo.Core.Boot;

namespace Talvizo.StandIn.Server;

public static class Program
{
    public static int Main(string[] args)
    {
        // --set-role is the server's own tool: it needs no --server beside it.
        if (args.Contains("--set-role") && !args.Contains("--server")) args = ["--server", .. args];
        var parsed = LaunchOptionsParser.Parse(args);
        if (!parsed.Ok || parsed.Options.Mode != RunMode.Server)
        {
            Console.Error.WriteLine(parsed.Error ?? "The server starts with --server.");
            return 2;
        }
        if (parsed.Options.IsSetRole) return ServerBoot.SetRole(parsed.Options);
        var tree = new SceneTree();
        var boot = new ServerBoot(parsed.Options);
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; boot.StopRequested = true; };
        using var term = System.Runtime.InteropServices.PosixSignalRegistration.Create(
            System.Runtime.InteropServices.PosixSignal.SIGTERM, c => { c.Cancel = true; boot.StopRequested = true; });
        // SIGHUP: every client's connection is closed without a word (a dropped line); the server keeps running.
        using var hangUp = System.Runtime.InteropServices.PosixSignalRegistration.Create(
            System.Runtime.InteropServices.PosixSignal.SIGHUP, c => { c.Cancel = true; boot.CallDeferred("HangUp"); });
        tree.Root.AddChild(boot);
        return tree.Run();
    }
}
