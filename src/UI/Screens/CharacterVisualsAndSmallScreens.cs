/*
 * Draws a vocation's pedestal preview and runs four small menu screens: credits, a yes/no dialog,
 * an OK-only dialog and a multiplayer loading wait. CharacterVisuals maps each vocation to a
 * description, an icon and a preview. The preview is drawn either by an IPreviewRenderer between
 * an end and a restart of the sprite batch, or as a figure built from discs and fills. The screens
 * derive from MenuScreen: Layout places buttons inside the same panel rectangle that DrawBack
 * draws, and DrawFront adds key hints. Dialog buttons close the dialog before running their
 * callback. The loading screen advances its tip in Update and fades it in DrawBack.
 */
using System.Text.Json;
using Cross_platform.Game.App;
using Cross_platform.Game.UI.Kit;
using Cross_platform.Shared.Enums;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
namespace Cross_platform.Game.UI.Screens;

public static class CharacterVisuals
{
    /// <summary>
    /// The four vocations offered for play; Description and Icon return a neutral fallback for any
    /// other VocationId.
    /// </summary>
    public static readonly VocationId[] Playable =
        [VocationId.Fighter, VocationId.Ranger, VocationId.Mage, VocationId.Cleric];

    /// <summary>
    /// Each text carries its own line break so it wraps to two fixed lines.
    /// </summary>
    public static string Description(VocationId v) => v switch
    {
        VocationId.Fighter => "Closes the gap and holds the line.\nCleaves through crowds up close.",
        VocationId.Ranger => "Kites with tracking shots and\nlands long skillshots from cover.",
        VocationId.Mage => "Fragile but devastating. Blinks\naway, then bursts with area spells.",
        VocationId.Cleric => "Keeps the party alive: heals,\nwards and cleanses. Slows what chases.",
        _ => "An adventurer yet to choose a path.",
    };

    /// <summary>
    /// Fighter loads a texture by path, the other three use named skin icons, and any other
    /// vocation gets the "singleplayer" icon.
    /// </summary>
    public static Texture2D Icon(UiContext ui, VocationId v) => v switch
    {
        VocationId.Fighter => ui.Skin.Load("UI/rpg/cursorSword_silver.png", true),
        VocationId.Ranger => ui.Skin.Icon("target"),
        VocationId.Mage => ui.Skin.Icon("star"),
        VocationId.Cleric => ui.Skin.Icon("plus"),
        _ => ui.Skin.Icon("singleplayer"),
    };

    /// <summary>A small accent tint per appearance variant — keeps the preview tellingly different without mutating sprite pixels.</summary>
    private static Color AppearanceTint(int a)
    {
        Color[] tones =
        {
            new(214, 170, 130), new(176, 128, 92), new(122, 84, 60),
            new(232, 196, 160), new(196, 150, 110), new(150, 104, 76),
            new(240, 210, 180), new(110, 74, 52), new(206, 160, 120),
            new(168, 118, 84), new(226, 184, 146), new(134, 92, 66),
        };
        // The double modulo keeps the index in 0..11 even for negative input: a = -1 gives -1 % 12
        // = -1, then (-1 + 12) % 12 = 11; a = 13 gives 1.
        return tones[((a % tones.Length) + tones.Length) % tones.Length];
    }

