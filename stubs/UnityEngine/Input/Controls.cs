// Stand-in for Unity (Input System): input controls (buttons, keys, axes, vectors, touches) holding fed state.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public abstract class InputControl
    {
        internal InputControl() { }
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        internal InputControl() { }
        public TValue ReadValue() => ValueInternal;
        internal abstract TValue ValueInternal { get; }
    }

    public enum TouchPhase { None, Began, Moved, Ended, Canceled, Stationary }
}

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl<float>
    {
        internal Func<float> source;
        internal override float ValueInternal => source != null ? source() : 0f;
    }

    public class ButtonControl : AxisControl
    {
        bool pressed, pressedThisFrame;

        public bool isPressed => pressed;
        public bool wasPressedThisFrame => pressedThisFrame;
        /// <summary>
        /// Reads only 0 or 1 here. Unity's button reads an analog value and compares it to a press
        /// point.
        /// </summary>
        internal override float ValueInternal => pressed ? 1f : 0f;

        // A change of state; a press and a release in one frame both count for that frame.
        internal bool SetInternal(bool down)
        {
            if (down == pressed) return false;
            pressed = down;
            if (down) pressedThisFrame = true;
            return true;
        }

        internal void BeginFrameInternal() { pressedThisFrame = false; }
    }

    public class KeyControl : ButtonControl
    {
        public Key keyCode { get; internal set; }
    }

    public class Vector2Control : InputControl<Vector2>
    {
        internal Vector2 value;
        public AxisControl x { get; }
        public AxisControl y { get; }

        public Vector2Control()
        {
            x = new AxisControl { source = () => value.x };
            y = new AxisControl { source = () => value.y };
        }

        internal override Vector2 ValueInternal => value;
    }

    public class IntegerControl : InputControl<int>
    {
        internal int value;
        internal override int ValueInternal => value;
    }

    public class TouchPhaseControl : InputControl<TouchPhase>
    {
        internal TouchPhase value;
        internal override TouchPhase ValueInternal => value;
    }

    public class TouchControl : InputControl
    {
        public TouchPhaseControl phase { get; } = new TouchPhaseControl();
        public IntegerControl touchId { get; } = new IntegerControl();
        public Vector2Control position { get; } = new Vector2Control();
        public Vector2Control delta { get; } = new Vector2Control();
    }
}

namespace UnityEngine.InputSystem.Utilities
{
    public struct ReadOnlyArray<TValue> : IReadOnlyList<TValue>
    {
        readonly TValue[] array;
        public ReadOnlyArray(TValue[] array) { this.array = array; }
        public int Count => array == null ? 0 : array.Length;
        public TValue this[int index] => array[index];
        public IEnumerator<TValue> GetEnumerator() { for (int i = 0; i < Count; i++) yield return array[i]; }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
