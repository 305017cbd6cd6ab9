using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Cross_platform.Game.UI.Kit;

/// <summary>
/// One UI face: a SpriteFont plus its design size. Every size here is in screen pixels for the
/// given scale (UiContext.Scale), so layouts written in design pixels follow the resolution.
/// </summary>
public sealed class UiFont
{
    /// <summary>Ellipsis for shortened text; ASCII, so it is always in the glyph set.</summary>
    private const string Ellipsis = "...";

    private readonly SpriteFont _sprite;
    // Design size over the size the SpriteFont was baked at: 1 for a face baked at its own
    // size, more when one smaller font stands in for a larger face.
    private readonly float _bake;

    /// <param name="designPt">The face's size at scale 1.</param>
    /// <param name="bakedPt">The size the SpriteFont was built at (its .spritefont Size).</param>
    public UiFont(SpriteFont sprite, float designPt, float bakedPt)
    {
        _sprite = sprite;
        DesignPt = designPt;
        _bake = designPt / bakedPt;
    }

    /// <summary>Nominal glyph size at scale 1; the HUD converts its 20 pt scales through it.</summary>
    public float DesignPt { get; }

    /// <summary>Size of the text in screen pixels; a single line's Y is the line height.</summary>
    public Vector2 Measure(string text, float scale)
        => string.IsNullOrEmpty(text) ? Vector2.Zero : _sprite.MeasureString(text) * (scale * _bake);

    /// <summary>Baseline-to-baseline distance in screen pixels.</summary>
    public float LineHeight(float scale) => _sprite.LineSpacing * scale * _bake;

    private float Width(string text, float scale) => Measure(text, scale).X;

    /// <summary>
    /// The text itself when it fits in maxWidth, otherwise its longest prefix that fits with an
    /// ellipsis after it; empty when not even one character and the ellipsis fit.
    /// </summary>
    public string Fit(string text, float maxWidth, float scale)
    {
        if (string.IsNullOrEmpty(text) || Width(text, scale) <= maxWidth) return text ?? "";
        // Binary search for the longest prefix n (n < Length) that fits with the ellipsis.
        int lo = 0, hi = text.Length - 1;
        while (lo < hi)
        {
            int mid = (lo + hi + 1) / 2;
            if (Width(text[..mid].TrimEnd() + Ellipsis, scale) <= maxWidth) lo = mid;
            else hi = mid - 1;
        }
        // Never cut between the two halves of a surrogate pair.
        if (lo > 0 && char.IsHighSurrogate(text[lo - 1])) lo--;
        return lo == 0 ? "" : text[..lo].TrimEnd() + Ellipsis;
    }

    /// <summary>
    /// Greedy word wrap to maxWidth. Line breaks in the text start new lines (an empty line stays
    /// empty), and a word wider than a line is cut across lines. Empty text gives no lines.
    /// Only a single character wider than maxWidth can make a line overrun it.
    /// </summary>
    public List<string> Wrap(string text, float maxWidth, float scale)
    {
        var lines = new List<string>();
        if (string.IsNullOrEmpty(text)) return lines;
        foreach (var para in text.Split('\n'))
        {
            string line = "";
            bool any = false;
            // Splitting on single spaces keeps runs of spaces as they were typed.
            foreach (var w in para.TrimEnd('\r').Split(' '))
            {
                string word = w;
                string joined = line.Length == 0 ? word : line + " " + word;
                if (Width(joined, scale) <= maxWidth) { line = joined; continue; }
                if (line.Length > 0) { lines.Add(line); any = true; }
                // The word starts a fresh line; while it is still too wide, cut off the longest
                // head that fits.
                while (word.Length > 1 && Width(word, scale) > maxWidth)
                {
                    int n = Head(word, maxWidth, scale);
                    lines.Add(word[..n]);
                    any = true;
                    word = word[n..];
                }
                line = word;
            }
            if (line.Length > 0 || !any) lines.Add(line);
        }
        return lines;
    }

    /// <summary>Length of the longest head of word that fits, at least one character.</summary>
    private int Head(string word, float maxWidth, float scale)
    {
        int lo = 1, hi = word.Length - 1;
        while (lo < hi)
        {
            int mid = (lo + hi + 1) / 2;
            if (Width(word[..mid], scale) <= maxWidth) lo = mid;
            else hi = mid - 1;
        }
        if (lo > 1 && char.IsHighSurrogate(word[lo - 1])) lo--;
        return lo;
    }

    /// <summary>
    /// Draws the text with its top-left at pos, snapped to whole pixels. The shadow is a dark
    /// copy offset down and right whose alpha follows the colour's, so fading text fades it too.
    /// </summary>
    public void Draw(SpriteBatch sb, string text, Vector2 pos, Color color, float scale, bool shadow)
    {
        if (string.IsNullOrEmpty(text)) return;
        pos = new Vector2(MathF.Round(pos.X), MathF.Round(pos.Y));
        float s = scale * _bake;
        if (shadow)
        {
            float o = MathF.Max(1f, MathF.Round(2f * scale));
            sb.DrawString(_sprite, text, pos + new Vector2(o, o), Color.Black * (0.6f * color.A / 255f),
                0f, Vector2.Zero, s, SpriteEffects.None, 0f);
        }
        sb.DrawString(_sprite, text, pos, color, 0f, Vector2.Zero, s, SpriteEffects.None, 0f);
    }
}
