/*
 * Shows the current zone's map image in a square area and projects the zone's pins onto it from
 * world positions. A side column lists active quests and a legend. `_zoom` and `_view` define
 * which part of the map is visible, and `Clamp` keeps them valid after every change. `ScreenToUv`
 * and `ToScreen` convert between screen pixels and map uv through `_mapRect`, which `Layout` fills
 * in. `Update` turns wheel, trigger, stick and drag input into zoom and pan, then shows hover
 * tooltips. `DrawBack` paints the map, the area pins, the other pins, the player arrow and the
 * side column, in that order. It uses the shared textures that `OnEnter` creates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cross_platform.Game.App;
using Cross_platform.Game.UI.Kit;
using Cross_platform.Game.UI.Screens;
using Cross_platform.Net.Client;
using Cross_platform.Sim.Content;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Cross_platform.Game.UI.InGame;

/// <summary>The world map: pan, zoom and pins drawn over the zone's map image, with the active quests
/// and a legend down the side and a facing arrow for the player.</summary>
public sealed class MapScreen : PanelScreen
{
    public override int PanelIndex => 6;

    private readonly GameClient _client;
    private readonly Button _center, _close;
    /// <summary>
    /// Each axis of the visible window spans 1/_zoom of the map, so zoom 2 shows half the width and
    /// half the height.
    /// </summary>
    private float _zoom = 1f;                       // 1 = whole zone, up to MaxZoom
    private Vector2 _view = new(0.5f);              // centre of the visible window in uv
    /// <summary>
    /// Last pointer position of an active drag, or null when no drag is in progress.
    /// </summary>
    private Point? _dragFrom;
    /// <summary>
    /// Only `Width` is used for the horizontal and vertical scale, so this rectangle is kept
    /// square.
    /// </summary>
    private Rectangle _mapRect;
    private const float MaxZoom = 5f;

    /// <summary>Centre on the player and zoom in a little.</summary>
    private void CenterOnMe()
    {
        // If no map exists, the view stays where it is and only the zoom changes. Zoom is raised
        // to 2 but never lowered, and `Clamp` then pulls the view back so the window stays inside
        // the map.
        var map = Map;
        if (map is not null) _view = map.ToUv(map.PlayerPosition);
        if (_zoom < 2f) _zoom = 2f;
        Clamp();
    }

    /// <summary>
    /// These textures are static, so every instance shares them. They stay null until
    /// `EnsureTextures` runs, and the draw code dereferences them with `!`.
    /// </summary>
    private static Texture2D? _disc;                // white dot, tinted per pin
    private static Texture2D? _arrow;               // White arrow, rotated to the player's yaw.

    public MapScreen(MenuFlow flow, GameClient client) : base(flow)
    {
        _client = client;
        _center = W.Add(new Button("Center on me", CenterOnMe));
        _close = W.Add(new Button("Close", Close));
    }

    public override void OnEnter(UiContext ui)
    {
        ui.Play("ui_open");
        // Builds the shared textures before the first draw that needs them.
        EnsureTextures(ui.Sb.GraphicsDevice);
        W.Focus(_close);
    }


    private IWorldMap? Map => Flow.WorldMap;

    private void Clamp()
    {
        // Worked example: zoom 4 gives half 0.125, so the view centre is limited to 0.125–0.875 on
        // each axis. Zoom 1 gives half 0.5, which forces the view to (0.5, 0.5).
        _zoom = Math.Clamp(_zoom, 1f, MaxZoom);
        var half = 0.5f / _zoom;                    // keeps the visible window inside the map
        _view = new Vector2(Math.Clamp(_view.X, half, 1f - half), Math.Clamp(_view.Y, half, 1f - half));
    }


    public override void Update(UiContext ui)
    {
        var ctl = ui.Input;
        var hover = _mapRect.Contains(ctl.Mouse);

        if (hover && ctl.WheelSteps != 0)
        {
            // Zooms around the pointer. The code records the uv under the pointer, changes the
            // zoom, then shifts the view by however far that uv moved. The first `Clamp` puts the
            // zoom in range before the remap; the second keeps the window inside the map, so near
            // an edge the point can drift.
            var atUv = ScreenToUv(ctl.Mouse.ToVector2());
            // Each wheel step multiplies zoom by 1.25. Two steps give 1.5625, and negative steps
            // zoom out.
            _zoom *= MathF.Pow(1.25f, ctl.WheelSteps);
            Clamp();
            _view += atUv - ScreenToUv(ctl.Mouse.ToVector2());   // keep the pointer over the same place
            Clamp();
        }
        var zoomAxis = ctl.RightTrigger - ctl.LeftTrigger;
        // Triggers below 0.1 are ignored. Scaling by `Dt` makes the speed independent of frame
        // rate: a full right trigger held for one second multiplies the zoom by 2.5.
        if (MathF.Abs(zoomAxis) > 0.1f) { _zoom *= MathF.Pow(2.5f, zoomAxis * ui.Dt); Clamp(); }

        var pan = ctl.RightStick;
        // The threshold of 0.04 on the squared length equals a stick dead zone of 0.2.
        if (pan.LengthSquared() > 0.04f)
        {
            // Stick Y is negated because uv Y grows downward through the texture. At full tilt the
            // view moves 0.6/_zoom uv per second, which is 0.6 of the visible window width per
            // second at any zoom.
            _view += new Vector2(pan.X, -pan.Y) * (0.6f / _zoom) * ui.Dt;
            Clamp();
        }

        // A drag starts only when the press lands on the map. It keeps going while the button is
        // held, even if the pointer leaves the map.
        if (ctl.LeftPressed && hover) _dragFrom = ctl.Mouse;
        if (_dragFrom is { } from)
        {
            if (!ctl.LeftDown) _dragFrom = null;
            else
            {
                // Dividing the pixel delta by the width gives a fraction of the window, and
                // dividing by zoom converts that to uv. Example: width 700, zoom 2, a drag of 140
                // px right lowers view.X by 0.1, so the map follows the pointer. Resetting
                // `_dragFrom` makes the next frame use only the new movement.
                _view -= (ctl.Mouse - from).ToVector2() / _mapRect.Width / _zoom;
                Clamp();
                _dragFrom = ctl.Mouse;
            }
        }

        // Pin names: hovering near a pin shows its label; landmarks are already labelled on the map.
        if (hover && Map is { } map)
            foreach (var pin in map.Pins())
            {
                if (pin.Kind == MapPinKind.Landmark || pin.Label.Length == 0) continue;
                if (ToScreen(pin.World) is not { } at) continue;
                // The hit radius is 12 scaled pixels. Because of the `break`, the first matching
                // pin in list order wins where pins overlap.
                if (Vector2.DistanceSquared(at, ctl.Mouse.ToVector2()) < ui.Px(12) * ui.Px(12))
                {
                    ui.RequestTooltip(pin.Label, new Rectangle((int)at.X - 6, (int)at.Y - 6, 12, 12));
                    break;
                }
            }

        base.Update(ui);
    }

    private Vector2 ScreenToUv(Vector2 screen)
    {
        // Uniform zoom keeps the map square on screen whatever the panel's shape.
        var local = (screen - _mapRect.Location.ToVector2()) / _mapRect.Width;
        // `local` runs from 0 to 1 across the map, and its centre maps to `_view`. Example: zoom 2
        // with the view at (0.5, 0.5) puts the right edge at uv 0.75.
        return _view + (local - new Vector2(0.5f)) / _zoom;
    }

    private Vector2? ToScreen(Vector3 world)
    {
        if (Map is not { } map) return null;
        var uv = map.ToUv(world);
        // The inverse of `ScreenToUv`. Points outside the visible window return null, and every
        // caller skips such pins.
        var view = (uv - _view) * _zoom + new Vector2(0.5f);
        if (view.X is < 0 or > 1 || view.Y is < 0 or > 1) return null;
        return _mapRect.Location.ToVector2() + view * _mapRect.Width;
    }

    private Rectangle PanelRect(UiContext ui) => ui.Centered(1400, 760);

    protected override void Layout(UiContext ui)
    {
        var content = ContentArea(ui, PanelRect(ui), true);
        // The map's side equals the content height, and the side column takes whatever width is
        // left to the right.
        var size = content.Height;                              // square map on the left
        _mapRect = new Rectangle(content.X, content.Y, size, size);

        var side = new Rectangle(_mapRect.Right + ui.Px(28), content.Y,
            content.Right - _mapRect.Right - ui.Px(28), content.Height);
        var buttonH = ui.Px(52);
        var gap = ui.Px(10);
        // Close sits at the bottom of the column with Center above it. `DrawSide` stops its column
        // at the top of Center, so `Layout` must set these bounds before drawing.
        _close.Bounds = new Rectangle(side.X, side.Bottom - buttonH, side.Width, buttonH);
        _center.Bounds = new Rectangle(side.X, _close.Bounds.Y - gap - buttonH, side.Width, buttonH);
    }

    protected override void DrawBack(UiContext ui)
    {
        var map = Map;
        DrawTitledPanel(ui, PanelRect(ui), "WORLD MAP", map?.ZoneName ?? "");
        if (map is null) return;

        var texture = map.MapTexture;
        // Maps the visible uv window to texture pixels. Example: a 1024-px texture at zoom 2 with
        // view.X 0.5 gives a source starting at x 256 with width 512.
        var half = 0.5f / _zoom;
        var source = new Rectangle(
            (int)((_view.X - half) * texture.Width), (int)((_view.Y - half) * texture.Height),
            (int)(texture.Width / _zoom), (int)(texture.Height / _zoom));

        ui.Fill(_mapRect, Color.Black);
        ui.Sb.Draw(texture, _mapRect, source, Color.White);
        ui.Outline(_mapRect, UiTheme.Frame, Math.Max(1, ui.Px(2)));

        var pins = map.Pins();
        // Screen pixels per map metre at the current zoom. Pin radii are multiplied by it.
        var pinScale = _mapRect.Width * _zoom / map.MapMetres;

        // Objective areas first, so pins always paint on top of them.
        foreach (var pin in pins)
        {
            if (pin.Kind != MapPinKind.QuestArea || ToScreen(pin.World) is not { } at) continue;
            // Areas are never drawn smaller than 10 scaled pixels, and only when their centre is
            // inside the visible window.
            var r = MathF.Max(ui.Px(10), pin.Radius * pinScale);
            ui.Sb.Draw(_disc!, new Rectangle((int)(at.X - r), (int)(at.Y - r), (int)(r * 2), (int)(r * 2)),
                pin.Color * 0.28f);
        }

        foreach (var pin in pins)
        {
            // Player and QuestArea pins, and any kind not listed in the switch, draw nothing here.
            if (ToScreen(pin.World) is not { } at) continue;
            switch (pin.Kind)
            {
                case MapPinKind.Landmark:
                    ui.Text(UiFonts.Small, pin.Label.ToUpperInvariant(), at, Color.White * 0.9f,
                        Kit.Align.Center, shadow: true);
                    break;
                case MapPinKind.Resource:
                    Dot(ui, at, ui.Px(4), pin.Color * 0.8f);
                    break;
                case MapPinKind.Loot:
                    Dot(ui, at, ui.Px(4), pin.Color);
                    break;
                case MapPinKind.Dungeon:
                    Dot(ui, at, ui.Px(7), pin.Color);
                    break;
                case MapPinKind.Npc:
                    Dot(ui, at, ui.Px(5), new Color(220, 220, 220));
                    break;
                case MapPinKind.Vendor:
                    Badge(ui, at, "$", new Color(240, 200, 90));
                    break;
                case MapPinKind.QuestAvailable:
                    Badge(ui, at, "!", pin.Color);
                    break;
                case MapPinKind.QuestTurnIn:
                    Badge(ui, at, "?", pin.Color);
                    break;
                case MapPinKind.Party:
                    Dot(ui, at, ui.Px(6), pin.Color);
                    ui.Text(UiFonts.Small, pin.Label, at + new Vector2(0, ui.Px(8)), pin.Color, Kit.Align.Center, shadow: true);
                    break;
            }
        }

        // The player's own arrow points where they face; yaw is in radians.
        var player = pins.FirstOrDefault(p => p.Kind == MapPinKind.Player);
        // The `Kind` check separates a real player pin from the default value `FirstOrDefault`
        // returns when there is none. A player pin without a yaw is drawn pointing up.
        if (player.Kind == MapPinKind.Player && ToScreen(player.World) is { } self)
        {
            var rotation = 0f;
            if (player.Yaw is { } yaw)
            {
                // Project a point ahead of the player onto the map to read which way "ahead" leans.
                var ahead = player.World + new Vector3(MathF.Sin(yaw), 0, MathF.Cos(yaw));
                // A point one unit along the yaw in the XZ plane, projected to uv, gives the
                // facing as seen on the map. The PI/2 offset is needed because the texture points
                // up: a uv axis of (0, -1) has an `Atan2` of -PI/2, which becomes a rotation of 0.
                var axis = map.ToUv(ahead) - map.ToUv(player.World);
                rotation = MathF.Atan2(axis.Y, axis.X) + MathF.PI / 2;
            }
            var drawSize = ui.Px(26);
            // With the origin at the texture centre, the arrow rotates about the player's
            // position. The scale makes its width `drawSize` pixels.
            ui.Sb.Draw(_arrow!, self, null, player.Color, rotation, new Vector2(_arrow!.Width / 2f, _arrow.Height / 2f),
                (float)drawSize / _arrow.Width, SpriteEffects.None, 0);
        }

        DrawSide(ui, pins);
    }

    private void DrawSide(UiContext ui, IReadOnlyList<MapPin> pins)
    {
        var side = new Rectangle(_mapRect.Right + ui.Px(28), _mapRect.Y, _center.Bounds.Width,
            _center.Bounds.Y - _mapRect.Y);
        var y = side.Y;
        MenuScreen.Section(ui, "Quests", side.X, y, side.Width);
        y += ui.Px(34);

        var ch = _client.Character;
        if (ch is null || ch.ActiveQuests.Count == 0)
        {
            ui.Text(UiFonts.Small, "No active quests.", new Vector2(side.X, y), UiTheme.TextMuted);
            y += ui.Px(26);
        }
        else
        {
            // Lists at most six quests and skips any whose id has no definition.
            foreach (var aq in ch.ActiveQuests.Take(6))
            {
                if (Quests.Get(aq.QuestId) is not { } def) continue;
                // A quest is done when every objective's progress, keyed by the objective's index
                // as a string, reaches its `Count`. A missing key counts as not done. A quest with
                // no objectives counts as done, because `All` on an empty sequence is true.
                var done = def.Objectives.Select((o, i) => aq.ObjectiveProgress.TryGetValue(i.ToString(), out var p) && p >= o.Count).All(b => b);
                ui.Text(UiFonts.Small, UiFonts.Small.Fit(def.Name, side.Width, ui.Scale), new Vector2(side.X, y),
                    done ? new Color(140, 220, 140) : new Color(255, 214, 110));
                y += ui.Px(22);

                var goal = done ? $"Return to {Archetypes.Get(def.GiverNpcKey)?.DisplayName ?? "the giver"}"
                    : string.Join(", ", def.Objectives.Select((o, i) => o.Track(aq.ObjectiveProgress.TryGetValue(i.ToString(), out var p) ? p : 0)));
                // `Paragraph` returns the height it used, so `y` moves down past the wrapped text
                // plus a gap.
                y += (int)ui.Paragraph(UiFonts.Small, goal, new Vector2(side.X + ui.Px(10), y),
                    side.Width - ui.Px(10), UiTheme.TextMuted, 1.15f) + ui.Px(8);
            }
        }

        y += ui.Px(10);
        MenuScreen.Section(ui, "Legend", side.X, y, side.Width);
        y += ui.Px(34);
        // Local function that captures `y`: it draws one legend icon and its label, then moves `y`
        // down 26 scaled pixels.
        void Row(Action<Vector2> icon, string text)
        {
            icon(new Vector2(side.X + ui.Px(10), y + ui.Px(9)));
            ui.Text(UiFonts.Small, text, new Vector2(side.X + ui.Px(28), y), UiTheme.Text);
            y += ui.Px(26);
        }

        // Legend colours are fixed values, not read from the pins, so they can differ from a pin's
        // own colour.
        Row(p => ui.Sb.Draw(_disc!, new Rectangle((int)p.X - ui.Px(9), (int)p.Y - ui.Px(9), ui.Px(18), ui.Px(18)), new Color(255, 214, 110) * 0.5f), "Quest objective area");
        Row(p => Badge(ui, p, "!", new Color(255, 214, 110)), "New quest");
        Row(p => Badge(ui, p, "?", new Color(255, 214, 110)), "Hand in a quest");
        Row(p => Badge(ui, p, "$", new Color(240, 200, 90)), "Merchant");
        Row(p => Dot(ui, p, ui.Px(6), new Color(120, 230, 140)), "Party member");
        Row(p => Dot(ui, p, ui.Px(4), new Color(150, 200, 140)), "Resource node");
        ui.Paragraph(UiFonts.Small, ui.Input.UsingPad ? "RT / LT zoom, right stick pans." : "Wheel zooms, drag to pan.",
            new Vector2(side.X, y + ui.Px(8)), side.Width, UiTheme.TextMuted, 1.15f);
    }

    private static void Dot(UiContext ui, Vector2 at, int r, Color c)
    {
        // A black disc one pixel larger is drawn first, leaving a dark ring around the coloured
        // dot.
        ui.Sb.Draw(_disc!, new Rectangle((int)at.X - r - 1, (int)at.Y - r - 1, r * 2 + 2, r * 2 + 2), Color.Black * 0.7f);
        ui.Sb.Draw(_disc!, new Rectangle((int)at.X - r, (int)at.Y - r, r * 2, r * 2), c);
    }

    private static void Badge(UiContext ui, Vector2 at, string glyph, Color c)
    {
        // Badges have a fixed radius of 10 scaled pixels whatever the pin kind, with the glyph
        // centred in black.
        var r = ui.Px(10);
        ui.Sb.Draw(_disc!, new Rectangle((int)at.X - r - 1, (int)at.Y - r - 1, r * 2 + 2, r * 2 + 2), Color.Black * 0.8f);
        ui.Sb.Draw(_disc!, new Rectangle((int)at.X - r, (int)at.Y - r, r * 2, r * 2), c);
        ui.TextIn(UiFonts.Small, glyph, new Rectangle((int)at.X - r, (int)at.Y - r, r * 2, r * 2), Color.Black, Kit.Align.Center);
    }

    /// <summary>Tiny marks painted once — a soft dot and a pointed arrow.</summary>
    private static void EnsureTextures(GraphicsDevice gd)
    {
        if (_disc is null)
        {
            var px = new Color[64 * 64];
            for (var y = 0; y < 64; y++)
                for (var x = 0; x < 64; x++)
                {
                    var d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(32));
                    // Alpha is 1 more than a pixel inside radius 31 and 0 beyond radius 32, giving
                    // a one-pixel soft edge. Colour channels equal alpha, so the colour is
                    // premultiplied white.
                    var a = Math.Clamp(32 - d, 0f, 1f);
                    px[y * 64 + x] = new Color(a, a, a, a);
                }
            _disc = new Texture2D(gd, 64, 64);
            _disc.SetData(px);
        }

        if (_arrow is null)
        {
            // Pointing up (north in uv space); rotated at draw time to the player's yaw. Each pixel
            // runs the point-in-triangle test against the tip, two wings and the notch.
            var px = new Color[64 * 64];
            // The arrow is two triangles sharing the tip-to-notch line. The notch at y 44 cuts a
            // chevron into the base. The outline comes from the same triangles pushed about 3 px
            // outward: pixels inside those but outside the arrow become black at alpha 200.
            var tip = new Vector2(32, 4);
            var wingL = new Vector2(10, 58);
            var wingR = new Vector2(54, 58);
            var notch = new Vector2(32, 44);
            for (var y = 0; y < 64; y++)
                for (var x = 0; x < 64; x++)
                {
                    var p = new Vector2(x + 0.5f, y + 0.5f);
                    var inside = InTri(p, tip, wingL, notch) || InTri(p, tip, notch, wingR);
                    var edge = !inside && (InTri(p, tip + new Vector2(0, -3), wingL + new Vector2(-3, 3), notch + new Vector2(0, 4))
                        || InTri(p, tip + new Vector2(0, -3), notch + new Vector2(0, 4), wingR + new Vector2(3, 3)));
                    px[y * 64 + x] = inside ? Color.White : edge ? new Color(0, 0, 0, 200) : Color.Transparent;
                }
            _arrow = new Texture2D(gd, 64, 64);
            _arrow.SetData(px);
        }
    }

    /// <summary>Checking the signs of the cross products works regardless of winding.</summary>
    private static bool InTri(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
    {
        // Each cross product's sign says which side of an edge `p` lies on. The point counts as
        // inside unless the signs disagree, so points exactly on an edge count as inside.
        static float Cross(Vector2 u, Vector2 v, Vector2 w) => (v.X - u.X) * (w.Y - u.Y) - (v.Y - u.Y) * (w.X - u.X);
        var d1 = Cross(a, b, p);
        var d2 = Cross(b, c, p);
        var d3 = Cross(c, a, p);
        var neg = d1 < 0 || d2 < 0 || d3 < 0;
        var pos = d1 > 0 || d2 > 0 || d3 > 0;
        return !(neg && pos);
    }

    protected override void DrawHints(UiContext ui)
        => MenuScreen.Hints(ui, ("Esc", "Close"), ("M", "Map"));
}
