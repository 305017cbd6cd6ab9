/*
 * A shared palette of static readonly colors used by widgets and screens, plus two vocation
 * helpers: one returns an accent color and one returns a display name.
 */
using Cross_platform.Shared.Enums;
using Microsoft.Xna.Framework;

namespace Cross_platform.Game.UI.Kit
{
    // Dark charcoal + warm brass. Text tokens kept stable (Text/Dim/Gold/…) so widgets and the many
    // screens share it.
    public static class UiTheme
    {
        public static readonly Color SkyTop = new(14, 18, 34);
        public static readonly Color SkyBottom = new(6, 7, 12);
        /// <summary>
        /// Callers multiply Scrim by an opacity factor. In XNA, multiplying a Color by a float
        /// scales all four channels, which gives translucency under premultiplied alpha.
        /// </summary>
        public static readonly Color Scrim = new(4, 5, 9);

        public static readonly Color PanelTop = new(26, 30, 44);
        public static readonly Color PanelBottom = new(14, 16, 25);
        public static readonly Color PanelInset = new(9, 11, 18);

        public static readonly Color Frame = new(176, 142, 82);
        public static readonly Color FrameBright = new(240, 204, 128);
        public static readonly Color FrameDim = new(98, 84, 60);

        public static readonly Color ButtonTop = new(46, 44, 52);
        public static readonly Color ButtonBottom = new(26, 25, 31);
        public static readonly Color ButtonHoverTop = new(82, 68, 44);
        public static readonly Color ButtonHoverBottom = new(46, 37, 24);
        public static readonly Color ButtonPrimaryTop = new(96, 70, 30);
        public static readonly Color ButtonPrimaryBottom = new(58, 40, 16);
        public static readonly Color ButtonDangerTop = new(92, 34, 30);
        public static readonly Color ButtonDangerBottom = new(52, 18, 16);

        public static readonly Color Text = new(236, 226, 204);
        public static readonly Color TextMuted = new(150, 144, 130);
        public static readonly Color TextDisabled = new(92, 90, 86);
        public static readonly Color Gold = new(236, 196, 112);
        public static readonly Color Accent = new(104, 206, 214);
        public static readonly Color Danger = new(226, 96, 84);
        public static readonly Color Good = new(126, 204, 112);

        /// <summary>
        /// Shadow is the one color here with partial alpha (200 of 255). Every other color uses the
        /// three-argument constructor, which is fully opaque.
        /// </summary>
        public static readonly Color Shadow = new(0, 0, 0, 200);

        /// <summary>
        /// Vocations not listed fall back to TextMuted. That includes Adventurer and any value
        /// added to the enum later.
        /// </summary>
        public static Color ForVocation(VocationId v) => v switch
        {
            VocationId.Knight => new Color(226, 112, 84),
            VocationId.Archer => new Color(132, 204, 104),
            VocationId.Mage => new Color(120, 156, 240),
            VocationId.Priest => new Color(90, 200, 210),
            VocationId.Druid => new Color(226, 190, 90),
            _ => TextMuted,
        };

        /// <summary>
        /// Adventurer gets a fixed string, and every other value shows its enum member name.
        /// Renaming an enum member therefore changes the text players see.
        /// </summary>
        public static string VocationName(VocationId v) => v == VocationId.Adventurer ? "Adventurer" : v.ToString();
    }
}
