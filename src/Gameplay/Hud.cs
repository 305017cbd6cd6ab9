/*
 * Draws the in-game overlay from a Model that the caller fills each frame, all in screen pixels
 * through one SpriteBatch. Update advances the timers: feed ages, the centre warning and the frame
 * delta that the fades and the tooltip hold use, so it is expected before Draw each frame. Draw
 * walks the HUD group by group. Each hover-fading group calls Fade, which eases that group's slot
 * in _fade and stores it in _a; every Blit, Nine and Text multiplies _a in until Draw resets it to
 * 1. Text and Measure pick the same font for a scale, so measured layouts match what is drawn, and
 * Overhead and LootLabel are separate entry points for labels the caller anchors on screen.
 */
using Cross_platform.Sim.Abilities;
using Cross_platform.Sim.Core;
using Cross_platform.Game.Input;
using Cross_platform.Game.UI.Kit;
using Cross_platform.Net;
using Cross_platform.Shared.Packets;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Cross_platform.Game.Gameplay;

// Screen-space HUD: ability and potion bar, edge vitals, XP strip, status chips, cast, boss and
// target bars, the message feed, quest tracker, party frames, help and overhead bars.
public sealed class Hud
{
    /// <summary>
    /// A 1x1 white texture made in the constructor; tinting it through Blit draws every solid
    /// rectangle, strip and border here.
    /// </summary>
    private readonly Texture2D _px;
    private readonly SpriteFont _font;
    private readonly Skin _skin;

    public const int TopPanelHeight = 74;

    /// <summary>
    /// Ability slot geometry: five 56 px slots with 6 px gaps give 5*56 + 4*6 = 304 px, which is
    /// the abilitiesW that Draw reserves.
    /// </summary>
    private const int SlotTop = 8;
    private const int Slot = 56;
    private const int SlotGap = 6;

    // Width of the health and mana bars along the screen's left and right edges.
    public const int EdgeBar = 16;

    // Left margin for the feed, party frames and quest tracker.
    public const int EdgeInset = 30;

    // Strip at the very bottom: level progress.
    private const int XpBarHeight = 6;

    // Seconds since the last frame, for easings that used to assume 60Hz.
    private float _dt;
    /// <summary>
    /// Alpha a group eases toward while the cursor is over it, so the world under it can still be
    /// seen and clicked.
    /// </summary>
    private const float HoverAlpha = 0.1f;
    private float _armedFor;
    /// <summary>
    /// Shared by LootLabelRect and LootLabel, so the rectangle a caller hit-tests is the one that
    /// gets drawn.
    /// </summary>
    private const float LootScale = 0.62f;
    /// <summary>
    /// Only this many quests are listed by the tracker; the rest are summed in a "+N more" line.
    /// </summary>
    public const int MaxTracked = 4;

    /// <summary>
    /// Feed lines with their age in seconds; Message caps the list at 7 and Update drops lines
    /// older than 8 s.
    /// </summary>
    private readonly List<(string text, Color color, float age)> _feed = new();
    private string _center = "";
    /// <summary>
    /// Starts far past the 1.4 s display window, so no centre warning shows until Warn resets it to
    /// 0.
    /// </summary>
    private float _centerAge = 99f;

    // Longest remaining duration seen per status, so a chip's fill drains from when it was
    // last applied or refreshed.
    private readonly float[] _statusSpan = new float[8];

    // 1 = opaque, easing toward faint while that group is hovered.
    private readonly float[] _fade = { 1, 1, 1, 1, 1, 1, 1, 1 };

    // Alpha every draw helper multiplies in; set by Fade for the group being drawn.
    private float _a = 1f;

    // Armed ability slot and how long it has been armed, so its tooltip shows after a short hold.
    private int _armedSlot = -1;

    /// <summary>
    /// Only the fallback SpriteFont is kept; the skin and the pixel texture are built on the given
    /// device.
    /// </summary>
    public Hud(GraphicsDevice gd, SpriteFont font)
    {
        _font = font;
        _skin = new Skin(gd);
        _px = new Texture2D(gd, 1, 1);
        _px.SetData(new[] { Color.White });
    }

    /// <summary>
    /// Appends at the end (drawn lowest). When an eighth line arrives the oldest at index 0 is
    /// dropped, so at most 7 lines are ever held.
    /// </summary>
    public void Message(string text, Color color)
    {
        _feed.Add((text, color, 0));
        if (_feed.Count > 7) _feed.RemoveAt(0);
    }

    /// <summary>
    /// Replaces any warning still showing and restarts its 1.4 s fade in Draw.
    /// </summary>
    public void Warn(string text)
    {
        _center = text;
        _centerAge = 0f;
    }

    /// <summary>
    /// Stores dt for the Fade easing and the tooltip hold in Draw, then ages the feed. The loop
    /// runs backwards so RemoveAt doesn't shift unvisited entries, and each tuple is written back
    /// because it is a value copy.
    /// </summary>
    public void Update(float dt)
    {
        _dt = dt;
        _centerAge += dt;
        for (var i = _feed.Count - 1; i >= 0; i--)
        {
            var f = _feed[i];
            f.age += dt;
            if (f.age > 8f) _feed.RemoveAt(i);
            else _feed[i] = f;
        }
    }

    // How visible the minimap currently is (faint while hovered, 1 = idle).
    public float MinimapAlpha => _fade[(int)Group.Minimap];

    // "Hovered" means the cursor is inside the group's own rect, padded by 10 pixels.
    private static bool Hovered(Model m, Rectangle area)
    {
        // With no mouse position or an empty rect (such as a default MinimapRect) nothing counts
        // as hovered, so the group keeps its idle alpha.
        if (m.Mouse is not { } p || area.Width <= 0) return false;
        return new Rectangle(area.X - 10, area.Y - 10, area.Width + 20, area.Height + 20).Contains(p);
    }

    /// <summary>
    /// Convenience overload that turns the group's rectangle into a hover flag first.
    /// </summary>
    private void Fade(Group g, Model m, Rectangle area, float busyAlpha = 1f)
        => Fade(g, m, Hovered(m, area), busyAlpha);

    // alpha when not under the cursor: fully opaque normally, busyAlpha while the player is busy.
    private void Fade(Group g, Model m, bool hovered, float busyAlpha = 1f)
    {
        // Target priority: hovered beats busy. busyAlpha only dims groups that pass one (the feed
        // 0.5, the tracker 0.3); the others stay opaque while busy.
        float target = hovered ? HoverAlpha : m.Busy ? busyAlpha : 1f;
        // Frame-rate independent.
        ref float a = ref _fade[(int)g];
        // Exponential approach scaled by dt: at 60 fps a hovered group moves 14/60 ≈ 0.23 of the
        // way, e.g. 1 → 1 + (0.1 - 1) * 0.23 ≈ 0.79. Min(1, …) stops a long frame from
        // overshooting past the target.
        a += (target - a) * Math.Min(1f, _dt * (hovered ? 14f : 6f));
        // Everything after this is drawn at the group's own alpha until _a is reset.
        _a = a;
    }

