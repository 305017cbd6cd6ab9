/*
 * Runs a frame-driven state machine that takes a filtered list of scenes through warm-up, staging,
 * settling, measuring and shooting, then writes a metrics.json summary. Each frame the game head
 * calls Update. While the phase is Measuring it also feeds RecordFrame with CPU time and graphics
 * counters. When ShouldShootThisFrame is set, it saves the screenshot to CurrentShotPath and calls
 * NoteShotTaken, which reduces the samples to one SceneMetrics row. Finish runs after the last
 * scene, when no scene matched the filter, or when the frame ceiling is passed, and writes every
 * collected row to the output directory.
 */
using System.Globalization;
using System.Text;
using Microsoft.Xna.Framework.Graphics;

namespace Cross_platform.Game.Capture;

/// <summary>
/// Drives the capture session: a warm-up, then one scene at a time with a
/// short settle window in which performance counters are sampled.
///
/// The director stages each scene and exposes
/// <see cref="ShouldShootThisFrame"/>. The game head takes the shot and
/// reports back through <see cref="NoteShotTaken"/>.
/// </summary>
public sealed class CaptureDirector
{
    /// <summary>
    /// Warmup is the first member, so a new director starts in warm-up without any explicit
    /// assignment.
    /// </summary>
    private enum Phase
    {
        Warmup,     // Let the world settle before shooting anything.
        Staging,    // Stage the current scene.
        Settling,   // Let the staged scene reach a steady state.
        Measuring,  // Counters and CPU times sampled.
        Shooting,   // Flag the game head to take the shot.
        Advancing,  // Move on to the next scene.
        Done,
    }

    /// <summary>
    /// Shared across directors and may be null, so every use below checks for null first.
    /// </summary>
    private static readonly AllocationSampler Sampler = AllocationSampler.StartIfRequested();

    private readonly CaptureOptions _opts;
    private readonly List<CaptureScene> _scenes;
    private readonly List<SceneMetrics> _results = new();
    private readonly List<double> _cpuSamples = new();

    private Phase _phase;
    private int _frameInPhase;
    private int _sceneIndex;
    private int _totalFrames;

    private long _drawCalls, _primitives, _textures, _sprites, _targets;
    private long _allocStart, _allocEnd;
    private (int Gc0, int Gc1, int Gc2) _gcStart, _gcEnd;

    public CaptureDirector(CaptureOptions opts, IEnumerable<CaptureScene> scenes)
    {
        _opts = opts;
        // Reads the static field so the sampler is created by the time the first director exists.
        _ = Sampler;
        // Filtered once into a list, so the scene count and order are fixed for the whole run.
        _scenes = scenes.Where(s => opts.WantsScene(s.Id)).ToList();
        Directory.CreateDirectory(_opts.OutputDir);
        Console.WriteLine($"[Capture] {_scenes.Count} scene(s) queued -> {Path.GetFullPath(_opts.OutputDir)}");
    }

    public bool IsDone => _phase == Phase.Done;

    /// <summary>Read by the game head.</summary>
    public bool ShouldShootThisFrame { get; private set; }

    public CaptureScene? CurrentScene =>
        _sceneIndex >= 0 && _sceneIndex < _scenes.Count ? _scenes[_sceneIndex] : null;

    public string? CurrentShotPath =>
        CurrentScene != null ? Path.Combine(_opts.OutputDir, CurrentScene.Id + ".png") : null;

