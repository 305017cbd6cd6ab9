using System.Diagnostics;
using System.Text;

namespace Cross_platform.Tests;

/// <summary>
/// The built game (copied beside the tests) run as its own process, as a player or a script runs
/// it, on the test run's X display, with a data folder of its own unless one is given.
/// </summary>
internal sealed class GameRun : IDisposable
{
    private readonly Process _process;
    private readonly StringBuilder _output = new();

    public string DataHome { get; }

    public GameRun(IEnumerable<string> args, string? dataHome = null, IDictionary<string, string>? env = null)
    {
        DataHome = dataHome ?? Directory.CreateTempSubdirectory("wv-run-").FullName;
        var psi = new ProcessStartInfo("dotnet")
        {
            WorkingDirectory = AppContext.BaseDirectory,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "WeatherVeins.dll"));
        foreach (var a in args) psi.ArgumentList.Add(a);
        psi.Environment["XDG_DATA_HOME"] = DataHome;
        foreach (var (k, v) in env ?? new Dictionary<string, string>()) psi.Environment[k] = v;
        _process = Process.Start(psi)!;
        _process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.ErrorDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
    }

    /// <summary>What the game printed so far.</summary>
    public string Output { get { lock (_output) return _output.ToString(); } }

    /// <summary>Waits until the output holds <paramref name="text"/>; false when the time runs out or the game ends first.</summary>
    public bool WaitFor(string text, int seconds)
    {
        var sw = Stopwatch.StartNew();
        while (sw.Elapsed.TotalSeconds < seconds)
        {
            if (Output.Contains(text)) return true;
            if (_process.HasExited) return Output.Contains(text);
            Thread.Sleep(100);
        }
        return false;
    }

    /// <summary>Waits for the game to exit and gives its exit code; kills it and throws when it outlasts <paramref name="seconds"/>.</summary>
    public int Exit(int seconds)
    {
        if (!_process.WaitForExit(seconds * 1000))
        {
            _process.Kill(true);
            throw new TimeoutException($"the game did not exit in {seconds} s:\n{Output}");
        }
        _process.WaitForExit();
        return _process.ExitCode;
    }

    /// <summary>Runs the game to its end and gives its exit code and output.</summary>
    public static (int Exit, string Output) Run(IEnumerable<string> args, int seconds, IDictionary<string, string>? env = null)
    {
        using var run = new GameRun(args, env: env);
        int code = run.Exit(seconds);
        return (code, run.Output);
    }

    public void Dispose()
    {
        if (!_process.HasExited) _process.Kill(true);
        _process.Dispose();
    }
}
