namespace Cross_platform.Game.Capture;

/// <summary>
/// Command-line switches for the screenshot suite.
/// </summary>
public sealed class CaptureOptions
{
    /// <summary>Directory screenshots and <c>metrics.json</c> are written to.</summary>
    public string OutputDir { get; private set; } = "captures";

    /// <summary>Backbuffer width in pixels.</summary>
    public int Width { get; private set; } = 1920;

    /// <summary>Backbuffer height in pixels.</summary>
    public int Height { get; private set; } = 1080;

    /// <summary>Seed for the capture run, recorded in <c>metrics.json</c>.</summary>
    public int Seed { get; private set; } = 20260823;

    /// <summary>Warm-up frames before the first scene.</summary>
    public int WarmupFrames { get; private set; } = 180;

    /// <summary>Frames allowed for a scene to reach a steady state after being staged.</summary>
    public int SettleFrames { get; private set; } = 24;

    /// <summary>Frames over which CPU and counter metrics are averaged.</summary>
    public int MetricFrames { get; private set; } = 30;

    /// <summary>Empty means "every scene"; otherwise only these ids run.</summary>
    public HashSet<string> OnlyScenes { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Hard ceiling on frames, so a wedged scene machine cannot hang the run.</summary>
    public int MaxFrames { get; private set; } = 20000;

    /// <summary>True when the process was asked to run the screenshot suite.</summary>
    public bool Enabled { get; private set; }

    public static CaptureOptions Parse(string[] args)
    {
        var o = new CaptureOptions();
        if (args == null) return o;

        for (int i = 0; i < args.Length; i++)
        {
            string a = args[i];
            // Next consumes the following argument by advancing i, so the outer loop skips it. At
            // the end of args it returns null, and TryParse then fails, keeping the default.
            string? Next() => i + 1 < args.Length ? args[++i] : null;

            // Unknown arguments fall through with no error, so the game's other switches can share
            // the same args.
            switch (a)
            {
                case "--capture":
                    o.Enabled = true;
                    // Optional operand: `--capture` alone defaults to "captures".
                    string? dir = i + 1 < args.Length && !args[i + 1].StartsWith("--") ? Next() : null;
                    if (!string.IsNullOrWhiteSpace(dir)) o.OutputDir = dir;
                    break;

                case "--width":
                    // Values that are invalid or out of range are ignored silently and the default
                    // stays. Width, height, metric frames and max frames must be above zero, while
                    // warm-up and settle may be zero.
                    if (int.TryParse(Next(), out int w) && w > 0) o.Width = w;
                    break;
                case "--height":
                    if (int.TryParse(Next(), out int h) && h > 0) o.Height = h;
                    break;
                case "--seed":
                    if (int.TryParse(Next(), out int s)) o.Seed = s;
                    break;
                case "--warmup":
                    if (int.TryParse(Next(), out int wu) && wu >= 0) o.WarmupFrames = wu;
                    break;
                case "--settle":
                    if (int.TryParse(Next(), out int se) && se >= 0) o.SettleFrames = se;
                    break;
                case "--metric-frames":
                    if (int.TryParse(Next(), out int mf) && mf > 0) o.MetricFrames = mf;
                    break;
                case "--max-frames":
                    if (int.TryParse(Next(), out int mx) && mx > 0) o.MaxFrames = mx;
                    break;
                case "--scenes":
                    string? list = Next();
                    // Repeated --scenes switches add to the set. Ids are trimmed, and matching
                    // ignores case because of the set's comparer.
                    if (!string.IsNullOrWhiteSpace(list))
                        foreach (string id in list.Split(',', StringSplitOptions.RemoveEmptyEntries))
                            o.OnlyScenes.Add(id.Trim());
                    break;
            }
        }
        return o;
    }

    /// <summary>True if this scene id should run under the current filter.</summary>
    public bool WantsScene(string id) => OnlyScenes.Count == 0 || OnlyScenes.Contains(id);
}
