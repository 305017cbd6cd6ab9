/*
 * Shows a list of rows drawn by the DrawItem callback, with selection held as an index into Items
 * and scrolling held as a pixel offset. Select changes the index, fires OnSelect and moves the
 * scroll target just enough to bring that row fully into view. Update applies wheel input, clamps
 * the target to MaxScroll and eases the drawn offset toward it. RowAt maps a point to a row using
 * the same offset, so hover, clicks and drawing all agree on where each row is.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Cross_platform.Game.UI.Kit;

/// <summary>
/// Scrollable list of custom-drawn rows. Mouse wheel scrolling, keyboard
/// selection, click to select and double-click to activate.
/// </summary>
public sealed class ScrollList<T> : Widget
{
    public readonly List<T> Items = new();
    public int Selected = -1;
    public float RowHeight = 72f;
    public float RowGap = 8f;
    public string EmptyText = "Nothing here yet.";
    public bool DrawWell = true;

    public System.Action<UiContext, T, Rectangle, bool, bool>? DrawItem;
    public System.Action<T>? OnSelect;
    public System.Action<T>? OnActivateItem;

    private float _scroll, _scrollTarget;
    private int _hoverRow = -1, _lastClickRow = -1;
    private double _lastClick;
    public override bool ClickActivates => false;

    /// <summary>
    /// Gives default instead of throwing when nothing is selected or the index is out of range.
    /// </summary>
    public T? Current => Selected >= 0 && Selected < Items.Count ? Items[Selected] : default;

    public void SetItems(IEnumerable<T> items, int select = 0)
    {
        Items.Clear(); Items.AddRange(items);
        // An empty list gets -1; otherwise the requested index is clamped, so select 9 on three
        // items picks index 2.
        Selected = Items.Count == 0 ? -1 : Math.Clamp(select, 0, Items.Count - 1);
        _scroll = _scrollTarget = 0;
    }

    private int RowPx(UiContext ui) => ui.Px(RowHeight);
    private int StridePx(UiContext ui) => ui.Px(RowHeight + RowGap);
    private Rectangle Inner(UiContext ui)
    { var r = Bounds; if (DrawWell) r.Inflate(-ui.Px(10), -ui.Px(10)); return r; }
    /// <summary>
    /// The gap after the last row is not scrollable: with five rows, a stride of 80 px, an 8 px gap
    /// and a 300 px inner height, the limit is 400 - 8 - 300 = 92.
    /// </summary>
    private float MaxScroll(UiContext ui) =>
        Math.Max(0, Items.Count * StridePx(ui) - ui.Px(RowGap) - Inner(ui).Height);

    private void Select(UiContext ui, int i)
    {
        if (Items.Count == 0) return;
        i = Math.Clamp(i, 0, Items.Count - 1);
        // Reselecting the current row does nothing, so OnSelect fires only on a real change.
        if (i == Selected) return;
        Selected = i; ui.Play("ui_hover");
        OnSelect?.Invoke(Items[i]);
        var inner = Inner(ui);
        float top = i * StridePx(ui), bot = top + RowPx(ui);
        // Scroll up to the row's top if it is above the view, or down until its bottom meets the
        // view's bottom edge.
        if (top < _scrollTarget) _scrollTarget = top;
        if (bot > _scrollTarget + inner.Height) _scrollTarget = bot - inner.Height;
    }

    public override bool OnNav(UiContext ui, NavDir d)
    {
        if (d == NavDir.Up && Selected > 0) { Select(ui, Selected - 1); return true; }
        if (d == NavDir.Down && Selected < Items.Count - 1) { Select(ui, Selected + 1); return true; }
        // At either end, or with an empty list, the move is left unhandled.
        return false;
    }

    public override void OnActivate(UiContext ui)
    { if (Current is { } c) OnActivateItem?.Invoke(c); }

    private int RowAt(UiContext ui, Point p)
    {
        var inner = Inner(ui);
        if (!inner.Contains(p)) return -1;
        // Only a point that lands on a real row counts: below the last row or in
        // the gap between rows maps to no row.
        int i = (int)((p.Y - inner.Y + _scroll) / StridePx(ui));
        // With a stride of 80 px and rows of 72 px, an offset of 75 px gives row 0 with 75 left
        // over, which is past 72 and falls in the gap.
        float within = p.Y - inner.Y + _scroll - i * StridePx(ui);
        return (i >= 0 && i < Items.Count && within <= RowPx(ui)) ? i : -1;
    }

    public override void OnMouseDown(UiContext ui, Point p)
    {
        int i = RowAt(ui, p);
        if (i < 0) return;
        // Checked before the click time and row are overwritten, so it compares against the
        // previous click.
        bool dbl = i == _lastClickRow && ui.Time - _lastClick < 0.35;
        Select(ui, i);
        _lastClick = ui.Time; _lastClickRow = i;
        if (dbl) OnActivate(ui);
    }

    public override void Update(UiContext ui, bool focused)
    {
        _hoverRow = Hovered ? RowAt(ui, ui.Input.Mouse) : -1;
        if (Hovered && ui.Input.WheelSteps != 0) _scrollTarget -= ui.Input.WheelSteps * StridePx(ui);
        _scrollTarget = Math.Clamp(_scrollTarget, 0, MaxScroll(ui));
        // Eases toward the target; the Min stops a long frame from overshooting.
        _scroll += (_scrollTarget - _scroll) * Math.Min(1f, ui.Dt * 14f);
        if (MathF.Abs(_scroll - _scrollTarget) < 0.5f) _scroll = _scrollTarget;
    }

    public override void Draw(UiContext ui, bool focused)
    {
        if (DrawWell) ui.Inset(Bounds, focused ? UiTheme.Frame : UiTheme.FrameDim, 0.85f);
        var inner = Inner(ui);
        if (Items.Count == 0)
        { ui.TextIn(UiFonts.Body, EmptyText, inner, UiTheme.TextMuted, Align.Center, wrap: true); return; }
        ui.PushClip(inner);
        int stride = StridePx(ui), rowH = RowPx(ui);
        // Reserve a gutter for the scrollbar only while the list can scroll.
        int gutter = MaxScroll(ui) > 0f ? ui.Px(10f) : 0;
        for (int i = 0; i < Items.Count; i++)
        {
            int y = inner.Y + i * stride - (int)_scroll;
            // Skips rows wholly outside the clipped area.
            if (y + rowH < inner.Y || y > inner.Bottom) continue;
            var row = new Rectangle(inner.X, y, inner.Width - gutter, rowH);
            DrawItem?.Invoke(ui, Items[i], row, i == Selected, i == _hoverRow);
        }
        ui.PopClip();
        if (gutter > 0)
        {
            var bar = new Rectangle(inner.Right - ui.Px(4), inner.Y, ui.Px(4), inner.Height);
            ui.Fill(bar, UiTheme.FrameDim * 0.4f);
            float total = Items.Count * stride;
            int th = Math.Max(ui.Px(30), (int)(inner.Height * inner.Height / total));
            // The gutter is only set when MaxScroll is above zero, so this division has a nonzero
            // divisor.
            int ty = inner.Y + (int)((inner.Height - th) * (_scroll / MaxScroll(ui)));
            ui.Fill(new Rectangle(bar.X, ty, bar.Width, th), UiTheme.Frame);
        }
    }
}
