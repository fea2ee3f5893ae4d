/*
 * Parses the command line, then builds a Host from the scene file, optionally writes capture
 * flags, loads each mod, starts them, runs the frames and quits. Returns 0 on success; 1 for I/O,
 * JSON, invalid-operation or bad-image errors; and 2 for usage errors.
 */
using MelonLoader.Utils;

namespace SybeTo.Example;

/// <summary>
/// The start: runs the mods as MelonLoader would in a Unity game whose world is a JSON scene.
/// example --scene FILE [--out DIR] [--capture SESSION] [--frames N] MOD...
/// </summary>
public static class Program
{
    public static int Main(string[] args) => Run(args, Console.Out);

    public static int Run(string[] args, TextWriter log)
    {
        string scenePath = null, outDir = null, session = null;
        int frames = 150;
        var mods = new List<string>();
        for (int i = 0; i < args.Length; i++)
        {
            // An option given as the last argument has no value, falls to default and is reported
            // as a bad option.
            bool hasValue = i + 1 < args.Length;
            switch (args[i])
            {
                case "--scene" when hasValue: scenePath = args[++i]; break;
                case "--out" when hasValue: outDir = args[++i]; break;
                case "--capture" when hasValue: session = args[++i]; break;
                // If the count does not parse, the case fails and default reports --frames as a
                // bad option, so the 0 TryParse leaves in frames is never used.
                case "--frames" when hasValue && int.TryParse(args[i + 1], out frames): i++; break;
                default:
                    // Any argument not starting with -- is a mod, so mods and options can be
                    // interleaved.
                    if (args[i].StartsWith("--")) return Usage(log, "bad option " + args[i]);
                    mods.Add(args[i]);
                    break;
            }
        }
        if (scenePath == null || mods.Count == 0) return Usage(log, "a scene and at least one mod are needed");

        // Exporting --out sets SYBETO_ORACLE_DIR for the whole process. Without --out, an existing
        // value of that variable is used, otherwise a sybeto folder under MelonLoader's UserData.
        if (outDir != null) Environment.SetEnvironmentVariable("SYBETO_ORACLE_DIR", outDir);
        outDir ??= Environment.GetEnvironmentVariable("SYBETO_ORACLE_DIR") ?? Path.Combine(MelonEnvironment.UserDataDirectory, "sybeto");
        try
        {
            // The scene loads before the flags are written, so an unreadable scene fails before
            // anything is written to outDir.
            var host = new Host(Scene.Load(scenePath), log);
            if (session != null) Host.WriteCaptureFlags(outDir, session);
            foreach (string mod in mods) host.LoadMod(mod);
            host.Start();
            host.RunFrames(frames);
            host.Quit();
            return 0;
        }
        catch (Exception error) when (error is IOException or System.Text.Json.JsonException or InvalidOperationException or BadImageFormatException)
        {
            log.WriteLine("error: " + error.Message);
            return 1;
        }
    }

    private static int Usage(TextWriter log, string problem)
    {
        log.WriteLine("error: " + problem);
        log.WriteLine("usage: example --scene FILE [--out DIR] [--capture SESSION] [--frames N] MOD...");
        return 2;
    }
}
