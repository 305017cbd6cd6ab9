/*
 * Plays catalog cues as capped sound-effect voices with distance falloff and stereo panning around
 * a listener, and hands music cues to a MusicPlayer that crossfades tracks. Update must run each
 * frame to reapply volume and pan as SetListener moves the listener, release finished voices and
 * advance the music fade. Ogg files are decoded once into 16-bit PCM and cached per file and
 * channel mode until Dispose.
 */
using System;
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;

using NVorbis;


namespace Cross_platform.Game.Audio;


public sealed class AudioSystem : IDisposable
{
	/// <summary>
	/// Set by the constructor to the latest instance, and cleared by Dispose only if it still
	/// points at that instance.
	/// </summary>
	public static AudioSystem? Instance { get; private set; }


	public float MasterVolume { get; set; } = 0.8f;
	public float SfxVolume { get; set; } = 0.9f;
	public float UiVolume { get; set; } = 0.7f;
	public float MusicVolume { get => Music.Volume; set => Music.Volume = value; }
	public bool Enabled { get; private set; } = true;

	
	/// <summary>
	/// Holds null for files that failed to decode, so each bad file is tried and logged only once.
	/// </summary>
	readonly Dictionary<string, SoundEffect?> _cache = new(StringComparer.OrdinalIgnoreCase);

	sealed class Voice
	{
		public SoundEffectInstance Instance = null!;
		public float BaseVolume;
		public Vector3? Position;
		public AudioCategory Category;
		public CueDef Cue = null!;
	}

	/// <summary>
	/// Live voices per cue id. Each list is ordered oldest first, which the voice stealing in Start
	/// relies on.
	/// </summary>
	readonly Dictionary<string, List<Voice>> _voices = new(StringComparer.OrdinalIgnoreCase);

	readonly Random _rng = new();
	Vector3 _listenerPos;
	Vector3 _listenerRight = Vector3.UnitX;

	
	public MusicPlayer Music { get; }

	public AudioSystem(bool enabled = true)
	{
		Instance = this;
		Enabled = enabled;
		Music = new MusicPlayer(this);
		// Setting the global master volume doubles as a probe for an audio device; if it throws,
		// sound is disabled for this instance.
		if (Enabled)
			try { SoundEffect.MasterVolume = 1f; } catch (Exception e) { Console.WriteLine("[Audio] no audio device (" + e.Message + "); sound disabled"); Enabled = false; }

		AudioCatalog.ValidateAndLog();
	}

	public void SetListener(Vector3 position, Vector3 forward, Vector3? up = null)
	{
		_listenerPos = position;
		var u = up ?? Vector3.Up;
		var right = Vector3.Cross(forward, u);
		// A forward vector parallel to up gives a near-zero cross product, so the previous right
		// vector is kept rather than normalizing it.
		if (right.LengthSquared() > 1e-6f) _listenerRight = Vector3.Normalize(right);
	}


	public void Play(string cue, float volume = 1f, float pitchOffset = 0f) => Start(cue, null, volume, pitchOffset);

	public void Play(string cue, Vector3 worldPos, float volume = 1f, float pitchOffset = 0f) => Start(cue, worldPos, volume, pitchOffset);

	void Start(string cueId, Vector3? pos, float volume, float pitchOffset)
	{
		if (!Enabled) return;
		if (!AudioCatalog.Cues.TryGetValue(cueId, out var cue)) { Console.WriteLine($"[Audio] unknown cue '{cueId}'"); return; }
		if (cue.Category == AudioCategory.Music) { Music.Play(cueId); return; }
		if (CategoryVolume(cue.Category) <= 0.001f || volume <= 0.001f) return;

		if (pos is { } p && Vector3.Distance(p, _listenerPos) > cue.MaxDistance) return;

		var file = cue.Files[_rng.Next(cue.Files.Length)];
		var se = Load(file);
		if (se == null) return;

		var list = Voices(cueId);
		list.RemoveAll(v => { if (v.Instance.State == SoundState.Stopped) { v.Instance.Dispose(); return true; } return false; });
		// When the cue is still at MaxInstances after finished voices are pruned, the oldest
		// voices are stopped and dropped until one slot is free.
		while (list.Count >= cue.MaxInstances) { list[0].Instance.Stop(); list[0].Instance.Dispose(); list.RemoveAt(0); }

		try
		{
			var inst = se.CreateInstance();
			var v = new Voice { Instance = inst, BaseVolume = cue.Volume * volume, Position = pos, Category = cue.Category, Cue = cue };
			var jitter = cue.PitchJitter > 0 ? ((float)_rng.NextDouble() * 2f - 1f) * cue.PitchJitter : 0f;
			// For arrow_shoot (pitch 0.35, jitter 0.05) the result lands between 0.30 and 0.40.
			// The sum is clamped to the -1..1 range that SoundEffectInstance.Pitch accepts.
			inst.Pitch = Math.Clamp(cue.Pitch + pitchOffset + jitter, -1f, 1f);
			Apply(v);
			inst.Play();
			list.Add(v);
		}
		catch (Exception e) { Console.WriteLine($"[Audio] play '{cueId}' failed: {e.Message}"); }
	}

