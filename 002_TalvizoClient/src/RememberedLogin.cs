using Godot;
using Talvizo.Core.Auth;

namespace Talvizo.Client;

/// <summary>
/// The "Remember me" token. Lives on the player's own machine and is only ever offered back to
/// the server it was given for — a token is useless against anyone else, and a login screen
/// pre-filled with another server's name would be quietly logging people into the wrong place.
/// </summary>
public static class RememberedLogin
{
    public const string DefaultPath = "user://login.cfg";

    /// <summary>The stored token, but only for this server; null otherwise.</summary>
    public static string? TokenFor(string path, string serverUrl)
    {
        var cfg = new ConfigFile();
        // A missing or unreadable file just means no token is remembered.
        if (cfg.Load(path) != Error.Ok)
        {
            return null;
        }
        string server = cfg.GetValue("remember", "server", "").AsString();
        string token = cfg.GetValue("remember", "token", "").AsString();
        // The token is given back only when the stored server matches exactly and the token passes
        // the format check.
        return server == serverUrl && RememberTokens.LooksValid(token) ? token : null;
    }

    public static void Save(string path, string serverUrl, string token)
    {
        var cfg = new ConfigFile();
        cfg.SetValue("remember", "server", serverUrl);
        cfg.SetValue("remember", "token", token);
        // A failed save is only warned about; the login itself goes on.
        if (cfg.Save(path) != Error.Ok)
        {
            GD.PushWarning($"[client] couldn't save the remembered login");
        }
    }

    public static void Forget(string path)
    {
        if (FileAccess.FileExists(path))
        {
            DirAccess.RemoveAbsolute(ProjectSettings.GlobalizePath(path));
        }
    }
}
