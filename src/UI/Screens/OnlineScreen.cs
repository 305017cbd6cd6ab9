/*
 * Shows a sign-in form for an account server, then the list of worlds that account can join, and
 * hands a chosen world's login over to MenuFlow. The constructor builds every widget once, and it
 * may start an automatic sign-in from a stored refresh token. SignIn, the constructor and OnEnter
 * each start at most one request in _pending. Update polls that request every frame and turns its
 * result into _session or _error. ApplyMode and Layout then show and place widgets according to
 * whether a session exists and whether a request is in flight.
 */
using Cross_platform.Game.App;
using Cross_platform.Game.UI.Kit;
using Cross_platform.Net.Client;
using Cross_platform.Shared;
using Microsoft.Xna.Framework;

namespace Cross_platform.Game.UI.Screens;

/// <summary>
/// «Play Online»: sign in with an account, pick a world, play.
/// </summary>
public sealed class OnlineScreen : MenuScreen
{
    /// <summary>
    /// Buttons are built once in the constructor, and ApplyMode only walks these buttons, so worlds
    /// past this count never get a button.
    /// </summary>
    private const int MaxWorlds = 6;

    private readonly TextBox _server;
    private readonly TextBox _account;
    private readonly TextBox _password;
    private readonly Toggle _remember;
    private readonly Button _signIn;
    private readonly Button _create;
    private readonly Button _forgot;
    private readonly Button _signOut;
    private readonly List<Button> _worldButtons = new();
    private readonly Button _back;

    /// <summary>
    /// Api() reuses this client and replaces it, disposing the old one, when the normalized server
    /// address changes.
    /// </summary>
    private AccountApi? _api;
    /// <summary>
    /// The one request in flight, either a password login or a ticket redeemed from a refresh
    /// token; setting it to null means its result is never read.
    /// </summary>
    private Task<AccountApi.Result<AccountApi.SignIn>?>? _pending;
    /// <summary>
    /// Non-null after a successful sign-in, which switches the screen from the form to the world
    /// list.
    /// </summary>
    private AccountApi.SignIn? _session;
    private string _status = "";
    /// <summary>
    /// DrawBack shows this in preference to _status whenever it is non-empty.
    /// </summary>
    private string _error = "";

    public OnlineScreen(MenuFlow flow) : base(flow)
    {
        var s = SettingsStore.Current;
        _server = W.Add(new TextBox("https://play.example.com", s.AccountServer)
        {
            Caption = "Account server", MaxLength = 80,
        });
        // On official builds the box stays hidden unless Api() finds the address empty and reveals
        // it.
        _server.Visible = !ClientDefaults.Official;
        _account = W.Add(new TextBox("account name or email", s.OnlineAccount)
        {
            Caption = "Account", MaxLength = 64,
        });
        _password = W.Add(new TextBox("password", "")
        {
            Caption = "Password", Masked = true, MaxLength = 128,
        });
        // The toggle starts on when a refresh token is stored, or on first use when no account is
        // saved; a saved account without a token starts it off.
        _remember = W.Add(new Toggle("Remember me",
            s.OnlineRefreshToken.Length > 0 || s.OnlineAccount.Length == 0));

        _signIn = W.Add(new Button("Sign in", SignIn, ButtonStyle.Primary)
        {
            Icon = flow.Ui.Skin.Icon("multiplayer"),
        });
        _create = W.Add(new Button("Register", () => Open(a => a.RegisterUrl))
        {
            Tooltip = "Opens the website in your browser.",
        });
        _forgot = W.Add(new Button("Lost password", () => Open(a => a.ForgotUrl))
        {
            Tooltip = "Opens the website in your browser.",
        });

        for (int i = 0; i < MaxWorlds; i++)
        {
            // The loop variable is copied so each lambda captures its own index.
            int index = i;
            _worldButtons.Add(W.Add(new Button("", () => Join(index)) { Visible = false }));
        }
        _signOut = W.Add(new Button("Sign out", SignOut) { Visible = false });
        _back = W.Add(new Button("Back", () => { flow.Ui.Play("ui_back"); Close(); }));

        _account.OnSubmit = _ => SignIn();
        _password.OnSubmit = _ => SignIn();

        // A stored refresh token signs in automatically; the result arrives through Update just
        // like a password login.
        if (s.OnlineRefreshToken.Length > 0)
        {
            var api = Api();
            if (api is not null)
            {
                _pending = api.TicketAsync(s.OnlineRefreshToken);
                _status = "Signing in...";
            }
        }
    }

