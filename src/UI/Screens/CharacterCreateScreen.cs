/*
 * Runs a character-creation menu: a name box, one card per playable class, an appearance selector
 * and Create/Back buttons, with a live preview panel beside them. Create checks and reshapes the
 * name, records the current character count and asks the character service to create the
 * character. The outcome arrives through the service's CharactersChanged or Error events, which
 * the constructor subscribes to. A pending name marks a request in flight, and events that arrive
 * without one are ignored. Detach unsubscribes both handlers, on success or when the player backs
 * out.
 */
using Cross_platform.Game.UI.Kit;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Cross_platform.Shared.DTOs;
using Cross_platform.Shared.Enums;

namespace Cross_platform.Game.UI.Screens;

/// <summary>Pick a name, a class, and what you look like.</summary>
public sealed class CharacterCreateScreen : MenuScreen
{
    private readonly ICharacterService _svc;

    private readonly TextBox _name;
    private readonly ClassCard[] _cards;
    private readonly Selector _appearance;
    private readonly Button _create, _back;

    /// <summary>
    /// Currently chosen class, changed by Choose and Prefill and read by each ClassCard to decide
    /// its highlight.
    /// </summary>
    private VocationId _cls = VocationId.Knight;
    /// <summary>
    /// _pendingName is non-null only between Create and the first success or error event that
    /// follows; DrawBack shows "Creating..." while it is set.
    /// </summary>
    private string _error = "", _pendingName;
    /// <summary>
    /// Character count taken just before the create request; success is recognised when the list
    /// grows beyond it.
    /// </summary>
    private int _countAtCreate;
    /// <summary>
    /// When true, Back returns to the main menu instead of closing this screen.
    /// </summary>
    public bool FirstCharacter;

    public CharacterCreateScreen(Cross_platform.Game.App.MenuFlow flow, ICharacterService svc) : base(flow)
    {
        _svc = svc;

        // The letter filter limits what can be typed, and submitting the box runs the same Create
        // as the button.
        _name = W.Add(new TextBox("2 - 16 letters") { Caption = "Name", MaxLength = 16, Filter = char.IsLetter });
        _name.OnSubmit = _ => Create();

        // One card per playable class, added in that order; Layout stacks them top to bottom in
        // the same order.
        _cards = CharacterVisuals.Playable.Select(v => W.Add(new ClassCard(v, this))).ToArray();

        _appearance = W.Add(new Selector("Appearance",
            Enumerable.Range(1, Appearance.Count).Select(i => $"Style {i}").ToArray(), 0) { LabelFraction = 0.36f });

        _create = W.Add(new Button("Create", Create, ButtonStyle.Primary) { Icon = flow.Ui.Skin.Icon("checkmark") });
        _back = W.Add(new Button("Back", () => OnBack(flow.Ui)));

        _svc.CharactersChanged += OnList;
        _svc.Error += OnError;
    }

    public VocationId Class => _cls;

    /// <summary>
    /// The name is shown as given and only reshaped on Create; an out-of-range appearance, say 99,
    /// is clamped to Count - 1.
    /// </summary>
    public void Prefill(string name, VocationId cls, int appearance = 0)
    {
        _name.Text = name;
        _cls = cls;
        _appearance.Index = Math.Clamp(appearance, 0, Appearance.Count - 1);
    }

    internal void Choose(VocationId v, UiContext ui)
    {
        // Choosing the already-selected class does nothing and plays no sound, which matters
        // because ClassCard.Update can call this on every frame of navigation.
        if (_cls == v) return;
        _cls = v;
        ui.Play("ui_click");
    }

    public void Detach()
    {
        _svc.CharactersChanged -= OnList;
        _svc.Error -= OnError;
    }

    private void OnError(string m)
    {
        // Errors that arrive while no request of ours is pending are ignored.
        if (_pendingName is null) return;
        _error = m;
        _pendingName = null;
        Flow.Ui.Play("ui_error");
    }

    private void OnList()
    {
        // A change that does not grow the list leaves the request pending; with 3 characters at
        // Create, a refresh still showing 3 is skipped.
        if (_pendingName is null || _svc.Characters.Count <= _countAtCreate) return;
        var name = _pendingName;
        _pendingName = null;
        // Unsubscribe before handing off so later service events no longer reach this screen.
        Detach();
        Flow.CharacterCreated(name);
    }

