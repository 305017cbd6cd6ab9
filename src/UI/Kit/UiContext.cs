using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Cross_platform.Game.UI.Kit;

/// <summary>
/// What every screen draws through: the sprite batch, the skin, the input, the frame clock and
/// the scale from design pixels (a 1920x1080 canvas) to the current viewport, plus the drawing
/// primitives built on them. One instance is shared by the menu and in-game screen stacks.
///
/// Per frame: Tick, then the screens' Update (which lays out against the last Measure and may
/// request a tooltip); then Measure, Begin, the screens' Draw, DrawTooltip, End. Colours are
/// premultiplied, as are the skin's textures.
/// </summary>
public sealed class UiContext
{
    private const float DesignWidth = 1920f, DesignHeight = 1080f;
    // The largest panel (1560x840 design px) plus a margin: Scale never grows past the point
    // where this no longer fits the screen, whatever UserScale asks for.
    private const float FitWidth = 1600f, FitHeight = 880f;
    // A hitch longer than this advances animations by this much only.
    private const float MaxDt = 0.1f;

    private readonly RasterizerState _plain = RasterizerState.CullCounterClockwise;
    private readonly RasterizerState _scissor = new() { CullMode = CullMode.CullCounterClockwiseFace, ScissorTestEnable = true };
    // Premultiplied additive: colour and alpha add one to one.
    private readonly BlendState _additive = new()
    {
        ColorSourceBlend = Blend.One, AlphaSourceBlend = Blend.One,
        ColorDestinationBlend = Blend.One, AlphaDestinationBlend = Blend.One,
    };
    private readonly Stack<Rectangle> _clips = new();
    private bool _open;
    private string? _tip;
    private Rectangle _tipAnchor;

    public UiContext(GraphicsDevice gd)
    {
        Sb = new SpriteBatch(gd);
        Skin = new Skin(gd);
        Input = new UiInput();
        // Screens lay out in Update, which can come before the first Draw.
        Measure();
    }

    /// <summary>The one batch everything draws into; open only between Begin and End.</summary>
    public SpriteBatch Sb { get; }
    public Skin Skin { get; }
    public UiInput Input { get; }

    /// <summary>Where Play sends its cues; null plays nothing.</summary>
    public Action<string>? Sound { get; set; }
    public void Play(string cue) => Sound?.Invoke(cue);

    /// <summary>The player's UI size setting; it multiplies Scale from the next Measure.</summary>
    public float UserScale { get; set; } = 1f;

    /// <summary>Seconds since the last Tick, capped at 0.1.</summary>
    public float Dt { get; private set; }
    /// <summary>Seconds of Dt added up since start.</summary>
    public double Time { get; private set; }

    /// <summary>
    /// Advances the clock by the frame's elapsed time (never the total, which scripted frames
    /// leave at zero) and drops last frame's tooltip request.
    /// </summary>
    public void Tick(GameTime gt)
    {
        Dt = MathF.Min((float)gt.ElapsedGameTime.TotalSeconds, MaxDt);
        Time += Dt;
        _tip = null;
    }

    /// <summary>The viewport as of the last Measure, at (0, 0).</summary>
    public Rectangle Screen { get; private set; }
    /// <summary>Screen pixels per design pixel.</summary>
    public float Scale { get; private set; }
    /// <summary>Whole upscale factor for nine-slice frames, at least 1.</summary>
    public int FrameK { get; private set; }

    /// <summary>
    /// Re-reads the current viewport, which follows the render target, so a shot into a target
    /// of another size lays out for that size.
    /// </summary>
    public void Measure()
    {
        var vp = Sb.GraphicsDevice.Viewport;
        Screen = new Rectangle(0, 0, vp.Width, vp.Height);
        float fit = MathF.Min(vp.Width / DesignWidth, vp.Height / DesignHeight);
        Scale = MathF.Min(fit * UserScale, MathF.Min(vp.Width / FitWidth, vp.Height / FitHeight));
        FrameK = Math.Max(1, (int)MathF.Round(2f * Scale));
    }

    /// <summary>Design pixels to screen pixels.</summary>
    public int Px(float designPx) => (int)MathF.Round(designPx * Scale);

    /// <summary>A w x h (design px) rectangle centred on the screen, moved by dx, dy.</summary>
    public Rectangle Centered(float w, float h, float dx = 0f, float dy = 0f)
    {
        int pw = Px(w), ph = Px(h);
        return new Rectangle(Screen.X + (Screen.Width - pw) / 2 + Px(dx), Screen.Y + (Screen.Height - ph) / 2 + Px(dy), pw, ph);
    }

    /// <summary>Size of the text in screen pixels at the current scale.</summary>
    public Vector2 Measure(UiFont font, string text) => font.Measure(text, Scale);

    // ---- batch and state -------------------------------------------------------------------

