// A plain stand-in for the Godot engine: OS, Time, Engine, DisplayServer and AudioServer, with plain
// values (a headless display, buses that only remember their settings).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Godot
{
    public static class OS
    {
        public static string[] GetCmdlineUserArgs() => (string[])(StandIn.UserArgs ?? Array.Empty<string>()).Clone();

        /// <summary>"template" only for an exported-game run; the platform's own tags otherwise.</summary>
        public static bool HasFeature(string tagName)
        {
            // "debug" and "pc" are always true and "editor" always false here, where Godot answers
            // from the running build. Custom tags from export presets give false.
            switch (tagName)
            {
                case "template": return StandIn.Export;
                case "editor": return false;
                case "debug": return true;
                case "pc": return true;
                case "linux": return OperatingSystem.IsLinux();
                case "windows": return OperatingSystem.IsWindows();
                case "macos": return OperatingSystem.IsMacOS();
                case "64": return Environment.Is64BitProcess;
                case "x86_64": return RuntimeInformation.ProcessArchitecture == Architecture.X64;
                case "arm64": return RuntimeInformation.ProcessArchitecture == Architecture.Arm64;
                default: return false;
            }
        }

        public static string GetExecutablePath()
        {
            if (!string.IsNullOrEmpty(StandIn.ExecutablePath))
                return StandIn.ExecutablePath;
            string process = Environment.ProcessPath;
            string name = Path.GetFileNameWithoutExtension(process ?? "");
            if (!string.IsNullOrEmpty(process) && name != "dotnet" && name != "testhost")
                return process;
            // Run through `dotnet`: the host program's own file stands for the engine executable.
            string entry = Assembly.GetEntryAssembly()?.Location;
            return string.IsNullOrEmpty(entry) ? process : Path.ChangeExtension(entry, null);
        }

        /// <summary>$XDG_DATA_HOME, else ~/.local/share, as the engine has it on Linux.</summary>
        public static string GetDataDir()
        {
            // This Linux layout is used on every OS here; Godot uses %APPDATA% on Windows and
            // Library/Application Support on macOS.
            string xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            if (!string.IsNullOrEmpty(xdg) && Path.IsPathRooted(xdg))
                return xdg;
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
        }

        /// <summary>
        /// user://: the data folder's godot/app_userdata/NAME, or the data folder's CUSTOM when the project
        /// sets application/config/use_custom_user_dir (made if missing).
        /// </summary>
        public static string GetUserDataDir()
        {
            string dir = StandIn.UserDataDir;
            if (dir == null)
            {
                string custom = StandInProject.Setting("application/config/custom_user_dir_name");
                if (StandInProject.Setting("application/config/use_custom_user_dir") == "true" && !string.IsNullOrEmpty(custom))
                    dir = Path.Combine(GetDataDir(), custom);
                else
                    dir = Path.Combine(GetDataDir(), "godot", "app_userdata", StandInProject.Setting("application/config/name") ?? StandIn.ProjectName);
            }
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// This is the process working set, not the engine allocator's count that Godot reports.
        /// </summary>
        public static ulong GetStaticMemoryUsage() => (ulong)Math.Max(0, Environment.WorkingSet);

        /// <summary>
        /// Godot shows a dialog box; here the text only goes to standard error.
        /// </summary>
        public static void Alert(string text, string title = "Alert!") => Console.Error.WriteLine($"{title}: {text}");

        /// <summary>
        /// Starts the program for real; its process id, or -1. The engine's own executable starts as the same
        /// game (the host's --path and --export go first), as an exported game finds its own pack again.
        /// </summary>
        public static int CreateProcess(string path, string[] arguments, bool openConsole = false)
        {
            // openConsole is ignored here, whereas Godot uses it on Windows.
            try
            {
                var start = new ProcessStartInfo(path) { UseShellExecute = false };
                if (path == GetExecutablePath())
                {
                    start.ArgumentList.Add("--path");
                    start.ArgumentList.Add(StandIn.ResourceRoot);
                    if (StandIn.Export)
                        start.ArgumentList.Add("--export");
                }
                foreach (string argument in arguments ?? Array.Empty<string>())
                    start.ArgumentList.Add(argument);
                using Process process = Process.Start(start);
                return process?.Id ?? -1;
            }
            catch (Exception e) when (e is System.ComponentModel.Win32Exception or IOException or InvalidOperationException)
            {
                Console.Error.WriteLine($"ERROR: Could not create child process: {path}: {e.Message}");
                return -1;
            }
        }
    }

    public static class Time
    {
        private static readonly Stopwatch _clock = Stopwatch.StartNew();

        /// <summary>
        /// Counts from the first use of Time, not from engine start as in Godot.
        /// </summary>
        public static ulong GetTicksMsec() => (ulong)_clock.ElapsedMilliseconds;
    }

    public static class Engine
    {
        public static MainLoop GetMainLoop() => SceneTree.Current;

        /// <summary>Frames the current tree has run.</summary>
        public static ulong GetProcessFrames() => (ulong)(SceneTree.Current?.FrameCount ?? 0);
    }

    public static class DisplayServer
    {
        public enum WindowMode : long
        {
            Windowed = 0,
            Minimized = 1,
            Maximized = 2,
            Fullscreen = 3,
            ExclusiveFullscreen = 4,
        }

        private static WindowMode _mode = WindowMode.Windowed;

        public static string GetName() => "headless";

        /// <summary>
        /// windowId is ignored and the mode is only remembered; no window changes.
        /// </summary>
        public static WindowMode WindowGetMode(int windowId = 0) => _mode;

        public static void WindowSetMode(WindowMode mode, int windowId = 0) => _mode = mode;
    }

    public static class AudioServer
    {
        private sealed class Bus
        {
            public string Name;
            public float VolumeDb;
            public bool Mute;
            public string Send = "";
        }

        private static readonly List<Bus> _buses = new List<Bus> { new Bus { Name = "Master" } };

        public static int BusCount
        {
            get
            {
                lock (_buses)
                    return _buses.Count;
            }
            set
            {
                lock (_buses)
                {
                    while (_buses.Count > Math.Max(1, value))
                        _buses.RemoveAt(_buses.Count - 1);
                    while (_buses.Count < value)
                        _buses.Add(new Bus { Name = FreeName(), Send = "Master" });
                }
            }
        }

        public static void AddBus(int atPosition = -1)
        {
            lock (_buses)
            {
                var bus = new Bus { Name = FreeName(), Send = "Master" };
                if (atPosition < 0 || atPosition >= _buses.Count)
                    _buses.Add(bus);
                else
                    _buses.Insert(Math.Max(1, atPosition), bus);
            }
        }

        public static int GetBusIndex(StringName busName)
        {
            lock (_buses)
                return _buses.FindIndex(b => b.Name == busName);
        }

        public static void SetBusName(int busIdx, string name)
        {
            lock (_buses)
            {
                if (busIdx >= 0 && busIdx < _buses.Count)
                    _buses[busIdx].Name = name;
            }
        }

        public static void SetBusSend(int busIdx, StringName send)
        {
            lock (_buses)
            {
                if (busIdx >= 0 && busIdx < _buses.Count)
                    _buses[busIdx].Send = send;
            }
        }

        public static void SetBusVolumeDb(int busIdx, float volumeDb)
        {
            lock (_buses)
            {
                if (busIdx >= 0 && busIdx < _buses.Count)
                    _buses[busIdx].VolumeDb = volumeDb;
            }
        }

        public static void SetBusMute(int busIdx, bool enable)
        {
            lock (_buses)
            {
                if (busIdx >= 0 && busIdx < _buses.Count)
                    _buses[busIdx].Mute = enable;
            }
        }

        private static string FreeName()
        {
            string name = "New Bus";
            for (int n = 2; _buses.Exists(b => b.Name == name); n++)
                name = "New Bus " + n;
            return name;
        }
    }
}