    /// <summary>
    /// The character on its pedestal. With a <paramref name="renderer"/> it's a real 3D
    /// model; without one, a proportioned, shaded figure in the vocation's colours stands in.
    /// </summary>
    public static void DrawPreview(UiContext ui, Rectangle area, int appearance, VocationId cls, IPreviewRenderer renderer, GameTime gt)
    {
        Color accent = UiTheme.ForVocation(cls);

        // The podium: a light pool and an ellipse shadow under the feet.
        var feetC = new Vector2(area.Center.X, area.Bottom - area.Height * 0.12f);
        // A soft pool of the vocation colour at 10% strength, radius half the area height, behind
        // the whole figure.
        ui.Glow(new Vector2(area.Center.X, area.Center.Y), area.Height * 0.5f, accent * 0.1f);
        // The foot shadow is a stretched glow sprite, 64% of the area wide and 8% tall, centred on
        // the feet point.
        ui.Sb.Draw(ui.Skin.Glow, new Rectangle((int)(feetC.X - area.Width * 0.32f), (int)(feetC.Y - area.Height * 0.04f),
            (int)(area.Width * 0.64f), (int)(area.Height * 0.08f)), accent * 0.5f);

        // A real renderer replaces the figure, the chest icon and the "PREVIEW" label; only the
        // podium drawn above is shared.
        if (renderer is not null)
        {
            // The sprite batch is ended so the renderer can draw, then restarted so the caller can
            // keep drawing sprites afterwards.
            ui.End();
            renderer.DrawPreview(area, appearance, cls, gt);
            ui.Begin();   // back to sprites for the rest of the layout
            return;
        }

        // A proportioned figure: stylised head, torso, arms, legs — hue by vocation,
        // tint by appearance, so picking changes what you see.
        float bob = MathF.Sin((float)ui.Time * 1.6f) * area.Height * 0.006f;
        // The figure fills 62% of the area height, with its feet 12% above the area's bottom edge.
        float figH = area.Height * 0.62f;
        // Every shape is placed in units of a tenth of the figure height; an area 500 px tall
        // gives figH = 310 and unit = 31.
        float unit = figH / 10f;          // all measurements derive from this
        Color tint = AppearanceTint(appearance);
        Color shade = Color.Lerp(accent, Color.Black, 0.45f);
        Color lit = Color.Lerp(accent, Color.White, 0.2f);
        float cx = feetC.X;
        // The bob moves the whole figure up and down by at most 0.6% of the area height, about 1.6
        // radians per second of UI time.
        float top = feetC.Y - figH + bob;

        // Two passes: a lighter outline first, then the figure.
        for (int pass = 0; pass < 2; pass++)
        {
            // Pass 0 draws every shape 0.12 units larger in the lit colour, and pass 1 draws over
            // it at true size in the shade colour, so only a thin rim of pass 0 shows.
            float grow = pass == 0 ? unit * 0.12f : 0;
            Color c = pass == 0 ? lit * 0.7f : shade;

            // Legs sit 0.75 units either side of centre and run from 6.2 to 9.6 units down; their
            // round caps reach about 0.2 units past the feet line.
            Capsule(cx - unit * 0.75f, top + unit * 6.2f, top + unit * 9.6f, unit * 0.62f + grow, c);   // L leg
            Capsule(cx + unit * 0.75f, top + unit * 6.2f, top + unit * 9.6f, unit * 0.62f + grow, c);   // R leg
            // The torso is the widest capsule, radius 1.55 units, overlapping the legs from 6.2 to
            // 6.4 units.
            Capsule(cx, top + unit * 3f, top + unit * 6.4f, unit * 1.55f + grow, c);                    // torso
            // On the figure pass, the arms are the shade colour moved a quarter of the way toward
            // the appearance tint.
            Capsule(cx - unit * 2.15f, top + unit * 3.2f, top + unit * 6.2f, unit * 0.5f + grow, pass == 0 ? c : Color.Lerp(shade, tint, 0.25f)); // L arm
            Capsule(cx + unit * 2.15f, top + unit * 3.2f, top + unit * 6.2f, unit * 0.5f + grow, pass == 0 ? c : Color.Lerp(shade, tint, 0.25f)); // R arm

            // The head is centred 1.4 units below the top with radius 1.15, so it starts 0.25
            // units below the top.
            float hr = unit * 1.15f + grow;
            ui.Sb.Draw(ui.Skin.Disc, new Rectangle((int)(cx - hr), (int)(top + unit * 1.4f - hr), (int)(hr * 2), (int)(hr * 2)),
                pass == 0 ? c : tint);   // head — appearance tints the skin
        }

        // And the vocation's icon over its chest.
        var icon = Icon(ui, cls);
        // The icon is 1.5 units square, centred on the body axis, with its top 4 units down.
        int ib = (int)(unit * 1.5f);
        ui.Icon(icon, new Rectangle((int)(cx - ib / 2f), (int)(top + unit * 4f), ib, ib), lit * 0.9f);
        ui.Text(UiFonts.Small, "PREVIEW", new Vector2(area.Center.X, area.Bottom - ui.Px(30)),
            UiTheme.TextDisabled, Align.Center, false);

        // A vertical capsule: round caps at both ends joined by a filled body.
        void Capsule(float x, float y0, float y1, float r, Color col)
        {
            // Cap discs are centred on y0 and y1, so the capsule's full extent is from y0 - r to
            // y1 + r.
            ui.Sb.Draw(ui.Skin.Disc, new Rectangle((int)(x - r), (int)(y0 - r), (int)(r * 2), (int)(r * 2)), col);
            ui.Sb.Draw(ui.Skin.Disc, new Rectangle((int)(x - r), (int)(y1 - r), (int)(r * 2), (int)(r * 2)), col);
            // The body rectangle joins the two cap centres at the full diameter width.
            ui.Fill(new Rectangle((int)(x - r), (int)y0, (int)(r * 2), (int)(y1 - y0)), col);
        }
    }
}