    private void Create()
    {
        var n = _name.Text.Trim();
        // Length is checked after trimming, so "  a " becomes "a" and is rejected.
        if (n.Length < 2)
        {
            _name.Invalid = true;
            _error = "Your name needs at least 2 letters.";
            Flow.Ui.Play("ui_error");
            return;
        }
        // First letter upper, the rest lower: "aLIcE" becomes "Alice"; the check above guarantees
        // n[1..] exists.
        n = char.ToUpperInvariant(n[0]) + n[1..].ToLowerInvariant();

        _error = "";
        _pendingName = n;
        // The snapshot must precede the request so OnList can compare against it.
        _countAtCreate = _svc.Characters.Count;
        Flow.Ui.Play("ui_confirm");
        _svc.Create(n, _cls, (byte)_appearance.Index);
    }

    // ---------------------------------------------------------------

    public override void OnEnter(UiContext ui) => W.Focus(_name);

    public override void OnBack(UiContext ui)
    {
        ui.Play("ui_back");
        // Leaving also unsubscribes, so a late event cannot push CharacterCreated after the player
        // backed out.
        Detach();
        if (FirstCharacter) Flow.RequestBackToMainMenu();
        else Close();
    }

    /// <summary>
    /// Splits a centred 1560×840 design area into a left form panel of 820 px and the preview on
    /// the right after a 36 px gap; Layout and DrawBack both call it so they agree.
    /// </summary>
    private (Rectangle panel, Rectangle preview) Panels(UiContext ui)
    {
        var area = ui.Centered(1560, 840);
        var left = ui.Px(820);
        return (new Rectangle(area.X, area.Y, left, area.Height),
            new Rectangle(area.X + left + ui.Px(36), area.Y, area.Width - left - ui.Px(36), area.Height));
    }

    protected override void Layout(UiContext ui)
    {
        var (panel, _) = Panels(ui);
        var c = ContentArea(ui, panel, subtitle: false);

        // Name box height: 56 px plus one small line plus 6 px; DrawBack repeats this formula to
        // place the CLASS label, so the two must stay in step.
        var nameH = ui.Px(56) + (int)UiFonts.Small.LineHeight(ui.Scale) + ui.Px(6);
        var y = c.Y;
        _name.Bounds = new Rectangle(c.X, y, c.Width, nameH);
        // Leaves room for the CLASS heading: a 30 px gap, one small line, then 14 px before the
        // first card.
        y += nameH + ui.Px(30) + (int)UiFonts.Small.LineHeight(ui.Scale) + ui.Px(14);

        var cardH = ui.Px(104);
        var gap = ui.Px(12);
        foreach (var card in _cards)
        {
            card.Bounds = new Rectangle(c.X, y, c.Width, cardH);
            y += cardH + gap;
        }

        y += ui.Px(14);
        _appearance.Bounds = new Rectangle(c.X - ui.Px(18), y, c.Width + ui.Px(18), ui.Px(60));

        var btnH = ui.Px(62);
        var bRow = panel.Bottom - ui.Px(48) - btnH;
        // Back and Create split the row evenly, with a 20 px gap between them.
        var bw = (c.Width - ui.Px(20)) / 2;
        _back.Bounds = new Rectangle(c.X, bRow, bw, btnH);
        _create.Bounds = new Rectangle(c.X + bw + ui.Px(20), bRow, bw, btnH);
    }

    protected override void DrawBack(UiContext ui)
    {
        var (panel, preview) = Panels(ui);
        var content = DrawTitledPanel(ui, panel, "NEW CHARACTER", null);

        var nameH = ui.Px(56) + (int)UiFonts.Small.LineHeight(ui.Scale) + ui.Px(6);
        ui.Text(UiFonts.Small, "CLASS",
            new Vector2(content.X + ui.Px(2), content.Y + nameH + ui.Px(30)),
            UiTheme.TextMuted, Align.Left, shadow: true);

        // preview
        ui.Panel(preview, 1f, FrameStyle.Panel);

        // Uses the same capitalisation as Create but without trimming; an empty box shows
        // "Unnamed" in the disabled colour.
        var disp = _name.Text.Length == 0 ? "Unnamed"
            : char.ToUpperInvariant(_name.Text[0]) + _name.Text[1..].ToLowerInvariant();
        ui.Text(UiFonts.Title, disp.ToUpperInvariant(),
            new Vector2(preview.Center.X, preview.Y + ui.Px(40)),
            _name.Text.Length > 0 ? UiTheme.Text : UiTheme.TextDisabled, Align.Center, shadow: true);
        ui.Text(UiFonts.Body, $"LEVEL 1  {_cls.ToString().ToUpperInvariant()}",
            new Vector2(preview.Center.X, preview.Y + ui.Px(96)), UiTheme.ForVocation(_cls), Align.Center, shadow: true);

        var board = new Rectangle(preview.X + ui.Px(40), preview.Y + ui.Px(150),
            preview.Width - ui.Px(80), preview.Height - ui.Px(190));
        CharacterVisuals.DrawPreview(ui, board, _appearance.Index, _cls, Flow.Preview, Flow.LastGameTime);

        // A stored error is shown in place of the "Creating..." notice.
        if (_error.Length > 0)
            ui.Text(UiFonts.Small, _error, new Vector2(panel.Center.X, _create.Bounds.Y - ui.Px(36)),
                UiTheme.Danger, Align.Center, shadow: true);
        else if (_pendingName is not null)
            ui.Text(UiFonts.Small, "Creating...", new Vector2(panel.Center.X, _create.Bounds.Y - ui.Px(36)),
                UiTheme.Gold, Align.Center, shadow: true);
    }

