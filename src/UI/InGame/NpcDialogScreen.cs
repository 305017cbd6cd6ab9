/*
 * Shows an NPC conversation built from a server dialog packet: a main page lists quests grouped by
 * state, an optional shop entry and a farewell, and picking a quest switches to an offer, progress
 * or completion page beside a rendered portrait. Refresh rebuilds the list and returns to the main
 * page, Show sets which widgets are visible and focused for each page, and Confirm sends accept or
 * turn-in requests through the client for the quest last chosen. Each Update re-renders the
 * portrait and closes the screen once the NPC can't be interpolated or is out of range.
 */
using Cross_platform.Game.App;
using Cross_platform.Game.UI.Kit;
using Cross_platform.Game.UI.Screens;
using Cross_platform.Net;
using Cross_platform.Net.Client;
using Cross_platform.Shared.Packets;
using Cross_platform.Sim.Content;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Cross_platform.Game.UI.InGame;

/// <summary>
/// Talking to an NPC: the greeting, a quest/shop menu, and — when you pick a quest — the detail
/// with Accept / Complete quest.
/// </summary>
public sealed class NpcDialogScreen : MenuScreen
{
    /// <summary>
    /// Page decides what Show makes visible and what DrawBack draws on the right; the three
    /// non-Main pages all draw the quest held in _quest.
    /// </summary>
    private enum Page { Main, Offer, Progress, Complete }
    private enum Kind { Ready, Available, InProgress, Shop, Bye }
    /// <summary>
    /// QuestId is null for Shop and Bye rows; Choose only dereferences it for the three quest
    /// kinds.
    /// </summary>
    private sealed record Option(string Label, Kind Kind, string QuestId);

    /// <summary>
    /// Compared squared against dx²+dz² in Update, so height is ignored; an NPC 4 units east and 5
    /// north gives 41 &gt; 36 and ends the dialog.
    /// </summary>
    private const float WalkAwayRange = 6f;

    private readonly GameClient _client;
    private StcNpcDialogPacket _dlg;
    private readonly ScrollList<Option> _options = new() { EmptyText = "", RowHeight = 52, RowGap = 6 };
    private readonly Button _confirm, _back;

    private Page _page;
    private QuestDef? _quest;
    private Texture2D? _portrait;
    /// <summary>
    /// Set only in the constructor; when Archetypes.Get returns null they keep these initial
    /// values.
    /// </summary>
    private readonly string _model = "";
    private readonly Color _tint = Color.White;

    public uint NpcId => _dlg.NpcId;

    public NpcDialogScreen(MenuFlow flow, GameClient client, StcNpcDialogPacket dlg) : base(flow)
    {
        _client = client;
        _dlg = dlg;
        var a = Archetypes.Get(dlg.ArchetypeKey);
        if (a is not null)
        {
            _model = Archetypes.ModelFor(a.Id, 0);
            _tint = new Color(a.TintR, a.TintG, a.TintB);
        }

        _options.DrawItem = DrawOption;
        _options.OnActivateItem = Choose;
        W.Add(_options);
        // Show rewrites this label per page; Back returns to the main page rather than closing.
        _confirm = W.Add(new Button("Accept", Confirm, ButtonStyle.Primary));
        _back = W.Add(new Button("Back", () => Show(Page.Main)));
        // Runs after the buttons are created because Show, called at its end, sets their
        // visibility and focus.
        Refresh(dlg);
    }

    public override void OnEnter(UiContext ui)
    {
        ui.Play("ui_open");
        W.Focus(_options);
    }

    /// <summary>Rebuild the menu from a fresh server dialog (quest state may have changed).</summary>
    public void Refresh(StcNpcDialogPacket dlg)
    {
        _dlg = dlg;
        var items = new List<Option>();
        // Order of these loops is the menu order: ready to turn in, then available, then in
        // progress; ids Quests.Get can't resolve are skipped.
        foreach (var id in dlg.Ready)
            if (Quests.Get(id) is { } q) items.Add(new Option(q.Name, Kind.Ready, id));
        foreach (var id in dlg.Available)
            if (Quests.Get(id) is { } q) items.Add(new Option(q.Name, Kind.Available, id));
        foreach (var id in dlg.InProgress)
            if (Quests.Get(id) is { } q) items.Add(new Option(q.Name, Kind.InProgress, id));
        if (dlg.HasShop)
            items.Add(new Option("Browse wares", Kind.Shop, null));
        // Added unconditionally, so the list always has at least one row.
        items.Add(new Option("Goodbye", Kind.Bye, null));
        _options.SetItems(items);
        // Going back to Main hides any quest page, but _quest keeps its old value until the next
        // Choose.
        Show(Page.Main);
    }

    /// <summary>Picks a menu option by index; only on the main page.</summary>
    public void ChooseIndex(int i)
    {
        // Ignored on quest pages, where the list is hidden, and for indexes outside the current
        // items.
        if (_page != Page.Main || i < 0 || i >= _options.Items.Count)
            return;
        Choose(_options.Items[i]);
    }

