// Stand-in for Unity's Input System package (assembly Unity.InputSystem): action assets, maps,
// actions and bindings with only the members that the mods call, plus the Add* and SetValue calls
// through which the example host builds them and presses them, as a device would.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public struct ReadOnlyArray<TValue> : IEnumerable<TValue>
    {
        private readonly List<TValue> _items;

        internal ReadOnlyArray(List<TValue> items) => _items = items;

        public int Count => _items.Count;
        public TValue this[int index] => _items[index];

        public IEnumerator<TValue> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class InputActionAsset : Object
    {
        private readonly List<InputActionMap> _maps = new List<InputActionMap>();

        public ReadOnlyArray<InputActionMap> actionMaps => new ReadOnlyArray<InputActionMap>(_maps);

        public InputActionMap AddActionMap(string name)
        {
            var map = new InputActionMap { name = name };
            _maps.Add(map);
            return map;
        }
    }

    public sealed class InputActionMap
    {
        private readonly List<InputAction> _actions = new List<InputAction>();

        public string name { get; internal set; }
        public ReadOnlyArray<InputAction> actions => new ReadOnlyArray<InputAction>(_actions);

        public InputAction AddAction(string name)
        {
            var action = new InputAction { name = name };
            _actions.Add(action);
            return action;
        }
    }

    public sealed class InputAction
    {
        private readonly List<InputBinding> _bindings = new List<InputBinding>();
        private object _value;
        private int _performedFrame = int.MinValue;

        public string name { get; internal set; }
        public bool enabled { get; set; } = true;
        public ReadOnlyArray<InputBinding> bindings => new ReadOnlyArray<InputBinding>(_bindings);

        public void AddBinding(string path) => _bindings.Add(new InputBinding(path));

        // The host actuates the action with a value, or releases it with null.
        public void SetValue(object value)
        {
            if (value != null && _value == null) _performedFrame = Time.frameCount;
            _value = value;
        }

        public bool IsPressed() => enabled && _value != null;
        public bool WasPerformedThisFrame() => IsPressed() && _performedFrame == Time.frameCount;
        public object ReadValueAsObject() => enabled ? _value : null;
    }

    public struct InputBinding
    {
        public InputBinding(string path) => effectivePath = path;

        public string effectivePath { get; }
    }
}
