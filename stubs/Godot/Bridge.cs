// A plain stand-in for the Godot engine: the Godot.Bridge and Godot.NativeInterop members that the
// game's entry point (GodotPlugins/Game/Main.cs) calls. No native engine library stands behind them;
// ScriptManagerBridge records the game assembly's script classes for the host (stubs/GodotHost).
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Godot.NativeInterop
{
    public enum godot_bool : byte
    {
        False = 0,
        True = 1,
    }

    public class GodotDllImportResolver
    {
        private readonly IntPtr _internalHandle;

        public GodotDllImportResolver(IntPtr internalHandle)
        {
            _internalHandle = internalHandle;
        }

        /// <summary>The engine's own symbols ("__Internal") resolve to its library handle; the rest the runtime resolves as usual.</summary>
        public IntPtr OnResolveDllImport(string libraryName, Assembly assembly, DllImportSearchPath? searchPath)
        {
            return libraryName == "__Internal" ? _internalHandle : IntPtr.Zero;
        }
    }

    public static class NativeFuncs
    {
        /// <summary>The stand-in calls no native functions, so there are none to bind.</summary>
        public static void Initialize(IntPtr unmanagedCallbacks, int unmanagedCallbacksSize)
        {
        }
    }
}

namespace Godot.Bridge
{
    public struct ManagedCallbacks
    {
        /// <summary>The stand-in engine calls managed code directly, so no callback table is handed out.</summary>
        public static void Create(IntPtr outManagedCallbacks)
        {
        }
    }

    public static class ScriptManagerBridge
    {
        private static readonly List<Type> _scriptTypes = new List<Type>();

        /// <summary>The script classes recorded so far: every class deriving from GodotObject.</summary>
        internal static IReadOnlyList<Type> ScriptTypes
        {
            get
            {
                lock (_scriptTypes)
                    return _scriptTypes.ToArray();
            }
        }

        public static void LookupScriptsInAssembly(Assembly assembly)
        {
            lock (_scriptTypes)
            {
                foreach (Type type in assembly.GetTypes())
                {
                    if (type.IsClass && !type.IsGenericTypeDefinition && typeof(GodotObject).IsAssignableFrom(type)
                        && !_scriptTypes.Contains(type))
                        _scriptTypes.Add(type);
                }
            }
        }
    }
}
