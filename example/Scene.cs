/*
 * Describes one run as JSON: the game's identity, cameras, input action maps, legacy buttons and
 * the items in the player's hands. Load deserializes it into Scene and the spec classes. Every
 * property has a default or may be omitted, property names map to snake_case keys, comments are
 * allowed, and unknown keys are rejected.
 */
using System.Text.Json;

namespace SybeTo.Example;

/// <summary>A JSON scene: what the game's world holds and what the player does, frame by frame.</summary>
public sealed class Scene
{
    /// <summary>
    /// Host also uses it to name the input asset, e.g. "GameInput".
    /// </summary>
    public string Name { get; set; } = "Game";
    public string Developer { get; set; } // the game's developer and title, that a mod's MelonGame may name
    public string Game { get; set; }
    /// <summary>
    /// Chooses which render callback Host invokes for each camera.
    /// </summary>
    public bool Srp { get; set; }
    public List<CameraSpec> Cameras { get; set; } = new();
    public List<ActionMapSpec> ActionMaps { get; set; } = new();
    /// <summary>
    /// Maps a legacy button name to the frames on which it is held.
    /// </summary>
    public Dictionary<string, int[]> LegacyButtons { get; set; } = new();
    /// <summary>
    /// Null means Host creates no player inventory.
    /// </summary>
    public HandsSpec SonsHands { get; set; }

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
        ReadCommentHandling = JsonCommentHandling.Skip,
    };

    public static Scene Load(string path) =>
        JsonSerializer.Deserialize<Scene>(File.ReadAllText(path), Json) ?? throw new JsonException(path + " holds no scene");
}

public sealed class CameraSpec
{
    public string Name { get; set; } = "Camera";
    public string Tag { get; set; } = "Untagged";
    public float Depth { get; set; }
    public float Fov { get; set; } = 60f;
    public float Aspect { get; set; } = 16f / 9f;
    public float Near { get; set; } = 0.3f;
    public float Far { get; set; } = 1000f;
    /// <summary>
    /// Host indexes these directly, so Position needs at least 3 elements and Rotation 4; the
    /// default rotation is the identity.
    /// </summary>
    public float[] Position { get; set; } = { 0f, 0f, 0f };
    public float[] Rotation { get; set; } = { 0f, 0f, 0f, 1f }; // quaternion x, y, z, w
    public bool Enabled { get; set; } = true;
    public bool Offscreen { get; set; }
}

public sealed class ActionMapSpec
{
    public string Name { get; set; } = "";
    public List<ActionSpec> Actions { get; set; } = new();
}

public sealed class ActionSpec
{
    public string Name { get; set; } = "";
    public string[] Bindings { get; set; } = Array.Empty<string>();
    public int[] Held { get; set; } = Array.Empty<int>(); // frames on which it is held
    /// <summary>
    /// Written to the action on its Held frames; with the default of 1, it passes the harvester's
    /// deadzone.
    /// </summary>
    public float Value { get; set; } = 1f;
    public bool Enabled { get; set; } = true;
}

public sealed class HandsSpec
{
    public ItemSpec Right { get; set; }
    public ItemSpec Left { get; set; }
}

public sealed class ItemSpec
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
}
