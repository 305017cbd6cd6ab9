/*
 * A panel with a PvP leaderboard under a subtitle showing the local character's own kills, deaths
 * and bounty. The board fills in asynchronously. OnEnter and the Refresh button call RequestTop,
 * and the client's TopResultReceived event, subscribed in the constructor, delivers the entries to
 * OnTop. Layout places the list between a header strip and a bottom row of buttons. DrawBack
 * writes the Leaderboard section title into that header strip.
 */
using Cross_platform.Game.App;
using Cross_platform.Game.UI.Kit;
using Cross_platform.Game.UI.Screens;
using Cross_platform.Net.Client;
using Cross_platform.Shared.Packets;
using Microsoft.Xna.Framework;

namespace Cross_platform.Game.UI.InGame;

/// <summary>PvP standings: your record plus the top of the board.</summary>
public sealed class PvpScreen : PanelScreen
{
    public override int PanelIndex => 5;

    private readonly GameClient _client;
    private readonly ScrollList<TopEntryDto> _board = new() { EmptyText = "No one has a PvP kill yet." };
    private readonly Button _refresh, _close;

    public PvpScreen(MenuFlow flow, GameClient client) : base(flow)
    {
        _client = client;
        // The subscription is made once here, not in OnEnter, so reopening the panel does not add
        // another handler.
        client.TopResultReceived += OnTop;
        _board.DrawItem = DrawRow;
        W.Add(_board);
        _refresh = W.Add(new Button("Refresh", () => _client.RequestTop(), ButtonStyle.Primary));
        _close = W.Add(new Button("Close", Close));
    }

    public override void OnEnter(UiContext ui)
    {
        ui.Play("ui_open");
        // Asks for fresh standings each time the panel opens. The list shows its empty text or the
        // old rows until OnTop runs.
        _client.RequestTop();
        W.Focus(_close);
    }

    private void OnTop(StcTopResultPacket pkt)
    {
        // Replaces the rows and passes the current selection back to SetItems.
        _board.SetItems(pkt.Entries, _board.Selected);
    }

    private static void DrawRow(UiContext ui, TopEntryDto e, Rectangle row, bool selected, bool hovered)
    {
        if (selected) ui.Fill(row, UiTheme.Gold * 0.12f);
        else if (hovered) ui.Fill(row, UiTheme.Frame * 0.08f);
        // The name column stops 220 px from the right edge, which leaves room for the kill and
        // death column and the bounty.
        ui.TextIn(UiFonts.Body, e.Name, new Rectangle(row.X + ui.Px(12), row.Y, row.Width - ui.Px(220), row.Height));
        ui.TextIn(UiFonts.Small, $"{e.Kills}K / {e.Deaths}D", new Rectangle(row.Right - ui.Px(220), row.Y, ui.Px(120), row.Height),
            UiTheme.TextMuted, Align.Left, ui.Px(14));
        // Bounty is right-aligned across the whole row with 14 px of padding, inside the space the
        // name column leaves free.
        ui.TextIn(UiFonts.Small, $"{e.Bounty}g", row, UiTheme.Gold, Align.Right, ui.Px(14));
    }

    private Rectangle PanelRect(UiContext ui)
        => ui.Centered(700, 600);

    protected override void Layout(UiContext ui)
    {
        Rectangle panel = PanelRect(ui);
        Rectangle c = ContentArea(ui, panel, subtitle: true);
        int header = ui.Px(30);
        int rowH = ui.Px(52);
        int gap = ui.Px(10);

        // The list gets whatever height remains after the 30 px header, the button row and one
        // gap.
        _board.Bounds = new Rectangle(c.X, c.Y + header, c.Width, c.Height - header - rowH - gap);

        int by = _board.Bounds.Bottom + gap;
        int half = (c.Width - gap) / 2;
        _refresh.Bounds = new Rectangle(c.X, by, half, rowH);
        _close.Bounds = new Rectangle(c.X + half + gap, by, half, rowH);
    }

    protected override void DrawBack(UiContext ui)
    {
        // Character may be null, for example before the character has loaded. Each stat then shows
        // 0.
        var me = _client.Character;
        DrawTitledPanel(ui, PanelRect(ui), "PVP STANDINGS",
            $"You: {me?.PvpKills ?? 0} kills, {me?.PvpDeaths ?? 0} deaths, {me?.Bounty ?? 0} bounty on your head");
        Rectangle panel = PanelRect(ui);
        Rectangle c = ContentArea(ui, panel, subtitle: true);
        // Draws the section title at c.Y, inside the header space that Layout left above the list.
        Section(ui, "Leaderboard", c.X, c.Y, c.Width);
    }

    protected override void DrawHints(UiContext ui) => Hints(ui, ("Esc", "Close"));
}
