using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using MelonLoader;
using MelonLoader.Utils;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using static SybeTo.Il2CppInvoke;

[assembly: MelonInfo(typeof(SybeTo.KeybindOracleUniversal), "KeybindOracleUniversal", "3.0.0", "SybeTo")]
[assembly: MelonGame(null, null)]

namespace SybeTo
{
    public partial class KeybindOracleUniversal : MelonMod
    {
        private bool _dumped;
        private int _frames;

        // Output dir: sidecar path file (in the app base directory)
        // -> $SYBETO_ORACLE_DIR -> MelonLoader UserData/sybeto.
        private string _outputDir;

        // Capture flag written by another process: while it is present and young
        // we stay live, otherwise we never capture.
        private string _flagPath;
        private bool _captureActive;
        private int _lastFlagCheckMs = int.MinValue; // force an immediate first check
        private const string FlagName = "capture_active.flag";
        private const long FlagStaleSeconds = 30;

        // Byte offset of the first element in an IL2CPP array object.
        private static readonly int ArrayDataOffset = IntPtr.Size == 8 ? 32 : 16;

        // Context names containing any of these markers are treated as UI /
        // non-gameplay contexts and kept out of the gameplay bindings.
        private static readonly string[] NonGameplayMarkers =
            { "menu", "photomode", "photo mode", "photo", "map screen", "mapscreen", "worldmap", "world map", "vehicleselect", "vehicle select",
              "weaponwheel", "weapon wheel", "radialmenu", "radial", "videoeditor", "video editor", "replay", "editor", "pause", "inventory",
              "dialog", "dialogue", "cinematic", "credits", "loadingscreen", "loading", "debug", "console", "minimap" };

        // Assemblies that may host the Input System classes.
        private static readonly string[] InputAsmNames =
            { "Unity.InputSystem", "Unity.InputSystem.dll", "UnityEngine.InputSystem", "Unity.InputSystem.ForUI" };
        // Namespaces that host the InputActionAsset class.
        private static readonly string[] InputNamespaces =
            { "UnityEngine.InputSystem" };
        // Core Unity module assemblies, used to reach UnityEngine.Resources.
        private static readonly string[] UnityCoreAsmNames =
            { "UnityEngine.CoreModule", "UnityEngine", "UnityEngine.CoreModule.dll", "UnityEngine.dll" };

        public override void OnInitializeMelon()
        {
            // Diagnostics only — never destabilize the game. If anything at init
            // fails we log it and stay disabled.
            try
            {
                _outputDir = ResolveOutputDir();
                Directory.CreateDirectory(_outputDir);
                _flagPath = Path.Combine(_outputDir, FlagName);
                LoggerInstance.Msg("[SybeToKeybind] idle; waiting for " + FlagName + " in " + _outputDir);
            }
            catch (Exception ex)
            {
                LoggerInstance.Warning("[SybeToKeybind] init failed (disabled): " + ex.Message);
                _dumped = true; // never dump
            }
        }

        public override void OnUpdate()
        {
            if (_dumped) return;

            // Dormant while no capture is active — re-checked at least once per second.
            int now = Environment.TickCount;
            if (now - _lastFlagCheckMs >= 1000 || _lastFlagCheckMs == int.MinValue)
            {
                _lastFlagCheckMs = now;
                _captureActive = IsCaptureActive();
            }
            if (!_captureActive) return;

            if (_frames++ < 120) return; // wait ~2s at 60fps for Input System / scene objects to settle
            _dumped = true;

            try { DumpOnce(); }
            catch (Exception ex)
            {
                LoggerInstance.Warning("[SybeToKeybind] dump failed (disabled): " + ex.Message);
            }
        }

        // True only while the flag exists and is fresh: its content parses as a
        // UNIX timestamp within the freshness window, or else the file's own
        // last write time is within it.
        private bool IsCaptureActive()
        {
            try
            {
                if (string.IsNullOrEmpty(_flagPath)) return false;
                var info = new FileInfo(_flagPath);
                if (!info.Exists) return false;
                string txt = ReadFlagTextShared(_flagPath);
                long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                if (long.TryParse(txt, out long ts) && now - ts <= FlagStaleSeconds) return true;
                // Unparsed content or clock skew: fall back to the file's own age.
                return (DateTime.UtcNow - info.LastWriteTimeUtc).TotalSeconds <= FlagStaleSeconds;
            }
            catch
            {
                return _captureActive; // transient error: hold prior state, re-check next second
            }
        }

        // The flag is written by another process — never lock it.
        private static string ReadFlagTextShared(string path)
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            using var sr = new StreamReader(fs);
            return sr.ReadToEnd().Trim();
        }

