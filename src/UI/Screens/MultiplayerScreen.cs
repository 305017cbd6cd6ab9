/*
 * Lets the player host a server on this machine or join one by address. Host checks the port
 * field, then hands it to MenuFlow.RequestHost. Join checks address, account and password and
 * picks a password hash: a freshly typed password, or a saved login keyed as account@host:port. It
 * stores address, account and hash in the settings store, then calls MenuFlow.RequestJoin.
 * UpdatePasswordHint rebuilds that same key whenever the address or account changes, so the
 * password placeholder tells whether a login is remembered. DrawBack places its text from the
 * button bounds that Layout assigns.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Cross_platform.Game.App;
using Cross_platform.Game.UI.Kit;
using Cross_platform.Net.Client;
using Cross_platform.Shared;
using Microsoft.Xna.Framework;

namespace Cross_platform.Game.UI.Screens;

/// <summary>Host a game on this machine or join a server by address.</summary>
public sealed class MultiplayerScreen : MenuScreen
{
    private readonly TextBox _port, _address, _account, _password;
    private readonly Button _host, _join, _back;
    private readonly string _lanIps;
    /// <summary>
    /// Holds the latest validation message; while it is empty, DrawBack draws no error line.
    /// </summary>
    private string _error = "";

    public MultiplayerScreen(MenuFlow flow) : base(flow)
    {
        var s = SettingsStore.Current;
        // Only digits are accepted and at most five of them, so the text never exceeds 99999. Host
        // then narrows the range.
        _port = W.Add(new TextBox("9050", "9050") { Caption = "UDP port", MaxLength = 5,
            Filter = char.IsDigit });
        _host = W.Add(new Button("Host game", Host, ButtonStyle.Primary) { Icon = flow.Ui.Skin.Icon("massiveMultiplayer") });
        // Prefilled from the last successful join. The filter admits host names, dotted IPv4 and a
        // colon for a port suffix.
        _address = W.Add(new TextBox("host or host:port", s.LastJoinAddress)
        { Caption = "Server address", MaxLength = 64,
          Filter = c => char.IsLetterOrDigit(c) || c is '.' or ':' or '-' or '_' });
        _account = W.Add(new TextBox("your account name", AccountDefault())
        { Caption = "Account", MaxLength = 20, Filter = c => char.IsLetterOrDigit(c) || c is '-' or '_' });
        _password = W.Add(new TextBox("required", "")
        { Caption = "Password", Masked = true, MaxLength = 32 });
        _join = W.Add(new Button("Join game", Join, ButtonStyle.Primary) { Icon = flow.Ui.Skin.Icon("multiplayer") });
        _back = W.Add(new Button("Back", () => { flow.Ui.Play("ui_back"); Close(); }));
        // Enter in any join field submits the join, and Enter in the port field hosts.
        _address.OnSubmit = _ => Join();
        _address.OnChanged = _ => UpdatePasswordHint();
        _account.OnChanged = _ => UpdatePasswordHint();
        // Run once here so the placeholder already matches the prefilled address and account.
        UpdatePasswordHint();
        _account.OnSubmit = _ => Join();
        _password.OnSubmit = _ => Join();
        _port.OnSubmit = _ => Host();
        // The adapter scan runs once per screen, not on every draw.
        _lanIps = LanAddresses();
    }

    /// <summary>The password field reveals whether a login is already saved, with the
    /// same normalized key that Join stores it under.</summary>
    private void UpdatePasswordHint()
    {
        string addr = _address.Text.Trim();
        string host = addr;
        int port = 9050;
        int colon = addr.LastIndexOf(':');
        // colon > 0 ignores a leading colon. For example, "MyHost:7000" gives host "MyHost" and
        // port 7000, while "MyHost:" or a plain "MyHost" keeps the whole text as host with port
        // 9050.
        if (colon > 0 && int.TryParse(addr[(colon + 1)..], out int parsed)) { host = addr.Substring(0, colon); port = parsed; }
        // This must build exactly the key Join stores under, including lower-casing, or a
        // remembered login would show as "required".
        string key = $"{_account.Text.Trim().ToLowerInvariant()}@{host.ToLowerInvariant()}:{port}";
        _password.Placeholder = SettingsStore.Current.SavedLogins.ContainsKey(key) ? "remembered" : "required";
    }

    private static string AccountDefault()
    {
        string remembered = SettingsStore.Current.AccountName;
        // A blank remembered name falls back to the OS user name passed through
        // MenuFlow.CleanName, with "Player" as the fallback argument.
        return string.IsNullOrWhiteSpace(remembered) ? MenuFlow.CleanName(Environment.UserName, "Player") : remembered;
    }

    private void Host()
    {
        // Empty or non-numeric text also fails TryParse, and ports below 1024 are refused.
        if (!int.TryParse(_port.Text, out int p) || p is < 1024 or > 65535)
        { _port.Invalid = true; _error = "Port must be between 1024 and 65535."; Flow.Ui.Play("ui_error"); return; }
        Flow.RequestHost(p);
    }

    private void Join()
    {
        string addr = _address.Text.Trim();
        if (addr.Length == 0) { _address.Invalid = true; _error = "Enter the host's address."; Flow.Ui.Play("ui_error"); return; }
        if (_account.Text.Trim().Length < 2) { _account.Invalid = true; _error = "Account name needs at least 2 characters."; Flow.Ui.Play("ui_error"); return; }
        string host = addr;
        int port = 9050;
        int colon = addr.LastIndexOf(':');
        if (colon > 0 && int.TryParse(addr[(colon + 1)..], out int parsed)) { host = addr.Substring(0, colon); port = parsed; }
        string account = _account.Text.Trim();
        string key = $"{account.ToLowerInvariant()}@{host.ToLowerInvariant()}:{port}";
        // A typed password always wins. An empty field falls back to the saved hash for this
        // account, host and port, and gives null if there is none.
        string? hash = _password.Text.Length > 0 ? GameClient.HashPassword(_password.Text)
                     : SettingsStore.Current.SavedLogins.TryGetValue(key, out var saved) ? saved : null;
        // The length check runs only on typed text, so an empty field with a saved login still
        // passes.
        if (_password.Text.Length > 0 && _password.Text.Length < 4)
        { _password.Invalid = true; _error = "Password needs at least 4 characters."; Flow.Ui.Play("ui_error"); return; }
        if (hash == null)
        { _password.Invalid = true; _error = "Enter a password (the first sign-in on a server creates your account)."; Flow.Ui.Play("ui_error"); return; }
        // The hash is saved under the key, so a later join to the same account and server can
        // leave the password blank.
        SettingsStore.Update(s => { s.LastJoinAddress = addr; s.AccountName = account; s.SavedLogins[key] = hash; }, SettingsArea.Other);
        Flow.RequestJoin(host, port, account, hash);
    }

    /// <summary>Best-effort list of this machine's LAN IPv4 addresses, for the host panel.</summary>
    private static string LanAddresses()
    {
        // Only interfaces that are up and not loopback count, and only their non-loopback IPv4
        // unicast addresses. Any exception leaves whatever was gathered so far.
        var ips = new List<string>();
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up ||
                    nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                foreach (var ua in nic.GetIPProperties().UnicastAddresses)
                    if (ua.Address.AddressFamily == AddressFamily.InterNetwork
                        && !IPAddress.IsLoopback(ua.Address)) ips.Add(ua.Address.ToString());
            }
        }
        catch { /* informational only */ }
        // Prefer the private LAN ranges over VPN/virtual adapter addresses.
        ips.Sort((a, b) => Rank(a).CompareTo(Rank(b)));
        // At most the two best-ranked addresses are kept, joined by a newline, with "unknown" when
        // none were found.
        return ips.Count > 0 ? string.Join("\n", ips.GetRange(0, Math.Min(2, ips.Count))) : "unknown";
    }

    private static int Rank(string ip)
        => ip.StartsWith("192.168.") ? 0 : ip.StartsWith("10.") ? 1 : ip.StartsWith("172.") ? 3 : 2;

    private Rectangle PanelRect(UiContext ui) => ui.Centered(1180f, 660f);

    /// <summary>
    /// Box height leaves room for the caption line above the 54-unit input.
    /// </summary>
    private int BoxH(UiContext ui) => ui.Px(54) + (int)UiFonts.Small.LineHeight(ui.Scale) + ui.Px(8);
    private int ColTop(UiContext ui, Rectangle content) => content.Y + ui.Px(50);

    protected override void Layout(UiContext ui)
    {
        var panel = PanelRect(ui);
        var content = ContentArea(ui, panel);
        int gap = ui.Px(80);
        // At scale 1, a content width of 1000 gives two 460-wide columns. On the second row that
        // gives a 220-wide account box and a 220-wide password box.
        int colW = (content.Width - gap) / 2;
        int lx = content.X, rx = content.X + colW + gap;
        int boxH = BoxH(ui), spacing = ui.Px(22), barH = ui.Px(62);
        int y = ColTop(ui, content);
        int y2 = y + boxH + spacing;
        int buttonsY = y2 + boxH + ui.Px(36);

        _address.Bounds = new Rectangle(rx, y, colW, boxH);
        int half = (colW - ui.Px(20)) / 2;
        _account.Bounds = new Rectangle(rx, y2, half, boxH);
        _password.Bounds = new Rectangle(rx + half + ui.Px(20), y2, colW - half - ui.Px(20), boxH);
        _join.Bounds = new Rectangle(rx, buttonsY, colW, barH);
        // The port box shares the second row with account and password, leaving the left column's
        // first row for the text DrawBack writes.
        _port.Bounds = new Rectangle(lx, y2, ui.Px(220), boxH);
        _host.Bounds = new Rectangle(lx, buttonsY, colW, barH);
        // Back is 260 wide, centred, with its bottom 48 units above the panel's bottom.
        _back.Bounds = new Rectangle(panel.Center.X - ui.Px(130), panel.Bottom - ui.Px(48) - ui.Px(56), ui.Px(260), ui.Px(56));
    }

    protected override void DrawBack(UiContext ui)
    {
        var panel = PanelRect(ui);
        var content = DrawTitledPanel(ui, panel, "MULTIPLAYER");

        int gap = ui.Px(80);
        int colW = (content.Width - gap) / 2;
        int lx = content.X, rx = content.X + colW + gap;
        Section(ui, "Host on this machine", lx, content.Y, colW);
        Section(ui, "Join a game", rx, content.Y, colW);

        // Wrapped copy, as in every other panel: a long instruction must not
        // run off into the neighbouring column, whatever the resolution.
        int y = ColTop(ui, content);
        ui.Paragraph(UiFonts.Small, "Run the server here. Friends on your network join with:",
            new Vector2(lx, y + ui.Px(2)), colW, UiTheme.TextMuted, 1.3f);
        ui.Paragraph(UiFonts.Small, "Over the internet: forward this UDP port on your router to this PC and give them your public IP.",
            new Vector2(lx, _host.Bounds.Bottom + ui.Px(14)), colW, UiTheme.TextMuted, 1.3f);
        // The first LAN address only.
        string lan = _lanIps.Split('\n')[0];
        // Shows 9050 while the port field is empty, matching the field's own default.
        ui.Text(UiFonts.Number, lan + " : " + (_port.Text.Length > 0 ? _port.Text : "9050"), new Vector2(lx, y + ui.Px(54)),
            UiTheme.Accent, Align.Left);

        // Dim divider between the two roles.
        int dx = content.X + colW + gap / 2;
        // The vertical rule runs from the section headings down to the bottom of the Join button.
        ui.Fill(new Rectangle(dx, content.Y + ui.Px(6),
                              Math.Max(1, ui.Px(2)), _join.Bounds.Bottom - content.Y), UiTheme.FrameDim * 0.5f);

        // The error is centred 40 units above the Back button.
        if (_error.Length > 0)
            ui.Text(UiFonts.Small, _error, new Vector2(panel.Center.X, _back.Bounds.Y - ui.Px(40)),
                UiTheme.Danger, Align.Center);
    }

    protected override void DrawFront(UiContext ui)
        => Hints(ui, ("Tab", "Next field"), ("Enter", "Confirm"), ("Esc", "Back"));
}
