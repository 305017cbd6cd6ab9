using Cross_platform.Shared.Enums;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Cross_platform.Game.UI.Kit;

namespace Cross_platform.Game.UI.InGame;

/// <summary>
/// One owner of the rarity -> color mapping. The dock icons, the equipment
/// slots, the bag slots and the tooltip header all read their color from here.
/// </summary>
public static class ItemColors
{
    /// <summary>
    /// Common, and any rarity not listed, falls back to plain text color.
    /// </summary>
    public static Color For(ItemRarity r) => r switch
    {
        ItemRarity.Uncommon => new Color(110, 220, 120),
        ItemRarity.Rare => new Color(110, 170, 255),
        ItemRarity.Epic => new Color(200, 120, 255),
        ItemRarity.Legendary => UiTheme.Gold,
        _ => UiTheme.Text,
    };

    /// <summary>
    /// The icon every owned-item row leads with, drawn at the left of the row
    /// inside its own margin, and the width the caller's text is indented by.
    /// <paramref name="alpha"/> fades it for a row whose text fades.
    /// </summary>
    public static int RowIcon(UiContext ui, Texture2D icon, Rectangle row, float alpha = 1)
    {
        // With no icon, nothing is drawn and the returned width is 0, so the caller's text stays
        // unindented.
        if (icon == null) return 0;
        // The icon is square, 6 px shorter than the row and centred vertically. For example, a 40
        // px row gives a 34 px icon and a return of 40.
        var s = row.Height - ui.Px(6);
        ui.Sb.Draw(icon, new Rectangle(row.X + ui.Px(8), row.Y + (row.Height - s) / 2, s, s), Color.White * alpha);
        return s + ui.Px(6);
    }
}