    /// <summary>
    /// Advances the state machine by one frame. Returns false once finished.
    /// </summary>
    public bool Update(ICaptureContext ctx)
    {
        ShouldShootThisFrame = false;
        _totalFrames++;

        // Counts every frame in every phase, including warm-up, and is checked before the Done
        // test.
        if (_totalFrames > _opts.MaxFrames)
        {
            Console.WriteLine($"[Capture] ABORT: exceeded MaxFrames ({_opts.MaxFrames}).");
            Finish();
            return false;
        }

        if (_phase == Phase.Done) return false;

        if (_scenes.Count == 0)
        {
            Console.WriteLine("[Capture] No scenes matched the filter.");
            Finish();
            return false;
        }

        switch (_phase)
        {
            case Phase.Warmup:
                // The counter is incremented before the test, so WarmupFrames 180 gives 180
                // warm-up frames, and 0 still spends one frame here.
                if (++_frameInPhase >= _opts.WarmupFrames) Transition(Phase.Staging);
                break;

            case Phase.Staging:
                try
                {
                    // Staging lasts a single frame, so each scene's Stage action runs exactly
                    // once.
                    CurrentScene!.Stage(ctx);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[Capture] Scene '{CurrentScene!.Id}' failed to stage: {ex.Message}");
                    // Still shoot and move on — a failed scene should not
                    // take the whole suite down with it.
                }
                Transition(Phase.Settling);
                break;

            case Phase.Settling:
                // The scene's extra frames add to the global count, e.g. 24 + 6 = 30 settle
                // frames.
                if (++_frameInPhase >= _opts.SettleFrames + CurrentScene!.ExtraSettleFrames)
                {
                    // Emptying the samples lets RecordFrame see Count == 0 on the first measured
                    // frame and take its allocation and GC baseline there.
                    _cpuSamples.Clear();
                    Transition(Phase.Measuring);
                }
                break;

            case Phase.Measuring:
                if (++_frameInPhase >= _opts.MetricFrames) Transition(Phase.Shooting);
                break;

            case Phase.Shooting:
                // Do not advance here: the game head takes the shot this
                // frame. Advancing waits until the next frame.
                ShouldShootThisFrame = true;
                Transition(Phase.Advancing);
                break;

            case Phase.Advancing:
                // The index only moves one frame after the shot, so CurrentScene still names the
                // shot scene when NoteShotTaken is called in between.
                _sceneIndex++;
                if (_sceneIndex >= _scenes.Count)
                {
                    Finish();
                    return false;
                }
                Transition(Phase.Staging);
                break;
        }

        return true;
    }

    private void Transition(Phase next)
    {
        _phase = next;
        // The sampler is switched on only for Measuring and off for every other phase.
        if (Sampler != null) Sampler.Active = next == Phase.Measuring;
        _frameInPhase = 0;
    }

    /// <summary>Record one measured frame.</summary>
    public void RecordFrame(double cpuMilliseconds, in GraphicsMetrics m)
    {
        if (_phase != Phase.Measuring) return;

        // The first sample fixes the baseline, and every later sample moves the end point, so the
        // deltas cover the whole measuring window.
        if (_cpuSamples.Count == 0)
        {
            _allocStart = GC.GetAllocatedBytesForCurrentThread();
            _gcStart = (GC.CollectionCount(0), GC.CollectionCount(1), GC.CollectionCount(2));
        }
        _cpuSamples.Add(cpuMilliseconds);

        _allocEnd = GC.GetAllocatedBytesForCurrentThread();
        _gcEnd = (GC.CollectionCount(0), GC.CollectionCount(1), GC.CollectionCount(2));

        // These counters are overwritten on each frame, so the report holds the last measured
        // frame's values, not an average.
        _drawCalls = m.DrawCount;
        _primitives = m.PrimitiveCount;
        _textures = m.TextureCount;
        _sprites = m.SpriteCount;
        _targets = m.TargetCount;
    }

    /// <summary>Called by the game head after the shot has been taken.</summary>
    public void NoteShotTaken(string pngPath)
    {
        var scene = CurrentScene;
        if (scene == null) return;

        // Sorting ascending makes the last element the maximum and allows a percentile by index.
        _cpuSamples.Sort();
        double avg = 0, p95 = 0, max = 0;
        if (_cpuSamples.Count > 0)
        {
            foreach (var s in _cpuSamples) avg += s;
            avg /= _cpuSamples.Count;
            // With 30 samples the index is min(29, (int)28.5) = 28, the 29th smallest; with one
            // sample it is 0.
            p95 = _cpuSamples[Math.Min(_cpuSamples.Count - 1, (int)(_cpuSamples.Count * 0.95))];
            max = _cpuSamples[^1];
        }

        // The baseline and end are read at the first and last samples, which span Count - 1 frame
        // intervals. For example, 2,900 KB over 30 samples gives 100 KB/frame.
        double allocKb = _cpuSamples.Count > 1
            ? (_allocEnd - _allocStart) / 1024.0 / (_cpuSamples.Count - 1)
            : 0;

        var r = new SceneMetrics
        {
            Id = scene.Id,
            Description = scene.Description,
            Png = Path.GetFileName(pngPath),
            AvgFrameMs = avg,
            P95FrameMs = p95,
            MaxFrameMs = max,
            DrawCalls = _drawCalls,
            Primitives = _primitives,
            Textures = _textures,
            Sprites = _sprites,
            RenderTargets = _targets,
            SampleCount = _cpuSamples.Count,
            AllocKbPerFrame = allocKb,
            Gc0 = _gcEnd.Gc0 - _gcStart.Gc0,
            Gc1 = _gcEnd.Gc1 - _gcStart.Gc1,
            Gc2 = _gcEnd.Gc2 - _gcStart.Gc2,
        };
        _results.Add(r);

        Console.WriteLine(
            $"[Capture] {scene.Id,-24} {avg,6:F2} ms avg  {p95,6:F2} ms p95  " +
            $"{_drawCalls,5} draws  {_primitives,8} prims  " +
            $"{allocKb,6:F1} KB/frame  gc {r.Gc0}/{r.Gc1}/{r.Gc2} -> {Path.GetFileName(pngPath)}");
    }

