/*
 * Checks the reflection-based camera oracle's dump. It verifies the header's build and session id,
 * and one row per frame with pose, vertical FOV and matrices in raw column-major order. It also
 * checks that the dump follows the MainCamera-tagged camera when there is one and otherwise the
 * first camera listed.
 */
using System.Text.Json;

namespace SybeTo.Tests;

public class CameraOracleUniversalTests
{
    private static float[] Floats(JsonElement row, string key) =>
        row.GetProperty(key).EnumerateArray().Select(v => v.GetSingle()).ToArray();

    [Fact]
    public void CaptureOn_WritesHeaderAndOneRowAFrameOfTheMainCamera()
    {
        var run = OracleRun.Start(OracleRun.Scene(
            OracleRun.Camera("Overlay", depth: 5, position: new[] { 9f, 9f, 9f }),
            OracleRun.Camera("PlayerCam", "MainCamera")), "S1", 30, "CameraOracleUniversal");

        string dump = Assert.Single(run.Dumps);
        JsonElement header = OracleRun.Rows(dump, "header")[0];
        Assert.Equal("universal_reflection", header.GetProperty("build").GetString());
        Assert.Equal("S1", header.GetProperty("capture_session_id").GetString());
        List<JsonElement> rows = OracleRun.Rows(dump);
        Assert.Equal(Enumerable.Range(1, 30), rows.Select(r => r.GetProperty("frame").GetInt32()));
        JsonElement row = rows[0];
        Assert.True(row.GetProperty("is_main").GetBoolean());
        Assert.Equal(70f, row.GetProperty("fov_v_deg").GetSingle());
        Assert.Equal(new[] { 1f, 2f, 3f }, Floats(row, "pos"));
        // (0, 0.7071, 0, 0.7071) is the unit quaternion for a 90-degree turn about Y.
        Assert.Equal(new[] { 0f, 0.70710677f, 0f, 0.70710677f }, Floats(row, "rot_xyzw"));
        // Raw column-major: the translation is elements 12..14, the projection's -1 is m32 at 11.
        Assert.Equal(new[] { 1f, 2f, 3f }, Floats(row, "camera_to_world")[12..15]);
        Assert.Equal(-1f, Floats(row, "projection")[11]);
        float[] w2c = Floats(row, "world_to_camera"), c2w = Floats(row, "camera_to_world");
        // This multiplies the two column-major matrices and requires the identity to 4 decimal
        // places. That proves world_to_camera is the inverse of camera_to_world, Z flip included.
        for (int r = 0; r < 4; r++)
            for (int c = 0; c < 4; c++)
                Assert.Equal(r == c ? 1f : 0f, Enumerable.Range(0, 4).Sum(k => w2c[r + 4 * k] * c2w[k + 4 * c]), 4);
        Assert.Contains("SELF-CHECK PASSED", run.Log.ToString());
    }

    [Fact]
    public void WithoutAMainCamera_FollowsTheFirstListedCamera()
    {
        // First has depth 0 and Second has depth 9, yet every row follows First at (4, 5, 6).
        var run = OracleRun.Start(OracleRun.Scene(
            OracleRun.Camera("First", depth: 0, position: new[] { 4f, 5f, 6f }),
            OracleRun.Camera("Second", depth: 9)), "S1", 3, "CameraOracleUniversal");

        Assert.All(run.CameraRows(), row =>
        {
            Assert.False(row.GetProperty("is_main").GetBoolean());
            Assert.Equal(new[] { 4f, 5f, 6f }, Floats(row, "pos"));
        });
    }
}
