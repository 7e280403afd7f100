// A plain stand-in for the game server: the real one is not part of this repository. It runs on the
// Godot engine stand-in, as the real server runs on the engine, and speaks the Core's protocol.
using Godot;
using Talvizo.Core.Boot;

namespace Talvizo.StandIn.Server;

public static class Program
{
    public static int Main(string[] args)
    {
        var parsed = LaunchOptionsParser.Parse(args);
        if (!parsed.Ok || parsed.Options.Mode != RunMode.Server)
        {
            Console.Error.WriteLine(parsed.Error ?? "The server starts with --server.");
            return 2;
        }
        var tree = new SceneTree();
        var boot = new ServerBoot(parsed.Options);
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; boot.StopRequested = true; };
        using var term = System.Runtime.InteropServices.PosixSignalRegistration.Create(
            System.Runtime.InteropServices.PosixSignal.SIGTERM, c => { c.Cancel = true; boot.StopRequested = true; });
        tree.Root.AddChild(boot);
        return tree.Run();
    }
}
