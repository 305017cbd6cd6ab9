using Microsoft.Xna.Framework;

namespace Cross_platform.Game.UI
{
    /// <summary>
    /// One entry on the map: a fixed map point or a live object, with its world position,
    /// kind, label, colour, optional radius and optional facing.
    /// </summary>
    public readonly record struct MapPin(
        Vector3 World,
        MapPinKind Kind,
        string Label,
        Color Color,
        float Radius = 0f,
        float? Yaw = null);
}
