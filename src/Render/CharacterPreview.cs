/*
 * Draws one animated character, wearing a loadout, into a square off-screen target that callers
 * read through Texture. Render keeps one Animator per model key and starts its idle clip when the
 * key is first seen. Each call then advances that animator, fits the body to a fixed height, and
 * draws it with the loadout's hidden nodes. Each attached model is then drawn at its node's
 * animated transform. The caller's render targets are saved first and restored at the end.
 */
using System.Collections.Generic;
using Cross_platform.Game.Assets;
using Cross_platform.Game.Gameplay;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Cross_platform.Game.Render;

/// <summary>
/// Renders a skinned character model with its current pose and attached parts into a small off-screen
/// target, for the team-setup and loadout-shop screens.
/// </summary>
public sealed class CharacterPreview : System.IDisposable
{
    private readonly GraphicsDevice _gd;
    private readonly ModelLibrary _lib;
    private readonly RenderTarget2D _rt;
    private readonly Lighting _light = new() { Ambient = new Vector3(0.5f, 0.5f, 0.55f) };
    /// <summary>
    /// Keyed by model key alone, so the loadout style picks the idle clip only when an animator is
    /// first created; later calls with the same key reuse that animator whatever the style.
    /// </summary>
    private readonly Dictionary<string, Animator> _animators = new();
    private float _spin;

    public Texture2D Texture => _rt;

    public CharacterPreview(GraphicsDevice gd, ModelLibrary lib, int size = 512)
    {
        _gd = gd; _lib = lib;
        // PreserveContents keeps the last drawn image after the target is unbound, so Texture
        // stays valid between calls.
        _rt = new RenderTarget2D(gd, size, size, false, SurfaceFormat.Color, DepthFormat.Depth24,
            0, RenderTargetUsage.PreserveContents);
    }

    /// <summary>Renders <paramref name="modelKey"/> wearing <paramref name="loadout"/>, slowly turning.</summary>
    public void Render(string modelKey, Loadout loadout, float dt, Color tint, bool turn = true)
    {
        var a = _lib.GetAnimated(modelKey);
        var prev = _gd.GetRenderTargets();
        _gd.SetRenderTarget(_rt);
        _gd.Clear(Color.Transparent);

        if (a != null)
        {
            if (!_animators.TryGetValue(modelKey, out var anim))
            {
                _animators[modelKey] = anim = new Animator(a.Model);
                var cm = new ClipMap(a.Model, loadout.Style);
                string idle = cm[Anim.Idle];
                if (idle != null) anim.Play(idle, loop: true, fade: 0.15f);
            }
            anim.Update(dt);
            if (turn) _spin += dt * 0.5f;

            var bounds = a.BodyBounds;
            // Normalises the body to 1.8 units tall; for example, bounds 0.9 high give a scale of
            // 2, and the 0.01 floor avoids dividing by a zero height.
            float scale = 1.8f / System.MathF.Max(0.01f, bounds.Max.Y - bounds.Min.Y);
            // The feet are lifted to y=0 before scaling so the model stands on the origin. The yaw
            // is 0.5 + sin(_spin)·0.6, so it sways between about -0.1 and 1.1 radians instead of
            // spinning fully round.
            var world = Matrix.CreateTranslation(0, -bounds.Min.Y, 0)
                      * Matrix.CreateScale(scale)
                      * Matrix.CreateRotationY(0.5f + System.MathF.Sin(_spin) * 0.6f);
            var view = Matrix.CreateLookAt(new Vector3(0, 1.4f, 5f), new Vector3(0, 0.9f, 0), Vector3.Up);
            var proj = Matrix.CreatePerspectiveFieldOfView(MathHelper.ToRadians(35f), 1f, 0.1f, 50f);

            RenderStates.ApplyOpaque(_gd);
            var hide = loadout.Hide.Length > 0 ? a.NodesNamed(loadout.Hide) : null;
            a.Draw(_gd, anim.Globals, world, view, proj, _light, tint.ToVector3(), Vector3.Zero, 1f, hide);

            foreach (var (attachNode, modelName) in loadout.Attach)
            {
                int ai = a.NodeIndex(attachNode);
                if (ai < 0) continue;
                var ga = _lib.GetAnimated(modelName);
                if (ga == null) continue;
                // An attachment is posed at rest and placed at the host node's animated global
                // transform times the body's world matrix, so it follows the animation.
                ga.Draw(_gd, ga.Model.RestGlobals(), anim.Globals[ai] * world, view, proj,
                    _light, Vector3.One, Vector3.Zero);
            }
        }

        // Restores whatever targets were bound before, including the back buffer when the list is
        // empty.
        _gd.SetRenderTargets(prev);
    }

    public void Dispose() => _rt.Dispose();
}
