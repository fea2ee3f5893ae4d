/*
 * Tests that camera rows written by the CameraOracleUniversal mod carry the player's hand items.
 * One test runs whole scenes through the example's start with different hand contents. The other
 * steps a host by hand, swaps the inventory mid-run, then reads the final row.
 */
using System.Text.Json;
using Sons.Inventory;
using Sons.Items.Core;

namespace SybeTo.Tests;

public class SonsEquipmentTests
{
    [Theory]
    [InlineData(true, true, "{\"right\":{\"id\":380,\"name\":\"Modern Axe\"},\"left\":{\"id\":471,\"name\":\"Flashlight\"}}")]
    [InlineData(false, true, "{\"left\":{\"id\":471,\"name\":\"Flashlight\"}}")]
    [InlineData(false, false, null)]
    public void RowsCarryTheItemsInThePlayersHands(bool right, bool left, string equipment)
    {
        // sons_hands is null when both hands are empty; otherwise an empty hand is serialized as a
        // null side.
        var scene = new
        {
            name = "Forest",
            cameras = new[] { OracleRun.Camera("PlayerCam", "MainCamera") },
            sons_hands = right || left
                ? new { right = right ? new { id = 380, name = "Modern Axe" } : null, left = left ? new { id = 471, name = "Flashlight" } : null }
                : null,
        };
        var run = OracleRun.Start(scene, "S1", 122, "CameraOracleUniversal");

        List<JsonElement> rows = run.CameraRows();
        // The first 119 rows must lack an equipment property entirely; later rows must match the
        // case, and with empty hands it stays absent, read here as null.
        Assert.All(rows.Take(119), row => Assert.False(row.TryGetProperty("equipment", out _)));
        Assert.All(rows.Skip(119), row => Assert.Equal(equipment,
            row.TryGetProperty("equipment", out JsonElement e) ? e.GetRawText() : null));
    }

    [Fact]
    public void AfterTheInventoryIsRemade_RowsCarryTheNewInventorysItems()
    {
        var run = new OracleRun(new
        {
            name = "Forest",
            cameras = new[] { OracleRun.Camera("PlayerCam", "MainCamera") },
            sons_hands = new { right = new { id = 380, name = "Modern Axe" } },
        });
        Example.Host host = run.Host("CameraOracleUniversal");
        host.RunFrames(120);
        // A scene reload: the player's inventory is destroyed and made anew.
        UnityEngine.Object.Destroy(UnityEngine.Resources.FindObjectsOfTypeAll(typeof(PlayerInventory)).Single());
        // Only the left hand is set, so the final row must drop the axe and name the flashlight
        // alone.
        new PlayerInventory { LeftHandItem = new ItemInstance(471, new ItemData { Id = 471, Name = "Flashlight" }) };
        host.RunFrames(1);
        host.Quit();

        // Only the last row is checked, so earlier rows showing the axe do not fail the test.
        Assert.Equal("{\"left\":{\"id\":471,\"name\":\"Flashlight\"}}", run.CameraRows()[^1].GetProperty("equipment").GetRawText());
    }
}
