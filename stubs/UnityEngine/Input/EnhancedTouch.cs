// Stand-in for Unity (Input System): TouchSimulation, a simulated Touchscreen driven by the mouse.
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem.EnhancedTouch
{
    public class TouchSimulation
    {
        static Touchscreen screen;
        static int lastTouchId;

        // Adds the simulated touchscreen: the left mouse button is one finger.
        public static void Enable()
        {
            if (screen != null) return;
            // Unity adds this device to the input system and mirrors every pointer into it, pen
            // included; this stub only sets Touchscreen.current and drives one finger from the
            // left mouse button.
            screen = new Touchscreen();
            Touchscreen.current = screen;
        }

        // Called by InputFeed once the frame's mouse input is applied.
        internal static void UpdateInternal()
        {
            var mouse = Mouse.current;
            if (screen == null || mouse == null) return;
            TouchControl t = screen.touches[0];
            Vector2 pos = mouse.position.ReadValue(), last = t.position.value;
            TouchPhase was = t.phase.value;
            bool active = was == TouchPhase.Began || was == TouchPhase.Moved || was == TouchPhase.Stationary;
            if (!active && mouse.leftButton.wasPressedThisFrame)
            {
                t.touchId.value = ++lastTouchId;
                t.phase.value = TouchPhase.Began;
                t.delta.value = Vector2.zero;
            }
            else if (active)
            {
                t.delta.value = pos - last;
                t.phase.value = !mouse.leftButton.isPressed ? TouchPhase.Ended
                    : pos != last ? TouchPhase.Moved : TouchPhase.Stationary;
            }
            else
            {
                t.phase.value = TouchPhase.None;
                t.delta.value = Vector2.zero;
            }
            if (t.phase.value != TouchPhase.None) t.position.value = pos;
            screen.position.value = t.position.value;
            screen.delta.value = t.delta.value;
        }
    }
}
