/*
 * Tests the input lanes of the two camera oracle mods. Each scene either declares action maps
 * whose actions are held on chosen frames or declares legacy buttons held on chosen frames.
 * OracleRun plays the scene through the named mod, and ActionsByFrame turns each camera row that
 * carries actions into a "name/type/value" string keyed by frame. The tests compare that map with
 * an expected one and check the log for the line announcing which lane armed.
 */
using System.Text.Json;
using UnityEngine.InputSystem;

namespace SybeTo.Tests;

// The lanes arm on the 120th captured frame; both oracles carry them.
public class ActionLaneTests
{
    private static readonly object PlayerCam = OracleRun.Camera("PlayerCam", "MainCamera");

    /// <summary>
    /// Rows without an "actions" property are left out, so a frame with nothing carried has no key.
    /// Several actions in one row are joined with ";" in row order. For example, a frame-122 row
    /// holding Throttle at 0.5 becomes [122] = "Throttle/BUTTON_HOLD/0.5". ToDictionary throws on a
    /// repeated frame, so two rows for one frame fail the test.
    /// </summary>
    private static Dictionary<int, string> ActionsByFrame(OracleRun run) =>
        run.CameraRows().Where(row => row.TryGetProperty("actions", out _)).ToDictionary(
            row => row.GetProperty("frame").GetInt32(),
            row => string.Join(";", row.GetProperty("actions").EnumerateArray().Select(a =>
                $"{a.GetProperty("name").GetString()}/{a.GetProperty("type").GetString()}/{a.GetProperty("value").GetSingle()}")));

    [Theory]
    [InlineData("CameraOracleUniversal", "il2cpp")]
    [InlineData("CameraOracleMono", "mono")]
    public void InputSystemLane_CarriesHeldGameplayActionsOnTheirFramesOnly(string mod, string backend)
    {
        // Against the expected map below: Sprint is disabled and never appears. Creep's 0.1 leaves
        // frame 124 with Wield alone. Look, held on all four frames, appears on none. UI's Submit
        // at 122 is not carried.
        var scene = new
        {
            name = "Forest",
            cameras = new[] { PlayerCam },
            action_maps = new object[]
            {
                new { name = "Player", actions = new object[]
                {
                    new { name = "Jump", bindings = new[] { "<Keyboard>/space" }, held = new[] { 121, 123 } },
                    new { name = "Throttle", held = new[] { 122 }, value = 0.5f },
                    new { name = "Creep", held = new[] { 124 }, value = 0.1f }, // under the deadzone
                    new { name = "Sprint", held = new[] { 121 }, enabled = false },
                    new { name = "Look", held = new[] { 121, 122, 123, 124 } },
                } },
                new { name = "Equipment", actions = new object[] { new { name = "Wield", held = new[] { 124 } } } },
                new { name = "UI", actions = new object[] { new { name = "Submit", held = new[] { 122 } } } },
            },
        };
        // Running 125 frames puts every held frame, 121 to 124, after arming. Frame 125 holds
        // nothing, so it has no key.
        var run = OracleRun.Start(scene, "S1", 125, mod);

        Assert.Equal(new Dictionary<int, string>
        {
            [121] = "Jump/BUTTON_HOLD/1", [122] = "Throttle/BUTTON_HOLD/0.5", [123] = "Jump/BUTTON_HOLD/1", [124] = "Wield/BUTTON_HOLD/1",
        }, ActionsByFrame(run));
        Assert.Contains($"({backend}) lane=input_system armed (5 gameplay actions)", run.Log.ToString());
    }

    [Theory]
    [InlineData("CameraOracleUniversal")]
    [InlineData("CameraOracleMono")]
    public void InputSystemLane_CarriesAHeldVectorActionWhoseFirstAxisIsZero(string mod)
    {
        // The run is built directly rather than through Start, so an action can be added to the
        // live asset before any frame runs.
        var run = new OracleRun(new { name = "Forest", cameras = new[] { PlayerCam }, action_maps = new[] { new { name = "Player" } } });
        Example.Host host = run.Host(mod);
        // Last() takes the most recently created asset, because the stub's live list appends in
        // creation order and may still hold assets from other tests.
        var asset = (InputActionAsset)UnityEngine.Resources.FindObjectsOfTypeAll(typeof(InputActionAsset)).Last();
        // Moving straight forward: the device holds a vector whose x is 0.
        asset.actionMaps[0].AddAction("Move").SetValue(new UnityEngine.Vector3(0f, 0f, 1f));
        host.RunFrames(120);
        host.Quit();

        // Although Move is held from frame 1, only frame 120 appears. Its value is carried as 1
        // even though the vector's x component is 0.
        Assert.Equal(new Dictionary<int, string> { [120] = "Move/BUTTON_HOLD/1" }, ActionsByFrame(run));
    }

    [Theory]
    [InlineData("CameraOracleUniversal", "il2cpp")]
    [InlineData("CameraOracleMono", "mono")]
    public void LegacyLane_WhenTheWorldHasNoInputAction(string mod, string backend)
    {
        var scene = new
        {
            name = "Forest",
            cameras = new[] { PlayerCam },
            legacy_buttons = new Dictionary<string, int[]> { ["Fire1"] = new[] { 121 }, ["Cancel"] = new[] { 122 } },
        };
        // Cancel, held on frame 122, is not carried; only Fire1 appears, on frame 121.
        var run = OracleRun.Start(scene, "S1", 123, mod);

        Assert.Equal(new Dictionary<int, string> { [121] = "Fire1/BUTTON_HOLD/1" }, ActionsByFrame(run));
        Assert.Contains($"({backend}) lane=legacy_inputmanager armed", run.Log.ToString());
    }

    [Fact]
    public void BeforeAnyLaneArms_RowsHaveNoActions()
    {
        var scene = new
        {
            name = "Forest",
            cameras = new[] { PlayerCam },
            legacy_buttons = new Dictionary<string, int[]> { ["Jump"] = Enumerable.Range(1, 119).ToArray() },
        };
        // Running 119 frames ends before arming, so Jump, held on every frame, never reaches a row
        // and no "lane=" line is logged.
        var run = OracleRun.Start(scene, "S1", 119, "CameraOracleUniversal");

        Assert.Empty(ActionsByFrame(run));
        Assert.DoesNotContain("lane=", run.Log.ToString());
    }
}