    private void Finish()
    {
        // The sampler reports before the phase becomes Done and the metrics file is written.
        Sampler?.Report(25);
        _phase = Phase.Done;
        WriteMetrics();
    }

    private void WriteMetrics()
    {
        string path = Path.Combine(_opts.OutputDir, "metrics.json");
        var sb = new StringBuilder();
        // Invariant culture keeps a period as the decimal separator, so the JSON numbers parse
        // under any locale.
        var inv = CultureInfo.InvariantCulture;
        sb.AppendLine("{");
        sb.AppendLine($"  \"resolution\": \"{_opts.Width}x{_opts.Height}\",");
        sb.AppendLine($"  \"seed\": {_opts.Seed},");
        // These budget figures are fixed literals, written the same on every run regardless of the
        // options.
        sb.AppendLine("  \"budget\": { \"frameMs\": 6.9, \"drawCalls\": 400, \"note\": \"144fps headroom at 1080p\" },");
        sb.AppendLine("  \"scenes\": [");
        for (int i = 0; i < _results.Count; i++)
        {
            var r = _results[i];
            sb.Append("    {");
            sb.Append($"\"id\": \"{Escape(r.Id)}\", ");
            sb.Append($"\"description\": \"{Escape(r.Description)}\", ");
            sb.Append($"\"png\": \"{Escape(r.Png)}\", ");
            sb.Append($"\"avgFrameMs\": {r.AvgFrameMs.ToString("F3", inv)}, ");
            sb.Append($"\"p95FrameMs\": {r.P95FrameMs.ToString("F3", inv)}, ");
            sb.Append($"\"maxFrameMs\": {r.MaxFrameMs.ToString("F3", inv)}, ");
            sb.Append($"\"drawCalls\": {r.DrawCalls}, ");
            sb.Append($"\"primitives\": {r.Primitives}, ");
            sb.Append($"\"textures\": {r.Textures}, ");
            sb.Append($"\"sprites\": {r.Sprites}, ");
            sb.Append($"\"renderTargets\": {r.RenderTargets}, ");
            sb.Append($"\"allocKbPerFrame\": {r.AllocKbPerFrame.ToString("F1", inv)}, ");
            sb.Append($"\"gcCollections\": [{r.Gc0}, {r.Gc1}, {r.Gc2}], ");
            sb.Append($"\"sampleCount\": {r.SampleCount}");
            // Only the last scene object omits the trailing comma, which keeps the array valid
            // JSON.
            sb.AppendLine(i == _results.Count - 1 ? "}" : "},");
        }
        sb.AppendLine("  ]");
        sb.AppendLine("}");
        File.WriteAllText(path, sb.ToString());
        Console.WriteLine($"[Capture] Wrote {_results.Count} scene(s) + metrics to {Path.GetFullPath(_opts.OutputDir)}");
    }

    /// <summary>
    /// Backslashes are doubled before quotes are escaped, so the backslashes added for quotes are
    /// not doubled again; null becomes an empty string.
    /// </summary>
    private static string Escape(string s) =>
        (s ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"");

    /// <summary>
    /// Holds one row per scene whose shot was reported, in the order the shots were taken.
    /// </summary>
    private sealed class SceneMetrics
    {
        public string Id = "", Description = "", Png = "";
        public double AvgFrameMs, P95FrameMs, MaxFrameMs, AllocKbPerFrame;
        public long DrawCalls, Primitives, Textures, Sprites, RenderTargets;
        public int SampleCount, Gc0, Gc1, Gc2;
    }
}
