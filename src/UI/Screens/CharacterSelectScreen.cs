/*
 * Shows a character-selection menu: a scroll list of the account's characters on the left, a
 * preview of the highlighted one on the right, and buttons to enter, create, delete or leave. Each
 * CharactersChanged event rebuilds the list from the service, keeping the selection on the same
 * character ID, and errors appear as a red status line under the Enter button. Delete and Leave go
 * through confirmation dialogs pushed onto the menu flow, and New pushes a CharacterCreateScreen.
 * Detach removes the two event handlers.
 */
using Cross_platform.Game.UI.Kit;
using Microsoft.Xna.Framework;
using Cross_platform.Shared.DTOs;

namespace Cross_platform.Game.UI.Screens;

/// <summary>
/// Lists the account's characters with a preview of the highlighted one.
/// </summary>
public sealed class CharacterSelectScreen : MenuScreen
{
    private readonly ICharacterService _svc;

    private readonly ScrollList<CharacterSummaryDto> _list;
    private readonly Button _enter, _create, _delete, _back;

    /// <summary>
    /// Status line under the Enter button; _statusError picks danger red over gold.
    /// </summary>
    private string _status = "";
    private bool _statusError;

    /// <summary>One line shown above the panels.</summary>
    public string Banner = "";

    public CharacterSelectScreen(Cross_platform.Game.App.MenuFlow flow, ICharacterService svc) : base(flow)
    {
        _svc = svc;

        // Rows are 88 px tall with 10 px gaps and are drawn by DrawRow; activating a row does the
        // same as the Enter button.
        _list = W.Add(new ScrollList<CharacterSummaryDto>
        {
            RowHeight = 88f, RowGap = 10f,
            DrawItem = DrawRow,
            EmptyText = "No characters yet",
            OnActivateItem = _ => Enter(),
        });

        _enter = W.Add(new Button("Enter world", Enter, ButtonStyle.Primary) { Icon = flow.Ui.Skin.Icon("right") });
        _create = W.Add(new Button("New", () => flow.Push(new CharacterCreateScreen(flow, svc)))
        { Icon = flow.Ui.Skin.Icon("plus") });
        // Delete is shown only when the service allows it, and Layout uses that visibility to pick
        // two or three button columns.
        _delete = W.Add(new Button("Delete", AskDelete, ButtonStyle.Danger)
        { Icon = flow.Ui.Skin.Icon("trashcan"), Visible = svc.CanDelete });
        _back = W.Add(new Button("Leave", () => OnBack(flow.Ui)) { Icon = flow.Ui.Skin.Icon("exitLeft") });

        _svc.CharactersChanged += Refresh;
        _svc.Error += OnError;
        // The first Refresh fills the list and sets the button states without waiting for an
        // event.
        Refresh();
    }

    public void Detach()
    {
        _svc.CharactersChanged -= Refresh;
        _svc.Error -= OnError;
    }

    private void OnError(string m) { _status = m; _statusError = true; }

