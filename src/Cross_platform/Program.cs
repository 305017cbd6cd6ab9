/*
 * Lets Velopack handle its startup hook first. Then either dumps one model and exits, or parses
 * capture and launch options from the same arguments, logs which mode applies, and runs Game1 with
 * both option sets.
 */
using System;
using Cross_platform.Game;
using Cross_platform.Game.App;
using Cross_platform.Game.Assets;
using Cross_platform.Game.Capture;
using Velopack;

namespace Cross_platform
{
    public static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            VelopackApp.Build().Run();

            // Diagnostic: `--dump-model <name>` hands the model name to ModelDump and exits
            // without launching the client.
            int mi = Array.IndexOf(args, "--dump-model");
            // A model name must follow the flag: for args {"--dump-model"}, mi is 0 and 1 < 1
            // fails, so a normal launch follows.
            if (mi >= 0 && mi + 1 < args.Length) { ModelDump.Run(args[mi + 1]); return; }

            var captureOptions = CaptureOptions.Parse(args);
            var launchOptions = LaunchOptions.Parse(args);
            if (captureOptions.Enabled)
            {
                Console.WriteLine(
                    $"[Capture] Offline capture run -> {captureOptions.OutputDir} " +
                    $"({captureOptions.Width}x{captureOptions.Height})");
            }
            else
            {
                Console.WriteLine($"[Game] mode: {launchOptions.Mode}");
            }
            // The using declaration disposes the game once Run returns.
            using var game = new Game1(launchOptions, captureOptions);
            game.Run();
        }
    }
}
