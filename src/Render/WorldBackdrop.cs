using System;
using Cross_platform.Game.Assets;
using Cross_platform.Sim.World;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Cross_platform.Game.Render;

/// <summary>
/// The world rendered as a backdrop with an orbiting camera and nobody to shoot at — the title (and
/// settings) screen's living background. Terrain + props + water, each fading into cool distance fog,
/// with the camera circling the player spawn.
/// </summary>
public sealed class WorldBackdrop : IDisposable
{
    private readonly GraphicsDevice _gd;
    private readonly TerrainRenderer _terrain;
    private readonly PropRenderer _props;
    private readonly WaterRenderer? _water;
    private readonly Vector3 _focus;
    private float _t;

    public WorldBackdrop(GraphicsDevice gd, ModelLibrary lib, WorldDef world)
    {
        _gd = gd;
        _terrain = new TerrainRenderer(gd, world.Terrain, null,
                                       Game.Gameplay.GameplayScreen.CanopiesFor(world.Props, lib), world.WaterLevel);
        // Fog is set on the terrain's light, which props and water also receive, so all three fade
        // the same way.
        _terrain.Light.FogEnabled = true;
        _terrain.Light.FogColor = new Color(186, 206, 222).ToVector3();
        _terrain.Light.FogStart = 40f; _terrain.Light.FogEnd = 140f;
        // The props take the terrain light so baked foliage shading matches the fog and sun used
        // for drawing.
        _props = new PropRenderer(gd, lib, world.Props, _terrain.Light);
        if (world.WaterLevel is { } wl)
            _water = new WaterRenderer(gd, wl, world.Min, world.Max);
        _focus = new Vector3(world.PlayerSpawn.X, world.PlayerSpawn.Y, world.PlayerSpawn.Z);
    }

    public void Draw(GameTime gt)
    {
        float dt = (float)gt.ElapsedGameTime.TotalSeconds;
        // About 0.04 rad/s, so one full orbit takes roughly 157 seconds.
        _t += dt * 0.04f;
        var vp = _gd.Viewport;
        Matrix view = Matrix.CreateLookAt(
            _focus + new Vector3(MathF.Cos(_t) * 38f, 22f, MathF.Sin(_t) * 38f),
            _focus + new Vector3(0, 2f, 0), Vector3.Up);
        Matrix proj = Matrix.CreatePerspectiveFieldOfView(MathHelper.ToRadians(45f),
            vp.AspectRatio, 0.5f, 400f);
        _gd.Clear(new Color(150, 180, 210));  // horizon colour seen through the fog band
        _terrain.Draw(_gd, view, proj);
        _props.Draw(_gd, view, proj, _terrain.Light);
        _water?.Draw(_gd, view, proj, (float)gt.TotalGameTime.TotalSeconds, _terrain.Light);
    }

    public void Dispose()
    {
        _terrain.Dispose();
        _props.Dispose();
        _water?.Dispose();
    }
}
