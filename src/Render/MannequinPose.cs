using Microsoft.Xna.Framework;

namespace Cross_platform.Game.Render;

/// <summary>Everything needed to draw one stand-in figure in a given pose.</summary>
public struct MannequinPose
{
    public Vector3 Feet;
    public float Yaw;
    public float Phase;
    public float Stride;
    public float Airborne;
    public float Cast;
    public float Dead;
    public float Flash;
    public Color Body;
    public Color Accent;
}
