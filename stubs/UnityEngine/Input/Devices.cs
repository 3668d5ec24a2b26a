// Stand-in for Unity (Input System): the devices of a desktop (Keyboard, Mouse) and the Touchscreen.
using System;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public class InputDevice : InputControl
    {
        internal InputDevice() { }
    }

    public class Pointer : InputDevice
    {
        public Vector2Control position { get; } = new Vector2Control();
        public Vector2Control delta { get; } = new Vector2Control();
    }

    public class Mouse : Pointer
    {
        // This machine has one mouse, present from the start.
        public static Mouse current { get; internal set; } = new Mouse();

        public Vector2Control scroll { get; } = new Vector2Control();
        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl rightButton { get; } = new ButtonControl();

        internal void BeginFrameInternal(Vector2 frameDelta, Vector2 frameScroll)
        {
            leftButton.BeginFrameInternal();
            rightButton.BeginFrameInternal();
            delta.value = frameDelta;
            scroll.value = frameScroll;
        }
    }

    public class Keyboard : InputDevice
    {
        // This machine has one keyboard, present from the start.
        public static Keyboard current { get; internal set; } = new Keyboard();

        const int KeyCount = (int)Key.IMESelected + 1;
        readonly KeyControl[] keys = new KeyControl[KeyCount];

        public Keyboard()
        {
            for (int i = 1; i < KeyCount; i++) keys[i] = new KeyControl { keyCode = (Key)i };
        }

        // The characters typed, as the OS delivers them (key presses and text input alike).
        public event Action<char> onTextInput;

        public KeyControl this[Key key]
        {
            get
            {
                if (key <= Key.None || (int)key >= KeyCount) throw new ArgumentOutOfRangeException(nameof(key));
                return keys[(int)key];
            }
        }

        // Synthetic: pressed while either of the pair is.
        public ButtonControl ctrlKey { get; } = new ButtonControl();
        public ButtonControl altKey { get; } = new ButtonControl();

        public KeyControl spaceKey => this[Key.Space];
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl tabKey => this[Key.Tab];
        public KeyControl minusKey => this[Key.Minus];
        public KeyControl equalsKey => this[Key.Equals];
        public KeyControl aKey => this[Key.A];
        public KeyControl cKey => this[Key.C];
        public KeyControl dKey => this[Key.D];
        public KeyControl eKey => this[Key.E];
        public KeyControl gKey => this[Key.G];
        public KeyControl hKey => this[Key.H];
        public KeyControl jKey => this[Key.J];
        public KeyControl kKey => this[Key.K];
        public KeyControl mKey => this[Key.M];
        public KeyControl nKey => this[Key.N];
        public KeyControl oKey => this[Key.O];
        public KeyControl pKey => this[Key.P];
        public KeyControl sKey => this[Key.S];
        public KeyControl tKey => this[Key.T];
        public KeyControl vKey => this[Key.V];
        public KeyControl wKey => this[Key.W];
        public KeyControl zKey => this[Key.Z];
        public KeyControl leftShiftKey => this[Key.LeftShift];
        public KeyControl leftCtrlKey => this[Key.LeftCtrl];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl leftArrowKey => this[Key.LeftArrow];
        public KeyControl rightArrowKey => this[Key.RightArrow];
        public KeyControl upArrowKey => this[Key.UpArrow];
        public KeyControl downArrowKey => this[Key.DownArrow];
        public KeyControl backspaceKey => this[Key.Backspace];
        public KeyControl numpadEnterKey => this[Key.NumpadEnter];
        public KeyControl numpadPlusKey => this[Key.NumpadPlus];
        public KeyControl numpadMinusKey => this[Key.NumpadMinus];
        public KeyControl f1Key => this[Key.F1];
        public KeyControl f2Key => this[Key.F2];
        public KeyControl f3Key => this[Key.F3];
        public KeyControl f4Key => this[Key.F4];
        public KeyControl f5Key => this[Key.F5];
        public KeyControl f6Key => this[Key.F6];
        public KeyControl f7Key => this[Key.F7];
        public KeyControl f8Key => this[Key.F8];
        public KeyControl f9Key => this[Key.F9];
        public KeyControl f10Key => this[Key.F10];
        public KeyControl f11Key => this[Key.F11];
        public KeyControl f12Key => this[Key.F12];

        internal void BeginFrameInternal()
        {
            for (int i = 1; i < KeyCount; i++) keys[i].BeginFrameInternal();
            ctrlKey.BeginFrameInternal();
            altKey.BeginFrameInternal();
        }

        // A key goes down or up; a press of a character key types its character (US layout), as the OS does.
        internal void SetKeyInternal(Key key, bool down)
        {
            if (key <= Key.None || (int)key >= KeyCount || !keys[(int)key].SetInternal(down)) return;
            ctrlKey.SetInternal(this[Key.LeftCtrl].isPressed || this[Key.RightCtrl].isPressed);
            altKey.SetInternal(this[Key.LeftAlt].isPressed || this[Key.RightAlt].isPressed);
            if (!down || ctrlKey.isPressed || altKey.isPressed) return;
            char c = KeyChar(key, this[Key.LeftShift].isPressed || this[Key.RightShift].isPressed);
            if (c != '\0') SendTextInternal(c.ToString());
        }

        internal void SendTextInternal(string text)
        {
            foreach (char c in text)
            {
                var handlers = onTextInput;
                if (handlers == null) return;
                foreach (Action<char> h in handlers.GetInvocationList())
                {
                    try { h(c); }
                    catch (Exception e) { Debug.LogException(e); }
                }
            }
        }

        const string Plain = " \r\t`';,./\\[]-=", Shifted = " \r\t~\":<>?|{}_+";
        const string DigitsShifted = "!@#$%^&*()";

        static char KeyChar(Key key, bool shift)
        {
            if (key >= Key.Space && key <= Key.Equals)
                return (shift ? Shifted : Plain)[key - Key.Space];
            if (key >= Key.A && key <= Key.Z)
                return (char)((shift ? 'A' : 'a') + (key - Key.A));
            if (key >= Key.Digit1 && key <= Key.Digit0)
                return shift ? DigitsShifted[key - Key.Digit1] : "1234567890"[key - Key.Digit1];
            if (key >= Key.Numpad0 && key <= Key.Numpad9) return (char)('0' + (key - Key.Numpad0));
            switch (key)
            {
                case Key.Backspace: return '\b';
                case Key.NumpadEnter: return '\r';
                case Key.NumpadDivide: return '/';
                case Key.NumpadMultiply: return '*';
                case Key.NumpadPlus: return '+';
                case Key.NumpadMinus: return '-';
                case Key.NumpadPeriod: return '.';
                case Key.NumpadEquals: return '=';
                default: return '\0';
            }
        }
    }

    public class Touchscreen : Pointer
    {
        // No touchscreen on this machine; TouchSimulation adds a simulated one.
        public static Touchscreen current { get; internal set; }

        readonly TouchControl[] touchArray = new TouchControl[10];

        public Touchscreen()
        {
            for (int i = 0; i < touchArray.Length; i++) touchArray[i] = new TouchControl();
        }

        public ReadOnlyArray<TouchControl> touches => new ReadOnlyArray<TouchControl>(touchArray);
    }
}
