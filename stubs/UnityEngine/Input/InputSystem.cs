// Stand-in for the Input System package (Mouse, Keyboard, Key and their
// controls), written from the View's reads (Controls.cs, RtsCamera.cs, Hud.cs).
// Whoever drives the game (the stand-in player, tests) changes the devices
// through Move/Press/Release/Scroll; InputSystem.Update, called by the player
// loop at the start of each frame, makes those changes this frame's state and
// raises the UI's pointer events. ClickText/TypeText act on the UI directly.
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UIElements;

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        bool down, pressedSince, releasedSince; // what happened since the last frame

        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame { get; private set; }
        public bool wasReleasedThisFrame { get; private set; }

        internal bool Down => down;

        internal void Set(bool value)
        {
            if (value == down) return;
            down = value;
            if (value) pressedSince = true; else releasedSince = true;
        }

        internal void Latch()
        {
            isPressed = down;
            wasPressedThisFrame = pressedSince;
            wasReleasedThisFrame = releasedSince;
            pressedSince = releasedSince = false;
        }

        // Either of two keys (left/right shift…); only isPressed is read of these.
        internal void Latch(ButtonControl a, ButtonControl b) => isPressed = a.isPressed || b.isPressed;
    }

    public class KeyControl : ButtonControl
    {
    }

    public class Vector2Control
    {
        internal Vector2 value;
        public Vector2 ReadValue() => value;
    }
}

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9,
        LeftArrow, RightArrow, UpArrow, DownArrow,
        Escape, Space, Equals, Minus, NumpadPlus, NumpadMinus, Slash, F8,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftCommand, RightCommand,
    }

    public class Mouse
    {
        public static Mouse current { get; } = new Mouse();

        // Changes since the last frame, in order: the UI sees each one.
        readonly List<(int kind, Vector2 at, int button)> pending = new List<(int, Vector2, int)>();
        Vector2 target = new Vector2(Screen.width / 2, Screen.height / 2); // a pointer starts mid-screen, not at an edge that pans
        float wheel;
        const int MoveTo = 0, PressOf = 1, ReleaseOf = 2;

        public Vector2Control position { get; } = new Vector2Control { value = new Vector2(Screen.width / 2, Screen.height / 2) };
        public Vector2Control scroll { get; } = new Vector2Control();
        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl rightButton { get; } = new ButtonControl();
        public ButtonControl middleButton { get; } = new ButtonControl();

        /// Moves the pointer to screen pixels (x right, y up from the bottom-left corner).
        public void Move(float x, float y) => pending.Add((MoveTo, new Vector2(x, y), 0));

        /// Presses a button: 0 left, 1 right, 2 middle.
        public void Press(int button) => pending.Add((PressOf, default, button));
        public void Release(int button) => pending.Add((ReleaseOf, default, button));

        /// Turns the wheel; 120 is one notch, positive away from the user (zoom in).
        public void Scroll(float y) => wheel += y;

        ButtonControl Button(int b) => b == 0 ? leftButton : b == 1 ? rightButton : middleButton;

        int Buttons => (leftButton.Down ? 1 : 0) | (rightButton.Down ? 2 : 0) | (middleButton.Down ? 4 : 0);

        internal void Update(bool alt, bool shift)
        {
            bool moved = false;
            foreach (var (kind, at, button) in pending.ToArray())
            {
                var panelAt = new Vector2(target.x, Screen.height - target.y);
                if (kind == MoveTo)
                {
                    target = at;
                    moved = true;
                    Events.Move(new Vector2(at.x, Screen.height - at.y), Buttons, alt, shift, true);
                }
                else if (kind == PressOf && !Button(button).Down)
                {
                    Button(button).Set(true);
                    Events.Down(panelAt, button, Buttons, alt, shift);
                }
                else if (kind == ReleaseOf && Button(button).Down)
                {
                    Button(button).Set(false);
                    Events.Up(panelAt, button);
                }
            }
            pending.Clear();
            // The tree may have changed under a still pointer: enter/leave accordingly.
            if (!moved) Events.Move(new Vector2(target.x, Screen.height - target.y), Buttons, alt, shift, false);
            position.value = target;
            scroll.value = new Vector2(0, wheel);
            wheel = 0;
            leftButton.Latch(); rightButton.Latch(); middleButton.Latch();
        }
    }

    public class Keyboard
    {
        public static Keyboard current { get; } = new Keyboard();

        readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();

        Keyboard()
        {
            foreach (Key k in System.Enum.GetValues(typeof(Key))) keys[k] = new KeyControl();
        }

        public KeyControl this[Key key] => keys[key];

        public void Press(Key key) => keys[key].Set(true);
        public void Release(Key key) => keys[key].Set(false);

        public KeyControl aKey => keys[Key.A];
        public KeyControl eKey => keys[Key.E];
        public KeyControl mKey => keys[Key.M];
        public KeyControl pKey => keys[Key.P];
        public KeyControl qKey => keys[Key.Q];
        public KeyControl rKey => keys[Key.R];
        public KeyControl sKey => keys[Key.S];
        public KeyControl leftArrowKey => keys[Key.LeftArrow];
        public KeyControl rightArrowKey => keys[Key.RightArrow];
        public KeyControl upArrowKey => keys[Key.UpArrow];
        public KeyControl downArrowKey => keys[Key.DownArrow];
        public KeyControl escapeKey => keys[Key.Escape];
        public KeyControl spaceKey => keys[Key.Space];
        public KeyControl equalsKey => keys[Key.Equals];
        public KeyControl minusKey => keys[Key.Minus];
        public KeyControl numpadPlusKey => keys[Key.NumpadPlus];
        public KeyControl numpadMinusKey => keys[Key.NumpadMinus];
        public KeyControl slashKey => keys[Key.Slash];
        public KeyControl f8Key => keys[Key.F8];
        public KeyControl leftCommandKey => keys[Key.LeftCommand];
        public KeyControl rightCommandKey => keys[Key.RightCommand];
        public ButtonControl shiftKey { get; } = new ButtonControl();
        public ButtonControl altKey { get; } = new ButtonControl();
        public ButtonControl ctrlKey { get; } = new ButtonControl();

        internal void Update()
        {
            foreach (var k in keys.Values) k.Latch();
            shiftKey.Latch(keys[Key.LeftShift], keys[Key.RightShift]);
            altKey.Latch(keys[Key.LeftAlt], keys[Key.RightAlt]);
            ctrlKey.Latch(keys[Key.LeftCtrl], keys[Key.RightCtrl]);
        }
    }

    public static class InputSystem
    {
        /// Makes the changes since the last call this frame's device state and
        /// raises the UI's pointer events for them. The player loop calls it first thing each frame.
        public static void Update()
        {
            Keyboard.current.Update();
            Mouse.current.Update(Keyboard.current.altKey.isPressed, Keyboard.current.shiftKey.isPressed);
        }

        /// Left-clicks the nth (0 = first, in tree order) shown UI element that shows
        /// `text`, itself or as a label inside it: its pointer-down callbacks run, and
        /// the button it is in (if any) is clicked. Held shift/alt keys count. False if none.
        public static bool ClickText(string text, int nth = 0)
            => Events.Click(text, nth, Keyboard.current.altKey.isPressed, Keyboard.current.shiftKey.isPressed);

        /// Sets the value of the shown text field with this name, as typing it would
        /// (cut to its maxLength; value-changed callbacks run). False if none.
        public static bool TypeText(string fieldName, string value) => Events.Type(fieldName, value);
    }
}