        private void DumpOnce()
        {
            nint inputAssetType = ResolveClass("InputActionAsset");
            if (inputAssetType == IntPtr.Zero)
            {
                LoggerInstance.Msg("[SybeToKeybind] Unity Input System not present on this IL2CPP game; nothing written (Mono/correlation lanes cover it).");
                return; // no binding surface visible through this lane
            }

            // Live keyboard/mouse gameplay bindings keyed by normalised key name.
            var keyed = new SortedDictionary<string, OrderedSet>(StringComparer.Ordinal);

            try
            {
                var assets = FindObjectsOfType(inputAssetType);
                foreach (var asset in assets)
                    HarvestAsset(asset, keyed);
            }
            catch (Exception ex)
            {
                LoggerInstance.Warning("[SybeToKeybind] asset enumeration failed: " + ex.Message);
            }


            if (keyed.Count == 0)
            {
                LoggerInstance.Msg("[SybeToKeybind] Input System present but no clean gameplay kbm bindings enumerated; nothing written.");
                return;
            }

            // Write schema sybeto.keybind_oracle.v1:
            // {"schema","engine","device","bindings":[{"key","action"}...]}
            // ordered by key, actions in discovery order, no trailing comma.
            string outDir = ResolveOutputDir();
            Directory.CreateDirectory(outDir);
            string finalPath = Path.Combine(outDir, "keybind_oracle.ndjson");
            var sb = new StringBuilder(8192);
            sb.Append("{\"schema\":\"sybeto.keybind_oracle.v1\",\"engine\":\"unity\",\"device\":\"kbm\",\"bindings\":[");
            bool first = true; int written = 0;
            foreach (var kv in keyed)
            {
                foreach (var a in kv.Value.Items)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    sb.Append("{\"key\":\"").Append(Esc(kv.Key)).Append("\",\"action\":\"").Append(Esc(a)).Append("\"}");
                    written++;
                }
            }
            sb.Append("]}");
            File.WriteAllText(finalPath, sb.ToString() + "\n");

