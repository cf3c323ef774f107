// Stand-in for BepInEx 5 KeyboardShortcut (BepInEx.Configuration): a main key plus held modifiers, read through UnityEngine.Input.
using System;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        private readonly KeyCode[] _modifiers;

        public KeyCode MainKey { get; }

        public KeyCode[] Modifiers
        {
            get { return _modifiers ?? Array.Empty<KeyCode>(); }
        }

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            _modifiers = modifiers ?? Array.Empty<KeyCode>();
        }

        // Down this frame: the main key went down while every modifier is held.
        public bool IsDown()
        {
            return MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(key => Input.GetKey(key));
        }

        // "LeftControl + F6": modifiers first, the main key last; empty text or "None" is no shortcut.
        public static KeyboardShortcut Parse(string text)
        {
            string[] parts = (text ?? "").Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (parts.Length == 0)
            {
                return new KeyboardShortcut(KeyCode.None);
            }
            KeyCode[] keys = parts.Select(part => (KeyCode)Enum.Parse(typeof(KeyCode), part, true)).ToArray();
            return new KeyboardShortcut(keys[keys.Length - 1], keys.Take(keys.Length - 1).ToArray());
        }

        public override string ToString()
        {
            return string.Join(" + ", Modifiers.Append(MainKey));
        }

        public bool Equals(KeyboardShortcut other)
        {
            return MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers);
        }

        public override bool Equals(object obj)
        {
            return obj is KeyboardShortcut other && Equals(other);
        }

        public override int GetHashCode()
        {
            return MainKey.GetHashCode();
        }
    }
}
