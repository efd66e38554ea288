// Stand-in for the engine's input system: action assets, maps, actions and their bindings with
// overrides, the keyboard's controls with their display names, control paths, and the text form
// of an asset's overrides that the game's settings save.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.InputSystem
{
    public static class InputSystem
    {
        public static InputActionAsset actions { get; set; }

        internal static readonly List<InputAction> AllActions = new List<InputAction>();

        public static List<InputAction> ListEnabledActions() => AllActions.Where(a => a.enabled).ToList();
    }

    public class InputActionAsset : IEnumerable<InputAction>
    {
        private readonly List<InputActionMap> _maps = new List<InputActionMap>();

        public string name { get; set; }

        public InputActionMap AddActionMap(string mapName)
        {
            var map = new InputActionMap(mapName, this);
            _maps.Add(map);
            return map;
        }

        /// <summary>
        /// Matches only the action name, ignoring case. Unity also accepts "Map/Action" and an
        /// action id, which find nothing here.
        /// </summary>
        public InputAction FindAction(string actionName)
            => this.FirstOrDefault(a => string.Equals(a.name, actionName, StringComparison.OrdinalIgnoreCase));

        public void Enable() => SetEnabled(true);
        public void Disable() => SetEnabled(false);

        private void SetEnabled(bool enabled)
        {
            foreach (var action in this) action.enabled = enabled;
        }

        // One "action|index|path" line per overridden binding.
        public string SaveBindingOverrides()
            => string.Join("\n", this.SelectMany(a => a.bindings
                .Select((b, i) => (b, i))
                .Where(x => x.b.overridePath != null)
                .Select(x => $"{a.name}|{x.i}|{x.b.overridePath}")));

        // Drops every override, then applies the saved ones.
        public void LoadBindingOverrides(string text)
        {
            foreach (var action in this)
                for (int i = 0; i < action.bindings.Count; i++) action.RemoveBindingOverride(i);
            // Reads the line form that SaveBindingOverrides writes. Unity saves and loads
            // overrides as JSON instead.
            foreach (string line in (text ?? "").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = line.Split('|');
                FindAction(parts[0])?.ApplyBindingOverride(int.Parse(parts[1]), parts[2]);
            }
        }

        public IEnumerator<InputAction> GetEnumerator() => _maps.SelectMany(m => m.actions).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class InputActionMap
    {
        private readonly List<InputAction> _actions = new List<InputAction>();

        public string name { get; }
        public InputActionAsset asset { get; }
        public IReadOnlyList<InputAction> actions => _actions;

        internal InputActionMap(string name, InputActionAsset asset)
        {
            this.name = name;
            this.asset = asset;
        }

        public InputAction AddAction(string actionName, string binding = null)
        {
            var action = new InputAction(actionName, this);
            if (binding != null) action.AddBinding(binding);
            _actions.Add(action);
            InputSystem.AllActions.Add(action);
            return action;
        }
    }

    public class InputAction
    {
        private readonly List<InputBinding> _bindings = new List<InputBinding>();

        public string name { get; }
        public InputActionMap actionMap { get; }
        public bool enabled { get; internal set; }
        public IReadOnlyList<InputBinding> bindings => _bindings;

        internal InputAction(string name, InputActionMap actionMap)
        {
            this.name = name;
            this.actionMap = actionMap;
        }

        public void AddBinding(string path) => _bindings.Add(new InputBinding { path = path });

        public CompositeSyntax AddCompositeBinding(string composite)
        {
            _bindings.Add(new InputBinding { name = composite, path = composite, isComposite = true });
            return new CompositeSyntax(this);
        }

        public void ApplyBindingOverride(int bindingIndex, string path) => SetOverride(bindingIndex, path);
        public void RemoveBindingOverride(int bindingIndex) => SetOverride(bindingIndex, null);

        private void SetOverride(int bindingIndex, string path)
        {
            var binding = _bindings[bindingIndex];
            binding.overridePath = path;
            _bindings[bindingIndex] = binding;
        }

        public readonly struct CompositeSyntax
        {
            private readonly InputAction _action;

            internal CompositeSyntax(InputAction action) => _action = action;

            public CompositeSyntax With(string part, string path)
            {
                _action._bindings.Add(new InputBinding { name = part, path = path });
                return this;
            }
        }
    }

    public struct InputBinding
    {
        public string name { get; set; }
        public string path { get; set; }
        public string overridePath { get; set; }
        public bool isComposite { get; set; }
        public string effectivePath => overridePath ?? path;
    }

    public class InputControl
    {
        private readonly List<InputControl> _children = new List<InputControl>();

        public string name { get; }
        public string displayName { get; set; }
        public string layout { get; }
        internal IReadOnlyList<InputControl> children => _children;

        public InputControl(string name, string displayName, string layout = "Key")
        {
            this.name = name;
            this.displayName = displayName;
            this.layout = layout;
        }

        protected void AddChild(InputControl child) => _children.Add(child);
    }

    public class Keyboard : InputControl
    {
        public static Keyboard current { get; set; }

        private static readonly Dictionary<string, string> Symbols = new Dictionary<string, string>
        {
            ["comma"] = ",", ["period"] = ".", ["semicolon"] = ";", ["quote"] = "'", ["slash"] = "/",
            ["backslash"] = "\\", ["backquote"] = "`", ["leftBracket"] = "[", ["rightBracket"] = "]",
            ["minus"] = "-", ["equals"] = "=",
        };

        private static readonly string[] Words =
        {
            "space", "enter", "tab", "escape", "backspace", "shift", "leftShift", "rightShift", "ctrl",
            "leftCtrl", "rightCtrl", "alt", "leftAlt", "rightAlt", "capsLock", "insert", "delete", "home",
            "end", "pageUp", "pageDown", "upArrow", "downArrow", "leftArrow", "rightArrow",
            "f1", "f2", "f3", "f4", "f5", "f6", "f7", "f8", "f9", "f10", "f11", "f12",
        };

        // One control per key; a word such as "leftShift" is shown as "Left Shift".
        public Keyboard() : base("Keyboard", "Keyboard", "Keyboard")
        {
            // Display names are fixed here. Unity takes a key's display name from the current
            // keyboard layout.
            foreach (char c in "abcdefghijklmnopqrstuvwxyz0123456789")
                AddChild(new InputControl(c.ToString(), char.ToUpperInvariant(c).ToString()));
            foreach (var symbol in Symbols) AddChild(new InputControl(symbol.Key, symbol.Value));
            foreach (string word in Words)
                AddChild(new InputControl(word, string.Concat(word.Select((c, i)
                    => i == 0 ? char.ToUpperInvariant(c).ToString() : char.IsUpper(c) ? " " + c : c.ToString()))));
        }
    }

    public class PlayerInput
    {
        public InputActionAsset actions { get; set; }
    }

    public static class InputControlPath
    {
        [Flags]
        public enum HumanReadableStringOptions { None = 0, OmitDevice = 1 }

        // "<keyboard>/space" on the keyboard gives its "space" control; case is ignored.
        public static InputControl TryFindControl(InputControl control, string path)
        {
            var (device, child) = Split(path);
            if (!string.Equals(device, control.layout, StringComparison.OrdinalIgnoreCase)) return null;
            // Only one "<layout>/control" level is searched. Unity paths also allow nested
            // controls, wildcards and usages, which give null here.
            return control.children.FirstOrDefault(c => string.Equals(c.name, child, StringComparison.OrdinalIgnoreCase));
        }

        public static string ToHumanReadableString(string path, HumanReadableStringOptions options = HumanReadableStringOptions.None)
        {
            var (device, child) = Split(path);
            // The raw control name is kept, so "<Keyboard>/space" gives "space [Keyboard]". Unity
            // gives the display name, "Space [Keyboard]".
            return (options & HumanReadableStringOptions.OmitDevice) != 0 || device == "" ? child : $"{child} [{device}]";
        }

        private static (string Device, string Control) Split(string path)
        {
            int slash = path.IndexOf('/');
            if (!path.StartsWith("<") || slash < 2 || path[slash - 1] != '>') return ("", path);
            return (path.Substring(1, slash - 2), path.Substring(slash + 1));
        }
    }
}
