/*
 * Screens live on a ScreenStack whose list end is the top. Only the top screen is updated each
 * frame. Drawing walks down past overlays to the nearest opaque screen and paints from there
 * upward. Each screen reruns Layout before both Update and Draw, passes input to its WidgetGroup,
 * and treats an unconsumed Back as a request to pop itself. Age counts seconds since the push and
 * drives the fade and scrim animations.
 */
using System;
using Microsoft.Xna.Framework;

namespace Cross_platform.Game.UI.Kit
{
    // A full screen managed by the stack. Layout() rebuilds every frame against UiContext.Screen so
    // resolution changes never go stale; everything else lives in widget fields.
    public abstract class UiScreen
    {
        protected readonly WidgetGroup W = new();

        public ScreenStack Stack { get; internal set; } = null!;
        public virtual bool IsOverlay => false;
        public float Age { get; internal set; } // seconds on the stack — drives entrance animation

        /// <summary>
        /// Ramps linearly from 0 to 1 over the first 0.2 s. For example, it is 0.5 at an Age of 0.1
        /// s.
        /// </summary>
        protected float FadeIn => MathHelper.Clamp(Age / 0.2f, 0f, 1f);

        protected abstract void Layout(UiContext ui);

        public virtual void OnEnter(UiContext ui) { if (W.Focused == null) W.FocusFirst(); }
        protected virtual void DrawBack(UiContext ui) { } // behind the widgets
        protected virtual void DrawFront(UiContext ui) { } // over the widgets

        public virtual void Update(UiContext ui)
        {
            Layout(ui);
            W.Update(ui);
            // Consuming before OnBack stops the same Escape or B press from also reaching
            // PausePressed or any later reader this frame.
            if (ui.Input.Back) { ui.Input.Consume(); OnBack(ui); }
        }

        public void Draw(UiContext ui)
        {
            Layout(ui);
            DrawBack(ui);
            W.Draw(ui);
            DrawFront(ui);
        }

        public virtual void OnBack(UiContext ui) { ui.Play("ui_back"); Stack?.Pop(this); }
        protected void Close() => Stack?.Pop(this);
    }

    public sealed class ScreenStack
    {
        private readonly UiContext _ui;
        private readonly System.Collections.Generic.List<UiScreen> _screens = new();

        public ScreenStack(UiContext ui) => _ui = ui;
        public UiScreen? Top => _screens.Count == 0 ? null : _screens[^1];
        public int Count => _screens.Count;
        public bool Contains(UiScreen s) => _screens.Contains(s);
        public bool Any<T>() where T : UiScreen => _screens.Exists(s => s is T);

        public void Push(UiScreen s)
        {
            // Pushing a screen that is already on the stack moves it to the top instead of adding
            // a duplicate. Its Age restarts and OnEnter runs again.
            _screens.Remove(s);
            s.Stack = this;
            s.Age = 0f;
            _screens.Add(s);
            s.OnEnter(_ui);
        }

        public void Pop(UiScreen? s = null)
        {
            s ??= Top;
            if (s == null) return;
            _screens.Remove(s);
            // Raising the revealed screen's Age to at least 0.2 s pins its FadeIn at 1. Its
            // entrance fade does not replay.
            if (Top != null) Top.Age = Math.Max(Top.Age, 0.2f); // play back without re-entrance
        }

        public void Reset(UiScreen s) { _screens.Clear(); Push(s); }
        public void Clear() => _screens.Clear();

        public void Update()
        {
            var t = Top;
            if (t == null) return;
            t.Age += _ui.Dt;
            t.Update(_ui);
        }

        public void Draw()
        {
            // From the topmost opaque screen upward (overlays may be translucent).
            int first = _screens.Count - 1;
            while (first > 0 && _screens[first].IsOverlay) first--;
            for (int i = Math.Max(0, first); i < _screens.Count; i++)
            {
                var s = _screens[i];
                // Each overlay above the bottom darkens everything beneath it with Scrim, up to
                // 0.62 opacity, ramping in over its first 0.15 s.
                if (s.IsOverlay && i > 0)
                    _ui.Fill(_ui.Screen, UiTheme.Scrim * (0.62f * MathHelper.Clamp(s.Age / 0.15f, 0f, 1f)));
                s.Draw(_ui);
            }
        }
    }
}
