/*
 * A popup of actions for another player, showing their name and level in the title. The
 * constructor only offers party actions that fit the current party state. Most actions send a
 * slash command through GameClient.Chat and then close the popup. Whisper instead opens the chat
 * box with the command prefilled. The panel's height comes from the number of buttons, so Layout
 * and DrawBack both follow the same list.
 */
using Cross_platform.Game.App;
using Cross_platform.Game.UI.Kit;
using Cross_platform.Game.UI.Screens;
using Cross_platform.Net.Client;
using Microsoft.Xna.Framework;

namespace Cross_platform.Game.UI.InGame;

/// <summary>Actions on a player clicked in the world.</summary>
public sealed class PlayerMenuScreen : MenuScreen
{
    private readonly string _name;
    private readonly Button[] _buttons;

    public PlayerMenuScreen(MenuFlow flow, GameClient client, string name, int level,
        bool inMyParty, bool iHaveParty) : base(flow)
    {
        _name = name;
        Level = level;
        var list = new System.Collections.Generic.List<Button>();
        // Invite is left out when the player is already in my party.
        if (!inMyParty)
            list.Add(W.Add(new Button("Invite to party", () => { client.Chat("/invite " + name); Close(); }, ButtonStyle.Primary)));
        list.Add(W.Add(new Button("Trade", () => { client.Chat("/trade " + name); Close(); })));
        list.Add(W.Add(new Button("Invite to guild", () => { client.Chat("/guild invite " + name); Close(); })));
        // The draft is set after Open, and it ends with a trailing space so the player can type
        // the message right away.
        list.Add(W.Add(new Button("Whisper", () => { Close(); flow.Chat.Open(flow.Ui); flow.Chat.Draft = "/w " + name + " "; })));
        // Leave party sends a bare /leave without the name, so it acts on the local player's own
        // party.
        if (inMyParty || iHaveParty)
            list.Add(W.Add(new Button("Leave party", () => { client.Chat("/leave"); Close(); }, ButtonStyle.Danger)));
        // Close is always added, so _buttons is never empty and OnEnter can focus _buttons[0].
        // That button is Invite when it is shown, and Trade otherwise.
        list.Add(W.Add(new Button("Close", Close)));
        _buttons = list.ToArray();
    }

    private int Level { get; }

    public override bool IsOverlay => true;

    public override void OnEnter(UiContext ui)
    {
        ui.Play("ui_open");
        W.Focus(_buttons[0]);
    }

    private Rectangle PanelRect(UiContext ui)
        => ui.Centered(460, 210 + _buttons.Length * 64);

    protected override void Layout(UiContext ui)
    {
        Rectangle c = ContentArea(ui, PanelRect(ui), subtitle: true);
        int h = ui.Px(52), gap = ui.Px(12);
        int y = c.Y;
        foreach (var b in _buttons) { b.Bounds = new Rectangle(c.X, y, c.Width, h); y += h + gap; }
    }

    protected override void DrawBack(UiContext ui)
        => DrawTitledPanel(ui, PanelRect(ui), _name.ToUpperInvariant(), $"Level {Level} player");

    protected override void DrawFront(UiContext ui)
        => Hints(ui, ("Esc", "Close"));
}
