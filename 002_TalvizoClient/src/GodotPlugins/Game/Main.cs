/*
 * Native entry point that starts the managed side of the game: it resolves the engine bindings'
 * native imports through the passed library handle, exchanges callback tables with the engine,
 * then registers this assembly's scripts.
 */
using System;
using System.Runtime.InteropServices;
using Godot;
using Godot.Bridge;
using Godot.NativeInterop;

namespace GodotPlugins.Game;

internal static class Main
{
[UnmanagedCallersOnly(EntryPoint = "godotsharp_game_main_init")]
private static godot_bool InitializeFromGameProject(nint godotDllHandle, nint outManagedCallbacks,
    nint unmanagedCallbacks, int unmanagedCallbacksSize)
{
try
{
    DllImportResolver dllImportResolver = new GodotDllImportResolver(godotDllHandle).OnResolveDllImport;
    NativeLibrary.SetDllImportResolver(typeof(GodotObject).Assembly, dllImportResolver);

    NativeFuncs.Initialize(unmanagedCallbacks, unmanagedCallbacksSize);

    ManagedCallbacks.Create(outManagedCallbacks);

    ScriptManagerBridge.LookupScriptsInAssembly(typeof(Main).Assembly);

    return godot_bool.True;
}
catch (Exception e)
{
    Console.Error.WriteLine(e); // ERR_PRINT isn't available yet, so fall back to stderr
    // A False result reports failed initialization to the engine; steps before the exception may
    // already have run.
    return godot_bool.False;
}
}
}
