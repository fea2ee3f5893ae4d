/*
 * Samples which in-game actions the player is holding or has just performed, and writes them as a
 * JSON "actions" array. TryCreate arms one of two lanes. The Input System lane collects
 * InputAction objects from gameplay maps once, at arm time. The legacy lane probes a fixed list of
 * button names through Input.GetButton. Each frame, Pump refills the _held dictionary from the
 * armed lane, and AppendActions then serializes that dictionary. An exception, or three slow pumps
 * in a row, sets _faulted, which leaves the actions empty for the rest of the session.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Il2CppInterop.Runtime;
using MelonLoader;
using static SybeTo.Il2CppInvoke;

namespace SybeTo;

/// <summary>
/// Resolved-actions lane: the game's own resolved action objects, read
/// plugin-side only. Lanes:
/// <list type="number">
///   <item><c>input_system</c> — live <c>InputAction</c> objects from
///         <c>Resources.FindObjectsOfTypeAll</c> (Unity.InputSystem), packed
///         floats for gameplay-context actions.</item>
///   <item><c>legacy_inputmanager</c> — string GetButton over a fixed
///         candidate set when Unity.InputSystem is absent.</item>
/// </list>
/// Exactly one flat <c>actions</c> array per sample; any arming/read failure
/// degrades to omitted actions, never a fabricated field.
/// </summary>
internal sealed partial class Il2CppActionHarvester : IDisposable
{
    // ---- IL2CPP ManagedArray access (array header: klass, monitor, bounds,
    //      length max_length, then elements) ---------------------------------
    private static readonly int ArrayDataOffset = IntPtr.Size == 8 ? 32 : 16;

    // ---- look-axis name fragments -------------------------------------------
    private static readonly string[] LookAxisNames =
    {
        "look","camera","aim","mouselook","mousex","mousey","lookx","looky",
        "rightstick","camerax","cameray","turn","freelook"
    };
    // Context markers: label UI / menu / photo / map / vehicle-selection actions.
    private static readonly string[] NonGameplayMarkers =
    {
        "menu","photomode","photo","mapscreen","worldmap","vehicleselect",
        "weaponwheel","radial","videoeditor","replay","editor","pause","inventory",
        "dialog","dialogue","cinematic","credits","loading","debug","console",
        "minimap","hud"
    };
    /// <summary>
    /// Tried in order; the first assembly that yields all three Input System classes and the
    /// required methods is the only one scanned.
    /// </summary>
    private static readonly string[] InputAsmNames =
        { "Unity.InputSystem", "Unity.InputSystem.dll", "UnityEngine.InputSystem", "Unity.InputSystem.ForUI" };
    private static readonly string[] CoreAsmNames =
        { "UnityEngine.CoreModule", "UnityEngine", "UnityEngine.CoreModule.dll", "UnityEngine.dll" };

    /// <summary>
    /// Presses whose float value is below this magnitude are dropped: a trigger at 0.1 is skipped,
    /// one at 0.2 is kept.
    /// </summary>
    private const float AxisDeadzone = 0.15f;
    // Only a boxed float is read as the value: a vector's first component is not its value.
    private static readonly nint SingleClass = IL2CPP.GetIl2CppClass("mscorlib.dll", "System", "Single");
    /// <summary>
    /// Caps the arm-time collection so that each pump makes a bounded number of calls into the
    /// game.
    /// </summary>
    private const int MaxPolledInputActions = 96;

    private readonly MelonLogger.Instance _log;
    private bool _faulted;
    /// <summary>
    /// Counts consecutive pumps that took longer than SlowPumpDisableMs; any pump within the limit
    /// resets it to zero.
    /// </summary>
    private int _slowPumpSamples;

    /// <summary>Per-frame self-timing temper: if the read loop consistently
    /// costs too much, disable actions for the session rather than slow
    /// the game.</summary>
    private const int SlowPumpDisableMs = 12;
    /// <summary>
    /// With 12 ms and 3 samples, pump times of 15, 14, 5 and 20 ms leave the counter at 1, 2, 0 and
    /// 1, so nothing is disabled; 15, 14 and 13 ms disable.
    /// </summary>
    private const int SlowPumpSamplesBeforeDisable = 3;

    // Input System per-action members.
    private nint _mActName, _mActIsPressed, _mActWasPerformed, _mActReadObject, _mActEnabled;
    // Legacy Input manager members.
    private nint _mLegacyGetButton;
    private string[] _legacyAxes;

    private string _lane; // "input_system" | "legacy_inputmanager"
    /// <summary>
    /// InputAction pointers gathered at arm time, already filtered for context, look axes and the
    /// cap; they are polled every pump.
    /// </summary>
    private readonly List<nint> _isActions = new();
    /// <summary>
    /// Holds only the current pump's results, keyed by action name with case-sensitive comparison;
    /// a later action with the same name overwrites an earlier one.
    /// </summary>
    private readonly Dictionary<string, ActionState> _held =
        new(StringComparer.Ordinal);

    private struct ActionState
    {
        public string Type;
        public float Value;
    }

    private Il2CppActionHarvester(MelonLogger.Instance log) => _log = log;

    /// <summary>
    /// Returns null rather than throwing when neither lane arms or arming raises, so callers must
    /// null-check. The Input System lane takes priority over the legacy lane.
    /// </summary>
    public static Il2CppActionHarvester TryCreate(MelonLogger.Instance log)
    {
        try
        {
            var h = new Il2CppActionHarvester(log);
            if (h.TryArmInputSystem())
            {
                h._lane = "input_system";
                log?.Msg("[SybeToActions] (il2cpp) lane=input_system armed (" +
                    h._isActions.Count + " gameplay actions)");
                return h;
            }
            if (h.TryArmLegacy())
            {
                h._lane = "legacy_inputmanager";
                log?.Msg("[SybeToActions] (il2cpp) lane=legacy_inputmanager armed");
                return h;
            }
            // Absence is a valid answer: the keybind-map lane still serves
            // input_actions; omit, never fabricate.
            log?.Msg("[SybeToActions] (il2cpp) no resolved-action lane on this " +
                "game; actions[] omitted (keybind-map lane covers input_actions).");
            return null;
        }
        catch (Exception e)
        {
            log?.Warning("[SybeToActions] (il2cpp) arm failed (disabled): " + e.Message);
            return null;
        }
    }

    /// <summary>
    /// Only the name, IsPressed and actionMaps/actions getters are required. WasPerformedThisFrame,
    /// ReadValueAsObject and get_enabled may be absent, and PumpInputSystem and ReadActionValue
    /// handle their absence. If an assembly matches but yields no gameplay actions, this returns
    /// false without trying the remaining assemblies.
    /// </summary>
    private bool TryArmInputSystem()
    {
        foreach (var asm in InputAsmNames)
        {
            var assetClass = IL2CPP.GetIl2CppClass(asm, "UnityEngine.InputSystem", "InputActionAsset");
            var mapClass = IL2CPP.GetIl2CppClass(asm, "UnityEngine.InputSystem", "InputActionMap");
            var actionClass = IL2CPP.GetIl2CppClass(asm, "UnityEngine.InputSystem", "InputAction");
            if (assetClass == IntPtr.Zero || mapClass == IntPtr.Zero || actionClass == IntPtr.Zero) continue;
            var mMaps = Method(assetClass, "get_actionMaps", 0);
            var mMapName = Method(mapClass, "get_name", 0);
            var mMapActions = Method(mapClass, "get_actions", 0);
            _mActName = Method(actionClass, "get_name", 0);
            _mActIsPressed = Method(actionClass, "IsPressed", 0);
            _mActWasPerformed = Method(actionClass, "WasPerformedThisFrame", 0);
            _mActReadObject = Method(actionClass, "ReadValueAsObject", 0);
            _mActEnabled = Method(actionClass, "get_enabled", 0);
            if (mMaps == IntPtr.Zero || mMapActions == IntPtr.Zero || _mActName == IntPtr.Zero ||
                _mActIsPressed == IntPtr.Zero) continue;

            foreach (var asset in FindObjectsOfType(assetClass))
                foreach (var map in ReadOnlyArrayItems(InvokeRef(mMaps, asset)))
                {
                    // Whole maps are filtered by their name, so each action in a map named, for
                    // example, "PlayerMenu" is skipped.
                    if (IsNonGameplayContext(InvokeString(mMapName, map))) continue;
                    foreach (var action in ReadOnlyArrayItems(InvokeRef(mMapActions, map)))
                    {
                        // This break only leaves the current map; later maps hit the same check at
                        // their first action, so the list stops growing at 96.
                        if (_isActions.Count >= MaxPolledInputActions) break;
                        if (!IsLookAxis(InvokeString(_mActName, action))) _isActions.Add(action);
                    }
                }
            return _isActions.Count > 0;
        }
        return false;
    }

    /// <summary>
    /// GetButton is static, so it is invoked with a zero instance.
    /// </summary>
    private bool TryArmLegacy()
    {
        var input = ResolveCore("Input");
        if (input == IntPtr.Zero) return false;
        _mLegacyGetButton = Method(input, "GetButton", 1);
        if (_mLegacyGetButton == IntPtr.Zero) return false;
        // Fixed candidate set of legacy button names.
        var candidates = new[]
        {
            "Horizontal","Vertical","Jump","Fire1","Fire2","Fire3","Submit"
        };
        // Keep gameplay buttons only; look axes and non-gameplay contexts are skipped.
        var axes = new List<string>();
        // Only names whose probe call returns without InvalidOperationException are kept, so the
        // pump polls buttons the game defines.
        foreach (var n in candidates)
            if (!IsLookAxis(n) && !IsNonGameplayContext(n))
            {
                // Probe: GetButton throws for a button the game never set up, or with legacy input off.
                try { InvokeBoolStr(_mLegacyGetButton, IntPtr.Zero, n); axes.Add(n); }
                catch (InvalidOperationException) { }
            }
        _legacyAxes = axes.ToArray();
        return _legacyAxes.Length > 0;
    }

    private void PumpLegacy()
    {
        foreach (var a in _legacyAxes)
        {
            if (!InvokeBoolStr(_mLegacyGetButton, IntPtr.Zero, a)) continue;
            _held[a] = new ActionState { Type = "BUTTON_HOLD", Value = 1f };
        }
    }

    /// <summary>
    /// _held is cleared before the fault check, so a disabled harvester always reports no actions.
    /// Only the read loop is timed against the limit; an exception disables at once, whatever the
    /// timing.
    /// </summary>
    public void Pump()
    {
        _held.Clear();
        if (_faulted) return;
        var clock = Stopwatch.StartNew();
        try
        {
            if (_lane == "legacy_inputmanager") PumpLegacy();
            else PumpInputSystem();
        }
        catch (Exception e)
        {
            _faulted = true;
            _held.Clear();
            _log?.Warning("[SybeToActions] (il2cpp) read failed (disabled): " + e.Message);
            return;
        }
        if (clock.ElapsedMilliseconds <= SlowPumpDisableMs)
        {
            _slowPumpSamples = 0;
            return;
        }
        if (++_slowPumpSamples < SlowPumpSamplesBeforeDisable) return;
        _faulted = true;
        _held.Clear();
        _log?.Warning("[SybeToActions] (il2cpp) pump took " + clock.ElapsedMilliseconds + "ms for " +
            _slowPumpSamples + " samples in a row; actions disabled for this session");
    }

    // ---- Input System -------------------------------------------------------
    private void PumpInputSystem()
    {
        foreach (var action in _isActions)
        {
            // The enabled check applies only when get_enabled was resolved; without it, every
            // collected action is polled.
            if (_mActEnabled != IntPtr.Zero && InvokeInt(_mActEnabled, action) == 0) continue;
            bool pressed = InvokeInt(_mActIsPressed, action) != 0;
            // WasPerformedThisFrame is called only when the action is not pressed, so a held
            // action is reported as BUTTON_HOLD and never as BUTTON_PRESS.
            bool performed = !pressed && InvokeInt(_mActWasPerformed, action) != 0;
            if (!pressed && !performed) continue;
            // Non-float values come back as 1, so they always pass the deadzone; only real float
            // values can fall below it.
            float value = ReadActionValue(action);
            if (Math.Abs(value) < AxisDeadzone) continue;
            var name = InvokeString(_mActName, action);
            if (String.IsNullOrEmpty(name)) continue;
            _held[name] = new ActionState { Type = pressed ? "BUTTON_HOLD" : "BUTTON_PRESS", Value = value };
        }
    }

    // Reads the action's boxed value object and unboxes it as a float;
    // anything unreadable or not a float (a Vector2 move) falls back to 1.
    private float ReadActionValue(nint action)
    {
        if (_mActReadObject == IntPtr.Zero) return 1f;
        var o = InvokeRefSafe(_mActReadObject, action);
        if (o == IntPtr.Zero) return 1f;
        try
        {
            // The class check below ensures that only a boxed System.Single is read as four float
            // bytes; any other boxed struct leaves the value at 1.
            var raw = Il2CppInterop.Runtime.IL2CPP.il2cpp_object_unbox(o);
            if (raw != IntPtr.Zero && Il2CppInterop.Runtime.IL2CPP.il2cpp_object_get_class(o) == SingleClass)
            {
                float f = Marshal.PtrToStructure<float>(raw);
                // NaN or infinity would not serialize as a valid JSON number, so 1 is used
                // instead.
                return float.IsNaN(f) || float.IsInfinity(f) ? 1f : f;
            }
        }
        catch { }
        return 1f;
    }

    /// <summary>
    /// Appends nothing when there are no actions, so the field is omitted rather than written
    /// empty. The leading comma assumes the builder already holds an open JSON object with at least
    /// one member. An example output is
    /// ,"actions":[{"name":"Jump","type":"BUTTON_HOLD","value":1}].
    /// </summary>
    public void AppendActions(StringBuilder sb)
    {
        if (_faulted || _held.Count == 0) return;
        sb.Append(",\"actions\":[");
        bool first = true;
        foreach (var kv in _held)
        {
            if (!first) sb.Append(',');
            first = false;
            // The round-trip "R" format with the invariant culture keeps the decimal separator a
            // period in any locale.
            sb.Append("{\"name\":\"").Append(Esc(kv.Key)).Append("\",\"type\":\"")
              .Append(Esc(kv.Value.Type)).Append("\",\"value\":")
              .Append(kv.Value.Value.ToString("R", CultureInfo.InvariantCulture))
              .Append('}');
        }
        sb.Append(']');
    }

    public void Dispose()
    {
        _isActions.Clear();
        _held.Clear();
    }

    // ---- Il2Cpp reflection plumbing -----------------------------------------
    private static nint Method(nint klass, string name, int argc) =>
        klass == IntPtr.Zero
            ? IntPtr.Zero
            : Il2CppInterop.Runtime.IL2CPP.il2cpp_class_get_method_from_name(klass, name, argc);

    private static nint ResolveCore(string name)
    {
        foreach (var asm in CoreAsmNames)
        {
            var klass = Il2CppInterop.Runtime.IL2CPP.GetIl2CppClass(asm, "UnityEngine", name);
            if (klass != IntPtr.Zero) return klass;
        }
        return IntPtr.Zero;
    }

    /// <summary>
    /// Uses Resources.FindObjectsOfTypeAll from the first core assembly that exposes it, and copies
    /// the returned array's elements straight from memory after the array header.
    /// </summary>
    private nint[] FindObjectsOfType(nint typeClass)
    {
        // Resources.FindObjectsOfTypeAll(Type) returns UnityEngine.Object[].
        foreach (var probeAsm in CoreAsmNames)
        {
            var res = Il2CppInterop.Runtime.IL2CPP.GetIl2CppClass(probeAsm, "UnityEngine", "Resources");
            if (res == IntPtr.Zero) continue;
            var searchMethod = Il2CppInterop.Runtime.IL2CPP.il2cpp_class_get_method_from_name(res, "FindObjectsOfTypeAll", 1);
            if (searchMethod == IntPtr.Zero) continue;
            var typeObj = Il2CppInterop.Runtime.IL2CPP.il2cpp_type_get_object(
                Il2CppInterop.Runtime.IL2CPP.il2cpp_class_get_type(typeClass));
            var arrayObj = InvokeOneArg(searchMethod, IntPtr.Zero, typeObj);
            if (arrayObj == IntPtr.Zero) return Array.Empty<nint>();
            var len = Il2CppInterop.Runtime.IL2CPP.il2cpp_array_length(arrayObj);
            var result = new nint[(int)len];
            for (uint i = 0; i < len; i++)
                result[(int)i] = Marshal.ReadIntPtr(arrayObj, ArrayDataOffset + (int)i * IntPtr.Size);
            return result;
        }
        return Array.Empty<nint>();
    }

    /// <summary>
    /// A lazy iterator over collection types that expose get_Count and get_Item(int); the count is
    /// read once, before the first item. A null collection, or one lacking either member, yields
    /// nothing.
    /// </summary>
    private IEnumerable<nint> ReadOnlyArrayItems(nint roArray)
    {
        if (roArray == IntPtr.Zero) yield break;
        var klass = Il2CppInterop.Runtime.IL2CPP.il2cpp_object_get_class(roArray);
        var getCount = Method(klass, "get_Count", 0);
        var getItem = Method(klass, "get_Item", 1);
        if (getCount == IntPtr.Zero || getItem == IntPtr.Zero) yield break;
        int n = InvokeInt(getCount, roArray);
        for (int i = 0; i < n; i++)
            yield return InvokeIndexed(getItem, roArray, i);
    }

    private nint InvokeRefSafe(nint method, nint instance) =>
        InvokeRef(method, instance);

    private static string InvokeString(nint method, nint instance)
    {
        var r = InvokeRef(method, instance);
        return r == IntPtr.Zero ? null : IL2CPP.Il2CppStringToManaged(r);
    }

    /// <summary>
    /// Checked in order: a null or empty name is gameplay, then a reserved gameplay name, then the
    /// UI regex on the original-case name, then substring markers on the lowercase name. For
    /// example, "PlayerMenu" matches "menu", while "Player" returns false before any marker is
    /// tested.
    /// </summary>
    private static bool IsNonGameplayContext(string name)
    {
        if (String.IsNullOrEmpty(name)) return false;
        var n = name.ToLowerInvariant();
        if (n == "player" || n == "gameplay" || n == "default" || n == "ingame" || n == "in game") return false;
        // "UI" as a word of its own (UI, PlayerUI, ui_nav), never inside one (Equipment, Building).
        if (Regex.IsMatch(name, "UI|Ui(?![a-z])|(?<![a-z])ui(?![a-z])")) return true;
        foreach (var m in NonGameplayMarkers)
            if (n.IndexOf(m, StringComparison.Ordinal) >= 0) return true;
        return false;
    }

    /// <summary>
    /// Underscores are removed before the substring test, so "Look_X" becomes "lookx" and matches
    /// "look", and "Camera_Zoom" matches "camera".
    /// </summary>
    private static bool IsLookAxis(string name)
    {
        if (String.IsNullOrEmpty(name)) return false;
        var n = name.ToLowerInvariant().Replace("_", "");
        foreach (var raw in LookAxisNames)
            if (n.IndexOf(raw.Replace("_",""), StringComparison.Ordinal) >= 0) return true;
        return false;
    }

    /// <summary>
    /// Backslashes are escaped before quotes, so the backslashes added in front of quotes are not
    /// doubled again.
    /// </summary>
    private static string Esc(string s) =>
        String.IsNullOrEmpty(s) ? "" : s.Replace("\\", "\\\\").Replace("\"", "\\\"");
}
