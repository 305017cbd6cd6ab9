namespace Cross_platform.Sim.Core;

/// <summary>The simulation's clock: 30 fixed ticks a second, shared by the server and the client's prediction.</summary>
public static class SimConfig
{
    /// <summary>Ticks per second.</summary>
    public const int TickRate = 30;

    /// <summary>A duration in seconds as a whole number of ticks, rounded to the nearest tick.</summary>
    public static int Ticks(float seconds) => (int)MathF.Round(seconds * TickRate);
}
