/*
 * Plays one looping menu track through a Godot AudioStreamPlayer on the "Music" bus, with a mute
 * toggle shown while menu music is on. _Ready builds the player and button, so it must run before
 * PlayMenu, FadeInOver or StopMenu. Every fade uses the single _fade tween, which is killed before
 * a new one starts so only one tween drives volume_db at a time. The toggle flips, applies and
 * saves the muted setting, then relabels itself.
 */
using Godot;
using Talvizo.Client.Ui;

namespace Talvizo.Client.Presentation;

/// <summary>
/// Background music player for the menu, with an on-screen music toggle.
/// </summary>
public partial class MusicPlayer : CanvasLayer
{
    public const string MenuTrack = "res://assets/audio/music_menu.wav";
    private const float FadeSeconds = 0.8f;
    /// <summary>
    /// Starting volume for any fade-in and end point of the fade-out before stopping.
    /// </summary>
    private const float QuietDb = -40f;

    private readonly ClientSettings _settings;
    private AudioStreamPlayer _player;
    private Button _toggle;
    private Tween _fade;

    public MusicPlayer(ClientSettings settings) => _settings = settings;

    public bool MenuPlaying { get; private set; }
    /// <summary>Track loaded OK (exists and decodes).</summary>
    public bool Loaded => _player.Stream is not null;
    /// <summary>Stream reports it will loop.</summary>
    public bool Loops => _player.Stream is AudioStreamWav wav && wav.LoopMode == AudioStreamWav.LoopModeEnum.Forward;
    /// <summary>Player is actively playing (after Play() — not just "stream loaded").</summary>
    public bool Audible => _player.Playing;
    /// <summary>Playback head, seconds.</summary>
    public float PlaybackSeconds => _player.GetPlaybackPosition();
    public float VolumeDb => _player.VolumeDb;

    public override void _Ready()
    {
        Layer = 50;
        _player = new AudioStreamPlayer
        {
            Bus = "Music",
            VolumeDb = QuietDb,
        };
        var track = ResourceLoader.Load<AudioStreamWav>(MenuTrack,
            cacheMode: ResourceLoader.CacheMode.Reuse);
        if (track is not null)
        {
            track.LoopMode = AudioStreamWav.LoopModeEnum.Forward;
            track.LoopBegin = 0;
            // LoopEnd is in sample frames, so seconds times mix rate; 30 s at 44100 Hz gives
            // 1,323,000, with the cast dropping any fraction.
            track.LoopEnd = (int)(track.GetLength() * track.MixRate);
            _player.Stream = track;
        }
        AddChild(_player);

        // A toggle in the bottom-right corner.
        _toggle = new Button
        {
            FocusMode = Control.FocusModeEnum.None,
            Visible = false,
            TooltipText = "Music on or off",
        };
        _toggle.AddThemeFontSizeOverride("font_size", 14);
        _toggle.Pressed += () =>
        {
            _settings.MusicMuted = !_settings.MusicMuted;
            _settings.Apply();
            _settings.Save();
            RefreshToggle();
        };
        var layer = new Control
        {
            MouseFilter = Control.MouseFilterEnum.Ignore,
            Theme = UiTheme.Get(),
        };
        layer.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        AddChild(layer);
        layer.AddChild(_toggle);
        _toggle.SetAnchorsAndOffsetsPreset(
            Control.LayoutPreset.BottomRight, Control.LayoutPresetMode.Minsize, 10);
        RefreshToggle();
    }

    private void RefreshToggle() => _toggle.Text = _settings.MusicMuted ? "♪ off" : "♪ on";

    public void PlayMenu()
    {
        MenuPlaying = true;
        FadingIn = false;
        _toggle.Visible = true;
        // A track that failed to load leaves Stream null; the toggle still appears, but nothing
        // plays.
        if (_player.Stream is null) return;
        // Playing from the start only when stopped lets a running fade-in carry on; FadeTo then
        // replaces its tween with a 0.8 s fade to 0 dB.
        if (!_player.Playing) _player.Play(0f);
        FadeTo(0f, stop: false);
    }

    /// <summary>
    /// Start the track and fade it in.
    /// A no-op while the menu music is playing.
    /// </summary>
    public void FadeInOver(float seconds)
    {
        if (_player.Stream is null || MenuPlaying) return;
        _fade?.Kill();
        _player.VolumeDb = QuietDb;
        _player.Play(0f);
        FadingIn = true;
        _fade = CreateTween();
        // The duration is at least one second, so 0.5 becomes 1.
        _fade.TweenProperty(_player, "volume_db", 0f, Mathf.Max(1f, seconds));
    }

    public bool FadingIn { get; private set; }

    public void StopMenu()
    {
        MenuPlaying = false;
        FadingIn = false;
        _toggle.Visible = false;
        // If PlayMenu runs before this fade ends, FadeTo kills the tween, so the queued Stop never
        // fires.
        if (_player.Playing) FadeTo(QuietDb, stop: true);
    }

    private void FadeTo(float db, bool stop = false)
    {
        _fade?.Kill();
        _fade = CreateTween();
        _fade.TweenProperty(_player, "volume_db", db, FadeSeconds);
        if (stop)
        {
            _fade.TweenCallback(Callable.From(() => _player.Stop()));
        }
    }
}
