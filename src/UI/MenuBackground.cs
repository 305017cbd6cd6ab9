using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using Cross_platform.Game.UI.Kit;

namespace Cross_platform.Game.UI
{
    /// <summary>
    /// An animated sky rendered behind the menu at low intensity: a gradient whose lower colour
    /// slowly shifts, drifting cloud veils, soft glows, occasional lightning, a slowly turning
    /// sigil and rising dust motes. The glowing pieces are drawn in Additive mode, and a vignette
    /// goes on top. Seeded mote state, so it's deterministic.
    /// </summary>
    public sealed class MenuBackground
    {
        private readonly Mote[] _motes;
        public MenuBackground(int count = 120, int seed = 7)
        {
            var rng = new Random(seed);
            _motes = new Mote[count];
            for (int i = 0; i < count; i++)
            {
                // Roughly a third of the motes are teal and the rest gold.
                bool teal = rng.NextDouble() < 0.35;
                _motes[i] = new Mote
                {
                    X = (float)rng.NextDouble(), Y = (float)rng.NextDouble(),
                    Speed = 0.012f + (float)rng.NextDouble() * 0.03f,
                    Size = 8f + (float)Math.Pow(rng.NextDouble(), 3) * 34f,
                    Phase = (float)rng.NextDouble() * MathF.Tau,
                    Drift = 0.006f + (float)rng.NextDouble() * 0.012f,
                    Tex = rng.NextDouble() < 0.15 ? 3 : 0,
                    Tint = teal ? new Color(110, 210, 220) : new Color(255, 196, 110),
                };
            }
        }

        /// <summary>
        /// Fractional part that stays in [0,1) for negatives too, unlike the % operator.
        /// </summary>
        private static float Frac(float v) => v - MathF.Floor(v);

