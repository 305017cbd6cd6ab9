namespace Cross_platform.Net;

/// <summary>Simulated network trouble for the loopback link (--lag, --jitter, --loss), applied to
/// each direction.</summary>
public sealed class LinkConditions
{
    /// <summary>One-way delay in milliseconds (half the round trip).</summary>
    public int LatencyMs { get; set; }

    /// <summary>Up to this many milliseconds added at random to each message.</summary>
    public int JitterMs { get; set; }

    /// <summary>The fraction (0..1) of unreliable messages lost; a lost reliable message is
    /// resent, so it only arrives later.</summary>
    public float Loss { get; set; }
}