    /// <summary>
    /// The order matters: each group's Fade sets _a for what follows, so the resets to 1 keep
    /// later, non-fading parts (chips, cast and boss bars, death screen, tooltip, help) fully
    /// opaque.
    /// </summary>
    public void Draw(SpriteBatch sb, Viewport vp, Model m)
    {
        int sw = vp.Width, sh = vp.Height;
        int below = 80;

        // Run every frame only to keep MinimapAlpha eased; the minimap itself is drawn elsewhere.
        Fade(Group.Minimap, m, m.MinimapRect);

        // Top bar: level badge, five ability slots and two potion slots, centred.
        int abilitiesW = 304;
        // 60 for the level badge and gap, the ability row, 16 gap, then two 48 px potions at 54 px
        // spacing (96 + 6). At 1920 px wide, barW = 482, barX = 719, slotsX = 779 and potionsX =
        // 1099.
        int barW = 60 + abilitiesW + 16 + 96 + 6;
        int barX = (sw - barW) / 2;
        int slotsX = barX + 48 + 12;
        int potionsX = slotsX + abilitiesW + 16;
        // The panel reaches past the top edge (y = -16) so only its bottom frame shows, and it
        // doubles as the bar group's hover area.
        Rectangle barRect = new(barX - 14, -16, barW + 28, 90);
        // Slot index of the aimed ability, or -1; consumed after the rest of the HUD to time and
        // place the tooltip.
        int armed = -1;
        Rectangle armedRect = default;

        if (m.Me is { } me)
        {
            Fade(Group.Bar, m, barRect);
            Panel(sb, barRect);
            // Slots 1 to 5 are drawn; kit index i pairs with SlotActions[i] for its key glyph, and
            // index 0 (Attack) gets no slot.
            for (int i = 1; i < 6; i++)
            {
                // A kit shorter than the index leaves the slot empty; its tint then comes from
                // ability id 0.
                AbilityDef? def = i < m.Kit.Length ? AbilityDefs.Get(m.Kit[i]) : null;
                Rectangle r = new(slotsX + (i - 1) * (Slot + SlotGap), SlotTop, Slot, Slot);
                Color tint = Palette.ForAbility(def != null ? def.Id : (ushort)0);
                Blit(sb, _px, r, new Color(18, 20, 28) * 0.92f);
                // Prefers the caller's icon for the ability and falls back to a flat tinted
                // square.
                Texture2D? icon = def != null ? m.Icon?.Invoke(def.Id) : null;
                if (icon != null)
                    Blit(sb, icon, new Rectangle(r.X + 2, r.Y + 2, r.Width - 4, r.Height - 4), Color.White);
                else
                    Blit(sb, _px, new Rectangle(r.X + 4, r.Y + 4, r.Width - 8, r.Height - 8), tint * 0.55f);

                float left = 0f;
                // With no ability the cooldown divisor is 1, so the shade is simply the remaining
                // seconds clamped to a full slot.
                float cooldown = def?.Cooldown ?? 1f;
                if (i < m.CooldownReadyTick.Length)
                    left = (float)Math.Max(0d, (m.CooldownReadyTick[i] - m.ServerTime) / SimConfig.TickRate);
                if (left > 0f)
                {
                    // Fraction of the cooldown still to run, shading from the bottom: 2 s left of
                    // an 8 s cooldown gives k = 0.25, a 14 px shade on the 56 px slot, labelled
                    // "2"; under one second it reads like "0.4".
                    float k = Math.Clamp(left / Math.Max(0.01f, cooldown), 0f, 1f);
                    int fillH = (int)(r.Height * k);
                    Blit(sb, _px, new Rectangle(r.X, r.Bottom - fillH, r.Width, fillH), Color.Black * 0.65f);
                    Centered(sb, left >= 1f ? $"{left:0}" : $"{left:0.0}", r.Center.ToVector2(), Color.White, 1.1f);
                }
                else if (def != null && me.Mana < def.ManaCost)
                {
                    Blit(sb, _px, r, new Color(20, 40, 120) * 0.55f);
                }

                bool aiming = m.AimingSlot == i;
                if (def != null && aiming)
                {
                    armed = i;
                    armedRect = r;
                }
                Rectangle frame = new(r.X - 3, r.Y - 3, r.Width + 6, r.Height + 6);
                // Frame brightness: aimed slot bright, cooling-down slot dim, otherwise normal.
                Nine(sb, _skin.Frame(FrameStyle.Button), frame, 16, 1, aiming ? UiTheme.FrameBright : left > 0f ? UiTheme.FrameDim : UiTheme.Frame);
                Text(sb, m.Input.Glyph(SlotActions[i]), new Vector2(r.X + 5, r.Y + 3), Color.White * 0.95f, 0.6f);
                // Free abilities get no cost label.
                if (def != null && def.ManaCost > 0f)
                    Text(sb, $"{def.ManaCost:0}", new Vector2(r.Right - 20, r.Bottom - 18), new Color(140, 180, 255), 0.6f);
            }
        }

        // Needs both the entity snapshot (hp, mana, flags) and the owner state (level, potions,
        // xp, statuses).
        if (m.Me is { } self && m.Owner is { } owner)
        {
            Rectangle badge = new(barX, 12, 48, 48);
            Blit(sb, _px, badge, new Color(28, 22, 16) * 0.95f);
            Nine(sb, _skin.Frame(FrameStyle.Button), badge, 16, 1, UiTheme.FrameBright);
            Centered(sb, $"{owner.Level}", badge.Center.ToVector2() + new Vector2(0f, -4f), new Color(255, 225, 150), 1.3f);
            Centered(sb, "LVL", new Vector2(badge.Center.X, badge.Bottom - 9), Color.White * 0.6f, 0.45f);

            // Potion slots: carried count, plus what the bag holds on top.
            for (int i = 0; i < 2; i++)
            {
                Rectangle r = new(potionsX + i * 54, 12, 48, 48);
                // Index 0 is the health potion and 1 the mana potion; the carried count comes from
                // owner state, the bag count from the model.
                int carried = i == 0 ? owner.HealthPotions : owner.ManaPotions;
                int bag = i == 0 ? m.BagHeals : m.BagManas;
                int total = carried + bag;
                Color tint = i == 0 ? new Color(200, 50, 60) : new Color(60, 90, 220);
                Blit(sb, _px, r, new Color(18, 20, 28) * 0.92f);
                Texture2D? icon = i == 0 ? m.HealthIcon : m.ManaIcon;
                if (icon != null)
                    Blit(sb, icon, new Rectangle(r.X + 2, r.Y + 2, r.Width - 4, r.Height - 4), total > 0 ? Color.White : Color.Gray * 0.5f);
                else
                    Blit(sb, _px, new Rectangle(r.X + 8, r.Y + 8, r.Width - 16, r.Height - 16), total > 0 ? tint : tint * 0.3f);
                // One shared potion cooldown darkens both slots, scaled against 10 s: 5 s left
                // shades half of the 48 px slot.
                float wait = (float)Math.Max(0d, (owner.PotionReadyTick - m.ServerTime) / SimConfig.TickRate);
                if (wait > 0f)
                {
                    int fillH = (int)(r.Height * Math.Clamp(wait / 10f, 0f, 1f));
                    Blit(sb, _px, new Rectangle(r.X, r.Bottom - fillH, r.Width, fillH), Color.Black * 0.6f);
                }
                Nine(sb, _skin.Frame(FrameStyle.Button), r, 16, 1, UiTheme.Frame);
                Text(sb, $"{i + 1}", new Vector2(r.X + 3, r.Y + 1), Color.White * 0.85f, 0.6f);
                Text(sb, $"{carried}", new Vector2(r.Right - 14, r.Bottom - 17), Color.White, 0.65f);
                if (bag > 0)
                {
                    // Large bag counts are capped in the label so it stays inside the slot.
                    string extra = bag > 99 ? "+99" : $"+{bag}";
                    Text(sb, extra, new Vector2(r.Right - 4 - Measure(extra, 0.5f).X, r.Y + 2), new Color(150, 255, 170), 0.5f);
                }
            }

            // Health and mana run up the left and right screen edges, below the party frames.
            int edgeTop = Math.Max(m.Party.Count > 0 ? PartyFrameRect(m.Party.Count - 1, m.ShowDebug).Bottom + 16 : 0, (int)(sh * 0.26f));
            // At least 160 px tall, normally down to 66% of the height: 712 at 1080 px, so the bar
            // is 432 px tall.
            int edgeBottom = Math.Max(edgeTop + 160, (int)(sh * 0.66f));
            Rectangle hpEdge = new(0, edgeTop, EdgeBar, edgeBottom - edgeTop);
            Rectangle manaEdge = new(sw - EdgeBar, edgeTop, EdgeBar, edgeBottom - edgeTop);
            string hpText = $"{self.Hp:0}/{self.MaxHp:0}";
            string manaText = $"{self.Mana:0}/{self.MaxMana:0}";
            // The hover areas take in the value text drawn under each bar, so pointing at the
            // numbers also fades the vitals.
            Rectangle hpHover = new(0, edgeTop, 24 + (int)Measure(hpText, 0.6f).X, edgeBottom - edgeTop + 24);
            Rectangle manaHover = new(sw - EdgeBar - 8 - (int)Measure(manaText, 0.6f).X, edgeTop, 24 + (int)Measure(manaText, 0.6f).X, edgeBottom - edgeTop + 24);
            Fade(Group.Vitals, m, Hovered(m, hpHover) || Hovered(m, manaHover));
            // Health fraction guarded against a zero max; below 30% on a living player the bar
            // pulses and the text turns red.
            float hp = self.Hp / MathF.Max(1f, self.MaxHp);
            bool low = hp < 0.3f && !self.Dead;
            // Sine over ServerTime mapped into 0..1, feeding both the bar's whitening and the
            // outer red glow.
            float pulse = low ? 0.5f + 0.5f * MathF.Sin((float)m.ServerTime * 0.35f) : 0f;
            EdgeVital(sb, hpEdge, hp, new Color(200, 50, 45), true, pulse);
            EdgeVital(sb, manaEdge, self.Mana / MathF.Max(1f, self.MaxMana), new Color(60, 110, 220), false, 0f);
            Text(sb, hpText, new Vector2(22f, edgeBottom + 4), low ? new Color(255, 120, 110) : Color.White * 0.9f, 0.6f);
            Text(sb, manaText, new Vector2(sw - EdgeBar - 6 - Measure(manaText, 0.6f).X, edgeBottom + 4), new Color(170, 200, 255), 0.6f);

            // Level progress along the bottom edge.
            Rectangle xpBar = new(0, sh - XpBarHeight, sw, XpBarHeight);
            // A non-positive XpToNext is treated as max level: label says "max" and the bar is
            // full.
            string xpText = owner.XpToNext > 0 ? $"level {owner.Level}   {owner.Xp} / {owner.XpToNext} xp" : $"level {owner.Level}   max";
            Fade(Group.Xp, m, new Rectangle(0, sh - XpBarHeight - 20, sw, 26));
            float xp = owner.XpToNext > 0 ? Math.Clamp((float)owner.Xp / owner.XpToNext, 0f, 1f) : 1f;
            Blit(sb, _px, new Rectangle(0, xpBar.Y - 1, sw, 1), Color.Black * 0.8f);
            Blit(sb, _px, xpBar, new Color(22, 18, 30) * 0.85f);
            Blit(sb, _px, new Rectangle(0, xpBar.Y, (int)(sw * xp), xpBar.Height), new Color(160, 110, 240));
            Blit(sb, _px, new Rectangle(0, xpBar.Y, (int)(sw * xp), 1), Color.White * 0.3f);
            // Nine dividers mark tenths of the level.
            for (int i = 1; i < 10; i++)
                Blit(sb, _px, new Rectangle(sw * i / 10, xpBar.Y, 1, xpBar.Height), Color.Black * 0.55f);
            Text(sb, xpText, new Vector2(30f, xpBar.Y - 18), new Color(200, 170, 255) * 0.75f, 0.5f);
            _a = 1f;

            // Status chips, laid out left to right under the bar.
            int chipX = slotsX;
            // Missing status arrays act as empty, so every chip reads as expired.
            int[] until = owner.StatusUntil ?? Array.Empty<int>();
            float[] values = owner.StatusValue ?? Array.Empty<float>();
            foreach (var (status, name, color) in StatusChips)
            {
                int s = (int)status;
                // Seconds left for this status; index s must be below 8 to fit _statusSpan.
                float left = s < until.Length ? (float)((until[s] - m.ServerTime) / SimConfig.TickRate) : 0f;
                // An expired status clears its span, so the next application starts a fresh full
                // chip.
                if (left <= 0f)
                {
                    _statusSpan[s] = 0f;
                    continue;
                }
                // The span grows only when the time left jumps more than 0.1 s past it, i.e. on a
                // refresh. A 3 s stun sets span 3 and the fill halves at 1.5 s; a refresh to 4 s
                // resets span to 4 and refills the chip.
                if (left > _statusSpan[s] + 0.1f || _statusSpan[s] <= 0f)
                    _statusSpan[s] = left;
                // Shield chips also show the shield's value from StatusValue.
                string label = status == StatusType.Shield && s < values.Length ? $"{name} {values[s]:0}" : name;
                Chip(label, color, left, _statusSpan[s]);
            }
            if ((self.Flags & EntityFlags.Pvp) != 0)
                Chip("PVP", new Color(200, 60, 160));

            // Local helper that captures chipX and advances it, so chips pack left to right at 4
            // px spacing. left < 0 means no timer: full fill and no seconds suffix.
            void Chip(string label, Color c, float left = -1f, float span = 1f)
            {
                if (left >= 0f)
                    label = label + " " + (left >= 10f ? $"{left:0}" : $"{left:0.0}") + "s";
                Vector2 size = Measure(label, 0.55f);
                Rectangle r = new(chipX, below, (int)size.X + 10, 18);
                Blit(sb, _px, r, c * 0.45f);
                int fill = left >= 0f ? (int)(r.Width * Math.Clamp(left / Math.Max(0.01f, span), 0f, 1f)) : r.Width;
                Blit(sb, _px, new Rectangle(r.X, r.Y, fill, r.Height), c * 0.85f);
                Text(sb, label, new Vector2(r.X + 5, r.Y + 2), Color.White, 0.55f);
                chipX += r.Width + 4;
            }
        }
        _a = 1f;

        // Action ability cast bar
        if (m.Me is { } caster)
        {
            AbilityDef? cast = AbilityDefs.Get(caster.ActionAbility);
            if (cast != null && caster.ActionPhase == ActionPhase.Casting && cast.CastPointTicks > 0)
            {
                // Elapsed ticks over the cast point: started 10 ticks ago with a 20-tick cast
                // point gives a half-full bar.
                float k = (float)Math.Clamp((m.ServerTime - caster.ActionStartTick) / cast.CastPointTicks, 0d, 1d);
                Bar(sb, new Rectangle(sw / 2 - 110, below + 26, 220, 14), k, Palette.ForAbility(cast.Id), cast.Name);
            }
        }

        // Boss health bar
        if (m.Boss is { Dead: false } boss)
        {
            Rectangle r = new(sw / 2 - 300, below + 70, 600, 18);
            Centered(sb, boss.Name.ToUpperInvariant(), new Vector2(sw / 2f, r.Y - 12), new Color(255, 120, 110), 0.9f);
            Bar(sb, r, boss.Hp / MathF.Max(1f, boss.MaxHp), new Color(170, 20, 40), $"{boss.Hp:0} / {boss.MaxHp:0}");
        }

        // Targeted object panel - type, level, HP bar, range.
        if (m.Target is { } t)
        {
            // Sits just above the XP strip and its label: 6 px strip, 26 px gap, 66 px panel.
            Rectangle r = new(sw / 2 - 180, sh - XpBarHeight - 26 - 66, 360, 66);
            // Hover area extends 20 px below to include the distance line drawn under the panel.
            Fade(Group.Target, m, new Rectangle(r.X, r.Y, r.Width, r.Height + 20));
            // Frame tint blends 45% of the faction colour into the theme frame.
            Panel(sb, r, Color.Lerp(UiTheme.Frame, FactionColor(t), 0.45f));
            Text(sb, t.Name, new Vector2(r.X + 12, r.Y + 6), Color.White, 0.9f);
            // Any kind not listed is shown as "player".
            string type = t.Kind switch { EntityKind.Dummy => "dummy", EntityKind.Monster => t.IsBoss ? "BOSS" : "monster", EntityKind.Npc => "npc", _ => "player" };
            string info = $"lv {t.Level}  {type}";
            Text(sb, info, new Vector2(r.Right - 12 - Measure(info, 0.7f).X, r.Y + 6), Color.Gray, 0.7f);
            Bar(sb, new Rectangle(r.X + 10, r.Y + 34, r.Width - 20, 14), t.Hp / MathF.Max(1, t.MaxHp), new Color(200, 50, 45), $"{t.Hp:0}/{t.MaxHp:0}");
            string line = $"{m.TargetDistance:0.0} m" + (m.TargetInSight ? "" : "  · NO LINE OF SIGHT") + (m.TargetPending ? "  · RT to select" : "");
            Centered(sb, line, new Vector2(r.Center.X, r.Bottom + 10), m.TargetInSight ? Color.LightGray : new Color(255, 120, 90), 0.6f);
            _a = 1f;
        }

        // Safe-zone / PVP arena banner.
        string banner = m.InSafeZone ? "SAFE ZONE" : m.InArena ? "PVP ARENA" : "";
        if (banner.Length > 0)
            Centered(sb, banner, new Vector2(sw / 2f, below + 52), m.InSafeZone ? new Color(140, 220, 160) : new Color(255, 120, 120), 0.9f);

        // Linear fade over 1.4 s: at 0.7 s the warning is drawn at half alpha.
        if (_centerAge < 1.4f)
            Centered(sb, _center, new Vector2(sw / 2f, sh * 0.62f),
                new Color(255, 210, 120) * (1f - _centerAge / 1.4f), 1.1f);

        // Message feed, newest at the bottom, stacking upward.
        float y = sh - 210;
        if (_feed.Count > 0)
        {
            // The hover area spans exactly the stacked lines, from the oldest at the top down to
            // the newest.
            Fade(Group.Feed, m, new Rectangle(EdgeInset, (int)y - (_feed.Count - 1) * 20, 520, _feed.Count * 20), 0.5f);
            for (var i = _feed.Count - 1; i >= 0; i--)
            {
                var f = _feed[i];
                // Lines fade out over their last two seconds.
                float fade = f.age < 6f ? 1f : 1f - (f.age - 6f) / 2f;
                Text(sb, f.text, new Vector2(EdgeInset, y), f.color * fade, 0.8f);
                y -= 20f;
            }
            _a = 1f;
        }

        // Death screen.
        if (m.Me is { Dead: true })
        {
            // Drawn after the other HUD parts so far, so the red wash tints them too; the party
            // frames, tracker, tooltip and help still draw on top.
            Blit(sb, _px, new Rectangle(0, 0, sw, sh), new Color(40,0,0)*0.35f);
            float baseY = sh * 0.38f;
                Centered(sb, "YOU DIED", new Vector2(sw/2f, baseY), new Color(255,90,80), 2.2f);
                if (m.DeathBy.Length > 0) Centered(sb, "Slain by " + m.DeathBy, new Vector2(sw/2f, baseY+48), Color.White*0.9f, 1f);
                if (m.DeathXpLost>0) Centered(sb, $"-{m.DeathXpLost} experience", new Vector2(sw/2f, baseY+78), new Color(200,160,255), 0.8f);
                // Counts down in whole seconds rounded up, e.g. 2.3 s reads "3"; under 0.05 s the
                // number is dropped.
                Centered(sb, m.RespawnIn > 0.05f ? $"Returning to the safe zone in {MathF.Ceiling(m.RespawnIn):0}..." : "Returning to the safe zone...", new Vector2(sw/2f, baseY+112), Color.White*0.7f, 0.85f);
        }

        // The help box takes over the right side of the screen, so the quest tracker is hidden
        // while it shows.
        if (!m.ShowHelp) DrawQuestTracker(sb, vp, m);
        _a = 1f;
        // Party frames draw at full alpha; they have no fade group.
        DrawPartyFrames(sb, m);

        // The armed ability's tooltip shows once it has stayed armed for a moment.
        if (armed != _armedSlot)
        {
            _armedSlot = armed;
            _armedFor = 0f;
        }
        else
        {
            _armedFor += _dt;
        }
        // The tooltip waits for 0.35 s of continuous aiming.
        if (armed >= 0 && _armedFor > 0.35f && AbilityDefs.Get(m.Kit[armed]) is { } tip)
            DrawAbilityTip(sb, vp, tip, armedRect, m.Input.Glyph(SlotActions[armed]));

        if (m.ShowDebug)
            Text(sb, m.NetLine, new Vector2(10f, 8f), Color.White * 0.6f, 0.65f);
        if (m.ShowHelp)
            DrawHelp(sb, vp, m.Input);
        _a = 1f;
    }