        public void Draw(UiContext ui, double time, float intensity = 1f)
        {
            var s = ui.Screen;
            float t = (float)time;
            ui.Begin();
            // Swings between 0 and 1 over about 126 seconds, so the lower sky colour shift is
            // barely noticeable.
            float hue = 0.5f + 0.5f * MathF.Sin(t * 0.05f);
            Color bot = Color.Lerp(UiTheme.SkyTop, new Color(30, 18, 40), hue * 0.6f);
            ui.Gradient(s, bot, UiTheme.SkyBottom);
            ui.End();

            // Everything glowing goes additive so it layers rather than blocking.
            ui.Additive(() =>
            {
                // Three cloud veils in different hues drifting at different speeds, so the sky
                // doesn't read as one flat gradient behind the menu.
                for (int c = 0; c < 3; c++)
                {
                    var cloud = ui.Skin.Vfx(CloudTex[c]);
                    if (cloud == null) continue;
                    float speed = 0.006f + c * 0.004f;
                    float size = s.Width * (0.9f + c * 0.25f);
                    float y = s.Height * (0.62f - c * 0.2f);
                    // The offset by c*0.37 staggers the veils; x runs from -size to Width, so each
                    // veil fully enters and leaves the screen.
                    float x = ((t * speed + c * 0.37f) % 1f) * (s.Width + size) - size;
                    Color tint = (c == 1 ? new Color(110, 130, 190)
                        : new Color(120, 104, 170)) * (0.22f * intensity);
                    ui.Sb.Draw(cloud, new Rectangle((int)x, (int)(y - size * 0.3f), (int)size, (int)(size * 0.6f)), tint);
                    // A second copy one span behind, so the loop can't be seen as a hard seam.
                    ui.Sb.Draw(cloud, new Rectangle((int)(x - s.Width - size), (int)(y - size * 0.3f),
                        (int)size, (int)(size * 0.6f)), tint);
                }

                // Two soft regions of light: a warm one ahead and a cool one at the floor under the viewer.
                ui.Glow(new Vector2(s.Width * 0.5f, s.Height * 0.32f), s.Width * 0.45f,
                    new Color(120, 80, 40) * (0.22f * intensity));
                ui.Glow(new Vector2(s.Width * 0.5f, s.Height * 1.05f), s.Width * 0.6f,
                    new Color(30, 90, 110) * (0.25f * intensity));

                // Occasional lightning - a glow and a bright streak, every nine seconds.
                var lightning = ui.Skin.Vfx("spark_05");
                float life = 9f;
                // The 8.6 second offset makes the first flash come 0.4 seconds after start rather
                // than waiting nine seconds.
                float flashT = (t + 8.6f) % life;
                // Counts flashes so each one gets its own position while staying the same for its
                // whole 0.45 seconds.
                int flashId = (int)((t + 8.6f) / life);
                if (lightning != null && flashT < 0.45f)
                {
                    // Quick double-flash, then a slow fade.
                    float k = flashT < 0.08f ? 1f : flashT < 0.16f ? 0.25f
                        : flashT < 0.24f ? 0.8f : MathF.Max(0f, 1f - (flashT - 0.24f) / 0.21f) * 0.5f;
                    // A hash of the flash index picks a horizontal spot between 15% and 85% of the
                    // width, repeatable for a given time.
                    float fX = s.Width * (0.15f + 0.7f * Frac(MathF.Sin(flashId * 12.9898f) * 43758.5453f));
                    float sz = s.Height * 0.55f;
                    ui.Glow(new Vector2(fX, s.Height * 0.3f), s.Width * 0.35f,
                        new Color(90, 110, 170) * (0.5f * k * intensity));
                    ui.Sb.Draw(lightning, new Rectangle((int)(fX - sz * 0.25f), (int)(s.Height * 0.02f),
                        (int)(sz * 0.5f), (int)sz), new Color(190, 215, 255) * (0.85f * k * intensity));
                }

                // A slowly turning sigil seal behind the centre of the screen - it rotates,
                // it doesn't just drift with the background.
                var rune = ui.Skin.Vfx("magic_02");
                if (rune != null)
                {
                    float runeSize = s.Height * 1.1f;
                    ui.Sb.Draw(rune, new Vector2(s.Width * 0.5f, s.Height * 0.36f), null,
                        new Color(150, 120, 80) * (0.08f * intensity), t * 0.03f,
                        new Vector2(rune.Width / 2f, rune.Height / 2f), runeSize / rune.Width,
                        SpriteEffects.None, 0f);
                }

                // Motes: dust and the occasional proper star, rising, tinted gold or teal.
                foreach (var m in _motes)
                {
                    var tex = ui.Skin.Vfx(MoteTex[m.Tex]);
                    if (tex == null) continue;
                    // Wraps over 1.2 rather than 1, so y runs from 1.1 down to just above -0.1 and
                    // each mote leaves the screen before it reappears below.
                    float y = 1.1f - ((m.Y + t * m.Speed) % 1.2f);
                    float x = m.X + MathF.Sin(t * 0.4f + m.Phase) * m.Drift;
                    float tw = 0.55f + 0.45f * MathF.Sin(t * 1.7f + m.Phase * 3f);
                    // Fade in/out at the edges so wrap-around never pops.
                    float edge = Math.Clamp((1.1f - y) * 4f, 0f, 1f) * Math.Clamp((y + 0.1f) * 3f, 0f, 1f);
                    // Mote sizes follow the UI scale, while cloud, glow and sigil sizes follow the
                    // screen size.
                    float sz = m.Size * ui.Scale;
                    ui.Sb.Draw(tex, new Vector2(x * s.Width, y * s.Height), null,
                        m.Tint * (0.8f * tw * edge * intensity), t * 0.2f + m.Phase,
                        new Vector2(tex.Width / 2f, tex.Height / 2f), sz / tex.Width,
                        SpriteEffects.None, 0f);
                }
            });

            ui.Begin();
            // Vignette last, so the menu itself stays clearly readable over the scene.
            ui.Sb.Draw(ui.Skin.Vignette, s, Color.Black * 0.85f);
            ui.End();
        }

        private static readonly string[] MoteTex =
            { "circle_05", "circle_05", "circle_05", "star_06" };
        private static readonly string[] CloudTex = { "smoke_07", "smoke_08", "smoke_04" };

        private struct Mote
        {
            public float X, Y, Speed, Size, Phase, Drift;
            public int Tex;
            public Color Tint;
        }
    }
}
