/*
 * Polls the game's resolved input actions once per frame and writes the active ones as a JSON
 * "actions" array fragment. TryCreate tries two lanes in order. It first finds the Input System
 * types by reflection and collects up to 96 actions from gameplay maps, skipping look axes.
 * Failing that, it probes a fixed list of legacy button names. Pump must run each frame before
 * AppendActions, because it clears and refills the _held dictionary that AppendActions reads. An
 * exception during a pump, or three pumps in a row over 12 ms, sets _faulted; after that, neither
 * method produces anything for the rest of the session.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using MelonLoader;

namespace SybeTo
{
    /// <summary>
    /// Resolved-actions lane (Mono twin of Il2CppActionHarvester): the game's
    /// own resolved action objects, read plugin-side only. Lanes:
    /// <c>input_system</c> (live <c>InputAction</c> objects via reflection) or
    /// <c>legacy_inputmanager</c> (GetButton over a fixed candidate set).
    /// Any arming/read failure degrades to omitted actions, never a fabricated field.
    /// </summary>
    internal sealed class ActionHarvester : IDisposable
    {
        // ---- look-axis name fragments -------------------------------------------
        static readonly string[] LookAxisNames =
        {
            "look","camera","aim","mouselook","mousex","mousey","lookx","looky",
            "rightstick","camerax","cameray","turn","freelook"
        };
        // Context markers: label UI / menu / photo / map / vehicle-selection actions.
        static readonly string[] NonGameplayMarkers =
        {
            "menu","photomode","photo","mapscreen","worldmap","vehicleselect",
            "weaponwheel","radial","videoeditor","replay","editor","pause","inventory",
            "dialog","dialogue","cinematic","credits","loading","debug","console",
            "minimap","hud"
        };
        /// <summary>
        /// Tried in order with Type.GetType; the first name that yields InputActionAsset decides
        /// which assembly InputAction is read from.
        /// </summary>
        static readonly string[] InputAsmNames =
            { "Unity.InputSystem", "Unity.InputSystem.dll", "UnityEngine.InputSystem", "Unity.InputSystem.ForUI" };

        /// <summary>
        /// An action whose read value has a magnitude under 0.15 is dropped, so a button read as 1
        /// passes and an analog 0.1 does not.
        /// </summary>
        const float AxisDeadzone = 0.15f;
        /// <summary>
        /// Arming stops at the 96th accepted action even if maps remain, which bounds the per-frame
        /// reflection cost of PumpInputSystem.
        /// </summary>
        const int MaxPolledInputActions = 96;

        /// <summary>
        /// May be null; every log call checks it first.
        /// </summary>
        readonly MelonLogger.Instance _log;
        /// <summary>
        /// Once set it is never cleared: Pump then only empties _held, and AppendActions writes
        /// nothing.
        /// </summary>
        bool _faulted;
        /// <summary>
        /// Counts consecutive pumps over SlowPumpDisableMs; any pump at or under the limit resets
        /// it to 0.
        /// </summary>
        int _slowPumpSamples;

        // Per-frame self-timing temper: if the read loop consistently costs
        // too much, disable actions for the session rather than slow the game.
        const int SlowPumpDisableMs = 12;
        /// <summary>
        /// Pumps of 15, 20 and 13 ms in a row disable actions; 15, 5, 20 resets at the 5 and the
        /// count starts again from 1.
        /// </summary>
        const int SlowPumpSamplesBeforeDisable = 3;

        // Input System per-action members.
        PropertyInfo _mActName, _mActEnabled;
        /// <summary>
        /// _mActReadObject may stay null, in which case ReadActionValue reports 1; the other four
        /// members are required for the lane to arm.
        /// </summary>
        MethodInfo _mActIsPressed, _mActWasPerformed, _mActReadObject;
        // Legacy Input manager candidates.
        string[] _legacyAxes;

        /// <summary>
        /// Any value other than input_system makes Pump take the legacy path.
        /// </summary>
        string _lane; // "input_system" | "legacy_inputmanager"
        /// <summary>
        /// Captured once at arm time and never refreshed, so action maps that appear later are not
        /// polled.
        /// </summary>
        readonly List<object> _isActions = new List<object>();
        /// <summary>
        /// Keyed by action or button name; two actions with the same name leave only the later
        /// one's state for that frame.
        /// </summary>
        readonly Dictionary<string, ActionState> _held =
            new Dictionary<string, ActionState>(StringComparer.Ordinal);

        /// <summary>
        /// Type is BUTTON_HOLD or BUTTON_PRESS, and Value is written as the JSON number.
        /// </summary>
        struct ActionState
        {
            public string Type;
            public float Value;
        }

        ActionHarvester(MelonLogger.Instance log)
        {
            _log = log;
        }

        /// <summary>
        /// Returns an armed harvester, or null when neither lane arms or arming throws; a caller
        /// holding null emits no actions.
        /// </summary>
        public static ActionHarvester TryCreate(MelonLogger.Instance log)
        {
            try
            {
                ActionHarvester h = new ActionHarvester(log);
                // Input System is tried first, so a game with both input stacks is reported on the
                // input_system lane.
                if (h.TryArmInputSystem())
                {
                    h._lane = "input_system";
                    if (log != null)
                    {
                        log.Msg("[SybeToActions] (mono) lane=input_system armed (" +
                            h._isActions.Count + " gameplay actions)");
                    }
                    return h;
                }
                if (h.TryArmLegacy())
                {
                    h._lane = "legacy_inputmanager";
                    if (log != null)
                    {
                        log.Msg("[SybeToActions] (mono) lane=legacy_inputmanager armed");
                    }
                    return h;
                }
                // Absence is a valid answer: the keybind-map lane still serves
                // input_actions; omit, never fabricate.
                if (log != null)
                {
                    log.Msg("[SybeToActions] (mono) no resolved-action lane on this " +
                        "game; actions[] omitted (keybind-map lane covers input_actions).");
                }
                return null;
            }
            catch (Exception e)
            {
                if (log != null)
                {
                    log.Warning("[SybeToActions] (mono) arm failed (disabled): " + e.Message);
                }
                return null;
            }
        }

        /// <summary>
        /// Works by reflection only, so no Input System reference is needed at build time. Returns
        /// false if the types or any of the four required members are missing, or if no gameplay
        /// action was collected.
        /// </summary>
        bool TryArmInputSystem()
        {
            Type assetType = null;
            Type actionType = null;
            foreach (string asmName in InputAsmNames)
            {
                try
                {
                    // throwOnError is false, but a malformed or unloadable assembly can still
                    // throw, hence the try.
                    assetType = Type.GetType("UnityEngine.InputSystem.InputActionAsset, " + asmName, false);
                }
                catch
                {
                    assetType = null;
                }
                if (assetType != null)
                {
                    // InputAction is taken from the asset's own assembly so both types come from
                    // the same Input System build.
                    actionType = assetType.Assembly.GetType("UnityEngine.InputSystem.InputAction", false);
                    break;
                }
            }
            if (assetType == null || actionType == null)
            {
                return false;
            }

            const BindingFlags Inst = BindingFlags.Public | BindingFlags.Instance;
            _mActName = actionType.GetProperty("name", Inst);
            _mActEnabled = actionType.GetProperty("enabled", Inst);
            // Type.EmptyTypes selects the parameterless overloads.
            _mActIsPressed = actionType.GetMethod("IsPressed", Inst, null, Type.EmptyTypes, null);
            _mActWasPerformed = actionType.GetMethod("WasPerformedThisFrame", Inst, null, Type.EmptyTypes, null);
            _mActReadObject = actionType.GetMethod("ReadValueAsObject", Inst, null, Type.EmptyTypes, null);
            // ReadValueAsObject is left out of this check because values fall back to 1 without
            // it.
            if (_mActName == null || _mActEnabled == null || _mActIsPressed == null || _mActWasPerformed == null)
            {
                return false;
            }

            PropertyInfo mapsProp = assetType.GetProperty("actionMaps", Inst);
            if (mapsProp == null)
            {
                return false;
            }
            // FindObjectsOfTypeAll also returns loaded assets that no scene object references, so
            // their maps are considered too.
            foreach (UnityEngine.Object asset in Resources.FindObjectsOfTypeAll(assetType))
            {
                IEnumerable maps = mapsProp.GetValue(asset, null) as IEnumerable;
                if (maps == null)
                {
                    continue;
                }
                foreach (object map in maps)
                {
                    Type mapType = map.GetType();
                    // Gameplay contexts only; UI / menu / photo maps are skipped.
                    if (IsNonGameplayContext(mapType.GetProperty("name", Inst).GetValue(map, null) as string))
                    {
                        continue;
                    }
                    IEnumerable actions = mapType.GetProperty("actions", Inst).GetValue(map, null) as IEnumerable;
                    if (actions == null)
                    {
                        continue;
                    }
                    foreach (object action in actions)
                    {
                        // Names are compared after lowercasing and removing underscores, so both
                        // "Look_X" and "CameraZoom" are skipped.
                        if (IsLookAxis(_mActName.GetValue(action, null) as string))
                        {
                            continue;
                        }
                        _isActions.Add(action);
                        if (_isActions.Count >= MaxPolledInputActions)
                        {
                            // Reaching the cap counts as armed, even partway through a map.
                            return true;
                        }
                    }
                }
            }
            // With zero gameplay actions, arming fails and TryCreate falls through to the legacy
            // lane.
            return _isActions.Count > 0;
        }

        void PumpInputSystem()
        {
            foreach (object action in _isActions)
            {
                if (!(bool)_mActEnabled.GetValue(action, null))
                {
                    continue;
                }
                bool pressed = (bool)_mActIsPressed.Invoke(action, null);
                // WasPerformedThisFrame is queried only for an action that is not pressed. A held
                // action is therefore always BUTTON_HOLD, and a one-frame perform on a released
                // action is BUTTON_PRESS.
                bool performed = !pressed && (bool)_mActWasPerformed.Invoke(action, null);
                if (!pressed && !performed)
                {
                    continue;
                }
                // The deadzone applies to both kinds, so a pressed action whose value reads 0.05
                // is left out.
                float value = ReadActionValue(action);
                if (Math.Abs(value) < AxisDeadzone)
                {
                    continue;
                }
                string name = _mActName.GetValue(action, null) as string;
                // The name is both the dictionary key and the JSON name, so unnamed actions are
                // skipped.
                if (string.IsNullOrEmpty(name))
                {
                    continue;
                }
                _held[name] = new ActionState { Type = pressed ? "BUTTON_HOLD" : "BUTTON_PRESS", Value = value };
            }
        }

        bool TryArmLegacy()
        {
            // Fixed candidate set of legacy button names.
            string[] candidates =
            {
                "Horizontal","Vertical","Jump","Fire1","Fire2","Fire3","Submit"
            };
            // Keep gameplay buttons only; look axes and non-gameplay contexts are skipped.
            List<string> axes = new List<string>();
            foreach (string n in candidates)
            {
                if (!IsLookAxis(n) && !IsNonGameplayContext(n))
                {
                    // Probe: GetButton throws for a button the game never set up, or with legacy input off.
                    try { Input.GetButton(n); axes.Add(n); }
                    catch (Exception) { }
                }
            }
            // A button that passed the probe but throws in a later pump faults the whole harvester
            // through Pump's catch.
            _legacyAxes = axes.ToArray();
            return _legacyAxes.Length > 0;
        }

        /// <summary>
        /// Legacy buttons carry no analog value, so each held one is BUTTON_HOLD with value 1.
        /// </summary>
        void PumpLegacy()
        {
            foreach (string a in _legacyAxes)
            {
                if (!Input.GetButton(a))
                {
                    continue;
                }
                _held[a] = new ActionState { Type = "BUTTON_HOLD", Value = 1f };
            }
        }

        public void Pump()
        {
            // Cleared before any early return, so a faulted or failing pump never leaves last
            // frame's actions behind.
            _held.Clear();
            if (_faulted)
            {
                return;
            }
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                if (_lane == "input_system")
                {
                    PumpInputSystem();
                }
                else
                {
                    PumpLegacy();
                }
            }
            catch (Exception e)
            {
                _faulted = true;
                _held.Clear();
                if (_log != null)
                {
                    _log.Warning("[SybeToActions] (mono) read failed (disabled): " + e.Message);
                }
                return;
            }
            // Timing is checked only after a pump that succeeds; an exception disables the
            // harvester at once.
            long ms = sw.ElapsedMilliseconds;
            if (ms > SlowPumpDisableMs)
            {
                _slowPumpSamples++;
                if (_slowPumpSamples >= SlowPumpSamplesBeforeDisable)
                {
                    _faulted = true;
                    _held.Clear();
                    if (_log != null)
                    {
                        _log.Warning("[SybeToActions] (mono) pump took " + ms + "ms for " +
                            _slowPumpSamples + " samples in a row; actions disabled for this session");
                    }
                }
            }
            else
            {
                _slowPumpSamples = 0;
            }
        }

        // Reads the action's boxed value object as a float;
        // anything unreadable falls back to 1.
        float ReadActionValue(object action)
        {
            if (_mActReadObject == null)
            {
                return 1f;
            }
            object o = _mActReadObject.Invoke(action, null);
            // Only a boxed float is used; a Vector2, any other boxed type, or null reports 1.
            if (o is float)
            {
                float f = (float)o;
                // NaN and infinity would format as non-numeric text in the JSON, so they fall back
                // to 1.
                return float.IsNaN(f) || float.IsInfinity(f) ? 1f : f;
            }
            return 1f;
        }

        /// <summary>
        /// Writes nothing, not even an empty array, when faulted or nothing is held. Otherwise it
        /// starts with a comma, so the caller must already have written a member of the enclosing
        /// object. One entry reads {"name":"Jump","type":"BUTTON_HOLD","value":1}.
        /// </summary>
        public void AppendActions(StringBuilder sb)
        {
            if (_faulted || _held.Count == 0)
            {
                return;
            }
            sb.Append(",\"actions\":[");
            bool first = true;
            foreach (KeyValuePair<string, ActionState> kv in _held)
            {
                if (!first)
                {
                    sb.Append(',');
                }
                first = false;
                // "R" with the invariant culture gives round-trip digits and a dot separator in
                // any locale, e.g. 0.75 rather than 0,75.
                sb.Append("{\"name\":\"").Append(Esc(kv.Key)).Append("\",\"type\":\"")
                  .Append(Esc(kv.Value.Type)).Append("\",\"value\":")
                  .Append(kv.Value.Value.ToString("R", CultureInfo.InvariantCulture))
                  .Append('}');
            }
            sb.Append(']');
        }

        /// <summary>
        /// Leaves _lane and _faulted as they are; afterwards the input_system lane has nothing to
        /// poll.
        /// </summary>
        public void Dispose()
        {
            _isActions.Clear();
            _held.Clear();
        }

        static bool IsNonGameplayContext(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }
            string n = name.ToLowerInvariant();
            // These exact names count as gameplay before the UI and marker tests run.
            if (n == "player" || n == "gameplay" || n == "default" || n == "ingame" || n == "in game")
            {
                return false;
            }
            // "UI" as a word of its own (UI, PlayerUI, ui_nav), never inside one (Equipment, Building).
            if (Regex.IsMatch(name, "UI|Ui(?![a-z])|(?<![a-z])ui(?![a-z])"))
            {
                return true;
            }
            foreach (string m in NonGameplayMarkers)
            {
                // A plain substring test, so "PhotoModeControls" is caught through "photomode".
                if (n.IndexOf(m, StringComparison.Ordinal) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        static bool IsLookAxis(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }
            // Underscores are removed from both sides, so "Look_X" becomes "lookx" and matches the
            // "lookx" fragment.
            string n = name.ToLowerInvariant().Replace("_", "");
            foreach (string raw in LookAxisNames)
            {
                if (n.IndexOf(raw.Replace("_", ""), StringComparison.Ordinal) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Escapes only backslash and double quote; null or empty gives an empty string.
        /// </summary>
        static string Esc(string s)
        {
            return string.IsNullOrEmpty(s) ? "" : s.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }
    }
}