    // A vertical vital bar on a screen edge, filling from the bottom, with a red pulse when low.
    private void EdgeVital(SpriteBatch sb, Rectangle r, float k, Color fill, bool left, float pulse)
    {
        // The fill height is a fraction of the bar: k = 0.5 on a 432 px bar gives a 216 px fill
        // anchored to the bottom.
        k = Math.Clamp(k, 0f, 1f);
        Blit(sb, _px, r, new Color(14, 12, 18) * 0.82f);
        int h = (int)(r.Height * k);
        Rectangle f = new(r.X, r.Bottom - h, r.Width, h);
        if (h > 0)
        {
            // The pulse (0..1) lifts the whitening from 15% up to 50%.
            Blit(sb, _px, f, Color.Lerp(fill, Color.White, 0.15f + 0.35f * pulse));
            // A dark strip on the screen-edge side and a thin highlight toward the inside give the
            // fill some depth; left flips which side is which.
            Blit(sb, _px, new Rectangle(left ? f.X : f.Right - 5, f.Y, 5, f.Height), Color.Black * 0.25f);
            Blit(sb, _px, new Rectangle(left ? f.Right - 4 : f.X + 2, f.Y, 2, f.Height), Color.White * 0.22f);
            Blit(sb, _px, new Rectangle(f.X, f.Y, f.Width, 1), Color.White * 0.6f);
        }
        for (int i = 1; i < 10; i++)
            Blit(sb, _px, new Rectangle(r.X, r.Y + r.Height * i / 10, r.Width, 1), Color.Black * 0.45f);
        Color frame = UiTheme.Frame;
        // The frame is drawn on the inner side plus top and bottom only; the outer side is the
        // screen edge.
        Blit(sb, _px, new Rectangle(left ? r.Right : r.X - 2, r.Y - 2, 2, r.Height + 4), frame);
        Blit(sb, _px, new Rectangle(left ? r.X : r.X - 2, r.Y - 2, r.Width + 2, 2), frame);
        Blit(sb, _px, new Rectangle(left ? r.X : r.X - 2, r.Bottom, r.Width + 2, 2), frame);
        // Low-health glow, 6 px wide, just inside the frame.
        if (pulse > 0f)
            Blit(sb, _px, new Rectangle(left ? r.Right + 2 : r.X - 8, r.Y, 6, r.Height), new Color(255, 40, 30) * (0.25f * pulse));
    }

