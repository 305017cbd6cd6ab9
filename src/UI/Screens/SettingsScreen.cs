/*
 * Builds a four-tab settings panel. The constructor creates one widget list per tab and adds every
 * widget to the screen's widget set, and SetTab shows only the active page by switching each
 * widget's Visible flag. Each widget's callback writes straight into SettingsStore.Update with the
 * tab's SettingsArea, and OnBack calls SettingsStore.Save before leaving. On the Controls tab,
 * activating a binding row sets _capturing; while it is set, Update takes over all input until a
 * key press rebinds the action or Escape cancels. ResetDefaults writes the defaults and then swaps
 * this screen for a new instance, so the widgets reread the store.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Cross_platform.Game.App;
using Cross_platform.Game.Audio;
using Cross_platform.Game.Input;
using Cross_platform.Game.UI.Kit;

namespace Cross_platform.Game.UI.Screens;

/// <summary>
/// The Settings panel. One panel, four tabs, and tabs rather than scrolling,
/// because Video, Audio, Gameplay and Controls don't share anything to scroll
/// between.
/// </summary>
public sealed class SettingsScreen : MenuScreen
{
    /// <summary>The tabs, in the order they're drawn.</summary>
    public enum Tab { Video, Audio, Gameplay, Controls }
    /// <summary>
    /// Indexed in step with the Tab enum: button i gets TabNames[i] and switches to (Tab)i, so the
    /// two orders must match.
    /// </summary>
    private static readonly string[] TabNames = { "Video", "Audio", "Gameplay", "Controls" };

    private Tab _tab;
    /// <summary>
    /// The count of 4 is repeated in the loops below and in SetTab, Update and Layout, so adding a
    /// tab means changing each of them.
    /// </summary>
    private readonly Button[] _tabs = new Button[4];
    private readonly Button _back, _defaults;

    // One page of widgets per tab.
    private readonly List<Widget>[] _pages = { new(), new(), new(), new() };

    /// <summary>
    /// Also sits on the Controls page, so it shows and hides with that page, but Layout sizes it
    /// separately from the other rows.
    /// </summary>
    private readonly ScrollList<BindingRow> _controls;
    /// <summary>
    /// Cleared by SetTab, by Escape in Update, and after a successful rebind.
    /// </summary>
    private GameAction? _capturing;          // non-null while waiting for a keypress

    /// <summary>
    /// The Resolution selector's index points into this list, so the list must not change after
    /// construction.
    /// </summary>
    private readonly List<(int W, int H)> _resolutions;

    public SettingsScreen(MenuFlow flow, Tab start = Tab.Video) : base(flow)
    {
        for (int i = 0; i < 4; i++)
        {
            int index = i;                    // closures capture a copy, not the loop variable
            _tabs[i] = W.Add(new Button(TabNames[i], () => SetTab((Tab)index), ButtonStyle.Tab)
                { ClickSound = "ui_open" });
        }

        // Snapshot used only to seed each widget's starting value; later changes go through
        // SettingsStore.Update.
        GameSettings s = SettingsStore.Current;

        // ---- Video -----------------------------------------------------------

        _resolutions = Resolutions(s.ResolutionWidth, s.ResolutionHeight);
        // Resolutions always adds the current size, so FindIndex should find it; Math.Max still
        // turns a -1 into 0 rather than an invalid selector index.
        int cur = Math.Max(0, _resolutions.FindIndex(r =>
            r.W == s.ResolutionWidth && r.H == s.ResolutionHeight));

        _pages[(int)Tab.Video].Add(new Selector("Resolution",
            _resolutions.Select(r => $"{r.W} x {r.H}").ToArray(), cur,
            i => SettingsStore.Update(x =>
            {
                // Width and height are both taken from one entry, so a mixed size such as 1920 x
                // 720 can never be written.
                x.ResolutionWidth = _resolutions[i].W;
                x.ResolutionHeight = _resolutions[i].H;
            }, SettingsArea.Video)));

        _pages[(int)Tab.Video].Add(new Toggle("Fullscreen", s.Fullscreen,
            v => SettingsStore.Update(x => x.Fullscreen = v, SettingsArea.Video)));
        _pages[(int)Tab.Video].Add(new Toggle("Vertical sync", s.VSync,
            v => SettingsStore.Update(x => x.VSync = v, SettingsArea.Video))
            { Tooltip = "Caps the frame rate to the display refresh to avoid tearing." });
        // From 0.75 to 1.5 in steps of 0.05, giving 16 positions.
        _pages[(int)Tab.Video].Add(new Slider("Interface scale", 0.75f, 1.5f, 0.05f, s.UiScale,
            v => SettingsStore.Update(x => x.UiScale = v, SettingsArea.Video)));

        // ---- Audio -----------------------------------------------------------

        _pages[(int)Tab.Audio].Add(new Slider("Master volume", 0f, 1f, 0.05f, s.MasterVolume,
            v => SettingsStore.Update(x => x.MasterVolume = v, SettingsArea.Audio)));
        _pages[(int)Tab.Audio].Add(new Slider("Music", 0f, 1f, 0.05f, s.MusicVolume,
            v => SettingsStore.Update(x => x.MusicVolume = v, SettingsArea.Audio)));
        _pages[(int)Tab.Audio].Add(new Slider("Effects", 0f, 1f, 0.05f, s.SfxVolume,
            v =>
            {
                // The sound plays after the update, so each audition uses the new effects volume.
                SettingsStore.Update(x => x.SfxVolume = v, SettingsArea.Audio);
                // Audition the change, so you can tell when it's loud enough.
                AudioSystem.Instance?.Play("hit_flesh");
            }));
        _pages[(int)Tab.Audio].Add(new Slider("Interface", 0f, 1f, 0.05f, s.UiVolume,
            v => SettingsStore.Update(x => x.UiVolume = v, SettingsArea.Audio)));

        // ---- Gameplay --------------------------------------------------------

        _pages[(int)Tab.Gameplay].Add(new Toggle("Show damage numbers", s.ShowDamageNumbers,
            v => SettingsStore.Update(x => x.ShowDamageNumbers = v, SettingsArea.Gameplay)));
        _pages[(int)Tab.Gameplay].Add(new Toggle("Show help on start", s.ShowHelpOnStart,
            v => SettingsStore.Update(x => x.ShowHelpOnStart = v, SettingsArea.Gameplay)));

        // ---- Controls --------------------------------------------------------

        _controls = new ScrollList<BindingRow>
        {
            RowHeight = 46f,
            RowGap = 0f,
            DrawWell = false,
            DrawItem = DrawBinding,
        };
        // Rows with no Action are drawn muted and cannot be rebound; activating one plays an error
        // sound and leaves capture off.
        _controls.OnActivateItem = row =>
        {
            if (row.Action is null) { Flow.Ui.Play("ui_error"); return; }
            _capturing = row.Action;
            Flow.Ui.Play("ui_click");
        };
        _controls.SetItems(flow.Bindings(), -1);
        // Set to -1 so no row starts selected.
        _controls.Selected = -1;
        _pages[(int)Tab.Controls].Add(_controls);

        // Every page goes into W exactly once, and visibility alone decides which page is shown.
        foreach (List<Widget> page in _pages)
            foreach (Widget w in page)
                W.Add(w);

        // Defaults and Back are outside the pages, so SetTab never hides them.
        _defaults = W.Add(new Button("Defaults", ResetDefaults)
        {
            Tooltip = "Restore every setting on this tab to its default.",
        });
        _back = W.Add(new Button("Back", () => OnBack(flow.Ui)));

        // Silent skips the sound and the focus change while constructing; OnEnter sets focus
        // instead.
        SetTab(start, silent: true);
    }

    /// <summary>Fullscreen wants a real mode, so offer the ones this display reports.</summary>
    private static List<(int W, int H)> Resolutions(int curW, int curH)
    {
        var list = new List<(int W, int H)>();
        try
        {
            // The same size can be reported more than once, so Contains skips repeats.
            foreach (DisplayMode m in GraphicsAdapter.DefaultAdapter.SupportedDisplayModes)
            {
                // Both sides must reach the minimum, so 1280 x 1024 passes but 1024 x 768 is
                // dropped.
                if (m.Width < 1280 || m.Height < 720) continue;      // below that the game doesn't fit
                if (!list.Contains((m.Width, m.Height)))
                    list.Add((m.Width, m.Height));
            }
        }
        catch { /* display not ready yet; fall through to the static list */ }

        // The usual sizes, in case the display didn't report a usable spread.
        foreach ((int w, int h) in new[] { (1280, 720), (1600, 900), (1920, 1080), (2560, 1440) })
            if (!list.Contains((w, h))) list.Add((w, h));

        // The current size has to be in the list, even if it's odd.
        if (!list.Contains((curW, curH))) list.Add((curW, curH));
        // Sorts by width and then height, so 1920 x 1080 comes before 1920 x 1200.
        list.Sort((a, b) => a.W != b.W ? a.W.CompareTo(b.W) : a.H.CompareTo(b.H));
        return list;
    }

    /// <summary>Switches tab and cancels any key capture.</summary>
    public void SetTab(Tab t, bool silent = false)
    {
        _tab = t;
        for (int i = 0; i < 4; i++)
        {
            _tabs[i].Selected = i == (int)t;
            foreach (Widget w in _pages[i]) w.Visible = i == (int)t;
        }
        // Switching tabs cancels a pending rebind, so a capture cannot carry over to a page where
        // its row is hidden.
        _capturing = null;
        if (!silent)
        {
            Flow.Ui.Play("ui_open");
            // Focus moves to the new tab's button when nothing is focused, when the focused widget
            // was just hidden, or when focus was already on the tab strip. Focus on a
            // still-visible widget stays put.
            if (W.Focused is null || !W.Focused.Visible || Array.IndexOf(_tabs, W.Focused) >= 0)
                W.Focus(_tabs[(int)t]);
        }
    }

    /// <summary>Restores the current tab to its defaults.</summary>
    private void ResetDefaults()
    {
        // A new GameSettings carries the default values, and only the fields belonging to the
        // current tab are copied from it.
        GameSettings d = new();
        switch (_tab)
        {
            case Tab.Controls:
                // Key bindings are reset through Flow rather than SettingsStore.
                Flow.ResetKeyBindings();
                break;
            case Tab.Video:
                SettingsStore.Update(x =>
                {
                    x.Fullscreen = d.Fullscreen;
                    x.VSync = d.VSync;
                    x.UiScale = d.UiScale;
                    x.ResolutionWidth = d.ResolutionWidth;
                    x.ResolutionHeight = d.ResolutionHeight;
                }, SettingsArea.Video);
                break;
            case Tab.Audio:
                SettingsStore.Update(x =>
                {
                    x.MasterVolume = d.MasterVolume;
                    x.MusicVolume = d.MusicVolume;
                    x.SfxVolume = d.SfxVolume;
                    x.UiVolume = d.UiVolume;
                }, SettingsArea.Audio);
                break;
            case Tab.Gameplay:
                SettingsStore.Update(x =>
                {
                    x.ShowDamageNumbers = d.ShowDamageNumbers;
                    x.ShowHelpOnStart = d.ShowHelpOnStart;
                }, SettingsArea.Gameplay);
                break;
        }

        // Rebuild rather than patching widgets in place; cheaper to get right than
        // to keep Slider.Value and Selector.Index in step with SettingsStore.
        var fresh = new SettingsScreen(Flow, _tab);
        // The stack is read once, so the same stack is used for both Pop and Push. If it is null,
        // the settings are still reset but the screen is not replaced.
        ScreenStack? stack = Stack;
        stack?.Pop(this);
        stack?.Push(fresh);
        fresh.Age = 1f;
    }

    public override void OnEnter(UiContext ui)
    {
        // Entering the screen focuses the active tab's button.
        W.Focus(_tabs[(int)_tab]);
    }

    public override void Update(UiContext ui)
    {
        if (_capturing is { } action)
        {
            // Escape cancels the capture, and the early return skips base.Update, so this press
            // does not also trigger Back.
            if (ui.Input.KeyPressed(Keys.Escape))
            {
                _capturing = null;
                ui.Play("ui_back");
                ui.Input.Consume();
                return;
            }
            // AllKeys is in ascending enum value, so if several keys go down in the same frame,
            // the lowest-valued one is bound.
            foreach (Keys k in AllKeys)
            {
                // Enter is skipped, so Enter can never be bound here.
                if (k == Keys.None || k == Keys.Enter) continue;
                if (!ui.Input.KeyPressed(k)) continue;
                Flow.SetKeyBinding(action, k);
                _capturing = null;
                // The selected row index is kept across the refresh, so the cursor stays on the
                // row just rebound.
                int sel = _controls.Selected;
                _controls.SetItems(Flow.Bindings(), sel);
                ui.Play("ui_confirm");
                ui.Input.Consume();
                return;
            }
            return;               // capturing keys only; everything else waits
        }

        int dir = 0;
        // If both directions are pressed, next wins because it is assigned second.
        if (ui.Input.PrevTab || ui.Input.KeyPressed(Keys.Q)) dir = -1;
        if (ui.Input.NextTab || ui.Input.KeyPressed(Keys.E)) dir = 1;
        // The +4 keeps the result non-negative: from Video (0) going back gives (0 - 1 + 4) % 4 =
        // 3, which is Controls.
        if (dir != 0) SetTab((Tab)(((int)_tab + dir + 4) % 4));

        base.Update(ui);
    }

    public override void OnBack(UiContext ui)
    {
        // Saves before base.OnBack, so leaving by Back persists every change made on any tab.
        SettingsStore.Save();
        base.OnBack(ui);
    }

    // ---- Layout -----------------------------------------------------------------

    private Rectangle PanelRect(UiContext ui) => ui.Centered(1180f, 780f);

    protected override void Layout(UiContext ui)
    {
        Rectangle p = PanelRect(ui);
        Rectangle content = ContentArea(ui, p);

        int tabW = ui.Px(236f), tabH = ui.Px(54f), tabGap = ui.Px(14f);
        // Four tabs plus three gaps: 4 x 236 + 3 x 14 = 986 units before scaling, centred on the
        // panel.
        int tabs = 4 * tabW + 3 * tabGap;
        int left = p.Center.X - tabs / 2;
        for (int i = 0; i < 4; i++)
            _tabs[i].Bounds = new Rectangle(left + i * (tabW + tabGap), content.Y, tabW, tabH);

        int y = content.Y + tabH + ui.Px(36f);
        int rowH = ui.Px(62f), gap = ui.Px(8f);
        int w = content.Width;
        foreach (List<Widget> page in _pages)
        {
            // Every page starts at the same y, since only one page is visible at a time.
            int yy = y;
            foreach (Widget wgt in page)
            {
                // The scroll list is skipped here and given its own bounds below.
                if (wgt == _controls) continue;
                wgt.Bounds = new Rectangle(content.X, yy, w, rowH);
                yy += rowH + gap;
            }
        }
        // Controls gets whatever height is left above the buttons, rounded so rows
        // don't half-show at the bottom of the well.
        int btnY = p.Bottom - ui.Px(100f);
        // The 46 units are the column header drawn in DrawBack, and the 24 units are the gap above
        // the buttons.
        int area = btnY - y - ui.Px(46f) - ui.Px(24f);
        int rowUnit = ui.Px(_controls.RowHeight + _controls.RowGap);
        // Rounds down to whole rows: with a 46 px unit and 400 px available, 400 / 46 = 8 rows
        // gives 368 px. Max keeps at least one row.
        area = Math.Max(rowUnit, area / rowUnit * rowUnit);
        _controls.Bounds = new Rectangle(content.X, y + ui.Px(46f), w, area);

        int btnW = ui.Px(240f), btnH = ui.Px(56f);
        // Back is inset 56 units from the right edge and Defaults 56 units from the left, on the
        // same baseline.
        _back.Bounds = new Rectangle(p.Right - ui.Px(56f) - btnW, btnY, btnW, btnH);
        _defaults.Bounds = new Rectangle(p.X + ui.Px(56f), btnY, btnW, btnH);
    }

    protected override void DrawBack(UiContext ui)
    {
        Rectangle p = PanelRect(ui);
        Rectangle content = DrawTitledPanel(ui, p, "SETTINGS");

        // The header's position is taken from _controls.Bounds, so Layout must run before this.
        if (_tab == Tab.Controls)
        {
            // A banded header above the list, for the three device columns.
            int y = _controls.Bounds.Y - ui.Px(46f);
            Rectangle header = new(content.X, y, content.Width, ui.Px(40f));
            ui.Fill(header, UiTheme.PanelInset * 0.8f);

            var (colA, colK, colP) = Columns(header);
            ui.TextIn(UiFonts.Small, "ACTION", colA, UiTheme.Gold, Align.Left, ui.Px(18f), bold: true);
            ui.TextIn(UiFonts.Small, "KEYBOARD / MOUSE", colK, UiTheme.Gold, Align.Left, bold: true);
            ui.TextIn(UiFonts.Small, "GAMEPAD", colP, UiTheme.Gold, Align.Left, bold: true);
        }
        else
        {
            // A faint hairline under each row.
            foreach (Widget wgt in _pages[(int)_tab])
            {
                Rectangle r = wgt.Bounds;
                ui.Fill(new Rectangle(r.X, r.Bottom + ui.Px(3f), r.Width, 1), UiTheme.FrameDim * 0.35f);
            }
        }
    }

    private static (Rectangle A, Rectangle K, Rectangle P) Columns(Rectangle r)
    {
        // The columns take 42%, 33% and the rest; a width of 1000 gives 420, 330 and 250. The last
        // column absorbs any rounding.
        int a = (int)(r.Width * 0.42f);
        int k = (int)(r.Width * 0.33f);
        return (new Rectangle(r.X, r.Y, a, r.Height),
                new Rectangle(r.X + a, r.Y, k, r.Height),
                new Rectangle(r.X + a + k, r.Y, r.Width - a - k, r.Height));
    }

    private void DrawBinding(UiContext ui, BindingRow b, Rectangle row, bool sel, bool hover)
    {
        // Rows at even indexes get a faint band, which makes the table easier to scan.
        if (_controls.Items.IndexOf(b) % 2 == 0)
            ui.Fill(row, Color.White * 0.025f);
        if (hover || sel)
            ui.Fill(row, UiTheme.Gold * (sel ? 0.1f : 0.06f));

        var (a, k, p) = Columns(row);
        // Only the row whose Action matches the pending capture shows the prompt.
        bool capturing = _capturing.HasValue && _capturing == b.Action;
        ui.TextIn(UiFonts.Small, b.Label, a, b.Action is null ? UiTheme.TextMuted : UiTheme.Text,
            Align.Left, ui.Px(18f), bold: true);
        ui.TextIn(UiFonts.Small, capturing ? "Press a key...  (Esc cancels)" : b.Keys,
            k, capturing ? UiTheme.Gold : UiTheme.Accent, Align.Left, bold: true);
        ui.TextIn(UiFonts.Small, b.Pad, p, UiTheme.Accent, Align.Left, bold: true);
    }

    protected override void DrawFront(UiContext ui)
    {
        // The Controls tab shows the rebind hint; the other tabs show adjustment keys instead.
        if (_tab == Tab.Controls)
            Hints(ui, ("Enter / double-click", "Rebind key"), ("Q / E", "Switch tab"), ("Esc", "Back"));
        else
            Hints(ui, ("Q / E", "Switch tab"), ("Left / Right", "Adjust"), ("Esc", "Back"));
    }

    /// <summary>
    /// Built once, and used by Update to scan for the key to bind.
    /// </summary>
    private static readonly Keys[] AllKeys = (Keys[])Enum.GetValues(typeof(Keys));
}