    private AccountApi? Api()
    {
        string server = _server.Text.Trim().TrimEnd('/');
        if (server.Length == 0)
        {
            _error = "Enter the account server's address.";
            // Revealing the box also makes ApplyMode keep it visible on official builds while
            // signed out.
            _server.Visible = true;
            return null;
        }
        if (!server.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !server.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            server = "https://" + server;
        }
        // The client is rebuilt only when its BaseUrl differs from the normalized address.
        if (_api is null || _api.BaseUrl != server)
        {
            _api?.Dispose();
            _api = new AccountApi(server);
        }
        return _api;
    }

    private void Open(Func<AccountApi, string> page)
    {
        var api = Api();
        if (api is not null)
        {
            ClientDefaults.OpenUrl(page(api));
        }
    }

    private void SignIn()
    {
        // Ignored while any request is pending, including the automatic sign-in.
        if (_pending is not null)
        {
            return;
        }
        _error = "";
        if (_account.Text.Trim().Length == 0)
        {
            _account.Invalid = true;
            _error = "Enter your account name.";
            Flow.Ui.Play("ui_error");
            return;
        }
        // The password is not trimmed, so a password made only of spaces passes this check.
        if (_password.Text.Length == 0)
        {
            _password.Invalid = true;
            _error = "Enter your password.";
            Flow.Ui.Play("ui_error");
            return;
        }
        var api = Api();
        if (api is null)
        {
            Flow.Ui.Play("ui_error");
            return;
        }
        _pending = api.LoginAsync(_account.Text.Trim(), _password.Text);
        _status = "Signing in...";
    }

    private void SignOut()
    {
        if (_session is not null && _api is not null)
        {
            // The logout call is not awaited and its result is not checked.
            _api.LogoutAsync(_session.RefreshToken);
        }
        _session = null;
        // A background refresh still running would sign the player back in; its result is dropped.
        _pending = null;
        // Clearing the stored token stops the next start from signing in automatically; the cached
        // client is kept.
        SettingsStore.Update(s => s.OnlineRefreshToken = "", SettingsArea.Other);
        _status = "";
        W.Focus(_account);
    }

    private void Join(int index)
    {
        // A stale button press whose index is past the current world list does nothing.
        if (_session is null || _api is null || index >= _session.Worlds.Count)
        {
            return;
        }
        var world = _session.Worlds[index];
        if (!world.Up)
        {
            _error = world.Name + " is offline right now.";
            Flow.Ui.Play("ui_error");
            return;
        }
        // On a protocol mismatch the screen pushes UpdateScreen when the world is newer and the
        // updater is enabled; otherwise the message says which side is behind.
        if (world.Protocol != GameVersion.Protocol)
        {
            if (world.Protocol > GameVersion.Protocol && Flow.Updater.Enabled)
            {
                Flow.Push(new UpdateScreen(Flow, Flow.Updater));
                return;
            }
            _error = world.Protocol > GameVersion.Protocol
                ? "Your game is out of date: download the latest version from the website."
                : world.Name + " runs an older version.";
            Flow.Ui.Play("ui_error");
            return;
        }
        // Hand the login over: the API client and the one-time ticket go with it, so the
        // game can finish logging in without a second sign-in.
        var online = new MenuFlow.OnlineSession
        {
            Api = _api, RefreshToken = _session.RefreshToken,
            Account = _session.Account, Ticket = _session.Ticket,
        };
        _session.Ticket = "";  // the local copy is the last use of it; don't keep it around
        // Once the ticket is emptied, OnEnter redeems the refresh token for a fresh ticket when
        // this screen is entered again.
        Flow.RequestJoinOnline(world.Host, world.Port, online);
    }

