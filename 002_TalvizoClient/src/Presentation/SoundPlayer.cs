using System.Collections.Generic;
using Godot;

namespace Talvizo.Client.Presentation;

/// <summary>
/// Short sound effects for game events. Event-driven on purpose: steps, sway
/// and water do NOT make sounds — that is the rule that keeps the world quiet.
///
/// Voices are pooled (a handful of players round-robined) so a burst of events
/// cannot cut itself off. Pitch is nudged a little each play so a row of the
/// same blip does not sound like a stuck key.
///
/// Sounds are attenuated by DISTANCE from the local player's hearing: a far
/// harvest is quieter than one under your feet, silence once it is
/// FadePixels past the edge of hearing. You are always the loudest thing in
/// your own world. Distance is Euclidean, measured from the nearest edge of
/// the hearing rectangle.
///
/// `Hearing` is null in the console harness and nothing connects to it. No
/// player, no rule, and the harness measures exactly the loudness the listener
/// would hear — which is what the smoke test asserts on.
/// </summary>
public partial class SoundPlayer : Node
{
	/// <summary>
	/// Keys are the ids passed to Play and PlayAt. A key whose file is absent only logs a warning
	/// at startup.
	/// </summary>
	public static readonly IReadOnlyDictionary<string, string> Files =
		new Dictionary<string, string>
		{
			["hit"] = "res://assets/audio/sfx_hit.wav",
			["slap"] = "res://assets/audio/sfx_slap.wav",
			["bell"] = "res://assets/audio/sfx_bell.wav",
			["reveal"] = "res://assets/audio/sfx_reveal.wav",
			["break"] = "res://assets/audio/sfx_break.wav",
			["place"] = "res://assets/audio/sfx_place.wav",
			["pickup"] = "res://assets/audio/sfx_pickup.wav",
			["gems"] = "res://assets/audio/sfx_gems.wav",
			["splice"] = "res://assets/audio/sfx_splice.wav",
			["lock"] = "res://assets/audio/sfx_lock.wav",
			["chat"] = "res://assets/audio/sfx_chat.wav",
			["hurt"] = "res://assets/audio/sfx_hurt.wav",
			["jump"] = "res://assets/audio/sfx_jump.wav",
			["click"] = "res://assets/audio/sfx_click.wav",
			["woosh"] = "res://assets/audio/sfx_woosh.wav",
			["levelup"] = "res://assets/audio/sfx_levelup.wav",
			["ach_bronze"] = "res://assets/audio/sfx_ach_bronze.wav",
			["ach_silver"] = "res://assets/audio/sfx_ach_silver.wav",
			["ach_gold"] = "res://assets/audio/sfx_ach_gold.wav",
			["ach_legend"] = "res://assets/audio/sfx_ach_legend.wav",
			["ach_secret"] = "res://assets/audio/sfx_ach_secret.wav",
			["door_open"] = "res://assets/audio/sfx_door_open.wav",
			["door_close"] = "res://assets/audio/sfx_door_close.wav",
			["join"] = "res://assets/audio/sfx_join.wav",
			["plant"] = "res://assets/audio/sfx_plant.wav",
			["harvest"] = "res://assets/audio/sfx_harvest.wav",
			["death"] = "res://assets/audio/sfx_death.wav",
			["access"] = "res://assets/audio/sfx_access.wav",
			["checkpoint"] = "res://assets/audio/sfx_checkpoint.wav",
			["fish.cast"] = "res://assets/audio/sfx_fish_cast.wav",
			["fish.plop"] = "res://assets/audio/sfx_fish_plop.wav",
			["fish.nibble"] = "res://assets/audio/sfx_fish_nibble.wav",
			["fish.bite"] = "res://assets/audio/sfx_fish_bite.wav",
			["fish.tug"] = "res://assets/audio/sfx_fish_tug.wav",
			["fish.reel"] = "res://assets/audio/sfx_fish_reel.wav",
			["fish.land"] = "res://assets/audio/sfx_fish_land.wav",
			["fish.rare"] = "res://assets/audio/sfx_fish_rare.wav",
			["fish.snap"] = "res://assets/audio/sfx_fish_snap.wav",
			["fish.lost"] = "res://assets/audio/sfx_fish_lost.wav",
			["tackle.open"] = "res://assets/audio/sfx_tackle_open.wav",
		};

	private readonly Dictionary<string, AudioStream> _streams = [];
	private readonly Dictionary<string, ulong> _lastPlayedMs = [];
	private readonly Dictionary<string, int> _played = [];
	private readonly List<AudioStreamPlayer> _voices = [];
	private readonly RandomNumberGenerator _rng = new();
	private int _next;

	private const int Voices = 16;
	// The same sound cannot fire again inside this many milliseconds. Without a
	// gap the world becomes a symphony of clicks: every breath-chime layer was
	// its own playback, so a city at night played the same bell a dozen
	// times at once. A real city has one bell out front, not twelve, and the ear
	// hears a wall of noise rather than one sound.
	private const ulong RepeatGapMs = 45;

	/// <summary>Distance past the edge of hearing, in world pixels, at which a cue goes silent.</summary>
	public const float FadePixels = 128f;