    private void DrawAbilityTip(SpriteBatch sb, Viewport vp, AbilityDef d, Rectangle slot, string key)
    {
        var lines = new List<(string text, Color color)>();
        // Text is wrapped to 396 px, the 420 px box less 12 px padding each side; stats lines come
        // first in blue, then effect lines in white.
        foreach (string line in Wrap(AbilityText.Stats(d), 0.58f, 396f))
            lines.Add((line, new Color(140, 180, 255)));
        foreach (string effect in AbilityText.Effects(d))
            foreach (string line in Wrap(effect, 0.6f, 396f))
                lines.Add((line, Color.White * 0.88f));

        // 72 px covers the padding, the name row and the kind row, plus 20 px per wrapped line.
        int h = 72 + lines.Count * 20;
        // Centred under the slot but clamped so the 420 px box keeps 8 px from both screen edges.
        int x = Math.Clamp(slot.Center.X - 210, 8, vp.Width - 420 - 8);
        Rectangle box = new(x, slot.Bottom + 44, 420, h);
        Blit(sb, _px, box, new Color(14, 15, 22) * 0.94f);
        Nine(sb, _skin.Frame(FrameStyle.Button), box, 16, 1, UiTheme.Frame);
        float y = box.Y + 12;
        Text(sb, d.Name, new Vector2(box.X + 12, y), Palette.ForAbility(d.Id), 0.85f);
        Vector2 keySize = Measure(key, 0.6f);
        Text(sb, key, new Vector2(box.Right - 12 - keySize.X, y + 3f), Color.White * 0.6f, 0.6f);
        y += 26f;
        Text(sb, AbilityText.Kind(d), new Vector2(box.X + 12, y), Color.White * 0.55f, 0.58f);
        y += 22f;
        foreach (var (text, color) in lines)
        {
            Text(sb, text, new Vector2(box.X + 12, y), color, 0.6f);
            y += 20f;
        }
    }