            LoggerInstance.Msg("[SybeToKeybind] wrote " + written + " clean gameplay binding(s) -> " + finalPath);
        }

        private static bool IsNonGameplayContext(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            string n = name.ToLowerInvariant();
            // Exact gameplay markers stay gameplay.
            if (n == "player" || n == "gameplay" || n == "default" || n == "ingame" || n == "in game") return false;
            // "UI" as a word of its own (UI, PlayerUI, ui_nav), never inside one (Equipment, Building).
            if (Regex.IsMatch(name, "UI|Ui(?![a-z])|(?<![a-z])ui(?![a-z])")) return true;
            foreach (var m in NonGameplayMarkers)
                if (n.IndexOf(m, StringComparison.Ordinal) >= 0) return true;
            return false;
        }

        /// <summary>Normalises a Unity control path such as "&lt;Keyboard&gt;/e" or "&lt;Mouse&gt;/leftButton".
        /// Keyboard paths yield the control name; the left, right and middle mouse buttons
        /// yield "Mouse0", "Mouse1" and "Mouse2".</summary>
        public static string KeyFromControlPath(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            int slash = path.IndexOf('/');
            if (slash < 0) return null;
            string dev = path.Substring(0, slash).Trim('<', '>').ToLowerInvariant();
            string leaf = path.Substring(slash + 1);
            int child = leaf.IndexOf('/');
            if (child >= 0) leaf = leaf.Substring(0, child);
            if (string.IsNullOrEmpty(leaf)) return null;
            if (dev == "mouse")
            {
                switch (leaf.ToLowerInvariant())
                {
                    case "leftbutton": return "Mouse0";
                    case "rightbutton": return "Mouse1";
                    case "middlebutton": return "Mouse2";
                    default: return null; // other mouse controls are not mapped
                }
            }
            if (dev == "keyboard")
                return leaf; // e.g. "k", "e", "leftCtrl"
            return null; // gamepad/touch/xr/pen are not kbm evidence
        }

        private static nint ResolveClass(string name)
        {
            foreach (string asm in InputAsmNames)
                foreach (string ns in InputNamespaces)
                {
                    nint klass = IL2CPP.GetIl2CppClass(asm, ns, name);
                    if (klass != IntPtr.Zero) return klass;
                }
            return IntPtr.Zero;
        }

        // Asset -> gameplay maps -> actions -> bindings; each keyboard/mouse
        // control path that names a key is added under that key.
        private void HarvestAsset(nint asset, SortedDictionary<string, OrderedSet> keyed)
        {
            foreach (nint map in Items(asset, "get_actionMaps"))
            {
                if (IsNonGameplayContext(InvokeString(Method(IL2CPP.il2cpp_object_get_class(map), "get_name", 0), map)))
                    continue;
                foreach (nint action in Items(map, "get_actions"))
                {
                    string actionName = InvokeString(Method(IL2CPP.il2cpp_object_get_class(action), "get_name", 0), action);
                    foreach (nint binding in Items(action, "get_bindings"))
                    {
                        nint getPath = Method(IL2CPP.il2cpp_object_get_class(binding), "get_effectivePath", 0);
                        Add(keyed, KeyFromControlPath(InvokeString(getPath, binding)), actionName);
                    }
                }
            }
        }

        // Elements of the ReadOnlyArray that the getter returns, through its get_Count/get_Item.
        private static List<nint> Items(nint owner, string getter)
        {
            var items = new List<nint>();
            nint array = InvokeRef(Method(IL2CPP.il2cpp_object_get_class(owner), getter, 0), owner);
            if (array == IntPtr.Zero) return items;
            nint klass = IL2CPP.il2cpp_object_get_class(array);
            int count = InvokeInt(Method(klass, "get_Count", 0), array);
            nint getItem = Method(klass, "get_Item", 1);
            for (int i = 0; i < count; i++)
                items.Add(InvokeIndexed(getItem, array, i));
            return items;
        }

        private static nint Method(nint klass, string name, int argc)
        {
            if (klass == IntPtr.Zero) return IntPtr.Zero;
            return IL2CPP.il2cpp_class_get_method_from_name(klass, name, argc);
        }

        // Resources.FindObjectsOfTypeAll(Type) through the IL2CPP runtime.
        private nint[] FindObjectsOfType(nint typeClass)
        {
            foreach (string core in UnityCoreAsmNames)
            {
                var uiType = IL2CPP.GetIl2CppClass(core, "UnityEngine", "Resources");
                if (uiType == IntPtr.Zero) continue;
                var m = IL2CPP.il2cpp_class_get_method_from_name(uiType, "FindObjectsOfTypeAll", 1);
                if (m == IntPtr.Zero) continue;
                var typeObj = IL2CPP.il2cpp_type_get_object(IL2CPP.il2cpp_class_get_type(typeClass));
                nint resultArr = InvokeOneArg(m, IntPtr.Zero, typeObj);
                if (resultArr == IntPtr.Zero) return Array.Empty<nint>();
                uint len = IL2CPP.il2cpp_array_length(resultArr);
                var res = new nint[len];
                int ptrSize = IntPtr.Size;
                for (uint i = 0; i < len; i++)
                    res[i] = Marshal.ReadIntPtr(resultArr, ArrayDataOffset + (int)i * ptrSize);
                return res;
            }
            return Array.Empty<nint>();
        }

        private static string InvokeString(nint method, nint instance)
        {
            nint s = InvokeRef(method, instance);
            return s == IntPtr.Zero ? null : IL2CPP.Il2CppStringToManaged(s);
        }

        private static void Add(SortedDictionary<string, OrderedSet> map, string key, string action)
        {
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(action)) return;
            if (!map.TryGetValue(key, out var set))
                map[key] = set = new OrderedSet();
            set.Add(action);
        }

        private sealed class OrderedSet
        {
            private readonly HashSet<string> _seen = new HashSet<string>(StringComparer.Ordinal);
            public readonly List<string> Items = new List<string>();
            public bool Add(string s)
            {
                if (_seen.Add(s)) { Items.Add(s); return true; }
                return false;
            }
        }

        private static string Esc(string s)
        {
            return string.IsNullOrEmpty(s) ? "" : s.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        // Resolve the output dir: sidecar path file (in the app base directory)
        // -> $SYBETO_ORACLE_DIR -> MelonLoader UserData/sybeto.
        private static string ResolveOutputDir()
        {
            try
            {
                var dllDir = AppDomain.CurrentDomain.BaseDirectory;
                var candidates = new[]
                {
                    Path.Combine(dllDir, "sybeto_oracle.cfg")
                };
                foreach (var f in candidates)
                {
                    if (!File.Exists(f)) continue;
                    foreach (var raw in File.ReadAllLines(f))
                    {
                        var p = raw.Trim();
                        if (p.Length == 0) continue;
                        // The first non-empty line is the output directory.
                        return p;
                    }
                }
            }
            catch { /* never throw from resolution */ }
            string env = Environment.GetEnvironmentVariable("SYBETO_ORACLE_DIR");
            if (!string.IsNullOrEmpty(env)) return env;
            return Path.Combine(MelonEnvironment.UserDataDirectory, "sybeto");
        }
    }
}