	List<Voice> Voices(string id) => _voices.TryGetValue(id, out var l) ? l : _voices[id] = new List<Voice>();

	internal float CategoryVolume(AudioCategory c) => MasterVolume * (c switch { AudioCategory.Ui => UiVolume, AudioCategory.Music => Music.Volume, _ => SfxVolume });

	
	void Apply(Voice v)
	{
		float vol = v.BaseVolume * CategoryVolume(v.Category);
		float pan = 0f;
		if (v.Position is { } p)
		{
			var d = p - _listenerPos;
			float dist = d.Length();
			// Falloff is quadratic between MinDistance and MaxDistance. With 3 and 32, a source
			// 17.5 away gives t = 0.5 and a volume factor of 0.25; anything within 3 plays at full
			// volume.
			var t = Math.Clamp((dist - v.Cue.MinDistance) / Math.Max(0.01f, v.Cue.MaxDistance - v.Cue.MinDistance), 0f, 1f);
			vol *= (1f - t) * (1f - t);
			if (dist > 0.01f)
			{
				var flat = new Vector3(d.X, 0, d.Z);
				if (flat.LengthSquared() > 1e-4f)
					pan = Vector3.Dot(Vector3.Normalize(flat), _listenerRight) * Math.Clamp(dist / 4f, 0f, 1f) * 0.85f;
			}
		}

		v.Instance.Volume = Math.Clamp(vol, 0f, 1f);
		v.Instance.Pan = Math.Clamp(pan, -1f, 1f);
	}

	public void Update(float dt)
	{
		if (!Enabled) return;
		foreach (var list in _voices.Values)
			for (int i = list.Count - 1; i >= 0; i--)
			{
				var v = list[i];
				if (v.Instance.State == SoundState.Stopped) { v.Instance.Dispose(); list.RemoveAt(i); }
				else Apply(v);
			}
		Music.Update(dt);
	}

	public void StopAll()
	{
		foreach (var list in _voices.Values)
		{
			foreach (var v in list) { v.Instance.Stop(); v.Instance.Dispose(); }
			list.Clear();
		}
		Music.Stop();
	}

	internal SoundEffect? Load(string relFile, bool keepStereo = false)
	{
		if (!Enabled) return null;
		// Mono and stereo decodes of the same file are cached under separate keys.
		var key = relFile + (keepStereo ? "#st" : "");
		if (_cache.TryGetValue(key, out var se)) return se;
		se = null;
		try { se = DecodeOgg(AudioCatalog.PathOf(relFile), keepStereo); }
		catch (Exception e) { Console.WriteLine($"[Audio] cannot decode {relFile}: {e.Message}"); }
		_cache[key] = se;
		return se;
	}

	public static SoundEffect? DecodeOgg(string path, bool keepStereo)
	{
		using var v = new VorbisReader(path);
		int ch = v.Channels, rate = v.SampleRate;
		var all = new List<float>((int)Math.Max(0, v.TotalSamples * ch));
		var buf = new float[4096 * ch];
		int n;
		while ((n = v.ReadSamples(buf, 0, buf.Length)) > 0)
			for (int i = 0; i < n; i++) all.Add(buf[i]);

		// Stereo output keeps the first two channels. Mono averages all channels, so a frame of
		// 0.4 and 0.2 becomes 0.3.
		int outCh = keepStereo && ch >= 2 ? 2 : 1;
		int frames = all.Count / ch;
		var pcm = new byte[frames * outCh * 2];
		int o = 0;
		for (int f = 0; f < frames; f++)
		{
			if (outCh == 2) { WriteSample(pcm, ref o, all[f * ch]); WriteSample(pcm, ref o, all[f * ch + 1]); }
			else { float sum = 0; for (int c = 0; c < ch; c++) sum += all[f * ch + c]; WriteSample(pcm, ref o, sum / ch); }
		}

		return new SoundEffect(pcm, rate, outCh == 2 ? AudioChannels.Stereo : AudioChannels.Mono);
	}

