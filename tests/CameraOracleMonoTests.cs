/*
 * Runs the Mono (typed API) camera oracle on small scenes and checks its dump. The dump has one
 * row per frame, taken from the render callback that the scene's pipeline fires (built-in
 * pre-cull, or SRP begin-camera-rendering), with matrices as flat arrays in row-major order. It
 * also checks which camera is followed and how its gameplay state and eligibility reason are
 * labelled.
 */
using System.Text.Json;

namespace SybeTo.Tests;

public class CameraOracleMonoTests
{
    [Theory]
    [InlineData(false, "unity_builtin_on_precull")]
    [InlineData(true, "unity_srp_begin_camera_rendering")]
    public void CaptureOn_WritesOneRenderTimeRowAFrameInRowMajorOrder(bool srp, string source)
    {
        var run = OracleRun.Start(new { name = "Forest", srp, cameras = new[] { OracleRun.Camera("PlayerCam", "MainCamera") } },
            "S1", 20, "CameraOracleMono");

        string dump = Assert.Single(run.Dumps);
        Assert.Equal("mono_typed", OracleRun.Rows(dump, "header")[0].GetProperty("build").GetString());
        List<JsonElement> rows = OracleRun.Rows(dump);
        // The render callback's row supersedes the LateUpdate fallback of its frame.
        Assert.Equal(Enumerable.Range(1, 20), rows.Select(r => r.GetProperty("frame").GetInt32()));
        Assert.All(rows, row => Assert.Equal(source, row.GetProperty("source").GetString()));
        // In row-major order, entry (row, 3) sits at row*4+3, so indices 3, 7 and 11 hold the
        // translation, which is PlayerCam's position (1, 2, 3).
        float[] c2w = rows[0].GetProperty("camera_to_world").EnumerateArray().Select(v => v.GetSingle()).ToArray();
        Assert.Equal(new[] { 1f, 2f, 3f }, new[] { c2w[3], c2w[7], c2w[11] });
        // Index 14 is row 3, column 2 of the projection: the -1 that sends -z into w.
        Assert.Equal(-1f, rows[0].GetProperty("projection")[14].GetSingle());
    }

    // cameras: name:tag:depth, comma-separated, in the order the world lists them.
    [Theory]
    [InlineData("Forest", "Spare::5,PlayerCam:MainCamera:0", "PlayerCam", "gameplay", "selected_primary_camera")]
    [InlineData("Forest", "UI Camera::9,Rig::2,Backup::1", "Rig", "unknown", "selected_camera_unknown_state")]
    [InlineData("Forest", "HUD Camera:MainCamera:0", "HUD Camera", "menu", "camera_ui_or_auxiliary")]
    [InlineData("MainMenu", "PlayerCam:MainCamera:0", "PlayerCam", "menu", "selected_camera_soft_scene_label")]
    public void SelectsTheGameplayCameraAndLabelsItsState(string sceneName, string cameras, string selected, string state, string reason)
    {
        // Each spec parses as name:tag:depth. For example, "Spare::5" becomes camera Spare with
        // tag "Untagged" and depth 5. The cases show a MainCamera-tagged camera chosen over a
        // deeper untagged one. Without a tagged camera, Rig at depth 2 is chosen over UI Camera at
        // 9.
        object[] specs = cameras.Split(',').Select(c => c.Split(':'))
            .Select(p => OracleRun.Camera(p[0], p[1] == "" ? "Untagged" : p[1], float.Parse(p[2]))).ToArray();
        var run = OracleRun.Start(new { name = sceneName, cameras = specs }, "S1", 3, "CameraOracleMono");

        Assert.All(run.CameraRows(), row =>
        {
            Assert.Equal(selected, row.GetProperty("name").GetString());
            Assert.Equal(state, row.GetProperty("gameplay_state").GetString());
            Assert.Equal(reason, row.GetProperty("camera_eligibility_reason_code").GetString());
        });
    }
}