    public void SelectByName(string name)
    {
        // Case-insensitive match; with no match the selection stays as it was.
        var i = _list.Items.FindIndex(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (i >= 0) _list.Selected = i;
    }

    private void Refresh()
    {
        // The ID is read before the items are replaced so the selection can follow that character
        // after the list changes.
        var prev = _list.Current?.CharacterId;
        _list.SetItems(_svc.Characters);
        if (prev is not null)
        {
            var i = _list.Items.FindIndex(c => c.CharacterId == prev);
            if (i >= 0) _list.Selected = i;
        }
        // An empty list disables both Enter and Delete.
        _enter.Enabled = _list.Items.Count > 0;
        _delete.Enabled = _list.Items.Count > 0;
    }

    private void Enter()
    {
        var c = _list.Current;
        if (c is null) return;
        _status = "Entering the world as " + c.Name + "...";
        _statusError = false;
        Flow.Ui.Play("ui_confirm");
        Flow.EnterWorld(c);
    }

    private void AskDelete()
    {
        var c = _list.Current;
        if (c is null) return;
        // The lambda captures this character, so confirming deletes it even if the selection moves
        // meanwhile; the updated list comes back through Refresh.
        Flow.Push(new ConfirmDialog(Flow, "Delete character?",
            $"{c.Name} (level {c.Level}) will be gone for good.",
            "Delete", () => _svc.Delete(c.CharacterId),
            danger: true, cancelText: "Cancel"));
    }

    // ---------------------------------------------------------------

    public override void OnEnter(UiContext ui) => W.Focus(_list.Items.Count > 0 ? _enter : _create);

    public override void OnBack(UiContext ui)
    {
        // Escape and Leave never disconnect directly; they only open this confirmation.
        Flow.Push(new ConfirmDialog(Flow, "Leave?", "Disconnect and return to the main menu.",
            "Leave", Flow.RequestBackToMainMenu, danger: false, cancelText: "Cancel"));
    }

    private (Rectangle panel, Rectangle preview) Panels(UiContext ui)
    {
        var area = ui.Centered(1560, 820);
        var left = ui.Px(660);
        return (new Rectangle(area.X, area.Y, left, area.Height),
            new Rectangle(area.X + left + ui.Px(36), area.Y, area.Width - left - ui.Px(36), area.Height));
    }

    protected override void Layout(UiContext ui)
    {
        var (panel, preview) = Panels(ui);
        var c = ContentArea(ui, panel, subtitle: false);

        var btnH = ui.Px(56);
        var gap = ui.Px(14);
        var bRow = panel.Bottom - ui.Px(48) - btnH;
        _list.Bounds = new Rectangle(c.X - ui.Px(16), c.Y, c.Width + ui.Px(32), bRow - c.Y - ui.Px(22));

        var cols = _delete.Visible ? 3 : 2;
        // With Delete visible the width is shared by three buttons and two 14 px gaps, otherwise
        // by two buttons and one gap.
        var bw = (c.Width + ui.Px(32) - gap * (cols - 1)) / cols;
        var bx = c.X - ui.Px(16);
        _create.Bounds = new Rectangle(bx, bRow, bw, btnH); bx += bw + gap;
        if (_delete.Visible) { _delete.Bounds = new Rectangle(bx, bRow, bw, btnH); bx += bw + gap; }
        _back.Bounds = new Rectangle(bx, bRow, bw, btnH);

        // Enter is 400×70 px, centred in the preview, with its bottom 48 px above the preview's
        // bottom.
        _enter.Bounds = new Rectangle(preview.Center.X - ui.Px(200), preview.Bottom - ui.Px(48) - ui.Px(70),
            ui.Px(400), ui.Px(70));
    }

    protected override void DrawBack(UiContext ui)
    {
        var (panel, preview) = Panels(ui);
        DrawTitledPanel(ui, panel, "CHARACTERS", null);
        ui.Panel(preview, 1f, FrameStyle.Panel);

        var cur = _list.Current;
        var vocation = cur?.Vocation ?? Cross_platform.Shared.Enums.VocationId.None;
        // The board leaves 150 px on top for the name and level and 200 px below for the Enter
        // button and status.
        var board = new Rectangle(preview.X + ui.Px(40), preview.Y + ui.Px(150),
            preview.Width - ui.Px(80), preview.Height - ui.Px(150) - ui.Px(200));

        if (cur is not null)
        {
            ui.Text(UiFonts.Title, cur.Name.ToUpperInvariant(),
                new Vector2(preview.Center.X, preview.Y + ui.Px(40)), UiTheme.Text, Align.Center, shadow: true);
            ui.Text(UiFonts.Body, $"LEVEL {cur.Level}  {UiTheme.VocationName(vocation).ToUpperInvariant()}",
                new Vector2(preview.Center.X, preview.Y + ui.Px(96)), UiTheme.ForVocation(vocation),
                Align.Center, shadow: true);
            // The preview always draws appearance index 0.
            CharacterVisuals.DrawPreview(ui, board, 0, vocation, Flow.Preview, Flow.LastGameTime);
        }
        else
        {
            ui.Text(UiFonts.Title, "NO HEROES YET", new Vector2(preview.Center.X, preview.Y + ui.Px(40)),
                UiTheme.TextMuted, Align.Center, shadow: true);
            ui.Paragraph(UiFonts.Small, "Create your first character to step into the Proving Grounds.",
                new Vector2(board.X, board.Center.Y), board.Width, UiTheme.TextMuted, 1.3f, Align.Center);
        }

        if (Banner.Length > 0)
            ui.Text(UiFonts.Small, Banner, new Vector2(ui.Screen.Width / 2f, panel.Y - ui.Px(44)),
                UiTheme.Accent, Align.Center, shadow: true);
    }

    protected override void DrawFront(UiContext ui)
    {
        var preview = Panels(ui).preview;
        // The status is drawn in DrawFront, just under the Enter button.
        if (_status.Length > 0)
            ui.Text(UiFonts.Small, _status, new Vector2(preview.Center.X, _enter.Bounds.Bottom + ui.Px(14)),
                _statusError ? UiTheme.Danger : UiTheme.Gold, Align.Center, shadow: true);

        Hints(ui, ("Up / Down", "Choose"), ("Enter", "Select"), ("Esc", "Leave"));
    }

    private void DrawRow(UiContext ui, CharacterSummaryDto c, Rectangle row, bool sel, bool hover)
    {
        var tint = UiTheme.ForVocation(c.Vocation);

        ui.Fill(row, sel ? new Color(60, 48, 30) * 0.9f : hover ? Color.White * 0.05f : Color.White * 0.02f);
        if (sel)
        {
            ui.Outline(row, UiTheme.Frame, Math.Max(1, ui.Px(2)));
            ui.Fill(new Rectangle(row.X, row.Y, ui.Px(5), row.Height), UiTheme.Gold);
        }

        var badge = row.Height - ui.Px(22);
        var disc = new Rectangle(row.X + ui.Px(20), row.Y + ui.Px(11), badge, badge);
        ui.Sb.Draw(ui.Skin.Disc, disc, Color.Lerp(tint, Color.Black, 0.6f));
        var ic = disc; ic.Inflate(-badge / 4, -badge / 4);
        ui.Icon(CharacterVisuals.Icon(ui, c.Vocation), ic, tint);

        var tx = disc.Right + ui.Px(20);
        ui.Text(UiFonts.Body, c.Name, new Vector2(tx, row.Y + ui.Px(16)), sel ? UiTheme.FrameBright : UiTheme.Text,
            Align.Left, shadow: true);
        ui.Text(UiFonts.Small, UiTheme.VocationName(c.Vocation).ToUpperInvariant(),
            new Vector2(tx, row.Y + ui.Px(50)), tint, Align.Left, shadow: true);

        var lv = $"LV {c.Level}";
        ui.Text(UiFonts.Number, lv, new Vector2(row.Right - ui.Px(22), row.Y + ui.Px(16)), UiTheme.Gold,
            Align.Right, shadow: true);
        // A LastLogin within one year of DateTime.MinValue, such as the default value, hides the
        // date.
        if (c.LastLogin > DateTime.MinValue.AddYears(1))
            ui.Text(UiFonts.Small, c.LastLogin.ToString("MMM d"), new Vector2(row.Right - ui.Px(22), row.Y + ui.Px(50)),
                UiTheme.TextMuted, Align.Right, shadow: true);
    }
}
