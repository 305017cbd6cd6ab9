using Cross_platform.Game.UI.Kit;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Xunit;

namespace Cross_platform.Tests;

/// <summary>Wrapping and fitting, over a monospaced SpriteFont made in memory: every glyph is
/// 10 px wide and lines are 20 px apart, so widths are 10 px a character at scale 1.</summary>
public class UiFontTests
{
    private static UiFont Mono()
    {
        var chars = Enumerable.Range(32, 95).Select(i => (char)i).ToList();
        var box = chars.Select(_ => new Rectangle(0, 0, 10, 20)).ToList();
        var kerning = chars.Select(_ => new Vector3(0, 10, 0)).ToList();
        // Measuring never touches the texture.
        var sprite = new SpriteFont(null!, box, box, chars, 20, 0f, kerning, '?');
        return new UiFont(sprite, 10f, 10f);
    }

    [Fact]
    public void Wrap_KeepsLinesWithinWidth_CutsLongWords_HonoursBreaks()
    {
        var f = Mono();
        Assert.Equal(new[] { "the quick", "brown fox", "jumps" }, f.Wrap("the quick brown fox jumps", 100f, 1f));
        // A word wider than a line is cut; at scale 2 a line holds half as many characters.
        Assert.Equal(new[] { "ab", "abcdefghij", "klmnopqrst", "uvw" }, f.Wrap("ab abcdefghijklmnopqrstuvw", 100f, 1f));
        Assert.Equal(new[] { "abcde", "fgh" }, f.Wrap("abcdefgh", 100f, 2f));
        Assert.Equal(new[] { "one", "", "two" }, f.Wrap("one\n\ntwo", 100f, 1f));
        Assert.Empty(f.Wrap("", 100f, 1f));
        foreach (var line in f.Wrap("Wrap never returns a line wider than the width it was given, even for pneumonoultramicroscopic words.", 73f, 1f))
            Assert.True(f.Measure(line, 1f).X <= 73f, line);
    }

    [Fact]
    public void Fit_KeepsFittingText_ElseLongestPrefixWithEllipsis_ElseEmpty()
    {
        var f = Mono();
        Assert.Equal("hello", f.Fit("hello", 50f, 1f));
        // 80 px hold 8 characters: "hello" plus the ellipsis; the space before the cut is dropped.
        Assert.Equal("hello...", f.Fit("hello world", 80f, 1f));
        Assert.Equal("hel...", f.Fit("hello world", 60f, 1f));
        Assert.Equal("", f.Fit("hello world", 35f, 1f));
        Assert.Equal("", f.Fit("", 35f, 1f));
        Assert.True(f.Measure(f.Fit("hello world", 80f, 0.5f), 0.5f).X <= 80f);
    }
}

/// <summary>A hidden MonoGame game, for a GraphicsDevice (the tests run under Xvfb).</summary>
public sealed class UiGraphicsFixture : IDisposable
{
    public readonly Microsoft.Xna.Framework.Game Game = new();

    public UiGraphicsFixture()
    {
        _ = new GraphicsDeviceManager(Game);
        Game.Content.RootDirectory = Path.Combine(AppContext.BaseDirectory, "Content");
        Game.RunOneFrame();
    }

    public GraphicsDevice Device => Game.GraphicsDevice;
    public void Dispose() => Game.Dispose();
}

/// <summary>One hidden game per test run: MonoGame makes no second GraphicsDevice in a process.</summary>
[CollectionDefinition("Gpu")]
public class GpuCollection : ICollectionFixture<UiGraphicsFixture> { }

[Collection("Gpu")]
public class UiContextTests
{
    private readonly UiGraphicsFixture _fx;
    public UiContextTests(UiGraphicsFixture fx) => _fx = fx;

    /// <summary>A UiContext measured against a render target of the given size.</summary>
    private UiContext Ui(RenderTarget2D rt, float userScale = 1f)
    {
        _fx.Device.SetRenderTarget(rt);
        var ui = new UiContext(_fx.Device) { UserScale = userScale };
        ui.Measure();
        return ui;
    }

    [Fact]
    public void Px_FollowsTheRenderTargetAndUserScale_AndTheLargestPanelStillFits()
    {
        using var hd = new RenderTarget2D(_fx.Device, 1920, 1080);
        using var small = new RenderTarget2D(_fx.Device, 1280, 720);
        try
        {
            var ui = Ui(hd);
            Assert.Equal((new Rectangle(0, 0, 1920, 1080), 100, 2), (ui.Screen, ui.Px(100), ui.FrameK));
            // The window may be another size: Measure reads whatever target is bound now.
            _fx.Device.SetRenderTarget(small);
            ui.Measure();
            Assert.Equal((new Rectangle(0, 0, 1280, 720), 67), (ui.Screen, ui.Px(100)));
            ui.UserScale = 0.75f;
            Assert.Equal(67, ui.Px(100));
            ui.Measure();
            Assert.Equal(50, ui.Px(100));
            Assert.Equal(new Rectangle(390, 260, 500, 200), ui.Centered(1000, 400));
            foreach (var rt in new[] { hd, small })
            {
                // At the largest UI scale the biggest panel (1560x840) stays on the screen.
                var big = Ui(rt, 1.5f);
                Assert.True(big.Px(100) > Ui(rt).Px(100));
                Assert.True(big.Screen.Contains(big.Centered(1560, 840)));
            }
        }
        finally { _fx.Device.SetRenderTarget(null); }
    }

