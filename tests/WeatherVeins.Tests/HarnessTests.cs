using System.Text.Json;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Xunit;

namespace Cross_platform.Tests;

/// <summary>The program's own harnesses, each run as the README says, on the built game.</summary>
[Collection("Gpu")]
public sealed class HarnessTests : IDisposable
{
    private readonly GraphicsDevice _gd;
    private readonly string _out = Directory.CreateTempSubdirectory("wv-harness-").FullName;

    public HarnessTests(UiGraphicsFixture gpu) => _gd = gpu.Device;

    public void Dispose() => Directory.Delete(_out, true);

    /// <summary>True when the PNG at <paramref name="path"/> holds more than one colour.</summary>
    private bool HasDetail(string path)
    {
        using var tex = Texture2D.FromFile(_gd, path);
        var px = new Color[tex.Width * tex.Height];
        tex.GetData(px);
        return px.Any(c => c != px[0]);
    }

    [Fact]
    public void FlowTest_PassesAndExitsZero()
    {
        var (code, output) = GameRun.Run(["--flow-test"], 300);
        Assert.True(code == 0, output);
        Assert.Contains("[FlowTest] PASS", output);
    }

    [Fact]
    public void UiShots_WriteTheSixteenScreens_NoneOfOneColour()
    {
        string[] names =
        [
            "01_main_menu", "02_multiplayer", "02b_online", "03_settings_video", "04_settings_audio",
            "05_settings_gameplay", "06_settings_controls", "07_credits", "08_character_select",
            "09_character_create", "09b_character_create_mystic", "10_loading", "11_dialog_disconnected",
            "12_dialog_confirm", "13_pause_menu", "14_pause_settings", "15_chat_open", "16_chat_closed",
        ];
        var (code, output) = GameRun.Run(["--ui-shots", _out, "--ui-shots-size", "640x360"], 180);
        Assert.True(code == 0, output);
        foreach (var name in names)
        {
            string png = Path.Combine(_out, name + ".png");
            Assert.True(File.Exists(png), $"{name} missing:\n{output}");
            Assert.True(HasDetail(png), $"{name} is one colour");
        }
    }

    [Fact]
    public void Capture_OfTwoScenes_WritesTheirShotsAndMetrics()
    {
        var (code, output) = GameRun.Run(["--capture", _out, "--scenes", "zone_spawn,world_map",
            "--width", "320", "--height", "180", "--warmup", "10", "--settle", "4", "--metric-frames", "4"], 240);
        Assert.True(code == 0, output);
        Assert.Contains("[Capture] Run complete.", output);
        using var metrics = JsonDocument.Parse(File.ReadAllText(Path.Combine(_out, "metrics.json")));
        Assert.Equal("320x180", metrics.RootElement.GetProperty("resolution").GetString());
        var scenes = metrics.RootElement.GetProperty("scenes").EnumerateArray()
            .Select(s => s.GetProperty("id").GetString() + ":" + s.GetProperty("png").GetString());
        Assert.Equal("zone_spawn:zone_spawn.png world_map:world_map.png", string.Join(" ", scenes));
        foreach (var png in new[] { "zone_spawn.png", "world_map.png" })
            Assert.True(HasDetail(Path.Combine(_out, png)), $"{png} is one colour");
    }
}
