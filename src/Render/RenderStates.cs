using Microsoft.Xna.Framework.Graphics;

namespace Cross_platform.Game.Render;

/// <summary>
/// GraphicsDevice render-state presets, so every pass states its own blend / depth / raster / sampler
/// instead of inheriting whatever the previous pass left behind. Samplers are shared: the
/// effects bind through GraphicsDevice.SamplerStates[0].
/// </summary>
public static class RenderStates
{
    /// <summary>
    /// Wrap addressing for tiling world textures.
    /// </summary>
    public static readonly SamplerState AnisotropicWrap = new()
    {
        Filter = TextureFilter.Anisotropic, MaxAnisotropy = 16,
        AddressU = TextureAddressMode.Wrap, AddressV = TextureAddressMode.Wrap,
        Name = "AnisotropicWrap",
    };

    /// <summary>
    /// Clamp addressing for effects and passes whose texture coordinates must not tile.
    /// </summary>
    public static readonly SamplerState AnisotropicClamp = new()
    {
        Filter = TextureFilter.Anisotropic, MaxAnisotropy = 16,
        AddressU = TextureAddressMode.Clamp, AddressV = TextureAddressMode.Clamp,
        Name = "AnisotropicClamp",
    };

    /// <summary>
    /// Sets all four states together so no state carries over from a previous pass.
    /// </summary>
    private static void Set(GraphicsDevice gd, BlendState blend, DepthStencilState depth,
                            RasterizerState raster, SamplerState sampler)
    {
        gd.BlendState = blend;
        gd.DepthStencilState = depth;
        gd.RasterizerState = raster;
        gd.SamplerStates[0] = sampler;
    }

    /// <summary>Opaque geometry: blend off, depth test+write, back-face cull.</summary>
    public static void ApplyOpaque(GraphicsDevice gd, SamplerState? sampler = null)
        => Set(gd, BlendState.Opaque, DepthStencilState.Default, RasterizerState.CullCounterClockwise,
               sampler ?? AnisotropicWrap);

    /// <summary>Opaque but two-sided (textured props with single-sided ModelBuilder quads): no back-face cull.</summary>
    public static void ApplyOpaqueDoubleSided(GraphicsDevice gd, SamplerState? sampler = null)
        => Set(gd, BlendState.Opaque, DepthStencilState.Default, RasterizerState.CullNone,
               sampler ?? AnisotropicWrap);

    /// <summary>Alpha-blended geometry (foliage, fences): alpha blend, depth test+write, back-face cull.</summary>
    public static void ApplyAlphaBlended(GraphicsDevice gd, SamplerState? sampler = null)
        => Set(gd, BlendState.AlphaBlend, DepthStencilState.Default, RasterizerState.CullCounterClockwise,
               sampler ?? AnisotropicWrap);

    /// <summary>Soft translucent effects: depth test on (sort against world), depth write off — explosion shells.</summary>
    public static void ApplyTransparentEffect(GraphicsDevice gd, SamplerState? sampler = null)
        => Set(gd, BlendState.AlphaBlend, DepthStencilState.DepthRead, RasterizerState.CullNone,
               sampler ?? AnisotropicClamp);

    /// <summary>Additive glow: additive blend, depth test on / write off — blasts, fireballs, tracers.</summary>
    public static void ApplyAdditiveEffect(GraphicsDevice gd, SamplerState? sampler = null)
        => Set(gd, BlendState.Additive, DepthStencilState.DepthRead, RasterizerState.CullNone,
               sampler ?? AnisotropicClamp);

    /// <summary>Opaque pass with depth test+write and front-face cull, clamped sampler.</summary>
    public static void ApplyDepthOnly(GraphicsDevice gd)
        => Set(gd, BlendState.Opaque, DepthStencilState.Default, RasterizerState.CullClockwise,
               AnisotropicClamp);
}