    private void Choose(Option o)
    {
        switch (o.Kind)
        {
            // DrawBack and Confirm both check _quest for null, so a lookup miss here leaves an
            // empty page rather than a crash.
            case Kind.Ready:     _quest = Quests.Get(o.QuestId!); Show(Page.Complete); break;
            case Kind.Available: _quest = Quests.Get(o.QuestId!); Show(Page.Offer); break;
            case Kind.InProgress: _quest = Quests.Get(o.QuestId!); Show(Page.Progress); break;
            // The dialog stays open while the shop is requested.
            case Kind.Shop: _client.OpenShop(NpcId); break;
            case Kind.Bye: Close(); break;
        }
    }

    private void Confirm()
    {
        // Only a request is sent; the page here doesn't change, and the menu updates only when
        // Refresh is given a new packet. On Progress the button is hidden, so nothing is sent.
        if (_quest is null) return;
        if (_page == Page.Offer) _client.AcceptQuest(NpcId, _quest.Id);
        else if (_page == Page.Complete) _client.TurnInQuest(NpcId, _quest.Id);
    }

    private void Show(Page p)
    {
        _page = p;
        _options.Visible = p == Page.Main;
        _confirm.Visible = p == Page.Offer || p == Page.Complete;
        _back.Visible = p != Page.Main;
        _confirm.Text = p == Page.Complete ? "Complete quest" : "Accept";
        // Focus goes to the list on Main, to Confirm on Offer and Complete, and to Back on
        // Progress where Confirm is hidden.
        W.Focus(p == Page.Main ? _options : _confirm.Visible ? _confirm : _back);
    }

    public override void OnBack(UiContext ui)
    {
        // Esc on a quest page steps back to the menu instead of leaving the NPC.
        if (_page != Page.Main)
        {
            ui.Play("ui_back");
            Show(Page.Main);
            return;
        }
        base.OnBack(ui);
    }

    public override void Update(UiContext ui)
    {
        // With no preview renderer the portrait is null and DrawBack shows only the empty frame.
        _portrait = Flow.Preview?.RenderModel(_model, _tint, ui.Dt);
        // Step away and the conversation ends.
        SnapshotEntity e = default;
        // A failed lookup also closes, since the NPC's position is then unknown.
        if (_client.TryInterpolate(NpcId, ref e))
        {
            var p = _client.LocalRenderPosition;
            var dx = e.Position.X - p.X;
            var dz = e.Position.Z - p.Z;
            if (dx * dx + dz * dz > WalkAwayRange * WalkAwayRange)
            {
                Close();
                return;
            }
        }
        else
        {
            Close();
            return;
        }

        // Reached only while the screen stays open.
        base.Update(ui);
    }

    private Rectangle PanelRect(UiContext ui) => ui.Centered(980, 600);

    /// <summary>Two columns under the panel's title strip: portrait on the left, body on the right.</summary>
    private (Rectangle Portrait, Rectangle Right) Columns(UiContext ui)
    {
        var r = ContentArea(ui, PanelRect(ui));
        // At scale 1 the left column is 270 wide and the right one gets r.Width - 298.
        int lw = ui.Px(270), gap = ui.Px(28);
        return (new Rectangle(r.X, r.Y, lw, r.Height),
                new Rectangle(r.X + lw + gap, r.Y, r.Width - lw - gap, r.Height));
    }

    /// <summary>
    /// Uses the same 1.15 spacing as the greeting Paragraph in DrawBack, so the option list starts
    /// just under the wrapped greeting.
    /// </summary>
    private int GreetingHeight(UiContext ui, int width)
        => (int)(UiFonts.Body.Wrap(_dlg.Greeting, width, ui.Scale).Count
               * UiFonts.Body.LineHeight(ui.Scale) * 1.15f);

    protected override void Layout(UiContext ui)
    {
        var right = Columns(ui).Right;
        int bh = ui.Px(52), gap = ui.Px(10);

        int gy = right.Y + GreetingHeight(ui, right.Width) + ui.Px(18);
        // The list spans down to the column bottom, where the buttons sit; Show never makes both
        // visible at once.
        _options.Bounds = new Rectangle(right.X, gy, right.Width, right.Bottom - gy);

        int by = right.Bottom - bh;
        int half = (right.Width - gap) / 2;
        if (_confirm.Visible)
        {
            _confirm.Bounds = new Rectangle(right.X, by, half, bh);
            _back.Bounds = new Rectangle(right.X + half + gap, by, half, bh);
        }
        else _back.Bounds = new Rectangle(right.X, by, half, bh);
    }

    protected override void DrawBack(UiContext ui)
    {
        DrawTitledPanel(ui, PanelRect(ui), _dlg.Name.ToUpperInvariant());
        var (left, right) = Columns(ui);

        // Square portrait as wide as the left column.
        var port = new Rectangle(left.X, left.Y, left.Width, left.Width);
        ui.Inset(port, UiTheme.FrameDim);
        if (_portrait is not null) ui.Sb.Draw(_portrait, port, Color.White);

        if (_page == Page.Main)
        {
            ui.Paragraph(UiFonts.Body, _dlg.Greeting, new Vector2(right.X, right.Y), right.Width,
                         UiTheme.Text, 1.15f);
            return;
        }

        if (_quest is not null) DrawQuest(ui, right);
    }