    /// <summary>
    /// Opens the batch with every state set (a 3D pass may have run in between), clipped when
    /// the clip stack is not empty.
    /// </summary>
    public void Begin()
    {
        bool clipped = _clips.Count > 0;
        if (clipped) Sb.GraphicsDevice.ScissorRectangle = _clips.Peek();
        Sb.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearClamp,
            DepthStencilState.None, clipped ? _scissor : _plain);
        _open = true;
    }

    public void End()
    {
        Sb.End();
        _open = false;
    }

    /// <summary>
    /// Runs draw in an additive batch, inside or outside an open batch; an open batch is flushed
    /// first and reopened after.
    /// </summary>
    public void Additive(Action draw)
    {
        bool wasOpen = _open;
        if (wasOpen) End();
        Sb.Begin(SpriteSortMode.Deferred, _additive, SamplerState.LinearClamp, DepthStencilState.None,
            _clips.Count > 0 ? _scissor : _plain);
        _open = true;
        draw();
        End();
        if (wasOpen) Begin();
    }

    /// <summary>Clips drawing to r, within any clip already pushed and the screen.</summary>
    public void PushClip(Rectangle r)
    {
        var clip = Rectangle.Intersect(r, _clips.Count > 0 ? _clips.Peek() : Screen);
        bool open = _open;
        if (open) End();
        _clips.Push(clip);
        Sb.GraphicsDevice.ScissorRectangle = clip;
        if (open) Begin();
    }

    /// <summary>Back to the clip before the last PushClip, or to none.</summary>
    public void PopClip()
    {
        bool open = _open;
        if (open) End();
        _clips.Pop();
        Sb.GraphicsDevice.ScissorRectangle = _clips.Count > 0 ? _clips.Peek() : Screen;
        if (open) Begin();
    }

    // ---- primitives --------------------------------------------------------------------------

    public void Fill(Rectangle r, Color c) => Sb.Draw(Skin.Pixel, r, c);

    /// <summary>A border of the given thickness (screen px) inside r.</summary>
    public void Outline(Rectangle r, Color c, int thickness)
    {
        int t = thickness;
        Fill(new Rectangle(r.X, r.Y, r.Width, t), c);
        Fill(new Rectangle(r.X, r.Bottom - t, r.Width, t), c);
        // The sides leave out the corners, so a translucent colour is not doubled there.
        Fill(new Rectangle(r.X, r.Y + t, t, r.Height - 2 * t), c);
        Fill(new Rectangle(r.Right - t, r.Y + t, t, r.Height - 2 * t), c);
    }

    /// <summary>Vertical gradient: the premultiplied ramp over a bottom-coloured fill lerps exactly.</summary>
    public void Gradient(Rectangle r, Color top, Color bottom)
    {
        Fill(r, bottom);
        Sb.Draw(Skin.GradientV, r, top);
    }

    public void Glow(Vector2 center, float radius, Color c)
        => Sb.Draw(Skin.Glow, new Rectangle((int)(center.X - radius), (int)(center.Y - radius), (int)(2 * radius), (int)(2 * radius)), c);

    /// <summary>The texture fitted into r keeping its aspect, centred; nothing for a missing one.</summary>
    public void Icon(Texture2D? tex, Rectangle r, Color c)
    {
        if (tex == null) return;
        float k = MathF.Min(r.Width / (float)tex.Width, r.Height / (float)tex.Height);
        int w = (int)(tex.Width * k), h = (int)(tex.Height * k);
        Sb.Draw(tex, new Rectangle(r.Center.X - w / 2, r.Center.Y - h / 2, w, h), c);
    }

    /// <summary>
    /// A nine-slice body; a missing texture comes back as the 1x1 pixel, which nine-slicing
    /// would turn into a slab, so it becomes a plain fill.
    /// </summary>
    private void Nine(Texture2D tex, Rectangle r, Color c)
    {
        if (ReferenceEquals(tex, Skin.Pixel)) Fill(r, c);
        else Skin.DrawNine(Sb, tex, r, Skin.FrameMargin, FrameK, c);
    }

    /// <summary>The border of a frame style only; a plain outline when its texture is missing.</summary>
    public void Frame(Rectangle r, FrameStyle style, Color c)
    {
        var tex = Skin.Frame(style);
        if (ReferenceEquals(tex, Skin.Pixel)) Outline(r, c, FrameK);
        else Skin.DrawNine(Sb, tex, r, Skin.FrameMargin, FrameK, c, drawCenter: false);
    }

    /// <summary>A framed panel: dark body, a sheen towards the top, then the frame.</summary>
    public void Panel(Rectangle r, float alpha = 1f, FrameStyle style = FrameStyle.Panel, Color? frame = null)
    {
        Nine(Skin.Fill(style), r, UiTheme.PanelBottom * alpha);
        var inner = r;
        inner.Inflate(-2 * FrameK, -2 * FrameK);
        Sb.Draw(Skin.GradientV, inner, UiTheme.PanelTop * alpha);
        Frame(r, style, frame ?? UiTheme.Frame);
    }

    /// <summary>A recessed well (text boxes, lists, chat entry).</summary>
    public void Inset(Rectangle r, Color frame, float alpha = 1f)
    {
        Nine(Skin.Fill(FrameStyle.Inset), r, UiTheme.PanelInset * alpha);
        Frame(r, FrameStyle.Inset, frame);
    }

    /// <summary>A horizontal ornament centred on centerX with its top at y; a thin line without the art.</summary>
    public void Divider(int centerX, int y, int width, Color c)
    {
        var tex = Skin.DividerFade;
        if (tex == null)
        {
            Fill(new Rectangle(centerX - width / 2, y, width, Math.Max(1, Px(2))), c);
            return;
        }
        Sb.Draw(tex, new Rectangle(centerX - width / 2, y, width, tex.Height * FrameK), c);
    }

    // ---- text --------------------------------------------------------------------------------

    private float AlignX(float left, float width, float textWidth, Align align) => align switch
    {
        Align.Center => left + (width - textWidth) / 2f,
        Align.Right => left + width - textWidth,
        _ => left,
    };

    /// <summary>
    /// One line with the top of the line at pos.Y; pos.X is its left edge, centre or right edge
    /// by align.
    /// </summary>
    public void Text(UiFont font, string text, Vector2 pos, Color color, Align align = Align.Left, bool shadow = false)
    {
        if (string.IsNullOrEmpty(text)) return;
        if (align != Align.Left) pos.X = AlignX(pos.X, 0f, font.Measure(text, Scale).X, align);
        font.Draw(Sb, text, pos, color, Scale, shadow);
    }

    /// <summary>
    /// Text placed in a rectangle: aligned across it with pad on the aligned side, centred down
    /// it on the line height (middle) or at its top. wrap breaks it into lines to the padded
    /// width; clip shortens one line with an ellipsis; bold draws it twice a pixel apart.
    /// </summary>
    public void TextIn(UiFont font, string text, Rectangle r, Color? color = null, Align align = Align.Left,
        int pad = 0, bool wrap = false, bool middle = true, bool clip = false, bool bold = false)
    {
        if (string.IsNullOrEmpty(text)) return;
        var col = color ?? UiTheme.Text;
        float width = r.Width - 2 * pad;
        IReadOnlyList<string> lines = wrap ? font.Wrap(text, width, Scale)
            : new[] { clip ? font.Fit(text, width, Scale) : text };
        float lh = font.LineHeight(Scale);
        float y = middle ? r.Y + (r.Height - lh * lines.Count) / 2f : r.Y;
        int boldShift = Math.Max(1, Px(1));
        foreach (var line in lines)
        {
            float x = AlignX(r.X + pad, width, font.Measure(line, Scale).X, align);
            font.Draw(Sb, line, new Vector2(x, y), col, Scale, false);
            if (bold) font.Draw(Sb, line, new Vector2(x + boldShift, y), col, Scale, false);
            y += lh;
        }
    }

    /// <summary>
    /// Word-wrapped text at pos, aligned within width, one line every lineSpacing line heights.
    /// Returns the block's height in screen pixels.
    /// </summary>
    public float Paragraph(UiFont font, string text, Vector2 pos, float width, Color color, float lineSpacing = 1.15f, Align align = Align.Left)
    {
        var lines = font.Wrap(text, width, Scale);
        float step = font.LineHeight(Scale) * lineSpacing;
        for (int i = 0; i < lines.Count; i++)
        {
            float x = AlignX(pos.X, width, font.Measure(lines[i], Scale).X, align);
            font.Draw(Sb, lines[i], new Vector2(x, pos.Y + i * step), color, Scale, false);
        }
        return lines.Count * step;
    }

    // ---- tooltip -----------------------------------------------------------------------------

    /// <summary>Asks for a tooltip under anchor this frame; the last request wins.</summary>
    public void RequestTooltip(string text, Rectangle anchor)
    {
        _tip = text;
        _tipAnchor = anchor;
    }

    /// <summary>
    /// Draws this frame's tooltip, if any, above everything else: below its anchor, or above it
    /// when there is no room, and kept on the screen.
    /// </summary>
    public void DrawTooltip()
    {
        if (string.IsNullOrEmpty(_tip)) return;
        var font = UiFonts.Small;
        var lines = font.Wrap(_tip, Px(360), Scale);
        float w = 0f;
        foreach (var l in lines) w = MathF.Max(w, font.Measure(l, Scale).X);
        float lh = font.LineHeight(Scale);
        int pad = Px(14), gap = Px(8);
        int bw = (int)MathF.Ceiling(w) + 2 * pad, bh = (int)MathF.Ceiling(lh * lines.Count) + 2 * pad;
        int x = _tipAnchor.Center.X - bw / 2;
        int y = _tipAnchor.Bottom + gap;
        if (y + bh > Screen.Bottom) y = _tipAnchor.Y - gap - bh;
        x = Math.Clamp(x, Screen.X, Math.Max(Screen.X, Screen.Right - bw));
        y = Math.Clamp(y, Screen.Y, Math.Max(Screen.Y, Screen.Bottom - bh));
        Panel(new Rectangle(x, y, bw, bh), 0.96f, FrameStyle.Thin);
        for (int i = 0; i < lines.Count; i++)
            font.Draw(Sb, lines[i], new Vector2(x + pad, y + pad + i * lh), UiTheme.Text, Scale, false);
    }
}
