using Cross_platform.Shared.Enums;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Cross_platform.Game.UI.Kit;

namespace Cross_platform.Game.UI.InGame;

/// <summary>
/// A bag slot, a stash slot, or an equipment slot: empty or one item, the
/// rarity colors its border, the count sits in the corner, and activating it
/// (double-click or Enter) uses the item.
/// </summary>
public sealed class ItemSlot : Widget
{
    /// <summary>
    /// An empty key means the slot is empty; Count and Rarity are not checked.
    /// </summary>
    public bool IsEmpty => ItemKey.Length == 0;
    public string ItemKey = "";
    public int Count;
    /// <summary>Colors the border, the glow and the fallback text.</summary>
    public ItemRarity Rarity;
    /// <summary>The item's art once it loads; the item key on its color is
    /// drawn until then.</summary>
    public Texture2D Icon;
    /// <summary>A ghost of the empty slot's kind - a boot on an empty boots slot,
    /// a bag on an empty bag cell - drawn faint on an empty slot.
    /// Null shows the empty label instead.</summary>
    public Texture2D EmptyIcon;
    public string EmptyLabel = "";
    /// <summary>That this carried gear beats what the player is wearing in the
    /// same place - the bag marks the upgrades so nobody equips by eye.</summary>
    public bool Upgrade;
    /// <summary>The item is locked; its art is tinted red.</summary>
    public bool Locked;
    public System.Action OnUse;
    /// <summary>
    /// Starts far in the past so the first click can never count as the second half of a
    /// double-click.
    /// </summary>
    double _lastDown = -10;
    double _clock;

    /// <summary>
    /// A single click only records a time; using the item needs a double-click or activation.
    /// </summary>
    public override bool ClickActivates => false;
    public override bool Focusable => Visible;

    /// <summary>
    /// A local clock fed by frame time, measured against the double-click window below.
    /// </summary>
    public override void Update(UiContext ui, bool focused) => _clock += ui.Dt;

    /// <summary>
    /// Second click of a double-click uses the item.
    /// </summary>
    public override void OnMouseDown(UiContext ui, Point p)
    {
        // The second press within 0.35 s uses the item. The time is then reset, so a third fast
        // click starts a new pair instead of using the item again.
        if (_clock - _lastDown < 0.35 && !IsEmpty)
        {
            OnUse?.Invoke();
            _lastDown = -10;
        }
        else _lastDown = _clock;
    }

    public override void OnActivate(UiContext ui) { if (!IsEmpty) OnUse?.Invoke(); }

    public override void Draw(UiContext ui, bool focused)
    {
        var r = Bounds;
        var rc = ItemColors.For(Rarity);
        ui.Fill(r, UiTheme.PanelInset * 0.9f);

        if (!IsEmpty)
        {
            // The ground is the default; an icon's alpha channel is what decides
            // how far out its silhouette shows through.
            if (Rarity > ItemRarity.Common) ui.Glow(r.Center.ToVector2(), r.Width * 0.55f, rc * 0.22f);
            if (Icon != null)
            {
                var g = ui.Px(6);
                ui.Sb.Draw(Icon, new Rectangle(r.X + g, r.Y + g, r.Width - g * 2, r.Height - g * 2),
                    Locked ? new Color(255, 120, 120) * 0.8f : Color.White);
            }
            else ui.TextIn(UiFonts.Small, ItemKey, r, rc);
            if (Count > 1)
            {
                var s = Count.ToString();
                var m = ui.Measure(UiFonts.Small, s);
                ui.Text(UiFonts.Small, s, new Vector2(r.Right - m.X - ui.Px(5), r.Bottom - m.Y - ui.Px(3)), Color.White);
            }
            if (Upgrade)
            {
                // A corner chevron: this beats what is worn in the same place.
                var s = ui.Px(9);
                var tx = r.Right - ui.Px(8) - s; var ty = r.Y + ui.Px(6);
                // Row i is 2i wide and centred on tx+s, so the rows build a triangle pointing up,
                // s rows tall.
                for (int i = 0; i < s; i++)
                    ui.Fill(new Rectangle(tx + s - i, ty + i, i * 2, 1), new Color(110, 220, 120));
                // The stem sits under the triangle: s tall, two thirds of s wide, centred on the
                // same axis.
                ui.Fill(new Rectangle(tx + s - s / 3, ty + s, s * 2 / 3, s), new Color(110, 220, 120));
            }
        }
        else 
        {
            // An empty equipment slot shows what belongs in it, faint enough that
            // an item still reads as an item.
            if (EmptyIcon != null)
            {
                // A wider inset than the 6 px used for item art, so the ghost icon reads smaller
                // than a real item.
                var g = ui.Px(12);
                ui.Sb.Draw(EmptyIcon, new Rectangle(r.X + g, r.Y + g, r.Width - g * 2, r.Height - g * 2),
                    new Color(200, 200, 220) * 0.2f);
            }
            else if (EmptyLabel.Length > 0)
                ui.TextIn(UiFonts.Small, UiFonts.Small.Fit(EmptyLabel, r.Width - ui.Px(6), ui.Scale), r, UiTheme.TextMuted * 0.55f);
        }

        // Priority runs focus, then hover, then empty, then a border mixed 60% toward the rarity
        // color.
        var bc = focused ? UiTheme.FrameBright : Hovered ? UiTheme.Frame : IsEmpty ? UiTheme.FrameDim * 0.7f : Color.Lerp(UiTheme.FrameDim, rc, 0.6f);
        ui.Outline(r, bc, System.Math.Max(1, ui.Px(focused ? 3 : 2)));
    }
}
