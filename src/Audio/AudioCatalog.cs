/*
 * Registers the game's named sound cues at static construction, mapping a case-insensitive id to
 * its files, category, volume, pitch and playback limits. The private helpers build each CueDef,
 * apply per-category defaults and return it, so a registration can override one field inline. File
 * paths are relative to an audio folder under the application's base directory and are resolved by
 * PathOf. Validate and ValidateAndLog check that every listed file exists and opens as an Ogg
 * Vorbis stream, and report each failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Cross_platform.Game.Audio;


/// <summary>
/// One cue. Files are alternatives picked at random on each play. Pitch is a base offset plus up to
/// ±PitchJitter of random variation. MaxInstances caps overlapping voices, and volume falls off
/// between MinDistance and MaxDistance.
/// </summary>
public sealed class CueDef
{
	public string Id = "";
	public AudioCategory Category;
	public string[] Files = [];
	public float Volume = 1f;
	public float Pitch;
	public float PitchJitter = 0.05f;
	public int MaxInstances = 4;
	public float MinDistance = 3f;
	public float MaxDistance = 32f;
}


public static class AudioCatalog
{
	/// <summary>
	/// Case-insensitive, so "UI_CLICK" and "ui_click" find the same cue.
	/// </summary>
	public static readonly Dictionary<string, CueDef> Cues = new(StringComparer.OrdinalIgnoreCase);

	public static string Root => Path.Combine(AppContext.BaseDirectory, "Assets", "Kenney", "Audio");


	static AudioCatalog()
	{
		
		Ui("ui_hover", 0.35f, "interface-sounds/tick_001.ogg", "interface-sounds/tick_002.ogg");
		Ui("ui_click", 0.70f, "interface-sounds/click_002.ogg", "interface-sounds/click_003.ogg");
		Ui("ui_back", 0.60f, "interface-sounds/back_001.ogg", "interface-sounds/back_002.ogg");
		Ui("ui_open", 0.55f, "interface-sounds/open_001.ogg", "interface-sounds/open_002.ogg");
		Ui("ui_error", 0.60f, "interface-sounds/error_004.ogg", "interface-sounds/error_006.ogg");
		Ui("ui_type", 0.25f, "interface-sounds/tick_004.ogg");
		Ui("ui_confirm", 0.60f, "interface-sounds/confirmation_001.ogg", "interface-sounds/confirmation_002.ogg");

		Sfx("swing", 0.70f, 0.0f, "rpg-audio/knifeSlice.ogg", "rpg-audio/knifeSlice2.ogg");
		Sfx("swing_heavy", 0.80f, -0.25f, "rpg-audio/drawKnife1.ogg", "rpg-audio/drawKnife2.ogg", "rpg-audio/drawKnife3.ogg");
		Sfx("hit_flesh", 0.80f, 0.0f, N("impact-sounds/impactPunch_medium_{0:000}.ogg", 5));
		Sfx("hit_metal", 0.70f, 0.0f, N("impact-sounds/impactMetal_medium_{0:000}.ogg", 5));
		Sfx("hit_wood", 0.70f, 0.0f, N("impact-sounds/impactWood_medium_{0:000}.ogg", 5));
		Sfx("arrow_shoot", 0.60f, 0.35f, "rpg-audio/beltHandle1.ogg", "rpg-audio/beltHandle2.ogg");
		Sfx("cast_arcane", 0.60f, 0.2f, N("interface-sounds/maximize_{0:000}.ogg", 4, start: 1));
		Sfx("cast_fire", 0.80f, -0.30f, N("impact-sounds/impactSoft_heavy_{0:000}.ogg", 5));
		Sfx("cast_frost", 0.60f, 0.10f, N("impact-sounds/impactGlass_light_{0:000}.ogg", 5));
		// The returned CueDef is adjusted in place, so the explosion stays audible out to 48 units
		// instead of the default 32.
		Sfx("explosion", 1.00f, -0.6f, N("impact-sounds/impactPunch_heavy_{0:000}.ogg", 5)).MaxDistance = 48f;
		Sfx("blink", 0.60f, 0f, N("interface-sounds/glitch_{0:000}.ogg", 4, start: 1));

		Sfx("jump", 0.40f, 0f, "rpg-audio/cloth1.ogg", "rpg-audio/cloth2.ogg", "rpg-audio/cloth3.ogg", "rpg-audio/cloth4.ogg");
		Sfx("land", 0.50f, -0.1f, N("impact-sounds/impactSoft_medium_{0:000}.ogg", 5));
		Sfx("footstep_grass", 0.35f, 0f, N("impact-sounds/footstep_grass_{0:000}.ogg", 5)).MaxInstances = 6;
		Sfx("footstep_stone", 0.35f, 0f, N("impact-sounds/footstep_concrete_{0:000}.ogg", 5)).MaxInstances = 6;
		Sfx("footstep_wood", 0.35f, 0f, N("impact-sounds/footstep_wood_{0:000}.ogg", 5)).MaxInstances = 6;

		Sfx("potion", 0.60f, 0.20f, N("interface-sounds/glass_{0:000}.ogg", 3, start: 1));
		Sfx("coin", 0.60f, 0.0f, "rpg-audio/handleCoins.ogg", "rpg-audio/handleCoins2.ogg");
		Sfx("death", 0.90f, -0.5f, N("impact-sounds/impactPunch_heavy_{0:000}.ogg", 5));
		Sfx("monster_growl", 0.70f, -0.7f, "rpg-audio/creak1.ogg", "rpg-audio/creak2.ogg", "rpg-audio/creak3.ogg");
		Sfx("door", 0.60f, 0.0f, "rpg-audio/doorOpen_1.ogg", "rpg-audio/doorOpen_2.ogg");
		Sfx("chest", 0.60f, 0.0f, "rpg-audio/metalLatch.ogg");
		Sfx("loot", 0.60f, 0.10f, "rpg-audio/handleSmallLeather.ogg", "rpg-audio/handleSmallLeather2.ogg", "rpg-audio/clothBelt.ogg");

		Music("level_up", 0.8f, "music-jingles/jingles_PIZZI00.ogg");
		Music("menu", 0.6f, "music-jingles/jingles_PIZZI07.ogg");
		Music("victory", 0.8f, "music-jingles/jingles_STEEL00.ogg");
		Music("defeat", 0.8f, "music-jingles/jingles_PIZZI03.ogg");

		Cues["level_up"].MaxInstances = 1;
	}

	/// <summary>
	/// Builds numbered file names from a format: N("a_{0:000}.ogg", 3) gives a_000.ogg, a_001.ogg
	/// and a_002.ogg, and start: 1 shifts them to a_001 through a_003.
	/// </summary>
	static string[] N(string fmt, int count, int start = 0)
	{
		var a = new string[count];
		for (int i = 0; i < count; i++) a[i] = string.Format(fmt, start + i);
		return a;
	}

	/// <summary>
	/// Registering an id again replaces the earlier cue. Sfx keeps the CueDef defaults of 0.05
	/// jitter and 4 instances, Ui gets 0.03 jitter and 2 instances, and Music gets no jitter.
	/// </summary>
	static CueDef Add(string id, AudioCategory cat, float vol, float pitch, string[] files)
	{
		var c = new CueDef { Id = id, Category = cat, Volume = vol, Pitch = pitch, Files = files };
		if (cat != AudioCategory.Sfx) c.PitchJitter = cat == AudioCategory.Ui ? 0.03f : 0f;
		if (cat == AudioCategory.Ui) c.MaxInstances = 2;
		Cues[id] = c;
		return c;
	}
	static CueDef Ui(string id, float vol, params string[] f) => Add(id, AudioCategory.Ui, vol, 0f, f);
	static CueDef Sfx(string id, float vol, float pitch, params string[] f) => Add(id, AudioCategory.Sfx, vol, pitch, f);
	static CueDef Music(string id, float vol, params string[] f) => Add(id, AudioCategory.Music, vol, 0f, f);

	public static string PathOf(string relFile) => Path.Combine(Root, relFile);

	
	/// <summary>
	/// Returns one line per problem: a cue with no files, a missing file, a stream with no channels
	/// or a sample rate under 8000, or the exception message from a file that fails to open. An
	/// empty list means every file passed.
	/// </summary>
	public static List<string> Validate()
	{
		var missing = new List<string>();
		foreach (var c in Cues.Values)
		{
			if (c.Files.Length == 0) missing.Add($"{c.Id}: (no files)");
			foreach (var f in c.Files)
			{
				var p = PathOf(f);
				if (!File.Exists(p)) { missing.Add($"{c.Id}: {f}"); continue; }
				try { using var v = new NVorbis.VorbisReader(p); if (v.Channels < 1 || v.SampleRate < 8000) missing.Add($"{c.Id}: {f} (bad stream)"); }
				catch (Exception e) { missing.Add($"{c.Id}: {f} ({e.Message})"); }
			}
		}
		return missing;
	}

	public static bool ValidateAndLog()
	{
		var miss = Validate();
		// Counts file references, not distinct files: explosion and death list the same five
		// impactPunch_heavy files, so those count ten.
		int n = Cues.Values.Sum(c => c.Files.Length);
		if (miss.Count == 0) { Console.WriteLine($"[Audio] catalog OK: {Cues.Count} cues, {n} files"); return true; }
		Console.WriteLine($"[Audio] catalog FAILED: {miss.Count} missing file(s):");
		foreach (var m in miss) Console.WriteLine("  - " + m);
		return false;
	}
}