    public override void OnEnter(UiContext ui)
    {
        base.OnEnter(ui);
        // Once the ticket has been handed over, redeem the refresh token again in the
        // background, and land the caret where it's still needed.
        if (_session is { Ticket.Length: 0 } && _pending is null && _api is not null)
        {
            _pending = _api.TicketAsync(_session.RefreshToken);
            _status = "Refreshing...";
        }
        // The caret goes to the password when an account name is already filled in.
        if (_session is null)
        {
            W.Focus(_account.Text.Length > 0 ? _password : _account);
        }
    }

    public override void Update(UiContext ui)
    {
        // Polled once per frame; the completed task is captured as done before _pending is
        // cleared.
        if (_pending is { IsCompleted: true } done)
        {
            _pending = null;
            _status = "";
            var result = done.Result;
            if (result.Value is { } signIn)
            {
                _session = signIn;
                _error = "";
                _password.Text = "";
                // With the toggle off, an empty token is saved, so the next start shows the form
                // instead of signing in automatically.
                bool remember = _remember.Value;
                SettingsStore.Update(s =>
                {
                    // _api is non-null here because _pending is only ever set after a client
                    // exists.
                    s.AccountServer = _api!.BaseUrl;
                    // The typed name is preferred; if the box is blank, the account name returned
                    // by the server is stored.
                    s.OnlineAccount = _account.Text.Trim().Length > 0 ? _account.Text.Trim() : signIn.Account;
                    s.OnlineRefreshToken = remember ? signIn.RefreshToken : "";
                }, SettingsArea.Other);
                if (_session.Worlds.Count > 0)
                {
                    W.Focus(_worldButtons[0]);
                }
            }
            else
            {
                _error = result.Error;
                // Only an auth failure means the remembered token is dead; other failures
                // keep it for the next start.
                if (result.Unauthorized)
                {
                    SettingsStore.Update(s => s.OnlineRefreshToken = "", SettingsArea.Other);
                }
                // Any failure, including a failed background refresh, drops back to the sign-in
                // form.
                _session = null;
                Flow.Ui.Play("ui_error");
            }
        }

        // Runs before base.Update so visibility and enabled states match this frame's state.
        ApplyMode();
        base.Update(ui);
    }

    private void ApplyMode()
    {
        bool signedIn = _session is not null;
        bool busy = _pending is not null;
        _account.Visible = _password.Visible = _remember.Visible = _signIn.Visible = _forgot.Visible = !signedIn;
        // On official builds the box stays visible only after Api() revealed it; signing in hides
        // it, and it stays hidden after sign-out.
        _server.Visible = !signedIn && (!ClientDefaults.Official || _server.Visible);
        // While busy, sign-in and world buttons are disabled, so no second request or join starts
        // during a refresh.
        _signIn.Enabled = !busy;
        _signOut.Visible = signedIn;
        _create.Visible = !signedIn;
        for (int i = 0; i < _worldButtons.Count; i++)
        {
            var button = _worldButtons[i];
            // Button i shows world i; with three worlds, buttons 0 to 2 are shown and 3 to 5 are
            // hidden.
            var world = signedIn && i < _session!.Worlds.Count ? _session.Worlds[i] : null;
            button.Visible = world is not null;
            if (world is not null)
            {
                button.Enabled = !busy;
                button.Style = world.Up ? ButtonStyle.Primary : ButtonStyle.Normal;
                button.Text = world.Up
                    ? $"{world.Name}   -   {world.Online} online"
                    : world.Name + "   -   offline";
            }
        }
    }

    private Rectangle PanelRect(UiContext ui) => ui.Centered(1000, 840);

    /// <summary>
    /// One row per text box, with the caption painted inside the box.
    /// </summary>
    private int BoxH(UiContext ui) => ui.Px(54) + (int)UiFonts.Small.LineHeight(ui.Scale) + ui.Px(8);

