/*
 * Shows the player's guild state from roster packets the client receives, and performs every guild
 * action by sending chat commands through the client. The constructor subscribes to the client's
 * roster and character-state events, and OnEnter asks for a fresh roster each time the panel
 * opens. Each roster packet replaces _data, which layout, drawing and the leave dialog all read.
 * Layout switches between a founding view and a roster view depending on whether that packet
 * carries a guild name.
 */
using System;
using Cross_platform.Game.App;
using Cross_platform.Game.UI.Kit;
using Cross_platform.Game.UI.Screens;
using Cross_platform.Net.Client;
using Cross_platform.Shared.Packets;
using Microsoft.Xna.Framework;

namespace Cross_platform.Game.UI.InGame
{
    /// <summary>
    /// The guild panel: create and name a guild (if not in one), see the roster, invite a player by name,
    /// or leave. Guild actions go through chat commands (/guild create, /guild invite, /guild leave), so
    /// this panel uses those commands rather than duplicating the server logic.
    /// </summary>
    public sealed class GuildScreen : PanelScreen
    {
        private readonly GameClient _client;
        /// <summary>
        /// Initialised here so the field is never null before the first roster arrives; each
        /// received packet replaces it whole rather than merging into it.
        /// </summary>
        private StcGuildRosterPacket _data = new StcGuildRosterPacket();

        private readonly ScrollList<GuildMemberDto> _roster =
            new ScrollList<GuildMemberDto>() { EmptyText = "No members." };
        private readonly TextBox _nameBox = new TextBox("Guild name", "") { Caption = "Name", MaxLength = 24 };
        private readonly TextBox _inviteBox = new TextBox("Player name", "") { Caption = "Invite", MaxLength = 24 };
        private readonly Button _found;
        private readonly Button _invite;
        private readonly Button _leave;
        private readonly Button _close;

        public override int PanelIndex => 4;

        public GuildScreen(MenuFlow flow, GameClient client) : base(flow)
        {
            _client = client;
            // Any character-state change triggers a new roster request, so the roster refreshes
            // without the player reopening the panel.
            client.InventoryChanged  += OnInventoryChanged;
            client.GuildRosterReceived += OnRoster;
            _roster.DrawItem = DrawRow;

            W.Add(_roster);
            W.Add(_nameBox);
            _found = W.Add(new Button("Found Guild", () =>
            {
                // The name is trimmed, so a blank or whitespace-only entry sends nothing; the box
                // keeps its text after sending.
                if (_nameBox.Text.Trim().Length > 0) _client.Chat("/guild create " + _nameBox.Text.Trim());
            }, ButtonStyle.Primary));
            W.Add(_inviteBox);
            _invite = W.Add(new Button("Invite", () =>
            {
                if (_inviteBox.Text.Trim().Length > 0)
                {
                    _client.Chat("/guild invite " + _inviteBox.Text.Trim());
                    // Clearing only after a send leaves a whitespace-only entry in place and
                    // readies the box for the next name.
                    _inviteBox.Text = "";
                }
            }, ButtonStyle.Primary));
            _leave = W.Add(new Button("Leave Guild", () =>
            {
                // The guild name is read when the button is clicked, so the dialog names the guild
                // from the latest roster; the leave command is sent only if the player confirms.
                Flow.PushInGame(new ConfirmDialog(Flow, "Leave guild?",
                    $"Leave \"{_data.GuildName}\"? If you're the leader this disbands it for everyone.",
                    "Leave", () => _client.Chat("/guild leave"), danger: true));
            }));
            _close = W.Add(new Button("Close", Close));
        }

        public override void OnEnter(UiContext ui)
        {
            ui.Play("ui_open");
            // Until the reply arrives, the panel shows whatever roster _data already holds.
            _client.RequestGuildRoster();
            W.Focus(_close);
        }

        /// <summary>
        /// The state argument is ignored; the event only serves as a signal to refetch the roster.
        /// </summary>
        private void OnInventoryChanged(Shared.DTOs.CharacterFullStateDto s) => _client.RequestGuildRoster();

        private void OnRoster(StcGuildRosterPacket pkt)
        {
            _data = pkt;
            // The current selection is passed along, so a refresh does not reset which roster row
            // is selected.
            _roster.SetItems(_data.Members, _roster.Selected);
        }

