/*
 * Runs the game with the quickplay argument, then checks its captured output and the data folder
 * for entry into the world and a characters file.
 */
using Xunit;

namespace Cross_platform.Tests;

public class StartTests
{
    [Fact]
    public void QuickPlay_StartsTheLocalServerAndEntersTheWorld()
    {
        using var game = new GameRun(["--quickplay"]);
        // Passing the output as the message shows the whole log whenever an assertion fails.
        Assert.True(game.WaitFor("entered verdant_vale", 120), game.Output);
        Assert.Contains("[Game] mode: QuickPlay", game.Output);
        Assert.True(File.Exists(Path.Combine(game.DataHome, "WeatherVeins", "local-server", "characters.json")), game.Output);
    }
}