    private void DrawQuest(UiContext ui, Rectangle r)
    {
        var q = _quest!;
        float y = r.Y;
        ui.Text(UiFonts.Title, q.Name, new Vector2(r.X, y), UiTheme.Gold);
        y += UiFonts.Title.LineHeight(ui.Scale) + ui.Px(8);

        // Empty progress or completion text falls back to a generic line; the Offer page uses the
        // description as is.
        string body = _page switch
        {
            Page.Offer => q.Description,
            Page.Progress => q.ProgressText.Length > 0 ? q.ProgressText : "Come back when it's done.",
            _ => q.CompleteText.Length > 0 ? q.CompleteText : "Well done.",
        };
        y += ui.Paragraph(UiFonts.Body, body, new Vector2(r.X, y), r.Width, UiTheme.Text, 1.15f)
             + ui.Px(14);

        // The Complete page skips objectives and shows only rewards.
        if (_page != Page.Complete)
        {
            Section(ui, "Objectives", r.X, (int)y, r.Width);
            y += UiFonts.Small.LineHeight(ui.Scale) + ui.Px(12);
            // Null when there is no character or the quest isn't active, in which case counts are
            // omitted and no line turns gold.
            var prog = _client.Character?.ActiveQuests.Find(a => a.QuestId == q.Id);
            for (int i = 0; i < q.Objectives.Length; i++)
            {
                var o = q.Objectives[i];
                // Progress is keyed by the objective's index as a string, "0" for the first; a
                // missing key counts as 0.
                int have = prog is not null && prog.ObjectiveProgress.TryGetValue(i.ToString(), out var v) ? v : 0;
                string mark = prog is null ? "" : $"  ({have}/{o.Count})";
                ui.Text(UiFonts.Body, "•  " + o.Describe() + mark,
                        new Vector2(r.X + ui.Px(6), y),
                        prog is not null && have >= o.Count ? UiTheme.Gold : UiTheme.Text);
                y += UiFonts.Body.LineHeight(ui.Scale) + ui.Px(4);
            }
            y += ui.Px(10);
        }

        Section(ui, "Rewards", r.X, (int)y, r.Width);
        y += UiFonts.Small.LineHeight(ui.Scale) + ui.Px(12);
        var rewards = new List<(string Text, Color C)>();
        if (q.XpReward > 0) rewards.Add(($"{q.XpReward} experience", new Color(190, 150, 255)));
        if (q.GoldReward > 0) rewards.Add(($"{q.GoldReward} gold", UiTheme.Gold));
        // Rewards whose item id doesn't resolve are left out; a count of 3 reads "Name x3", a
        // count of 1 just the name.
        foreach (var r2 in q.ItemRewards)
            if (Items.Get(r2.ItemId) is { } it)
                rewards.Add((r2.Count > 1 ? $"{it.DisplayName} x{r2.Count}" : it.DisplayName, ItemColors.For(it.Rarity)));
        foreach (var (text, c) in rewards)
        {
            ui.Text(UiFonts.Body, "•  " + text, new Vector2(r.X + ui.Px(6), y), c);
            y += UiFonts.Body.LineHeight(ui.Scale) + ui.Px(4);
        }
    }

    private static void DrawOption(UiContext ui, Option o, Rectangle row, bool selected, bool hovered)
    {
        if (selected) ui.Fill(row, UiTheme.Gold * 0.12f);
        else if (hovered) ui.Fill(row, UiTheme.Frame * 0.08f);

        var gold = new Color(255, 205, 60);
        // Ready and InProgress share the "?" mark and differ only in colour; Bye gets no mark.
        var (mark, markColor, textColor) = o.Kind switch
        {
            Kind.Ready => ("?", gold, UiTheme.Gold),
            Kind.Available => ("!", gold, UiTheme.Text),
            Kind.InProgress => ("?", new Color(170, 170, 175), UiTheme.TextMuted),
            Kind.Shop => ("$", gold, UiTheme.Text),
            _ => ("", UiTheme.TextMuted, UiTheme.TextMuted),
        };
        int markW = ui.Px(36);
        if (mark.Length > 0)
            ui.TextIn(UiFonts.Title, mark, new Rectangle(row.X, row.Y, markW, row.Height),
                      markColor, Align.Center);
        string label = o.Kind == Kind.InProgress ? o.Label + "  (in progress)" : o.Label;
        ui.TextIn(UiFonts.Body, label,
                  new Rectangle(row.X + markW + ui.Px(6), row.Y, row.Width - markW, row.Height),
                  textColor, Align.Left);
    }

    protected override void DrawFront(UiContext ui)
    {
        // The Esc label follows OnBack: Back on quest pages, Leave on the menu.
        Hints(ui, ("Esc", _page == Page.Main ? "Leave" : "Back"),
                   ("Enter", "Choose"));
    }
}
