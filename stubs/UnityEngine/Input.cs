// Stand-in for the Unity input system's keyboard (UnityEngine.InputSystem): a KeyControl for
// every name of the Key enum, pressed for one frame by the host. No devices are read.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash,
        LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, AltGr = RightAlt, LeftCtrl, RightCtrl,
        LeftMeta, RightMeta, LeftWindows = LeftMeta, RightWindows = RightMeta, LeftApple = LeftMeta,
        RightApple = RightMeta, LeftCommand = LeftMeta, RightCommand = RightMeta,
        ContextMenu = RightMeta + 1, Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace,
        PageDown, PageUp, Home, End, Insert, Delete, CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        OEM1, OEM2, OEM3, OEM4, OEM5, IMESelected
    }

    public sealed class Keyboard
    {
        private readonly Dictionary<Key, KeyControl> _keys;

        private Keyboard()
        {
            _keys = Enum.GetValues(typeof(Key)).Cast<Key>().Where(k => k != Key.None).Distinct()
                .ToDictionary(k => k, k => new KeyControl(k));
            allKeys = _keys.Values.ToArray();
        }

        /// <summary>
        /// Never null here, whereas Unity's Keyboard.current is null when no keyboard is present.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();
        public IReadOnlyList<KeyControl> allKeys { get; }
        public KeyControl this[Key key] => _keys.TryGetValue(key, out KeyControl c) ? c : null;

        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl pKey => this[Key.P];
        public KeyControl kKey => this[Key.K];
        public KeyControl leftShiftKey => this[Key.LeftShift];
        public KeyControl leftArrowKey => this[Key.LeftArrow];
        public KeyControl rightArrowKey => this[Key.RightArrow];
        public KeyControl upArrowKey => this[Key.UpArrow];
        public KeyControl downArrowKey => this[Key.DownArrow];
        public KeyControl minusKey => this[Key.Minus];
        public KeyControl numpadMinusKey => this[Key.NumpadMinus];
        public KeyControl equalsKey => this[Key.Equals];
        public KeyControl numpadPlusKey => this[Key.NumpadPlus];

        /// <summary>The keys are down and pressed during the next frame.</summary>
        public void Press(params Key[] keys)
        {
            foreach (Key k in keys)
            {
                KeyControl c = this[k];
                if (c == null) continue;
                c.isPressed = true;
                c.wasPressedThisFrame = true;
            }
        }

        internal void EndFrame()
        {
            foreach (KeyControl c in allKeys)
            {
                // isPressed is cleared along with wasPressedThisFrame, so a press lasts a single
                // frame, unlike Unity, where isPressed stays true while the key is held.
                c.isPressed = false;
                c.wasPressedThisFrame = false;
            }
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public sealed class KeyControl
    {
        internal KeyControl(Key key) { keyCode = key; }
        public Key keyCode { get; }
        public bool isPressed { get; internal set; }
        public bool wasPressedThisFrame { get; internal set; }
    }
}
