/*
 * Controls capture through two flag files in the run directory. capture_active.flag holds a Unix
 * time in seconds, and capture_session.flag holds "session|pid". The tests check that a mod writes
 * no dump when the flags are absent, stale, for another process or malformed. They also check that
 * switching sessions opens a second dump, that deleting the active flag closes the open dump, and
 * that quitting flushes every queued row into a closed file.
 */
using SybeTo.Example;

namespace SybeTo.Tests;

public class CaptureGatingTests
{
    private static readonly object PlayerScene = OracleRun.Scene(OracleRun.Camera("PlayerCam", "MainCamera"));

    [Theory]
    [InlineData("CameraOracleUniversal", "off")]
    [InlineData("CameraOracleUniversal", "stale")]
    [InlineData("CameraOracleUniversal", "other pid")]
    [InlineData("CameraOracleUniversal", "malformed")]
    [InlineData("CameraOracleMono", "stale")]
    [InlineData("CameraOracleMono", "other pid")]
    [InlineData("CameraOracleMono", "malformed")]
    public void StaysIdleUnlessCaptureIsFreshAndForThisProcess(string mod, string flags)
    {
        var run = new OracleRun(PlayerScene);
        string active = Path.Combine(run.Dir, "capture_active.flag");
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // "off" writes no flags. "other pid" names this process's id plus one, and "malformed"
        // drops the "|pid" part.
        if (flags != "off")
        {
            File.WriteAllText(active, (flags == "stale" ? now - 100 : now).ToString());
            File.WriteAllText(Path.Combine(run.Dir, "capture_session.flag"),
                flags == "other pid" ? "S1|" + (Environment.ProcessId + 1) : flags == "malformed" ? "S1" : "S1|" + Environment.ProcessId);
        }
        // For "stale", both the stored time and the file's write time are set 100 seconds back.
        if (flags == "stale") File.SetLastWriteTimeUtc(active, DateTime.UtcNow.AddSeconds(-100));

        // An idle run still exits with 0.
        Assert.Equal(0, Program.Run(new[] { "--scene", run.ScenePath, "--out", run.Dir, "--frames", "5", mod }, run.Log));

        Assert.Empty(run.Dumps);
    }

    [Theory]
    [InlineData("CameraOracleUniversal")]
    [InlineData("CameraOracleMono")]
    public void ANewSessionStartsANewDumpAndAGoneFlagClosesIt(string mod)
    {
        var run = new OracleRun(PlayerScene);
        Host host = run.Host(mod, "A");
        host.RunFrames(3);
        Host.WriteCaptureFlags(run.Dir, "B");
        Thread.Sleep(1100);
        host.RunFrames(3);
        File.Delete(Path.Combine(run.Dir, "capture_active.flag"));
        Thread.Sleep(1100);
        host.RunFrames(3);
        Thread.Sleep(200);

        Assert.Equal(2, run.Dumps.Length);
        // An open with FileShare.None succeeds only when no other handle holds the file, so this
        // shows the second dump was closed before Quit.
        using (File.Open(run.Dumps[1], FileMode.Open, FileAccess.Read, FileShare.None)) { } // closed
        host.Quit();
        Assert.Equal(new[] { "A", "B" }, run.Dumps.Select(d => OracleRun.Rows(d, "header")[0].GetProperty("capture_session_id").GetString()));
        Assert.Equal(new[] { 1, 2, 3 }, OracleRun.Rows(run.Dumps[0]).Select(r => r.GetProperty("frame").GetInt32()));
        // Frame numbers run on across dumps: 1 to 3 go to A and 4 to 6 to B, while 7 to 9, run
        // after the flag was deleted, appear in neither.
        Assert.Equal(new[] { 4, 5, 6 }, OracleRun.Rows(run.Dumps[1]).Select(r => r.GetProperty("frame").GetInt32()));
    }

    [Theory]
    [InlineData("CameraOracleUniversal")]
    [InlineData("CameraOracleMono")]
    public void Quit_DrainsTheQueueIntoTheDumpAndClosesIt(string mod)
    {
        var run = OracleRun.Start(PlayerScene, "S1", 2000, mod);

        string dump = Assert.Single(run.Dumps);
        using (File.Open(dump, FileMode.Open, FileAccess.Read, FileShare.None)) { }
        // All 2000 rows must be in the file, and the exclusive open above shows the writer has
        // released it.
        Assert.Equal(2000, OracleRun.Rows(dump).Count);
    }
}
