using System;
using System.IO;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Cross_platform.Game.UI.Kit;

/// <summary>
/// Swaps the OS cursor for the bronze gauntlet, scaled up by a whole number
/// of pixels depending on the screen height.
/// </summary>
public static class CursorSkin
{
    private static MouseCursor? _cursor;
    private static int _forHeight;

    public static void Apply(GraphicsDevice gd, int screenHeight)
    {
        // Cursor size is chosen by screen height: doubled on tall screens.
        int k = screenHeight >= 1300 ? 2 : 1;
        // The cached cursor is reused whenever the old and new heights map to the same factor,
        // even if the heights differ.
        if (_cursor != null && (_forHeight >= 1300 ? 2 : 1) == k)
        { Mouse.SetCursor(_cursor); return; }
        try
        {
            using var fs = File.OpenRead(Path.Combine(Skin.AssetRoot, "UI", "rpg", "cursorGauntlet_bronze.png"));
            using var tex = Texture2D.FromStream(gd, fs);
            var pix = new Microsoft.Xna.Framework.Color[tex.Width * tex.Height];
            tex.GetData(pix);
            int W = tex.Width * k, H = tex.Height * k;
            var big = new Microsoft.Xna.Framework.Color[W * H];
            // Nearest-neighbour copy: each source pixel becomes a k-by-k block.
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                    big[y * W + x] = pix[(y / k) * tex.Width + x / k];
            using var up = new Texture2D(gd, W, H);
            up.SetData(big);
            // Hotspot scaled along with the art.
            var old = _cursor;
            _cursor = MouseCursor.FromTexture2D(up, 2 * k, 2 * k);
            // Only set on success; if loading fails, the next call tries again.
            _forHeight = screenHeight;
            Mouse.SetCursor(_cursor);
            // The replaced cursor is no longer shown, so its OS handle is released.
            old?.Dispose();
        }
        catch (Exception e) { Console.WriteLine("[UI] custom cursor unavailable: " + e.Message); }
    }
}