        private static void DrawRow(UiContext ui, GuildMemberDto m, Rectangle row, bool selected, bool hovered)
        {
            // Selection takes precedence over hover, so a selected row never shows the hover tint.
            if (selected) ui.Fill(row, UiTheme.Gold * 0.12f);
            else if (hovered) ui.Fill(row, UiTheme.Frame * 0.08f);
            // The name rectangle stops 90 px short of the right edge, leaving room for the
            // right-aligned status text drawn across the full row.
            ui.TextIn(UiFonts.Body, m.IsLeader ? m.Name + " (leader)" : m.Name,
                new Rectangle(row.X + ui.Px(12), row.Y, row.Width - ui.Px(90), row.Height),
                UiTheme.Text, Align.Left, 0, middle: true);
            ui.TextIn(UiFonts.Small, m.Online ? "online" : "offline", row,
                m.Online ? UiTheme.Gold : UiTheme.TextMuted, Align.Right, pad: ui.Px(14), middle: true);
        }

        /// <summary>
        /// Membership is judged only by a non-empty guild name in the latest roster packet.
        /// </summary>
        private bool InGuild => _data.GuildName.Length > 0;

        private Rectangle PanelRect(UiContext ui) => ui.Centered(700, 620);

        protected override void Layout(UiContext ui)
        {
            Rectangle panel = PanelRect(ui);
            Rectangle body = ContentArea(ui, panel);
            int rowH = ui.Px(52), gap = ui.Px(10);

            // Visibility is reset on every layout pass, so the controls swap as soon as a roster
            // changes the state.
            _nameBox.Visible = _found.Visible = !InGuild;
            _roster.Visible = _invite.Visible = _inviteBox.Visible = _leave.Visible = InGuild;

            if (!InGuild)
            {
                int y = body.Y + ui.Px(20);
                _nameBox.Bounds = new Rectangle(body.X, y, body.Width, ui.Px(68));
                y += ui.Px(68) + gap;
                _found.Bounds = new Rectangle(body.X, y, body.Width, rowH);
                // Close is 200 px wide, centred horizontally and placed flush with the bottom of
                // the body.
                _close.Bounds = new Rectangle(body.X + (body.Width - ui.Px(200)) / 2, body.Bottom - rowH, ui.Px(200), rowH);
                return;
            }

            // The roster takes whatever height remains below its section header (30 px) after
            // reserving the 68 px invite box, two rows and three gaps for the leave and close controls.
            _roster.Bounds = new Rectangle(body.X, body.Y + ui.Px(30), body.Width, body.Height - ui.Px(30) - ui.Px(68) - rowH * 2 - gap * 3);
            int y2 = _roster.Bounds.Bottom + gap;
            // The invite box gives up the button's 140 px plus one gap; the button sits 16 px
            // lower within the 68 px box row.
            _inviteBox.Bounds = new Rectangle(body.X, y2, body.Width - ui.Px(140) - gap, ui.Px(68));
            _invite.Bounds = new Rectangle(body.Right - ui.Px(140), y2 + ui.Px(16), ui.Px(140), rowH);
            y2 += ui.Px(68) + gap;
            _leave.Bounds = new Rectangle(body.X, y2, body.Width, rowH);
            y2 += rowH + gap;
            // Worked check, ignoring Px rounding: for a body of height H, the roster takes H−232,
            // and the steps below it add 10+68+10+52+10+52 = 202, so Close ends at
            // body.Y+30+(H−232)+202 = body.Bottom.
            _close.Bounds = new Rectangle(body.X + (body.Width - ui.Px(200)) / 2, y2, ui.Px(200), rowH);
        }

        protected override void DrawBack(UiContext ui)
        {
            if (!InGuild)
            {
                // The roster section header is skipped here because the roster is hidden outside a
                // guild.
                DrawTitledPanel(ui, PanelRect(ui), "GUILD", "You are not in a guild");
                return;
            }
            // The count compares the received member list against the packet's MaxMembers.
            DrawTitledPanel(ui, PanelRect(ui), "GUILD", $"{_data.GuildName} — {_data.Members.Count}/{_data.MaxMembers} members");

            Rectangle panel = PanelRect(ui);
            Rectangle body = ContentArea(ui, panel);
            // Drawn at the top of the body, the header fills the 30 px that Layout reserves above
            // the roster.
            MenuScreen.Section(ui, "Roster", body.X, body.Y, body.Width);
        }

        protected override void DrawHints(UiContext ui) => MenuScreen.Hints(ui, ("Esc", "Close"));
    }
}