    // Greedy word wrap at the given text scale.
    private List<string> Wrap(string s, float scale, float width)
    {
        var lines = new List<string>();
        // An empty string gives no lines, so callers add nothing for it.
        if (s.Length == 0) return lines;
        string line = "";
        foreach (string word in s.Split(' '))
        {
            string next = line.Length == 0 ? word : line + " " + word;
            // A word is moved to a new line only when the line already holds something, so one
            // word wider than the limit stays whole on its own line.
            if (line.Length > 0 && Measure(next, scale).X > width)
            {
                lines.Add(line);
                line = word;
            }
            else
            {
                line = next;
            }
        }
        // The last, partly filled line is always added.
        lines.Add(line);
        return lines;
    }

    public Rectangle LootLabelRect(Vector2 at, string text)
    {
        var size = Measure(text, LootScale);
        int pad = 26;
        // Example: text 100 px wide gives w = 142, so the rect spans at.X - 71 to at.X + 71 and
        // at.Y - 30 to at.Y.
        int w = (int)size.X + pad + 16, h = 30;
        // The label's bottom edge sits on the anchor point, centred on it horizontally. Its height
        // is 30 px, and the width adds room for the 26 px icon and padding.
        return new Rectangle((int)(at.X - w / 2f), (int)(at.Y - h), w, h);
    }

    // Dark plate under a world loot label; hovering brightens it, dim halves everything.
    public void LootLabel(SpriteBatch sb, Vector2 at, string text, Color color, Texture2D? icon, bool hovered, bool dim)
    {
        Rectangle card = LootLabelRect(at, text);
        // Dimming multiplies into every alpha below, halving the plate, border, icon and text
        // together.
        float dimA = dim ? 0.5f : 1f;
        Blit(sb, _px, card, new Color(10, 12, 18) * ((hovered ? 0.92f : 0.72f) * dimA));
        Border(sb, card, (hovered ? Color.White : color) * ((hovered ? 0.9f : 0.55f) * dimA), 1);

        if (icon != null)
            Blit(sb, icon, new Rectangle(card.X + 3, card.Y + 2, 26, 26), Color.White * dimA);
        // The text starts at 33 px, clearing the 26 px icon placed 3 px in; without an icon the
        // gap stays.
        Text(sb, text, new Vector2(card.X + 33, card.Y + 7), color * dimA, LootScale);
    }

    private static string[] KeyboardHelp(InputSystem input)
    {
        // Glyphs are always taken for keyboard and mouse, whatever device is active.
        string K(GameAction a) => input.Glyph(a, InputDevice.KeyboardMouse);
        // Pads a key column to a fixed width, or appends a space when the key name is longer so
        // the columns never run together.
        string Col(string s, int w) => s.Length < w ? s.PadRight(w) : s + " ";

        string move = K(GameAction.MoveForward) + K(GameAction.MoveLeft) + K(GameAction.MoveBack) + K(GameAction.MoveRight);
        string abilities = $"{K(GameAction.Ability1)} {K(GameAction.Ability2)} {K(GameAction.Ability3)} {K(GameAction.Ability4)}";
        return new[]
        {
            "CONTROLS",
            Col(move, 6) + "move               " + K(GameAction.Jump) + "  jump (dodges ground waves)",
            "RMB   walk / attack / talk (hold to steer)   LMB  select, or cast the armed ability",
            abilities + "  select an ability (press again to deselect) - LMB to cast it",
            Col(K(GameAction.Blink), 6) + "blink (dodges tracking shots, instant)   " + K(GameAction.Stop) + "  stop / fake-cast",
            Col(K(GameAction.CycleTarget), 6) + "cycle targets   " + K(GameAction.ClearTarget) + " clear target / deselect ability",
            $"{Col(K(GameAction.ShowRanges), 6)}show ranges     {K(GameAction.TogglePvp)}  toggle PvP flag   {K(GameAction.ToggleDebug)} debug   {K(GameAction.ToggleHelp)} help",
            Col(K(GameAction.Loot), 6) + "loot everything nearby (or click a drop; walking over takes it)",
            "Attacks fire on their own while you move.  Spells: you commit (" + K(GameAction.Stop) + " cancels).",
            "Abilities and potions are keys only: the HUD fades under the mouse so you can click through it.",
            "Change any key in Settings > Controls.",
        };
    }

