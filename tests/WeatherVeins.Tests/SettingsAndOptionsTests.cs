using Cross_platform.Game;
using Cross_platform.Game.App;
using Cross_platform.Game.Capture;
using Cross_platform.Game.Input;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace Cross_platform.Tests;

public class SettingsAndOptionsTests
{
    [Fact]
    public void CaptureOptions_ParseDefaultsFlagsAndMalformedValues()
    {
        var d = CaptureOptions.Parse(new[] { "--quickplay" });
        Assert.False(d.Enabled);
        Assert.Equal(("captures", 1920, 1080, 180, 24), (d.OutputDir, d.Width, d.Height, d.WarmupFrames, d.SettleFrames));
        Assert.True(d.WantsScene("anything"));

        var o = CaptureOptions.Parse(new[]
        {
            "--capture", "out", "--width", "800", "--height", "600", "--seed", "7", "--warmup", "0",
            "--settle", "3", "--metric-frames", "5", "--max-frames", "99", "--scenes", "a, B", "--scenes", "c",
        });
        Assert.True(o.Enabled);
        Assert.Equal(("out", 800, 600, 7, 0, 3, 5, 99),
            (o.OutputDir, o.Width, o.Height, o.Seed, o.WarmupFrames, o.SettleFrames, o.MetricFrames, o.MaxFrames));
        Assert.True(o.WantsScene("b") && o.WantsScene("A") && o.WantsScene("c"));
        Assert.False(o.WantsScene("d"));

        // A flag right after --capture is not its directory; malformed or out-of-range values keep the defaults.
        var bad = CaptureOptions.Parse(new[] { "--capture", "--width", "-5", "--height", "abc", "--metric-frames", "0" });
        Assert.Equal(("captures", 1920, 1080, 30), (bad.OutputDir, bad.Width, bad.Height, bad.MetricFrames));
    }

    [Fact]
    public void LaunchOptions_LastModeWinsAndValuesAreOptional()
    {
        Assert.Equal(LaunchMode.Menu, LaunchOptions.Parse(["--listen", "--menu"]).Mode);
        var join = LaunchOptions.Parse(["--menu", "--connect", "example.lan:7000"]);
        Assert.Equal((LaunchMode.Connect, "example.lan", 7000), (join.Mode, join.Host, join.Port));
        Assert.Null(join.User);

        // A flag's missing value reads as not given; the next flag is still read as a flag.
        var bare = LaunchOptions.Parse(["--listen", "--user", "--password"]);
        Assert.Equal((LaunchMode.Listen, 9050, "dev", true, false), (bare.Mode, bare.Port, bare.Password, bare.PasswordGiven, bare.UserGiven));
        Assert.False(string.IsNullOrEmpty(bare.User));

        // Capture turns only a menu launch into quick play.
        Assert.Equal(LaunchMode.QuickPlay, LaunchOptions.Parse(["--capture"]).Mode);
        Assert.Equal(LaunchMode.Listen, LaunchOptions.Parse(["--capture", "--listen", "9100"]).Mode);

        var link = LaunchOptions.Parse(["--lag", "120", "--jitter", "x", "--loss", "2.5"]);
        Assert.Equal((120, 0, 0.025f), (link.LagMs, link.JitterMs, link.Loss));
    }

    [Fact]
    public void SettingsStore_LoadSanitizesBrokenFilesAndSavesOnlyChanges()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsStore.FilePath)!);
        Assert.StartsWith(TestEnv.DataHome, SettingsStore.FilePath);

        // A hand-edited file: out-of-range values are clamped, nulls get their defaults back.
        File.WriteAllText(SettingsStore.FilePath,
            """{ "UiScale": 9, "MasterVolume": -1, "ResolutionWidth": 10, "LastJoinAddress": null, "AccountServer": " http://a.example/ " }""");
        SettingsStore.Load();
        var s = SettingsStore.Current;
        Assert.Equal((1.5f, 0f, 640), (s.UiScale, s.MasterVolume, s.ResolutionWidth));
        Assert.Equal("127.0.0.1", s.LastJoinAddress);
        Assert.Equal("http://a.example", s.AccountServer);

        // A broken file falls back to the defaults.
        File.WriteAllText(SettingsStore.FilePath, "{ not json");
        SettingsStore.Load();
        Assert.Equal(new GameSettings().UiScale, SettingsStore.Current.UiScale);

        // Save writes nothing until an Update marks a change; then it writes once.
        File.Delete(SettingsStore.FilePath);
        SettingsStore.Save();
        Assert.False(File.Exists(SettingsStore.FilePath));
        SettingsArea seen = SettingsArea.None;
        void OnChanged(GameSettings _, SettingsArea a) => seen = a;
        SettingsStore.Changed += OnChanged;
        try { SettingsStore.Update(x => x.MusicVolume = 0.25f, SettingsArea.Audio); }
        finally { SettingsStore.Changed -= OnChanged; }
        Assert.Equal(SettingsArea.Audio, seen);
        SettingsStore.Save();
        Assert.Contains("\"MusicVolume\": 0.25", File.ReadAllText(SettingsStore.FilePath));
        File.Delete(SettingsStore.FilePath);
        SettingsStore.Save();
        Assert.False(File.Exists(SettingsStore.FilePath));
    }

    [Fact]
    public void KeyRebinding_SwapsTheTakenKeyAndSurvivesASaveLoadRoundTrip()
    {
        var input = new InputSystem();
        // J opens the quest log by default: binding it to Jump hands Space to the quest log.
        input.SetKey(GameAction.Jump, Keys.J);
        Assert.Equal("J", input.Glyph(GameAction.Jump, InputDevice.KeyboardMouse));
        Assert.Equal("Space", input.Glyph(GameAction.ToggleQuestLog, InputDevice.KeyboardMouse));
        Assert.False(input.Rebindable(GameAction.Quit));
        // Quit's fixed key is not taken, so it cannot end up live in two places.
        input.SetKey(GameAction.Jump, Keys.F10);
        Assert.Equal("J", input.Glyph(GameAction.Jump, InputDevice.KeyboardMouse));

        SettingsStore.Update(x => x.KeyBindings = input.KeyOverrides(), SettingsArea.Other);
        SettingsStore.Save();
        SettingsStore.Load();
        var again = new InputSystem();
        again.ApplyKeyOverrides(SettingsStore.Current.KeyBindings);
        Assert.Equal(input.KeyOverrides(), again.KeyOverrides());
        Assert.Equal("J", again.Glyph(GameAction.Jump, InputDevice.KeyboardMouse));

        // Unknown names in the file are skipped and the rest keep their defaults.
        again.ApplyKeyOverrides(new Dictionary<string, string> { ["NoSuchAction"] = "K", ["Quit"] = "Q" });
        Assert.Empty(again.KeyOverrides());
        File.Delete(SettingsStore.FilePath);
    }
}