	/// <summary>
	/// Writes one sample as little-endian signed 16-bit: 0.5 becomes 16383, stored as 0xFF then
	/// 0x3F.
	/// </summary>
	static void WriteSample(byte[] pcm, ref int o, float s)
	{
		short v = (short)Math.Clamp((int)(s * 32767f), short.MinValue, short.MaxValue);
		pcm[o++] = (byte)(v & 0xff);
		pcm[o++] = (byte)((v >> 8) & 0xff);
	}

	public void Dispose()
	{
		StopAll();
		foreach (var se in _cache.Values) se?.Dispose();
		_cache.Clear();
		if (Instance == this) Instance = null;
	}
}



/// <summary>
/// Keeps one current track and at most one fading track. Starting a new track moves the current one
/// to fading, where its volume drops linearly over FadeSeconds before it stops.
/// </summary>
public sealed class MusicPlayer
{
	const float FadeSeconds = 0.8f;

	readonly AudioSystem _audio;
	SoundEffectInstance? _current;
	SoundEffectInstance? _fading;
	float _currentBase, _fadingBase;
	float _fadeT;

	public string? CurrentId { get; private set; }

	float _volume = 0.6f;
	
	internal MusicPlayer(AudioSystem audio) => _audio = audio;

	public float Volume
	{
		get => _volume;
		set { _volume = Math.Clamp(value, 0f, 1f); Refresh(); }
	}

	public void Play(string id, bool loop = false)
	{
		if (!_audio.Enabled) return;
		if (!AudioCatalog.Cues.TryGetValue(id, out var cue) || cue.Files.Length == 0) { Console.WriteLine($"[Audio] unknown music '{id}'"); return; }

		var file = cue.Files[Random.Shared.Next(cue.Files.Length)];
		var se = _audio.Load(file, keepStereo: true);
		if (se == null) return;

		// A track still fading from an earlier switch is cut off at once, so no more than two
		// tracks overlap.
		_fading?.Stop(); _fading?.Dispose();
		_fading = _current;
		_fadingBase = _currentBase;
		_fadeT = 0f;

		try
		{
			_current = se.CreateInstance();
			_current.IsLooped = loop;
			_currentBase = cue.Volume;
			CurrentId = id;
			Refresh();
			_current.Play();
		}
		catch (Exception e) { Console.WriteLine($"[Audio] music '{id}' failed: {e.Message}"); _current = null; }
	}

	public void Stop()
	{
		_current?.Stop(); _current?.Dispose(); _current = null;
		_fading?.Stop(); _fading?.Dispose(); _fading = null;
		CurrentId = null;
	}

	void Refresh()
	{
		float m = _audio.MasterVolume * _volume;
		if (_current is { IsDisposed: false }) _current.Volume = Math.Clamp(_currentBase * m, 0f, 1f);
		// The fading track's volume scales by 1 - _fadeT, so 0.4 seconds into the 0.8-second fade
		// it plays at half its level.
		if (_fading is { IsDisposed: false }) _fading.Volume = Math.Clamp(_fadingBase * m * (1f - _fadeT), 0f, 1f);
	}

	internal void Update(float dt)
	{
		if (_fading != null)
		{
			_fadeT += dt / FadeSeconds;
			if (_fadeT >= 1f) { _fading.Stop(); _fading.Dispose(); _fading = null; }
		}

		
		// A non-looping track that has ended is released and CurrentId is cleared; looped tracks
		// are left alone.
		if (_current is { State: SoundState.Stopped, IsLooped: false })
		{
			_current.Dispose();
			_current = null;
			CurrentId = null;
		}

		Refresh();
	}
}
