/*
 * The test assembly declares itself a mod, SonsOnlyMod, marked by MelonInfo and by MelonGame for
 * one developer and game. Passing its own path to Program.Run makes the example host load it
 * against a scene naming a game, and the host either loads it or refuses it.
 */
using MelonLoader;
using SybeTo.Example;

[assembly: MelonInfo(typeof(SybeTo.Tests.SonsOnlyMod), "SonsOnlyMod", "1.0.0", "SybeTo")]
[assembly: MelonGame("Endnight", "Sons Of The Forest")]

namespace SybeTo.Tests;

/// <summary>A mod marked for one game only.</summary>
public sealed class SonsOnlyMod : MelonMod { }

public class HostTests
{
    [Theory]
    [InlineData("Sons Of The Forest", 0)]
    [InlineData("The Forest", 1)]
    public void LoadsAModMarkedForThisGameAndRefusesOneForAnother(string game, int exitCode)
    {
        // With developer Endnight, only the game name differs between the cases: a match exits 0
        // and logs the load line, and "The Forest" exits 1 and logs the refusal.
        var run = new OracleRun(new { name = "Forest", developer = "Endnight", game });

        Assert.Equal(exitCode, Program.Run(new[] { "--scene", run.ScenePath, "--frames", "1", typeof(SonsOnlyMod).Assembly.Location }, run.Log));
        Assert.Contains(exitCode == 0 ? "SonsOnlyMod v1.0.0 by SybeTo loaded" : "SonsOnlyMod is not marked for this game", run.Log.ToString());
    }
}
