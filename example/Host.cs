/*
 * Drives loaded mods through frames of a game world built from a Scene. The constructor loads the
 * scene, creates its cameras, builds one InputActionAsset from its action maps, and adds a player
 * inventory when hands are given. It keeps each InputAction paired with its spec for per-frame
 * driving. After LoadMod, Start initializes the mods and RunFrames sets time and input for each
 * frame, then calls update, late update and the camera render callbacks; Quit ends the session.
 * Every mod callback goes through Each, so one mod's exception does not stop the others.
 */
using System.Reflection;
using MelonLoader;
using Sons.Inventory;
using Sons.Items.Core;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace SybeTo.Example;

/// <summary>
/// The host's part, as MelonLoader and the game play it: builds the world from a scene, loads the
/// mods by their MelonInfo, and steps frames through MelonLoader's callbacks and the render callbacks.
/// </summary>
public sealed class Host
{
    private readonly Scene _scene;
    private readonly TextWriter _log;
    private readonly List<MelonMod> _mods = new();
    private readonly List<(InputAction Action, ActionSpec Spec)> _actions = new();
    /// <summary>
    /// 1-based: the first RunFrames iteration is frame 1, and the scene's Held and LegacyButtons
    /// frame lists are matched against it.
    /// </summary>
    private int _frame;

    public Host(Scene scene, TextWriter log)
    {
        _scene = scene;
        _log = log;
        SceneManager.LoadScene(scene.Name);
        foreach (CameraSpec spec in scene.Cameras)
        {
            // Cameras are not stored here; RunFrames finds them again through Camera.allCameras.
            var cam = new Camera
            {
                name = spec.Name, tag = spec.Tag, depth = spec.Depth, fieldOfView = spec.Fov, aspect = spec.Aspect,
                nearClipPlane = spec.Near, farClipPlane = spec.Far, enabled = spec.Enabled,
                targetTexture = spec.Offscreen ? new RenderTexture() : null,
            };
            cam.transform.position = new Vector3(spec.Position[0], spec.Position[1], spec.Position[2]);
            cam.transform.rotation = new Quaternion(spec.Rotation[0], spec.Rotation[1], spec.Rotation[2], spec.Rotation[3]);
        }
        // When the scene has no action maps, no asset is created at all.
        if (scene.ActionMaps.Count > 0)
        {
            var asset = new InputActionAsset { name = scene.Name + "Input" };
            foreach (ActionMapSpec mapSpec in scene.ActionMaps)
            {
                InputActionMap map = asset.AddActionMap(mapSpec.Name);
                foreach (ActionSpec spec in mapSpec.Actions)
                {
                    InputAction action = map.AddAction(spec.Name);
                    action.enabled = spec.Enabled;
                    foreach (string path in spec.Bindings) action.AddBinding(path);
                    _actions.Add((action, spec));
                }
            }
        }
        // An absent hand spec gives a null item in that hand.
        if (scene.SonsHands != null)
            new PlayerInventory { RightHandItem = Item(scene.SonsHands.Right), LeftHandItem = Item(scene.SonsHands.Left) };
    }

    private static ItemInstance Item(ItemSpec spec) =>
        spec == null ? null : new ItemInstance(spec.Id, new ItemData { Id = spec.Id, Name = spec.Name, name = spec.Name });

    // As ReShade's capture add-on writes them for the game's process.
    public static void WriteCaptureFlags(string outDir, string sessionId)
    {
        Directory.CreateDirectory(outDir);
        File.WriteAllText(Path.Combine(outDir, "capture_active.flag"), DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString());
        File.WriteAllText(Path.Combine(outDir, "capture_session.flag"), sessionId + "|" + Environment.ProcessId);
    }

    /// <summary>Loads a mod by assembly file or name; MelonLoader starts the type its MelonInfo names.</summary>
    public void LoadMod(string fileOrName)
    {
        // An existing path is loaded as a file; anything else is treated as an assembly name.
        Assembly assembly = File.Exists(fileOrName)
            ? Assembly.LoadFrom(Path.GetFullPath(fileOrName))
            : Assembly.Load(fileOrName);
        MelonInfoAttribute info = assembly.GetCustomAttribute<MelonInfoAttribute>()
            ?? throw new InvalidOperationException(fileOrName + " has no MelonInfo: not a MelonLoader mod");
        // A mod passes if any MelonGame is unrestricted (developer and name both null) or names
        // exactly the scene's Developer and Game. A mod with no MelonGame attribute fails, because
        // Any over nothing is false.
        if (!assembly.GetCustomAttributes<MelonGameAttribute>().Any(g => g.Developer == null && g.Name == null ||
                g.Developer == _scene.Developer && g.Name == _scene.Game))
            throw new InvalidOperationException(info.Name + " is not marked for this game (MelonGame)");
        var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
        mod.LoggerInstance = new MelonLogger.Instance(info.Name, _log);
        _mods.Add(mod);
        _log.WriteLine($"[MelonLoader] {info.Name} v{info.Version} by {info.Author} loaded");
    }

    /// <summary>
    /// Run after every LoadMod; a mod loaded later never gets OnInitializeMelon.
    /// </summary>
    public void Start() => Each(mod => mod.OnInitializeMelon());

    public void RunFrames(int count)
    {
        for (int i = 0; i < count; i++)
        {
            _frame++;
            // Time runs at a fixed 60 frames per second, so frame 90 reads 1.5 seconds.
            Time.frameCount = _frame;
            Time.realtimeSinceStartup = _frame / 60f;
            // A button is held only on its listed frames: {"Jump":[3,4]} holds Jump on frames 3
            // and 4.
            Input.SetHeldButtons(_scene.LegacyButtons.Where(b => b.Value.Contains(_frame)).Select(b => b.Key));
            foreach ((InputAction action, ActionSpec spec) in _actions)
                action.SetValue(spec.Held.Contains(_frame) ? (object)spec.Value : null);
            // Input is set before OnUpdate, so mods see this frame's state in both update and late
            // update.
            Each(mod => mod.OnUpdate());
            Each(mod => mod.OnLateUpdate());
            // Offscreen cameras are skipped, and the rest run lowest depth first; Srp selects the
            // render-pipeline callback over onPreCull.
            foreach (Camera cam in Camera.allCameras.Where(c => c.targetTexture == null).OrderBy(c => c.depth))
            {
                if (_scene.Srp) RenderPipelineManager.BeginCameraRendering(cam);
                else Camera.onPreCull?.Invoke(cam);
            }
        }
    }

    /// <summary>OnApplicationQuit for every mod, then the world is torn down.</summary>
    public void Quit()
    {
        // Mods quit before the world is destroyed, so their quit handlers still find its objects.
        Each(mod => mod.OnApplicationQuit());
        foreach (UnityEngine.Object obj in Resources.FindObjectsOfTypeAll(typeof(UnityEngine.Object)))
            UnityEngine.Object.Destroy(obj);
    }

    // MelonLoader logs a callback's exception and goes on with the next mod.
    private void Each(Action<MelonMod> callback)
    {
        // Mods run in load order.
        foreach (MelonMod mod in _mods)
        {
            try { callback(mod); }
            catch (Exception error) { mod.LoggerInstance.Warning("callback failed: " + error); }
        }
    }
}