public sealed class CreditsScreen : MenuScreen
{
    /// <summary>
    /// The Back button plays the back sound itself before closing, so its own click sound is silenced.
    /// </summary>
    public CreditsScreen(MenuFlow flow) : base(flow) => _back = W.Add(new Button("Back", () => { flow.Ui.Play("ui_back"); Close(); }) { ClickSound = "" });

    private readonly Button _back;

    /// <summary>
    /// Each entry pairs a heading with the names listed under it in a three-column grid.
    /// </summary>
    private static readonly (string Heading, string[] Lines)[] Sources =
    {
        ("Kenney  -  www.kenney.nl", new[]
        {
            "Fantasy Town Kit 2.0", "Nature Kit", "Castle Kit", "Graveyard Kit", "Survival Kit",
            "UI Pack + RPG Expansion", "Game Icons", "Particle Pack", "RPG Audio", "Impact + UI Sounds",
            "Music Jingles", "Kenney Future fonts",
        }),
        ("KayKit by Sam Modeler  -  assets-one.example", new[]
        {
            "Adventurers", "Skeletons", "Dungeon Remastered", "Medieval Hexagon", "Halloween Bits",
        }),
        ("Quaternius  -  quaternius.com", new[]
        {
            "Ultimate Monsters", "Nature MegaKit", "Village MegaKit", "Modular Dungeons",
        }),
    };

    /// <summary>
    /// Layout and DrawBack both call this, so the Back button stays inside the drawn panel.
    /// </summary>
    private Rectangle PanelRect(UiContext ui) => ui.Centered(1080, 820);

    protected override void Layout(UiContext ui)
    {
        var box = PanelRect(ui);
        int bw = ui.Px(260), bh = ui.Px(56);
        // Subtracting 130 px, half of the 260 px width, centres the button; it sits 100 px above
        // the panel bottom.
        _back.Bounds = new(box.Center.X - ui.Px(130), box.Bottom - ui.Px(100), bw, bh);
    }

    protected override void DrawBack(UiContext ui)
    {
        var box = PanelRect(ui);
        var inner = DrawTitledPanel(ui, box, "CREDITS");
        int y = inner.Y;

        ui.Text(UiFonts.Body, "WEATHER VEINS", new Vector2(box.Center.X, y), UiTheme.Text, Align.Center);
        y += ui.Px(34);
        ui.Text(UiFonts.Small, "Design, code and world: the Weather Veins team",
            new Vector2(box.Center.X, y), UiTheme.TextMuted, Align.Center);
        y += ui.Px(56);

        int colW = inner.Width / 3;
        // Row height is 1.3 font lines at the current UI scale.
        float rowH = UiFonts.Small.LineHeight(ui.Scale) * 1.3f;
        foreach (var (heading, lines) in Sources)
        {
            Section(ui, heading, inner.X, y, inner.Width);
            y += ui.Px(40);
            for (int i = 0; i < lines.Length; i++)
            {
                // three columns per row keeps the credits compact without crushing them
                int col = i % 3, row = i / 3;
                // Entry i goes to column i % 3 and row i / 3; with 12 entries, entry 7 lands in
                // column 1, row 2.
                var pos = new Vector2(inner.X + col * colW + ui.Px(26), y + row * rowH);
                // The bullet is a 6 px square placed 16 px left of the text and a quarter of a row
                // down.
                ui.Fill(new Rectangle((int)pos.X - ui.Px(16), (int)(pos.Y + rowH * 0.25f), ui.Px(6), ui.Px(6)),
                    UiTheme.Frame);
                ui.Text(UiFonts.Small, lines[i], pos, UiTheme.Text);
            }
            // (n + 2) / 3 rounds the row count up: 12 entries take 4 rows, 5 take 2, 4 take 2;
            // then an 18 px gap follows.
            y += (int)(rowH * ((lines.Length + 2) / 3)) + ui.Px(18);
        }
        ui.Paragraph(UiFonts.Small, "Every asset is released under Creative Commons Zero (CC0). Thank you!",
            new Vector2(inner.X, y), inner.Width, UiTheme.Accent, 1.3f, Align.Center);
    }