    [Fact]
    public void Tick_AddsUpElapsedTime_NotTotal_AndCapsAHitch()
    {
        var ui = new UiContext(_fx.Device);
        var frame = new GameTime(TimeSpan.Zero, TimeSpan.FromSeconds(1 / 60.0));
        for (int i = 0; i < 30; i++) ui.Tick(frame);
        Assert.Equal(0.5, ui.Time, 3);
        Assert.Equal(1 / 60f, ui.Dt, 5);
        ui.Tick(new GameTime(TimeSpan.FromHours(1), TimeSpan.FromSeconds(2)));
        Assert.Equal(0.1f, ui.Dt, 5);
        Assert.Equal(0.6, ui.Time, 3);
    }

    [Fact]
    public void ClipStack_NestedClipsIntersect_PopRestoresTheOuterClipThenNone()
    {
        using var rt = new RenderTarget2D(_fx.Device, 200, 100);
        Color[] px = new Color[200 * 100];
        try
        {
            var ui = Ui(rt);
            _fx.Device.Clear(Color.Black);
            ui.Begin();
            ui.PushClip(new Rectangle(20, 20, 100, 60));
            ui.PushClip(new Rectangle(60, -10, 300, 300));
            Assert.Equal(new Rectangle(60, 20, 60, 60), _fx.Device.ScissorRectangle);
            ui.Fill(ui.Screen, Color.Red);
            ui.PopClip();
            Assert.Equal(new Rectangle(20, 20, 100, 60), _fx.Device.ScissorRectangle);
            ui.Fill(new Rectangle(0, 0, 200, 40), Color.Lime);
            ui.PopClip();
            ui.Fill(new Rectangle(0, 90, 200, 10), Color.White);
            ui.End();
            _fx.Device.SetRenderTarget(null);
            rt.GetData(px);
        }
        finally { _fx.Device.SetRenderTarget(null); }
        Color At(int x, int y) => px[y * 200 + x];
        Assert.Equal(Color.Red, At(70, 50));      // inside both clips
        Assert.Equal(Color.Lime, At(30, 30));     // outer clip only, after the pop
        Assert.Equal(Color.Lime, At(70, 30));     // the later fill over the red
        Assert.Equal(Color.Black, At(150, 30));   // outside the outer clip
        Assert.Equal(Color.Black, At(10, 10));
        Assert.Equal(Color.White, At(150, 95));   // no clip left
    }

    [Fact]
    public void UiFonts_LoadTheBuiltFacesWithTheUiGlyphs_OrFallBackToMyFont()
    {
        // Without the UI faces every face wraps MyFont, scaled to the face's size.
        string root = Path.Combine(TestEnv.DataHome, "content-myfont-only");
        Directory.CreateDirectory(Path.Combine(root, "Font"));
        File.Copy(Path.Combine(_fx.Game.Content.RootDirectory, "Font", "MyFont.xnb"), Path.Combine(root, "Font", "MyFont.xnb"), true);
        using (var fallback = new ContentManager(_fx.Game.Services, root))
        {
            UiFonts.Load(fallback);
            Assert.False(UiFonts.Loaded);
            var my = fallback.Load<SpriteFont>("Font/MyFont");
            Assert.Equal(my.LineSpacing * 20f / 14f, UiFonts.Body.LineHeight(1f), 3);
            Assert.Equal(my.LineSpacing * 64f / 14f, UiFonts.Huge.LineHeight(1f), 3);
            Assert.Equal(Vector2.Zero, UiFonts.Small.Measure("", 1f));
        }

        UiFonts.Load(_fx.Game.Content);
        Assert.True(UiFonts.Loaded);
        var faces = new[] { UiFonts.Small, UiFonts.Body, UiFonts.Title, UiFonts.Huge, UiFonts.Number };
        foreach (var name in new[] { "UiSmall", "UiBody", "UiTitle", "UiHuge", "UiNumber" })
        {
            var sf = _fx.Game.Content.Load<SpriteFont>("Font/" + name);
            Assert.Equal('?', sf.DefaultCharacter);
            foreach (char c in "A~·—•") Assert.Contains(c, sf.Characters);
        }
        for (int i = 1; i < 4; i++) Assert.True(faces[i].LineHeight(1f) > faces[i - 1].LineHeight(1f));
        // Anything typed into chat measures (as the default character) instead of throwing.
        foreach (var f in faces) Assert.True(f.Measure("名前 é ☃", 1f).X > 0f);
        Assert.Equal(UiFonts.Number.Measure("1111", 1f).X, UiFonts.Number.Measure("1Wi.", 1f).X);
    }
}