    // Party frames stack down the top-left corner.
    private void DrawPartyFrames(SpriteBatch sb, Model m)
    {
        // No party means no header either.
        if (m.Party.Count == 0) return;
        int x = EdgeInset;
        int top = m.ShowDebug ? 40 : 18;
        int w = 230;
        Text(sb, "PARTY", new Vector2(x + 2, top), Color.White * 0.55f, 0.55f);
        for (int i = 0; i < m.Party.Count; i++)
        {
            PartyMemberDto p = m.Party[i];
            // The same PartyFrameRect drives the vitals' top edge in Draw, so the edge bars always
            // start below the last frame.
            Rectangle r = PartyFrameRect(i, m.ShowDebug);
            // The targeted member gets a white 2 px outline outside the frame.
            if (m.Target?.Id == p.EntityId)
                Border(sb, new Rectangle(r.X - 2, r.Y - 2, r.Width + 4, r.Height + 4), Color.White * 0.9f, 2);
            Blit(sb, _px, r, new Color(14, 16, 22) * 0.7f);
            Border(sb, r, (p.IsLeader ? UiTheme.Gold : UiTheme.FrameDim) * 0.8f, 1);
            string name = (p.IsLeader ? "* " : "") + p.Name;
            // Name trimmed to 170 px to leave room for the level; grey when offline, red when
            // dead.
            Text(sb, Fit(name, 0.62f, w - 60), new Vector2(r.X + 6, r.Y + 4), p.Offline ? Color.White * 0.45f : p.Dead ? new Color(200, 90, 80) : Color.White, 0.62f);
            Text(sb, $"lv {p.Level}", new Vector2(r.Right - 44, r.Y + 5), Color.White * 0.55f, 0.55f);
            // Offline is checked before Dead, so an offline member's bars and death state are
            // hidden.
            if (p.Offline)
            {
                Text(sb, "OFFLINE - reconnecting", new Vector2(r.X + 6, r.Y + 24), Color.White * 0.45f, 0.55f);
            }
            else if (p.Dead)
            {
                Text(sb, "DEAD", new Vector2(r.X + 6, r.Y + 24), new Color(200, 90, 80), 0.6f);
            }
            else
            {
                Rectangle hp = new(r.X + 6, r.Y + 24, w - 12, 9);
                Blit(sb, _px, hp, new Color(40, 14, 14));
                Blit(sb, _px, new Rectangle(hp.X, hp.Y, (int)(hp.Width * Math.Clamp(p.Hp / MathF.Max(1f, p.MaxHp), 0f, 1f)), hp.Height), new Color(200, 50, 45));
                Rectangle mana = new(r.X + 6, r.Y + 36, w - 12, 5);
                Blit(sb, _px, mana, new Color(14, 20, 40));
                Blit(sb, _px, new Rectangle(mana.X, mana.Y, (int)(mana.Width * Math.Clamp(p.Mana / MathF.Max(1f, p.MaxMana), 0f, 1f)), mana.Height), new Color(60, 110, 220));
            }
        }
    }

    public static Rectangle PartyFrameRect(int i, bool showDebug)
        => new(EdgeInset, (showDebug ? 40 : 18) + 20 + i * 52, 230, 46);

    private void DrawQuestTracker(SpriteBatch sb, Viewport vp, Model m)
    {
        if (m.Quests.Count == 0) return;
        int h = 40;
        // Height is fitted to the quests listed: 40 px base plus 22 for each name, 19 per
        // objective line and 6 spacing. Two quests with 2 and 3 lines give 40 + 66 + 85 = 191.
        int shown = Math.Min(m.Quests.Count, MaxTracked);
        for (int i = 0; i < shown; i++)
            h += 22 + m.Quests[i].Lines.Count * 19 + 6;
        // Anchored to the right edge with the same inset as the left-side parts; the caller
        // decides the top.
        Rectangle r = new(vp.Width - 300 - EdgeInset, m.TrackerTop, 300, h);
        Fade(Group.Tracker, m, r, 0.3f);
        Blit(sb, _px, r, new Color(14, 16, 22) * 0.55f);
        Blit(sb, _px, new Rectangle(r.X, r.Y, 2, r.Height), UiTheme.Gold * 0.6f);
        float y = r.Y + 10;
        Text(sb, "QUESTS", new Vector2(r.X + 14, y), Color.White * 0.55f, 0.55f);
        y += 20f;
        for (int i = 0; i < shown; i++)
        {
            TrackedQuest q = m.Quests[i];
            Text(sb, Fit(q.Name, 0.72f, 272f), new Vector2(r.X + 14, y), q.Ready ? QuestDone : QuestGoldText, 0.72f);
            y += 22f;
            foreach (var (line, done) in q.Lines)
            {
                // Finished objectives get "+" and green text, open ones "-" in white.
                Text(sb, Fit((done ? "+ " : "- ") + line, 0.6f, 262f), new Vector2(r.X + 24, y), done ? QuestDone * 0.9f : Color.White * 0.82f, 0.6f);
                y += 19f;
            }
            y += 6f;
        }
        if (m.Quests.Count > shown)
            Text(sb, $"+{m.Quests.Count - shown} more (J)", new Vector2(r.X + 14, r.Bottom - 4), Color.White * 0.5f, 0.55f);
    }

    // Ellipsis-trim so a long line can't run out of its column.
    private string Fit(string s, float scale, float width)
    {
        if (Measure(s, scale).X <= width) return s;
        // Drops one character at a time until the text plus "..." fits. It stops at a single
        // character, so a very narrow column can still overflow.
        while (s.Length > 1 && Measure(s + "...", scale).X > width)
            s = s.Substring(0, s.Length - 1);
        return s + "...";
    }

    private void DrawHelp(SpriteBatch sb, Viewport vp, InputSystem input)
    {
        // Gamepad help is a fixed list; keyboard help is built from the current bindings.
        string[] lines = input.Device == InputDevice.Gamepad
            ? new[]
            {
                "CONTROLS (gamepad)",
                "Left stick  move              A  jump",
                "Right stick flick to pick a unit   RT select / attack / talk (again: release)",
                "X Y B RB    tap: cast at your target, or straight ahead",
                "            hold: aim with LEFT stick, release to cast, LT cancels",
                "LB          blink where you're heading (dodges tracking shots)",
                "D-pad L/R   cycle targets   R3 clear   Dn loot everything nearby",
                "View        inventory (LB/RB: other panels)   Start  menu",
            }
            : KeyboardHelp(input);
        float lineH = 22f;
        // The help box is centred horizontally and starts 120 px above the screen middle. Its
        // height grows by 22 px per line.
        // At least 660 px wide, wider when the face's widest line needs it.
        int w = Math.Max(660, (int)lines.Max(l => Measure(l, 0.78f).X) + 32);
        Rectangle r = new(vp.Width / 2 - w / 2, vp.Height / 2 - 120, w, (int)(lines.Length * lineH + 24f));
        Blit(sb, _px, r, new Color(10, 12, 18) * 0.88f);
        Border(sb, r, new Color(120, 130, 160), 1);
        for (int i = 0; i < lines.Length; i++)
            Text(sb, lines[i], new Vector2(r.X + 16, r.Y + 12 + i * lineH), i == 0 ? Color.Gold : Color.White, 0.78f);
    }

