// Stand-in for Unity (Input System): InputFeed, how the host's input reaches the devices, one frame at a time.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.EnhancedTouch;

namespace UnityEngine.InputSystem
{
    public static class InputFeed
    {
        static readonly object gate = new object();
        static List<Action> due = new List<Action>(), afterNext = new List<Action>();
        static Vector2 delta, scroll;

        static void At(List<Action> list, Action a) { lock (gate) list.Add(a); }

        public static void Down(Key key) => At(due, () => Keyboard.current.SetKeyInternal(key, true));
        public static void Up(Key key) => At(due, () => Keyboard.current.SetKeyInternal(key, false));

        // Down for the next frame, up for the one after.
        public static void Tap(Key key)
        {
            lock (gate)
            {
                due.Add(() => Keyboard.current.SetKeyInternal(key, true));
                afterNext.Add(() => Keyboard.current.SetKeyInternal(key, false));
            }
        }

        public static void Text(string text) => At(due, () => Keyboard.current.SendTextInternal(text ?? ""));
        public static void MousePosition(Vector2 pixelsFromBottomLeft) => At(due, () => Mouse.current.position.value = pixelsFromBottomLeft);
        public static void MouseDelta(Vector2 d) { lock (gate) delta += d; }
        public static void Scroll(float y) { lock (gate) scroll += new Vector2(0f, y); }

        public static void MouseButton(int button, bool down)
        {
            if (button == 0) At(due, () => Mouse.current.leftButton.SetInternal(down));
            else if (button == 1) At(due, () => Mouse.current.rightButton.SetInternal(down));
        }

        // What was fed since the last frame takes effect: the ThisFrame flags, delta and scroll hold for this frame.
        internal static void OnFrameStart()
        {
            List<Action> run;
            Vector2 d, s;
            lock (gate)
            {
                run = due;
                due = afterNext;
                afterNext = new List<Action>();
                d = delta; s = scroll;
                delta = scroll = Vector2.zero;
            }
            Keyboard.current.BeginFrameInternal();
            Mouse.current.BeginFrameInternal(d, s);
            foreach (var a in run) a();
            TouchSimulation.UpdateInternal();
        }

        // Nothing to undo: the per-frame state is replaced at the next OnFrameStart.
        internal static void OnFrameEnd() { }
    }
}