    protected override void Layout(UiContext ui)
    {
        var panel = PanelRect(ui);
        var content = ContentArea(ui, panel, subtitle: true);
        int boxH = BoxH(ui);
        int gap = ui.Px(18);
        int y = content.Y + ui.Px(6);
        int rowH = ui.Px(62);

        // Rows stack downward from y; a hidden server box takes no space.
        if (_server.Visible)
        {
            _server.Bounds = new Rectangle(content.X, y, content.Width, boxH);
            y += boxH + gap;
        }
        if (_session is null)
        {
            _account.Bounds = new Rectangle(content.X, y, content.Width, boxH);
            y += boxH + gap;
            _password.Bounds = new Rectangle(content.X, y, content.Width, boxH);
            y += boxH + gap / 2;
            _remember.Bounds = new Rectangle(content.X, y, content.Width, ui.Px(48));
            y += ui.Px(48) + gap;
            _signIn.Bounds = new Rectangle(content.X, y, content.Width, rowH);
        }
        else
        {
            y += ui.Px(40);  // the «Choose a world» heading
            // Only visible world buttons get bounds, so they pack without gaps.
            foreach (var b in _worldButtons)
            {
                if (!b.Visible)
                {
                    continue;
                }
                b.Bounds = new Rectangle(content.X, y, content.Width, rowH);
                y += rowH + ui.Px(12);
            }
        }

        int bottomY = BottomRowY(ui, panel);
        int bottomH = ui.Px(56);
        int spacing = ui.Px(16);
        var row = new List<Button>();
        // The order of the bottom row is fixed, and hidden buttons are left out.
        foreach (var button in new[] { _create, _forgot, _signOut, _back })
        {
            if (button.Visible)
            {
                row.Add(button);
            }
        }
        int backW = ui.Px(200);
        int x = content.X;
        // Back is fixed at 200 scaled pixels and the others share the rest. Signed out, the row is
        // Register, Lost password and Back, so each of the two gets (width - 200 - 2*16)/2 scaled
        // pixels. Math.Max avoids dividing by zero when Back is alone.
        int otherW = (content.Width - backW - spacing * (row.Count - 1)) / Math.Max(1, row.Count - 1);
        foreach (var button in row)
        {
            int w = button == _back ? backW : otherW;
            button.Bounds = new Rectangle(x, bottomY, w, bottomH);
            x += w + spacing;
        }
    }

    private static int BottomRowY(UiContext ui, Rectangle panel) => panel.Bottom - ui.Px(48) - ui.Px(56);

    protected override void DrawBack(UiContext ui)
    {
        var panel = PanelRect(ui);
        string signedIn = _session is not null ? "Signed in as " + _session.Account
            : "Sign in with your account from the website";
        var body = DrawTitledPanel(ui, panel, "PLAY ONLINE", signedIn);

        if (_session is not null)
        {
            Section(ui, "Choose a world", body.X, body.Y + ui.Px(10), body.Width);
            // The empty-list text is painted where the world buttons would start.
            if (_session.Worlds.Count == 0)
            {
                ui.Paragraph(UiFonts.Small, "No worlds are open right now. Try again in a little while.",
                    new Vector2(body.X, body.Y + ui.Px(60)), body.Width, UiTheme.TextMuted, 1.3f);
            }
        }

        string message = _error.Length > 0 ? _error : _status;
        if (message.Length > 0)
        {
            // Fit shortens the message to the panel width minus an 80-pixel margin; errors use the
            // danger colour.
            ui.Text(UiFonts.Small, UiFonts.Small.Fit(message, panel.Width - ui.Px(80), ui.Scale),
                new Vector2(panel.Center.X, BottomRowY(ui, panel) - ui.Px(44)),
                _error.Length > 0 ? UiTheme.Danger : UiTheme.TextMuted, Align.Center, true);
        }
    }

    protected override void DrawFront(UiContext ui)
    {
        // Only keyboard hints are drawn in front of the widgets.
        Hints(ui, ("Tab", "Next field"), ("Enter", "Confirm"), ("Esc", "Back"));
    }
}
