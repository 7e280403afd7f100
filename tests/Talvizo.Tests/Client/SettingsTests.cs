/*
 * Checks the client's two saved files without running a game. ClientSettings must come back
 * through Save and Load as written, and out-of-range or blank values in a hand-edited file are
 * reset. RememberedLogin must give a token only for the exact server URL it was saved with, and
 * none after Forget.
 */
using Talvizo.Client;
using Talvizo.Core.Auth;
using Xunit;

namespace Talvizo.Tests.Client;

[Collection(Game.Name)]
public class SettingsTests
{
    [Fact]
    public void Settings_come_back_as_saved_and_a_tampered_file_is_brought_into_range()
    {
        var path = Path.Combine(Game.NewUserDir(), "settings.cfg");
        var saved = ClientSettings.Load(path);
        saved.MusicVolume = 0.3f;
        saved.Zoom = 1.25f;
        saved.LastUsername = "alice";
        saved.VisitWorld("MYWORLD");
        saved.Save();

        var loaded = ClientSettings.Load(path);
        Assert.Equal(0.3f, loaded.MusicVolume, 3);
        Assert.Equal(1.25f, loaded.Zoom);
        Assert.Equal("alice", loaded.LastUsername);
        Assert.Contains("MYWORLD", loaded.RecentWorlds);

        // The file is written by hand in the same section and key form. The too-large volume and
        // zoom come back as 1, and a username of spaces counts as none.
        File.WriteAllText(path, "[audio]\nmaster=1.7\n\n[display]\nzoom=1.3\n\n[login]\nusername=\"  \"\n");
        var tampered = ClientSettings.Load(path);
        Assert.Equal(1f, tampered.MasterVolume);
        Assert.Equal(1f, tampered.Zoom);
        Assert.Null(tampered.LastUsername);
    }

    [Fact]
    public void A_remembered_login_is_given_only_to_its_own_server_until_forgotten()
    {
        var path = Path.Combine(Game.NewUserDir(), "login.cfg");
        var token = RememberTokens.NewToken();
        RememberedLogin.Save(path, "ws://127.0.0.1:7777", token);

        Assert.Equal(token, RememberedLogin.TokenFor(path, "ws://127.0.0.1:7777"));
        // Only the port differs, and that alone is enough to withhold the token.
        Assert.Null(RememberedLogin.TokenFor(path, "ws://127.0.0.1:7778"));

        RememberedLogin.Forget(path);
        Assert.Null(RememberedLogin.TokenFor(path, "ws://127.0.0.1:7777"));
    }
}