    protected override void DrawFront(UiContext ui) => Hints(ui, [("Esc", "Back")]);
}

/// <summary>A yes/no prompt.</summary>
public class ConfirmDialog : MenuScreen
{
    /// <summary>
    /// Marked as an overlay, so the dialog is drawn over the screen beneath it.
    /// </summary>
    public override bool IsOverlay => true;

    protected readonly string Title, Message;
    protected readonly Button Confirm, Cancel;
    private readonly Action _onConfirm;
    private readonly Action? _onCancel;
    private readonly bool _danger;

    /// <summary>
    /// Passing null as cancelText leaves Cancel null, giving a single-button dialog; OnEnter,
    /// OnBack and Layout all branch on that.
    /// </summary>
    public ConfirmDialog(MenuFlow flow, string title, string message, string confirmText, Action onConfirm,
        bool danger = false, string cancelText = "Cancel", Action? onCancel = null) : base(flow)
    {
        Title = title;
        Message = message;
        _onConfirm = onConfirm;
        _onCancel = onCancel;
        _danger = danger;
        // The Cancel button plays the back sound itself with its click sound silenced, closes, and
        // only then calls onCancel.
        if (cancelText is not null)
            Cancel = W.Add(new Button(cancelText, () => { flow.Ui.Play("ui_back"); Close(); onCancel?.Invoke(); })
            {
                ClickSound = "",
            });
        // Confirm closes before onConfirm runs; danger switches both its style and the dialog's
        // frame and title colours.
        Confirm = W.Add(new Button(confirmText, () => { Close(); onConfirm?.Invoke(); },
            danger ? ButtonStyle.Danger : ButtonStyle.Primary));
    }

    public override void OnEnter(UiContext ui)
    {
        ui.Play(_danger ? "ui_error" : "ui_open");
        // Focus starts on Cancel when there is one, otherwise on Confirm.
        W.Focus(Cancel ?? Confirm);
    }

    /// <summary>Esc means the safe answer: cancel if there is one, otherwise confirm.</summary>
    public override void OnBack(UiContext ui)
    {
        ui.Play("ui_back");
        Close();
        // The branch depends on whether a Cancel button exists, not on whether onCancel was given:
        // with a Cancel button but no onCancel, Esc only closes.
        if (Cancel is not null) _onCancel?.Invoke();
        else _onConfirm?.Invoke();
    }

    protected Rectangle PanelRect(UiContext ui)
    {
        // Panel height grows 30 px for each line the message wraps to at 640 px width.
        var lines = UiFonts.Body.Wrap(Message, ui.Px(640), ui.Scale).Count;
        // game-style open grow
        float t = MathHelper.Clamp(Age / 0.15f, 0, 1);
        float scale = 0.96f + 0.04f * t;
        return ui.Centered(760f * scale, (300f + 30f * lines) * scale);
    }

    protected override void Layout(UiContext ui)
    {
        var box = PanelRect(ui);
        int bw = ui.Px(240), bh = ui.Px(58), gap = ui.Px(24);
        int y = box.Bottom - ui.Px(50) - bh;
        if (Cancel is not null)
        {
            // Two buttons are split around the centre with a 24 px gap, Cancel on the left and
            // Confirm on the right.
            Cancel.Bounds = new(box.Center.X - gap / 2 - bw, y, bw, bh);
            Confirm.Bounds = new(box.Center.X + gap / 2, y, bw, bh);
        }
        else Confirm.Bounds = new(box.Center.X - bw / 2, y, bw, bh);
    }

    protected override void DrawBack(UiContext ui)
    {
        var box = PanelRect(ui);
        // A danger dialog blends its frame colour 35% toward the danger colour.
        ui.Panel(box, 1f, FrameStyle.Panel, _danger ? Color.Lerp(UiTheme.Frame, UiTheme.Danger, 0.35f) : null);
        int y = box.Y + ui.Px(40);
        // The title is shown in upper case; in danger mode its gold is mixed 60% toward the danger
        // colour.
        ui.Text(UiFonts.Title, Title.ToUpperInvariant(), new Vector2(box.Center.X, y),
            _danger ? Color.Lerp(UiTheme.Gold, UiTheme.Danger, 0.6f) : UiTheme.Gold, Align.Center);
        y += (int)UiFonts.Title.LineHeight(ui.Scale) + ui.Px(8);
        ui.Divider(box.Center.X, y, ui.Px(420), UiTheme.Frame);
        y += ui.Px(30);
        ui.Paragraph(UiFonts.Body, Message, new Vector2(box.X + ui.Px(60), y),
            box.Width - ui.Px(120), UiTheme.Text, 1.3f, Align.Center);
    }
}