    // Name and health bar over an entity in the world; NPCs get a name and a quest/vendor marker.
    public void Overhead(SpriteBatch sb, Vector2 screen, SnapshotEntity e, bool isTarget, bool isMe, bool hostile, double serverTime, NpcMarker marker = NpcMarker.None)
    {
        // Dead entities get no overhead at all.
        if (e.Dead) return;
        // NPCs show only a name and a marker, never a health bar.
        if (e.IsNpc)
        {
            Centered(sb, e.Name, new Vector2(screen.X, screen.Y - 4f), new Color(150, 230, 150), 0.6f);
            DrawNpcMarker(sb, new Vector2(screen.X, screen.Y - 44f), marker, serverTime);
            return;
        }
        // Own bar 60 px, bosses 90 px, everyone else 56 px.
        int w = isMe ? 60 : e.IsBoss ? 90 : 56;
        Rectangle bar = new((int)screen.X - w / 2, (int)screen.Y - 10, w, 7);
        Blit(sb, _px, new Rectangle(bar.X - 1, bar.Y - 1, bar.Width + 2, bar.Height + 2), Color.Black * 0.7f);
        float k = e.Hp / MathF.Max(1f, e.MaxHp);
        // Colour priority: own bar green, then neutral yellow, then hostile red, otherwise
        // friendly blue.
        Blit(sb, _px, new Rectangle(bar.X, bar.Y, (int)(bar.Width * k), bar.Height),
            isMe ? new Color(90, 210, 90) : e.Faction == Faction.Neutral ? new Color(220, 190, 90) : hostile ? new Color(220, 70, 60) : new Color(110, 160, 235));
        if (isTarget)
            Border(sb, new Rectangle(bar.X - 3, bar.Y - 3, bar.Width + 6, bar.Height + 6), Color.White, 1);
        // No name over your own character; monsters and NPC-like kinds show their level after the
        // name, players and bosses don't.
        if (!isMe)
            Centered(sb, e.Kind == EntityKind.Player || e.IsBoss ? e.Name : $"{e.Name}  {e.Level}", new Vector2(screen.X, bar.Y - 10), Color.White * 0.85f, 0.55f);
        AbilityDef? d = AbilityDefs.Get(e.ActionAbility);
        // Only spells with a cast point show a cast bar; attacks never do.
        if (e.ActionPhase == ActionPhase.Casting && d != null && d.CastPointTicks > 0 && !d.IsAttack)
        {
            float cast = (float)Math.Clamp((serverTime - e.ActionStartTick) / d.CastPointTicks, 0d, 1d);
            Rectangle c = new(bar.X, bar.Bottom + 3, bar.Width, 4);
            Blit(sb, _px, c, Color.Black * 0.7f);
            Blit(sb, _px, new Rectangle(c.X, c.Y, (int)(c.Width * cast), c.Height), Palette.ForAbility(d.Id));
        }
    }

    private void DrawNpcMarker(SpriteBatch sb, Vector2 at, NpcMarker marker, double time)
    {
        if (marker == NpcMarker.None) return;
        // Bobs the marker up and down by 3 px over the server time.
        at.Y += MathF.Sin((float)time * 0.12f) * 3f;
        if (marker == NpcMarker.Vendor)
        {
            int r = 12;
            Blit(sb, _skin.Disc, new Rectangle((int)at.X - r - 1, (int)at.Y - r - 1, 2 * r + 2, 2 * r + 2), Color.Black * 0.6f);
            Blit(sb, _skin.Disc, new Rectangle((int)at.X - r, (int)at.Y - r, 2 * r, 2 * r), new Color(230, 180, 60));
            Blit(sb, _skin.Disc, new Rectangle((int)at.X - r + 3, (int)at.Y - r + 3, 2 * r - 6, 2 * r - 6), new Color(255, 220, 110));
            Centered(sb, "$", at, new Color(120, 80, 20), 0.7f);
            return;
        }
        // Only Available shows "!"; every other non-vendor marker shows "?", grey for InProgress
        // and quest gold otherwise.
        string glyph = marker == NpcMarker.Available ? "!" : "?";
        Color color = marker == NpcMarker.InProgress ? new Color(170, 170, 175) : QuestGold;
        int x = (int)at.X, y = (int)at.Y;
        Blit(sb, _skin.Glow, new Rectangle(x - 36, y - 36, 72, 72), color * 0.35f);
        Blit(sb, _skin.Disc, new Rectangle(x - 20, y - 20, 40, 40), color);
        Blit(sb, _skin.Disc, new Rectangle(x - 16, y - 16, 32, 32), new Color(30, 22, 12));
        Centered(sb, glyph, at + new Vector2(2f, 1f), color, 1.5f);
    }

    private static Color FactionColor(SnapshotEntity e)
    {
        switch (e.Faction)
        {
            case Faction.Hostile:
                return new Color(220, 70, 60);
            case Faction.Neutral:
                return new Color(220, 190, 90);
            default:
                // Friendly and other factions are blue, or magenta when the entity is flagged for
                // PvP.
                return (e.Flags & EntityFlags.Pvp) != 0 ? new Color(230, 110, 210) : new Color(110, 160, 235);
        }
    }

    private void Bar(SpriteBatch sb, Rectangle r, float k, Color fill, string label)
    {
        // k is clamped, so overfull or negative values draw as full or empty.
        k = Math.Clamp(k, 0f, 1f);
        Rectangle frame = new(r.X - 3, r.Y - 3, r.Width + 6, r.Height + 6);
        Blit(sb, _px, frame, new Color(8, 8, 12) * 0.92f);
        Blit(sb, _px, r, new Color(28, 26, 32));
        Rectangle fillRect = new(r.X, r.Y, (int)(r.Width * k), r.Height);
        if (fillRect.Width > 0)
        {
            Blit(sb, _skin.GradientV, fillRect, Color.Lerp(fill, Color.White, 0.25f));
            // The lower third of the fill is shaded, at least 1 px: a 14 px bar gets a 4 px shade.
            int shade = Math.Max(1, r.Height / 3);
            Blit(sb, _px, new Rectangle(fillRect.X, fillRect.Bottom - shade, fillRect.Width, shade), Color.Lerp(fill, Color.Black, 0.35f) * 0.8f);
            Blit(sb, _px, new Rectangle(fillRect.X, fillRect.Y, fillRect.Width, 1), Color.White * 0.35f);
        }
        Nine(sb, _skin.Frame(FrameStyle.Thin), frame, 16, 1, UiTheme.FrameDim);
        if (label.Length > 0)
            Centered(sb, label, r.Center.ToVector2(), Color.White, r.Height >= 14 ? 0.62f : 0.5f);
    }

    private void Panel(SpriteBatch sb, Rectangle r, Color? frame = null)
    {
        var fill = _skin.Fill(FrameStyle.Panel);
        // A missing fill texture comes back as the 1x1 pixel: a plain fill.
        if (ReferenceEquals(fill, _skin.Pixel)) Blit(sb, fill, r, UiTheme.PanelBottom * 0.9f);
        else Nine(sb, fill, r, 16, 2, UiTheme.PanelBottom * 0.9f);
        Nine(sb, _skin.Frame(FrameStyle.Panel), r, 16, 2, frame ?? UiTheme.Frame);
    }

