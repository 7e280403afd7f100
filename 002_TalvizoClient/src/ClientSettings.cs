using System;
using System.Linq;
using Godot;

namespace Talvizo.Client;

/// <summary>
/// Client-local preferences kept in a config file (<c>user://settings.cfg</c> by default):
/// audio, display, last login name, news state and recently visited worlds.
/// </summary>
public sealed class ClientSettings
{
    public const string DefaultPath = "user://settings.cfg";
    public const string SfxBus = "SFX";
    public const string MusicBus = "Music";

    /// <summary>The allowed map zoom steps; a stored zoom outside them falls back to 1.</summary>
    public static readonly float[] ZoomLevels = { 0.75f, 1.00f, 1.25f, 1.50f, 2.0f, 3.0f, 4.0f };

    public string Path { get; }

    public float MasterVolume { get; set; } = 0.8f;
    public float EffectsVolume { get; set; } = 0.8f;
    public float MusicVolume { get; set; } = 0.6f;
    public bool MusicMuted { get; set; }
    /// <summary>Map-view zoom, one of <see cref="ZoomLevels"/>.</summary>
    public float Zoom { get; set; } = 1f;
    public bool Fullscreen { get; set; }
    public string LastUsername { get; set; }
    /// <summary>Recently visited world addresses.</summary>
    public System.Collections.Generic.IReadOnlyList<string> RecentWorlds { get; private set; } = System.Array.Empty<string>();
    /// <summary>The last news release the player has seen.</summary>
    public string NewsSeen { get; set; }
    /// <summary>The host release tag last learned, remembered across runs.</summary>
    public string KnownVersion { get; set; }

    /// <summary>
    /// Private so instances only come from Load, which always sets Path.
    /// </summary>
    ClientSettings(string path)
    {
        Path = path;
    }

    public static ClientSettings Load(string path)
    {
        var s = new ClientSettings(path);

        var cfg = new ConfigFile();
        // Any load failure, not just a missing file, leaves every default in place.
        if (cfg.Load(path) != Error.Ok)
            return s; // first run — the defaults are the settings

        // A hand-tampered file mustn't reach the audio buses with an absurd value.
        s.MasterVolume = Math.Clamp((float)cfg.GetValue("audio", "master", s.MasterVolume).AsDouble(), 0f, 1f);
        // Each volume is clamped to 0..1, so 1.7 loads as 1 and -0.2 as 0.
        s.EffectsVolume = Math.Clamp((float)cfg.GetValue("audio", "effects", s.EffectsVolume).AsDouble(), 0f, 1f);
        s.MusicVolume = Math.Clamp((float)cfg.GetValue("audio", "music", s.MusicVolume).AsDouble(), 0f, 1f);
        s.MusicMuted = cfg.GetValue("audio", "music_muted", false).AsBool();
        s.Fullscreen = cfg.GetValue("display", "fullscreen", false).AsBool();
        float z = (float)cfg.GetValue("display", "zoom", 1f).AsDouble();
        // Exact float match: a stored 1.3 is not a step and becomes 1, while 1.25 is kept.
        s.Zoom = ZoomLevels.Contains(z) ? z : 1f; // a stepped value, not a freeform slider
        // Blank or whitespace strings load as null, so callers see null rather than "".
        s.LastUsername = NonEmpty(cfg.GetValue("login", "username", "").AsString());
        s.NewsSeen = NonEmpty(cfg.GetValue("news", "seen", "").AsString());
        s.KnownVersion = NonEmpty(cfg.GetValue("news", "version", "").AsString());
        // The stored list is passed through Clean before use.
        s.RecentWorlds = Talvizo.Core.Boot.RecentWorlds.Clean(cfg.GetValue("worlds", "recent", System.Array.Empty<string>()).AsStringArray());
        return s;
    }

    public void Save()
    {
        var cfg = new ConfigFile();
        cfg.SetValue("audio", "master", MasterVolume);
        cfg.SetValue("audio", "effects", EffectsVolume);
        cfg.SetValue("audio", "music", MusicVolume);
        cfg.SetValue("audio", "music_muted", MusicMuted);
        cfg.SetValue("display", "fullscreen", Fullscreen);
        cfg.SetValue("display", "zoom", Zoom);
        // Null strings are written as "" and read back as null by NonEmpty.
        cfg.SetValue("login", "username", LastUsername ?? "");
        cfg.SetValue("news", "seen", NewsSeen ?? "");
        cfg.SetValue("news", "version", KnownVersion ?? "");
        cfg.SetValue("worlds", "recent", RecentWorlds.ToArray());
        // A failed save only warns; the in-memory settings stay as they are.
        if (cfg.Save(Path) != Error.Ok)
            GD.PushWarning($"[client] couldn't save settings to {Path}");
    }

    /// <summary>Record a visited world address in the recent list.</summary>
    public void VisitWorld(string world) => RecentWorlds = Talvizo.Core.Boot.RecentWorlds.Visit(RecentWorlds, world);

    static int Bus(string name)
    {
        // A negative index means the bus does not exist yet.
        int i = AudioServer.GetBusIndex(name);
        if (i >= 0) return i;
        // AddBus appends at the end, so the new bus is at BusCount - 1.
        AudioServer.AddBus();
        i = AudioServer.BusCount - 1;
        AudioServer.SetBusName(i, name);
        // Routed into Master so the master volume and mute also govern it.
        AudioServer.SetBusSend(i, "Master");
        return i;
    }

    /// <summary>Push the volumes onto the audio buses and window mode onto the window.</summary>
    public void Apply()
    {
        int sfx = Bus(SfxBus);
        int musicBus = Bus(MusicBus);

        // The floor of 0.0001 keeps LinearToDb off zero, which would give negative infinity;
        // 0.0001 is -80 dB.
        AudioServer.SetBusVolumeDb(musicBus, Mathf.LinearToDb(Math.Max(MusicVolume, 0.0001f)));
        // Near-zero volume mutes outright rather than relying on a faint level.
        AudioServer.SetBusMute(musicBus, MusicMuted || (MusicVolume <= 0.001f));

        // Bus 0 is the master bus.
        AudioServer.SetBusVolumeDb(0, Mathf.LinearToDb(MasterVolume));
        AudioServer.SetBusMute(0, MasterVolume <= 0.001f);
        AudioServer.SetBusVolumeDb(sfx, Mathf.LinearToDb(EffectsVolume));
        AudioServer.SetBusMute(sfx, EffectsVolume <= 0.001f);

        // A headless run has no window to switch.
        if (DisplayServer.GetName() is not "headless")
        {
            var mode = DisplayServer.WindowGetMode();
            bool isFullscreen = mode is DisplayServer.WindowMode.Fullscreen or DisplayServer.WindowMode.ExclusiveFullscreen;
            // Both fullscreen modes count as fullscreen, so an exclusive window is left alone when
            // Fullscreen is set.
            if (Fullscreen && !isFullscreen)
                DisplayServer.WindowSetMode(DisplayServer.WindowMode.Fullscreen);
            else if (!Fullscreen && isFullscreen)
                DisplayServer.WindowSetMode(DisplayServer.WindowMode.Windowed);
        }
    }

    static string NonEmpty(string s) => string.IsNullOrWhiteSpace(s) ? null : s;
}