/// <summary>An OK-only prompt.</summary>
public sealed class MessageDialog : ConfirmDialog
{
    /// <summary>
    /// Passing null cancelText leaves OK as the only button, so Esc through the base OnBack runs
    /// onOk; a missing onOk becomes a no-op.
    /// </summary>
    public MessageDialog(MenuFlow flow, string title, string message, Action? onOk = null, bool error = true)
        : base(flow, title, message, "OK", onOk ?? (() => { }), error, null, null)
    {
        // OK is the one button: give it the primary treatment.
        Confirm.Style = ButtonStyle.Primary;
    }

    /// <summary>
    /// Replaces the base sound choice with the error cue and focuses the OK button.
    /// </summary>
    public override void OnEnter(UiContext ui) { ui.Play("ui_error"); W.Focus(Confirm); }
}

/// <summary>
/// The multiplayer wait: a magic rune turning, pulses orbiting and a rotating tip.
/// Esc cancels it when allowed.
/// </summary>
public sealed class LoadingScreen : MenuScreen
{
    /// <summary>
    /// Read and upper-cased on every draw, so changing it updates the screen at once.
    /// </summary>
    public string Status;
    public LoadingScreen(MenuFlow flow, string status, int tipSeed = -1) : base(flow)
    {
        Status = status;
        // A non-negative seed picks a fixed tip (23 with ten tips gives 3); a negative seed picks
        // one at random.
        _tip = tipSeed >= 0 ? tipSeed % Tips.Length : Random.Shared.Next(Tips.Length);
    }

    /// <summary>Whether Esc may leave the wait.</summary>
    public bool Cancellable = true;

    /// <summary>
    /// The tips shown in rotation under the loader.
    /// </summary>
    public static readonly string[] Tips =
    {
        "Jump over ground waves. Blink through everything else.",
        "Moving cancels an attack wind-up for free. Spells commit you; only Stop (X) cancels them.",
        "High ground is real: line of sight is a raycast, and blasts below a cliff cannot reach the top.",
        "Right-click a monster to attack it: you walk into reach, then keep attacking while you move and dodge.",
        "Units never block line of sight. Tracking attacks fly over a crowd to reach your target.",
        "Moving cancels any backswing. Weave steps between attacks to kite.",
        "Right-click the ground to walk. Press an ability key to arm it, then left-click to cast.",
        "Hold Alt to see your attack range.",
        "Press P to raise your open-world PvP flag, if you dare.",
        "Steps up to 0.35 m are walked; ledges up to 0.75 m are jumped; 1 m is a wall.",
    };

    private int _tip;
    private float _tipAge;

    protected override void Layout(UiContext ui) { }

    public override void Update(UiContext ui)
    {
        _tipAge += ui.Dt;
        // Every 6 seconds the next tip is shown, wrapping past the last; _tipAge is also the clock
        // for the fade in DrawBack.
        if (_tipAge > 6f) { _tipAge = 0; _tip = (_tip + 1) % Tips.Length; }
        base.Update(ui);
    }

    public override void OnBack(UiContext ui)
    {
        // When cancelling is not allowed Esc does nothing; otherwise it asks the flow to return to
        // the main menu rather than just closing this screen.
        if (!Cancellable) return;
        ui.Play("ui_back");
        Flow.RequestBackToMainMenu();
    }

