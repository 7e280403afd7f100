// A plain stand-in for the Godot engine's start: it does the engine's part and no more. It calls the
// client's entry point (GodotPlugins.Game.Main) as the engine does, makes the Boot node the main
// scene, runs the scene tree and ends with the code the game quits with. `--script FILE` plays the
// player's hands and eyes (ScriptRunner).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Godot;
using Godot.Bridge;
using Godot.NativeInterop;

namespace GodotHost;

public static class Host
{
    /// <summary>The script class of the game's main scene.</summary>
    public const string BootScript = "Talvizo.Boot.Boot";

    private const string Usage =
        "usage: GodotHost --path PROJECT_DIR [--export] [--script FILE] [-- GAME_FLAGS...]";

    private static readonly object _initLock = new object();
    private static bool _initialized;

    public static int Main(string[] args)
    {
        int code = Run(args);
        Console.Out.Flush();
        Console.Error.Flush();
        return code;
    }

    /// <summary>
    /// One whole start, as `GodotHost ARGS` runs it: returns the game's exit code, 3 when the script
    /// fails, 2 for bad host arguments, 1 when the game's entry point fails.
    /// </summary>
    public static int Run(string[] args, TextWriter output = null, TextWriter error = null)
    {
        output ??= Console.Out;
        error ??= Console.Error;

        string path = ".";
        string scriptFile = null;
        bool export = false;
        string[] userArgs = Array.Empty<string>();
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--")
            {
                userArgs = args[(i + 1)..];
                break;
            }
            if (args[i] == "--path" && i + 1 < args.Length)
                path = args[++i];
            else if (args[i] == "--script" && i + 1 < args.Length)
                scriptFile = args[++i];
            else if (args[i] == "--export")
                export = true;
            else
            {
                error.WriteLine($"GodotHost: unknown argument '{args[i]}'. {Usage}");
                return 2;
            }
        }
        if (!Directory.Exists(path))
        {
            error.WriteLine($"GodotHost: no project folder '{path}'. {Usage}");
            return 2;
        }

        ScriptRunner script = null;
        if (scriptFile != null)
        {
            try
            {
                script = new ScriptRunner(File.ReadAllLines(scriptFile), output, error);
            }
            catch (Exception e) when (e is ScriptException || e is IOException || e is UnauthorizedAccessException)
            {
                error.WriteLine("GodotHost: " + e.Message);
                return ScriptRunner.FailureCode;
            }
        }

        StandIn.ResourceRoot = Path.GetFullPath(path);
        StandIn.UserArgs = userArgs;
        StandIn.Export = export;

        if (!InitializeGame())
            return 1;

        var tree = new SceneTree();
        StartBoot(tree);
        int exitCode = tree.Run(script == null ? null : t =>
        {
            script.Frame(t);
            if (script.ExitCode is int failed)
                t.Quit(failed);
        });
        return script?.ExitCode ?? exitCode;
    }

    /// <summary>
    /// Calls the game's entry point as the engine does, once per process: the private
    /// [UnmanagedCallersOnly] GodotPlugins.Game.Main.InitializeFromGameProject through its function
    /// pointer. It registers the game's script classes with ScriptManagerBridge.
    /// </summary>
    public static unsafe bool InitializeGame()
    {
        lock (_initLock)
        {
            if (_initialized)
                return true;
            Assembly game = Assembly.Load(new AssemblyName("Talvizo.Client"));
            MethodInfo init = game.GetType("GodotPlugins.Game.Main", throwOnError: true)
                .GetMethod("InitializeFromGameProject", BindingFlags.NonPublic | BindingFlags.Static);
            var initialize = (delegate* unmanaged<nint, nint, nint, int, godot_bool>)init.MethodHandle.GetFunctionPointer();
            if (initialize(0, 0, 0, 0) != godot_bool.True)
                return false;
            _initialized = true;
            return true;
        }
    }

    /// <summary>
    /// Makes a Boot node (the recorded script class Talvizo.Boot.Boot) the main scene of the tree,
    /// as the root's child named "Boot". Its _Ready runs as it enters the tree.
    /// </summary>
    public static Node StartBoot(SceneTree tree)
    {
        if (!InitializeGame())
            throw new InvalidOperationException("The game's entry point failed.");
        Type bootType = ScriptManagerBridge.ScriptTypes.FirstOrDefault(t => t.FullName == BootScript)
            ?? throw new InvalidOperationException($"No script class {BootScript} was registered.");
        var boot = (Node)Activator.CreateInstance(bootType);
        boot.Name = "Boot";
        tree.CurrentScene = boot;
        tree.Root.AddChild(boot);
        return boot;
    }

    /// <summary>
    /// Runs script steps (one a line, as in a --script file) against a running tree, running its frames
    /// at 60 a second, and returns once they are done, the tree still running: 0 when they all ran, 3
    /// when one failed (the error is written to <paramref name="error"/>), or the game's exit code when
    /// it quit meanwhile.
    /// </summary>
    public static int RunSteps(SceneTree tree, IEnumerable<string> steps, TextWriter output = null, TextWriter error = null)
    {
        ScriptRunner script;
        try
        {
            script = new ScriptRunner(steps, output, error);
        }
        catch (ScriptException e)
        {
            (error ?? Console.Error).WriteLine("GodotHost: " + e.Message);
            return ScriptRunner.FailureCode;
        }

        tree.Run(t =>
        {
            // Stops at the frame after the last step's, so the input that step gave has been delivered.
            if (script.Done)
                return false;
            script.Frame(t);
            return script.ExitCode == null;
        });
        if (script.ExitCode is int failed)
            return failed;
        return tree.IsQuitting ? tree.ExitCode : 0;
    }
}
