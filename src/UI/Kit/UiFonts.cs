using System;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Cross_platform.Game.UI.Kit;

/// <summary>
/// The UI's five faces, loaded once at startup from the content pipeline (Content/Font/Ui*.xnb,
/// DejaVu built at each face's design size). If they are missing, every face wraps the fallback
/// Font/MyFont scaled to its size, so the properties are never null after Load.
/// </summary>
public static class UiFonts
{
    /// <summary>The .spritefont Size of Font/MyFont.</summary>
    private const float MyFontPt = 14f;

    /// <summary>Hints, captions, tabs, chat.</summary>
    public static UiFont Small { get; private set; } = null!;
    /// <summary>Labels, buttons, rows and paragraphs.</summary>
    public static UiFont Body { get; private set; } = null!;
    /// <summary>Panel and dialog titles.</summary>
    public static UiFont Title { get; private set; } = null!;
    /// <summary>The main menu's title.</summary>
    public static UiFont Huge { get; private set; } = null!;
    /// <summary>Levels and addresses: a monospaced face.</summary>
    public static UiFont Number { get; private set; } = null!;

    /// <summary>True only when the dedicated faces loaded; the HUD otherwise draws with MyFont itself.</summary>
    public static bool Loaded { get; private set; }

    public static void Load(ContentManager content)
    {
        try
        {
            Small = Face(content, "Font/UiSmall", 14f);
            Body = Face(content, "Font/UiBody", 20f);
            Title = Face(content, "Font/UiTitle", 32f);
            Huge = Face(content, "Font/UiHuge", 64f);
            Number = Face(content, "Font/UiNumber", 22f);
            Loaded = true;
        }
        catch (ContentLoadException e)
        {
            Console.WriteLine($"[UI] UI fonts unavailable, using Font/MyFont: {e.Message}");
            var my = Prepare(content.Load<SpriteFont>("Font/MyFont"));
            Small = new UiFont(my, 14f, MyFontPt);
            Body = new UiFont(my, 20f, MyFontPt);
            Title = new UiFont(my, 32f, MyFontPt);
            Huge = new UiFont(my, 64f, MyFontPt);
            Number = new UiFont(my, 22f, MyFontPt);
            Loaded = false;
        }
    }

    /// <summary>A face whose SpriteFont is built at its design size.</summary>
    private static UiFont Face(ContentManager content, string asset, float pt)
        => new(Prepare(content.Load<SpriteFont>(asset)), pt, pt);

    /// <summary>
    /// Chat and names can hold any character, and SpriteFont throws on one it lacks unless it has
    /// a default character to draw instead.
    /// </summary>
    private static SpriteFont Prepare(SpriteFont f)
    {
        f.DefaultCharacter ??= '?';
        return f;
    }
}
