// Stand-in for the BepInEx mod loader: see README.md. A key with optional modifier keys, read through UnityEngine.Input.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();

        readonly KeyCode[] _keys;   // the main key first, then the modifiers

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            _keys = new[] { mainKey }.Concat(modifiers ?? new KeyCode[0]).Where(k => k != KeyCode.None).Distinct().ToArray();
            if (mainKey == KeyCode.None) _keys = new KeyCode[0];
        }

        public KeyCode MainKey => _keys != null && _keys.Length > 0 ? _keys[0] : KeyCode.None;
        public IEnumerable<KeyCode> Modifiers => (_keys ?? new KeyCode[0]).Skip(1);

        // "K", "K + LeftShift"; an empty shortcut is "None".
        internal string Serialize() => _keys == null || _keys.Length == 0 ? "None" : string.Join(" + ", _keys);

        internal static KeyboardShortcut Deserialize(string str)
        {
            // Unknown key names throw here, so the old value stays; BepInEx logs an error and
            // gives Empty.
            KeyCode[] parts = str.Split(new[] { ' ', '+', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => (KeyCode)Enum.Parse(typeof(KeyCode), p, true)).ToArray();
            return parts.Length == 0 ? Empty : new KeyboardShortcut(parts[0], parts.Skip(1).ToArray());
        }

        // Pressed this frame, with every modifier held.
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && ModifiersHeld();

        /// <summary>
        /// Other held keys are ignored here; BepInEx's IsDown fails while any key outside the
        /// shortcut is held.
        /// </summary>
        bool ModifiersHeld() => Modifiers.All(Input.GetKey);

        public bool Equals(KeyboardShortcut other) => (_keys ?? new KeyCode[0]).SequenceEqual(other._keys ?? new KeyCode[0]);
        public override bool Equals(object obj) => obj is KeyboardShortcut k && Equals(k);
        public override int GetHashCode() => (_keys ?? new KeyCode[0]).Aggregate(17, (h, k) => h * 31 + (int)k);
        public override string ToString() => MainKey == KeyCode.None ? "Not set" : string.Join(" + ", _keys);
    }
}
