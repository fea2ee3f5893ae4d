/*
 * Tests the keybind oracle's control-path parser and the file it writes. Keyboard paths keep their
 * key segment, mouse buttons map to Mouse0 to Mouse2, and every other path gives null. A full run
 * writes one NDJSON line listing gameplay keyboard-and-mouse bindings sorted by key.
 */
namespace SybeTo.Tests;

public class KeybindOracleTests
{
    [Theory]
    [InlineData("<Keyboard>/e", "e")]
    [InlineData("<Keyboard>/leftCtrl/extra", "leftCtrl")]
    [InlineData("<Mouse>/leftButton", "Mouse0")]
    [InlineData("<Mouse>/rightButton", "Mouse1")]
    [InlineData("<Mouse>/middleButton", "Mouse2")]
    [InlineData("<Mouse>/scroll/y", null)]
    [InlineData("<Gamepad>/buttonSouth", null)]
    [InlineData("space", null)]
    [InlineData("", null)]
    public void KeyFromControlPath_NormalisesKeyboardAndMouseButtons(string path, string key)
    {
        Assert.Equal(key, KeybindOracleUniversal.KeyFromControlPath(path));
    }

    /// <summary>
    /// Against the expected file: the gamepad and &lt;Mouse&gt;/delta bindings are dropped, UI's
    /// Submit is left out, and both actions bound to "e" are kept. Order is ordinal by key, so
    /// "Mouse0" precedes "e". Ties follow action name, so Interact comes before PickUp.
    /// </summary>
    private static readonly object Bindings = new
    {
        name = "Forest",
        cameras = new[] { OracleRun.Camera("PlayerCam", "MainCamera") },
        action_maps = new object[]
        {
            new { name = "Player", actions = new object[]
            {
                new { name = "Jump", bindings = new[] { "<Keyboard>/space", "<Gamepad>/buttonSouth" } },
                new { name = "Interact", bindings = new[] { "<Keyboard>/e" } },
                new { name = "Fire", bindings = new[] { "<Mouse>/leftButton", "<Mouse>/delta" } },
                new { name = "PickUp", bindings = new[] { "<Keyboard>/e" } },
            } },
            new { name = "Equipment", actions = new object[] { new { name = "Wield", bindings = new[] { "<Keyboard>/q" } } } },
            new { name = "UI", actions = new object[] { new { name = "Submit", bindings = new[] { "<Keyboard>/enter" } } } },
        },
    };

    [Fact]
    public void AfterCaptureWarmsUp_WritesTheGameplayKbmBindingsSortedByKey()
    {
        var run = OracleRun.Start(Bindings, "S1", 125, "KeybindOracleUniversal");

        // The whole file is one JSON object followed by a newline.
        Assert.Equal("{\"schema\":\"sybeto.keybind_oracle.v1\",\"engine\":\"unity\",\"device\":\"kbm\",\"bindings\":[" +
            "{\"key\":\"Mouse0\",\"action\":\"Fire\"},{\"key\":\"e\",\"action\":\"Interact\"}," +
            "{\"key\":\"e\",\"action\":\"PickUp\"},{\"key\":\"q\",\"action\":\"Wield\"},{\"key\":\"space\",\"action\":\"Jump\"}]}\n",
            File.ReadAllText(Path.Combine(run.Dir, "keybind_oracle.ndjson")));
    }

    [Theory]
    [InlineData(true, "Input System present but no clean gameplay kbm bindings enumerated; nothing written.")]
    [InlineData(false, "idle; waiting for capture_active.flag")]
    public void WritesNothingWithoutAnAssetOrWithoutCapture(bool capture, string logged)
    {
        // The cases are crossed: with capture on, the scene has a camera but no action maps. With
        // capture off, the full Bindings scene runs under a null session.
        var run = OracleRun.Start(capture ? OracleRun.Scene(OracleRun.Camera("PlayerCam")) : Bindings,
            capture ? "S1" : null, 125, "KeybindOracleUniversal");

        Assert.False(File.Exists(Path.Combine(run.Dir, "keybind_oracle.ndjson")));
        Assert.Contains(logged, run.Log.ToString());
    }
}
