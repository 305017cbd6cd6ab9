using Microsoft.Xna.Framework;

namespace Cross_platform.Game.Render;

/// <summary>A ground shadow: its centre on the floor and its radius.</summary>
public readonly record struct ShadowBlob(Vector3 Center, float Radius);
