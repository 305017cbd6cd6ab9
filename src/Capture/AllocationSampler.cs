using System.Collections.Concurrent;
using System.Diagnostics.Tracing;

namespace Cross_platform.Game.Capture;

/// <summary>
/// Per-type allocation sampler driven by the .NET runtime event source
/// (GCAllocationTick fires sampled ~100KB allocations on the allocating
/// thread). Records only while active — the listener is attached but
/// records nothing until enabled.
/// </summary>
public sealed class AllocationSampler : EventListener
{

    private volatile bool _on;
    private readonly ConcurrentDictionary<string, long> _bytes = new();

    /// <summary>Whether sampling is on. <see cref="Report"/> stops it.</summary>
    public bool Active { get => _on; set => _on = value; }

    /// <summary>Creates the sampler when WV_ALLOC_PROFILE is "1", else returns null.</summary>
    public static AllocationSampler StartIfRequested()
    {
        if (Environment.GetEnvironmentVariable("WV_ALLOC_PROFILE") != "1") return null;
        return new AllocationSampler();
    }

    protected override void OnEventSourceCreated(EventSource source)
    {
        // Keyword 0x1 at verbose level is the runtime's GC keyword, which carries the allocation
        // tick events.
        if (source.Name == "Microsoft-Windows-DotNETRuntime")
            EnableEvents(source, EventLevel.Verbose, (EventKeywords)0x1);
    }

    protected override void OnEventWritten(EventWrittenEventArgs e)
    {
        // Events keep arriving while inactive; this check discards them until sampling is switched
        // on.
        if (!_on || e.EventName == null || !e.EventName.StartsWith("GCAllocationTick") || e.Payload == null) return;
        int ti = e.PayloadNames.IndexOf("TypeName");
        int ai = e.PayloadNames.IndexOf("AllocationAmount64");
        // Without a type name the sample cannot be attributed and is dropped, while a missing
        // amount still counts.
        if (ti < 0) return;
        string type = e.Payload[ti]?.ToString() ?? "?";
        ulong amt = ai >= 0 && e.Payload[ai] is ulong a ? a : 100_000UL;  // no amount ⇒ ~1 tick of sample
        // The callback can run on any allocating thread, so totals go through the concurrent
        // dictionary's atomic update.
        _bytes.AddOrUpdate(type, (long)amt, (_, v) => v + (long)amt);
    }

    /// <summary>Dump the top allocating types. Call once at the end of a capture.</summary>
    public void Report(int top = 25)
    {
        // Sampling stops first so the totals do not move while they are summed and sorted.
        _on = false;
        long total = _bytes.Values.Sum();
        Console.WriteLine($"[Capture] alloc sampled {total / 1048576.0:F0} MB; top types:");
        foreach (var kv in _bytes.OrderByDescending(kv => kv.Value).Take(top))
            Console.WriteLine($"[Capture] alloc {kv.Value * 100.0 / Math.Max(1, total),5:F1}%  {kv.Value / 1048576.0,7:F1} MB  {kv.Key}");
    }
}
