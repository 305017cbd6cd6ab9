using System.Numerics;

namespace Cross_platform.Sim.Movement;

/// <summary>The kinematic state of one character: feet position, velocity, and whether it stands.</summary>
public struct MoverState
{
    /// <summary>Feet position.</summary>
    public Vector3 Position;
    /// <summary>Metres per second; the horizontal part is what was actually covered last step.</summary>
    public Vector3 Velocity;
    public bool Grounded;

    /// <summary>A mover at rest at <paramref name="position"/>; the next step settles it onto the ground.</summary>
    public static MoverState At(Vector3 position) => new() { Position = position };
}

/// <summary>Movement constants shared by the server and the client's prediction.</summary>
public sealed class MoveTuning
{
    /// <summary>Metres per second at full stick.</summary>
    public float WalkSpeed { get; init; } = 6f;
    /// <summary>Metres per second squared, downwards.</summary>
    public float Gravity { get; init; } = 25f;
    /// <summary>Upward speed at take-off (about 1.3 m of height).</summary>
    public float JumpVelocity { get; init; } = 8f;
    /// <summary>The highest ledge walked up without a jump.</summary>
    public float StepHeight { get; init; } = 0.5f;
    /// <summary>The steepest walkable slope, in degrees.</summary>
    public float MaxSlopeDegrees { get; init; } = 46f;
    public float BodyRadius { get; init; } = 0.4f;
    public float BodyHeight { get; init; } = 1.8f;

    /// <summary>The smallest ground normal Y that still counts as walkable.</summary>
    public float MinGroundNormalY => MathF.Cos(MaxSlopeDegrees * MathF.PI / 180f);

    /// <summary>The tuning every character uses.</summary>
    public static MoveTuning Default { get; } = new();
}
