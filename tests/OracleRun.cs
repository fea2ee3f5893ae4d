using System.Text.Json;
using SybeTo.Example;

// The mods and the stand-in world are process-wide, as in a game: one run at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SybeTo.Tests;

/// <summary>A scene in a fresh out dir, run through the example's own start.</summary>
internal sealed class OracleRun
{
    public readonly string Dir = Directory.CreateTempSubdirectory("sybeto_").FullName;
    public readonly StringWriter Log = new();

    public OracleRun(object scene) => File.WriteAllText(ScenePath, JsonSerializer.Serialize(scene));

    public string ScenePath => Path.Combine(Dir, "scene.json");

    public static OracleRun Start(object scene, string session, int frames, string mod)
    {
        var run = new OracleRun(scene);
        var args = new List<string> { "--scene", run.ScenePath, "--out", run.Dir, "--frames", frames.ToString(), mod };
        if (session != null) args.InsertRange(0, new[] { "--capture", session });
        Assert.Equal(0, Program.Run(args.ToArray(), run.Log));
        return run;
    }

    /// <summary>The example's own host with capture on and the mod started; the test steps the frames.</summary>
    public Host Host(string mod, string session = "S1")
    {
        Environment.SetEnvironmentVariable("SYBETO_ORACLE_DIR", Dir);
        var host = new Host(Example.Scene.Load(ScenePath), Log);
        Example.Host.WriteCaptureFlags(Dir, session);
        host.LoadMod(mod);
        host.Start();
        return host;
    }

    public string[] Dumps => Directory.GetFiles(Dir, "camera_oracle_*.ndjson").Order().ToArray();

    public List<JsonElement> CameraRows() => Rows(Assert.Single(Dumps));

    public static List<JsonElement> Rows(string dump, string type = "camera") =>
        File.ReadAllLines(dump).Select(line => JsonDocument.Parse(line).RootElement)
            .Where(row => row.GetProperty("type").GetString() == type).ToList();

    public static object Camera(string name, string tag = "Untagged", float depth = 0, float[] position = null, bool offscreen = false) =>
        new { name, tag, depth, fov = 70, aspect = 1.5, near = 0.5, far = 500, position = position ?? new[] { 1f, 2f, 3f },
              rotation = new[] { 0f, 0.70710677f, 0f, 0.70710677f }, offscreen };

    public static object Scene(params object[] cameras) => new { name = "Forest", cameras };
}