    /// <summary>
    /// Scale bands: 0.6 → Small, 0.9 → Body, 1.3 → Title, 2.2 → Huge.
    /// </summary>
    private static UiFont FontFor(float scale)
        => scale <= 0.66f ? UiFonts.Small
         : scale <= 1.05f ? UiFonts.Body
         : scale <= 1.6f ? UiFonts.Title
         : UiFonts.Huge;

    private void Blit(SpriteBatch sb, Texture2D t, Rectangle r, Color c)
        => sb.Draw(t, r, c * _a);

    /// <summary>A missing frame texture comes back as the 1x1 pixel, which nine-slicing would turn
    /// into a slab over what it frames, so it becomes an outline <paramref name="scale"/> px wide.</summary>
    private void Nine(SpriteBatch sb, Texture2D t, Rectangle r, int margin, int scale, Color c)
    {
        // A real frame texture is nine-sliced with the group alpha applied here; the outline
        // fallback gets it from Blit.
        if (!ReferenceEquals(t, _skin.Pixel)) { _skin.DrawNine(sb, t, r, margin, scale, c * _a, true); return; }
        Blit(sb, t, new Rectangle(r.X, r.Y, r.Width, scale), c);
        Blit(sb, t, new Rectangle(r.X, r.Bottom - scale, r.Width, scale), c);
        Blit(sb, t, new Rectangle(r.X, r.Y, scale, r.Height), c);
        Blit(sb, t, new Rectangle(r.Right - scale, r.Y, scale, r.Height), c);
    }

    private void Text(SpriteBatch sb, string s, Vector2 pos, Color c, float scale)
    {
        c *= _a;
        // Without the UI fonts the SpriteFont draws at the raw scale, and Measure uses the same
        // fallback, so layouts stay consistent.
        if (!UiFonts.Loaded)
        {
            sb.DrawString(_font, s, pos, c, 0f, Vector2.Zero, scale, SpriteEffects.None, 0f);
            return;
        }
        UiFont font = FontFor(scale);
        // Scale is relative to a 20 pt design size: a font designed at 40 pt drawn at scale 0.6
        // gets a factor of 0.3.
        font.Draw(sb, s, pos, c, scale * 20f / font.DesignPt, true);
    }

    private Vector2 Measure(string s, float scale)
    {
        if (!UiFonts.Loaded) return _font.MeasureString(s) * scale;
        UiFont font = FontFor(scale);
        return font.Measure(s, scale * 20f / font.DesignPt);
    }

    private void Border(SpriteBatch sb, Rectangle r, Color c, int t)
    {
        // All four strips lie inside r, so a thicker border eats into the area instead of growing
        // it.
        Blit(sb, _px, new Rectangle(r.X, r.Y, r.Width, t), c);
        Blit(sb, _px, new Rectangle(r.X, r.Bottom - t, r.Width, t), c);
        Blit(sb, _px, new Rectangle(r.X, r.Y, t, r.Height), c);
        Blit(sb, _px, new Rectangle(r.Right - t, r.Y, t, r.Height), c);
    }

    public void Centered(SpriteBatch sb, string s, Vector2 c, Color col, float scale = 1f)
    {
        // Null or empty text draws nothing, which keeps the blank centre warning and the empty
        // banner invisible.
        if (string.IsNullOrEmpty(s)) return;
        Vector2 size = Measure(s, scale);
        Text(sb, s, c - size * 0.5f, col, scale);
    }

    /// <summary>
    /// Order here is the left-to-right order of the chips under the bar.
    /// </summary>
    private static readonly (StatusType type, string label, Color color)[] StatusChips =
    {
        (StatusType.Stun, "STUNNED", new Color(200, 160, 40)),
        (StatusType.Root, "ROOTED", new Color(90, 140, 60)),
        (StatusType.Slow, "SLOWED", new Color(80, 120, 200)),
        (StatusType.Haste, "HASTE", new Color(60, 170, 150)),
        (StatusType.Shield, "SHIELD", new Color(120, 120, 220)),
        (StatusType.Guard, "GUARD", new Color(170, 110, 60)),
        (StatusType.Lifesteal, "LIFESTEAL", new Color(170, 50, 70)),
    };

    /// <summary>
    /// Indexed by kit slot: 0 is the attack, 1 to 4 the abilities, 5 blink; it supplies the key
    /// glyphs for the slot labels and the tooltip.
    /// </summary>
    private static readonly GameAction[] SlotActions =
    {
        GameAction.Attack, GameAction.Ability1, GameAction.Ability2, GameAction.Ability3, GameAction.Ability4, GameAction.Blink,
    };

    private static readonly Color QuestGoldText = new(255, 214, 110);
    private static readonly Color QuestDone = new(140, 220, 140);
    public static readonly Color QuestGold = new(255, 205, 60);

    /// <summary>
    /// Per-frame snapshot of what the HUD needs. ServerTime is in ticks, like the various ready and
    /// start ticks, and is divided by SimConfig.TickRate to get seconds.
    /// </summary>
    public sealed class Model
    {
        public SnapshotEntity? Me;
        public SnapshotEntity? Target;
        public bool TargetInSight;
        public float TargetDistance;
        public double ServerTime;
        public InputSystem Input = null!;
        public bool ShowHelp;
        public bool ShowDebug;
        public bool TargetPending;
        public bool InSafeZone;
        public bool InArena;
        public float RespawnIn;
        public int DeathXpLost;
        public OwnerState? Owner;
        /// <summary>
        /// Maps an ability id to its icon; a null callback or a null result falls back to the
        /// tinted square.
        /// </summary>
        public Func<ushort, Texture2D?>? Icon;
        public SnapshotEntity? Boss;
        public Texture2D? HealthIcon;
        public Texture2D? ManaIcon;
        public int BagHeals;
        public int BagManas;
        /// <summary>
        /// Cursor position in screen pixels; null turns off every hover fade.
        /// </summary>
        public Point? Mouse;
        public int TrackerTop;
        public Rectangle MinimapRect;
        /// <summary>
        /// While set, groups that pass a busy alpha (feed, quest tracker) dim even when not
        /// hovered.
        /// </summary>
        public bool Busy;
        /// <summary>
        /// Indexed by kit slot, like Kit; slots past its end read as ready.
        /// </summary>
        public int[] CooldownReadyTick = Array.Empty<int>();
        public ushort[] Kit = Array.Empty<ushort>();
        /// <summary>
        /// Kit slot the player is aiming, or -1; with an ability there it drives the bright frame
        /// and the tooltip.
        /// </summary>
        public int AimingSlot = -1;
        public string NetLine = "";
        public string DeathBy = "";
        public List<TrackedQuest> Quests = new();
        public List<PartyMemberDto> Party = new();
    }

    public sealed class TrackedQuest
    {
        public bool Ready;
        public string Name = "";
        public List<(string text, bool done)> Lines = new();
    }

    /// <summary>
    /// Each value indexes _fade, so each group eases its alpha independently of the others.
    /// </summary>
    private enum Group
    {
        Bar,
        Vitals,
        Xp,
        Target,
        Tracker,
        Feed,
        Minimap,
        Count,
    }
}
