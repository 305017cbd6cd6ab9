/*
 * Base for widgets that put a label on the left and a control on the right. Bounds is split at
 * LabelFraction. Subclasses draw their control inside ControlRect after DrawRowBase has painted
 * the focus highlight and the label.
 */
using Microsoft.Xna.Framework;

namespace Cross_platform.Game.UI.Kit
{
    // A labelled row: the label takes the left LabelFraction of the bounds, the control the rest.
    public abstract class RowWidget : Widget
    {
        public string Label;
        public float LabelFraction = 0.45f;

        protected RowWidget(string label) { Label = label; }

        /// <summary>
        /// The control takes whatever the truncated label width leaves, so the two halves always
        /// add up to the full width. For example, a width of 400 at 0.45 gives a 180 px label and a
        /// control at X+180 that is 220 px wide.
        /// </summary>
        protected Rectangle ControlRect => new(
            Bounds.X + (int)(Bounds.Width * LabelFraction), Bounds.Y,
            Bounds.Width - (int)(Bounds.Width * LabelFraction), Bounds.Height);

        protected void DrawRowBase(UiContext ui, bool focused)
        {
            if (focused)
            {
                ui.Fill(Bounds, UiTheme.Gold * 0.07f);
                ui.Fill(new Rectangle(Bounds.X, Bounds.Y, ui.Px(4f), Bounds.Height), UiTheme.Gold * 0.9f);
            }
            // The label box stops 16 scaled px short of the control, and the text is fitted 18 px
            // narrower still to match its 18 px left inset.
            var labelRect = new Rectangle(Bounds.X, Bounds.Y, (int)(Bounds.Width * LabelFraction) - ui.Px(16f), Bounds.Height);
            ui.TextIn(UiFonts.Body, UiFonts.Body.Fit(Label, labelRect.Width - ui.Px(18f), ui.Scale), labelRect,
                focused ? UiTheme.FrameBright : Enabled ? UiTheme.Text : UiTheme.TextDisabled, Align.Left, ui.Px(18f));
        }
    }
}
