using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Cross_platform.Game.Render;

/// <summary>
/// The scene light: an ambient term, a sun and a fill light, and distance fog. One instance is
/// shared by everything drawn in a scene (terrain, props, water, entities), so a preset set on it
/// (ember, indoor, the minimap's fog-off pass) reaches them all.
/// </summary>
public sealed class Lighting
{
    public Vector3 Ambient { get; set; } = new(0.40f, 0.42f, 0.48f);
    /// <summary>The direction the sunlight travels (XNA DirectionalLight convention), normalized.</summary>
    public Vector3 SunDirection { get; set; } = Vector3.Normalize(new Vector3(-0.4f, -1f, -0.3f));
    public Vector3 SunColor { get; set; } = new(1.0f, 0.95f, 0.85f);
    /// <summary>A cool sky bounce from the side away from the sun, so shadowed faces keep some shape.</summary>
    public Vector3 FillDirection { get; set; } = Vector3.Normalize(new Vector3(0.5f, -0.3f, 0.6f));
    public Vector3 FillColor { get; set; } = new(0.25f, 0.28f, 0.38f);

    public bool FogEnabled { get; set; }
    public Vector3 FogColor { get; set; } = new Color(186, 206, 222).ToVector3();
    public float FogStart { get; set; } = 40f;
    public float FogEnd { get; set; } = 140f;

    /// <summary>
    /// Sets the effect's lights and fog from this light: sun on light 0, fill on light 1, light 2
    /// off. Fog is switched off as well as on, since one effect can be drawn with either. The
    /// material's own specular is zeroed; a caller that wants a highlight sets it afterwards and
    /// gets it from the sun.
    /// </summary>
    public void Apply(BasicEffect fx)
    {
        fx.AmbientLightColor = Ambient;
        fx.DirectionalLight0.Enabled = true;
        fx.DirectionalLight0.Direction = SunDirection;
        fx.DirectionalLight0.DiffuseColor = SunColor;
        fx.DirectionalLight0.SpecularColor = SunColor;
        fx.DirectionalLight1.Enabled = true;
        fx.DirectionalLight1.Direction = FillDirection;
        fx.DirectionalLight1.DiffuseColor = FillColor;
        fx.DirectionalLight1.SpecularColor = Vector3.Zero;
        fx.DirectionalLight2.Enabled = false;
        fx.SpecularColor = Vector3.Zero;
        fx.FogEnabled = FogEnabled;
        fx.FogColor = FogColor;
        fx.FogStart = FogStart;
        fx.FogEnd = FogEnd;
    }
}