    protected override void DrawFront(UiContext ui)
    {
        Hints(ui, ("Tab", "Next"), ("Enter", "Create"), ("Esc", "Back"));
    }

    // -------------------------------------------------------------------

    private sealed class ClassCard : Widget
    {
        private readonly VocationId _v;
        private readonly CharacterCreateScreen _owner;

        public ClassCard(VocationId v, CharacterCreateScreen owner) { _v = v; _owner = owner; }

        public override void OnActivate(UiContext ui) => _owner.Choose(_v, ui);

        public override void Update(UiContext ui, bool focused)
        {
            // Keyboard or pad navigation that lands on a card selects its class, unless the mouse
            // is hovering it.
            if (focused && !Hovered && ui.Input.Nav != NavDir.None) _owner.Choose(_v, ui);
        }

        public override void Draw(UiContext ui, bool focused)
        {
            var on = _owner.Class == _v;
            var tint = UiTheme.ForVocation(_v);
            var b = Bounds;

            ui.Fill(b, on ? new Color(52, 42, 28) * 0.95f
                        : focused ? Color.White * 0.06f : Color.White * 0.025f);
            ui.Outline(b, on ? UiTheme.Frame : focused ? UiTheme.FrameDim : UiTheme.FrameDim * 0.5f,
                Math.Max(1, ui.Px(2)));
            if (on) ui.Fill(new Rectangle(b.X, b.Y, ui.Px(5), b.Height), tint);

            // Badge side is card height minus 28 px and the icon is inset by a quarter of it on
            // each side; at 104 px that gives a 76 px disc and a 38 px icon.
            var badge = b.Height - ui.Px(28);
            var disc = new Rectangle(b.X + ui.Px(22), b.Y + ui.Px(14), badge, badge);
            ui.Sb.Draw(ui.Skin.Disc, disc, Color.Lerp(tint, Color.Black, on ? 0.45f : 0.7f));
            var ic = disc; ic.Inflate(-badge / 4, -badge / 4);
            ui.Icon(CharacterVisuals.Icon(ui, _v), ic, on ? Color.White : tint);

            var tx = disc.Right + ui.Px(22);
            ui.Text(UiFonts.Body, _v.ToString().ToUpperInvariant(), new Vector2(tx, b.Y + ui.Px(14)),
                on ? tint : UiTheme.Text, Align.Left, shadow: true);

            // Each description line is fitted to the space right of the badge and spaced 1.15 line
            // heights apart, starting 48 px down.
            var lines = CharacterVisuals.Description(_v).Split('\n');
            var lh = UiFonts.Small.LineHeight(ui.Scale) * 1.15f;
            for (var i = 0; i < lines.Length; i++)
                ui.Text(UiFonts.Small, UiFonts.Small.Fit(lines[i], b.Right - tx - ui.Px(20), ui.Scale),
                    new Vector2(tx, b.Y + ui.Px(48) + i * lh),
                    on ? UiTheme.Text : UiTheme.TextMuted, Align.Left, shadow: true);

            if (on)
            {
                var ck = ui.Px(26);
                ui.Icon(ui.Skin.Icon("checkmark"),
                    new Rectangle(b.Right - ck - ui.Px(18), b.Y + ui.Px(16), ck, ck), UiTheme.Gold);
            }
        }
    }
}