	/// <summary>Quietest attenuation applied before a cue is cut off entirely.</summary>
	private const float SilentDb = -60f;

	/// <summary>Loaded sounds. Proof of work for tests (see the console harness).</summary>
	public int Loaded => _streams.Count;

	/// <summary>Whether a sound is loaded, without blocking.</summary>
	public bool Has(string id) => _streams.ContainsKey(id);

	/// <summary>How many times it has actually played since start.</summary>
	public int PlayCount(string id) => _played.GetValueOrDefault(id);

	/// <summary>
	/// Streams load and voices are created here, so Play before _Ready finds no stream and returns
	/// without playing.
	/// </summary>
	public override void _Ready()
	{
		foreach (var (id, path) in Files)
		{
			// Exists is checked first so a missing file produces one warning instead of a load
			// error. The id is then simply absent, and Play ignores it.
			if (ResourceLoader.Exists(path) && GD.Load<AudioStream>(path) is { } s)
				_streams[id] = s;
			else
				GD.PushWarning($"[sound] missing {path} ({id}); run tools/gen_sfx.py");
		}
		for (int i = 0; i < Voices; i++)
		{
			// Every voice routes through the "SFX" bus, so that bus's volume and effects apply to
			// all cues together.
			var p = new AudioStreamPlayer { Bus = "SFX" };
			AddChild(p);
			_voices.Add(p);
		}
	}

	/// <summary>The player's hearing, in world pixels. Null with nobody.</summary>
	public System.Func<Rect2> Hearing { get; set; }

	/// <summary>PlayAt calls that played nothing because the cue was past hearing.</summary>
	public int TooFarCount { get; private set; }

	/// <summary>
	/// Plays a sound at a point in the world and attenuates it by how far that
	/// point is from the local player, so the world sounds close and small
	/// instead of every sound arriving at full volume from a thousand blocks
	/// away. FadePixels past the edge of hearing the volume drops to silence
	/// and nothing plays. With nobody — the harness, a menu — this is exactly Play().
	/// </summary>
	public void PlayAt(string id, Vector2 where, float volumeDb = 0f,
					   float pitchJitter = 0.08f)
	{
		var hearing = Hearing?.Invoke();
		// With no Hearing callback, volume is passed through unchanged and TooFarCount never
		// moves.
		if (hearing is Rect2 r)
		{
			// Zero while the cue is INSIDE the player's hearing: they're under
			// their own feet, that is the loudest anything can be. From the edge
			// onwards it falls to silence.
			float dx = Mathf.Max(0f, Mathf.Max(r.Position.X - where.X, where.X - r.End.X));
			float dy = Mathf.Max(0f, Mathf.Max(r.Position.Y - where.Y, where.Y - r.End.Y));
			float dist = Mathf.Sqrt(dx * dx + dy * dy);
			// A cue exactly FadePixels away is dropped here rather than played at the floor, so
			// the cutoff is strict at 128.
			if (dist >= FadePixels)
			{
				// This counts every dropped cue, including ids that are not loaded, because the
				// check runs before Play looks the id up.
				TooFarCount++;
				return; // beyond the fade: silence
			}
			// LinearToDb(0) is negative infinity — clamp to a floor instead.
			if (dist > 0f)
				volumeDb += Mathf.Max(SilentDb, Mathf.LinearToDb(1f - dist / FadePixels));
		}
		Play(id, volumeDb, pitchJitter);
	}

	public void Play(string id, float volumeDb = 0f, float pitchJitter = 0.08f)
	{
		if (!_streams.TryGetValue(id, out var stream))
			return;

		// Suppress a sound that just fired (see RepeatGapMs).
		ulong now = Time.GetTicksMsec();
		// The timestamp is only refreshed when a sound actually plays. Suppressed calls therefore
		// do not extend the 45 ms window, and a steady stream still sounds roughly every 45 ms.
		if (_lastPlayedMs.TryGetValue(id, out var last) && now - last < RepeatGapMs)
			return;
		_lastPlayedMs[id] = now;
		// This counts only sounds that got past both the missing-stream and repeat-gap checks, so
		// tests see real playbacks and not requests.
		_played[id] = _played.GetValueOrDefault(id) + 1;

		// Prefer a free voice; with every voice playing, take the next in
		// rotation, which is the one that started longest ago.
		int pick = _next;
		for (int i = 0; i < _voices.Count; i++)
		{
			int v = (_next + i) % _voices.Count;
			if (!_voices[v].Playing)
			{
				pick = v;
				break;
			}
		}
		var p = _voices[pick];
		// The rotation resumes after the voice just used, not after _next. The scan for a free
		// voice then starts at the neighbour that has been idle the longest.
		_next = (pick + 1) % _voices.Count;

		p.Stream = stream;
		p.VolumeDb = volumeDb;
		// Pitch is 1 plus or minus pitchJitter, so the default 0.08 gives a scale between 0.92 and
		// 1.08. PitchScale also changes playback speed, so a higher pitch plays a little shorter.
		p.PitchScale = 1f + _rng.RandfRange(-pitchJitter, pitchJitter);
		p.Play();
	}
}
