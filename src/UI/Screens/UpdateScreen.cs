using System;
using Microsoft.Xna.Framework;
using Cross_platform.Game.App;
using Cross_platform.Game.UI.Kit;

namespace Cross_platform.Game.UI.Screens;

/// <summary>
/// A plain status panel while the build checks for an update, downloads it, or fails
/// to, rather than leaving the first screen looking unresponsive.
/// </summary>
public sealed class UpdateScreen : MenuScreen
{
    private const float GiveUpAfter = 8f;       // seconds spent Checking before carrying on anyway

    private readonly Updater _updater;
    private readonly System.Action? _done;
    private bool _finished;                     // set once the screen has handed control on

    private readonly Button _continue;

    public UpdateScreen(MenuFlow flow, Updater updater, System.Action done = null) : base(flow)
    {
        _updater = updater;
        _done = done;
        _continue = W.Add(new Button("Continue", Finish, ButtonStyle.Primary) { Visible = false });
        // Start is called on construction, so the check begins before the first Update reads
        // State.
        _updater.Start();
    }

    private void Finish()
    {
        // Update can call Finish on every frame once it's UpToDate or past the timeout, and the
        // button or Escape can call it too; this flag makes sure _done or Close runs only once.
        if (_finished) return;
        _finished = true;
        if (_done != null) _done();
        else Close();
    }

    // ---- Flow -------------------------------------------------------------------

    public override void Update(UiContext ui)
    {
        switch (_updater.State)
        {
            // Nothing newer than the running build: carry on.
            case Updater.Phase.UpToDate:
                Finish();
                break;

            // Don't hold the player up if the check is slow.
            case Updater.Phase.Checking:
                // Age is measured from when the screen appeared, so after 8 seconds still Checking
                // the game carries on with the running build.
                if (Age > GiveUpAfter)
                    Finish();
                break;

            case Updater.Phase.Failed:
                _continue.Visible = true;
                break;
        }

        base.Update(ui);
    }

    // Escape only leaves while nothing is at stake: a check that's still
    // running, or one that's already failed.
    public override void OnBack(UiContext ui)
    {
        // While Downloading or Restarting, Escape does nothing, so the player can't leave halfway
        // through an install.
        if (_updater.State == Updater.Phase.Checking || _updater.State == Updater.Phase.Failed)
            Finish();
    }

    // ---- Layout -----------------------------------------------------------------

    private Rectangle PanelRect(UiContext ui) => ui.Centered(820f, 380f);

    protected override void Layout(UiContext ui)
    {
        Rectangle p = PanelRect(ui);
        _continue.Bounds = new Rectangle(p.Center.X - ui.Px(150f), p.Bottom - ui.Px(48f) - ui.Px(60f),
            ui.Px(300f), ui.Px(60f));
    }

    protected override void DrawBack(UiContext ui)
    {
        Rectangle p = PanelRect(ui);
        Rectangle content = DrawTitledPanel(ui, p, "UPDATE");

        string status = _updater.State switch
        {
            Updater.Phase.Downloading => "Downloading version " + _updater.NewVersion + "...",
            Updater.Phase.Restarting  => "Installing. The game will restart in a moment.",
            Updater.Phase.Failed      => "The update didn't work. You can play this version for now.",
            _                         => "Checking for updates...",
        };
        ui.Text(UiFonts.Body, status, new Vector2(p.Center.X, content.Y + ui.Px(20f)),
            UiTheme.Text, Align.Center);

        if (_updater.State is Updater.Phase.Downloading or Updater.Phase.Restarting)
        {
            Rectangle track = new(content.X, content.Y + ui.Px(80f), content.Width, ui.Px(22f));
            ui.Fill(track, UiTheme.FrameDim * 0.6f);
            // Restarting shows a full bar, since the download is complete at that point.
            int filled = _updater.State == Updater.Phase.Restarting ? 100 : _updater.Percent;
            // Multiplying before dividing keeps integer precision; for example, 700 px at 37%
            // gives 259 px.
            ui.Fill(new Rectangle(track.X, track.Y, track.Width * filled / 100, track.Height), UiTheme.Gold);
            ui.Text(UiFonts.Small, $"{filled}%", new Vector2(p.Center.X, track.Bottom + ui.Px(14f)),
                UiTheme.TextMuted, Align.Center);
        }

        if (_updater.State == Updater.Phase.Failed)
            ui.Text(UiFonts.Small, UiFonts.Small.Fit(_updater.Error, content.Width, ui.Scale),
                new Vector2(p.Center.X, content.Y + ui.Px(70f)), UiTheme.Danger, Align.Center);
    }

    protected override void DrawFront(UiContext ui)
    {
        // The running version, bottom-left of the window.
        ui.Text(UiFonts.Small, "Version " + _updater.CurrentVersion,
            new Vector2(ui.Px(40f), ui.Screen.Height - ui.Px(48f)), UiTheme.TextMuted * 0.8f);
    }
}