    protected override void DrawBack(UiContext ui)
    {
        // The loader sits a little above mid-screen, at 44% of the height.
        var centre = new Vector2(ui.Screen.Width / 2f, ui.Screen.Height * 0.44f);
        float t = (float)ui.Time;

        // Title and rule up top.
        ui.Text(UiFonts.Title, "WEATHER VEINS", new Vector2(centre.X, ui.Px(70)),
            UiTheme.Gold * 0.85f, Align.Center);
        ui.Divider((int)centre.X,
            ui.Px(70) + (int)UiFonts.Title.LineHeight(ui.Scale) + ui.Px(4), ui.Px(420),
            UiTheme.Frame * 0.8f);

        // The rune, drawn additively.
        int R = ui.Px(54);
        var rune = ui.Skin.Vfx("magic_02");
        // A missing rune texture is skipped; otherwise it turns at -0.6 radians per second and is
        // scaled to 2.6 times R across.
        if (rune is not null)
            ui.Additive(() => ui.Sb.Draw(rune, centre, null, UiTheme.Gold * 0.35f, -t * 0.6f,
                new(rune.Width / 2f, rune.Height / 2f), R * 2.6f / rune.Width, SpriteEffects.None, 0));

        // Orbiting pulses carrying the gold, chasing round behind its tail.
        const int Pulses = 12;
        for (int i = 0; i < Pulses; i++)
        {
            // Twelve pulses 30 degrees apart, the first at the top of the ring.
            float a = i / (float)Pulses * MathF.Tau - MathF.PI / 2;
            // cycle runs 0..12 and wraps 1.6 times a second. behind is the pulse's distance from
            // it modulo 12, and glow falls linearly to zero at 9 with a floor of 0.15. With cycle
            // 4.5, pulse 5 has behind 0.5 and glow about 0.94, while pulse 4 has behind 11.5 and
            // glow 0.15.
            float cycle = t * 1.6f % 1f * Pulses;
            float behind = (i - cycle + Pulses) % Pulses;   // how far the pulse trails its head
            float glow = MathF.Max(0.15f, 1f - behind / (Pulses * 0.75f));
            // glow sets the dot size, from 0.7 to 1.2 times 7 px, and scales the colour as well.
            int dot = (int)(ui.Px(7) * (0.7f + 0.5f * glow));
            var p = centre + new Vector2(MathF.Cos(a), MathF.Sin(a)) * R;
            ui.Sb.Draw(ui.Skin.Disc, new Rectangle((int)p.X - dot, (int)p.Y - dot, dot * 2, dot * 2),
                Color.Lerp(UiTheme.FrameDim, UiTheme.FrameBright, glow) * glow);
        }

        // Status, with cycling dots.
        string status = Status.ToUpperInvariant();
        var font = UiFonts.Title;
        ui.Text(font, status, new Vector2(centre.X, centre.Y + R + ui.Px(50)), UiTheme.Text, Align.Center);
        // Zero to three dots cycle 2.5 steps a second, drawn after the centred status so the
        // status text does not shift.
        int dotsN = (int)(t * 2.5f) % 4;
        ui.Text(font, new string('.', dotsN),
            new Vector2(centre.X + ui.Measure(font, status).X / 2 + ui.Px(4), centre.Y + R + ui.Px(50)),
            UiTheme.Text, Align.Left);

        // The tip under its frame.
        var tipBox = new Rectangle(ui.Screen.Width / 2 - ui.Px(560), ui.Screen.Height - ui.Px(250),
            ui.Px(1120), ui.Px(140));
        ui.Panel(tipBox, 0.95f, FrameStyle.Panel, UiTheme.FrameDim);
        // Fades in over the first 0.4 s and out over the last 0.4 s before the switch at 6 s: at
        // 0.2 s fade is 0.5, at 5.9 s it is 0.25.
        float fade = MathHelper.Clamp(MathF.Min(_tipAge / 0.4f, (6f - _tipAge) / 0.4f), 0, 1);
        int ic = ui.Px(36);
        ui.Icon(ui.Skin.Icon("information"),
            new Rectangle(tipBox.X + ui.Px(44), tipBox.Center.Y - ic / 2, ic, ic), UiTheme.Gold * fade);
        ui.Text(UiFonts.Small, "TIP", new Vector2(tipBox.X + ui.Px(100), tipBox.Y + ui.Px(30)),
            UiTheme.Gold * fade);
        ui.Paragraph(UiFonts.Body, Tips[_tip],
            new Vector2(tipBox.X + ui.Px(100), tipBox.Y + ui.Px(62)),
            tipBox.Width - ui.Px(150), UiTheme.Text * fade, 1.25f, Align.Left);
    }

    protected override void DrawFront(UiContext ui)
    {
        // The hint is shown only when OnBack would act on Esc.
        if (Cancellable)
            Hints(ui, [("Esc", "Cancel")]);
    }
}
